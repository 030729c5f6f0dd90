/*
 * Shares files with peers over TCP, either by accepting their connections or by connecting out to
 * them. Confirm answers a peer's request with a short-lived offer keyed by protocol, a NUL and the
 * path. The offer is then claimed in one of two ways: by an incoming GET, which runs through
 * ListenAsync, HandleConnectionAsync or ServeAfterGreetingAsync into ServeAsync, or by
 * StartReverseUpload, which dials the peer and sends a SEND line. Claim moves a key from offers to
 * active, and RunUploadAsync reports status and removes it again. SendFileAsync checks size and
 * hash before streaming the whole file or serving byte ranges. The gate lock guards files, offers,
 * active, slotLimit and allowedPaths.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace WinMX.Core;

internal sealed class WpnUpload : IDisposable
{
    /// <summary>
    /// Left unassigned when the constructor is called with listen false; Port and Dispose reach it
    /// through null-conditional access.
    /// </summary>
    private readonly TcpListener listener;
    /// <summary>
    /// Cancelling this ends the accept loop and every deadline linked to it; Dispose is what
    /// cancels it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    private readonly Action<string>? diagnostic;
    private readonly Action<WpnUploadStatus>? status;
    internal const int MaximumSlots = 16;
    /// <summary>
    /// Keyed by WirePath without regard to case. It is replaced as a whole rather than edited, so
    /// readers under gate always see one complete map.
    /// </summary>
    private IReadOnlyDictionary<string, WpnShareEntry> files = new Dictionary<string, WpnShareEntry>();
    /// <summary>
    /// Keys have the form protocol + "\0" + path. Entries expire 30 seconds after Confirm adds them
    /// and are purged in Confirm and RestrictFiles.
    /// </summary>
    private readonly Dictionary<string, Offer> offers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of uploads in progress. Claim moves a key here from offers, and the finally block of
    /// RunUploadAsync removes it.
    /// </summary>
    private readonly HashSet<string> active = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows MaximumSlots + 2 = 18 connections to be served at once, counting both
    /// listener-accepted connections and those passed to ServeAfterGreetingAsync.
    /// </summary>
    private readonly SemaphoreSlim connections = new(MaximumSlots + 2);
    /// <summary>
    /// Ranges from 1 to MaximumSlots. Confirm counts pending offers plus active uploads against it;
    /// Claim counts only active uploads.
    /// </summary>
    private int slotLimit;
    /// <summary>
    /// Null means every entry is allowed; otherwise an entry's LocalPath must be in the set.
    /// </summary>
    private HashSet<string>? allowedPaths;
    private readonly TransferRateLimit rateLimit = new();
    /// <summary>
    /// When this returns true, ServeAsync still serves a connection while no offer is pending.
    /// </summary>
    internal Func<bool>? ExpectsReverseDownload { get; set; }
    /// <summary>
    /// Called with the protocol string in Confirm, and with the peer's name when offers are purged
    /// or claimed.
    /// </summary>
    internal Func<string, bool>? IsIgnored { get; set; }
    /// <summary>
    /// Receives the stream, remote address, protocol, path and offset when an incoming request is a
    /// SEND instead of a GET.
    /// </summary>
    internal Func<Stream, IPAddress, string, string, uint?, Task>? ReceiveReverseDownload { get; set; }

    internal void SetRateLimit(int rate) => rateLimit.BytesPerSecond = rate;
    private sealed record Offer(WpnRecipient Peer, WpnShareEntry File, DateTimeOffset Expires);

    /// <summary>
    /// SetSlotLimit runs first, so an out-of-range count throws before any port is opened. Port 0
    /// lets the OS choose, and the Port property reports the result.
    /// </summary>
    public WpnUpload(ushort port, Action<string>? diagnostic, Action<WpnUploadStatus>? status = null, int slotLimit = 1, bool listen = true)
    {
        this.diagnostic = diagnostic;
        this.status = status;
        SetSlotLimit(slotLimit);
        if (!listen) return;
        listener = new TcpListener(IPAddress.Any, port);
        try { listener.Start(); }
        catch (SocketException error)
        {
            // Releases the socket after a failed Start before the error is wrapped.
            listener.Stop();
            throw new InvalidOperationException($"Could not open the upload TCP port {port}. {error.Message}", error);
        }
        diagnostic?.Invoke($"Secondary upload listener started on TCP port {Port}.");
        // Fire-and-forget accept loop that runs until Dispose cancels lifetime.
        _ = ListenAsync();
    }

    /// <summary>
    /// Reports 0 when there is no listener.
    /// </summary>
    internal ushort Port => (ushort)((listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0);

    internal void SetFiles(IEnumerable<WpnShareEntry> entries)
    {
        // Entries outside allowedPaths are dropped. Two entries whose WirePath differs only in
        // case make ToDictionary throw, and the old map is kept.
        lock (gate) files = entries.Where(IsAllowed).ToDictionary(entry => entry.WirePath, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Paths compare without case on Windows and exactly elsewhere. The current map and any pending
    /// offers whose files fall outside the new set are dropped; uploads already active carry on.
    /// </summary>
    internal void RestrictFiles(IEnumerable<SharedFile> entries)
    {
        HashSet<string> allowed = entries.Select(file => file.Path)
            .ToHashSet(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        lock (gate)
        {
            allowedPaths = allowed;
            files = files.Values.Where(IsAllowed).ToDictionary(entry => entry.WirePath, StringComparer.OrdinalIgnoreCase);
            foreach (string key in offers.Where(pair => !IsAllowed(pair.Value.File)).Select(pair => pair.Key).ToArray()) offers.Remove(key);
        }
    }

    private bool IsAllowed(WpnShareEntry file) => allowedPaths is null || allowedPaths.Contains(file.LocalPath);

    /// <summary>
    /// Expects three strings in order (property, protocol, path), followed by exactly
    /// RequestFlagBytes bytes. It returns null on a parse failure, an ignored protocol, an unshared
    /// path, a key already uploading, or full slots.
    /// </summary>
    internal byte[]? Confirm(ReadOnlySpan<byte> request)
    {
        ReadOnlySpan<byte> remaining = request;
        if (!WpnDownload.ReadString(ref remaining, out string? property) || !WpnDownload.ReadString(ref remaining, out string? protocol) ||
            !WpnRecipient.TryParse(protocol, property, out var sender) || IsIgnored?.Invoke(protocol) == true ||
            !WpnDownload.ReadString(ref remaining, out string? path) || remaining.Length != WpnDownload.RequestFlagBytes) return null;
        byte[]? response = null;
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Purging before the slot check keeps expired or newly ignored offers from holding
            // slots.
            foreach (string expired in offers.Where(pair => pair.Value.Expires <= now || IsIgnored?.Invoke(pair.Value.Peer.Name) == true).Select(pair => pair.Key).ToArray()) offers.Remove(expired);
            string key = $"{protocol}\0{path}";
            if (active.Contains(key) || !files.TryGetValue(path, out WpnShareEntry? file)) return null;
            // Repeating Confirm for a key that already has an offer answers again but does not
            // extend the 30-second expiry.
            if (!offers.ContainsKey(key))
            {
                // For example, with slotLimit 2, one active upload and one other pending offer, 1
                // + 1 >= 2, so the request is refused.
                if (offers.Count + active.Count >= slotLimit) return null;
                offers.Add(key, new(sender, file, now.AddSeconds(30)));
            }
            // The reply echoes the request without its trailing flag bytes.
            response = ChatPacket.Frame(8040, request[..^WpnDownload.RequestFlagBytes]);
        }
        return response;
    }

    internal int ActiveCount { get { lock (gate) return active.Count; } }

    internal (int Maximum, int Remaining) GetSlotCounts()
    {
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Only unexpired offers count here, since none are purged. The result is clamped at 0
            // because SetSlotLimit can lower the limit below current use; for example, a limit of
            // 1 with one active upload and one live offer gives 1 - 1 - 1 = -1, reported as 0.
            return (slotLimit, Math.Max(0, slotLimit - active.Count - offers.Values.Count(offer => offer.Expires > now)));
        }
    }

    internal void SetSlotLimit(int count)
    {
        if (count is < 1 or > MaximumSlots) throw new ArgumentOutOfRangeException(nameof(count));
        // Lowering the limit cancels nothing; it only blocks new offers and claims.
        lock (gate) slotLimit = count;
    }

    private async Task ListenAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            TcpClient client;
            // A connection reset or aborted by its peer during accept fails only that accept.
            try { client = await listener.AcceptTcpClientAsync(lifetime.Token); }
            catch (SocketException error) when (
                error.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionAborted) { continue; }
            // HandleConnectionAsync releases the slot taken here; Wait(0) never blocks, so with
            // every slot taken the connection is closed at once.
            if (connections.Wait(0)) _ = HandleConnectionAsync(client);
            else client.Dispose();
        }
    }

    private async Task HandleConnectionAsync(TcpClient client)
    {
        using TcpClient accepted = client;
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // This 15-second limit covers the greeting and the request. SendFileAsync later pushes
            // it back by 30 seconds at each step.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            // The remote address is passed on so that a SEND instruction can be handed to
            // ReceiveReverseDownload with it.
            await ServeAsync(accepted, ((IPEndPoint)accepted.Client.RemoteEndPoint!).Address, deadline);
        }
        catch (Exception error) when (error is IOException or SocketException or UnauthorizedAccessException or OperationCanceledException)
        {
            if (!lifetime.IsCancellationRequested) diagnostic?.Invoke("Direct upload ended: " + WpnSession.DescribeAttemptFailure(error) + ".");
        }
        finally { connections.Release(); }
    }
    /// <summary>
    /// Half-closes the sending side so the downloader sees end of stream, then discards incoming
    /// bytes until the peer closes or one second passes. Errors and the timeout are swallowed.
    /// </summary>
    internal static async Task FinishRangeConnectionAsync(TcpClient client, CancellationToken token)
    {
        using CancellationTokenSource completion = CancellationTokenSource.CreateLinkedTokenSource(token);
        completion.CancelAfter(TimeSpan.FromSeconds(1));
        try
        {
            NetworkStream stream = client.GetStream();
            client.Client.Shutdown(SocketShutdown.Send);
            byte[] discarded = new byte[256];
            while (await stream.ReadAsync(discarded, completion.Token) != 0) { }
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException) { }
    }

    /// <summary>
    /// For a connection whose GET prefix the caller has already read. The caller keeps ownership of
    /// the client, and if no connection permit is free it returns without serving or closing it.
    /// </summary>
    internal async Task ServeAfterGreetingAsync(TcpClient client, IPAddress address, CancellationToken token)
    {
        if (!connections.Wait(0)) return;
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            await ServeAsync(client, address, deadline, true);
        }
        finally { connections.Release(); }
    }

    /// <summary>
    /// Returns at once, without a greeting, when no offer is pending and no reverse download is
    /// expected.
    /// </summary>
    private async Task ServeAsync(TcpClient client, IPAddress address, CancellationTokenSource deadline, bool receivedGet = false)
    {
        bool finishedRanges = false;
        NetworkStream stream = client.GetStream();
        lock (gate) { if (offers.Count == 0 && ExpectsReverseDownload?.Invoke() != true) return; }

        diagnostic?.Invoke("Direct upload TCP connection accepted.");
        // The single byte "1" is the greeting that prompts the peer to send its request; it is
        // skipped when GET was already consumed.
        if (!receivedGet) await stream.WriteAsync("1"u8.ToArray(), deadline.Token);
        var incoming = await ReadIncomingAsync(stream, deadline.Token, diagnostic, null, receivedGet);
        if (incoming is { } confirmation && confirmation.Instruction)
        {
            if (ReceiveReverseDownload is { } initiate) await initiate(stream, address, confirmation.Protocol, confirmation.Path, confirmation.Offset);
            return;
        }
        // Only a null offset (GET with an "M" trailer, meaning multipoint ranges) or offset 0 (the
        // whole file after a size prefix) is served. For example, a trailer of "0" streams the
        // whole file, while "500" is refused.
        if (incoming is not (var protocol, var path, var startingOffset, _) || startingOffset > 0)
        {
            diagnostic?.Invoke("Direct upload request was missing a supported starting offset or command.");
            return;
        }
        string key = protocol + "\0" + path;
        var expected = Claim(key);
        if (expected is not null)
        {
            // Multipoint is chosen when the offset is null. The size is sent as a decimal prefix
            // in both modes.
            await RunUploadAsync(expected, key, deadline, startingOffset is null,
                (report, finished) => SendFileAsync(stream, expected.File, deadline, startingOffset is null, diagnostic, report, rateLimit, true, () => { finishedRanges = true; finished(); }));
            // The connection is drained gently only after the downloader has sent its range
            // completion marker.
            if (finishedRanges) await FinishRangeConnectionAsync(client, deadline.Token);
        }
    }

    /// <summary>
    /// Rechecks everything that may have changed since Confirm: expiry, allowedPaths, the ignore
    /// hook and the active count. When a peer is given, it must compare equal to the one Confirm
    /// recorded.
    /// </summary>
    private Offer? Claim(string key, WpnRecipient? peer = null)
    {
        lock (gate)
        {
            if (active.Count >= slotLimit || !offers.TryGetValue(key, out Offer? offer) || offer.Expires <= DateTimeOffset.UtcNow ||
                !IsAllowed(offer.File) || IsIgnored?.Invoke(offer.Peer.Name) == true || (peer is not null && peer != offer.Peer)) return null;
            offers.Remove(key);
            active.Add(key);
            return offer;
        }
    }

    /// <summary>
    /// The payload starts with the requested identity, which must equal ours, then property,
    /// protocol and path. Exactly six bytes follow: an IPv4 address, then a little-endian port. For
    /// example, port bytes 0x39 0x30 give 12345.
    /// </summary>
    internal void StartReverseUpload(ReadOnlySpan<byte> payload, string identity)
    {
        if (!WpnDownload.ReadString(ref payload, out string? requested) || requested != identity ||
            !WpnDownload.ReadString(ref payload, out string? property) || !WpnDownload.ReadString(ref payload, out string? protocol) ||
            !WpnRecipient.TryParse(protocol, property, out var sender) || !WpnDownload.ReadString(ref payload, out string? path) ||
            payload.Length != 6) return;
        var ip = new IPAddress(payload[..4]); ushort port = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]);
        // A zero port or a non-public address ends the request before any offer is claimed.
        if (port == 0 || !IsPublicCallbackAddress(ip)) return;
        string key = protocol + "\0" + path;
        Offer? expected = Claim(key, sender);
        if (expected is not null) _ = ConnectReverseAsync(expected, key, identity, new IPEndPoint(ip, port));
    }

    internal static bool IsPublicCallbackAddress(IPAddress address)
    {
        byte[] ip = address.GetAddressBytes();
        if (ip.Length != 4) return false;
        return ip[0] is > 0 and < 224 && ip[0] != 10 && ip[0] != 127 && !(ip[0] == 192 && ip[1] == 168) &&
            !(ip[0] == 169 && ip[1] == 254) && !(ip[0] == 172 && ip[1] >= 16 && ip[1] <= 31) &&
            !(ip[0] == 100 && ip[1] >= 64 && ip[1] <= 127);
    }

    private async Task ConnectReverseAsync(Offer expected, string key, string identity, IPEndPoint endpoint)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // This 15-second limit covers the connect and the greeting exchange before file data
        // extends it.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await RunUploadAsync(expected, key, deadline, true, async (report, finished) =>
            {
                using TcpClient client = new(AddressFamily.InterNetwork) { NoDelay = true };
                await client.ConnectAsync(endpoint, deadline.Token);
                await using NetworkStream stream = client.GetStream();
                return await SendReverseAsync(stream, identity, expected.File, deadline, diagnostic, report, rateLimit, finished);
            });
        }
        catch (Exception error) when (error is IOException or SocketException or UnauthorizedAccessException or OperationCanceledException or InvalidDataException)
        {
            if (!lifetime.IsCancellationRequested) diagnostic?.Invoke("Reverse upload ended: " + WpnSession.DescribeAttemptFailure(error) + ".");
        }
    }

    /// <summary>
    /// Waits for a "1" greeting from the downloader, then sends "SEND" with the identity, the
    /// quoted WirePath and the decimal size in Latin-1. It requires an "M" reply and then serves
    /// ranges without a second size prefix. A wrong byte at either step throws
    /// InvalidDataException.
    /// </summary>
    internal static async Task<bool> SendReverseAsync(Stream stream, string identity, WpnShareEntry file, CancellationTokenSource deadline,
        Action<string>? diagnostic = null, Action<int>? progress = null, TransferRateLimit? limit = null, Action? rangesFinished = null)
    {
        var greeting = new byte[1];
        await stream.ReadExactlyAsync(greeting, deadline.Token);
        if (greeting[0] != '1') throw new InvalidDataException("Invalid reverse-transfer greeting.");
        await stream.WriteAsync(Encoding.Latin1.GetBytes($"SEND{identity} \"{file.WirePath}\" {file.Size.ToString(CultureInfo.InvariantCulture)}"), deadline.Token);
        await stream.ReadExactlyAsync(greeting, deadline.Token);
        if (greeting[0] != 'M') throw new InvalidDataException("The downloader did not request a multipoint upload.");
        return await SendFileAsync(stream, file, deadline, true, diagnostic, progress, limit, false, rangesFinished);
    }

    /// <summary>
    /// Each upload gets a fresh Id for status reports. The registration links the local cancel
    /// source into the deadline, so the Cancel action handed out in reports aborts the transfer.
    /// Whether sent or failed, the key leaves active and a final inactive report is issued.
    /// </summary>
    private async Task RunUploadAsync(Offer expected, string key, CancellationTokenSource deadline, bool multipoint,
        Func<Action<int>, Action, Task<bool>> send)
    {
        var id = Guid.NewGuid();
        var sentBytes = 0UL;
        using var cancel = new CancellationTokenSource();
        var sample = Stopwatch.GetTimestamp();
        using CancellationTokenRegistration cancellation = cancel.Token.Register(deadline.Cancel);
        string summary = "Upload ended";
        bool complete = false;
        bool peerFinished = false;
        void Report(string message, bool active, bool complete = false) =>
            status?.Invoke(new(id, expected.File.Name, expected.Peer.Name, expected.File.Size, Math.Min(sentBytes, expected.File.Size),
                message, active, complete, active ? () => { try { cancel.Cancel(); } catch (ObjectDisposedException) { } } : null, expected.Peer));
        try
        {
            diagnostic?.Invoke("Upload request matched the confirmed file.");
            Report("Uploading…", true);
            bool sent = await send(count => {
                sentBytes += (uint)count;
                long now = Stopwatch.GetTimestamp();
                // Progress reports are throttled to at most one every 250 ms; each byte count is
                // still added to sentBytes.
                if (Stopwatch.GetElapsedTime(sample, now).TotalMilliseconds >= 250)
                {
                    sample = now;
                    Report("Uploading…", true);
                }
            }, () => peerFinished = true);
            // For multipoint transfers, success also needs the downloader's completion marker.
            // Without it the summary is "Range session ended", and false from send means the file
            // was missing or its size or hash changed.
            complete = sent && (!multipoint || peerFinished);
            summary = !sent ? "Published file changed" : complete ? "Upload complete" : "Range session ended";
            if (complete) diagnostic?.Invoke(multipoint ? "The downloader signaled range transfer completion." : $"Direct upload sent {expected.File.Size} bytes.");
        }
        catch (Exception error) when (error is IOException or SocketException or UnauthorizedAccessException or OperationCanceledException or InvalidDataException)
        {
            // The summary is set before rethrowing so that the finally report carries it.
            summary = cancel.IsCancellationRequested ? "Cancelled" : "Upload ended · " + WpnSession.DescribeAttemptFailure(error);
            throw;
        }
        finally
        {
            lock (gate) active.Remove(key);
            Report(summary, false, complete);
        }
    }

    /// <summary>
    /// Yields only GET requests, returning null for SEND or anything unparsed.
    /// </summary>
    internal static async Task<(string Protocol, string Path, uint? Offset)?> ReadRequestAsync(
        Stream stream, CancellationToken token, Action<string>? diagnostic = null, string? expectedPath = null) =>
        await ReadIncomingAsync(stream, token, diagnostic, expectedPath) is { Instruction: false } read
            ? (read.Protocol, read.Path, read.Offset) : null;

    /// <summary>
    /// Yields only SEND lines that carry a numeric trailer.
    /// </summary>
    internal static async Task<(string Protocol, string Path, uint Offset)?> ReadReverseOfferAsync(
        Stream stream, string expectedPath, CancellationToken token, bool receivedSend = false) =>
        await ReadIncomingAsync(stream, token, expectedPath: expectedPath, receivedSend: receivedSend) is { Instruction: true, Offset: { } offset } offer
            ? (offer.Protocol, offer.Path, offset) : null;

    /// <summary>
    /// Reads up to 2048 bytes. Once two quotes appear with bytes after the last one (or the text
    /// begins with SEND), a 600 ms quiet timer starts and is restarted by each later read. If it
    /// fires, reading stops and the bytes received so far are parsed.
    /// </summary>
    private static async Task<(string Protocol, string Path, uint? Offset, bool Instruction)?> ReadIncomingAsync(
        Stream stream, CancellationToken token, Action<string>? diagnostic = null, string? expectedPath = null, bool receivedGet = false, bool receivedSend = false)
    {
        var buffer = new byte[2048]; int length = 0;
        // Puts back the command bytes the caller already consumed, so parsing sees the full line.
        if (receivedGet) { "GET"u8.CopyTo(buffer); length = 3; }
        else if (receivedSend) { "SEND"u8.CopyTo(buffer); length = 4; }
        using var trailer = CancellationTokenSource.CreateLinkedTokenSource(token);
        bool hasTrailer = false;
        while (length < buffer.Length)
        {
            int read;
            try { read = await stream.ReadAsync(buffer.AsMemory(length), trailer.Token); }
            // A complete request can end immediately after its quoted path.
            catch (OperationCanceledException) when (!token.IsCancellationRequested && hasTrailer) { break; }
            if (read == 0) break;
            length += read;
            int first = Array.IndexOf(buffer, (byte)'"', 0, length);
            int last = Array.LastIndexOf(buffer, (byte)'"', length - 1, length);
            if (first >= 0 && last > first && (last + 1 < length || buffer.AsSpan(0, length).StartsWith("SEND"u8)))
            {
                hasTrailer = true;
                trailer.CancelAfter(TimeSpan.FromMilliseconds(600));
            }
        }
        // Latin-1 maps each byte to one char, so indexes into text are also valid indexes into
        // buffer.
        string text = Encoding.Latin1.GetString(buffer, 0, length);
        bool reverse = text.StartsWith("SEND", StringComparison.OrdinalIgnoreCase);
        if (!reverse && !text.StartsWith("GET", StringComparison.OrdinalIgnoreCase))
        {
            string observed = text.StartsWith("SEND", StringComparison.OrdinalIgnoreCase) ? "SEND"
                : length == 0 ? "no bytes" : buffer[0] is >= (byte)' ' and <= (byte)'~' ? "other printable command" : $"control byte 0x{buffer[0]:X2}";
            diagnostic?.Invoke($"Direct upload request format: expected GET, received {observed}; read {length} bytes.");
            return null;
        }
        // The protocol lies between the command and the first quote after it, and the path lies
        // between that quote and the last quote. For example, GET name "dir\song.mp3" 0 yields
        // protocol "name", path dir\song.mp3 and offset 0.
        int marker = reverse ? 4 : 3, openingQuote = text.IndexOf('"', marker), closingQuote = text.LastIndexOf('"');
        if (openingQuote < 0 || closingQuote <= openingQuote)
        {
            diagnostic?.Invoke($"Direct upload request format: missing quoted path; read {length} bytes.");
            return null;
        }
        string protocol = text[marker..openingQuote].Trim('\0', ' ', '\t');
        string path = text[(openingQuote + 1)..closingQuote];
        string trailerText = text[(closingQuote + 1)..].Trim('\0', ' ', '\t', '\r', '\n');
        if (protocol.Length == 0 || path.Length == 0) return null;
        // A bare SEND line and a GET ending in "M" both yield a null offset.
        if ((reverse && trailerText.Length == 0) || (!reverse && trailerText.Equals("M", StringComparison.Ordinal))) return (protocol, path, null, reverse);
        // NumberStyles.None accepts digits only, so a sign or inner space fails the parse; outer
        // whitespace has already been trimmed.
        if (!uint.TryParse(trailerText, NumberStyles.None, CultureInfo.InvariantCulture, out uint offset))
        {
            // The trailer bytes are shown as hex, up to 16 of them, only when the path matches
            // expectedPath.
            string observed = path.Equals(expectedPath, StringComparison.OrdinalIgnoreCase)
                ? "offset trailer hex " + Convert.ToHexString(buffer.AsSpan(closingQuote + 1, Math.Min(length - closingQuote - 1, 16)))
                : "the quoted path did not match the published file";
            diagnostic?.Invoke($"Direct upload request format: {observed}; read {length} bytes.");
            return null;
        }
        return (protocol, path, offset, reverse);
    }

    /// <summary>
    /// Returns false without sending anything if the path is gone or the file's length or hash no
    /// longer matches the entry. Computing the hash reads the whole file, so the position is reset
    /// afterwards.
    /// </summary>
    internal static async Task<bool> SendFileAsync(Stream target, WpnShareEntry file, CancellationTokenSource deadline, bool multipoint = false,
        Action<string>? diagnostic = null, Action<int>? bytesSent = null, TransferRateLimit? limit = null, bool sendSize = true, Action? rangesFinished = null)
    {
        if (!SharedLibrary.HasPhysicalPath(file.LocalPath)) return false;
        await using FileStream stream = new(file.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        if (stream.Length != file.Size || WpnFileHash.Compute(stream) != file.Hash) return false;

        stream.Position = 0;
        // Each CancelAfter restarts the 30-second window, so the deadline acts as an idle limit
        // and not a total one.
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        // The size is written as ASCII decimal with no terminator.
        if (sendSize) await target.WriteAsync(Encoding.ASCII.GetBytes(file.Size.ToString(CultureInfo.InvariantCulture)), deadline.Token);
        byte[] buffer = new byte[64 * 1024];
        if (multipoint)
        {
            await SendRangesAsync(target, stream, buffer, deadline, diagnostic, bytesSent, limit, rangesFinished);
            return true;
        }
        while (true)
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            // With a rate limit set, each read is cut to the chunk size it allows, and WaitAsync
            // paces the write.
            int count = await stream.ReadAsync(buffer.AsMemory(0, limit?.ChunkSize(buffer.Length) ?? buffer.Length), deadline.Token);
            if (count == 0) return true;
            if (limit is not null) await limit.WaitAsync(count, deadline.Token);
            await target.WriteAsync(buffer.AsMemory(0, count), deadline.Token);
            bytesSent?.Invoke(count);
        }
    }

    /// <summary>
    /// Each request is 8 bytes: a little-endian start and end describing the half-open range
    /// [start, end). The header is echoed back, then the bytes follow. For example, on a 100-byte
    /// file, [40, 100) echoes the header and sends 60 bytes.
    /// </summary>
    private static async Task SendRangesAsync(Stream target, FileStream source, byte[] buffer, CancellationTokenSource deadline,
        Action<string>? diagnostic, Action<int>? bytesSent, TransferRateLimit? limit, Action? rangesFinished)
    {
        byte[] range = new byte[sizeof(uint) * 2];
        long total = 0;
        try
        {
            while (true)
            {
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            // Reading the first byte alone lets a clean close between requests end the session
            // quietly; a close partway through a header throws from ReadExactlyAsync.
            if (await target.ReadAsync(range.AsMemory(0, 1), deadline.Token) == 0) { diagnostic?.Invoke("Downloader closed the range connection without a completion marker."); return; }
            await target.ReadExactlyAsync(range.AsMemory(1), deadline.Token);
            uint start = BinaryPrimitives.ReadUInt32LittleEndian(range);
            uint end = BinaryPrimitives.ReadUInt32LittleEndian(range.AsSpan(4));
            // Both values set to uint.MaxValue - 1 is the completion marker that lets
            // RunUploadAsync count the upload complete.
            if (start == uint.MaxValue - 1 && end == uint.MaxValue - 1) { rangesFinished?.Invoke(); return; }
            // An empty, reversed or oversized range ends the session without an error, and
            // SendFileAsync still returns true.
            if (start >= end || end > source.Length) { diagnostic?.Invoke($"Multipoint upload rejected range [{start}, {end}) for a {source.Length}-byte file."); return; }
            source.Position = start;
            await target.WriteAsync(range, deadline.Token);
            while (source.Position < end)
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(30));
                int count = (int)Math.Min(limit?.ChunkSize(buffer.Length) ?? buffer.Length, end - source.Position);
                await source.ReadExactlyAsync(buffer.AsMemory(0, count), deadline.Token);
                if (limit is not null) await limit.WaitAsync(count, deadline.Token);
                await target.WriteAsync(buffer.AsMemory(0, count), deadline.Token);
                total += count; bytesSent?.Invoke(count);
            }
            }
        }
        finally { diagnostic?.Invoke($"Multipoint upload sent {total} file bytes."); }
    }

    public void Dispose()
    {
        // Cancelling lifetime stops the accept loop and cancels every deadline linked to it, which
        // ends transfers in progress.
        lifetime.Cancel();
        listener?.Stop();
    }
}

/// <summary>
/// One report on an upload. BytesSent never exceeds Size, and Cancel is set only while IsActive.
/// </summary>
public sealed record WpnUploadStatus(Guid Id, string FileName, string PeerName, uint Size, ulong BytesSent,
    string Message, bool IsActive, bool IsComplete, Action? Cancel, WpnRecipient Peer);
