using System.ComponentModel;
using System.Diagnostics;
using DranoVia.Core;
using DranoVia.Vfs;

namespace DranoVia.Tray;

/// <summary>
/// The program itself: the tray icon and its menu, the mounted drive, filing what lands in the
/// inbox, and the main window on demand.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    /// <summary>The icon every window and the tray show.</summary>
    internal static Icon AppIcon { get; } = SystemIcons.Application;

    internal DranoViaConfig Config { get; }

    private Catalog _catalog;
    private readonly DriveMount _drive = new();
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    // Posts work back to the UI thread from the inbox timer's thread.
    private readonly SynchronizationContext _ui = new WindowsFormsSynchronizationContext();
    private readonly FileSystemWatcher _inbox;
    private readonly System.Threading.Timer _inboxQuiet;
    private readonly object _routing = new();
    private MainWindow? _window;

    internal TrayContext()
    {
        // No config yet means a first run: start from a fresh one and welcome the user.
        var firstRun = !File.Exists(DranoViaConfig.ConfigPath);
        if (firstRun)
        {
            Config = new DranoViaConfig();
            Config.Save();
        }
        else
        {
            Config = DranoViaConfig.Load();
        }
        _catalog = Catalog.Load(DranoViaConfig.CatalogPath);

        _menu.Items.Add("Open", null, (_, _) => ShowWindow(help: false));
        _menu.Items.Add("Exit", null, (_, _) => Exit());
        _icon = new NotifyIcon { Icon = AppIcon, Text = "DranoVia", ContextMenuStrip = _menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowWindow(help: false);

        MountDrive();

        // A file landing in the inbox (the drive's Save folder writes there) is filed once the
        // folder has been quiet for a moment, so a copy still in progress is not caught halfway.
        Directory.CreateDirectory(Config.InboxDir);
        _inboxQuiet = new System.Threading.Timer(_ => FileInbox());
        _inbox = new FileSystemWatcher(Config.InboxDir) { IncludeSubdirectories = true };
        _inbox.Created += (_, _) => _inboxQuiet.Change(2000, Timeout.Infinite);
        _inbox.Changed += (_, _) => _inboxQuiet.Change(2000, Timeout.Infinite);
        _inbox.Renamed += (_, _) => _inboxQuiet.Change(2000, Timeout.Infinite);
        _inbox.EnableRaisingEvents = true;

        _ = CheckForUpdateAsync();
        if (firstRun) Application.Idle += WelcomeOnce;
    }

    private void MountDrive()
    {
        if (!DriveMount.IsDriverAvailable())
        {
            Balloon("DranoVia", "The drive needs WinFsp — install it, then start DranoVia again.", ToolTipIcon.Warning);
            return;
        }
        try
        {
            _drive.Mount(Config, _catalog);
        }
        catch (IOException ex)
        {
            Balloon("DranoVia", ex.Message, ToolTipIcon.Warning);
        }
    }

    private async void WelcomeOnce(object? sender, EventArgs e)
    {
        Application.Idle -= WelcomeOnce;
        WelcomeDialog.Choice choice;
        using (var welcome = new WelcomeDialog())
        {
            welcome.ShowDialog();
            choice = welcome.Result;
        }
        if (choice == WelcomeDialog.Choice.AddFolders) await AddFolderAsync();
        else if (choice == WelcomeDialog.Choice.ReadHelp) ShowWindow(help: true);
    }

    private async Task AddFolderAsync()
    {
        string folder;
        using (var picker = new FolderBrowserDialog { Description = "Choose a folder your models live in." })
        {
            if (picker.ShowDialog() != DialogResult.OK) return;
            folder = Path.GetFullPath(picker.SelectedPath);
        }
        Config.SourceRoots.Add(folder);
        Config.Save();
        await RefreshAsync("sources-changed");
        var count = _catalog.Entries.Keys.Count(k => k.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
        Balloon("DranoVia", $"{count} model{(count == 1 ? "" : "s")} found in {folder} — they're on the drive now.", ToolTipIcon.Info);
    }

    /// <summary>
    /// Brings the drive up to date: a change of views only rebuilds it from the saved catalog;
    /// anything else rescans the sources first, off the UI thread, and saves the catalog.
    /// </summary>
    internal async Task RefreshAsync(string reason)
    {
        _catalog = reason == "views-changed"
            ? Catalog.Load(DranoViaConfig.CatalogPath)
            : await Task.Run(() =>
            {
                var catalog = Catalog.Load(DranoViaConfig.CatalogPath);
                new LibraryScanner(Config).Scan(catalog);
                catalog.Save(DranoViaConfig.CatalogPath);
                return catalog;
            });
        _drive.Refresh(Config, _catalog);
    }

    /// <summary>Runs on the timer's thread: files the inbox, then refreshes and tells the user on the UI thread.</summary>
    private void FileInbox()
    {
        RouteResult result;
        lock (_routing)
        {
            result = new SaveRouter(Config).RouteAll();
        }
        if (result.Moved.Count == 0) return;
        _ui.Post(async _ =>
        {
            await RefreshAsync("inbox");
            Balloon("DranoVia", $"Filed {result.Moved.Count} new model{(result.Moved.Count == 1 ? "" : "s")} — they're on the drive.", ToolTipIcon.Info);
        }, null);
    }

    private async Task CheckForUpdateAsync()
    {
        var update = await UpdateChecker.CheckAsync();
        if (update is null) return;
        _menu.Items.Insert(0, new ToolStripMenuItem($"Update to {update.Version}", null, async (_, _) => await UpdateAsync(update)));
        Balloon("DranoVia", $"Version {update.Version} is out — choose “Update to {update.Version}” in the tray menu.", ToolTipIcon.Info);
    }

    private async Task UpdateAsync(UpdateInfo update)
    {
        try
        {
            Process.Start(await UpdateChecker.DownloadInstallerAsync(update));
            // The installer replaces this program, so it must not be running.
            Exit();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or Win32Exception)
        {
            Balloon("DranoVia", "The update couldn't be downloaded — " + ex.Message, ToolTipIcon.Warning);
        }
    }

    private void ShowWindow(bool help)
    {
        if (_window is null || _window.IsDisposed) _window = new MainWindow(this);
        _window.Open(help);
    }

    internal void Balloon(string title, string text, ToolTipIcon icon) => _icon.ShowBalloonTip(5000, title, text, icon);

    private void Exit()
    {
        _inbox.Dispose();
        _inboxQuiet.Dispose();
        _drive.Unmount();
        _icon.Visible = false;
        _icon.Dispose();
        ExitThread();
    }
}
