/*
 * Computes a 16-byte content hash from sampled 128 KiB blocks of a stream and returns it as 32
 * uppercase hex characters. Compute seeks to each sampled offset and reads the block, and AddBlock
 * folds every block into one hash array that is shared across all the samples.
 */
using System.IO;

namespace WinMX.Core;

/// <summary>Content hash used by WinMX peers before an exact file download.</summary>
public static class WpnFileHash
{
    private const int BlockSize = 131_072;
    private const int HashSize = 16;

    public static string Compute(Stream file)
    {
        ArgumentNullException.ThrowIfNull(file);
        file.Position = 0;
        long length = file.Length;
        // Samples are at least five blocks apart, or about a tenth of the file: a 10 MiB file
        // gives 80 / 10 = 8 blocks, a 1 MiB stride and ten samples.
        long stride = Math.Max(5, length / BlockSize / 10) * BlockSize;
        byte[] hash = new byte[HashSize];
        byte[] block = new byte[BlockSize];
        for (long position = 0; position < length; position += stride)
        {
            int count = (int)Math.Min(BlockSize, length - position);
            file.Position = position;
            file.ReadExactly(block.AsSpan(0, count));
            AddBlock(block.AsSpan(0, count), hash);
            if (stride >= length - position)
                break;
        }
        return Convert.ToHexString(hash);
    }

    private static void AddBlock(ReadOnlySpan<byte> block, Span<byte> hash)
    {
        byte rotation = 0xc9;
        byte carry = 0;
        // Blocks of 16 bytes or fewer add nothing, and rotation and carry start again for every
        // block.
        for (int offset = 0; offset < block.Length - HashSize; offset += HashSize)
        {
            for (int index = 0; index < HashSize; index++)
                hash[index] += block[offset + index];
            hash[0] ^= rotation;
            for (int index = 1; index < HashSize; index++)
                hash[index] ^= hash[index - 1];
            byte calculated = (byte)(carry + hash[^1]);
            rotation = (byte)((calculated << 1) | (calculated >> 7));
            carry++;
        }
    }
}
