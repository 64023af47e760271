using System.Text.Json;

namespace DranoVia.Core;

public static class ModelFiles
{
    public static readonly string[] Extensions = [".safetensors", ".gguf", ".pth", ".pt", ".ckpt"];
    private static readonly string[] TorchExtensions = [".pth", ".pt", ".ckpt"];

    /// <summary>
    /// Extension match ignores case, so ".SAFETENSORS" and ".Gguf" also count as models.
    /// </summary>
    public static bool IsModel(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Model files under one root, of every known extension, enumerated the same way everywhere.</summary>
    public static IEnumerable<string> Enumerate(string root, EnumerationOptions options)
        => Extensions.SelectMany(ext => Directory.EnumerateFiles(root, $"*{ext}", options));

    /// <summary>
    /// Classify a model file by format. Returns null when a torch file isn't a weight file at all.
    /// </summary>
    public static ModelInfo? Classify(string path)
    {
        var ext = Path.GetExtension(path);
        // Dispatch is by extension alone. Anything that is neither GGUF nor a torch extension,
        // including an unrecognised extension, is parsed as safetensors.
        if (ext.Equals(".gguf", StringComparison.OrdinalIgnoreCase))
            return ModelClassifier.ClassifyGguf(GgufHeader.Parse(path), path);
        if (TorchExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
        {
            // Non-weight pickles live under these extensions too (training state and the like); skip them.
            if (!TorchPickle.LooksLikeTorch(path)) return null;
            var pickle = TorchPickle.Parse(path);
            // A pickle that parses but holds training state yields null rather than a weight-file
            // classification.
            if (pickle.IsTrainingState) return null;
            var classified = ModelClassifier.ClassifyTorch(pickle, path);
            // A recognised kind, or at least two tensors, counts as a weight file.
            if (classified.Kind != ModelKind.Unknown || pickle.TensorKeys().Count >= 2) return classified;
            return null;
        }
        var header = SafetensorsHeader.Parse(path);
        return ModelClassifier.Classify(header, path);
    }
}
