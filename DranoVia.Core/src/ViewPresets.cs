namespace DranoVia.Core;

/// <summary>
/// The reliable way to involve someone who cannot write a pattern.
///
/// A pattern is code — {drive}\{kind}\{family} — and asking a designer to produce
/// one is asking them to be a programmer. So these are the concrete questions a
/// view answers, written out for them.
/// </summary>
public static class ViewPresets
{
    /// <summary>
    /// The answers worth writing out. A new list is built on every read.
    /// </summary>
    public static IReadOnlyList<Preset> All =>
    [
        new("Everything for making video — models, LoRAs, VAEs and encoders — and nothing else.",
            new CustomView { Name = "video work", Pattern = @"{kind}\{family}", IncludeMediums = ["video"] }),

        new("The same for sound: speech, music, and the encoders they need.",
            new CustomView { Name = "audio work", Pattern = @"{kind}\{family}", IncludeMediums = ["audio"] }),

        new("Every LoRA filed under the base model it was trained for — the fastest way to find what will actually load.",
            new CustomView { Name = "loras by base model", Pattern = "{family}", IncludeKinds = ["Lora"] }),

        new("Just the things you generate with. Hides encoders, adapters, detectors and every other helper.",
            new CustomView { Name = "models only", Pattern = @"{kind}\{family}",
                IncludeKinds = ["Checkpoint", "DiffusionModel", "Lora", "Vae"] }),

        new("Your library split by the disk each file physically lives on — useful before moving or unplugging one.",
            new CustomView { Name = "by disk", Pattern = @"{drive}\{kind}\{family}" }),

        new("Grouped by the year each file was last written: this year's models, and the ones you've stopped using.",
            new CustomView { Name = "by year", Pattern = @"{year}\{kind}" }),

        new("Upscalers and restoration models by architecture, the only thing that distinguishes them.",
            new CustomView { Name = "upscalers", Pattern = "{family}", IncludeKinds = ["Upscaler"] }),

        new("Every LoRA by training format — kohya, PEFT, LoKR, LoHa — for when a tool is fussy about which it accepts.",
            new CustomView { Name = "loras by format", Pattern = @"{format}\{family}", IncludeKinds = ["Lora"] }),
    ];

    /// <summary>
    /// A copy rather than the preset itself, because the caller immediately edits
    /// a view and the preset must survive being applied more than once.
    /// </summary>
    public static CustomView Copy(CustomView view) => new()
    {
        Name = view.Name, Pattern = view.Pattern,
        IncludeMediums = view.IncludeMediums.ToList(), IncludeKinds = view.IncludeKinds.ToList(),
        IncludeFamilies = view.IncludeFamilies.ToList(),
    };

    /// <summary>
    /// Pairs the plain-language question a designer reads with the view that answers it. All builds
    /// fresh views on every read, but any view kept from one read must still go through Copy before
    /// it is edited.
    /// </summary>
    public sealed record Preset(string Description, CustomView View);
}
