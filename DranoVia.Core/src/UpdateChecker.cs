using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace DranoVia.Core;

/// <summary>
/// Checks a release manifest for a newer version and downloads its installer.
/// The request is a plain GET that carries only the product name and version.
/// </summary>
public static class UpdateChecker
{
    public const string ManifestUrl = "https://updates.example/latest.json";

    /// <summary>
    /// The entry assembly's version as major.minor.build. A negative build number
    /// (none set) counts as 0, and a missing entry assembly gives 0.0.0.
    /// </summary>
    public static Version CurrentVersion
    {
        get
        {
            Version? v = Assembly.GetEntryAssembly()?.GetName().Version;
            return v is null ? new Version(0, 0, 0) : new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>
    /// Returns the newer version if there is one, or null when this is current — or
    /// when the network is unavailable, which must never be an error dialog at startup.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Add("User-Agent", $"DranoVia/{CurrentVersion}");

            using JsonDocument doc = JsonDocument.Parse(await http.GetStringAsync(ManifestUrl));
            JsonElement root = doc.RootElement;

            if (!Version.TryParse(root.GetProperty("version").GetString(), out Version? remote))
            {
                return null;
            }

            // A release that does not name an installer has nothing to download, so it is
            // not offered — "update available" with no way to get it would be a dead end.
            // Only https URLs are accepted.
            string? url = root.TryGetProperty("url", out JsonElement urlEl) ? urlEl.GetString() : null;
            if (url is null || !url.StartsWith("https://"))
            {
                return null;
            }

            return remote > CurrentVersion
                ? new UpdateInfo(remote, url, root.TryGetProperty("notes", out JsonElement n) ? n.GetString() ?? "" : "")
                : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the installer into the temp folder.
    /// Returns the path it was saved to.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(UpdateInfo update)
    {
        using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
        string path = Path.Combine(Path.GetTempPath(), $"DranoVia-Setup-{update.Version}.exe");

        using var target = File.Create(path);
        using var source = await http.GetStreamAsync(update.Url);
        await source.CopyToAsync(target);
        return path;
    }
}
