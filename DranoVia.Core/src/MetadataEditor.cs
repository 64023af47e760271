namespace DranoVia.Core;

using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Rewrites a safetensors file's __metadata__ block in place, streaming the weights into a
/// sibling temp file and swapping it over the original. Two hard rules: a rewrite that drops any
/// tensor is treated as corruption and aborted, and any stale hash pins
/// (modelspec.hash_sha256 / sshs_model_hash / sshs_legacy_hash) are stripped on every rewrite.</summary>
public static class MetadataEditor
{
    /// <summary>Standard modelspec keys the editor surfaces.</summary>
    public const string KeyTitle = "modelspec.title";
    public const string KeyAuthor = "modelspec.author";
    public const string KeyDescription = "modelspec.description";
    public const string KeyTags = "modelspec.tags";
    public const string KeyTrigger = "modelspec.trigger_phrase";
    public const string KeyThumbnail = "modelspec.thumbnail";

    /// <summary>Keys stripped on every rewrite – stale hashes.</summary>
    private static readonly string[] StaleHashKeys =
        ["modelspec.hash_sha256", "sshs_model_hash", "sshs_legacy_hash"];

    /// <summary>Applies <paramref name="changes"/> (null value = delete key) to the safetensors file
    /// at <paramref name="path"/>. Throws IOException/UnauthorizedAccessException if the file is
    /// locked – callers check locks first and surface a friendly message.</summary>
    public static void Apply(string path, IReadOnlyDictionary<string, string> changes)
    {
        using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

        Span<byte> lenBytes = stackalloc byte[8];
        src.ReadExactly(lenBytes);
        ulong hlen = BinaryPrimitives.ReadUInt64LittleEndian(lenBytes);
        // Rejects a zero length, a header over 100 MiB and one longer than the bytes after the
        // 8-byte prefix, before allocating the buffer from an untrusted length.
        if (hlen == 0 || hlen > SafetensorsHeader.MaxHeaderBytes || (long)hlen > src.Length - 8)
            throw new InvalidDataException("Not a valid safetensors file.");

        var headerBytes = new byte[hlen];
        src.ReadExactly(headerBytes);
        var root = JsonNode.Parse(headerBytes) as JsonObject
            ?? throw new InvalidDataException("Safetensors header is not a JSON object.");

        // Patch: create the block if missing, then apply the changes (null value = delete key).
        var meta = root["__metadata__"] as JsonObject;
        if (meta is null)
        {
            meta = new JsonObject();
            root["__metadata__"] = meta;
        }

        foreach (var (key, value) in changes)
        {
            if (value is null)
                meta.Remove(key);
            else
                meta[key] = value;
        }
        // Runs after the caller's changes, so even an explicit value for a hash key is removed.
        foreach (var key in StaleHashKeys)
            meta.Remove(key);

        var newHeader = Encoding.UTF8.GetBytes(root.ToJsonString(
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

        // Rewrite into a sibling temp file: new header length, new header, then stream the
        // unchanged weights straight across from the source stream.
        string tmp = path + ".tvtmp";
        try
        {
            using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Span<byte> newLen = stackalloc byte[8];
                BinaryPrimitives.WriteUInt64LittleEndian(newLen, (ulong)newHeader.Length);
                dst.Write(newLen);
                dst.Write(newHeader);
                // The source stream sits just past the old header here, so this copies only the
                // tensor data; the data offsets in the header are relative to that data, so a
                // changed header length needs no offset fixes.
                src.CopyTo(dst);
            }

            // Sanity: the rewritten header must parse with exactly the original tensor count.
            var original = SafetensorsHeader.Parse(path);
            var rewritten = SafetensorsHeader.Parse(tmp);
            // Both files are reparsed from disk; a mismatch throws inside the try, so the temp
            // file is deleted and the original is never replaced.
            if (rewritten.Tensors.Count != original.Tensors.Count)
                throw new InvalidDataException("Rewrite sanity check failed — original left untouched.");
        }
        catch
        {
            // Cleanup failure is swallowed so the original exception, not the delete error,
            // reaches the caller.
            try { File.Delete(tmp); } catch (IOException) { }
            throw;
        }

        // Close the reader before the swap – File.Replace fails on a file that's still open.
        src.Close();
        // Swaps the temp file over the original with no backup copy; the source stream was closed
        // first so the target is not held open.
        File.Replace(tmp, path, null);
    }

    /// <summary>The editable subset of a header's __metadata__, as document keys for the UI form.</summary>
    public static Dictionary<string, string?> ReadEditable(SafetensorsHeader header)
    {
        // Every editable key is always present in the result, with null where the file has no
        // value, so the form can bind all fields.
        var d = new Dictionary<string, string?>();
        foreach (var key in new[] { KeyTitle, KeyAuthor, KeyDescription, KeyTags, KeyTrigger, KeyThumbnail })
            d[key] = header.Metadata.TryGetValue(key, out var v) ? v : null;
        return d;
    }
}
