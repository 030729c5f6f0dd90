/*
 * Runs a supervisor node on loopback with a shared host file and a hosted room, whose profile and
 * ban files live in a temporary folder. Two sessions, alice and bob, log in to the node, and alice
 * publishes a file of her own. Every session event goes into that session's unbounded channel.
 * Tests read the next event of the type they expect, so waits are bounded and unrelated events are
 * skipped. One test replaces the node with a restarted one reading the same files, and disposal
 * stops whichever node is current.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using PeerCache;

namespace WinMX.Core.Tests;

/// <summary>A node on 127.0.0.1 with a room and a host file, and two sessions logged in to it.</summary>
public sealed class SupervisorTests : IAsyncLifetime
{
    /// <summary>
    /// Default wait for any event, download or UDP reply before the test fails.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);
    private readonly string dir = Directory.CreateTempSubdirectory("wpn-node-").FullName;
    private readonly Dictionary<WpnSession, Channel<object>> inboxes = [];
    /// <summary>
    /// Listen loops of the sessions, awaited at disposal with their exceptions ignored because
    /// disposing a session ends its loop.
    /// </summary>
    private readonly List<Task> listening = [];
    private WpnSupervisor node = null!;
    private WpnSession alice = null!, bob = null!;
    private byte[] hostData = [], aliceData = [];

    private string ProfilePath => Path.Combine(dir, "room.json");
    private string BanPath => Path.Combine(dir, "bans.txt");

    public async Task InitializeAsync()
    {
        // Random contents, so a download is correct only if every byte matches.
        hostData = Write("host", "Host Song.mp3", 50_000);
        aliceData = Write("alice", "Alice Tune.mp3", 70_000);
        node = new WpnSupervisor(IPAddress.Loopback, 0, "host", SharedLibrary.Scan([Path.Combine(dir, "host")]).Files,
            "Lobby", ProfilePath, BanPath);
        alice = await ConnectAsync("alice");
        bob = await ConnectAsync("bob");
        await alice.PublishSharedFilesAsync(SharedLibrary.Scan([Path.Combine(dir, "alice")]).Files);
    }

    /// <summary>
    /// Sessions close first, then the node stops, and only then are the listen loops awaited and
    /// the folder removed.
    /// </summary>
    public async Task DisposeAsync()
    {
        alice.Dispose();
        bob.Dispose();
        await node.StopAsync();
        foreach (var task in listening) try { await task; } catch (Exception) { }
        Directory.Delete(dir, true);
    }

    private byte[] Write(string folder, string name, int length)
    {
        byte[] data = new byte[length];
        Random.Shared.NextBytes(data);
        Directory.CreateDirectory(Path.Combine(dir, folder));
        File.WriteAllBytes(Path.Combine(dir, folder, name), data);
        return data;
    }

    /// <summary>Logs in with a listening upload port, every event going to the session's inbox.</summary>
    private async Task<WpnSession> ConnectAsync(string name)
    {
        // Binding to port 0 yields a free loopback port, which the session is given as its upload
        // port.
        using var probe = new Socket(SocketType.Stream, ProtocolType.Tcp);
        probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // The node is given as the reserve primary, and the status callback is ignored.
        var session = await WpnSession.ConnectAsync("127.0.0.1", 1, name, ConnectionType.Cable, _ => { }, CancellationToken.None,
            uploadPort: (ushort)((IPEndPoint)probe.LocalEndPoint!).Port,
            reserves: [new PrimaryPeer(new IPEndPoint(IPAddress.Loopback, node.Port), (ushort)node.Port, 1)]);
        // The inbox and handlers exist before ListenAsync starts, so no event can arrive without a
        // channel to take it.
        var inbox = inboxes[session] = Channel.CreateUnbounded<object>();
        session.PrivateMessage += message => inbox.Writer.TryWrite(message);
        // Delivery notices are queued as a recipient and status tuple, which NextAsync matches by
        // that tuple type.
        session.DeliveryNotice += (recipient, status) => inbox.Writer.TryWrite((recipient, status));
        session.LookupReply += lookup => inbox.Writer.TryWrite(lookup);
        session.SearchResult += result => inbox.Writer.TryWrite(result);
        listening.Add(session.ListenAsync());
        return session;
    }

    /// <summary>The session's next event of type T, skipping others; cancelled after wait.</summary>
    private async Task<T> NextAsync<T>(WpnSession session, TimeSpan? wait = null)
    {
        // Each call has its own deadline; when it passes, ReadAsync throws
        // OperationCanceledException, which the ignore test uses to prove silence.
        using var deadline = new CancellationTokenSource(wait ?? Limit);
        while (true)
            if (await inboxes[session].Reader.ReadAsync(deadline.Token) is T item) return item;
    }

    [Fact]
    public async Task PrivateMessagesTravelBothWaysWithTheirSentNotice()
    {
        await alice.SendPrivateAsync(bob.Identity, "hi bob");
        var received = await NextAsync<WpnPrivateMessage>(bob);
        Assert.Equal((alice.Identity, "hi bob"), (received.Sender, received.Text));
        Assert.Equal((bob.Identity, "SENT"), await NextAsync<(WpnRecipient, string)>(alice));
        await bob.SendPrivateAsync(alice.Identity, "hi alice");
        Assert.Equal("hi alice", (await NextAsync<WpnPrivateMessage>(alice)).Text);
        Assert.Equal((alice.Identity, "SENT"), await NextAsync<(WpnRecipient, string)>(bob));

        // Same address and port as bob but a different name, so the node reports the user as not
        // found.
        var absent = bob.Identity with { Name = "carol_00009" };
        await alice.SendPrivateAsync(absent, "anyone?");
        Assert.Equal((absent, "User not found"), await NextAsync<(WpnRecipient, string)>(alice));

        var ignored = new WpnIgnoredUsers();
        ignored.Set([alice.Identity.Name]);
        bob.SetIgnoredUsers(ignored);
        // Once bob ignores alice, neither the message nor a sent notice reaches either inbox
        // within 500 ms.
        await alice.SendPrivateAsync(bob.Identity, "ignored");
        var quiet = TimeSpan.FromMilliseconds(500);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NextAsync<object>(bob, quiet));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NextAsync<object>(alice, quiet));
    }

    [Fact]
    public async Task WhoisAndBrowseAreAnsweredByTheUserOrForTheHostByTheNode()
    {
        await bob.RequestLookupAsync(alice.Identity, browse: true);
        var entry = await NextAsync<WpnLookup>(bob);
        Assert.Equal((alice.Identity, (ushort)7100, "Alice Tune.mp3", 70_000u), (entry.Recipient, entry.Type, entry.Text, entry.Number));
        // The browse answer ends with a record of type 7110 after the file entries.
        Assert.Equal(7110, (await NextAsync<WpnLookup>(bob)).Type);
        // Restricted, alice's own session answers with no files, where the node still holds one.
        alice.RestrictUploadsTo([]);
        await bob.RequestLookupAsync(alice.Identity, browse: false);
        var whois = await NextAsync<WpnLookup>(bob);
        Assert.Equal((alice.Identity, ChatCommand.WhoisReply), (whois.Recipient, whois.Type));
        Assert.Contains("Connection: Cable", whois.Text);
        Assert.Contains("Shared files: 0", whois.Text);

        // The node answers lookups for its own identity, reporting its one host file.
        await alice.RequestLookupAsync(node.Identity, browse: false);
        Assert.Contains("Shared files: 1", (await NextAsync<WpnLookup>(alice)).Text);
        await alice.RequestLookupAsync(node.Identity, browse: true);
        var hostEntry = await NextAsync<WpnLookup>(alice);
        Assert.Equal((node.Identity, "Host Song.mp3"), (hostEntry.Recipient, hostEntry.Text));
        Assert.Equal(7110, (await NextAsync<WpnLookup>(alice)).Type);
        // An unknown name on the node gets a not-found lookup reply.
        await alice.RequestLookupAsync(node.Identity with { Name = "nobody" }, browse: false);
        Assert.Equal(ChatCommand.UserLookupNotFound, (await NextAsync<WpnLookup>(alice)).Type);
    }

    [Fact]
    public async Task SearchFindsTheOtherUsersAndTheHostsFilesAndBothDownload()
    {
        // With Any, song matches the host file and tune matches alice's, so exactly two results
        // arrive.
        await bob.SearchAsync(bob.NewSearchId(), "song tune", WpnSearchMode.Any);
        var found = new Dictionary<string, WpnLookup>();
        for (int count = 0; count < 2; count++)
        {
            var file = (await NextAsync<WpnSearchResult>(bob)).File;
            // Results are keyed by owner because their arrival order is not fixed.
            found[file.Recipient.Name] = file;
        }
        Assert.Equal("Host Song.mp3", found[node.Identity.Name].Text);
        Assert.Equal("Alice Tune.mp3", found[alice.Identity.Name].Text);

        foreach (var (owner, data) in new[] { (node.Identity.Name, hostData), (alice.Identity.Name, aliceData) })
        {
            string destination = Path.Combine(dir, owner + ".got");
            // No retries, and the wait is bounded, so a failed transfer fails the test at once.
            await bob.DownloadAsync(found[owner], destination, maxRetries: 0).WaitAsync(Limit);
            Assert.Equal(data, File.ReadAllBytes(destination));
        }
    }

    [Fact]
    public async Task RenameKeepsTheSerialAndSessionsListTheRoom()
    {
        // The last six characters of the generated name are kept across the rename.
        string serial = bob.Identity.Name[^6..];
        await bob.RenameAsync("robert", ConnectionType.Dsl);
        // The new name is the chosen base, three digits, then the kept serial.
        Assert.Matches("^robert[0-9]{3}" + serial + "$", bob.Identity.Name);
        await alice.SendPrivateAsync(bob.Identity, "hi robert");
        Assert.Equal("hi robert", (await NextAsync<WpnPrivateMessage>(bob)).Text);

        var rooms = await alice.FetchChannelsAsync(CancellationToken.None);
        // The node's room is the only one listed, named by its address as seen from loopback.
        Assert.Equal(node.Room!.AddressFor(IPAddress.Loopback), Assert.Single(rooms).Name);
    }

    [Fact]
    public async Task TheCacheLeadsPastADeadPrimaryToTheNodesRoomAndAnUnreachableCacheIsAnIOException()
    {
        // The socket is bound but never listens, so its port refuses connections.
        using var dead = new Socket(SocketType.Stream, ProtocolType.Tcp);
        dead.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        int deadPort = ((IPEndPoint)dead.LocalEndPoint!).Port;
        // The cache lists the dead primary before the node; the browser must move past it to find
        // the room.
        await using (var cache = new PeerCacheServer(IPAddress.Loopback, 0, [
            new PrimaryPeer(new IPEndPoint(IPAddress.Loopback, deadPort), (ushort)deadPort, 1),
            new PrimaryPeer(new IPEndPoint(IPAddress.Loopback, node.Port), (ushort)node.Port, 1)]))
        {
            var rooms = await WpnChannelBrowser.FetchViaCacheAsync("127.0.0.1", cache.Port, CancellationToken.None);
            Assert.Equal(node.Room!.AddressFor(IPAddress.Loopback), Assert.Single(rooms).Name);
        }
        // Asking the dead port for a cache listing throws IOException instead of returning an
        // empty list.
        await Assert.ThrowsAsync<IOException>(() => PeerCacheClient.FetchAsync("127.0.0.1", deadPort, CancellationToken.None));
    }

    [Fact]
    public async Task TheRoomOnTheNodePortIsListedOnlyToAPrimaryThatPassedTheUdpCheck()
    {
        // The node's port greets with the same first byte as the listener's prompt.
        Assert.Equal(0x31, await ConnectionProbe.ReadGreetingAsync("127.0.0.1", node.Port, CancellationToken.None));
        using (var owner = await HostedRoomTests.Client.JoinAsync(node.Room!, "host", port: node.Port))
        {
            // The topic is 300 characters, longer than the room listing carries.
            await owner.SayAsync("/topic " + new string('x', 300));
            Assert.NotNull(await owner.WaitAsync(300, "xxx"));
            await owner.SayAsync("/setlimit 12");
            Assert.NotNull(await owner.WaitAsync(210, "Room capacity set to 12."));
            using var guest = await HostedRoomTests.Client.JoinAsync(node.Room!, "carol", port: node.Port);
            Assert.NotNull(await guest.WaitAsync(0x66));
            await owner.SayAsync("/ban carol");
            Assert.NotNull(await guest.WaitAsync(210, "You were banned."));
        }
        // A node started again takes the topic and limit from the saved profile and the bans from its file.
        await node.StopAsync();
        // A new node with no shared files reads the same profile and ban files.
        node = new WpnSupervisor(IPAddress.Loopback, 0, "host", [], "Lobby", ProfilePath, BanPath);
        Assert.Equal(12u, node.Room!.ParticipantLimit);
        // dave joins from the same loopback address that carol was banned from and is refused.
        using (var banned = await HostedRoomTests.Client.JoinAsync(node.Room, "dave", port: node.Port))
            Assert.NotNull(await banned.WaitAsync(210, "You were banned."));
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var nodeUdp = new IPEndPoint(IPAddress.Loopback, node.Port);
        async ValueTask<byte[]> Exchange(byte[] packet)
        {
            await udp.SendAsync(packet, nodeUdp);
            return (await udp.ReceiveAsync().WaitAsync(Limit)).Buffer;
        }
        // The UDP exchange goes to the same port number as the node's TCP listener.
        Assert.Equal((byte)'D', await WpnPrimaryUdp.ExchangePeerAsync(Exchange, 1, WpnPrimaryUdp.CreateLegacyKey(), 6699));

        // Dials the node, reads its greeting byte, sends a key block and sets up the cipher from
        // the 16-byte reply.
        async Task<(TcpClient, NetworkStream, WinMxChatCipher)> DialAsync()
        {
            var tcp = new TcpClient(AddressFamily.InterNetwork);
            await tcp.ConnectAsync(IPAddress.Loopback, node.Port);
            var (stream, cipher, reply) = (tcp.GetStream(), new WinMxChatCipher(), new byte[16]);
            await stream.ReadExactlyAsync(new byte[1]);
            await stream.WriteAsync(WinMxChatCipher.CreateKeyBlock(80));
            await stream.ReadExactlyAsync(reply);
            cipher.AcceptPrimaryReply(reply);
            return (tcp, stream, cipher);
        }
        var (verified, stream, cipher) = await DialAsync();
        using (verified)
        {
            byte[] request = WpnPrimaryRequest.CreateChannelList(IPAddress.Loopback,
                (ushort)((IPEndPoint)udp.Client.LocalEndPoint!).Port, 6699, 7);
            cipher.Encrypt(request);
            await stream.WriteAsync(request);
            byte[] packet = (await udp.ReceiveAsync().WaitAsync(Limit)).Buffer;
            WpnUdpCipher.Decrypt(packet);
            var listing = WpnPrimaryUdp.ReadRoomReply(packet, IPAddress.Loopback, 7);
            Assert.Equal(node.Room!.AddressFor(IPAddress.Loopback), listing?.Name);
            // The topic is cut so that the seven-character prefix plus 223 characters makes 230.
            Assert.Equal("[WM4U] " + new string('x', 223), listing?.Topic);
        }
        // The check admits one connection; the next is closed after the key exchange.
        var (skipped, skippedStream, _) = await DialAsync();
        using (skipped)
            Assert.Equal(0, await skippedStream.ReadAsync(new byte[1]).AsTask().WaitAsync(Limit));
    }
}
