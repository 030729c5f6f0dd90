/*
 * Fetches the chat-room list either from a directory server or from a logged-in peer, and
 * implements the login and frame formats both paths use. Both fetches end in ReadDirectoryAsync,
 * which starts the session listener, requests channels, then disposes the session and drains the
 * listener. LoginWithIdentityAsync performs the greeting, key exchange and login. ReadFrameAsync
 * and SendAsync then move frames through the same cipher, whose state must advance in wire order.
 * WpnAdmissionGuard separately caps pending inbound connections, both in total and per address,
 * under a lock.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

public sealed record WpnChannel(string Name, uint Users, uint Limit, string Topic);

public static class WpnChannelBrowser
{
    public static async Task<IReadOnlyList<WpnChannel>> FetchViaCacheAsync(
        string host, int port, CancellationToken token, IProgress<WpnChannel>? progress = null)
    {
        // Every step can park (DNS/connect/login/transfer).
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A single 25-second budget covers connecting, logging in and reading the whole list;
        // cancellation from the caller still comes through the link.
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        var directory = await WpnSession.ConnectAsync(
            host, port, "MX4URelay", default, _ => { }, token: deadline.Token);
        return await ReadDirectoryAsync(directory, deadline.Token, progress);
    }

    // A logged-in peer client serves its own channel list.
    internal static async Task<IReadOnlyList<WpnChannel>> FetchFromPeerAsync(
        PrimaryPeer peer, CancellationToken token, IProgress<WpnChannel>? progress = null)
    {
        // IPv4 only, which matches the four-byte address read below.
        using var tcp = new TcpClient(AddressFamily.InterNetwork);
        using (var loginDeadline = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // Keep the whole handshake short: a peer that opens TCP but never
            // answers must not stall the catalogue.
            loginDeadline.CancelAfter(TimeSpan.FromSeconds(2));
            // Connect and login share the 2-second deadline, while the directory read afterwards
            // uses only the caller's token.
            await tcp.ConnectAsync(peer.TcpEndpoint, loginDeadline.Token);
            var (cipher, identity) = await LoginWithIdentityAsync(
                tcp.GetStream(), "MX4URelay", ConnectionType.Unknown, loginDeadline.Token);
            var ip = BinaryPrimitives.ReadUInt32LittleEndian(peer.TcpEndpoint.Address.GetAddressBytes());
            // Returns inside the using blocks, so tcp is disposed only after the list has been
            // read.
            return await ReadDirectoryAsync(
                new WpnSession(tcp, cipher, new WpnRecipient(identity, ip, peer.UdpPort)),
                token, progress);
        }
    }

    private static async Task<IReadOnlyList<WpnChannel>> ReadDirectoryAsync(
        WpnSession directory, CancellationToken token, IProgress<WpnChannel>? progress)
    {
        // Started before the request; its task is awaited only after the session is disposed.
        var listener = directory.ListenAsync();
        try { return await directory.FetchChannelsAsync(token, progress); }
        finally
        {
            // Disposal comes before awaiting the listener, and errors typical of a closed or
            // cancelled connection are swallowed so they do not replace the fetch's result or
            // exception.
            directory.Dispose();
            try { await listener; }
            catch (Exception ex) when (
                ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException) { }
        }
    }

    // The server assigns the nickname serial, which identifies us.
    /// <summary>
    /// Full chat-secure login on an established transport: key exchange,
    /// client login, serial assignment, identity report, queue status. Leaves
    /// the stream ready for ordinary chat traffic.
    /// <paramref name="uploadPort"/> advertises a TCP port to peers; peer
    /// logins send 0.
    /// </summary>
    internal static async Task<(WinMxChatCipher Cipher, string Identity)> LoginWithIdentityAsync(
        Stream stream, string nickname, ConnectionType speed, CancellationToken token, ushort uploadPort = 0)
    {
        var greeting = new byte[1];
        await stream.ReadExactlyAsync(greeting, token);
        // The server opens with one plain byte; anything other than 0x31 ends the login before any
        // key is sent.
        if (greeting[0] != 0x31) throw new InvalidDataException("The primary sent an unexpected greeting.");

        var cipher = new WinMxChatCipher(secondary: true);
        await stream.WriteAsync(cipher.CreateClientBlock(), token);
        var keyBlock = new byte[16];
        await stream.ReadExactlyAsync(keyBlock, token);
        // Throws InvalidDataException on a malformed block or one with the wrong id, before any
        // frame is sent.
        cipher.AcceptServerBlock(keyBlock);

        var login = BuildLogin(nickname, speed, uploadPort);
        // Every frame from here on is encrypted, so sends and reads must happen in the peer's
        // order for both cipher streams to stay in step.
        await SendAsync(stream, cipher, login, token);
        var (serialType, serialized) = await ReadFrameAsync(stream, cipher, token);
        // The reply body must be exactly the two-byte serial.
        if (serialType != ChatCommand.SerialAssignment || serialized.Length != 2)
            throw new InvalidDataException("The primary did not accept the secondary login.");

        var serial = BinaryPrimitives.ReadUInt16LittleEndian(serialized);
        // The serial is padded to five digits: nickname Bob with serial 42 becomes Bob_00042.
        var identity = FormattableString.Invariant($"{nickname}_{serial:00000}");
        await SendAsync(stream, cipher,
            ChatPacket.Frame(909, Encoding.Latin1.GetBytes(identity + "\0")), token);
        // Queue status goes last, with the default of 1 of 1 available.
        await SendAsync(stream, cipher, BuildQueueStatus(), token);
        return (cipher, identity);
    }

    // Queue status: "9001 <available> of <total> available".
    internal static byte[] BuildQueueStatus(int total = 1, int available = 1)
        => ChatPacket.Frame(900,
            Encoding.ASCII.GetBytes(FormattableString.Invariant($"9001 {available} of {total} available\0")));

    internal static byte[] BuildLogin(string nickname, ConnectionType speed, ushort uploadPort = 0)
    {
        // Layout is the nickname, a NUL left by the zeroed array, then speed and port as
        // little-endian 16-bit values, so Bob gives 3+1+2+2 = 8 bytes. The size assumes Latin-1's
        // one byte per character.
        var login = new byte[nickname.Length + 5];
        Encoding.Latin1.GetBytes(nickname.AsSpan(), login);
        BinaryPrimitives.WriteUInt16LittleEndian(login.AsSpan(nickname.Length + 1), (ushort)speed);
        BinaryPrimitives.WriteUInt16LittleEndian(login.AsSpan(nickname.Length + 3), uploadPort);
        return ChatPacket.Frame(1001, login);
    }

    /// <summary>Reads a BuildLogin payload back; null when the name is not a wire name or the two
    /// values do not follow its NUL exactly.</summary>
    internal static (string Name, ConnectionType Speed, ushort Port)? ReadLogin(ReadOnlySpan<byte> payload) =>
        WpnDownload.ReadString(ref payload, out string name) && payload.Length == 4 && ChatUsername.IsWireName(name)
            ? (name, (ConnectionType)BinaryPrimitives.ReadUInt16LittleEndian(payload), BinaryPrimitives.ReadUInt16LittleEndian(payload[2..]))
            : null;

    /// <summary>
    /// A frame has a four-byte encrypted header, type then body length, both little-endian,
    /// followed by the body. A zero length reads nothing and leaves the receive cipher where it
    /// was.
    /// </summary>
    internal static async Task<(ushort Type, byte[] Body)> ReadFrameAsync(Stream stream, WinMxChatCipher cipher, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        cipher.Decrypt(header);
        var type = BinaryPrimitives.ReadUInt16LittleEndian(header);
        // Body length comes from an unsigned 16-bit field, so it is at most 65535 bytes.
        var body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
        await stream.ReadExactlyAsync(body, token);
        if (body.Length > 0) cipher.Decrypt(body);
        return (type, body);
    }

    // Directory payload: 8-byte users/limit header, then "name\0topic\0".
    internal static byte[] BuildChannelResult(WpnChannel room)
    {
        // Each string is NUL-terminated, the layout that DecodeChannel reads back.
        var text = Encoding.Latin1.GetBytes(room.Name + '\0' + room.Topic + '\0');
        var payload = new byte[8 + text.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, room.Users);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4), room.Limit);
        text.CopyTo(payload, 8);
        return ChatPacket.Frame(9102, payload);
    }

    internal static WpnChannel? DecodeChannel(ReadOnlySpan<byte> payload)
    {
        // Anything shorter cannot hold the header, a one-byte name and its NUL.
        if (payload.Length < 10) return null;
        var users = BinaryPrimitives.ReadUInt32LittleEndian(payload);
        var limit = BinaryPrimitives.ReadUInt32LittleEndian(payload[4..]);
        var text = payload[8..];
        var nameEnd = text.IndexOf((byte)0);
        // A name that is empty (NUL first) or has no NUL rejects the entry.
        if (nameEnd <= 0) return null;
        var name = Encoding.Latin1.GetString(text[..nameEnd]);
        // Room names are user data: reject control bytes and names that
        // RoomAddress.Endpoint cannot parse.
        if (name.Any(char.IsControl)) return null;
        // Called only for validation; the endpoint it returns is discarded.
        try { RoomAddress.Endpoint(name); } catch (FormatException) { return null; }
        text = text[(nameEnd + 1)..];
        var topicEnd = text.IndexOf((byte)0);
        // The topic may be empty but must end in a NUL; any bytes after it are ignored.
        if (topicEnd < 0) return null;
        return new WpnChannel(name, users, limit, Encoding.Latin1.GetString(text[..topicEnd]));
    }

    private static async Task SendAsync(Stream stream, WinMxChatCipher cipher, byte[] frame, CancellationToken token)
    {
        // Encrypts the caller's frame in place, so the buffer holds ciphertext once this returns.
        cipher.Encrypt(frame);
        await stream.WriteAsync(frame, token);
    }
}

// The server's anti-flood rules: at most 64 connections pending in total, and
// at most 8 from any one non-loopback source. Blocked addresses are refused.
internal sealed class WpnAdmissionGuard
{
    /// <summary>
    /// Every field below is read and written only while holding this lock.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<IPAddress, int> pending = [];
    /// <summary>
    /// SetBlocked replaces the whole set instead of editing it, normalising each address.
    /// </summary>
    private HashSet<IPAddress> blocked = [];
    private int total;
    /// <summary>
    /// Starts at the minimum so that the first refusal raises a warning.
    /// </summary>
    private long nextWarning = long.MinValue;

    internal void SetBlocked(IEnumerable<IPAddress> addresses)
    { lock (gate) blocked = addresses.Select(Normalize).ToHashSet(); }

    internal bool TryEnter(IPAddress address, out bool warn)
    {
        warn = false;
        address = Normalize(address);
        lock (gate)
        {
            if (blocked.Contains(address)) return false;
            pending.TryGetValue(address, out var count);
            // The total cap of 64 applies to every address; loopback is exempt only from the
            // per-address cap of 8.
            if (total >= 64 || (!IPAddress.IsLoopback(address) && count >= 8))
            {
                var now = Environment.TickCount64;
                // warn is true for at most one refusal per minute across all addresses; the other
                // refusals stay silent.
                if (now >= nextWarning)
                {
                    warn = true;
                    nextWarning = now + 60_000; // one notice per minute
                }
                return false;
            }
            // A missing entry reads as 0, so the first connection stores 1.
            pending[address] = count + 1;
            total++;
            return true;
        }
    }

    /// <summary>
    /// Must follow a TryEnter that returned true for the same address, or the lookup finds no entry
    /// and throws.
    /// </summary>
    internal void Leave(IPAddress address)
    {
        address = Normalize(address);
        lock (gate)
        {
            // Removes the entry on its last connection, so the dictionary holds only addresses
            // with pending connections.
            if (pending[address] == 1) pending.Remove(address);
            else pending[address]--;
            total--;
        }
    }

    private static IPAddress Normalize(IPAddress address)
        => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
}
