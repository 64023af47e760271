namespace DranoVia.Core;

/// <summary>
/// Builds the placement map — the bridge from the file on disk to the paths ComfyUI expects, plus
/// browse trees grouped by family, by medium and by custom views.
/// </summary>
public sealed class ModelPlacements(DranoViaConfig config)
{
    /// <summary>ModelKind → ComfyUI base folder.</summary>
    public static readonly Dictionary<ModelKind, string> KindFolders = new()
    {
        [ModelKind.Checkpoint] = "checkpoints",
        [ModelKind.DiffusionModel] = "diffusion_models",
        [ModelKind.Lora] = "loras",
        [ModelKind.Vae] = "vae",
        [ModelKind.TextEncoder] = "text_encoders",
        [ModelKind.Embedding] = "embeddings",
        [ModelKind.ControlNet] = "controlnet",
        [ModelKind.ClipVision] = "clip_vision",
        [ModelKind.IpAdapter] = "ipadapter",
        [ModelKind.StyleModel] = "style_models",
        [ModelKind.VaeApprox] = "vae_approx",
        [ModelKind.Upscaler] = "upscale_models",
        [ModelKind.Llm] = "llm",
        [ModelKind.AudioEncoder] = "audio_encoders",
        [ModelKind.ModelPatch] = "model_patches",
        [ModelKind.Detector] = "detection",
        [ModelKind.AudioModel] = "audio_models",
        [ModelKind.LatentUpscaler] = "latent_upscale_models",
        [ModelKind.Diffusers] = "diffusers",
    };

    /// <summary>
    /// Placement map for a catalog — target path → source file: <c>models/</c> (for ComfyUI),
    /// <c>browse/by-family/</c> (grouped by backbone), <c>browse/by-medium/</c>, custom views, and
    /// <c>browse/unsorted/</c> for files whose family or kind is unknown.
    /// </summary>
    public Dictionary<string, string> Build(Catalog catalog)
    {
        var placements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (target, entry) in catalog.Entries)
        {
            // Only shard 1 of a sharded set gets placed, standing for the whole set. Unsharded
            // entries (null Shard) always pass.
            if (entry.Shard is { Index: > 1 }) continue;   // later shards add tensors, not files
            if (entry.IsFolder) continue;                  // diffusers bundles are placed by BuildFolders

            var info = entry.Info;
            var kindFolder = KindFolders.GetValueOrDefault(info.Kind, "_unsorted");
            // "unknown" is never used as a folder name. It maps to "_unsorted", as an unmapped
            // kind does in the line above.
            var family = info.Family == "unknown" ? "_unsorted" : info.Family;
            var fileName = Path.GetFileName(target);
            AddUnique(placements, Path.Combine("models", kindFolder, family, fileName), target);
            AddUnique(placements, Path.Combine("browse", "by-family", family, kindFolder, fileName), target);
            // The by-medium tree is skipped only when both family and kind are unknown. The
            // unsorted tree below takes a file when either is unknown, so one file can land in
            // both.
            if (info.Family != "unknown" || info.Kind != ModelKind.Unknown)
                AddUnique(placements, Path.Combine("browse", "by-medium", Mediums.Of(info), kindFolder, family, fileName), target);
            if (info.Family == "unknown" || info.Kind == ModelKind.Unknown)
                AddUnique(placements, Path.Combine("browse", "unsorted", fileName), target);
            // A pattern that can't apply to this entry files nothing rather than the literal token.
            foreach (var view in config.CustomViews)
            {
                // Views with an empty name are ignored, since they would have no folder of their
                // own under browse.
                if (view.Name.Length == 0 || !view.Includes(info)) continue;
                // Null here means a token had no value for this entry. The entry is then left out
                // of that view entirely.
                var sub = ExpandViewPattern(view.Pattern, kindFolder, family, info, target, entry.MTimeTicks);
                if (sub != null) AddUnique(placements, Path.Combine("browse", Sanitize(view.Name), sub, fileName), target);
            }
        }
        return placements;
    }

    /// <summary>
    /// Placement map of a folder catalogue — one entry per diffusers bundle, filed as a link to
    /// its DIRECTORY: <c>models/&lt;kind&gt;/&lt;family&gt;/&lt;name&gt;</c>,
    /// <c>browse/by-family/&lt;family&gt;/&lt;kind&gt;/&lt;name&gt;</c>, by-medium and custom views.
    /// </summary>
    public Dictionary<string, string> BuildFolders(Catalog catalog)
    {
        var placements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (target, entry) in catalog.Entries)
        {
            if (!entry.IsFolder) continue;

            var info = entry.Info;
            var kindFolder = KindFolders.GetValueOrDefault(info.Kind, "_unsorted");
            var family = info.Family == "unknown" ? "_unsorted" : info.Family;
            // Trimming the trailing separator first keeps "x/bundle/" yielding "bundle" rather
            // than an empty name.
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(target));
            AddUnique(placements, Path.Combine("models", kindFolder, family, name), target);
            AddUnique(placements, Path.Combine("browse", "by-family", family, kindFolder, name), target);
            if (info.Family != "unknown" || info.Kind != ModelKind.Unknown)
                AddUnique(placements, Path.Combine("browse", "by-medium", Mediums.Of(info), kindFolder, family, name), target);
            // Unlike Build, folder bundles get no browse/unsorted entry.
            foreach (var view in config.CustomViews)
            {
                if (view.Name.Length == 0 || !view.Includes(info)) continue;
                var sub = ExpandViewPattern(view.Pattern, kindFolder, family, info, target, entry.MTimeTicks);
                if (sub != null) AddUnique(placements, Path.Combine("browse", Sanitize(view.Name), sub, name), target);
            }
        }
        return placements;
    }

    /// <summary>
    /// Expand one custom-view pattern's path template for a model: substitute {kind}/{family} (the built-in
    /// folders' values), {medium} (the built-in by-medium grouping), plus {year} — the UTC mtime's year —
    /// {drive} — the root drive letter, "drive-E" — and {format} — the LoRA key spelling —
    /// then sanitize each segment. Null when a substituted token has no value (no recorded mtime, a path
    /// with no drive letter, a model without a LoRA format) — the model stays out of that view rather than
    /// landing in a literal {year} folder.
    /// </summary>
    /// <param name="mtimeTicks">The file's last-write time in UTC ticks — 0 when no mtime is recorded.</param>
    public static string? ExpandViewPattern(string pattern, string kindFolder, string family, ModelInfo info,
        string sourcePath = "", long mtimeTicks = 0)
    {
        // An empty pattern puts nothing in the view, instead of filing models at the view's root.
        if (pattern.Length == 0) return null;
        var path = pattern
            .Replace("{kind}", kindFolder, StringComparison.OrdinalIgnoreCase)
            .Replace("{family}", family, StringComparison.OrdinalIgnoreCase)
            .Replace("{medium}", Mediums.Of(info), StringComparison.OrdinalIgnoreCase);
        // Optional tokens are checked only if present, so a pattern without them never rejects an
        // entry. Example: ticks of 2023-06-01 UTC turn "{year}" into "2023".
        if (path.Contains("{year}", StringComparison.OrdinalIgnoreCase))
        {
            if (mtimeTicks <= 0) return null;
            path = path.Replace("{year}", new DateTime(mtimeTicks, DateTimeKind.Utc).Year.ToString(),
                StringComparison.OrdinalIgnoreCase);
        }
        if (path.Contains("{drive}", StringComparison.OrdinalIgnoreCase))
        {
            // Needs a drive-letter path: "e:\models\a.gguf" gives "drive-E". UNC and Unix paths
            // return null.
            if (sourcePath.Length < 2 || sourcePath[1] != ':') return null;
            path = path.Replace("{drive}", $"drive-{char.ToUpperInvariant(sourcePath[0])}",
                StringComparison.OrdinalIgnoreCase);
        }
        if (path.Contains("{format}", StringComparison.OrdinalIgnoreCase))
        {
            if (info.LoraFormat == null) return null;
            path = path.Replace("{format}", info.LoraFormat, StringComparison.OrdinalIgnoreCase);
        }
        // The split comes after substitution, so slashes in the pattern or in a substituted value
        // create subfolders. Empty segments are dropped, so "//" collapses, and a pattern of only
        // slashes yields null.
        var segments = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Select(Sanitize)
            .ToArray();
        return segments.Length == 0 ? null : Path.Combine(segments);
    }

    /// <summary>Make a string safe as a directory name.</summary>
    private static string Sanitize(string segment)
    {
        // Each invalid character becomes "_". Trimming afterwards drops leading and trailing
        // spaces, which directory names handle badly.
        foreach (var c in Path.GetInvalidFileNameChars()) segment = segment.Replace(c, '_');
        return segment.Trim();
    }

    /// <summary>Claim a slot for <paramref name="target"/> at <paramref name="relative"/>, deterministically suffixing " (2)", " (3)", … on collision.</summary>
    private static void AddUnique(Dictionary<string, string> placements, string relative, string target)
    {
        if (!placements.ContainsKey(relative)) { placements[relative] = target; return; }
        // Never null, because every caller passes a path combined from at least one folder.
        var dir = Path.GetDirectoryName(relative)!;
        var file = Path.GetFileNameWithoutExtension(relative);
        var ext = Path.GetExtension(relative);
        // Tries "a (2).gguf", then "a (3).gguf", and so on until a free slot turns up. Which file
        // gets the plain name depends on catalog enumeration order.
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{file} ({n}){ext}");
            if (!placements.ContainsKey(candidate)) { placements[candidate] = target; break; }
        }
    }
}
