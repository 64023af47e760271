using System.Text.Json;

namespace DranoVia.Core;

/// <summary>
/// Recognises Diffusers model folders by their index file and names their family, size and kind.
/// </summary>
public static class DiffusersModel
{
    public const string IndexFile = "model_index.json";

    public static bool IsDiffusersFolder(string directory) => File.Exists(Path.Combine(directory, IndexFile));

    /// <summary>Every Diffusers model folder under a root: each folder that holds an index file.</summary>
    public static IEnumerable<string> FindUnder(string root, EnumerationOptions options)
    {
        // Each match yields its containing folder, so the enumeration options decide whether
        // nested model folders are found.
        foreach (string index in Directory.EnumerateFiles(root, IndexFile, options))
        {
            string? folder = Path.GetDirectoryName(index);
            if (folder != null) yield return folder;
        }
    }

    /// <summary>Identifies a Diffusers model folder by the pipeline class named in model_index.json.
    /// <para>A Diffusers model is many files, but its root is a single JSON file, so
    /// <see cref="IndexFile"/> is the one unmistakable marker and the one place the answer is
    /// explicit. When that file has no class name to go on, the weights behind it are read the
    /// way a single checkpoint is, so an odd file is never left at <c>unknown</c> for want of
    /// one attempt.</para></summary>
    public static ModelInfo Classify(string directory)
    {
        // A class name with no prefix rule counts the same as no class name, and falls through to
        // reading the weights.
        string? family = FromClassName(ReadClassName(directory));
        if (family != null)
            return new ModelInfo { Family = family, Kind = ModelKind.Diffusers, Confidence = Confidence.High, Method = "metadata" };

        // The transformer folder is tried before unet, so a folder holding both is judged by its
        // transformer.
        foreach (string sub in new[] { "transformer", "unet" })
        {
            string dir = Path.Combine(directory, sub);
            if (!Directory.Exists(dir)) continue;
            foreach (string weights in Directory.EnumerateFiles(dir, "*.safetensors"))
            {
                try
                {
                    ModelInfo info = ModelClassifier.Classify(SafetensorsHeader.Parse(weights), weights);
                    // Only the first safetensors file in each folder is read; an unknown result
                    // moves on to the next folder instead of trying more files there.
                    if (info.Family != "unknown") return info with { Kind = ModelKind.Diffusers, Method = "keys" };
                    break;
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException
                                           or UnauthorizedAccessException) { break; }
            }
        }

        // Reached when neither the index nor any weights named a family; the result stays a
        // Diffusers folder at low confidence.
        return new ModelInfo { Family = "unknown", Kind = ModelKind.Diffusers, Confidence = Confidence.Low, Method = "fallback" };
    }

    private static string? ReadClassName(string directory)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, IndexFile)));
            // A _class_name that is present but not a string makes GetString throw
            // InvalidOperationException, which this catch does not take.
            return doc.RootElement.TryGetProperty("_class_name", out var name) ? name.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable index gives no class name — the weights are read in its place.
            return null;
        }
    }

    /// <summary>Maps a Diffusers pipeline class to DranoVia's family name.
    /// <para>Diffusers puts the version in the class name — <c>FluxPipeline</c>,
    /// <c>StableDiffusionXLPipeline</c> — so prefixes are the right granularity: every Flux
    /// variant is a <c>flux</c> prefix, and matching <c>StableDiffusionXLPipeline</c> on a
    /// prefix <c>StableDiffusion</c> would have mislabelled it <c>sd15</c>. Anything without a
    /// rule gives no family.</para></summary>
    private static string? FromClassName(string? className)
    {
        if (string.IsNullOrWhiteSpace(className)) return null;
        // Lower-cased once, so every prefix below is matched without regard to case.
        string n = className.ToLowerInvariant();
        if (n.StartsWith("flux")) return "flux";
        // More specific prefixes must come before shorter ones sharing their start, for example
        // stablediffusionxl and stablediffusionupscale before stablediffusion.
        if (n.StartsWith("stablediffusionxl")) return "sdxl";
        if (n.StartsWith("stablediffusion3")) return "sd3";
        if (n.StartsWith("stablediffusionupscale")) return "sd-x4-upscaler";
        if (n.StartsWith("stablediffusion")) return "sd15";
        if (n.StartsWith("stablevideodiffusion")) return "svd";
        if (n.StartsWith("stablecascade")) return "stable-cascade";
        if (n.StartsWith("wan")) return "wan21";
        if (n.StartsWith("ltx")) return "ltx-video";
        if (n.StartsWith("hunyuanvideo")) return "hunyuan-video";
        if (n.StartsWith("hunyuandit")) return "hunyuan-dit";
        if (n.StartsWith("qwenimage")) return "qwen-image";
        if (n.StartsWith("cogvideox")) return "cogvideox";
        if (n.StartsWith("mochi")) return "mochi";
        if (n.StartsWith("pixart")) return "pixart";
        if (n.StartsWith("auraflow")) return "auraflow";
        if (n.StartsWith("lumina")) return "lumina2";
        if (n.StartsWith("hidream")) return "hidream";
        if (n.StartsWith("chroma")) return "chroma";
        return null;
    }

    /// <summary>What a Diffusers model costs on disk: every file under the folder, which for one of
    /// these is not two files but the whole pipeline.</summary>
    public static long TotalSize(string directory)
    {
        try
        {
            // Any unreadable file or folder makes the whole total zero, not a partial sum.
            return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }
}
