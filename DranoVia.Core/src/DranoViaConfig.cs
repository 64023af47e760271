using System.Text.Json;
using System.Text.Json.Serialization;

namespace DranoVia.Core;

/// <summary>
/// Persisted settings; members marked JsonIgnore are derived and are never written to config.json.
/// </summary>
public sealed class DranoViaConfig
{
    public List<string> SourceRoots { get; set; } = [];
    public string? SaveRoot { get; set; }
    /// <summary>
    /// The default path depends on the current user's local app data folder when the config is
    /// first created.
    /// </summary>
    public string ViewRoot { get; set; } = Path.Combine(AppDataDir, "view");
    public string DriveLetter { get; set; } = "T";
    public string? HuggingFaceToken { get; set; }
    public string? CivitaiApiKey { get; set; }
    /// <summary>The Civitai site's root that 'tv enrich' asks; point it at a stand-in to try enrichment offline.</summary>
    public string CivitaiUrl { get; set; } = "https://civitai.com";
    public List<RoutingRule> RoutingRules { get; set; } = [];
    public List<CustomView> CustomViews { get; set; } = [];
    public string? TrashDir { get; set; }
    [JsonIgnore] public bool HasTrashDir => !string.IsNullOrWhiteSpace(TrashDir);

    public string ResolveTrashDir() => HasTrashDir ? TrashDir! : throw new InvalidOperationException("No trash folder has been chosen yet.");

    /// <summary>
    /// The one folder per volume that holds everything this tool puts there:
    /// the inbox for files still downloading and the parts of files being
    /// split. Derived from where a path sits rather than stored, so there is
    /// no second setting to keep in sync and no assumption that everything
    /// lives on C: — a path on any volume gets its container on that volume.
    /// </summary>
    public static string ContainerFor(string pathOnVolume)
    {
        // GetFullPath resolves a relative path against the current directory before its root is
        // taken.
        var root = Path.GetPathRoot(Path.GetFullPath(pathOnVolume));
        return string.IsNullOrEmpty(root)
            ? Path.Combine(AppDataDir, "parts")     // no drive root — fall back safely
            : Path.Combine(root, "DranoVia");
    }

    /// <summary>Where a file's parts go: inside the container of the volume the
    /// file lives on, so splitting a file on T: writes under T:\DranoVia\parts
    /// and never to C:.</summary>
    public static string PartsRootFor(string pathOnVolume) =>
        Path.Combine(ContainerFor(pathOnVolume), "parts");

    /// <summary>
    /// When set, this wins over every other rule for choosing the inbox.
    /// </summary>
    public string? InboxOverride { get; set; }   // dev only: read instead of the derived inbox
    public string InboxDir
    {
        get
        {
            // Without a save root, or with one on the same volume as app data, the inbox sits
            // under app data; otherwise it goes in the save volume's container.
            if (InboxOverride is not null)
                return InboxOverride;
            if (!HasSaveRoot)
                return Path.Combine(AppDataDir, "inbox");
            var save = SaveRoot!;
            // The inbox is kept on the save root's volume, so the File.Move in SaveRouter does not
            // turn into a copy across volumes.
            return string.Equals(Path.GetPathRoot(Path.GetFullPath(save)), Path.GetPathRoot(AppDataDir), StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(AppDataDir, "inbox")
                : Path.Combine(ContainerFor(save), "inbox");
        }
    }

    /// <summary>Best effort, and safe to call again later: it works once the
    /// folder exists, so a missing container just means it runs later.</summary>
    public static void HideContainer(string pathOnVolume)
    {
        var container = ContainerFor(pathOnVolume);
        try
        {
            // Returns early when the container is missing, so calling this before the folder is
            // created does nothing.
            if (!Directory.Exists(container)) return;
            var info = new DirectoryInfo(container);
            // Only the Hidden flag is added; every other attribute the folder has is kept.
            if (!info.Attributes.HasFlag(FileAttributes.Hidden))
                info.Attributes |= FileAttributes.Hidden;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    [JsonIgnore] public bool HasSaveRoot => !string.IsNullOrWhiteSpace(SaveRoot);
    public string ResolveSaveRoot() => HasSaveRoot ? SaveRoot! : throw new InvalidOperationException("No save folder has been chosen yet.");

    /// <summary>
    /// Evaluated on every access, not cached. The folder is created when missing (as
    /// ~/.local/share can be on Linux), since GetFolderPath gives "" for a missing one.
    /// </summary>
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DranoVia");
    public static string ConfigPath => Path.Combine(AppDataDir, "config.json");
    public static string CatalogPath => Path.Combine(AppDataDir, "catalog.json");

    /// <summary>
    /// Null-valued settings are left out of the file, so an unset token or save root never appears
    /// in config.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// A missing file and a JSON "null" are both errors; no default config is ever made up here.
    /// </summary>
    public static DranoViaConfig Load() =>
        File.Exists(ConfigPath)
            ? JsonSerializer.Deserialize<DranoViaConfig>(File.ReadAllText(ConfigPath), JsonOpts)
              ?? throw new InvalidDataException("Could not parse " + ConfigPath)
            : throw new FileNotFoundException("No config at " + ConfigPath + ". Run 'tv init' first.");

    public void Save()
    {
        Directory.CreateDirectory(AppDataDir);
        // The file is overwritten in place, so a failure partway through can leave config.json
        // truncated.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
    }
}
