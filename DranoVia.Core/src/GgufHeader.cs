using System.Globalization;
using System.Text;

namespace DranoVia.Core;

/// <summary>
/// Reads a GGUF header — magic, version, counts, typed key/values, then the tensor table — into
/// text metadata and per-tensor dtype/shape. Only the header is read, never tensor data.
/// </summary>
public sealed class GgufHeader
{
    public required IReadOnlyDictionary<string, string> Metadata { get; init; }
    public required IReadOnlyDictionary<string, TensorInfo> Tensors { get; init; }
    public required uint Version { get; init; }
    public required long TensorCount { get; init; }

    /// <summary>general.architecture, or null when the file doesn't name one.</summary>
    public string? Architecture => Metadata.TryGetValue("general.architecture", out var arch) ? arch : null;

    // Counts and lengths beyond these are treated as corruption rather than allocated blindly.
    private const long MaxCount = 1_000_000;
    private const long MaxStringBytes = 64 * 1024 * 1024;
    private const long MaxArrayLength = 1L << 31;
    private const int MaxDims = 8;

    /// <summary>ggml tensor types by number; retired numbers stay empty.</summary>
    private static readonly string?[] GgmlTypes =
    [
        "F32", "F16", "Q4_0", "Q4_1", null, null, "Q5_0", "Q5_1", "Q8_0", "Q8_1",
        "Q2_K", "Q3_K", "Q4_K", "Q5_K", "Q6_K", "Q8_K", "IQ2_XXS", "IQ2_XS", "IQ3_XXS", "IQ1_S",
        "IQ4_NL", "IQ3_S", "IQ2_S", "IQ4_XS", "I8", "I16", "I32", "I64", "F64", "IQ1_M",
        "BF16", null, null, null, "TQ1_0", "TQ2_0", null, null, null, "MXFP4",
    ];

    /// <summary>GGUF value types by number, for the short text an array becomes.</summary>
    private static readonly string[] ValueTypes =
        ["uint8", "int8", "uint16", "int16", "uint32", "int32", "float32", "bool", "string", "array", "uint64", "int64", "float64"];

    public static GgufHeader Parse(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream, Encoding.UTF8);

        if (stream.Length < 4 || reader.ReadUInt32() != 0x46554747)   // "GGUF", little-endian
            throw new InvalidDataException("Not a GGUF file (bad magic).");
        var version = reader.ReadUInt32();
        // Version 1 used 32-bit counts and lengths; 2 and 3 share the 64-bit layout read here.
        if (version is not (2 or 3))
            throw new InvalidDataException($"Unsupported GGUF version {version}.");
        var tensorCount = CheckedCount(reader.ReadInt64(), MaxCount, "tensor count");
        var kvCount = CheckedCount(reader.ReadInt64(), MaxCount, "metadata count");

        var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        for (long i = 0; i < kvCount; i++)
        {
            var key = ReadString(reader);
            metadata[key] = ReadValue(reader, reader.ReadUInt32());
        }

        var tensors = new Dictionary<string, TensorInfo>(StringComparer.Ordinal);
        for (long i = 0; i < tensorCount; i++)
        {
            var name = ReadString(reader);
            var dims = reader.ReadUInt32();
            if (dims > MaxDims)
                throw new InvalidDataException($"Implausible GGUF tensor rank: {dims}");
            var shape = new long[dims];
            // ggml stores the innermost dimension first; PyTorch order is the reverse.
            for (var d = (int)dims - 1; d >= 0; d--)
                shape[d] = reader.ReadInt64();
            var type = reader.ReadUInt32();
            reader.ReadUInt64();   // offset into the data section, which is never read
            var dtype = type < GgmlTypes.Length && GgmlTypes[type] is { } known ? known : $"TYPE{type}";
            tensors[name] = new TensorInfo(dtype, shape);
        }

        return new GgufHeader { Metadata = metadata, Tensors = tensors, Version = version, TensorCount = tensorCount };
    }

    private static long CheckedCount(long count, long max, string what) =>
        count is < 0 || count > max ? throw new InvalidDataException($"Implausible GGUF {what}: {count}") : count;

    private static string ReadString(BinaryReader reader)
    {
        var length = CheckedCount(reader.ReadInt64(), MaxStringBytes, "string length");
        var bytes = new byte[length];
        reader.BaseStream.ReadExactly(bytes);
        return Encoding.UTF8.GetString(bytes);
    }

    private static string ReadValue(BinaryReader reader, uint type) => type switch
    {
        0 => reader.ReadByte().ToString(CultureInfo.InvariantCulture),
        1 => reader.ReadSByte().ToString(CultureInfo.InvariantCulture),
        2 => reader.ReadUInt16().ToString(CultureInfo.InvariantCulture),
        3 => reader.ReadInt16().ToString(CultureInfo.InvariantCulture),
        4 => reader.ReadUInt32().ToString(CultureInfo.InvariantCulture),
        5 => reader.ReadInt32().ToString(CultureInfo.InvariantCulture),
        6 => reader.ReadSingle().ToString(CultureInfo.InvariantCulture),
        7 => reader.ReadByte() != 0 ? "true" : "false",
        8 => ReadString(reader),
        9 => SkipArray(reader),
        10 => reader.ReadUInt64().ToString(CultureInfo.InvariantCulture),
        11 => reader.ReadInt64().ToString(CultureInfo.InvariantCulture),
        12 => reader.ReadDouble().ToString(CultureInfo.InvariantCulture),
        _ => throw new InvalidDataException($"Unknown GGUF value type {type}."),
    };

    /// <summary>
    /// Reads past an array without keeping its items, so a tokenizer's vocabulary never becomes
    /// one string; its value is a short description such as "[string × 151936]".
    /// </summary>
    private static string SkipArray(BinaryReader reader)
    {
        var itemType = reader.ReadUInt32();
        var length = CheckedCount(reader.ReadInt64(), MaxArrayLength, "array length");
        long? itemSize = itemType switch
        {
            0 or 1 or 7 => 1,
            2 or 3 => 2,
            4 or 5 or 6 => 4,
            10 or 11 or 12 => 8,
            _ => null,
        };
        if (itemSize is { } size)
            Skip(reader.BaseStream, length * size);
        else
            for (long i = 0; i < length; i++)
            {
                if (itemType == 8)
                    Skip(reader.BaseStream, CheckedCount(reader.ReadInt64(), MaxStringBytes, "string length"));
                else
                    ReadValue(reader, itemType);
            }
        var typeName = itemType < ValueTypes.Length ? ValueTypes[itemType] : "unknown";
        return $"[{typeName} × {length}]";
    }

    private static void Skip(Stream stream, long bytes)
    {
        if (stream.Position + bytes > stream.Length)
            throw new EndOfStreamException("GGUF header ends early.");
        stream.Seek(bytes, SeekOrigin.Current);
    }
}
