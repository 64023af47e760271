namespace DranoVia.Core;

/// <summary>
/// A view built over the catalog: each filter is a set of accepted values, and
/// a model is in the view only when it satisfies <i>every</i> filter (an empty
/// filter accepts anything).
/// </summary>
public sealed class CustomView
{
    /// <summary>
    /// Only used in ToString; Includes does not look at it.
    /// </summary>
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "";                 // a saved search
    public List<string> IncludeMediums { get; set; } = [];   // Image / Video / Audio
    public List<string> IncludeKinds { get; set; } = [];     // ModelKind names
    public List<string> IncludeFamilies { get; set; } = [];  // model families

    /// <summary>
    /// Filters are ANDed and values inside one filter are ORed: Mediums [Image, Video] with Kinds
    /// [Lora] keeps image or video LoRAs only.
    /// </summary>
    public bool Includes(ModelInfo info) =>
        Allowed(IncludeMediums, Mediums.Of(info))
        && Allowed(IncludeKinds, info.Kind.ToString())
        && Allowed(IncludeFamilies, info.Family);

    private static bool Allowed(List<string> filter, string value) =>
        filter.Count == 0 || filter.Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts populated filters, not values, so it always falls between 0 and 3.
    /// </summary>
    public int FilterCount => (IncludeMediums.Count > 0 ? 1 : 0)
                            + (IncludeKinds.Count > 0 ? 1 : 0)
                            + (IncludeFamilies.Count > 0 ? 1 : 0);

    public override string ToString()
    {
        var parts = new List<string>();
        if (IncludeMediums.Count > 0) parts.Add(string.Join("/", IncludeMediums));
        if (IncludeKinds.Count > 0) parts.Add(string.Join("/", IncludeKinds));
        // More than three families collapse into a count, so five families show as "5 families".
        if (IncludeFamilies.Count > 0)
            parts.Add(IncludeFamilies.Count <= 3
                ? string.Join("/", IncludeFamilies) : $"{IncludeFamilies.Count} families");
        var constraints = parts.Count > 0 ? "   ·  " + string.Join("  ·  ", parts) : "";
        return $"{Name}:  {Pattern}{constraints}";
    }
}
