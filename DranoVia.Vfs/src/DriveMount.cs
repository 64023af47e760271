using Fsp;
using DranoVia.Core;

namespace DranoVia.Vfs;

/// <summary>
/// Owns one WinFsp host and its file system; at most one mount at a time, and IsMounted is true
/// only between a successful Mount and the next Unmount.
/// </summary>
public sealed class DriveMount : IDisposable
{
    private FileSystemHost? _host;
    private VirtualFileSystem? _fileSystem;

    public bool IsMounted => _host != null;
    public string? MountedAt { get; private set; }   // e.g. "T:"

    // WinFsp's DLLs ship inside the NuGet package and P/Invoke into a system
    // driver, so construction throws DllNotFoundException / a static cctor's
    // TypeInitializationException when the driver is absent. Probe for that.
    public static bool IsDriverAvailable()
    {
        try
        {
            // Only construction is tried, never Mount, so the probe touches no drive letter; an
            // empty config and catalog suffice to load the native DLL.
            new FileSystemHost(new VirtualFileSystem(new DranoViaConfig(),
                                                     VirtualNamespace.Build(new DranoViaConfig(),
                                                                            new Catalog())));
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException
                                   or BadImageFormatException)
        {
            return false;
        }
    }

    public void Mount(DranoViaConfig config, Catalog catalog)
    {
        // Tears down any previous mount first so a second Mount call never leaks a host or holds
        // two drive letters.
        Unmount();

        _fileSystem = new VirtualFileSystem(config, VirtualNamespace.Build(config, catalog));
        _host = new FileSystemHost(_fileSystem)
        {
            Prefix = null,   // plain FSD, not UNC
            FileSystemName = "DranoVia",
        };

        // Only the first character of DriveLetter is used, upper-cased; "t" or "t:" both become
        // "T:". An empty DriveLetter throws here.
        string drive = char.ToUpperInvariant(config.DriveLetter[0]) + ":";
        int rc = _host.Mount(drive, null, false, 0);
        {
            // A negative NTSTATUS means failure; fields are cleared so IsMounted stays false after
            // the throw.
            if (rc < 0)
            {
                _host = null;
                _fileSystem = null;
                throw new IOException($"Couldn't mount {drive} (WinFsp status {rc}). " +
                                      "Is the drive letter already in use?");
            }
        }

        MountedAt = drive;
    }

    /// Rebuild the virtual namespace after a local change (download/delete/rename).
    public void Refresh(DranoViaConfig config, Catalog catalog)
        => _fileSystem?.Update(VirtualNamespace.Build(config, catalog));

    public void Unmount()
    {
        // Unmount errors are swallowed so Dispose and a re-Mount can always reset state.
        try { _host?.Unmount(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        _host = null;
        _fileSystem = null;
        MountedAt = null;
    }

    public void Dispose() => Unmount();
}
