using System.Runtime.InteropServices;

namespace DranoVia.Core;

/// <summary>Reads Windows' drive letters: which are free, what a taken one is, and which are
/// unsafe to move models to.</summary>
public static class DriveLetters
{
    /// <summary>
    /// A letter counts as free when its root folder does not exist, so a drive that is present but
    /// unreadable may also appear free.
    /// </summary>
    public static bool IsFree(char letter) => !Directory.Exists($@"{char.ToUpperInvariant(letter)}:\");

    /// <summary>Letters free right now, from Y down to D, then Z. Windows itself tends to settle
    /// on C then D, so working down from the top leaves whatever it hands out undisturbed.</summary>
    public static IEnumerable<char> Free()
    {
        for (char c = 'Y'; c >= 'D'; c--)
            if (IsFree(c)) yield return c;
        if (IsFree('Z')) yield return 'Z'; // last, so it's never the first pick
    }

    /// <summary>
    /// Null when no letter from D to Z is free.
    /// </summary>
    public static char? Recommended() => Free().Cast<char?>().FirstOrDefault();

    /// <summary>The picker's own choices, in the order <see cref="Free"/> gives them — what's free
    /// right now, with the current letter always present too even if it is taken.</summary>
    public static IEnumerable<char> Choices(char current)
    {
        current = char.ToUpperInvariant(current);
        var all = Free().ToList();
        if (all.Contains(current)) return all;

        // Puts a taken current letter where it would fall in the descending order, before the
        // first lower letter; Z, or no lower letter, sends it to the end.
        int index = current == 'Z' ? -1 : all.FindIndex(c => c < current);
        all.Insert(index < 0 ? all.Count : index, current);
        return all;
    }

    /// <summary>Everything the picker shows next to a drive letter — what the drive actually
    /// is, so a user recognises their USB stick or data drive by more than a letter. Null if the
    /// letter is free and there's nothing to describe.</summary>
    public static string? Describe(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        if (IsFree(letter)) return null;

        try
        {
            var info = new System.IO.DriveInfo($@"{letter}:\");
            string kind = info.DriveType switch
            {
                System.IO.DriveType.Removable => "USB or removable drive",
                System.IO.DriveType.Fixed => "local disk",
                System.IO.DriveType.Network => "network drive",
                System.IO.DriveType.CDRom => "CD or DVD drive",
                System.IO.DriveType.Ram => "RAM disk",
                _ => "drive",
            };
            // A drive that is not ready, such as an empty card reader, is described by its kind
            // alone.
            string label = info.IsReady ? info.VolumeLabel : "";
            return label.Length > 0 ? $"{kind} “{label}”" : kind;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "another drive";
        }
    }

    /// <summary>True for a drive that should never be offered as a move target: C, the one
    /// Windows is running from, the one this app runs from, a CD/DVD, a network drive, or one
    /// holding a configured source folder. Everything else — including a USB stick — is
    /// considered movable.</summary>
    public static bool IsUnsafeToMove(char letter, DranoViaConfig? config = null)
    {
        letter = char.ToUpperInvariant(letter);

        // Falls back to C when the Windows folder has no root, and C is unsafe in every case
        // anyway.
        char systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?[0] ?? 'C';
        if (letter == char.ToUpperInvariant(systemDrive) || letter == 'C') return true;

        // The drive this build is running from right now.
        string? appRoot = Path.GetPathRoot(AppContext.BaseDirectory);
        if (appRoot is { Length: > 0 } && char.ToUpperInvariant(appRoot[0]) == letter) return true;

        try
        {
            var info = new System.IO.DriveInfo($@"{letter}:\");
            if (info.DriveType is System.IO.DriveType.CDRom or System.IO.DriveType.Network) return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A drive that cannot be inspected is treated as unsafe.
            return true;
        }

        // Only the first character of each source root is compared, so a root without a drive
        // letter, such as a UNC path, can match the letter of its first character.
        if (config != null && config.SourceRoots.Any(r => r.Length > 1 && char.ToUpperInvariant(r[0]) == letter))
            return true;

        return false;
    }
}
