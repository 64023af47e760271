namespace DranoVia.Core;

/// <summary>
/// What a model is, as distinct from how big or how old it is.
/// </summary>
public enum ModelKind
{
    Unknown = 0,
    Checkpoint = 1,
    DiffusionModel = 2,
    Lora = 3,
    Vae = 4,
    TextEncoder = 5,
    Embedding = 6,
    ControlNet = 7,
    ClipVision = 8,
    IpAdapter = 9,
    StyleModel = 10,
    VaeApprox = 11,
    Upscaler = 12,
    Llm = 13,
    AudioEncoder = 14,
    ModelPatch = 15,
    Detector = 16,
    AudioModel = 17,
    LatentUpscaler = 18,
    Diffusers = 19,
}
