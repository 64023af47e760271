/*
 * Sweeps the inbox once and files each finished model file under a destination root, then a kind
 * folder, then a family folder. RouteAll opens each file to confirm nothing is still writing it,
 * then classifies it. It picks the destination from the first matching routing rule, or else the
 * save root. ResolveDestination handles a name already taken by choosing a suffixed name, or by
 * reporting an identical copy so the inbox file is deleted. Files that are locked, unrecognised or
 * have nowhere to go stay put and count as skipped, so a later pass can retry them.
 */
namespace DranoVia.Core;

public sealed class SaveRouter
{
    private readonly DranoViaConfig _config;
    public SaveRouter(DranoViaConfig config) => _config = config;

    public RouteResult RouteAll()
    {
        var inbox = _config.InboxDir;
        // Without an inbox there is nothing to sweep, so an empty result is returned.
        if (!Directory.Exists(inbox))
            return new RouteResult([], 0, []);

        var moved = new List<(string, string)>();
        var errors = new List<string>();
        var skipped = 0;

        foreach (var path in ModelFiles.Enumerate(inbox, new EnumerationOptions()))
        {
            try
            {
                // Still being written or held open: this throws, and the file waits for the next pass.
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete)) { }

                var info = ModelFiles.Classify(path);
                // An unrecognised file is left in the inbox and only counted as skipped.
                if (info is null) { skipped++; continue; }

                var typeFolder = ModelPlacements.KindFolders.GetValueOrDefault(info.Kind, "_unsorted");
                var familyFolder = info.Family == "unknown" ? "_unsorted" : info.Family;

                // Rules are tried in list order and the first match wins. A match whose
                // Destination is empty falls back to the save root.
                var matchingRule = _config.RoutingRules.FirstOrDefault(r => r.Matches(info));
                var destRoot = matchingRule?.Destination is { Length: > 0 } r ? r
                             : _config.HasSaveRoot         ? _config.ResolveSaveRoot()
                             : null;
                // With no rule destination and no save root, the file waits in the inbox.
                if (destRoot is null) { skipped++; continue; }

                var destDir = Path.Combine(destRoot, typeFolder, familyFolder);
                Directory.CreateDirectory(destDir);

                var dest = ResolveDestination(destDir, Path.GetFileName(path), new FileInfo(path).Length, path);
                // Identical bytes are already kept at the destination, so the inbox copy is
                // removed.
                if (dest is null) { File.Delete(path); skipped++; continue; }   // exact duplicate

                File.Move(path, dest);
                moved.Add((path, dest));
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException or System.Text.Json.JsonException)
            {
                // A file that fails to parse is reported here and stays in the inbox.
                errors.Add($"{Path.GetFileName(path)}: not a valid safetensors file ({e.Message})");
            }
            catch (IOException) { skipped++; }   // locked — retry next pass
        }

        return new RouteResult(moved, skipped, errors);
    }

    // Same name already at the destination: same bytes means the copy we have is
    // the one already kept, so clean up; different bytes means keep the newcomer
    // under a suffixed name. Either way nothing is lost.
    private static string? ResolveDestination(string destDir, string fileName, long sourceLength, string sourcePath)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // n = 1 tries the plain name, and later passes try suffixed names. For example, a taken
        // "a.safetensors" with different bytes leads to "a (2).safetensors".
        for (int n = 1; ; n++)
        {
            var candidate = Path.Combine(destDir, n == 1 ? fileName : $"{stem} ({n}){ext}");
            if (!File.Exists(candidate))
                return candidate;
            // Comparing lengths first avoids reading both files when the sizes already differ.
            if (new FileInfo(candidate).Length == sourceLength && SameBytes(candidate, sourcePath))
                return null;     // already there
        }
    }

    private static bool SameBytes(string first, string second)
    {
        using var a = File.OpenRead(first);
        using var b = File.OpenRead(second);
        var bufA = new byte[81920];
        var bufB = new byte[81920];
        while (true)
        {
            // ReadAtLeast fills the whole buffer unless the stream ends, so both reads stay
            // chunk-aligned and a different count means different lengths.
            var readA = a.ReadAtLeast(bufA, bufA.Length, throwOnEndOfStream: false);
            var readB = b.ReadAtLeast(bufB, bufB.Length, throwOnEndOfStream: false);
            if (readA != readB || !bufA.AsSpan(0, readA).SequenceEqual(bufB.AsSpan(0, readB)))
                return false;
            // Both streams hit their end together with every chunk equal, so the files match.
            if (readA == 0)
                return true;
        }
    }
}
