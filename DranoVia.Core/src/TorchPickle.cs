using System.IO.Compression;

namespace DranoVia.Core;

/// <summary>
/// What a pickle declares, without running it.
///
/// A torch save is a pickle: a small stack machine, and <b>executable</b> — the
/// reason we never call torch.load on an untrusted file. But it is an
/// <i>inert</i> artifact that still tells you what it is: its strings
/// are the module keys the checkpoint will try to fill, and its GLOBAL opcodes
/// name the module paths it will instantiate. Reading those is how you find out
/// a .ckpt is training state without ever executing a line of it.
/// </summary>
public sealed class TorchPickle
{
    /// <summary>
    /// A single one of these strings anywhere in the pickle is enough for IsTrainingState.
    /// </summary>
    static readonly HashSet<string> TrainingStateMarkers = new(StringComparer.Ordinal)
        { "optimizer", "optimizer_state_dict", "param_groups", "exp_avg",
          "exp_avg_sq", "lr_scheduler", "global_step", "buckets" };

    // A file can hold several pickles, one after another. Cap both the
    // pickle and the number of them walked, so a hostile or corrupt file cannot
    // stall or exhaust the scanner.
    const long MaxPickleBytes = 64L * 1024 * 1024;
    /// <summary>
    /// With MaxPickleBytes, this caps the work at about 6 × 64 MB of pickle data per file.
    /// </summary>
    const int MaxPickles = 6;

    /// <summary>Checkpoint wrapper names to look through: a save is often
    /// {state_dict: ...}, {model: ...} or {params_ema: ...} around the weights.</summary>
    static readonly HashSet<string> Wrappers = new(StringComparer.Ordinal)
        { "model_state_dict", "state_dict", "params_ema", "params-ema", "params", "model", "net", "generator" };

    /// <summary>Declared strings that are manifest plumbing, not parameter keys.</summary>
    static readonly HashSet<string> NonKeys = new(StringComparer.Ordinal)
        { "cpu", "cuda", "little", "big", "epoch", "iter", "best_fitness",
          "train_args", "date", "version", "license", "_metadata", "storage" };

    /// <summary>
    /// Stripped in this order, so "module.netG.x" becomes "x" but "netG.module.x" only becomes
    /// "module.x".
    /// </summary>
    static readonly string[] StripPrefixes = ["module.", "netG."];

    /// <summary>
    /// Strings are deduplicated with ordinal comparison; text over 511 bytes is never collected.
    /// </summary>
    public required IReadOnlyCollection<string> Strings { get; init; }
    /// <summary>
    /// Each entry is "module name" joined by a single space.
    /// </summary>
    public required IReadOnlyCollection<string> Globals { get; init; }

    /// <summary>True if the file is either a pickle or a zip — the two shapes a
    /// torch save comes in (legacy and the zip format respectively).</summary>
    public static bool LooksLikeTorch(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> head = stackalloc byte[2];
            // The check is loose: any file starting with "PK" or 0x80 passes, so callers still
            // need Parse to confirm.
            return fs.Read(head) == 2 && ((head[0] is 0x50 && head[1] is 0x4B) || head[0] is 0x80);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public static TorchPickle Parse(string path)
    {
        using var fs = File.OpenRead(path);
        Span<byte> head = stackalloc byte[2];
        if (fs.Read(head) != 2)
            throw new InvalidDataException("File is too short to be a torch save.");
        // Any other leading byte is treated as a bare legacy pickle; Walk stops at once unless the
        // data starts with 0x80.
        bool zip = head[0] == 0x50 && head[1] == 0x4B;   // "PK": the newer zip layout
        // Rewound so the zip reader or the raw read starts from the first byte.
        fs.Position = 0;

        var data = zip ? ReadPickleFromZip(fs) : ReadAll(fs, MaxPickleBytes);
        return Walk(data);
    }

    static byte[] ReadPickleFromZip(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

        // Takes the first data.pkl in the archive, wherever it sits in the folder layout.
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith("/data.pkl", StringComparison.Ordinal)
                                                 || e.FullName == "data.pkl")
            ?? throw new InvalidDataException("Zip contains no data.pkl — not a torch save.");
        // Uses the declared uncompressed size from the zip directory, so an oversized pickle is
        // refused before any inflating.
        if (entry.Length > MaxPickleBytes)
            throw new InvalidDataException("Implausible pickle size.");

        using var pkl = entry.Open();
        return ReadAll(pkl, entry.Length);
    }

    /// <summary>
    /// Reading stops after the chunk that reaches the limit, so the result can go past the limit by
    /// up to one 81920-byte buffer.
    /// </summary>
    static byte[] ReadAll(Stream stream, long limit)
    {
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int read;
        while (ms.Length < limit && (read = stream.Read(buf, 0, buf.Length)) > 0)
            ms.Write(buf, 0, read);
        return ms.ToArray();
    }

    static TorchPickle Walk(byte[] d)
    {
        var strings = new HashSet<string>(StringComparer.Ordinal);
        var globals = new HashSet<string>(StringComparer.Ordinal);

        int pos = 0, piece = 0;
        // Pickles are walked one after another; each new one must start with 0x80 or the walk
        // stops.
        while (pos < d.Length && piece < MaxPickles)
        {
            // A pickle begins with the PROTO opcode. Anything else past the
            // first is noise we have no business walking.
            if (d[pos] != 0x80) break;
            piece++;
            pos = WalkOne(d, pos, strings, globals);
            // A failure keeps whatever the earlier pickles and the broken one had collected so
            // far.
            if (pos < 0) break;   // malformed within this pickle; keep what we have
        }
        return new TorchPickle { Strings = strings, Globals = globals };
    }

    /// <summary>Walks one pickle, collecting every string it pushes (a state_dict's
    /// keys are strings pushed as constants) and every module path a GLOBAL names.
    /// An unknown opcode aborts the pickle rather than misreading it.</summary>
    static int WalkOne(byte[] d, int pos, HashSet<string> strings, HashSet<string> globals)
    {
        string Str(int start, int length) => System.Text.Encoding.UTF8.GetString(d, start, length);

        // A declared length comes off disk: nothing may claim more bytes than
        // are still there to read.
        int Text(int at, int lengthBytes, bool asText)
        {
            // Makes sure the length field itself is inside the buffer before it is read.
            if (at + lengthBytes > d.Length) return -1;
            long len = lengthBytes switch
            {
                1 => d[at], 2 => BitConverter.ToUInt16(d, at),
                4 => BitConverter.ToUInt32(d, at), _ => unchecked((long)BitConverter.ToUInt64(d, at)),
            };
            var start = at + lengthBytes;
            // start + len is computed as long, so a huge declared length cannot wrap around and
            // get past this check.
            if (len < 0 || start + len > d.Length) return -1;
            // Strings of 512 bytes or more are skipped but still stepped over, so the walk stays
            // in step.
            if (asText && len > 0 && len < 512) strings.Add(Str(start, (int)len));
            return start + (int)len;
        }

        int Line(int at, out string value)
        {
            var nl = Array.IndexOf(d, (byte)'\n', at);
            // With no newline left, -1 ends this pickle and nothing is added for the unterminated
            // line.
            value = nl < 0 ? "" : Str(at, nl - at);
            return nl < 0 ? -1 : nl + 1;
        }

        while (pos >= 0 && pos < d.Length)
        {
            // Fixed-width operands are skipped without a bounds check; an overrun only ends the
            // loop, since pos >= d.Length stops it.
            char op = (char)d[pos++];
            switch (op)
            {
                case '.': return pos;                                        // STOP: this pickle ends
                case '\x80': pos += 1; break;                                // PROTO
                case 'K' or 'h' or 'q' or '\x82': pos += 1; break;           // BININT1 / BINGET / BINPUT / EXT1
                case 'M' or '\x83': pos += 2; break;                         // BININT2 / EXT2
                case 'J' or 'j' or 'r' or '\x84': pos += 4; break;           // BININT / LONG_BINGET / LONG_BINPUT / EXT4
                case 'G': pos += 8; break;                                   // BINFLOAT
                case '\x95': pos += 8; break;                                // FRAME

                // Length-prefixed STRINGS — the keys of the state_dict.
                case '\x8c': pos = Text(pos, 1, asText: true); break;        // SHORT_BINUNICODE
                case 'X': pos = Text(pos, 4, asText: true); break;           // BINUNICODE
                case '\x8d': pos = Text(pos, 8, asText: true); break;        // BINUNICODE8
                case 'U': pos = Text(pos, 1, asText: true); break;           // SHORT_BINSTRING
                case 'T': pos = Text(pos, 4, asText: true); break;           // BINSTRING

                // Length-prefixed DATA — skipped, never parsed.
                case 'C': pos = Text(pos, 1, asText: false); break;          // SHORT_BINBYTES
                case 'B': pos = Text(pos, 4, asText: false); break;          // BINBYTES
                case '\x8e' or '\x96': pos = Text(pos, 8, asText: false); break; // BINBYTES8 / BYTEARRAY8
                case '\x8a': pos = Text(pos, 1, asText: false); break;       // LONG1
                case '\x8b': pos = Text(pos, 4, asText: false); break;       // LONG4

                // The two GLOBAL forms: module + name, as module paths — exactly
                // what the scanner looks for.
                case 'c' or 'i':
                {
                    pos = Line(pos, out var module);
                    if (pos >= 0)
                    {
                        pos = Line(pos, out var name);
                        // If the name line fails, an entry is still added with an empty name.
                        globals.Add(module + " " + name);
                    }
                    break;
                }

                // Newline-terminated STRING / UNICODE are kept; the rest are walked past.
                case 'S' or 'V': { pos = Line(pos, out var v); if (v.Length > 0 && v.Length < 512) strings.Add(v); break; }
                case 'F' or 'I' or 'L' or 'P' or 'g' or 'p':             // FLOAT/INT/LONG/PERSID/GET/PUT
                    pos = Line(pos, out _); break;

                // Fixed-arity STACK ops: no lengths anywhere, so just consumed.
                // These are what a state_dict with tensors actually uses —
                // TUPLE for torch.Size, BINUNICODE for the key, BINPERSID for the
                // weights.
                case '(' or ')' or '0' or '1' or '2' or 'N' or 'Q' or 'R' or ']' or 'a' or 'b' or 'd' or 'e'
                  or 'l' or 'o' or 's' or 't' or 'u' or '}'             // MARK/EMPTY_/POP/DUP/…/SETITEM
                  or '\x81' or '\x85' or '\x86' or '\x87' or '\x88' or '\x89'   // NEWOBJ / TUPLE1-3 / NEWTRUE / NEWFALSE
                  or '\x8f' or '\x90' or '\x91' or '\x92'               // EMPTY_SET / ADDITEMS / FROZENSET / NEWOBJ_EX
                  or '\x93' or '\x94' or '\x97' or '\x98':              // STACK_GLOBAL / MEMOIZE / NEXT_BUFFER / READONLY_BUFFER
                    break;

                // Each opcode's operand size must be known; guessing would push everything after
                // it out of step.
                default: return -1;   // unknown opcode: abort rather than misparse
            }
        }
        // Reaching the end of the data without STOP returns a position at or past the end, and the
        // outer loop then stops.
        return pos;
    }

    /// <summary>Training-state markers → it is a .ckpt of training state.</summary>
    public bool IsTrainingState => Strings.Any(TrainingStateMarkers.Contains);

    /// <summary>
    /// The parameter keys the checkpoint will try to fill, with wrapper names,
    /// manifest plumbing and storage ids left out.
    /// </summary>
    public IReadOnlyCollection<string> TensorKeys()
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in Strings)
        {
            // Long strings are dropped outright; 300 is below the 512 collection limit, so strings
            // between the two never count as keys.
            if (s.Length == 0 || s.Length > 300) continue;
            if (Wrappers.Contains(s) || NonKeys.Contains(s)) continue;
            // Drops torch type and storage names such as "torch.FloatStorage", which are strings
            // and not parameter keys.
            if (s.StartsWith("torch", StringComparison.Ordinal)) continue;
            if (s.Contains(' ')) continue;                   // sentences, not keys
            // Storage ids are all digits; an empty string never gets this far, because the length
            // check comes first.
            if (s.All(char.IsAsciiDigit)) continue;          // storage ids

            // Peel wrapper prefixes off, so keys match however the checkpoint was saved.
            var bare = s;
            foreach (var p in StripPrefixes)
                if (bare.StartsWith(p, StringComparison.Ordinal)) bare = bare[p.Length..];
            keys.Add(bare);
        }
        return keys;
    }
}
