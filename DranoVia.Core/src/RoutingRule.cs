namespace DranoVia.Core;

/// <summary>
/// A route: a model that matches every populated condition is filed under
/// <see cref="Destination"/> instead of the configured save root.
/// </summary>
public sealed class RoutingRule
{
    /// <summary>
    /// Matched against the enum name without regard to case, so "lora" and "Lora" both match.
    /// </summary>
    public string? Kind { get; set; }        // a ModelKind name, or null for any
    public string? Family { get; set; }      // a model family, or null for any
    public string Destination { get; set; } = "";

    /// <summary>
    /// A null condition matches anything, so a rule with neither Kind nor Family set matches every
    /// model.
    /// </summary>
    public bool Matches(ModelInfo info) =>
        (Kind is null   || string.Equals(Kind,   info.Kind.ToString(), StringComparison.OrdinalIgnoreCase))
        && (Family is null || string.Equals(Family, info.Family,           StringComparison.OrdinalIgnoreCase));

    public override string ToString() => $"{Kind ?? "any"} / {Family ?? "any"}  →  {Destination}";
}
