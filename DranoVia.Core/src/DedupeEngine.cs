namespace DranoVia.Core;

/// <summary>
/// Finds duplicate model files by size, then sample hash, then file identity, and moves spare
/// copies to the trash folder while reporting progress through OnProgress.
/// </summary>
public sealed class DedupeEngine
{
    private readonly DranoViaConfig _config;

    public DedupeEngine(DranoViaConfig config) { _config = config; }

    public event Action<string, string>? OnProgress;

    /// <summary>Finds groups of identical files. Read-only — call Apply to act on the result.</summary>
    public DedupeReport Analyze(Catalog catalog)
    {
        // Counts only hashes computed in this call; cached hashes from the catalogue are not
        // included.
        int hashedNow = 0;

        // Phase 1 — the cheap check everything else rests on: same size, probably the same
        // file. Two files can never be equal while their sizes differ.
        var bySize = catalog.Entries
            .Where(kv => kv.Value.Size > 0 && File.Exists(kv.Key))
            .GroupBy(kv => kv.Value.Size)
            .Where(g => g.Count() > 1)
            .ToList();

        // Phase 2 — sample-hash the whole size-collision set in parallel. The quick hash is a
        // pure read and independent per file, so a batch of uncached checkpoints hashes across
        // cores instead of one at a time.
        var pending = bySize.SelectMany(g => g).Where(kv => kv.Value.QuickHash == null).ToList();
        // With every candidate already hashed, the parallel pass and its progress reports are
        // skipped entirely.
        if (pending.Count > 0)
        {
            int done = 0;
            // Progress is reported every tenth file and on the last one, and may arrive from any
            // worker thread, so a handler must marshal to its own thread.
            Parallel.ForEach(pending, new ParallelOptions { MaxDegreeOfParallelism = 8 }, kv =>
            {
                try
                {
                    kv.Value.QuickHash = Hashing.QuickHash(kv.Key);
                    // The counter is shared across workers, so Interlocked keeps each completed
                    // file counted exactly once.
                    int n = Interlocked.Increment(ref done);
                    if (n % 10 == 0 || n == pending.Count)
                        OnProgress?.Invoke($"{n} of {pending.Count}", "hashing");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* unreadable just sits this pass out */ }
            });
            // Files that could not be read never reach the increment, so this is the number
            // actually hashed, not the number attempted.
            hashedNow = done;
        }

        // Phase 3 — within each collision set, files whose sample hashes agree are reported
        // together as one group of duplicates.
        var groups = new List<DuplicateGroup>();
        foreach (var sizeGroup in bySize)
        {
            // A file the sample hash could not read has no place in any group.
            var likely = sizeGroup.Where(kv => kv.Value.QuickHash != null).ToList();
            if (likely.Count < 2) continue;

            foreach (var byQuick in likely.GroupBy(kv => kv.Value.QuickHash!).Where(g => g.Count() > 1))
            {
                // Every hard link to one file shares its file id, so each distinct file counts
                // once; a set of links to a single file is never reported as duplicates.
                var byFile = byQuick
                    .GroupBy(kv => (object?)FileIdentity.TryGet(kv.Key) ?? kv.Key)
                    .Select(g => g.First())
                    .ToList();
                // Two paths that resolve to the same file id leave one entry here, and the group
                // is dropped.
                if (byFile.Count < 2) continue;

                // Paths are sorted case-insensitively so the same group lists its copies in a
                // stable order between runs; kind and family come from the first distinct file.
                groups.Add(new DuplicateGroup(byQuick.Key, sizeGroup.Key,
                    byFile.Select(kv => kv.Key).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(),
                    byFile[0].Value.Info.Kind, byFile[0].Value.Info.Family));
            }
        }
        // Largest waste first, so the groups worth most space head the report.
        return new DedupeReport(groups.OrderByDescending(g => g.WastedBytes).ToList(), hashedNow);
    }

    /// <summary>The canonical copy of a group is the one that stays where it is — the copy
    /// most likely to be the one something already points at: the oldest, and among equals
    /// the shortest path.</summary>
    public static string PickKeeper(DuplicateGroup group) =>
        group.Paths
            .OrderBy(p => SafeModified(p))
            .ThenBy(p => p.Length)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .First();

    /// <summary>
    /// A file whose time cannot be read, or that is gone, sorts last, so it is never preferred as
    /// the keeper over a readable copy.
    /// </summary>
    private static DateTime SafeModified(string path)
    {
        // A missing file reads as 1601, the earliest time of all, so it is checked for first.
        try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MaxValue; }
        catch (IOException) { return DateTime.MaxValue; }
    }

    /// <summary>Trash every redundant copy — all but one per group — leaving each group
    /// holding a single copy. Every move is listed in the result, and the copies wait in the
    /// trash folder; nothing is deleted for good.</summary>
    public DedupeApplyResult Apply(Catalog catalog, DedupeReport report) =>
        ApplySelected(catalog, report.Groups.Select(g =>
        {
            string keeper = PickKeeper(g);
            // The comparison ignores case, matching how the keeper was chosen, so differently
            // cased spellings of the keeper's path are kept too.
            return (g, (IReadOnlyCollection<string>)g.Paths.Where(p => !string.Equals(p, keeper, StringComparison.OrdinalIgnoreCase)).ToList());
        }));

    /// <summary>Trash exactly the copies chosen. A group whose selection would take
    /// <i>every</i> copy is skipped outright — there must always be one left to keep.</summary>
    public DedupeApplyResult ApplySelected(Catalog catalog,
        IEnumerable<(DuplicateGroup Group, IReadOnlyCollection<string> Remove)> selection)
    {
        var moved = new List<(string, string)>();
        var warnings = new List<string>();
        long saved = 0;

        // Returns before touching any file, with nothing moved and zero bytes saved.
        if (!_config.HasTrashDir)
            return new DedupeApplyResult(moved, 0, new[] { "No trash folder is set — choose one in Settings first." });

        // Called once before any move, so every move in this call goes to the same resolved
        // folder.
        _config.ResolveTrashDir();

        foreach (var (group, remove) in selection)
        {
            // Counts selected paths, not distinct ones, so a selection listing a path twice can
            // trip this check with a copy still unselected.
            if (remove.Count >= group.Paths.Count)
            {
                warnings.Add($"Skipped a group of {Path.GetFileName(group.Paths[0])}: every copy was selected — one must stay.");
                continue;
            }

            foreach (string path in remove)
            {
                // A path already gone is passed over silently; it adds no warning and no saved
                // bytes.
                if (!File.Exists(path)) continue;
                try
                {
                    string dest = Trash.Move(_config, path, group.Kind, group.Family);
                    // Drop it from the catalogue under its old path, so a later Analyze sees
                    // the file as simply gone rather than vanished-without-explanation.
                    catalog.Entries.Remove(path);
                    moved.Add((path, dest));
                    // For example, trashing two copies of a 6 GB file adds 12 GB.
                    saved += group.FileSize; // every copy removed frees one file's size
                    OnProgress?.Invoke(Path.GetFileName(path), "trashed");
                }
                catch (IOException ex) { warnings.Add($"{path}: {ex.Message}"); }
            }
        }

        return new DedupeApplyResult(moved, saved, warnings);
    }
}
