// A plain stand-in for the WinFsp host: it serves no drive letter and talks to no driver. Mount
// calls the file system's Init with itself and reports success; everything else a real host would
// do — turning Explorer's requests into calls on FileSystemBase — is left to whoever holds the
// file system (examples/DriveHost and the tests make those calls themselves).
namespace Fsp;

/// <summary>Holds one file system and the volume settings its Init sets.</summary>
public class FileSystemHost
{
    private readonly FileSystemBase _fileSystem;

    public FileSystemHost(FileSystemBase fileSystem) => _fileSystem = fileSystem;

    public string? Prefix { get; set; }
    public string? FileSystemName { get; set; }
    public ushort SectorSize { get; set; }
    public ushort SectorsPerAllocationUnit { get; set; }
    public uint FileInfoTimeout { get; set; }
    public bool CaseSensitiveSearch { get; set; }
    public bool CasePreservedNames { get; set; }
    public bool UnicodeOnDisk { get; set; }
    public bool PersistentAcls { get; set; }
    public bool PostCleanupWhenModifiedOnly { get; set; }
    public bool FlushAndPurgeOnCleanup { get; set; }
    public ulong VolumeCreationTime { get; set; }
    public uint VolumeSerialNumber { get; set; }

    /// <summary>Lets the file system set the volume up; its status is the result (negative: failure).</summary>
    public int Mount(string mountPoint, byte[]? securityDescriptor, bool synchronized, uint debugLog) =>
        _fileSystem.Init(this);

    /// <summary>Nothing was mounted, so there is nothing to take down.</summary>
    public void Unmount() { }
}
