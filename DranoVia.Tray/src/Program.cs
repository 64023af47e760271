namespace DranoVia.Tray;

internal static class Program
{
    /// <summary>Starts DranoVia in the notification area; it runs until Exit in the tray menu.</summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayContext());
    }
}
