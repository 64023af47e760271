/*
 * Runs the virtual drive's callbacks as a host would, with no real mount, on a temporary folder of
 * model files and a catalog built by hand. Each test gets a fresh instance, so a fresh folder,
 * config and VirtualFileSystem, and Dispose deletes the folder. The private helpers repeat the
 * host's call sequences: open, then list with ReadDirectoryEntry, read or write through a pinned
 * buffer, or delete through CanDelete, SetDelete, Cleanup and Close. Tests then check the drive's
 * statuses against the files on disk, under save, trash and inbox.
 */
using DranoVia.Core;
using DranoVia.Vfs;
using Fsp;

namespace DranoVia.Drive.Tests;

/// <summary>The drive's jobs as the host calls them, on a catalog of files the test writes.</summary>
public sealed class DriveTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance, formatted without dashes, keeps tests that run in parallel out of
    /// each other's folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dranovia-drive-" + Guid.NewGuid().ToString("N"));
    private readonly DranoViaConfig _config;
    private readonly VirtualFileSystem _drive;

    public DriveTests()
    {
        // The tests show that \Save on the drive is the inbox folder. Files created or dropped
        // there land under inbox, and TrashDir is where deleted catalog files go.
        _config = new DranoViaConfig { SaveRoot = At("save"), TrashDir = At("trash"), InboxOverride = At("inbox") };
        var catalog = new Catalog();
        // Two LoRAs in the flux family and one VAE in sdxl. These give the drive paths
        // \models\loras\flux and \models\vae\sdxl that the tests open.
        foreach (var (name, kind, family) in new[] { ("a.safetensors", ModelKind.Lora, "flux"), ("b.safetensors", ModelKind.Lora, "flux"), ("v.safetensors", ModelKind.Vae, "sdxl") })
        {
            File.WriteAllText(At("models/" + name), "bytes of " + name);
            // The size matches the text just written. "bytes of " is 9 characters, so
            // a.safetensors (13 characters) gets 22, the byte count the read test gets back.
            catalog.Entries[At("models/" + name)] = new CatalogEntry
            {
                Size = 9 + name.Length, MTimeTicks = DateTime.UtcNow.Ticks,
                Info = new ModelInfo { Kind = kind, Family = family, Confidence = Confidence.High, Method = "keys" },
            };
        }
        // A file already in the inbox, so \Save has something real to list, read, overwrite and
        // erase.
        File.WriteAllText(At("inbox/dropped.bin"), "mine");
        _drive = new VirtualFileSystem(_config, VirtualNamespace.Build(_config, catalog));
    }

    /// <summary>
    /// Creates the parent folder first, so callers can write to the returned path at once. Only the
    /// parent is created, not a folder named by the last part.
    /// </summary>
    private string At(string relative)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Returns only the descriptor. The calls below pass null for the node, so these tests rely on
    /// the drive working from the descriptor alone.
    /// </summary>
    private object Open(string path)
    {
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, _drive.Open(path, 0, 0, out _, out var handle, out _, out _));
        return handle;
    }

    /// <summary>
    /// The context starts null and goes back in by ref, carrying the position between entries. A
    /// marker makes the listing start after that name. The handle is left open.
    /// </summary>
    private List<string> List(string folder, string? marker = null)
    {
        var handle = Open(folder);
        object context = null!;
        var names = new List<string>();
        while (_drive.ReadDirectoryEntry(null!, handle, null!, marker!, ref context, out var name, out _)) names.Add(name);
        return names;
    }

    /// <summary>
    /// The fixed block pins the array, so the raw address handed to the drive stays valid for the
    /// whole call. The request is always the full buffer length.
    /// </summary>
    private unsafe int Read(object handle, ulong offset, byte[] buffer, out uint read)
    {
        fixed (byte* start = buffer) return _drive.Read(null!, handle, (nint)start, offset, (uint)buffer.Length, out read);
    }

    private unsafe int Write(object handle, byte[] data, ulong offset = 0, bool constrainedIo = false)
    {
        fixed (byte* start = data) return _drive.Write(null!, handle, (nint)start, offset, (uint)data.Length, false, constrainedIo, out _, out _);
    }

    /// <summary>
    /// The same order Explorer's delete takes. CanDelete must pass, SetDelete marks the file, and
    /// the Cleanup carrying CleanupDelete is the step that removes it.
    /// </summary>
    private void Delete(string path, object handle)
    {
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, _drive.CanDelete(null!, handle, path));
        _drive.SetDelete(null!, handle, path, true);
        _drive.Cleanup(null!, handle, path, FileSystemBase.CleanupDelete);
        _drive.Close(null!, handle);
    }

    [Fact]
    public void ListingPutsFoldersFirstHonoursTheMarkerAndShowsSavesRealFiles()
    {
        // "Save" comes after "models" here, so the order ignores case; an ordinal sort would put
        // the uppercase S first.
        Assert.Equal(["browse", "models", "Save"], List(@"\"));
        Assert.Equal(["a.safetensors", "b.safetensors"], List(@"\models\loras\flux"));
        // With marker a.safetensors, only the names after it come back.
        Assert.Equal(["b.safetensors"], List(@"\models\loras\flux", marker: "a.safetensors"));
        Assert.Equal(["dropped.bin"], List(@"\Save"));
    }

    [Fact]
    public void ReadingGivesTheBytesOnDiskThenEndOfFileAndAVanishedSourceIsNotFound()
    {
        var handle = Open(@"\models\loras\flux\a.safetensors");
        var buffer = new byte[64];

        // The 64-byte buffer is larger than the 22-byte file, so one read returns the whole file
        // and read holds 22.
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, Read(handle, 0, buffer, out var read));
        Assert.Equal("bytes of a.safetensors", System.Text.Encoding.UTF8.GetString(buffer, 0, (int)read));
        // Reading at offset 22, the exact end, gives END_OF_FILE, as does reading at 122.
        Assert.Equal(FileSystemBase.STATUS_END_OF_FILE, Read(handle, read, buffer, out _));
        Assert.Equal(FileSystemBase.STATUS_END_OF_FILE, Read(handle, read + 100, buffer, out _));
        _drive.Close(null!, handle);
        // The catalog still lists b, but once its source file is gone, opening its drive path
        // gives OBJECT_NAME_NOT_FOUND.
        File.Delete(At("models/b.safetensors"));
        Assert.Equal(FileSystemBase.STATUS_OBJECT_NAME_NOT_FOUND, _drive.Open(@"\models\loras\flux\b.safetensors", 0, 0, out _, out _, out _, out _));
    }

    [Fact]
    public void FilesAreCreatedWrittenAndRenamedInsideSaveOnly()
    {
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, _drive.Create(@"\Save\new.part", 0, 0, 0, null!, 0, out _, out var handle, out _, out _));
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, Write(handle, [1, 2, 3]));
        // Renaming the .part file to .safetensors while it is still open; the checks below show
        // the inbox holds only the new name.
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, _drive.Rename(null!, handle, @"\Save\new.part", @"\Save\new.safetensors", false));
        _drive.Cleanup(null!, handle, @"\Save\new.safetensors", 0);
        _drive.Close(null!, handle);

        Assert.Equal([1, 2, 3], File.ReadAllBytes(At("inbox/new.safetensors")));
        Assert.False(File.Exists(At("inbox/new.part")));
        // Creating anywhere outside \Save is refused.
        Assert.Equal(FileSystemBase.STATUS_ACCESS_DENIED, _drive.Create(@"\models\loras\x.safetensors", 0, 0, 0, null!, 0, out _, out _, out _, out _));

        // FILE_DIRECTORY_FILE makes this a folder; after the rename it exists in the inbox as
        // loras.
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, _drive.Create(@"\Save\New folder", FileSystemBase.FILE_DIRECTORY_FILE, 0, 0, null!, 0, out _, out var folder, out _, out _));
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, _drive.Rename(null!, folder, @"\Save\New folder", @"\Save\loras", false));
        Assert.True(Directory.Exists(At("inbox/loras")));
        // \Save itself cannot be renamed.
        Assert.Equal(FileSystemBase.STATUS_ACCESS_DENIED, _drive.Rename(null!, Open(@"\Save"), @"\Save", @"\Elsewhere", false));
    }

    [Fact]
    public void ASaveFileReadThenWrittenKeepsItsHandleAndPagingWritesStopAtTheEnd()
    {
        // A second inbox file, so a rename onto it can be refused and its content checked
        // afterwards.
        File.WriteAllText(At("inbox/other.bin"), "theirs");
        var handle = Open(@"\Save\dropped.bin");

        Assert.Equal(FileSystemBase.STATUS_SUCCESS, Read(handle, 0, new byte[8], out _));
        // Writes "MI" at offset 0 over "mine", giving "MIne".
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, Write(handle, "MI"u8.ToArray()));
        // A constrained write does not extend the 4-byte file. Of "XYZ" at offset 2, only "XY"
        // fits, giving "MIXY".
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, Write(handle, "XYZ"u8.ToArray(), 2, constrainedIo: true));
        Assert.Equal("MIXY", File.ReadAllText(At("inbox/dropped.bin")));
        // An existing target with replaceIfExists false is refused, so other.bin keeps "theirs".
        Assert.Equal(FileSystemBase.STATUS_ACCESS_DENIED, _drive.Rename(null!, handle, @"\Save\dropped.bin", @"\Save\other.bin", false));
        // The handle still writes after the refused rename: "m" at 0 gives "mIXY".
        Assert.Equal(FileSystemBase.STATUS_SUCCESS, Write(handle, "m"u8.ToArray()));
        _drive.Close(null!, handle);

        Assert.Equal(("mIXY", "theirs"), (File.ReadAllText(At("inbox/dropped.bin")), File.ReadAllText(At("inbox/other.bin"))));
    }

    [Fact]
    public void DeletingACatalogFileMovesItToTheTrashButASaveFileIsErased()
    {
        // Deleted through the browse view. The source moves to trash under kind and family
        // folders, and the file then drops out of the models listing as well.
        Delete(@"\browse\by-family\flux\loras\a.safetensors", Open(@"\browse\by-family\flux\loras\a.safetensors"));
        // A \Save file goes straight from the inbox and does not reach the trash.
        Delete(@"\Save\dropped.bin", Open(@"\Save\dropped.bin"));

        Assert.Equal("bytes of a.safetensors", File.ReadAllText(At("trash/loras/flux/a.safetensors")));
        Assert.Equal(["b.safetensors"], List(@"\models\loras\flux"));
        Assert.False(File.Exists(At("inbox/dropped.bin")));
    }

    [Fact]
    public void DeletingIsRefusedWithoutATrashFolder()
    {
        // The config is changed after the drive was built, and CanDelete still sees it. The drive
        // reads TrashDir at call time.
        _config.TrashDir = null;
        var handle = Open(@"\models\vae\sdxl\v.safetensors");

        Assert.Equal(FileSystemBase.STATUS_ACCESS_DENIED, _drive.CanDelete(null!, handle, @"\models\vae\sdxl\v.safetensors"));
        Assert.True(File.Exists(At("models/v.safetensors")));
    }

    [Fact]
    public void MountingOnTheHostSetsTheDriveLetterAndUnmountClearsIt()
    {
        using var mount = new DriveMount();
        // A lowercase letter comes back uppercased as "T:". After Unmount, MountedAt goes back to
        // null.
        _config.DriveLetter = "t";

        mount.Mount(_config, new Catalog());
        Assert.Equal((true, "T:"), (mount.IsMounted, mount.MountedAt));
        mount.Unmount();
        Assert.Equal((false, null), (mount.IsMounted, mount.MountedAt));
    }
}
