using System.Runtime.InteropServices;

namespace DranoVia.Tray;

/// <summary>
/// net48's TextBox has no PlaceholderText; on Windows this sets the same grey hint as a cue
/// banner, and elsewhere the box is left as it is.
/// </summary>
internal static class TextBoxPlaceholder
{
    private const int EM_SETCUEBANNER = 0x1501;

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, value);
            }
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
}
