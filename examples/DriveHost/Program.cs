// Does the host's part of the drive — what WinFsp does on Windows — on the stand-in host: builds
// the file system on the saved config and catalog as DriveMount does, mounts it, and makes the
// calls that Explorer's actions become: the volume's label and size, a listing of the tree, the
// first bytes of a model, a file copied into \Save, and a model deleted from the drive.
// Run: mono examples/DriveHost/bin/Debug/net48/DriveHost.exe [<file to drop> <drive path to delete>]
// With no arguments it stops after the listing and the first bytes.
using DranoVia.Core;
using DranoVia.Vfs;
using Fsp;
using FileInfo = Fsp.Interop.FileInfo;

if (args.Length is not (0 or 2))
{
    Console.WriteLine(@"Usage: DriveHost [<file to drop into \Save> <drive path to delete, e.g. \models\loras\flux\a.safetensors>]");
    return 1;
}

var config = DranoViaConfig.Load();
var fileSystem = new VirtualFileSystem(config, VirtualNamespace.Build(config, Catalog.Load(DranoViaConfig.CatalogPath)));
var host = new FileSystemHost(fileSystem) { Prefix = null, FileSystemName = "DranoVia" };
var drive = char.ToUpperInvariant(config.DriveLetter[0]) + ":";
if (host.Mount(drive, null, false, 0) < 0) return 1;

fileSystem.GetVolumeInfo(out var volume);
Console.WriteLine($"{drive} \"{volume.VolumeLabel}\": {volume.TotalSize / (1 << 30):N0} GB, {volume.FreeSize / (1 << 30):N0} GB free");

string? firstModel = null;
List(@"\", 1);

if (firstModel is not null)
{
    var bytes = ReadStart(firstModel, 16);
    Console.WriteLine($"\nFirst bytes of {firstModel}: {BitConverter.ToString(bytes)}");
}
if (args.Length == 0)
{
    host.Unmount();
    return 0;
}

// A copy into \Save: Create, Write, Cleanup, Close.
var dropped = @"\Save\" + Path.GetFileName(args[0]);
var status = fileSystem.Create(dropped, 0, 0, 0, null!, 0, out var node, out var handle, out _, out _);
if (status == FileSystemBase.STATUS_SUCCESS)
{
    var data = File.ReadAllBytes(args[0]);
    Transfer(data, buffer => fileSystem.Write(node, handle, buffer, 0, (uint)data.Length, false, false, out uint _, out FileInfo _));
    fileSystem.Cleanup(node, handle, dropped, 0);
    fileSystem.Close(node, handle);
    Console.WriteLine($"\nCopied {args[0]} to {drive}{dropped}: now in the inbox at {Path.Combine(config.InboxDir, Path.GetFileName(args[0]))}");
}
else
{
    Console.WriteLine($"\nCopy into {dropped} refused (status 0x{status:X8}) — is SaveRoot set?");
}

// A delete from Explorer: Open, CanDelete, SetDelete, Cleanup with the delete flag, Close.
status = fileSystem.Open(args[1], 0, 0, out node, out handle, out _, out _);
if (status == FileSystemBase.STATUS_SUCCESS)
    status = fileSystem.CanDelete(node, handle, args[1]);
if (status == FileSystemBase.STATUS_SUCCESS)
{
    fileSystem.SetDelete(node, handle, args[1], true);
    fileSystem.Cleanup(node, handle, args[1], FileSystemBase.CleanupDelete);
    fileSystem.Close(node, handle);
    var name = args[1].Split('\\').Last();
    Console.WriteLine($"\nDeleted {drive}{args[1]}; in the trash now:");
    foreach (var file in Directory.EnumerateFiles(config.ResolveTrashDir(), name, SearchOption.AllDirectories))
        Console.WriteLine("  " + file);
    var folder = args[1].Substring(0, args[1].LastIndexOf('\\'));
    Console.WriteLine($"{drive}{folder} now lists:");
    List(folder.Length == 0 ? @"\" : folder, 1);
}
else
{
    Console.WriteLine($"\nDeleting {args[1]} refused (status 0x{status:X8}) — is TrashDir set, and the path right?");
}

host.Unmount();
return 0;

// A folder's listing: open it, then ReadDirectoryEntry until it returns false.
void List(string folder, int depth)
{
    if (fileSystem.Open(folder, 0, 0, out var dirNode, out var dir, out _, out _) != FileSystemBase.STATUS_SUCCESS) return;
    object context = null!;
    while (fileSystem.ReadDirectoryEntry(dirNode, dir, null!, null!, ref context, out var name, out FileInfo info))
    {
        var path = folder.TrimEnd('\\') + @"\" + name;
        var isFolder = (info.FileAttributes & 0x10) != 0;
        Console.WriteLine(new string(' ', depth * 2) + name + (isFolder ? @"\" : $"  ({info.FileSize:N0} bytes)"));
        if (isFolder) List(path, depth + 1);
        else if (firstModel is null && ModelFiles.IsModel(name) && path.StartsWith(@"\models\", StringComparison.OrdinalIgnoreCase)) firstModel = path;
    }
    fileSystem.Close(dirNode, dir);
}

byte[] ReadStart(string path, int count)
{
    var bytes = new byte[count];
    fileSystem.Open(path, 0, 0, out var fileNode, out var file, out _, out _);
    Transfer(bytes, buffer => fileSystem.Read(fileNode, file, buffer, 0, (uint)count, out uint _));
    fileSystem.Close(fileNode, file);
    return bytes;
}

// The host hands the file system raw memory, as WinFsp does.
static unsafe void Transfer(byte[] data, Func<nint, int> call)
{
    fixed (byte* buffer = data)
        call((nint)buffer);
}
