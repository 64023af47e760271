using System.Buffers.Binary;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DranoVia.Core;

/// <summary>A tensor's storage type and dimensions.</summary>
public sealed record TensorInfo(string Dtype, long[] Shape);

/// <summary>
/// Reads a safetensors header — 8-byte LE length, then JSON — into its metadata and per-tensor
/// dtype/shape. Only the header is read; model files are opened read-only and never streamed in full.
/// </summary>
public sealed class SafetensorsHeader
{
    public required IReadOnlyDictionary<string, string> Metadata { get; init; }
    public required IReadOnlyDictionary<string, TensorInfo> Tensors { get; init; }

    /// <summary>Headers beyond this are treated as corrupt rather than allocated blindly.</summary>
    public const long MaxHeaderBytes = 100 * 1024 * 1024;

    public static SafetensorsHeader Parse(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Parse(stream);
    }

    public static SafetensorsHeader Parse(Stream stream)
    {
        Span<byte> lenBuf = stackalloc byte[8];
        stream.ReadExactly(lenBuf);
        // The length is read as unsigned. The range check below runs before the cast to long, so a
        // huge value can't wrap negative.
        var len = BinaryPrimitives.ReadUInt64LittleEndian(lenBuf);
        if (len == 0 || len > MaxHeaderBytes)
            throw new InvalidDataException($"Implausible safetensors header length: {len}");
        // Only seekable streams can be checked against the real size. For others, a short header
        // makes ReadExactly throw at end of stream.
        if (stream.CanSeek && (long)len > stream.Length - 8)
            throw new InvalidDataException("Safetensors header length exceeds file size");

        var buf = new byte[len];
        stream.ReadExactly(buf);

        using var doc = JsonDocument.Parse(buf);

        var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        var tensors = new Dictionary<string, TensorInfo>(StringComparer.Ordinal);

        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            if (prop.Name == "__metadata__")
            {
                // Under "__metadata__", string values are stored unquoted. Numbers and objects
                // keep their JSON text, such as "3" or "{...}".
                foreach (var kv in prop.Value.EnumerateObject())
                    // Non-string metadata values are kept as raw JSON.
                    metadata[kv.Name] = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString()! : kv.Value.GetRawText();
                continue;
            }

            // A tensor entry missing dtype or shape gets "" or an empty shape rather than failing.
            // Other fields such as data_offsets are ignored.
            var dtype = "";
            var shape = Array.Empty<long>();
            foreach (var inner in prop.Value.EnumerateObject())
            {
                if (inner.Name == "dtype") dtype = inner.Value.GetString() ?? "";
                else if (inner.Name == "shape") shape = inner.Value.EnumerateArray().Select(e => e.GetInt64()).ToArray();
            }
            // If a tensor name repeats in the JSON, the later entry replaces the earlier one.
            tensors[prop.Name] = new TensorInfo(dtype, shape);
        }

        return new SafetensorsHeader { Metadata = metadata, Tensors = tensors };
    }

    /// <summary>
    /// The lazy prefix leaves the digits to the index group. "model-00002-of-00007.safetensors"
    /// gives prefix "model-", index 2 and count 7.
    /// </summary>
    private static readonly Regex ShardPattern = new(
        @"^(?<prefix>.*?)(?<index>\d+)-of-(?<count>\d+)\.safetensors$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Parse a diffusers-style shard filename like `model-00002-of-00007.safetensors`.</summary>
    public static ShardInfo? DetectShard(string fileName)
    {
        var m = ShardPattern.Match(fileName);
        if (!m.Success) return null;
        // Trailing separators are stripped from the logical name. Digit runs too large for int
        // make int.Parse throw.
        return new ShardInfo(m.Groups["prefix"].Value.TrimEnd('-', '_', '.'), int.Parse(m.Groups["index"].Value), int.Parse(m.Groups["count"].Value));
    }
}

/// <summary>A parsed shard filename — logical name, this file's index, and the shard count.</summary>
public sealed record ShardInfo(string LogicalName, int Index, int Count);
