using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

internal static class WpnDownload
{
    /// <summary>
    /// Reads one NUL-terminated Latin-1 field and moves past it. Without a terminator the span is
    /// left unchanged, the value is empty and the result false: "ab\0c" gives "ab" and leaves "c".
    /// </summary>
    internal static bool ReadString(ref ReadOnlySpan<byte> fields, out string value)
    {
        // Without a terminator the span is left unchanged and the value is empty.
        int zero = fields.IndexOf((byte)0);
        value = zero < 0 ? "" : Encoding.Latin1.GetString(fields[..zero]);
        if (zero < 0) return false;
        fields = fields[(zero + 1)..];
        return true;
    }

    /// <summary>
    /// A download request carries the source's handle, name and path, then this many flag bytes,
    /// all zero, which the primary hands on to WpnUpload.Confirm: "0100007F1A2B\0bob\0a.mp3\0" 00 00 00.
    /// </summary>
    internal const int RequestFlagBytes = 3;

    /// <summary>
    /// A reverse request carries the source's handle, name and path, then this many bytes, so it
    /// reads like the uploader's 8040 confirmation: "0100007F1A2B\0bob\0a.mp3\0" and nothing more.
    /// </summary>
    internal const int ReverseRequestTrailingBytes = 0;

    /// <summary>
    /// A partial file sits beside its destination, named from it and the file's Hash:
    /// "song.mp3" becomes "song.mp3.{40 hex}.wpnpart".
    /// </summary>
    private const string PartialExtension = ".wpnpart";

    /// <summary>
    /// Both fields of a range set to this value end a multipoint session: FE FF FF FF FE FF FF FF.
    /// </summary>
    private const uint EndMarker = uint.MaxValue - 1;

    /// <summary>
    /// A data connection that stays silent this long, like the uploader's 30-second window,
    /// fails the attempt as a timeout so that DownloadAsync retries and resumes.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    internal static bool IsTransferArtifact(string fileName) =>
        fileName.EndsWith(PartialExtension, StringComparison.OrdinalIgnoreCase);

    internal static byte[] BuildRequest(WpnLookup file) =>
        ChatPacket.Frame(ChatCommand.DownloadRequest, [.. Target(file), .. new byte[RequestFlagBytes]]);

    internal static byte[] BuildReverseRequest(WpnLookup file) =>
        ChatPacket.Frame(ChatCommand.ReverseDownloadRequest, [.. Target(file), .. new byte[ReverseRequestTrailingBytes]]);

    private static byte[] Target(WpnLookup file) =>
        Encoding.Latin1.GetBytes($"{file.Recipient.Handle}\0{file.Recipient.Name}\0{file.Text}\0");

    /// <summary>
    /// The name the primary knows us by is the offer's first field, or identity when the offer has
    /// none: "bob_00001\0…" gives "bob_00001".
    /// </summary>
    internal static string RelayTransferLogin(ReadOnlySpan<byte> payload, string identity) =>
        ReadString(ref payload, out string login) && login.Length > 0 ? login : identity;

    /// <summary>
    /// Reads a transfer offer: login, the source's handle and name, the path, then an IPv4 address
    /// and a u16 LE port, where port 0 marks a reverse offer. "bob_00001\0" "0100007F1A2B\0alice\0a.mp3\0"
    /// 7F 00 00 01 2B 1A gives 127.0.0.1:6699 when it names this file and source; otherwise null
    /// and a reason. A zero address is refused unless allowZeroAddress.
    /// </summary>
    internal static IPEndPoint? ReadEndpoint(ReadOnlySpan<byte> payload, string login, WpnLookup file,
        out string reason, bool allowZeroAddress = false)
    {
        IPEndPoint? endpoint = null;
        if (!ReadString(ref payload, out string downloader) || downloader != login) reason = "it is not addressed to us";
        else if (Mismatch(ref payload, file) is { } mismatch) reason = mismatch;
        else if (payload.Length != 6) reason = "its address is malformed";
        else if (!allowZeroAddress && BinaryPrimitives.ReadUInt32LittleEndian(payload) == 0) reason = "it has no address";
        else
        {
            reason = "";
            endpoint = new IPEndPoint(new IPAddress(payload[..4]), BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]));
        }
        return endpoint;
    }

    /// <summary>
    /// Reads a source's handle and name and a path, and says why they do not name this file and
    /// source, or null when they do. Names compare ignoring case, the route and path exactly.
    /// </summary>
    private static string? Mismatch(ref ReadOnlySpan<byte> payload, WpnLookup file)
    {
        if (!WpnSession.ReadLookupRecipient(ref payload, out WpnRecipient? source) || source is null ||
            !source.Name.Equals(file.Recipient.Name, StringComparison.OrdinalIgnoreCase) ||
            source.PrimaryAddress != file.Recipient.PrimaryAddress || source.PrimaryPort != file.Recipient.PrimaryPort)
            return "it names another source";
        return ReadString(ref payload, out string path) && path == file.Text ? null : "it names another file";
    }

    /// <summary>
    /// A queue notice (8100) or failure notice (8140) about this file: the source's handle, name and
    /// path, then for 8100 a u16 LE queue position and for 8140 a NUL-terminated reason, either
    /// optionally followed by the other. "0100007F1A2B\0alice\0a.mp3\0" 05 00 as 8100 gives position
    /// 5; "0100007F1A2B\0alice\0a.mp3\0Busy\0" as 8140 gives failure "Busy". Another file, or bytes
    /// left over, give null.
    /// </summary>
    internal static (ushort? Position, string? Failure)? ReadTransferNotice(ushort type, ReadOnlySpan<byte> payload, WpnLookup file)
    {
        if (Mismatch(ref payload, file) is not null) return null;
        ushort? position = null; string? failure = null;
        bool TakePosition(ref ReadOnlySpan<byte> rest)
        {
            if (rest.Length < 2) return false;
            position = BinaryPrimitives.ReadUInt16LittleEndian(rest);
            rest = rest[2..];
            return true;
        }
        bool TakeFailure(ref ReadOnlySpan<byte> rest)
        {
            bool read = ReadString(ref rest, out string text);
            if (read) failure = text;
            return read;
        }
        bool complete = type == 8100
            ? TakePosition(ref payload) && (payload.IsEmpty || TakeFailure(ref payload))
            : TakeFailure(ref payload) && (payload.IsEmpty || TakePosition(ref payload));
        return complete && payload.IsEmpty ? (position, failure) : null;
    }

    /// <summary>
    /// Fetches from a source's upload port: after its greeting "1" we send GET{login} "{path}" M,
    /// read the size as exactly as many ASCII digits as file.Number has ("1000" for 1000 bytes),
    /// then ask for the missing range.
    /// </summary>
    internal static async Task ReceiveAsync(IPEndPoint endpoint, string login, WpnLookup file, string destination,
        CancellationToken token, IProgress<uint>? progress, TransferRateLimit rate)
    {
        string partial = RequirePartialPath(file, destination);
        using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        idle.CancelAfter(IdleTimeout);
        using TcpClient client = new(AddressFamily.InterNetwork) { NoDelay = true };
        await client.ConnectAsync(endpoint, idle.Token);
        NetworkStream stream = client.GetStream();
        byte[] greeting = new byte[1];
        await stream.ReadExactlyAsync(greeting, idle.Token);
        if (greeting[0] != '1') throw new InvalidDataException("The source sent an unexpected greeting.");
        await stream.WriteAsync(Encoding.Latin1.GetBytes($"GET{login} \"{file.Text}\" M"), idle.Token);
        string size = file.Number.ToString(CultureInfo.InvariantCulture);
        byte[] digits = new byte[size.Length];
        await stream.ReadExactlyAsync(digits, idle.Token);
        if (Encoding.ASCII.GetString(digits) != size) throw new InvalidDataException("The source offered a file of another size.");
        await ReceiveRangesAsync(stream, file, partial, destination, idle, progress, rate);
    }

    /// <summary>
    /// Takes a file a source pushes after its SEND line: we answer "M" and ask for the missing range.
    /// </summary>
    internal static async Task ReceiveReverseAsync(Stream stream, WpnLookup file, string destination,
        CancellationToken token, IProgress<uint>? progress, TransferRateLimit rate)
    {
        string partial = RequirePartialPath(file, destination);
        using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        idle.CancelAfter(IdleTimeout);
        await stream.WriteAsync("M"u8.ToArray(), idle.Token);
        await ReceiveRangesAsync(stream, file, partial, destination, idle, progress, rate);
    }

    private static string RequirePartialPath(WpnLookup file, string destination) => PartialPath(file, destination) ??
        throw new InvalidDataException("The source did not advertise a file identifier.");

    /// <summary>
    /// Appends to the partial file by asking once for [have, size) as two u32 LE, which the source
    /// echoes before the data: a 1000-byte file with 400 saved asks 90 01 00 00 E8 03 00 00. Every
    /// chunk reports the bytes held; the end marker closes the session and the full file becomes
    /// the destination.
    /// </summary>
    private static async Task ReceiveRangesAsync(Stream stream, WpnLookup file, string partial, string destination,
        CancellationTokenSource idle, IProgress<uint>? progress, TransferRateLimit rate)
    {
        await using (FileStream output = new(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 65536, FileOptions.Asynchronous))
        {
            // A saved part longer than the file cannot be resumed, so the download starts again.
            if (output.Length > file.Number) output.SetLength(0);
            output.Seek(0, SeekOrigin.End);
            uint have = (uint)output.Length;
            byte[] range = new byte[8], echo = new byte[8], buffer = new byte[64 * 1024];
            if (have < file.Number)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(range, have);
                BinaryPrimitives.WriteUInt32LittleEndian(range.AsSpan(4), file.Number);
                await stream.WriteAsync(range, idle.Token);
                await stream.ReadExactlyAsync(echo, idle.Token);
                if (!echo.AsSpan().SequenceEqual(range)) throw new InvalidDataException("The source sent a range other than the one asked for.");
            }
            while (have < file.Number)
            {
                idle.CancelAfter(IdleTimeout);
                int count = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(rate.ChunkSize(buffer.Length), file.Number - have)), idle.Token);
                if (count == 0) throw new EndOfStreamException();
                await rate.WaitAsync(count, idle.Token);
                await output.WriteAsync(buffer.AsMemory(0, count), idle.Token);
                have += (uint)count;
                progress?.Report(have);
            }
            BinaryPrimitives.WriteUInt32LittleEndian(range, EndMarker);
            BinaryPrimitives.WriteUInt32LittleEndian(range.AsSpan(4), EndMarker);
            await stream.WriteAsync(range, idle.Token);
        }
        await TryFinishSavedDownloadAsync(file, destination, idle.Token);
    }

    internal static string? PartialPath(WpnLookup file, string destination) =>
        file.Hash is { Length: > 0 } hash ? $"{destination}.{hash}{PartialExtension}" : null;

    internal static uint PartialBytes(WpnLookup file, string destination) =>
        PartialPath(file, destination) is { } partial && File.Exists(partial) ? (uint)new FileInfo(partial).Length : 0;

    /// <summary>
    /// True when the partial file already holds file.Number bytes and has become the destination;
    /// an existing destination is never overwritten (File.Move throws).
    /// </summary>
    internal static Task<bool> TryFinishSavedDownloadAsync(WpnLookup file, string destination,
        CancellationToken token, IProgress<uint>? progress = null)
    {
        token.ThrowIfCancellationRequested();
        if (PartialPath(file, destination) is not { } partial || !File.Exists(partial) ||
            new FileInfo(partial).Length != file.Number) return Task.FromResult(false);
        File.Move(partial, destination);
        progress?.Report(file.Number);
        return Task.FromResult(true);
    }

    /// <summary>
    /// A pushed file is ours when it comes from the offer's address (a zero one accepts any) and its
    /// SEND line names this source (ignoring case), path and size.
    /// </summary>
    internal static bool MatchesReverse(WpnLookup file, IPAddress source, IPAddress address, string name,
        string path, uint? size) =>
        (source.Equals(IPAddress.Any) || source.Equals(address)) &&
        name.Equals(file.Recipient.Name, StringComparison.OrdinalIgnoreCase) && path == file.Text && size == file.Number;
}
