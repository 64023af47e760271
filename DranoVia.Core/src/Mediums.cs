namespace DranoVia.Core;

using System.Linq;
using static DranoVia.Core.ModelKind;

/// <summary>A model's "medium" – what type of content it produces. A coarser, user-facing axis
/// orthogonal to <see cref="ModelKind"/> (an inference strategy): Image/Video/Audio/3D/Language
/// cut across kinds, and <see cref="Utility"/> gathers kinds that don't produce media at all (like
/// detectors). A model belongs to exactly one medium.</summary>
public static class Mediums
{
    public const string Image = "image";
    public const string Video = "video";
    public const string Audio = "audio";
    public const string ThreeD = "3d";
    public const string Language = "language";
    public const string Utility = "utility";

    /// <summary>
    /// Fixed order of the six medium ids, one per constant above; the ids are lowercase strings,
    /// not display text.
    /// </summary>
    public static readonly string[] All =
        [Image, Video, Audio, ThreeD, Language, Utility];

    /// <summary>Families that produce video. Checked before the kind mapping because video-model
    /// kinds (DiffusionModel, Checkpoint) are shared with image and llm families.</summary>
    private static readonly string[] VideoFamilies =
        ["wan21", "wan22", "ltx-video", "ltx-2", "hunyuan-video", "minimax-h3",
         "cogvideox", "mochi", "svd", "seedvr2", "kandinsky5", "cosmos", "sulphur",
         "film", "rife", "gimm-vfi", "raft", "umt5"];

    /// <summary>Families that produce audio. Checked before the kind mapping because audio kinds
    /// (AudioModel, AudioEncoder) are shared with aux families like roformer and parakeet.</summary>
    private static readonly string[] AudioFamilies =
        ["audio", "ace-step", "stable-audio", "minimax-music", "chatterbox", "vibevoice",
         "f5-tts", "higgs-audio", "dia", "voxcpm", "zonos", "roformer", "parakeet",
         "encodec", "mimi", "whisper", "wav2vec2", "rvc", "index_tts", "qwen3tts",
         "pockettts", "wavtokenizer", "neutts", "kokoro", "xtts"];

    /// <summary>Families that produce 3D geometry.</summary>
    private static readonly string[] ThreeDFamilies = ["hunyuan3d", "trellis2", "triposplat"];

    /// <summary>Medium of a catalog entry: family wins over kind for the generative kinds, and
    /// kind alone classifies the utility kinds (detectors today).</summary>
    public static string Of(ModelInfo info)
    {
        string family = info.Family;
        // Video, audio and 3D prefixes are tested in that order, so a family matching more than
        // one list goes to the first match; only a family matching none falls through to the kind
        // mapping.
        if (StartsWithAny(family, VideoFamilies))
            return Video;
        if (StartsWithAny(family, AudioFamilies))
            return Audio;
        if (StartsWithAny(family, ThreeDFamilies))
            return ThreeD;

        // An Llm or Detector whose family matches a media prefix never reaches this switch, so
        // family wins even over these kinds.
        return info.Kind switch
        {
            Llm => Language,
            AudioEncoder or AudioModel => Audio,
            Detector => Utility,
            // DiffusionModel/Checkpoint (image families), Vae and the rest: generate pixels.
            _ => Image,
        };
    }

    /// <summary>
    /// Ordinal, case-sensitive prefix match: "wan21-foo" is video, but "Wan21" is not, and a short
    /// prefix like "dia" or "film" also catches any family that merely begins with it.
    /// </summary>
    private static bool StartsWithAny(string family, string[] prefixes) =>
        prefixes.Any(p => family.StartsWith(p, StringComparison.Ordinal));
}
