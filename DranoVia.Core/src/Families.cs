/*
 * Holds the lowercase, hyphen-separated strings that name model families, followed by the text
 * encoder families. VirtualNamespace.AddFile and VirtualNode.Family fall back to Unknown when no
 * family is given.
 */
namespace DranoVia.Core;

/// <summary>
/// Canonical family names, so that a ComfyUI LoRA for SDXL and a sd-scripts one for SDXL
/// carry the same string.
/// </summary>
public static class Families
{
    /// <summary>
    /// These are const, so their values are copied into every assembly that uses them, and a
    /// changed string needs those assemblies rebuilt.
    /// </summary>
    public const string Sd15 = "sd15";
    public const string Sd2 = "sd2";
    public const string Sdxl = "sdxl";
    public const string SdxlRefiner = "sdxl-refiner";
    public const string Sd3 = "sd3";
    public const string Flux = "flux";
    public const string FluxSchnell = "flux-schnell";
    public const string Flux2 = "flux2";
    public const string Chroma = "chroma";
    public const string ChromaRadiance = "chroma-radiance";
    public const string QwenImage = "qwen-image";
    public const string Wan21 = "wan21";
    public const string Wan22 = "wan22";
    public const string LtxVideo = "ltx-video";
    public const string HunyuanVideo = "hunyuan-video";
    public const string HunyuanDit = "hunyuan-dit";
    public const string HiDream = "hidream";
    public const string Krea2 = "krea2";
    public const string MinimaxH3 = "minimax-h3";
    public const string ZImage = "zimage";
    public const string Lumina2 = "lumina2";
    public const string Klein4B = "klein-4b";
    public const string Klein9B = "klein-9b";
    public const string PixArt = "pixart";
    public const string AuraFlow = "auraflow";
    public const string Mochi = "mochi";
    public const string CogVideoX = "cogvideox";
    public const string StableCascade = "stable-cascade";
    public const string Svd = "svd";
    /// <summary>
    /// The family for files added from mirrored folders and for sidecars, which are added without
    /// catalog information.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>
    /// Text encoder names, kept in the same string space as the model families.
    /// </summary>
    public const string ClipL = "clip-l";
    public const string ClipG = "clip-g";
    public const string ClipH = "clip-h";
    public const string T5Xxl = "t5-xxl";
    public const string Llama = "llama";
    /// <summary>
    /// The stored string is "qwen25", shorter than the member name, so compare against the constant
    /// rather than retyping it.
    /// </summary>
    public const string Qwen25Vl = "qwen25";
    public const string Gemma = "gemma";
}
