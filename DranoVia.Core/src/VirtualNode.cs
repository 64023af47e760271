namespace DranoVia.Core;

/// <summary>
/// One entry of the virtual tree: a directory when it has children, otherwise a
/// file that reads from <see cref="SourcePath"/>.
/// </summary>
public sealed class VirtualNode
{
    public required string Name { get; init; }

    /// <summary>
    /// An empty Children dictionary still counts as a directory; only null makes a file.
    /// </summary>
    public bool IsDirectory => Children is not null;

    public string? SourcePath { get; init; }

    public long Size { get; init; }

    public DateTime WriteTimeUtc { get; init; }

    public ModelKind Kind { get; init; }

    public Dictionary<string, VirtualNode>? Children { get; init; }

    /// <summary>The real directory that writes under this node go to, if any.</summary>
    public string? WritableRealDir { get; init; }

    /// <summary>
    /// Child names match case-insensitively, and the write time is when this node was built.
    /// </summary>
    public static VirtualNode Directory(string name, string? writableRealDir = null) => new()
    {
        Name = name,
        Children = new Dictionary<string, VirtualNode>(StringComparer.OrdinalIgnoreCase),
        WriteTimeUtc = DateTime.UtcNow,
        WritableRealDir = writableRealDir,
    };

    public string Family { get; init; } = Families.Unknown;
}
