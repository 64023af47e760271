using System.Net;
using System.Text.Json;

namespace DranoVia.Core;

public sealed record CivitaiInfo
{
    public required string Sha256 { get; init; }
    public bool NotFound { get; init; }           // we asked, Civitai doesn't know this hash
    public long? ModelId { get; init; }
    public long? VersionId { get; init; }
    public string? Name { get; init; }            // the model's name
    public string? VersionName { get; init; }
    public string? BaseModel { get; init; }
    public string[]? TrainedWords { get; init; }
    public string? PreviewUrl { get; init; }
    public DateTime FetchedAtUtc { get; init; }
}

/// <summary>GET /api/v1/model-versions/by-hash/{SHA256}. No key needed for model data.</summary>
public sealed class CivitaiClient : IDisposable
{
    private readonly string _baseUrl;

    /// <summary>A client for the Civitai API at <paramref name="baseUrl"/>, the site's root (DranoViaConfig.CivitaiUrl).</summary>
    public CivitaiClient(string baseUrl) => _baseUrl = baseUrl.TrimEnd('/');

    /// <returns>the info, and the raw JSON (null when not found) for the caller to cache</returns>
    public async Task<(CivitaiInfo Info, string? RawJson)> GetByHashAsync(string sha256)
    {
        using var resp = await _http.GetAsync(
            $"{_baseUrl}/api/v1/model-versions/by-hash/{sha256}");
        // A 404 is a definite answer, so it becomes a cacheable NotFound record with no raw JSON
        // rather than an exception.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return (new CivitaiInfo { Sha256 = sha256, NotFound = true, FetchedAtUtc = DateTime.UtcNow }, null);

        // Geo-blocking: Civitai serves HTTP 451 to connections it doesn't want from this region.
        // EnsureSuccessStatusCode would throw a generic exception, so this path gets a named
        // exception that `tv enrich` can match on and act on.
        if (resp.StatusCode == (HttpStatusCode)451)
            throw new CivitaiRegionBlockedException();

        // Any other non-success status, such as a timeout-free 500 or 429, throws
        // HttpRequestException to the caller.
        resp.EnsureSuccessStatusCode();
        var raw = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;

        string? previewUrl = null;
        if (root.TryGetProperty("images", out var images))
            foreach (var img in images.EnumerateArray())
            {
                // An image with no "type" counts as an image; other types, such as video, are
                // skipped so the preview is a still picture.
                if ((img.TryGetProperty("type", out var type) ? type.GetString() : "image") != "image") continue;
                // The first qualifying image with a url wins; if none qualifies, PreviewUrl stays
                // null.
                if (img.TryGetProperty("url", out var u)) { previewUrl = u.GetString(); break; }
            }

        return (new CivitaiInfo
        {
            Sha256 = sha256,
            ModelId  = root.TryGetProperty("modelId", out var mid) ? mid.GetInt64() : null,
            VersionId = root.TryGetProperty("id", out var id) ? id.GetInt64() : null,
            Name = root.TryGetProperty("model", out var mod) && mod.TryGetProperty("name", out var n) ? n.GetString() : null,
            VersionName = root.TryGetProperty("name", out var vn) ? vn.GetString() : null,
            BaseModel = root.TryGetProperty("baseModel", out var bm) ? bm.GetString() : null,
            TrainedWords = root.TryGetProperty("trainedWords", out var tw)
                ? tw.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToArray() : null,
            PreviewUrl = previewUrl,
            FetchedAtUtc = DateTime.UtcNow,
        }, raw);
    }

    /// <summary>whole file, buffered. Previews are hundreds of KB, so a stream isn't worth the ceremony.</summary>
    public async Task<byte[]> DownloadAsync(string url) => await _http.GetByteArrayAsync(url);

    /// <summary>
    /// The client owns its HttpClient, so disposing the client closes its connections.
    /// </summary>
    public void Dispose() => _http.Dispose();

    // No Authorization header: model-data endpoints are public, and a configured key would be a
    // needless dependency for the enrichment pass to work at all.
    private readonly HttpClient _http = new() {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders = { { "User-Agent", "DranoVia/0.1" } },
    };
}

/// <summary>HTTP 451 from Civitai — their geo-blocking refusing API requests from this region.</summary>
public sealed class CivitaiRegionBlockedException : Exception
{
    public CivitaiRegionBlockedException()
        : base("Civitai is geo-blocking API requests from this connection (HTTP 451). Enable a VPN and run 'tv enrich' again.") { }
}
