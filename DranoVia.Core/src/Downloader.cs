namespace DranoVia.Core;

/// <summary>
/// Downloads single model files into the inbox folder.
/// </summary>
public static class Downloader
{
    /// <summary>Pulls one file from a URL into the inbox, with a .part name until it's complete —
    /// so a half-finished download is never mistaken for a bad model.
    /// <para>Throws <see cref="HttpRequestException"/> for a bad or unreachable URL: the caller
    /// shows the message.</para></summary>
    public static async Task<string> FetchAsync(DranoViaConfig config, string url,
        Action<string>? onProgress = null, CancellationToken cancel = default)
    {
        Directory.CreateDirectory(config.InboxDir);

        // The 30-minute timeout covers the whole request, including the body stream, so a slower
        // large download is cancelled.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.Add("User-Agent", $"DranoVia/{UpdateChecker.CurrentVersion}");

        // Hugging Face and Civitai files are behind a token; a plain URL gets none, so a public
        // download never carries your token anywhere it wasn't asked to go.
        string host = new Uri(url).Host;
        // Host matching accepts the domain itself or any subdomain, so a lookalike such as
        // evilhuggingface.co gets no token.
        if (IsHost(host, "huggingface.co")
            && config.HuggingFaceToken is { Length: > 0 } hf)
            http.DefaultRequestHeaders.Authorization = new("Bearer", hf);
        else if (IsHost(host, "civitai.com")
            && config.CivitaiApiKey is { Length: > 0 } civ)
            http.DefaultRequestHeaders.Authorization = new("Bearer", civ);

        // Headers first, body second: the file name and the total size both live in the headers,
        // so the body is never read until they are known and a .part file can be opened once.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (!response.IsSuccessStatusCode)
        {
            string message = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.Forbidden)
                message += " — this file needs a Hugging Face or Civitai token (Settings).";
            throw new HttpRequestException(message);
        }

        // The server's name wins; the last URL segment is used only when no Content-Disposition
        // name is given.
        string? fileName = response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        fileName ??= Path.GetFileName(new Uri(url).AbsolutePath);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "download.safetensors";
        // Invalid file-name characters are removed, not replaced, which also strips path
        // separators so the file stays inside the inbox.
        fileName = string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));

        string partPath = Path.Combine(config.InboxDir, fileName + ".part");
        string finalPath = Path.Combine(config.InboxDir, fileName);

        long? total = response.Content.Headers.ContentLength;

        using (var file = File.Create(partPath))
        using (var source = await response.Content.ReadAsStreamAsync(cancel))
        {
            var buffer = new byte[1 << 20];
            long done = 0;
            int lastReported = -1;
            int read;
            while ((read = await source.ReadAsync(buffer, cancel)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                done += read;
                // Without a known length there is no percentage, so no progress is reported at
                // all.
                if (total > 0)
                {
                    int percent = (int)(done * 100 / total);
                    // Reports once per 5 percent step; starting at -1, the first report comes at 0
                    // to 4 percent, for example 3 percent.
                    if (percent / 5 != lastReported / 5)
                    {
                        lastReported = percent;
                        onProgress?.Invoke($"{fileName}: {percent}%");
                    }
                }
            }
        }

        // Overwrites an existing file of the same name, so a repeat download replaces the earlier
        // copy.
        File.Move(partPath, finalPath, overwrite: true);
        return finalPath;
    }

    private static bool IsHost(string host, string domain) =>
        host.Equals(domain, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
}
