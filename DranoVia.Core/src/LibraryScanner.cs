using System.Text.Json;

namespace DranoVia.Core;

/// <summary>
/// Outcome of one scan: files read and classified now, files left as catalogued because they had
/// not changed, files that could not be read, and a "file: message" line for each of those.
/// </summary>
public sealed record ScanResult(int Scanned, int Cached, int Failed, IReadOnlyList<string> Errors);

/// <summary>
/// Walks every source folder, and the save folder, and brings the catalog in line with what is on
/// disk: new and changed model files are classified, unchanged ones keep their entry, and entries
/// whose file is gone are dropped.
/// </summary>
public sealed class LibraryScanner
{
    private readonly DranoViaConfig _config;

    public LibraryScanner(DranoViaConfig config) => _config = config;

    /// <summary>Raised once for each file or Diffusers folder looked at, cached or not.</summary>
    public event Action<string>? OnFileScanned;

    public ScanResult Scan(Catalog catalog)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        var roots = _config.SourceRoots.Select(r => Path.GetFullPath(r)).ToList();
        // What is filed into the save folder belongs on the drive too, and it may sit outside every source.
        if (_config.HasSaveRoot) roots.Add(Path.GetFullPath(_config.ResolveSaveRoot()));
        // Copies that dedupe moved to the trash are not part of the library, even under a source.
        var trash = _config.HasTrashDir ? Path.GetFullPath(_config.ResolveTrashDir()) : null;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        int scanned = 0, cached = 0;

        foreach (var root in roots.Where(Directory.Exists))
        {
            // A Diffusers folder is one model, so the files inside it are not catalogued on their own.
            var folders = DiffusersModel.FindUnder(root, options).Where(f => !IsUnder(f, trash)).ToList();
            foreach (var folder in folders.Where(seen.Add))
            {
                OnFileScanned?.Invoke(folder);
                var size = DiffusersModel.TotalSize(folder);
                var ticks = Directory.GetLastWriteTimeUtc(folder).Ticks;
                if (IsCurrent(catalog, folder, size, ticks)) { cached++; continue; }
                catalog.Entries[folder] = new CatalogEntry
                {
                    Size = size, MTimeTicks = ticks, ClassifierVersion = ModelClassifier.Version,
                    Info = DiffusersModel.Classify(folder), IsFolder = true,
                };
                scanned++;
            }

            foreach (var file in ModelFiles.Enumerate(root, options))
            {
                if (IsUnder(file, trash) || folders.Any(f => IsUnder(file, f)) || !seen.Add(file)) continue;
                OnFileScanned?.Invoke(file);
                try
                {
                    var info = new FileInfo(file);
                    var ticks = info.LastWriteTimeUtc.Ticks;
                    if (IsCurrent(catalog, file, info.Length, ticks)) { cached++; continue; }
                    var model = ModelFiles.Classify(file);
                    // Not a weight file (training state and the like): it has no place in the catalog.
                    if (model is null) { catalog.Entries.Remove(file); continue; }
                    catalog.Entries[file] = new CatalogEntry
                    {
                        Size = info.Length, MTimeTicks = ticks, ClassifierVersion = ModelClassifier.Version,
                        Info = model, Shard = SafetensorsHeader.DetectShard(Path.GetFileName(file)),
                    };
                    scanned++;
                }
                catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or JsonException
                                           or IOException or UnauthorizedAccessException)
                {
                    errors.Add($"{file}: {ex.Message}");
                }
            }
        }

        // A source on an unplugged drive keeps its entries; a removed source, or a file gone from
        // a source that is there, leaves the catalog.
        foreach (var key in catalog.Entries.Keys.ToList())
        {
            var root = roots.FirstOrDefault(r => IsUnder(key, r));
            if (root is null || IsUnder(key, trash) || (Directory.Exists(root) && !seen.Contains(key)))
                catalog.Entries.Remove(key);
        }

        return new ScanResult(scanned, cached, errors.Count, errors);
    }

    private static bool IsCurrent(Catalog catalog, string path, long size, long ticks) =>
        catalog.Entries.TryGetValue(path, out var entry)
        && entry.Size == size && entry.MTimeTicks == ticks && entry.ClassifierVersion == ModelClassifier.Version;

    private static bool IsUnder(string path, string? folder) =>
        folder is not null
        && (string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
}
