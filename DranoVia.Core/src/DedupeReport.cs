namespace DranoVia.Core;

/// <summary>One group of byte-identical files (>=2 paths share a sha256).</summary>
public sealed record DuplicateGroup(
    string Sha256,
    long FileSize,
    IReadOnlyList<string> Paths,
    ModelKind Kind = ModelKind.Unknown,
    string Family = "unknown")
{
    /// <summary>
    /// Bytes one could reclaim by stripping all but one copy: FileSize × (Paths.Count − 1).
    /// </summary>
    public long WastedBytes => FileSize * (Paths.Count - 1);
}

/// <summary>Aggregate report from a duplicate-file scan.</summary>
public sealed record DedupeReport(IReadOnlyList<DuplicateGroup> Groups, int FilesHashed)
{
    /// <summary>Sum of WastedBytes across all groups.</summary>
    public long TotalWastedBytes => Groups.Sum(g => g.WastedBytes);

    /// <summary>Sum of (Paths.Count − 1) across all groups.</summary>
    public int DuplicateFileCount => Groups.Sum(g => g.Paths.Count - 1);
}

/// <summary>Outcome of <see cref="DedupeEngine.Apply"/>.</summary>
public sealed record DedupeApplyResult(
    IReadOnlyList<(string From, string TrashPath)> Moved,
    long ReclaimedBytes,
    IReadOnlyList<string> Errors);
