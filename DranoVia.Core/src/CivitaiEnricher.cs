using System.Text.Json;

namespace DranoVia.Core;

/// <summary>
/// Errors collects per-file messages so one failed lookup does not stop the pass.
/// </summary>
public sealed record EnrichResult(int Hashed, int Found, int NotFound, int Skipped,
                                  IReadOnlyList<string> Errors);

/// <summary>
/// Hashes every catalog entry that doesn't have a SHA256 yet, then asks Civitai about each
/// hash and caches the answer.
/// </summary>
public sealed class CivitaiEnricher
{
    // The pause between two lookups, so a long pass does not hammer Civitai.
    private static readonly TimeSpan Pace = TimeSpan.FromMilliseconds(500);

    private readonly DranoViaConfig _config;

    public CivitaiEnricher(DranoViaConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// Reports progress as two strings to whoever subscribes.
    /// </summary>
    public event Action<string, string>? OnProgress;

    /// <summary>
    /// Looks up the named catalog entries (<paramref name="keys"/>, again even if looked up
    /// before), or else up to <paramref name="limit"/> entries not yet looked up, smallest first.
    /// A hit writes its .civitai.info and preview beside the model file; an answer of either kind
    /// is kept in the entry, so a later pass skips it.
    /// </summary>
    public async Task<EnrichResult> EnrichAsync(Catalog catalog, int limit, IReadOnlyCollection<string>? keys = null)
    {
        IEnumerable<KeyValuePair<string, CatalogEntry>> chosen = keys is null
            ? catalog.Entries.Where(kv => kv.Value.Civitai is null).OrderBy(kv => kv.Value.Size)
            : keys.Where(catalog.Entries.ContainsKey).Select(k => new KeyValuePair<string, CatalogEntry>(k, catalog.Entries[k]));
        // Civitai knows files, so a Diffusers folder is left out, and a sharded model goes by its first shard.
        var work = chosen.Where(kv => !kv.Value.IsFolder && kv.Value.Shard is null or { Index: 1 }).Take(limit).ToList();

        using var client = new CivitaiClient(_config.CivitaiUrl);
        int hashed = 0, found = 0, notFound = 0, skipped = 0;
        var errors = new List<string>();
        var asked = false;
        foreach (var (path, entry) in work)
        {
            var name = Path.GetFileName(path);
            if (!File.Exists(path))
            {
                skipped++;
                OnProgress?.Invoke(name, "skipped: the file is gone");
                continue;
            }
            try
            {
                if (entry.Sha256 is null)
                {
                    OnProgress?.Invoke(name, "hashing");
                    entry.Sha256 = await Task.Run(() => Hashing.Sha256(path));
                    hashed++;
                }
                if (asked) await Task.Delay(Pace);
                asked = true;
                var (info, raw) = await client.GetByHashAsync(entry.Sha256);
                if (info.NotFound)
                {
                    entry.Civitai = info;
                    notFound++;
                    OnProgress?.Invoke(name, "not found");
                    continue;
                }
                // The sidecars carry the names the drive shows beside the model.
                var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
                File.WriteAllText(stem + ".civitai.info", raw);
                if (info.PreviewUrl is { } url)
                {
                    var ext = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
                    File.WriteAllBytes(stem + ".preview" + (ext.Length > 0 ? ext : ".jpeg"), await client.DownloadAsync(url));
                }
                entry.Civitai = info;
                found++;
                OnProgress?.Invoke(name, "found: " + info.Name);
            }
            catch (CivitaiRegionBlockedException ex)
            {
                // Every further lookup would be refused the same way.
                errors.Add(ex.Message);
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                       or IOException or UnauthorizedAccessException or UriFormatException)
            {
                errors.Add($"{name}: {ex.Message}");
            }
        }
        return new EnrichResult(hashed, found, notFound, skipped, errors);
    }
}
