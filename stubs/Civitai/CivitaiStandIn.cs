// A small stand-in for the Civitai API, so enrichment can run with no network: it listens on
// 127.0.0.1 only and answers from a folder. The folder holds model-version records as the API
// serves them (*.json: id, modelId, name, model.name, baseModel, trainedWords, images[].url and
// .type, files[].hashes.SHA256) and the preview images they point at.
//   GET /api/v1/model-versions/by-hash/{hash}  the record one of whose files has that SHA-256, else 404
//   GET /anything/else                         that file from the folder, else 404
// Run: dotnet run --project stubs/Civitai -- <folder> <port>
using System.Net;
using System.Text;
using System.Text.Json;

namespace DranoVia.Stubs.Civitai;

public sealed class CivitaiStandIn : IDisposable
{
    private const string ByHash = "/api/v1/model-versions/by-hash/";

    private readonly string _folder;
    private readonly HttpListener _listener = new();

    /// <summary>Starts answering on http://127.0.0.1:<paramref name="port"/>/ from <paramref name="folder"/>.</summary>
    public CivitaiStandIn(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("Usage: Civitai <folder> <port>");
            return 2;
        }
        using var standIn = new CivitaiStandIn(args[0], port);
        Console.WriteLine($"Civitai stand-in on http://127.0.0.1:{port}/ serving {standIn._folder} — Ctrl+C to stop.");
        await Task.Delay(Timeout.Infinite);
        return 0;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;   // stopped
            }
            using var response = context.Response;
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            var (status, type, body) = path.StartsWith(ByHash, StringComparison.OrdinalIgnoreCase)
                ? FindByHash(path[ByHash.Length..])
                : ServeFile(path.TrimStart('/'));
            response.StatusCode = status;
            response.ContentType = type;
            await response.OutputStream.WriteAsync(body);
        }
    }

    private (int, string, byte[]) FindByHash(string hash)
    {
        foreach (var file in Directory.EnumerateFiles(_folder, "*.json"))
        {
            var text = File.ReadAllText(file);
            using var record = JsonDocument.Parse(text);
            if (!record.RootElement.TryGetProperty("files", out var files)) continue;
            foreach (var entry in files.EnumerateArray())
            {
                if (entry.TryGetProperty("hashes", out var hashes) && hashes.TryGetProperty("SHA256", out var sha)
                    && string.Equals(sha.GetString(), hash, StringComparison.OrdinalIgnoreCase))
                    return (200, "application/json", Encoding.UTF8.GetBytes(text));
            }
        }
        return (404, "application/json", """{"error":"Model not found"}"""u8.ToArray());
    }

    private (int, string, byte[]) ServeFile(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(_folder, relative));
        // Only files inside the folder are served.
        if (!full.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
            return (404, "text/plain", "Not found"u8.ToArray());
        return (200, "application/octet-stream", File.ReadAllBytes(full));
    }

    public void Dispose() => _listener.Close();
}
