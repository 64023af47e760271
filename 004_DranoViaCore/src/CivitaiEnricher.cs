namespace DranoVia.Core;

/// <summary>
/// Errors collects per-file messages so one failed lookup does not stop the pass.
/// </summary>
public sealed record EnrichResult(int Hashed, int Found, int NotFound, int Skipped,
                                  IReadOnlyList<string> Errors);

/// <summary>
/// Hashes every catalog entry that doesn't have a SHA256 yet, then asks Civitai about each
/// hash and caches the answer.
/// </summary>
public sealed class CivitaiEnricher
{
    public CivitaiEnricher(DranoViaConfig config)
    {
    }

    /// <summary>
    /// Reports progress as two strings to whoever subscribes.
    /// </summary>
    public event Action<string, string>? OnProgress;
}
