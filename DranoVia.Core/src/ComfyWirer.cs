namespace DranoVia.Core;

/// <summary>
/// Wires a registry drive into ComfyUI by appending a managed section to
/// ComfyUI's <c>extra_model_paths.yaml</c> (ComfyUI's own resolution SSOT).
/// A marker block keeps reruns idempotent; a one-time <c>.tv-backup</c> of the
/// original file guards user data.
/// </summary>
public static class ComfyWirer
{
    private const string BlockStart = "# >>> dranovia (managed — rerun 'tv wire' to update) >>>";
    private const string BlockEnd = "# <<< dranovia <<<";

    /// <summary>Builds the managed yaml block (newline-joined) for a registry drive.</summary>
    public static string BuildYamlBlock(string driveLetter)
    {
        // Only the first character of driveLetter is used, so "e", "E:" and "e:\\" all give
        // "E:\\models". An empty string throws.
        var basePath = $"{char.ToUpperInvariant(driveLetter[0])}:\\models";
        var block = $"""
            {BlockStart}
            dranovia:
              base_path: {basePath}
              checkpoints: checkpoints
              diffusion_models: diffusion_models
              unet: diffusion_models
              loras: loras
              vae: vae
              vae_approx: vae_approx
              text_encoders: text_encoders
              clip: text_encoders
              embeddings: embeddings
              controlnet: controlnet
              clip_vision: clip_vision
              style_models: style_models
              upscale_models: upscale_models
              latent_upscale_models: latent_upscale_models
              model_patches: model_patches
              audio_encoders: audio_encoders
              detection: detection
              ipadapter: ipadapter
            {BlockEnd}
            """;
        // The raw literal takes this source file's line endings. Normalizing to "\n" keeps the
        // output identical on every platform, so marker matching and rewrites stay stable.
        return block.ReplaceLineEndings("\n");
    }

    /// <summary>
    /// Returns <paramref name="existing"/> with the marker block replaced (idempotent,
    /// any other content preserved) or appended (file created fresh if absent). Pure —
    /// no I/O.
    /// </summary>
    public static string UpdateYamlContent(string existing, string block)
    {
        var start = existing.IndexOf(BlockStart, StringComparison.Ordinal);
        // Only the first occurrence of each marker is found, so a file holding two managed blocks
        // has just the first one replaced.
        var end = existing.IndexOf(BlockEnd, StringComparison.Ordinal);
        // Both markers must be present with the end after the start. A lone or reversed marker
        // falls through to the append path, which adds a second block instead of cutting user
        // text.
        if (start >= 0 && end > start)
        {
            // Trimming the newlines around the old block and rejoining with "\n\n" keeps exactly
            // one blank line on each side, so repeated runs do not let blank lines pile up.
            var before = existing[..start].TrimEnd('\r', '\n');
            var after = existing[(end + BlockEnd.Length)..].Trim('\r', '\n');
            var sections = new List<string>();
            if (before.Length > 0) sections.Add(before);
            sections.Add(block);
            if (after.Length > 0) sections.Add(after);
            return string.Join("\n\n", sections) + "\n";
        }

        // The append path also handles an empty or missing file, so the result is never a block
        // preceded by blank lines.
        var trimmed = existing.TrimEnd('\r', '\n');
        return trimmed.Length == 0 ? block + "\n" : trimmed + "\n\n" + block + "\n";
    }

    /// <summary>
    /// Real ComfyUI installs among <paramref name="config"/>'s source roots. Each
    /// scan root (e.g. <c>D:\AI\tmp\ComfyUI\models</c>) has a parent (the install
    /// dir <c>D:\AI\tmp\ComfyUI</c>); dedupe case-insensitively, keep dirs that
    /// <see cref="LooksLikeComfy"/>. Ordered first-seen.
    /// </summary>
    public static List<string> DetectInstalls(DranoViaConfig config)
        => config.SourceRoots
            .Select(root => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root)))
            .Where(parent => parent is not null && LooksLikeComfy(parent))
            .Select(p => p!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>True when <paramref name="installDir"/> has ComfyUI's main.py + comfy/.</summary>
    public static bool LooksLikeComfy(string installDir)
        => File.Exists(Path.Combine(installDir, "main.py"))
           && Directory.Exists(Path.Combine(installDir, "comfy"));

    /// <summary>
    /// Maps a user-chosen target to a yaml path. If it ends with .yaml/.yml and its
    /// dir exists → itself. Else a dir: ComfyUI install → its yaml; directory with
    /// its own yaml; ComfyUI subdir → that install's yaml; otherwise null.
    /// </summary>
    public static string? TryResolveYaml(string chosen)
    {
        var ext = Path.GetExtension(chosen);
        if (ext.Equals(".yaml", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".yml", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Path.GetDirectoryName(chosen);
            // An explicit .yaml/.yml target is accepted even if the file is absent, as long as its
            // folder exists, so it can be created later.
            return parent is not null && Directory.Exists(parent) ? chosen : null;
        }

        if (!Directory.Exists(chosen))
            return null;

        if (LooksLikeComfy(chosen))
            return Path.Combine(chosen, "extra_model_paths.yaml");

        var yaml = Path.Combine(chosen, "extra_model_paths.yaml");
        if (File.Exists(yaml))
            return yaml;

        // This lets the parent of an install be chosen, for example a folder that holds a ComfyUI
        // subdirectory.
        var sub = Path.Combine(chosen, "ComfyUI");
        if (Directory.Exists(sub) && LooksLikeComfy(sub))
            return Path.Combine(sub, "extra_model_paths.yaml");

        return null;
    }

    /// <summary>
    /// Merges the managed block into the ComfyUI install's extra_model_paths.yaml,
    /// one-time backing up an existing user file to <c>extra_model_paths.yaml.tv-backup</c>
    /// (never overwritten). Returns the yaml path written.
    /// </summary>
    public static string Wire(string installDir, string driveLetter)
        => WireYaml(Path.Combine(installDir, "extra_model_paths.yaml"), driveLetter);

    /// <summary>
    /// Merges the managed block into the given yaml exactly, one-time backing up any
    /// existing user file to <c>yamlPath + ".tv-backup"</c> (never overwritten).
    /// No creation beyond the yaml itself — for an explicit custom target.
    /// Returns the yaml path written.
    /// </summary>
    public static string WireYaml(string yamlPath, string driveLetter)
    {
        var block = BuildYamlBlock(driveLetter);
        if (File.Exists(yamlPath))
        {
            var backup = yamlPath + ".tv-backup";
            // The backup is taken only when none exists, so it keeps the file as it was before the
            // first wire. Later runs cannot overwrite it with an already-managed version.
            if (!File.Exists(backup))
                File.Copy(yamlPath, backup);
            File.WriteAllText(yamlPath, UpdateYamlContent(File.ReadAllText(yamlPath), block));
        }
        else
        {
            // A missing yaml gets the block alone. Its directory must already exist, because
            // nothing here creates folders.
            File.WriteAllText(yamlPath, block + "\n");
        }
        return yamlPath;
    }
}
