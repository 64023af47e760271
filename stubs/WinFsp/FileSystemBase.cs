// Part of the plain stand-in for WinFsp (see FileSystemHost.cs): the callbacks a file system
// overrides, each answering STATUS_INVALID_DEVICE_REQUEST until it does.
using System;
using FileInfo = Fsp.Interop.FileInfo;

namespace Fsp;

/// <summary>
/// Unlike WinFsp's FileSystemBase, this stub has no ReadDirectory, GetSecurity or SetSecurity
/// callbacks and no exception handler. Here a folder listing comes only from calling
/// ReadDirectoryEntry directly, as DriveHost and the drive tests do.
/// </summary>
public abstract class FileSystemBase
{
    public const int STATUS_SUCCESS = 0;
    public const int STATUS_INVALID_DEVICE_REQUEST = unchecked((int)0xC0000010);
    public const int STATUS_INVALID_PARAMETER = unchecked((int)0xC000000D);
    public const int STATUS_END_OF_FILE = unchecked((int)0xC0000011);
    public const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);
    public const int STATUS_OBJECT_NAME_NOT_FOUND = unchecked((int)0xC0000034);
    public const int STATUS_IO_DEVICE_ERROR = unchecked((int)0xC0000185);

    /// <summary>CreateOptions bit: the object to create is a directory.</summary>
    public const uint FILE_DIRECTORY_FILE = 0x00000001;

    /// <summary>Cleanup flag: the file was marked for deletion and is to be deleted now.</summary>
    public const uint CleanupDelete = 0x01;

    public virtual int Init(object host) => STATUS_SUCCESS;

    public virtual int GetVolumeInfo(out VolumeInfo volumeInfo)
    {
        volumeInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int GetSecurityByName(string fileName, out uint fileAttributes, ref byte[] securityDescriptor)
    {
        fileAttributes = 0;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Open(string fileName, uint createOptions, uint grantedAccess, out object fileNode,
        out object fileDesc, out FileInfo fileInfo, out string normalizedName)
    {
        fileNode = fileDesc = null!; fileInfo = default; normalizedName = null!;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Create(string fileName, uint createOptions, uint grantedAccess, uint fileAttributes,
        byte[] securityDescriptor, ulong allocationSize, out object fileNode, out object fileDesc,
        out FileInfo fileInfo, out string normalizedName)
    {
        fileNode = fileDesc = null!; fileInfo = default; normalizedName = null!;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Read(object fileNode, object fileDesc, nint buffer, ulong offset, uint length,
        out uint bytesTransferred)
    {
        bytesTransferred = 0;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Write(object fileNode, object fileDesc, nint buffer, ulong offset, uint length,
        bool writeToEndOfFile, bool constrainedIo, out uint bytesTransferred, out FileInfo fileInfo)
    {
        bytesTransferred = 0; fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Flush(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int GetFileInfo(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int SetFileSize(object fileNode, object fileDesc, ulong newSize, bool setAllocationSize,
        out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int SetBasicInfo(object fileNode, object fileDesc, uint fileAttributes, ulong creationTime,
        ulong lastAccessTime, ulong lastWriteTime, ulong changeTime, out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int Overwrite(object fileNode, object fileDesc, uint fileAttributes,
        bool replaceFileAttributes, ulong allocationSize, out FileInfo fileInfo)
    {
        fileInfo = default;
        return STATUS_INVALID_DEVICE_REQUEST;
    }

    public virtual int CanDelete(object fileNode, object fileDesc, string fileName) => STATUS_INVALID_DEVICE_REQUEST;

    public virtual int SetDelete(object fileNode, object fileDesc, string fileName, bool deleteFile) =>
        STATUS_INVALID_DEVICE_REQUEST;

    public virtual int Rename(object fileNode, object fileDesc, string fileName, string newFileName,
        bool replaceIfExists) => STATUS_INVALID_DEVICE_REQUEST;

    public virtual void Cleanup(object fileNode, object fileDesc, string fileName, uint flags) { }

    public virtual void Close(object fileNode, object fileDesc) { }

    public virtual bool ReadDirectoryEntry(object fileNode, object fileDesc, string pattern, string marker,
        ref object context, out string fileName, out FileInfo fileInfo)
    {
        fileName = null!; fileInfo = default;
        return false;
    }
}
