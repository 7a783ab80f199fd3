namespace D4BuildGenerator.Sharing;

/// <summary>Where a page stands, as far as this PC can tell.</summary>
public enum PageState
{
    NotPublished,
    UpToDate,
    HasChanges,

    /// <summary>The page moved forward since this PC last wrote it.</summary>
    ChangedOnWebsite,

    /// <summary>The website has a page this PC never made.</summary>
    PublishedElsewhere,
}

/// <summary>
/// One card's view of its own publishing.
/// </summary>
/// <remarks>
/// <para>Whether a page is behind this PC is worked out here, not by asking the
/// website.</para>
///
/// <para>Changed on the website is not a plain update: one click should not
/// overwrite what was changed over there, so the card offers to replace it
/// instead. An automatic update may only fire for
/// <see cref="PageState.HasChanges"/>.</para>
/// </remarks>
public static class PageStatus
{
    /// <summary>Work out the state from this PC's record and one website listing.</summary>
    /// <param name="record">This PC's memory for the session, or null.</param>
    /// <param name="server">The website's page for the session, or null when it has none.</param>
    /// <param name="fileHash">The session file's current SHA-256, or null when unknown.</param>
    public static PageState Of(PublishRecord? record, PublishedBuild? server, string? fileHash)
    {
        // No page on the website means not published, even if this PC still holds a record for the
        // session.
        if (server is null) { return PageState.NotPublished; }
        // A page under another id, or one with no record here, can be replaced but never updated.
        if (record is null || record.PublishedId != server.Id) { return PageState.PublishedElsewhere; }
        // This is checked before the file hash, so a change made on the website outranks edits
        // here and auto-update cannot overwrite it.
        if (!string.Equals(record.PublishedUtc, server.PublishedUtc, StringComparison.Ordinal))
        {
            return PageState.ChangedOnWebsite;
        }
        // An unknown file hash counts as up to date. Hex digests are compared ignoring case.
        return fileHash is not null && !string.Equals(fileHash, record.FileSha256, StringComparison.OrdinalIgnoreCase)
            ? PageState.HasChanges
            : PageState.UpToDate;
    }

    /// <summary>True when a card should publish without being asked.</summary>
    public static bool MayAutoUpdate(PageState state, int itemCount) =>
        state == PageState.HasChanges && itemCount > 0;

    /// <summary>The words a card shows and the action its arrow offers.</summary>
    public static PageView View(PageState state, PublishJob job, int itemCount, bool autoUpdate)
    {
        var hasLink = state != PageState.NotPublished;

        // A waiting, uploading or failed job is shown in place of the page state.
        if (job is PublishJob.Waiting) { return new PageView("Waiting…", "Waiting for the capture to finish…", PageTone.Busy, PublishAction.None, hasLink, CanCancel: true); }
        if (job is PublishJob.Uploading uploading)
        {
            // Progress 0.456 shows as 46%. Values outside 0–1 are clamped to 0% or 100%.
            var percent = $"{Math.Clamp((int)Math.Round(uploading.Progress * 100), 0, 100)}%";
            return new PageView("Uploading…", "Uploading… " + percent, PageTone.Busy, PublishAction.None, hasLink, CanCancel: true);
        }
        if (job is PublishJob.Failed failed)
        {
            // A failure always offers Retry. It can be cancelled only while another try is
            // scheduled.
            var reason = failed.Message + (failed.WillRetry ? " It will try again shortly." : "");
            return new PageView(failed.WillRetry ? "Retrying soon" : "Not uploaded", reason,
                PageTone.Error, PublishAction.Retry, hasLink, CanCancel: failed.WillRetry);
        }

        return state switch
        {
            PageState.NotPublished => itemCount == 0
                ? new PageView("", "Not published — capture something first.", PageTone.Quiet, PublishAction.None, false, false)
                : new PageView("", "Not published", PageTone.Quiet, PublishAction.Publish, false, false),
            PageState.UpToDate => new PageView("Published", "Published · up to date", PageTone.Ok, PublishAction.None, true, false),
            PageState.HasChanges when itemCount == 0 => new PageView(
                "Published · emptied", "Published · every item was removed here; the page keeps its pictures.",
                PageTone.Warning, PublishAction.None, true, false),
            PageState.HasChanges => new PageView(
                "Has changes", autoUpdate ? "Published · has changes, updating shortly" : "Published · has changes",
                PageTone.Warning, PublishAction.Update, true, false),

            // One click here could erase what was changed on the website,
            // so the action is a replace, not an update.
            PageState.ChangedOnWebsite => new PageView(
                "Changed on website", "Published again from somewhere else since this PC sent it.",
                PageTone.Warning, PublishAction.Replace, true, false),

            // Not a build this PC made: replacing it is a decision, not a default.
            _ => new PageView("Published", "Published (not from this PC)", PageTone.Ok, PublishAction.Replace, true, false),
        };
    }
}

/// <summary>One card's words and what its arrow offers. A frozen value, safe to render on any thread.</summary>
public sealed record PageView(
    string ListLabel,
    string RailText,
    PageTone Tone,
    PublishAction Action,
    bool HasLink,
    bool CanCancel)
{
    public string ActionLabel => Action switch
    {
        PublishAction.Publish => "Publish",
        PublishAction.Update => "Update page",
        PublishAction.Replace => "Replace with this version…",
        PublishAction.Retry => "Try again",
        _ => "",
    };
}
