// Part of the plain stand-in for WinFsp (see FileSystemHost.cs): what GetVolumeInfo tells the host
// about the volume.
namespace Fsp;

/// <summary>The volume's size, free space and label.</summary>
public struct VolumeInfo
{
    public ulong TotalSize;
    public ulong FreeSize;

    public string? VolumeLabel { get; private set; }

    public void SetVolumeLabel(string label) => VolumeLabel = label;
}
