using System.Security.Cryptography;

namespace DranoVia.Core;

/// <summary>File fingerprints as hex SHA-256: a quick sample for dedupe, and the whole file for Civitai.</summary>
public static class Hashing
{
    /// <summary>Size of each sampled block; a file up to three blocks long is hashed whole.</summary>
    public const int BlockSize = 1024 * 1024;

    /// <summary>
    /// A sample hash: the file's length plus a block at its start, middle and end, so same-size
    /// files are told apart in three reads however large they are. Throws IOException for a file
    /// that can't be read.
    /// </summary>
    public static string QuickHash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var length = stream.Length;
        hash.AppendData(BitConverter.GetBytes(length));
        long[] offsets = length <= 3L * BlockSize ? [0] : [0, length / 2 - BlockSize / 2, length - BlockSize];
        var buffer = new byte[length <= 3L * BlockSize ? (int)length : BlockSize];
        foreach (var offset in offsets)
        {
            stream.Position = offset;
            stream.ReadExactly(buffer);
            hash.AppendData(buffer);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>The SHA-256 of every byte of the file, as Civitai indexes models.</summary>
    public static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
}
