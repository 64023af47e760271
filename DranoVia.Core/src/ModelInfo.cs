namespace DranoVia.Core;

/// <summary>What a model file is, and how sure we are.</summary>
public sealed record ModelInfo
{
    /// <summary>Backbone family, or "unknown".</summary>
    public required string Family { get; init; }

    /// <summary>What the file is (checkpoint, lora, vae, text encoder, embedding, …).</summary>
    public required ModelKind Kind { get; init; }

    /// <summary>For Lora, how the adapter's keys are spelled. Null otherwise.</summary>
    public string? LoraFormat { get; init; }

    /// <summary>A LoRA's architecture variant. Null for non-LoRAs.</summary>
    public string? LoraVariant { get; init; }

    public required Confidence Confidence { get; init; }

    /// <summary>Which rule produced this.</summary>
    public required string Method { get; init; }

    /// <summary>
    /// Fallback result: family "unknown", Low confidence and method "fallback", with the kind the
    /// caller supplies. This lets a file whose kind is known but family isn't still be reported.
    /// </summary>
    public static ModelInfo Unknown(ModelKind kind = ModelKind.Unknown) => new()
    {
        Family = "unknown", Kind = kind, Confidence = Confidence.Low, Method = "fallback",
    };
}
