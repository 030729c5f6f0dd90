/*
 * Tests a hosted chat room by joining it as real guests over loopback: chat, commands, renames,
 * kicks, bans, join refusals, shared-port serving and LAN listing. Client performs the room's
 * handshake: it reads the 0x31 prompt, exchanges cipher blocks and sends a join packet. It then
 * reads frames until it sees a wanted type and text. Every frame passes through the same cipher in
 * order, including skipped ones. Tests assert the packets each guest sees and the room's counters
 * and files.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core.Tests;

public class HostedRoomTests
{
    /// <summary>A room guest speaking through the project's cipher and join packet.</summary>
    internal sealed class Client : IDisposable
    {
        /// <summary>
        /// Created unconnected. JoinAsync connects it and sets stream, so stream is only valid
        /// after JoinAsync.
        /// </summary>
        private readonly TcpClient tcp = new();
        private readonly WinMxChatCipher cipher = new();
        private NetworkStream stream = null!;

        internal static async Task<Client> JoinAsync(HostedRoom room, string name, string? password = null,
            int? port = null, uint route = 0)
        {
            var client = new Client();
            await client.tcp.ConnectAsync(IPAddress.Loopback, port ?? room.Port);
            client.stream = client.tcp.GetStream();
            var prompt = new byte[1];
            await client.stream.ReadExactlyAsync(prompt);
            Assert.Equal(0x31, prompt[0]);
            await client.stream.WriteAsync(client.cipher.CreateClientBlock());
            var reply = new byte[16];
            await client.stream.ReadExactlyAsync(reply);
            client.cipher.AcceptServerBlock(reply);
            // The join names the room by its address for loopback. A password is appended after a
            // single space.
            var address = room.AddressFor(IPAddress.Loopback);
            await client.SendAsync(ChatPacket.Join(password is null ? address : address + " " + password, name,
                ConnectionType.Cable, route, 6699));
            return client;
        }

        internal async Task SendAsync(byte[] frame)
        {
            cipher.Encrypt(frame);
            await stream.WriteAsync(frame);
        }

        internal Task SayAsync(string line) =>
            SendAsync(ChatPacket.Frame(200, Encoding.Latin1.GetBytes(line + "\0")));

        /// <summary>
        /// Skips packets until one of the type whose payload (NULs shown as '|') contains text;
        /// null when the room closes the connection first.
        /// </summary>
        internal async Task<string?> WaitAsync(ushort type, string text = "")
        {
            // Five seconds suits a local room. A timeout throws OperationCanceledException, which
            // is not caught here, so it fails the test rather than returning null.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                while (true)
                {
                    var header = new byte[4];
                    await stream.ReadExactlyAsync(header, deadline.Token);
                    // A header is the type in its first two bytes and the payload length in the
                    // next two, both little-endian, read after decryption.
                    cipher.Decrypt(header);
                    var payload = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
                    await stream.ReadExactlyAsync(payload, deadline.Token);
                    // Skipped packets are decrypted too, so the cipher stays in step with the
                    // room.
                    cipher.Decrypt(payload);
                    var seen = Encoding.Latin1.GetString(payload).Replace('\0', '|');
                    if (BinaryPrimitives.ReadUInt16LittleEndian(header) == type && seen.Contains(text)) return seen;
                }
            }
            catch (IOException) { return null; }
        }

        /// <summary>True when the room closes the connection without accepting a join.</summary>
        internal async Task<bool> RefusedAsync() => await WaitAsync(0x66) is null;

        public void Dispose() => tcp.Dispose();
    }

    [Fact]
    public async Task GuestsChatUseCommandsRenameAndLeave()
    {
        using var room = new HostedRoom("Lobby", "host", allowRemote: false);
        // The room answers a probe with the same 0x31 prompt that Client expects.
        Assert.Equal(0x31, await ConnectionProbe.ReadGreetingAsync("127.0.0.1", room.Port, CancellationToken.None));

        using var host = await Client.JoinAsync(room, "host");
        Assert.NotNull(await host.WaitAsync(0x66));
        // Each WaitAsync skips earlier packets, so these checks must follow the order in which the
        // room sends them.
        Assert.NotNull(await host.WaitAsync(114, "host|"));
        Assert.NotNull(await host.WaitAsync(300, "SyleVio Test Room"));
        Assert.NotNull(await host.WaitAsync(210, "This is a test motto."));

        // The newcomer gets the member list (114) and the members already in the room get a join
        // packet (110).
        using var bob = await Client.JoinAsync(room, "bob");
        Assert.NotNull(await bob.WaitAsync(114, "host|"));
        Assert.NotNull(await host.WaitAsync(110, "bob|"));
        // The host's join carried no route, so it is told in words too.
        Assert.NotNull(await host.WaitAsync(210, "bob has joined the room."));

        await bob.SayAsync("hello all");
        Assert.NotNull(await host.WaitAsync(201, "bob|hello all|"));
        // Chat is echoed to the speaker too, as type 201 with name and line.
        Assert.NotNull(await bob.WaitAsync(201, "bob|hello all|"));
        await bob.SayAsync("/me waves");
        Assert.NotNull(await host.WaitAsync(203, "bob|waves|"));
        await bob.SayAsync("/msg host psst");
        Assert.NotNull(await host.WaitAsync(210, "[Private from bob] psst"));
        await bob.SayAsync("/help");
        Assert.NotNull(await bob.WaitAsync(210, "Commands: /me"));

        await host.SayAsync("/topic Fresh topic");
        Assert.NotNull(await bob.WaitAsync(300, "Fresh topic"));
        await host.SayAsync("/setmotd Be kind");
        Assert.NotNull(await bob.WaitAsync(210, "Be kind"));
        // The profile holds topic, message of the day and a third item, which is null here.
        Assert.Equal(("Fresh topic", "Be kind", (byte[]?)null), room.ReadProfile());

        await bob.SendAsync(ChatPacket.KeepAlive());
        // The keep-alive is answered with a keep-alive.
        Assert.NotNull(await bob.WaitAsync(ChatPacket.KeepAliveType));

        await bob.SendAsync(ChatPacket.Rename("robert", ConnectionType.Cable, 0, 0));
        Assert.NotNull(await host.WaitAsync(116, "robert|"));
        Assert.NotNull(await host.WaitAsync(210, "bob has changed their username to robert."));

        // The part names the guest as renamed.
        bob.Dispose();
        // Closing bob's socket is the leave. The room then counts one present and two accepted
        // joins in total.
        Assert.NotNull(await host.WaitAsync(115, "robert|"));
        Assert.Equal(1u, room.ParticipantCount);
        Assert.Equal(2, room.AcceptedJoins);
    }

    [Fact]
    public async Task OperatorKicksAndBansPersistInTheBanFile()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var banFile = Path.Combine(directory.FullName, "bans.txt");
            using (var room = new HostedRoom("Lobby", "host", false, banFile: banFile))
            {
                using var host = await Client.JoinAsync(room, "host");
                // Bob gives a route, so carol's join reaches him only as a join packet.
                using var bob = await Client.JoinAsync(room, "bob", route: 0x0100007F);
                Assert.NotNull(await bob.WaitAsync(210, "This is a test motto."));
                using var carol = await Client.JoinAsync(room, "carol");
                Assert.NotNull(await bob.WaitAsync(110, "carol|"));

                await host.SayAsync("/op bob");
                // The exact text shows the 210 notice is the only payload field, ended by a NUL
                // shown as '|'.
                Assert.Equal("bob has been added to admin.|", await bob.WaitAsync(210));
                await bob.SayAsync("/kick carol");
                Assert.NotNull(await carol.WaitAsync(210, "You were kicked."));
                // A kicked guest gets the notice and then the connection is closed.
                Assert.True(await carol.RefusedAsync());
                Assert.NotNull(await host.WaitAsync(115, "carol|"));

                // A kick doesn't stop rejoining. Only a ban does.
                using var back = await Client.JoinAsync(room, "carol");
                Assert.NotNull(await back.WaitAsync(0x66));
                await host.SayAsync("/ban carol");
                Assert.NotNull(await back.WaitAsync(210, "You were banned."));
                Assert.True(await back.RefusedAsync());
                // The ban file stores the guest's address, one per line, not the name.
                Assert.Equal(["127.0.0.1"], File.ReadAllLines(banFile));

                using var again = await Client.JoinAsync(room, "carol");
                Assert.NotNull(await again.WaitAsync(210, "You were banned."));
                Assert.True(await again.RefusedAsync());
            }
            // A new room reading the same file refuses even a new name, so bans outlive the room
            // object.
            using var reopened = new HostedRoom("Lobby", "host", false, banFile: banFile);
            using var refused = await Client.JoinAsync(reopened, "dave");
            Assert.NotNull(await refused.WaitAsync(210, "You were banned."));
            Assert.True(await refused.RefusedAsync());
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task JoinsAreRefusedForTakenNamesPasswordAndLimit()
    {
        using var room = new HostedRoom("Lobby", "host", allowRemote: false);
        using var host = await Client.JoinAsync(room, "host");
        Assert.NotNull(await host.WaitAsync(0x66));

        // Names are compared without regard to case, so HOST clashes with host.
        using (var twin = await Client.JoinAsync(room, "HOST"))
        {
            Assert.NotNull(await twin.WaitAsync(210, "Username already in use."));
            Assert.True(await twin.RefusedAsync());
        }
        // Colour codes alone leave no name.
        using (var blank = await Client.JoinAsync(room, "#c2#"))
            Assert.True(await blank.RefusedAsync());

        await host.SayAsync("/setpassword secret");
        Assert.NotNull(await host.WaitAsync(210, "Room password set."));
        // With a password set, a join without one or with the wrong one is closed.
        using (var none = await Client.JoinAsync(room, "dave"))
            Assert.True(await none.RefusedAsync());
        using (var wrong = await Client.JoinAsync(room, "dave", "wrong"))
            Assert.True(await wrong.RefusedAsync());

        await host.SayAsync("/setlimit 5");
        Assert.NotNull(await host.WaitAsync(210, "Room capacity set to 5."));
        // The limit counts the host, so four guests fill the five places.
        var guests = new List<Client>();
        try
        {
            foreach (var name in new[] { "dave", "erin", "frank", "gina" })
            {
                guests.Add(await Client.JoinAsync(room, name, "secret"));
                Assert.NotNull(await guests[^1].WaitAsync(0x66));
            }
            using var sixth = await Client.JoinAsync(room, "hank", "secret");
            Assert.True(await sixth.RefusedAsync());
            // The refused sixth leaves the count at five.
            Assert.Equal(5u, room.ParticipantCount);
        }
        finally
        {
            guests.ForEach(guest => guest.Dispose());
        }
    }

    [Fact]
    public async Task SharedPortRoomSendsItsServerVersion()
    {
        // A shared-port room opens no listener of its own. The test listener stands in for the
        // shared one and hands connections over.
        using var room = HostedRoom.OnSharedPort("Lobby", "host", 8080, serverVersion: "Room server 1.0");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var connecting = Client.JoinAsync(room, "bob", port: ((IPEndPoint)listener.LocalEndpoint).Port);
            using var served = await listener.AcceptTcpClientAsync();
            // As the primary's shared listener routes block 87.
            _ = WpnIncomingHandshake.DispatchAsync(served.GetStream(),
                (_, _, key, token) => room.ServeSharedConnectionAsync(served, key, token), CancellationToken.None);
            using var bob = await connecting;
            // The server version reaches the guest in a 210 notice.
            Assert.NotNull(await bob.WaitAsync(210, "Room server 1.0"));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task ListOnLanAnswersDirectoryRequestsWithThePublicAddress()
    {
        var visible = false;
        using var room = HostedRoom.OnSharedPort("Lobby", "host", 8080, allowRemote: true);
        // Both delegates are called again for each request, so switching visible takes effect
        // without re-listing.
        room.ListOnLan(() => IPAddress.Parse("10.0.0.1"), () => visible);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var lan = new IPEndPoint(IPAddress.Loopback, LanRooms.Port);

        await udp.SendAsync(ChatPacket.Frame(9101, new byte[4]), lan);
        // While hidden, the room sends no reply at all, so the receive is cancelled after 300 ms.
        using (var quiet = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => udp.ReceiveAsync(quiet.Token).AsTask());

        visible = true;
        await udp.SendAsync(ChatPacket.Frame(9101, new byte[4]), lan);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var answer = (await udp.ReceiveAsync(deadline.Token)).Buffer;
        Assert.Equal(9102, BinaryPrimitives.ReadUInt16LittleEndian(answer));
        var entry = WpnChannelBrowser.DecodeChannel(answer.AsSpan(4));
        // The listing carries the public address from the delegate with the room's port 8080, not
        // the loopback address it was asked on.
        Assert.Equal(RoomAddress.ForEndpoint("Lobby", new IPEndPoint(IPAddress.Parse("10.0.0.1"), 8080)), entry?.Name);
    }
}
