using System.Drawing;
using System.Drawing.Imaging;
using D4BuildGenerator.Model;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Turns a captured frame into a recognized item: detects the tooltip header, extracts the
/// item from the region beneath it, and crops the tooltip out for evidence images.
/// Owns the OCR engine and is reused across captures. Dispose when done.
/// </summary>
public sealed class CaptureProcessor : IDisposable
{
    /// <summary>
    /// The engine lives as long as this processor and is released in Dispose.
    /// </summary>
    private readonly OcrEngine _ocr = new OcrEngine(null);

    public CaptureResult Process(Bitmap frame)
        => Process(frame, CaptureTarget.Equipment);

    public CaptureResult Process(Bitmap frame, CaptureTarget target)
    {
        var header = Read(_ocr, frame, target);
        var (region, info, ocr) = (header.Region, header.Info, header.Ocr);

        var (crop, method) = RefineCrop(frame, target, region);
        // The crop must lie inside the frame, because Bitmap.Clone rejects a rectangle that
        // reaches past it. The clone is a new bitmap, separate from the frame.
        var image = frame.Clone(crop, PixelFormat.Format24bppRgb);

        return new CaptureResult(
            image,
            info.Name,
            info.Type,
            method,
            region.IsFullFrame,
            ocr.MeanConfidence,
            crop);
    }

    /// <summary>
    /// Everything the app's OCR does with a frame, as one pure function of the
    /// engine and the pixels. OCR, header detection, item extraction, canonicalization.
    /// <see cref="Process(Bitmap, CaptureTarget)"/> adds the crop of the chosen region.
    /// </summary>
    public static DetectedHeader Read(OcrEngine ocr, Bitmap frame, CaptureTarget target)
    {
        // The whole frame is read first. The hover window below is only a fallback.
        var ocrResult = ocr.Run(frame);
        var region = DetectRegion(target, frame.Size, ocrResult.Words);

        // A hover section anchors a bounded OCR window under the hover point. If the primary
        // pass collapses to the full frame, rescan that bounded section once (with a glyph
        // retry) before deciding the header is useless. A full-size result means there
        // was no matching section anchor or no tooltip inside the window.
        if (region.IsFullFrame && target.Hover is { } hover
            && RegionSettingsFor(target) is { } window)
        {
            // Only Skills and Paragon have window settings, so equipment and talisman frames never
            // get a rescan.
            var windowBounds = HoverAnchoredRegion.WindowFor(window, frame.Size, hover);
            var windowOcr = ocr.RunRegion(frame, windowBounds);
            var windowRegion = DetectRegion(target, frame.Size, windowOcr.Words);
            // The glyph retry runs only when the upright window pass also found no tooltip.
            if (windowRegion.IsFullFrame && target.Glyph)
            {
                windowOcr = ocr.RunRegion(frame, windowBounds, rotateGlyph: true);
                windowRegion = DetectRegion(target, frame.Size, windowOcr.Words);
            }

            // A rescan that still finds no tooltip is discarded. The header then keeps the words
            // and confidence from the full-frame pass.
            if (!windowRegion.IsFullFrame)
            {
                // The suffix records in the method text that the tooltip came from the window
                // pass.
                region = windowRegion with { Method = windowRegion.Method + " +rescan" };
                ocrResult = windowOcr;
            }
        }

        // A word belongs to the tooltip only when its box centre falls inside the bounds, so a
        // word cut by the edge is kept or dropped by its centre alone. Integer division applies: a
        // box at X 100 with width 31 centres at 115.
        var inTooltip = ocrResult.Words
            .Where(w => region.Bounds.Contains(w.Box.X + w.Box.Width / 2, w.Box.Y + w.Box.Height / 2))
            .ToList();

        // Without a tooltip region no name or type is extracted, so stray words elsewhere on
        // screen never become an item.
        var info = region.IsFullFrame
            ? new ItemInfo(string.Empty, string.Empty)
            : target.Section == CaptureSectionKind.Skills
                ? ItemInfoExtractor.ExtractSkill(inTooltip)
                : target.Section == CaptureSectionKind.Paragon
                    ? ItemInfoExtractor.ExtractParagon(inTooltip)
                    : ItemInfoExtractor.Extract(inTooltip);
        // Only item types the canonicalizer accepts have their names replaced.
        if (NameCanonicalizer.AppliesTo(info.Type))
        {
            info = info with { Name = NameCanonicalizer.Canonicalize(info.Name) };
        }

        return new DetectedHeader(region, info, ocrResult, inTooltip);
    }

    /// <summary>(bounds, method) for the OCR-detected region before any refinement:
    /// generic item, skill details, or paragon glyph.</summary>
    internal static DetectedRegion DetectRegion(
        CaptureTarget target, Size frame, IReadOnlyList<OcrWord> words)
    {
        // Skills and Paragon detection needs a hover point. Without one, those sections fall back
        // to the generic item detector.
        var detected = target.Section switch
        {
            CaptureSectionKind.Skills when target.Hover is { } hover
                => SkillRegionDetector.Detect(frame, words, hover),
            CaptureSectionKind.Paragon when target.Hover is { } hover
                => ParagonRegionDetector.Detect(frame, words, hover),
            _ => ItemRegionDetector.Detect(frame, words)
        };

        // A glyph tooltip spans more than one line; a region whose content reads as a
        // single line is not the glyph's tooltip.
        if (target.Glyph
            && !detected.IsFullFrame
            && detected.ContentBounds.Height <= SingleLineContentMax(frame.Height))
        {
            // Bounds at 0,0 spanning the whole frame reject the region. The single-line limit is
            // 1/24 of the frame height, so a 1080-pixel frame rejects glyph content 45 pixels tall
            // or less.
            return new DetectedRegion(Rectangle.Empty with { Size = frame },
                "full-frame (glyph tooltip read as a single line)", words);
        }

        return detected;
    }

    /// <summary>
    /// (crop, detail) for a detected region: edge/corner-detected border, then
    /// the top icon extended when OCR missed part of a multi-line title. Images
    /// with no detected region keep the full screenshot because there is no tooltip
    /// evidence to crop to.
    /// </summary>
    public static (Rectangle Crop, string Method) RefineCrop(Bitmap frame, CaptureTarget target, DetectedRegion region)
    {
        // Returning here skips building a luma field for a crop that never changes.
        if (region.IsFullFrame) return (region.Bounds, region.Method);

        return RefineCrop(LumaField.From(frame), frame.Width, frame.Height, frame.Size,
            target, region);
    }

    /// <summary>
    /// The refinement stages over an already-rasterized luma field shared by the
    /// border, icon, and footer stages.
    /// </summary>
    internal static (Rectangle Crop, string Method) RefineCrop(
        ILumaField luma, int frameW, int frameH, Size frameSize,
        CaptureTarget target, DetectedRegion region)
    {
        // The guard is repeated because this overload is also called directly with a prepared luma
        // field.
        if (region.IsFullFrame) return (region.Bounds, region.Method);

        var crop = region.Bounds;
        var detail = region.Method;
        var isParagon = target.Section == CaptureSectionKind.Paragon;

        // Border snapping starts from the detector bounds. Every later stage works from its
        // result, so the icon anchor and the footer trim see the snapped edges.
        var border = SnapBorder(luma, frameW, frameH, target.Section, region.Bounds, region.ContentBounds);
        // Each stage adds its tag only when it changed the crop, so the method text lists just the
        // stages that fired.
        if (border != region.Bounds)
        {
            crop = border;
            detail += " +border";
        }

        // Only Skills with a hover point and Paragon have an icon anchor, so equipment and
        // talisman crops never get an icon extension. A paragon anchor is the crop's middle
        // column: Left 400 with Width 301 gives X 550.
        if (IconAnchorX(target, crop) is { } iconAnchorX
            && HasOverhangingIcon(target, region, frameH))
        {
            var extended = TooltipIconExtender.Extend(
                isParagon ? IconOverhang.Paragon : IconOverhang.Skill,
                luma, frameW, frameH,
                crop, new Point(iconAnchorX, crop.Top));
            if (extended != crop)
            {
                crop = extended;
                detail += " +icon";
            }
        }

        if (isParagon)
        {
            // The footer trim works on the crop after any icon extension.
            var footer = TooltipFooterTrimmer.Trim(luma, frameW, frameH, crop, region.ContentBounds);
            if (footer != crop)
            {
                crop = footer;
                detail += " +footer";
            }
        }

        if (target.Section == CaptureSectionKind.Skills)
        {
            // Size normalization is the last stage, so it applies to the crop that all earlier
            // stages produced.
            var normalized = SkillCropNormalizer.Normalize(frameSize, crop);
            if (normalized != crop)
            {
                crop = normalized;
                detail += " +size";
            }
        }

        return (crop, detail);
    }

    /// <summary>Border snapping as the app applies it, on a rasterized frame.</summary>
    internal static Rectangle SnapBorder(
        Bitmap frame, CaptureSectionKind section, Rectangle bounds, Rectangle content)
    {
        return SnapBorder(LumaField.From(frame), frame.Width, frame.Height,
            section, bounds, content);
    }

    private static Rectangle SnapBorder(ILumaField luma, int frameW, int frameH,
        CaptureSectionKind section, Rectangle bounds, Rectangle content)
    {
        var fullScreen = section == CaptureSectionKind.Equipment
            || section == CaptureSectionKind.Talisman;
        if (section == CaptureSectionKind.Talisman)
        {
            // Talisman tooltips use their own corner-first refinement.
            return TooltipBorderRefiner.RefineTalisman(
                luma, frameW, frameH, bounds, content);
        }

        // Paragon gets a wider margin (0.12 against 0.065) and no content-gap limit. Equipment
        // gets twice the span of the other sections.
        return TooltipBorderRefiner.Refine(
            luma,
            frameW, frameH,
            bounds, content,
            margin: section == CaptureSectionKind.Paragon ? ParagonRegionDetector.SideReachDeepFrac : 0.065,
            maxContentGap: section != CaptureSectionKind.Paragon,
            span: fullScreen ? ItemRegionDetector.TopBandDepthFrac : 0.06);
    }

    /// <summary>The window-sizing settings for a section that anchors an OCR window at the
    /// hover point, or null for a section whose window is size-independent.</summary>
    private static HoverRegionSettings? RegionSettingsFor(CaptureTarget target) => target.Section switch
    {
        CaptureSectionKind.Skills => SkillRegionDetector.RegionSettings,
        CaptureSectionKind.Paragon => ParagonRegionDetector.RegionSettings,
        _ => null,
    };

    /// <summary>
    /// A skill and paragon tooltip sits beside its hovered node; its icon lifts off the top.
    /// The exception: a paragon tooltip whose content is a single line, which takes no
    /// icon scan.
    /// </summary>
    private static bool HasOverhangingIcon(
        CaptureTarget target, DetectedRegion region, int frameHeight) =>
        target.Section != CaptureSectionKind.Paragon
        || region.ContentBounds.Height > SingleLineContentMax(frameHeight);

    /// <summary>A tooltip this height holds one stat line, not the block of a
    /// multi-line tooltip.</summary>
    private static double SingleLineContentMax(int frameHeight) =>
        frameHeight * (1.0 / 24);

    /// <summary>The node-icon column used to find an overhanging top icon row.</summary>
    private static int? IconAnchorX(CaptureTarget target, Rectangle bounds) =>
        target switch
        {
            { Section: CaptureSectionKind.Skills, Hover: { } hover } => hover.X,
            { Section: CaptureSectionKind.Paragon } => bounds.Left + bounds.Width / 2,
            _ => null
        };

    public void Dispose() => _ocr.Dispose();
}
