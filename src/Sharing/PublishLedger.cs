using System.Text.Json;
using D4BuildGenerator.Storage;

namespace D4BuildGenerator.Sharing;

/// <summary>
/// One session's remembered publish.
/// </summary>
/// <remarks>
/// Keyed by the <i>session</i> id, not the build id.
/// </remarks>
/// <param name="PublishedId">The page this session went up as.</param>
/// <param name="Url">The address that was handed out.</param>
/// <param name="PublishedUtc">The website's own page version, used to notice a change made over there.</param>
/// <param name="FileSha256">The session file's SHA-256 at publish time.</param>
public sealed record PublishRecord(
    string PublishedId,
    string Url,
    string PublishedUtc,
    string FileSha256,
    string AuthorToken,
    bool Unlisted);

/// <summary>
/// Which pages this PC published, so a switch, a crash or a restart does not
/// forget that a card's page existed.
/// </summary>
public sealed class PublishLedger
{
    private const string FileName = "publishing.json";
    private readonly string _path;

    private Dictionary<string, PublishRecord> _records;

    public PublishLedger(string directory)
    {
        _path = Path.Combine(directory, FileName);
        _records = Read(_path);
    }

    public static PublishLedger ForCurrentUser() => new(StoragePaths.Root);

    public PublishRecord? Get(string sessionId) => _records.GetValueOrDefault(sessionId);

    public void Set(string sessionId, PublishRecord record)
    {
        _records[sessionId] = record;
        // Every change rewrites the whole file at once.
        Write();
    }

    public void Remove(string sessionId)
    {
        // Removing an unknown session does not touch the file.
        if (_records.Remove(sessionId)) { Write(); }
    }

    /// <summary>Forget every session that is not in the given list.</summary>
    public void KeepOnly(IEnumerable<string> publishedSessionIds)
    {
        var keep = new HashSet<string>(publishedSessionIds, StringComparer.Ordinal);
        var before = _records.Count;
        _records = _records.Where(pair => keep.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Entries are only ever dropped here, so an unchanged count means nothing changed and the
        // file is left alone.
        if (_records.Count != before) { Write(); }
    }

    private static Dictionary<string, PublishRecord> Read(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, PublishRecord>>(File.ReadAllText(path));
                // A file holding JSON null gives null here and falls through to an empty ledger.
                if (loaded is not null) { return new Dictionary<string, PublishRecord>(loaded, StringComparer.Ordinal); }
            }
        }
        catch (IOException) { /* An unreadable ledger is forgotten; the next publish writes a new one. */ }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        // A missing, unreadable or malformed file starts an empty ledger rather than failing
        // construction.
        return new Dictionary<string, PublishRecord>(StringComparer.Ordinal);
    }

    private void Write()
    {
        try
        {
            // The storage folder may not exist yet on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_records, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException) { /* A failed write must never break a publish. */ }
        catch (UnauthorizedAccessException) { }
    }
}
