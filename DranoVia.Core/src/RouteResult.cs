/*
 * Holds one inbox sweep's moves, skip count and per-file error messages.
 */
namespace DranoVia.Core;

public sealed record RouteResult(
    IReadOnlyList<(string From, string To)> Moved,
    int Skipped,
    IReadOnlyList<string> Errors);
