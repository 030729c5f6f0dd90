using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace WinMX.Core;

/// <summary>
/// The primary's side, on one port for TCP and UDP: other users' sessions log in to it, guests
/// join its room, sessions fetch its host's files, and other primaries that proved their UDP
/// endpoint get its room's listing. Advertised 127.0.0.1 with port 0 binds 127.0.0.1 on a port
/// the system picks, which Port gives.
/// </summary>
public sealed class WpnSupervisor : IAsyncDisposable
{
    private readonly UdpClient udp;
    private readonly WpnIncomingListener listener;
    private readonly WpnIncomingSecondaries secondaries;
    private readonly WpnIncomingPrimaryUdp endpointCheck = new();
    private readonly WpnPrimaryListingHistory history = new();
    private readonly WpnUpload hostUploads;
    private readonly IPAddress advertised;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task datagrams;
    private readonly object profileGate = new();
    private int stopped;

    /// <summary>
    /// Starts the node. With a room name it hosts that one room on its port; with a profile path
    /// the room's topic, welcome, limit and password are restored from that file and saved to it on
    /// each change; with a ban file the room's bans are kept in it across restarts. hostFiles are
    /// the host's own shared files, which sessions find, browse and fetch.
    /// </summary>
    public WpnSupervisor(IPAddress advertised, ushort port, string hostName, IReadOnlyList<SharedFile> hostFiles,
        string? roomName = null, string? profilePath = null, string? banFile = null,
        ConnectionType speed = ConnectionType.Unknown, int capacity = 200, Action<string>? diagnostic = null)
    {
        this.advertised = advertised;
        // TCP binds first: a port the system picks is then free of TCP listeners and connections,
        // which a port picked for UDP need not be.
        var tcp = new TcpListener(new IPEndPoint(advertised, port));
        tcp.Start();
        Port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        udp = new UdpClient(new IPEndPoint(advertised, Port));
        Identity = new WpnRecipient(hostName, BinaryPrimitives.ReadUInt32LittleEndian(advertised.GetAddressBytes()), (ushort)Port);
        secondaries = new WpnIncomingSecondaries(capacity);
        var files = WpnShareCatalog.Scan(hostFiles, CancellationToken.None, []);
        hostUploads = new WpnUpload(0, diagnostic, listen: false);
        hostUploads.SetFiles(files);
        secondaries.LocalLibrary = new(hostName, (ushort)speed, [.. files], hostUploads, (ushort)Port);
        if (roomName is not null)
        {
            var room = HostedRoom.OnSharedPort(roomName, hostName, (ushort)Port, banFile, diagnostic, allowRemote: true);
            if (profilePath is not null) KeepProfile(room, profilePath, diagnostic);
            Room = room;
        }
        datagrams = ReceiveDatagramsAsync(lifetime.Token);
        // Connections wait in the started listener's backlog until this accepts them.
        listener = new WpnIncomingListener(tcp, ServeAsync);
    }

    public int Port { get; }
    /// <summary>The host as sessions see it: its name, the advertised address and the port.</summary>
    public WpnRecipient Identity { get; }
    public HostedRoom? Room { get; }

    private sealed record RoomProfile(string Topic, string Welcome, uint ParticipantLimit, byte[]? PasswordHash);

    private void KeepProfile(HostedRoom room, string path, Action<string>? diagnostic)
    {
        if (File.Exists(path) && JsonSerializer.Deserialize<RoomProfile>(File.ReadAllText(path)) is { } saved)
        {
            room.RestoreProfile(saved.Topic, saved.Welcome, saved.PasswordHash);
            room.ParticipantLimit = saved.ParticipantLimit;
        }
        room.ProfileChanged += () =>
        {
            var (topic, welcome, hash) = room.ReadProfile();
            var profile = new RoomProfile(topic, welcome, room.ParticipantLimit, hash);
            try { lock (profileGate) File.WriteAllText(path, JsonSerializer.Serialize(profile)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { diagnostic?.Invoke($"The room profile could not be saved: {error.Message}"); }
        };
    }

    /// <summary>Routes each connection by its opening; a reverse transfer is closed.</summary>
    private Task ServeAsync(WpnIncomingHandshake.Service service, TcpClient client, byte[] block, CancellationToken token)
    {
        var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        return service switch
        {
            WpnIncomingHandshake.Service.SecondaryLogin => secondaries.ServeAsync(client.GetStream(), block, address,
                Identity, () => Room?.Describe(Room.AddressFor(advertised)), token),
            WpnIncomingHandshake.Service.HostedRoom when Room is not null => Room.ServeSharedConnectionAsync(client, block, token),
            WpnIncomingHandshake.Service.DirectUpload => hostUploads.ServeAfterGreetingAsync(client, address, token),
            WpnIncomingHandshake.Service.PrimaryPeer => ServePrimaryAsync(client.GetStream(), block, address, token),
            _ => Task.CompletedTask,
        };
    }

    /// <summary>
    /// Another primary gets the room's listing only when its address passed the UDP check just
    /// before; the listing goes to the UDP endpoint that passed it.
    /// </summary>
    private async Task ServePrimaryAsync(Stream stream, byte[] block, IPAddress address, CancellationToken token)
    {
        var cipher = new WinMxChatCipher();
        await stream.WriteAsync(cipher.CreatePrimaryServerReply(block), token);
        if (endpointCheck.TakeAdmission(address, Environment.TickCount64) is not { } requester) return;
        await WpnRoomAdvertisement.ServeVerifiedPeerAsync(stream, cipher, requester, () => Room, history,
            async (endpoint, packet, cancellation) => await udp.SendAsync(packet, endpoint, cancellation), token);
    }

    /// <summary>Answers each datagram of the UDP check, encrypted as it came, until stopped.</summary>
    private async Task ReceiveDatagramsAsync(CancellationToken token)
    {
        while (true)
        {
            var datagram = await udp.ReceiveAsync(token);
            WpnUdpCipher.Decrypt(datagram.Buffer);
            if (endpointCheck.Receive(datagram.RemoteEndPoint, datagram.Buffer, Environment.TickCount64) is not { } reply)
                continue;
            WpnUdpCipher.Encrypt(reply);
            await udp.SendAsync(reply, datagram.RemoteEndPoint, token);
        }
    }

    /// <summary>Stops the listener, the room and the uploads; calls after the first do nothing.</summary>
    public async ValueTask StopAsync()
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        lifetime.Cancel();
        await listener.StopAsync(keepRoomSessions: false);
        try { await datagrams; }
        catch (Exception error) when (error is OperationCanceledException or SocketException) { }
        udp.Dispose();
        Room?.Dispose();
        hostUploads.Dispose();
        lifetime.Dispose();
    }

    public ValueTask DisposeAsync() => StopAsync();
}
