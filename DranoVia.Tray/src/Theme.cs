using System.Runtime.InteropServices;

namespace DranoVia.Tray;

/// <summary>The dark look every window shares: colours, fonts, and the few controls styled alike.</summary>
internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(32, 32, 36);
    public static readonly Color Text = Color.FromArgb(236, 236, 240);
    public static readonly Color Subtle = Color.FromArgb(160, 162, 170);
    public static readonly Color Field = Color.FromArgb(46, 46, 52);
    private static readonly Color Accent = Color.FromArgb(70, 110, 200);

    public static readonly Font Base = new("Segoe UI", 9.75f);
    public static readonly Font Heading = new("Segoe UI", 18f, FontStyle.Bold);
    public static readonly Font SubHeading = new("Segoe UI", 11f, FontStyle.Bold);

    /// <summary>A borderless button; the primary one of a screen stands out in the accent colour.</summary>
    public static Button FlatButton(string text, bool primary)
    {
        var button = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = Base, ForeColor = Text,
            BackColor = primary ? Accent : Field, Padding = new Padding(10, 4, 10, 4),
            Margin = new Padding(0, 0, 8, 0), Cursor = Cursors.Hand,
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>The label in front of an editor field.</summary>
    public static Label Caption(string text) => new()
    {
        Text = text, ForeColor = Subtle, Font = Base, AutoSize = false, Width = 64, Height = 24,
        TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 2, 6, 0),
    };

    public static void StyleField(TextBox box)
    {
        box.BackColor = Field;
        box.ForeColor = Text;
        box.Font = Base;
        box.BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>Asks Windows for a dark title bar to match; elsewhere the window keeps its own.</summary>
    public static void ApplyDarkTitleBar(Form form)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        int dark = 1;
        // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE; a Windows too old for it just ignores the call.
        DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
