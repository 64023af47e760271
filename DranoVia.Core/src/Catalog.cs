using System.Text.Json;
using System.Text.Json.Serialization;

namespace DranoVia.Core;

/// <summary>
/// The model metadata store. Keyed by absolute path.
/// </summary>
public sealed class Catalog
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Paths differing only in letter case map to the same entry. Loading fills this dictionary
    /// rather than replacing it, so a loaded catalog keeps the comparer.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, CatalogEntry> Entries { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public static Catalog Load(string path)
    {
        // A missing file is not an error: the first run starts from an empty catalog.
        if (!File.Exists(path)) return new();
        try { return JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), JsonOpts) ?? new(); }
        catch (JsonException) { return new(); }   // corrupt catalog → rescan, don't crash
    }

    public void Save(string path)
    {
        // WriteAllText does not create missing folders, so the parent directory is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
    }
}

public sealed class CatalogEntry
{
    public required long Size { get; set; }       // from the filesystem, zero cost
    /// <summary>
    /// Together with Size, this lets a rescan tell whether a file changed without re-reading it.
    /// </summary>
    public required long MTimeTicks { get; set; }

    public int ClassifierVersion { get; set; }

    public required ModelInfo Info { get; set; }
    public ShardInfo? Shard { get; set; }
    public bool IsFolder { get; set; }
    public string? Sha256 { get; set; }
    public string? QuickHash { get; set; }

    // Enriched from Civitai after hashing. Null until `tv enrich` has found this file.
    public CivitaiInfo? Civitai { get; set; }
    public DateTime? LastVerifiedUtc { get; set; }
}
