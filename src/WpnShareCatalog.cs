using System.Buffers.Binary;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// One shared file. Name is the file name shown locally; WirePath is the path peers ask for and
/// see, unique ignoring case; Hash is WpnFileHash.Compute of the file; LocalPath is the SharedFile
/// path it came from, null for an entry read from the wire.
/// </summary>
internal sealed record WpnShareEntry(string Name, string WirePath, string Hash, uint Size, string? LocalPath = null);

internal static class WpnShareCatalog
{
    /// <summary>
    /// Hashes each readable addition of at most uint.MaxValue bytes. An addition that cannot be
    /// opened or read is left out, and cancellation throws between files. The wire path is the
    /// file name, numbered before the extension when it clashes ignoring case with previous or an
    /// earlier addition: with "song.mp3" already shared, "Song.mp3" becomes "Song (2).mp3".
    /// </summary>
    internal static IReadOnlyList<WpnShareEntry> Scan(IReadOnlyList<SharedFile> additions, CancellationToken token,
        IReadOnlyList<WpnShareEntry> previous)
    {
        var taken = previous.Select(entry => entry.WirePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var entries = new List<WpnShareEntry>();
        foreach (var file in additions)
        {
            token.ThrowIfCancellationRequested();
            uint size; string hash;
            try
            {
                using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length > uint.MaxValue) continue;
                size = (uint)stream.Length;
                hash = WpnFileHash.Compute(stream);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { continue; }
            string name = Path.GetFileName(file.Path), wirePath = WireName(name);
            int dot = wirePath.LastIndexOf('.');
            string stem = dot > 0 ? wirePath[..dot] : wirePath, extension = dot > 0 ? wirePath[dot..] : "";
            for (int copy = 2; !taken.Add(wirePath); copy++) wirePath = $"{stem} ({copy}){extension}";
            entries.Add(new(name, wirePath, hash, size, file.Path));
        }
        return entries;
    }

    /// <summary>
    /// The primary refuses a requested path with a control character or a double quote, and the
    /// wire carries Latin-1, so each such character and each character above U+00FF becomes "_":
    /// "say \"hi\".txt" travels as "say _hi_.txt".
    /// </summary>
    private static string WireName(string name) => string.Create(name.Length, name, (output, input) =>
    {
        for (int index = 0; index < input.Length; index++)
            output[index] = char.IsControl(input[index]) || input[index] is '"' or > '\u00FF' ? '_' : input[index];
    });
}

internal static class WpnSharedFiles
{
    /// <summary>
    /// Frames of type 7200, each a run of entries: the wire path and the hash as Latin-1 text,
    /// each NUL-terminated, then the size as u32 LE. ("a.mp3", "0A", 5) is
    /// 61 2E 6D 70 33 00 30 41 00 05 00 00 00. Entries fill a frame up to 65535 payload bytes and
    /// never straddle two frames; no entries give no frames.
    /// </summary>
    internal static IEnumerable<byte[]> BuildFrames(IEnumerable<WpnShareEntry> entries)
    {
        var payload = new List<byte>();
        foreach (var entry in entries)
        {
            byte[] bytes = [.. Encoding.Latin1.GetBytes($"{entry.WirePath}\0{entry.Hash}\0"), 0, 0, 0, 0];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(^4), entry.Size);
            if (payload.Count + bytes.Length > ushort.MaxValue)
            {
                yield return ChatPacket.Frame(ChatCommand.SharedFiles, [.. payload]);
                payload.Clear();
            }
            payload.AddRange(bytes);
        }
        if (payload.Count > 0) yield return ChatPacket.Frame(ChatCommand.SharedFiles, [.. payload]);
    }

    /// <summary>
    /// Reads the entries of one 7200 payload, stopping at a truncated entry. An entry with an empty
    /// path, or a hash that is not an even count of at most 32 hex digits, is dropped, since
    /// BuildBrowseEntry cannot write it. Name is the last segment: "music\a.mp3" gives "a.mp3".
    /// </summary>
    internal static List<WpnShareEntry> Read(ReadOnlySpan<byte> payload)
    {
        var entries = new List<WpnShareEntry>();
        while (WpnDownload.ReadString(ref payload, out string path) && WpnDownload.ReadString(ref payload, out string hash)
            && payload.Length >= 4)
        {
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(payload);
            payload = payload[4..];
            if (path.Length > 0 && hash.Length <= 32 && hash.Length % 2 == 0 && hash.All(char.IsAsciiHexDigit))
                entries.Add(new(path[(path.LastIndexOfAny(['\\', '/']) + 1)..], path, hash, size));
        }
        return entries;
    }
}
