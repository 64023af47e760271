// Part of the plain stand-in for WinFsp (see FileSystemHost.cs): what a callback tells the host
// about a file or folder.
namespace Fsp.Interop;

/// <summary>What the host is told about a file or folder: attributes, sizes and FILETIME times.</summary>
public struct FileInfo
{
    public uint FileAttributes;
    public ulong AllocationSize;
    public ulong FileSize;
    public ulong CreationTime;
    public ulong LastAccessTime;
    public ulong LastWriteTime;
    public ulong ChangeTime;
}
