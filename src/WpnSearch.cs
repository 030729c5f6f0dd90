using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace WinMX.Core;

/// <summary>How the words of a search combine: Any matches a file holding one of them, All one
/// holding every one.</summary>
public enum WpnSearchMode : byte
{
    Any,
    All,
}

internal static class WpnSearch
{
    /// <summary>How many sources one alternate lookup collects.</summary>
    internal const int MaximumResults = 10;

    /// <summary>
    /// Payload: the id as u32 LE, the mode byte, then the query as Latin-1 text ending in NUL:
    /// (1, "ab", All) is 01 00 00 00 01 61 62 00.
    /// </summary>
    internal static byte[] Request(uint id, string query, WpnSearchMode mode) =>
        ChatPacket.Frame(ChatCommand.SearchRequest, [.. Id(id), (byte)mode, .. Encoding.Latin1.GetBytes(query + "\0")]);

    /// <summary>
    /// Reads a Request payload, with the query split at white space into its terms: "a  b" gives
    /// ["a", "b"]. An unknown mode, a missing terminator or bytes after it give null.
    /// </summary>
    internal static (uint Id, string[] Terms, WpnSearchMode Mode)? ReadRequest(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 6 || payload[4] > (byte)WpnSearchMode.All) return null;
        var fields = payload[5..];
        if (!WpnDownload.ReadString(ref fields, out string query) || !fields.IsEmpty) return null;
        return (BinaryPrimitives.ReadUInt32LittleEndian(payload),
            query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries), (WpnSearchMode)payload[4]);
    }

    /// <summary>Payload: the id as u32 LE, nothing else: Stop(1) carries 01 00 00 00.</summary>
    internal static byte[] Stop(uint id) => ChatPacket.Frame(ChatCommand.StopSearch, Id(id));

    /// <summary>Reads a Stop payload; any length other than four bytes gives null.</summary>
    internal static uint? ReadStop(ReadOnlySpan<byte> payload) =>
        payload.Length == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(payload) : null;

    /// <summary>
    /// Payload: the search id as u32 LE, the status as Latin-1 text ending in NUL, then the
    /// payload of BuildBrowseEntry(owner, file), so a result decodes to the same WpnLookup a
    /// browse of the owner gives.
    /// </summary>
    internal static byte[] BuildReply(uint searchId, WpnRecipient owner, WpnShareEntry file, string status) =>
        ChatPacket.Frame(ChatCommand.SearchReply, [.. Id(searchId), .. Encoding.Latin1.GetBytes(status + "\0"),
            .. WpnIncomingSecondaries.BuildBrowseEntry(owner, file).AsSpan(4)]);

    /// <summary>Reads a BuildReply payload; null when the status or the browse entry is broken.</summary>
    internal static WpnSearchResult? Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 4) return null;
        var fields = payload[4..];
        return WpnDownload.ReadString(ref fields, out string status) && WpnSession.DecodeLookup(7100, fields) is { } file
            ? new(BinaryPrimitives.ReadUInt32LittleEndian(payload), file, status) : null;
    }

    /// <summary>
    /// Each term is looked for in the file name ignoring case: "Long Song.mp3" answers ["song"]
    /// and, with All, ["long", "song"], but not ["long", "tune"]. No terms match nothing.
    /// </summary>
    internal static bool Matches(WpnShareEntry file, string[] terms, WpnSearchMode mode)
    {
        bool Has(string term) => file.Name.Contains(term, StringComparison.OrdinalIgnoreCase);
        return terms.Length > 0 && (mode == WpnSearchMode.All ? terms.All(Has) : terms.Any(Has));
    }

    /// <summary>
    /// The longest run of letters and digits in the file name without its extension, the first of
    /// equals: "music\The Long Song.mp3" gives "Long". SearchAsync sends it with Any, so one
    /// distinctive word keeps unrelated files from crowding out the sources. Null for a file with
    /// no content hash (see IsAlternate), since no source could be recognised, or with no such run.
    /// </summary>
    internal static string? RecoveryQuery(WpnLookup file)
    {
        if (!HasContentHash(file)) return null;
        string name = file.Text[(file.Text.LastIndexOfAny(['\\', '/']) + 1)..];
        int dot = name.LastIndexOf('.');
        return Regex.Matches(dot > 0 ? name[..dot] : name, @"[\p{L}\p{N}]+").MaxBy(word => word.Length)?.Value;
    }

    /// <summary>
    /// Both are browse entries of equal size whose hashes are equal ignoring case. A browse entry
    /// pads a missing hash with zeros, so a file whose first 32 hash digits are all "0" has no
    /// content hash and is nobody's alternate.
    /// </summary>
    internal static bool IsAlternate(WpnLookup file, WpnLookup other) =>
        HasContentHash(file) && other.Type == 7100 && file.Number == other.Number &&
        string.Equals(file.Hash, other.Hash, StringComparison.OrdinalIgnoreCase);

    private static bool HasContentHash(WpnLookup file) => file.Type == 7100 &&
        file.Hash is { Length: > 0 } hash && hash.AsSpan(0, Math.Min(32, hash.Length)).ContainsAnyExcept('0');

    private static byte[] Id(uint id)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, id);
        return bytes;
    }
}
