/*
 * Exposes a virtual namespace as a WinFsp file system. Each open or create yields a Handle that
 * records a catalog node, a real path on disk, or both, and the later callbacks act on that
 * handle. Read, Write, SetFileSize and Overwrite open its FileStream lazily and share it, while
 * Rename, Cleanup and Close dispose it. Names that Find does not know are retried through
 * ResolveWritable, so files created in the writable area are visible before the namespace is
 * rebuilt. Update swaps the whole namespace reference, and each callback reads the current one.
 * Deletion is approved by CanDelete and SetDelete but carried out in Cleanup, which either erases
 * writable entries or moves read-only catalog files to the trash.
 */
using Fsp;
using FileInfo = Fsp.Interop.FileInfo;
using DranoVia.Core;

namespace DranoVia.Vfs;

/// <summary>
/// The WinFsp-projected virtual drive: a synthetic tree of the catalog's kind and family
/// folders that resolves every read to the real model files on disk.
/// Reads go straight to the backing file; writes, allowed only under Save,
/// land in the inbox. NTSTATUS codes: 0 = success.
/// </summary>
public sealed class VirtualFileSystem : FileSystemBase
{
    // FileAttributes: directory, normal, read-only.
    private const uint FileAttributeDirectory = 0x00000010;
    /// <summary>
    /// Every file reports this attribute, writable inbox files included; only directories differ.
    /// </summary>
    private const uint FileAttributeNormal = 0x00000080;
    private const uint FileAttributeReadonly = 0x00000001;

    /// <summary>
    /// Per-open context that WinFsp hands back as fileDesc on every later call for that open.
    /// Writable gates writing, resizing, renaming and outright deletion, and Stream stays null
    /// until the first I/O call needs it.
    /// </summary>
    private sealed class Handle
    {
        public VirtualNode? Node;      // null for newly-created writable entries
        /// <summary>
        /// The disk path that I/O targets: the node's SourcePath for catalog files, or the resolved
        /// writable location for entries under Save. Rename moves it to the new name.
        /// </summary>
        public string? RealPath;
        public FileStream? Stream;
        public bool IsDirectory;
        public bool Writable;
    }

    /// <summary>
    /// Used for the volume-size root and for deciding whether deletes may go to the trash.
    /// </summary>
    private readonly DranoViaConfig _config;
    /// <summary>
    /// Update replaces this reference while callbacks may be running on other threads, and volatile
    /// makes each read see the latest instance. Handles opened earlier keep the nodes of the
    /// namespace they were opened against.
    /// </summary>
    private volatile VirtualNamespace _namespace;

    // An empty descriptor lets explorer.exe fall back to a default DACL that fails
    // its access check for non-elevated processes. Build once.
    private static readonly byte[] DefaultSecurity = BuildDefaultSecurity();

    /// <summary>
    /// Parses the SDDL string once into the self-relative binary form WinFsp expects. The array is
    /// sized from BinaryLength so GetBinaryForm fills it exactly.
    /// </summary>
    private static byte[] BuildDefaultSecurity()
    {
        // owner/group Administrators; protected DACL with full access for Everyone
        var sd = new System.Security.AccessControl.RawSecurityDescriptor("O:BAG:BAD:P(A;;FA;;;WD)");
        var bytes = new byte[sd.BinaryLength];
        sd.GetBinaryForm(bytes, 0);
        return bytes;
    }

    /// <summary>
    /// The initial namespace is required; later snapshots arrive through Update.
    /// </summary>
    public VirtualFileSystem(DranoViaConfig config, VirtualNamespace initial)
    {
        _config = config;
        _namespace = initial;
    }

    /// <summary>
    /// Only the reference is swapped. Nodes already held in open handles are not touched.
    /// </summary>
    public void Update(VirtualNamespace updated) => _namespace = updated;

    /// <summary>
    /// Hands out a copy so no caller can alter the shared DefaultSecurity bytes.
    /// </summary>
    private static byte[] Security() => (byte[])DefaultSecurity.Clone();

    /// <summary>
    /// ToFileTimeUtc gives 100-nanosecond ticks since 1601 UTC, which is the unit WinFsp uses for
    /// timestamps.
    /// </summary>
    private static ulong ToFileTime(DateTime utc) => (ulong)utc.ToFileTimeUtc();

    /// <summary>
    /// Directories report zero size, and all four timestamps come from the node's single write
    /// time.
    /// </summary>
    private static FileInfo DirectoryInfoFor(VirtualNode node) => new()
    {
        FileAttributes = FileAttributeDirectory,
        FileSize = 0,
        AllocationSize = 0,
        CreationTime = ToFileTime(node.WriteTimeUtc),
        LastAccessTime = ToFileTime(node.WriteTimeUtc),
        LastWriteTime = ToFileTime(node.WriteTimeUtc),
        ChangeTime = ToFileTime(node.WriteTimeUtc),
    };

    /// <summary>
    /// AllocationSize rounds up to whole 4096-byte sectors. For example, Size 5000 gives (5000 +
    /// 4095) / 4096 = 2 sectors, or 8192 bytes, and Size 0 gives 0.
    /// </summary>
    private static FileInfo FileInfoFor(VirtualNode node, bool writable) => new()
    {
        FileAttributes = FileAttributeNormal,
        FileSize = (ulong)node.Size,
        AllocationSize = (ulong)((node.Size + 4095) / 4096 * 4096),
        CreationTime = ToFileTime(node.WriteTimeUtc),
        LastAccessTime = ToFileTime(node.WriteTimeUtc),
        LastWriteTime = ToFileTime(node.WriteTimeUtc),
        ChangeTime = ToFileTime(node.WriteTimeUtc),
    };

    /// <summary>
    /// Reads live metadata from disk. When the file does not exist, it reports zero sizes and the
    /// current time instead of throwing.
    /// </summary>
    private static FileInfo RealFileInfo(string path)
    {
        var fi = new System.IO.FileInfo(path);
        return new FileInfo
        {
            FileAttributes = FileAttributeNormal,
            FileSize = (ulong)(fi.Exists ? fi.Length : 0),
            AllocationSize = (ulong)(fi.Exists ? (fi.Length + 4095) / 4096 * 4096 : 0),
            CreationTime = ToFileTime(fi.Exists ? fi.CreationTimeUtc : DateTime.UtcNow),
            LastAccessTime = ToFileTime(fi.Exists ? fi.LastAccessTimeUtc : DateTime.UtcNow),
            LastWriteTime = ToFileTime(fi.Exists ? fi.LastWriteTimeUtc : DateTime.UtcNow),
            ChangeTime = ToFileTime(fi.Exists ? fi.LastWriteTimeUtc : DateTime.UtcNow),
        };
    }

    // ------------------------------------------------------------ lifecycle

    public override int Init(object host0)
    {
        // WinFsp passes the FileSystemHost that is mounting this instance.
        var host = (FileSystemHost)host0;
        // A 4096-byte sector with one sector per allocation unit matches the rounding used for
        // AllocationSize.
        host.SectorSize = 4096;
        host.SectorsPerAllocationUnit = 1;
        host.FileInfoTimeout = 1000;   // backing files only change when models are added, moved or removed
        // Case-insensitive lookup matches the OrdinalIgnoreCase ordering and marker matching in
        // ReadDirectoryEntry.
        host.CaseSensitiveSearch = false;
        host.CasePreservedNames = true;
        host.UnicodeOnDisk = true;
        // Without them explorer.exe can neither open the root for listing nor set up
        // a folder as a shell location — it sits on a spinning cursor until Cancel.
        host.PersistentAcls = false;
        // Cleanup is called on every last close, not only after a modification, so streams are
        // always released there.
        host.PostCleanupWhenModifiedOnly = false;
        host.FlushAndPurgeOnCleanup = true;
        host.VolumeCreationTime = ToFileTime(DateTime.UtcNow);
        host.VolumeSerialNumber = 0x54560001;
        return STATUS_SUCCESS;
    }

    /// <summary>
    /// Reports the capacity of whichever real drive holds the save root, or the app data folder
    /// when no save root is set.
    /// </summary>
    public override int GetVolumeInfo(out VolumeInfo volumeInfo)
    {
        volumeInfo = default;
        try
        {
            // Virtual "size" = the real drive backing everything read-through.
            var root = Path.GetPathRoot(_config.HasSaveRoot
                ? _config.ResolveSaveRoot() : DranoViaConfig.AppDataDir)!;
            // DriveInfo needs a drive root, so a root that is not a drive ends up in the fallback
            // values below.
            DriveInfo di = new(root);
            volumeInfo.TotalSize = (ulong)di.TotalSize;
            volumeInfo.FreeSize = (ulong)di.AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException
                                   or UnauthorizedAccessException or InvalidOperationException)
        {
            volumeInfo.TotalSize = 0x10000000000; // 1 TiB fallback
            volumeInfo.FreeSize = 0x8000000000;   // 512 GiB
        }
        // The label is set on both paths, including after the fallback sizes.
        volumeInfo.SetVolumeLabel("DranoVia");
        return STATUS_SUCCESS;
    }

    /// <summary>
    /// WinFsp calls this before opening or creating a file. Returning NOT_FOUND for an unknown name
    /// is what lets a later Create go ahead, and a null securityDescriptor means the caller did not
    /// ask for one.
    /// </summary>
    public override int GetSecurityByName(string fileName, out uint fileAttributes, ref byte[] securityDescriptor)
    {
        var node = _namespace.Find(fileName);
        if (node is null)
        {
            // Newly created writable file that hasn't been committed yet.
            var real = _namespace.ResolveWritable(fileName);
            // A writable path that does not exist yet also falls through to NOT_FOUND, so a new
            // file in Save can be created.
            if (real != null && File.Exists(real))
            {
                fileAttributes = FileAttributeNormal;
                if (securityDescriptor != null) securityDescriptor = Security();
                return STATUS_SUCCESS;
            }
            fileAttributes = 0;
            return STATUS_OBJECT_NAME_NOT_FOUND;
        }
        // Names the namespace knows get the same shared descriptor, whether they are folders or
        // files.
        fileAttributes = node.IsDirectory ? FileAttributeDirectory : FileAttributeNormal;
        if (securityDescriptor != null) securityDescriptor = Security();
        return STATUS_SUCCESS;
    }

    /// <summary>
    /// Opens one of three things: an inbox file that is not yet in the namespace, a virtual folder,
    /// or a read-only catalog file. Each case produces a Handle shaped for the later callbacks.
    /// </summary>
    public override int Open(string fileName, uint createOptions, uint grantedAccess,
                             out object fileNode, out object fileDesc, out FileInfo fileInfo,
                             out string normalizedName)
    {
        // fileNode stays null; all per-open state lives in the Handle returned as fileDesc.
        fileNode = null!; normalizedName = null!; fileInfo = default;
        var node = _namespace.Find(fileName);
        if (node is null)
        {
            // Maybe it's a newly-created writable file.
            var real = _namespace.ResolveWritable(fileName);
            if (real != null && File.Exists(real))
            {
                // Node stays null, so GetFileInfo falls back to reading this path from disk.
                fileDesc = new Handle { RealPath = real, Writable = true };
                fileInfo = RealFileInfo(real);
                return STATUS_SUCCESS;
            }
            fileDesc = null!;
            return STATUS_OBJECT_NAME_NOT_FOUND;
        }
        if (node.IsDirectory)
        {
            // The folder counts as writable only when it is backed by a real directory. Its
            // RealPath stays null, so it can be neither deleted nor renamed.
            fileDesc = new Handle { Node = node, IsDirectory = true, Writable = node.WritableRealDir != null };
            fileInfo = DirectoryInfoFor(node);
            return STATUS_SUCCESS;
        }
        // A catalog entry whose backing file has disappeared is reported as missing rather than
        // opened.
        if (node.SourcePath is null || !File.Exists(node.SourcePath))
        {
            fileDesc = null!;
            return STATUS_OBJECT_NAME_NOT_FOUND;
        }
        // Catalog files are never opened writable, and the stream is opened on the first Read.
        fileDesc = new Handle { Node = node, RealPath = node.SourcePath };
        fileInfo = FileInfoFor(node, writable: false);
        return STATUS_SUCCESS;
    }

    /// <summary>
    /// Creates files and folders only where ResolveWritable maps the name to a real path. Any other
    /// location is refused.
    /// </summary>
    public override int Create(string fileName, uint createOptions, uint grantedAccess,
                               uint fileAttributes, byte[] securityDescriptor, ulong allocationSize,
                               out object fileNode, out object fileDesc, out FileInfo fileInfo,
                               out string normalizedName)
    {
        fileNode = null!; fileDesc = null!; normalizedName = null!; fileInfo = default;
        var real = _namespace.ResolveWritable(fileName);
        if (real is null)
            return STATUS_ACCESS_DENIED; // outside the writable save area

        try
        {
            if ((createOptions & FILE_DIRECTORY_FILE) != 0)
            {
                // CreateDirectory also succeeds when the folder already exists.
                Directory.CreateDirectory(real);
                fileDesc = new Handle { RealPath = real, IsDirectory = true, Writable = true };
                fileInfo = new FileInfo
                {
                    FileAttributes = FileAttributeDirectory,
                    CreationTime = ToFileTime(DateTime.UtcNow),
                    LastAccessTime = ToFileTime(DateTime.UtcNow),
                    LastWriteTime = ToFileTime(DateTime.UtcNow),
                    ChangeTime = ToFileTime(DateTime.UtcNow),
                };
            }
            else
            {
                // Missing parent folders are created first, so nested paths under Save can be
                // created in one step.
                Directory.CreateDirectory(Path.GetDirectoryName(real)!);
                // FileMode.Create truncates any existing file at that path. The stream is kept in
                // the handle so Write reuses it.
                var stream = new FileStream(real, FileMode.Create, FileAccess.ReadWrite,
                                            FileShare.Read | FileShare.Write | FileShare.Delete);
                fileDesc = new Handle { RealPath = real, Stream = stream, Writable = true };
                fileInfo = RealFileInfo(real);
            }
            return STATUS_SUCCESS;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return STATUS_ACCESS_DENIED;
        }
    }

    /// <summary>
    /// Serves a read from the backing file at the requested offset.
    /// </summary>
    public override unsafe int Read(object fileNode, object fileDesc, nint buffer, ulong offset,
                                    uint length, out uint bytesTransferred)
    {
        bytesTransferred = 0;
        // A handle without a disk path, such as a virtual folder, has nothing to read.
        if (fileDesc is not Handle h || h.RealPath is null)
            return STATUS_INVALID_PARAMETER;

        try
        {
            // Hold a handle open for the life of the file context, one that can also write when the
            // file is writable, since Write reuses it. A buffer size of 1 reads unbuffered; .NET
            // Framework refuses 0.
            h.Stream ??= new FileStream(h.RealPath, FileMode.Open, h.Writable ? FileAccess.ReadWrite : FileAccess.Read,
                                        FileShare.Read | FileShare.Write | FileShare.Delete,
                                        bufferSize: 1, FileOptions.RandomAccess);
            // An offset at or past the end yields END_OF_FILE before the buffer is touched. For
            // example, with a 100-byte file, offset 100 gives EOF.
            if ((long)offset >= h.Stream.Length)
                return STATUS_END_OF_FILE;

            // Wraps the native buffer WinFsp provides. Read may fill fewer than length bytes, and
            // the actual count is what gets reported.
            var span = new Span<byte>((void*)buffer, (int)length);
            h.Stream.Position = (long)offset;
            int n = h.Stream.Read(span);
            if (n <= 0)
                return STATUS_END_OF_FILE;
            bytesTransferred = (uint)n;
            return STATUS_SUCCESS;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return STATUS_IO_DEVICE_ERROR;
        }
    }

    /// <summary>
    /// Writes into a writable backing file, honouring append and constrained paging semantics.
    /// </summary>
    public override int Write(object fileNode, object fileDesc, nint buffer, ulong offset,
                              uint length, bool writeToEndOfFile, bool constrainedIo,
                              out uint bytesTransferred, out FileInfo fileInfo)
    {
        bytesTransferred = 0; fileInfo = default;
        if (fileDesc is not Handle h || !h.Writable || h.RealPath is null)
            return STATUS_ACCESS_DENIED;

        try
        {
            // OpenOrCreate recreates the backing file if it was removed since the open.
            h.Stream ??= new FileStream(h.RealPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                        FileShare.Read | FileShare.Write | FileShare.Delete);

            // Constrained I/O (paging writes) may not extend the file, so a write starting past
            // the end is dropped and one running past it is cut at the end.
            if (constrainedIo && (long)offset >= h.Stream.Length)
            {
                fileInfo = RealFileInfo(h.RealPath);
                return STATUS_SUCCESS; // constrained I/O past EOF is a no-op
            }
            // For example, with a 150-byte file, offset 120 and a requested length of 4096, only
            // 30 bytes are written.
            if (constrainedIo && (long)offset + length > h.Stream.Length)
                length = (uint)(h.Stream.Length - (long)offset);

            // Copies the native buffer into a managed array before positioning and writing the
            // stream.
            byte[] data = new byte[(int)length];
            unsafe
            {
                new Span<byte>((void*)buffer, (int)length).CopyTo(data);
            }

            // An append ignores the offset and writes at the current end of the stream.
            h.Stream.Position = writeToEndOfFile ? h.Stream.Length : (long)offset;
            h.Stream.Write(data, 0, data.Length);
            // Flushed on every write so the inbox file on disk is current even if the drive is torn
            // down.
            h.Stream.Flush();
            // Reports the possibly shortened length, not the length originally requested.
            bytesTransferred = length;
            fileInfo = RealFileInfo(h.RealPath);
            return STATUS_SUCCESS;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return STATUS_ACCESS_DENIED;
        }
    }

    /// <summary>
    /// Flushes any open stream and refreshes the file info. Descriptors that are not handles
    /// succeed with empty info.
    /// </summary>
    public override int Flush(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        fileInfo = default;
        if (fileDesc is not Handle h) return STATUS_SUCCESS;
        try
        {
            h.Stream?.Flush();
            if (h.RealPath != null && File.Exists(h.RealPath))
                fileInfo = RealFileInfo(h.RealPath);
            return STATUS_SUCCESS;
        }
        catch (IOException)
        {
            return STATUS_IO_DEVICE_ERROR;
        }
    }

    /// <summary>
    /// The order of checks matters. Directories are checked first, and catalog files report their
    /// catalog size before any fallback to the disk path.
    /// </summary>
    public override int GetFileInfo(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        fileInfo = default;
        if (fileDesc is not Handle h) return STATUS_INVALID_PARAMETER;
        if (h.IsDirectory)
        {
            // A folder made by Create has no node, so only its directory attribute is reported and
            // its times are zero.
            fileInfo = h.Node != null ? DirectoryInfoFor(h.Node) : new FileInfo { FileAttributes = FileAttributeDirectory };
            return STATUS_SUCCESS;
        }
        if (h.Node != null)
        {
            fileInfo = FileInfoFor(h.Node, h.Writable);
            return STATUS_SUCCESS;
        }
        if (h.RealPath != null)
        {
            fileInfo = RealFileInfo(h.RealPath);
            return STATUS_SUCCESS;
        }
        return STATUS_INVALID_PARAMETER;
    }

    /// <summary>
    /// Resizes only writable files. When setAllocationSize is true, the file is only ever shrunk.
    /// For example, an 8000-byte file with newSize 4096 is cut to 4096, while newSize 12288 leaves
    /// it unchanged.
    /// </summary>
    public override int SetFileSize(object fileNode, object fileDesc, ulong newSize,
                                    bool setAllocationSize, out FileInfo fileInfo)
    {
        fileInfo = default;
        if (fileDesc is not Handle h || !h.Writable || h.RealPath is null)
            return STATUS_ACCESS_DENIED;
        try
        {
            h.Stream ??= new FileStream(h.RealPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                        FileShare.Read | FileShare.Write | FileShare.Delete);
            if (!setAllocationSize || (ulong)h.Stream.Length > newSize)
                h.Stream.SetLength((long)newSize);
            fileInfo = RealFileInfo(h.RealPath);
            return STATUS_SUCCESS;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return STATUS_ACCESS_DENIED;
        }
    }

    /// <summary>
    /// Attribute and time changes are accepted but not stored; the current info is returned
    /// instead.
    /// </summary>
    public override int SetBasicInfo(object fileNode, object fileDesc, uint fileAttributes,
                                     ulong creationTime, ulong lastAccessTime, ulong lastWriteTime,
                                     ulong changeTime, out FileInfo fileInfo)
        => GetFileInfo(fileNode, fileDesc, out fileInfo); // times are derived from disk/catalog

    /// <summary>
    /// Truncates the writable file to zero length. The requested attributes and allocation size are
    /// not applied.
    /// </summary>
    public override int Overwrite(object fileNode, object fileDesc, uint fileAttributes,
                                  bool replaceFileAttributes, ulong allocationSize, out FileInfo fileInfo)
    {
        fileInfo = default;
        if (fileDesc is not Handle h || !h.Writable || h.RealPath is null)
            return STATUS_ACCESS_DENIED;
        try
        {
            h.Stream ??= new FileStream(h.RealPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                        FileShare.Read | FileShare.Write | FileShare.Delete);
            h.Stream.SetLength(0);
            fileInfo = RealFileInfo(h.RealPath);
            return STATUS_SUCCESS;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return STATUS_ACCESS_DENIED;
        }
    }

    // Deleting a read-only catalog file moves it to the trash dir instead;
    // refused (ACCESS_DENIED) without a trash dir.
    private bool CanTrash(Handle? handle) =>
        handle is { Writable: false, IsDirectory: false, Node.SourcePath: not null } && _config.HasTrashDir;

    /// <summary>
    /// Deletion is allowed for writable entries that have a disk path, or for catalog files when a
    /// trash folder is configured. The actual removal waits for Cleanup.
    /// </summary>
    public override int CanDelete(object fileNode, object fileDesc, string fileName)
    {
        // A writable folder of the catalog (Save) has no path of its own for Cleanup to delete.
        if (fileDesc is not Handle h || (h is not { Writable: true, RealPath: not null } && !CanTrash(h)))
            return STATUS_ACCESS_DENIED;
        return STATUS_SUCCESS;
    }

    /// <summary>
    /// deleteFile is not recorded here. Whether removal actually happens is decided by the
    /// CleanupDelete flag that Cleanup receives.
    /// </summary>
    public override int SetDelete(object fileNode, object fileDesc, string fileName, bool deleteFile)
    {
        if (fileDesc is not Handle h || (h is not { Writable: true, RealPath: not null } && !CanTrash(h)))
            return STATUS_ACCESS_DENIED;
        return STATUS_SUCCESS;
    }

    public override int Rename(object fileNode, object fileDesc, string fileName,
                               string newFileName, bool replaceIfExists)
    {
        // Save itself is writable but has no path of its own: it is never renamed.
        if (fileDesc is not Handle h || h is not { Writable: true, RealPath: not null })
            return STATUS_ACCESS_DENIED;
        // Resolves the old name first and falls back to the handle's current path.
        var src = _namespace.ResolveWritable(fileName) ?? h.RealPath;
        var dst = _namespace.ResolveWritable(newFileName);
        // A target outside the writable area keeps the source's parent folder and
        // takes only the new leaf name.
        if (dst is null && src != null
            && newFileName.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() is { } leaf
            && Path.GetDirectoryName(src) is { } parent)
        {
            // For example, with a source of dir\a and a new name outside the writable area ending
            // in b, the target becomes dir\b.
            dst = Path.Combine(parent, leaf);
        }
        // The rename is refused when either side could not be resolved to a disk path.
        if (src is null || dst is null)
            return STATUS_ACCESS_DENIED;
        try
        {
            // The stream is closed before the move because an open handle would make File.Move
            // fail; RealPath follows only once the move is done, so later calls target the new name.
            h.Stream?.Dispose();
            h.Stream = null;
            if (h.IsDirectory)
                Directory.Move(src, dst);
            else
                File.Move(src, dst, replaceIfExists);
            h.RealPath = dst;
            return STATUS_SUCCESS;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return STATUS_ACCESS_DENIED;
        }
    }

    /// <summary>
    /// Runs when the last handle to an open closes. Disposing the stream first lets the delete
    /// below act on the file.
    /// </summary>
    public override void Cleanup(object fileNode, object fileDesc, string fileName, uint flags)
    {
        if (fileDesc is not Handle h) return;
        h.Stream?.Dispose();
        h.Stream = null;

        // Nothing more happens unless the file was marked for deletion.
        if ((flags & CleanupDelete) == 0)
            return;
        // Files dropped into Save are erased outright; errors such as a non-empty directory are
        // ignored.
        if (h is { Writable: true, RealPath: { } own })
        {
            try
            {
                if (h.IsDirectory)
                    Directory.Delete(own);
                else
                    File.Delete(own);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return;
        }
        // A read-only catalog file goes to the trash under its kind and family instead of being
        // erased.
        if (CanTrash(h) && h.Node?.SourcePath is { } target)
        {
            try
            {
                Trash.Move(_config, target, h.Node.Kind, h.Node.Family);
                // Take the node out of the namespace so the parent folder no longer lists it.
                _namespace.RemoveBySource(target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Disposes the stream again in case it was reopened after Cleanup.
    /// </summary>
    public override void Close(object fileNode, object fileDesc)
    {
        if (fileDesc is Handle h)
        {
            h.Stream?.Dispose();
            h.Stream = null;
        }
    }

    /// <summary>
    /// Called repeatedly for one listing. The first call builds the sorted entry list and stores
    /// its enumerator in context, each later call returns the next entry, and false ends the
    /// listing.
    /// </summary>
    public override bool ReadDirectoryEntry(object fileNode, object fileDesc, string pattern,
                                            string marker, ref object context,
                                            out string fileName, out FileInfo fileInfo)
    {
        fileName = null!; fileInfo = default;
        if (fileDesc is not Handle h || !h.IsDirectory)
            return false;

        var enumerator = context as IEnumerator<VirtualNode>;
        if (enumerator is null)
        {
            var candidates = new List<VirtualNode>();
            if (h.Node?.Children != null)
                candidates.AddRange(h.Node.Children.Values);
            // A folder backed by a real directory also lists its files live.
            var realOnDisk = h.Node?.WritableRealDir ?? (h.Writable ? h.RealPath : null);
            if (realOnDisk != null && Directory.Exists(realOnDisk))
            {
                // Only files are picked up from disk; subfolders come from the catalog children
                // alone.
                foreach (var file in Directory.EnumerateFiles(realOnDisk))
                {
                    var fi = new System.IO.FileInfo(file);
                    candidates.Add(new VirtualNode
                    {
                        Name = fi.Name,
                        SourcePath = file,
                        Size = fi.Length,
                        WriteTimeUtc = fi.LastWriteTimeUtc,
                        WritableRealDir = null,
                    });
                }
            }

            // Sorting on !IsDirectory puts folders first, because false orders before true.
            var entries = candidates
                .OrderBy(c => !c.IsDirectory)            // folders first
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // If a marker is given, start after it.
            if (marker != null)
            {
                // The marker is the last name returned in a previous batch. If it is not found,
                // the listing starts again from the first entry.
                int idx = entries.FindIndex(c => string.Equals(c.Name, marker, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                    entries = entries.Skip(idx + 1).ToList();
            }

            // Storing the enumerator in context keeps the same snapshot for the rest of this
            // listing.
            context = enumerator = entries.GetEnumerator();
        }

        if (!enumerator.MoveNext())
        {
            return false;
        }

        var node = enumerator.Current;
        fileName = node.Name;
        // Files are described from their node values, without a fresh check of the disk.
        fileInfo = node.IsDirectory ? DirectoryInfoFor(node) : FileInfoFor(node, h.Writable);
        return true;
    }
}
