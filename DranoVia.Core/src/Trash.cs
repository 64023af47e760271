namespace DranoVia.Core;

/// <summary>
/// Moves files into the trash folder, under the same KIND/FAMILY/ layout the
/// save folders use.
/// </summary>
public static class Trash
{
    /// <summary>
    /// Moves a file or folder into the trash under its mirrored
    /// KIND/FAMILY/ path; the destination never overwrites, only gains a
    /// numeric suffix if the name is taken.
    /// </summary>
    public static string Move(DranoViaConfig config, string path, ModelKind kind, string family)
    {
        var typeFolder = ModelPlacements.KindFolders.GetValueOrDefault(kind, "_unsorted");
        // Takes the same fallback folders as SaveRouter, so the trash mirrors the save layout
        // exactly.
        var familyFolder = family is null or "unknown" ? "_unsorted" : family;
        // Throws InvalidOperationException before anything is created if no trash folder is set.
        var destDir = Path.Combine(config.ResolveTrashDir(), typeFolder, familyFolder);
        Directory.CreateDirectory(destDir);

        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var candidate = Path.Combine(destDir, name + ext);
        var n = 2;
        // Looks for both files and folders, so a moved folder never lands on an existing file of
        // the same name, or the other way round.
        while (File.Exists(candidate) || Directory.Exists(candidate))
        {
            candidate = Path.Combine(destDir, $"{name} ({n}){ext}");
            n++;
        }
        // A folder's "extension" is whatever follows its last dot, so "v1.5" would become "v1
        // (2).5".
        if (Directory.Exists(path))
            Directory.Move(path, candidate);
        else
            File.Move(path, candidate);
        return candidate;
    }
}
