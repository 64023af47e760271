using DranoVia.Core;

namespace DranoVia.Tray;

/// <summary>The main window: a sidebar that switches between the Views and Help pages.</summary>
internal sealed class MainWindow : Form
{
    private readonly ViewsPage _views;
    private readonly HelpPage _help = new() { Dock = DockStyle.Fill };
    private readonly Panel _content = new() { Dock = DockStyle.Fill };

    internal MainWindow(TrayContext tray)
    {
        Text = "DranoVia";
        Icon = TrayContext.AppIcon;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Base;
        ClientSize = new Size(1120, 720);
        StartPosition = FormStartPosition.CenterScreen;

        _views = new ViewsPage(tray, IsSupporter) { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 16) };
        var sidebar = new FlowLayoutPanel
        {
            Dock = DockStyle.Left, Width = 150, FlowDirection = FlowDirection.TopDown,
            BackColor = Theme.Field, Padding = new Padding(12, 16, 12, 0),
        };
        foreach (var (name, page) in new (string, Control)[] { ("Views", _views), ("Help", _help) })
        {
            var button = Theme.FlatButton(name, false);
            button.Margin = new Padding(0, 0, 0, 6);
            button.Click += (_, _) => ShowPage(page);
            sidebar.Controls.Add(button);
        }
        Controls.Add(_content);
        Controls.Add(sidebar);
        Load += (_, _) => Theme.ApplyDarkTitleBar(this);
    }

    /// <summary>Brings the window up on Help, or on Views.</summary>
    internal void Open(bool help)
    {
        // Shown first: the Views page posts its preview with BeginInvoke, which needs a window handle.
        Show();
        ShowPage(help ? _help : _views);
        Activate();
    }

    private void ShowPage(Control page)
    {
        _content.Controls.Clear();
        _content.Controls.Add(page);
        if (page != _views) return;
        // Saving and removing views are supporter features.
        var supporter = Licensing.SupporterEmail is not null;
        foreach (var button in _views.GatedButtons) button.Enabled = supporter;
        _views.Reload();
    }

    private bool IsSupporter()
    {
        if (Licensing.SupporterEmail is not null) return true;
        MessageBox.Show(this, "Saving and removing views is a supporter feature — unlock it with 'tv unlock <key>'.", "DranoVia");
        return false;
    }
}
