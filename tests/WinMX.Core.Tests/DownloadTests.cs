/*
 * Tests downloading files from peers and answering as an uploader, using real loopback sockets and
 * temporary files. Each test makes its own temp folder, deleted by Dispose. Source writes random
 * bytes to disk and describes them both as a share entry and as a lookup, so one WpnUpload can
 * serve what WpnDownload asks for. FakePrimary stands in for the primary peer: it runs the sign-in
 * exchange that WpnSession.ConnectAsync expects and then trades encrypted frames with the session.
 * Progress goes into lists through Sink, so tests can assert every report in order.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core.Tests;

public sealed class DownloadTests : IDisposable
{
    /// <summary>
    /// The source every lookup names. Its handle text is "0100007F1A2B", which the ReadEndpoint
    /// test builds its offers around.
    /// </summary>
    private static readonly WpnRecipient Alice = new("alice", 0x0100007F, 6699);
    /// <summary>
    /// One deadline for every awaited network step, so a hung exchange fails the test instead of
    /// stalling the run.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);
    private readonly string dir = Directory.CreateTempSubdirectory("wpn-download-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private static byte[] Latin1(string text) => Encoding.Latin1.GetBytes(text);
    private static WpnLookup Lookup(string path, uint size) => new(Alice, 7100, path, size, new string('A', 40));
    /// <summary>
    /// Same layout as the handle, login, path offer strings, each ended by a NUL, followed by three
    /// zero bytes, which Confirm accepts so the uploader expects bob.
    /// </summary>
    private static byte[] Request(string login, string path) => [.. Latin1($"{Alice.Handle}\0{login}\0{path}\0"), 0, 0, 0];

    /// <summary>
    /// A file hash plus the size is what ties a download to a saved partial.
    /// </summary>
    private (byte[] Data, WpnShareEntry Entry, WpnLookup File) Source(int length)
    {
        byte[] data = new byte[length];
        Random.Shared.NextBytes(data);
        string path = Path.Combine(dir, "source.bin");
        File.WriteAllBytes(path, data);
        using FileStream stream = File.OpenRead(path);
        var entry = new WpnShareEntry("source.bin", "music\\source.bin", WpnFileHash.Compute(stream), (uint)length, path);
        byte[] size = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)length);
        // The lookup hash is the share hash followed by the size as little-endian hex. For 200 000
        // bytes (0x00030D40) that is "400D0300".
        return (data, entry, Lookup(entry.WirePath, entry.Size) with { Hash = entry.Hash + Convert.ToHexString(size) });
    }

    /// <summary>A listening uploader sharing entry; final completes with its last status report.</summary>
    private static WpnUpload Uploader(WpnShareEntry entry, out Task<WpnUploadStatus> final)
    {
        var last = new TaskCompletionSource<WpnUploadStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first inactive status sets the result. TrySetResult ignores any later ones, and
        // RunContinuationsAsynchronously keeps the test's continuation off the uploader's
        // reporting thread.
        var uploader = new WpnUpload(0, null, status => { if (!status.IsActive) last.TrySetResult(status); });
        uploader.SetFiles([entry]);
        final = last.Task;
        return uploader;
    }

    [Fact]
    public async Task ReceiveAsync_ResumesByAskingOnlyTheMissingRange()
    {
        var (data, entry, file) = Source(200_000);
        using var uploader = Uploader(entry, out var final);
        // The uploader serves a transfer only after the request has been confirmed for that login
        // and path.
        Assert.NotNull(uploader.Confirm(Request("bob", entry.WirePath)));
        string destination = Path.Combine(dir, "got.bin");
        // Seeds the partial file with the first 120 000 bytes, so the download must fetch only the
        // last 80 000.
        File.WriteAllBytes(WpnDownload.PartialPath(file, destination)!, data[..120_000]);
        var reports = new List<uint>();

        await WpnDownload.ReceiveAsync(new IPEndPoint(IPAddress.Loopback, uploader.Port), "bob", file, destination,
            default, new Sink<uint>(reports.Add), new()).WaitAsync(Limit);

        Assert.Equal(data, File.ReadAllBytes(destination));
        Assert.False(File.Exists(WpnDownload.PartialPath(file, destination)));
        // The first report already counts the resumed bytes, so it is above 120 000 and not the
        // size of the first chunk alone.
        Assert.True(reports[0] > 120_000);
        Assert.Equal(200_000u, reports[^1]);
        var status = await final.WaitAsync(Limit);
        Assert.True(status.IsComplete);
        // The uploader sent only the missing range: 200 000 − 120 000 = 80 000 bytes.
        Assert.Equal(80_000ul, status.BytesSent);
    }

    [Fact]
    public async Task ReceiveReverseAsync_TakesWhatSendReverseAsyncPushesAtTheRateLimit()
    {
        var (data, entry, file) = Source(60_000);
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The uploader connects to the downloader here, reversing the usual direction, and both
        // ends come from one loopback accept.
        using var uploaderEnd = new TcpClient(AddressFamily.InterNetwork);
        Task connecting = uploaderEnd.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using TcpClient downloaderEnd = await listener.AcceptTcpClientAsync();
        await connecting;
        using var deadline = new CancellationTokenSource(Limit);
        NetworkStream stream = downloaderEnd.GetStream();
        // Our upload listener greets and reads the SEND line before handing the stream on.
        await stream.WriteAsync("1"u8.ToArray());
        // The push starts before the offer is read so that the two ends can run their exchange
        // concurrently.
        Task<bool> push = WpnUpload.SendReverseAsync(uploaderEnd.GetStream(), "alice", entry, deadline);
        var (name, path, size) = (await WpnUpload.ReadReverseOfferAsync(stream, entry.WirePath, deadline.Token))!.Value;
        // The offer's name, path and size must match the lookup. IPAddress.Any stands for the
        // source address here and loopback for the offer's.
        Assert.True(WpnDownload.MatchesReverse(file, IPAddress.Any, IPAddress.Loopback, name, path, size));
        string destination = Path.Combine(dir, "got.bin");
        var clock = Stopwatch.StartNew();

        // 100 000 B/s paces 20 000-byte chunks 0.2 s apart: three take at least 0.4 s.
        await WpnDownload.ReceiveReverseAsync(stream, file, destination, deadline.Token, null, new() { BytesPerSecond = 100_000 });

        // 0.35 s rather than 0.4 s leaves room for timer slack while still proving the pacing took
        // effect.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.35), clock.Elapsed.ToString());
        Assert.True(await push);
        Assert.Equal(data, File.ReadAllBytes(destination));
    }

    /// <summary>
    /// Each case breaks one part of the source's answer: the greeting, the file size, or the range
    /// end in the last four bytes of the 8-byte echo.
    /// </summary>
    [Theory]
    [InlineData("2", "1000", 1000u)]
    [InlineData("1", "1001", 1000u)]
    [InlineData("1", "1000", 999u)]
    public async Task ReceiveAsync_RefusesASourceThatAnswersOtherThanAsked(string greeting, string size, uint echoEnd)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        async Task ServeAsync()
        {
            using TcpClient client = await listener.AcceptTcpClientAsync();
            NetworkStream stream = client.GetStream();
            byte[] echo = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(echo.AsSpan(4), echoEnd);
            await stream.WriteAsync((byte[])[.. Latin1(greeting + size), .. echo]);
            // Drains until the client closes, so the downloader's writes don't fail before it has
            // judged the bad reply.
            try { while (await stream.ReadAsync(new byte[256]) > 0) { } } catch (IOException) { }
        }
        Task source = ServeAsync();
        var file = Lookup("a.bin", 1000);
        string destination = Path.Combine(dir, "got.bin");

        await Assert.ThrowsAsync<InvalidDataException>(() => WpnDownload.ReceiveAsync(
            (IPEndPoint)listener.LocalEndpoint, "bob", file, destination, default, null, new()).WaitAsync(Limit));

        await source.WaitAsync(Limit);
        // A refused source must leave neither the destination nor any partial bytes behind.
        Assert.False(File.Exists(destination));
        Assert.Equal(0u, WpnDownload.PartialBytes(file, destination));
    }

    [Fact]
    public async Task DownloadAsync_TakesQueueAndFailureNoticesForThisFileOnly()
    {
        var file = Lookup("a.mp3", 1000);
        await using var primary = await FakePrimary.StartAsync();
        var positions = new List<ushort>();
        Task download = primary.Session.DownloadAsync(file, Path.Combine(dir, "a.mp3"), maxRetries: 0,
            queued: new Sink<ushort>(positions.Add));
        await primary.ReadAsync(ChatCommand.DownloadRequest);
        byte[] target = Latin1($"{Alice.Handle}\0alice\0a.mp3\0"), other = Latin1($"{Alice.Handle}\0alice\0b.mp3\0");

        // A failure notice for b.mp3 must not end the download of a.mp3.
        await primary.SendAsync(8140, [.. other, .. "Busy\0"u8]);
        // A queue notice whose payload is the target and two more bytes reports position 5.
        await primary.SendAsync(8100, [.. target, 5, 0]);
        // With only one byte after the target, this queue notice reports no position.
        await primary.SendAsync(8100, [.. target, 6]);
        // The failure notice's two trailing bytes are still reported as position 7 before the
        // download fails with the notice's text.
        await primary.SendAsync(8140, [.. target, .. "No slots\0"u8, 7, 0]);

        var error = await Assert.ThrowsAnyAsync<IOException>(() => download.WaitAsync(Limit));
        Assert.True(WpnSession.IsDownloadSourceRejected(error));
        Assert.Equal("No slots", error.Message);
        // Only 5 and 7 were recorded: the other file's notice and the short queue notice left no
        // position.
        Assert.Equal([5, 7], positions);
    }

    [Fact]
    public void ReadEndpoint_TakesOnlyAnOfferForThisFileFromThisSource()
    {
        var file = Lookup("a.mp3", 1000);
        byte[] none = [0, 0, 0, 0, 0, 0];
        // An offer is login, handle, name and path, each ended by a NUL, then six route bytes:
        // four address bytes and a little-endian port (0x2B, 0x1A gives 6699).
        byte[] Offer(string login = "bob", string handle = "0100007F1A2B", string name = "alice", string path = "a.mp3",
            byte[]? route = null) =>
            [.. Latin1($"{login}\0{handle}\0{name}\0{path}\0"), .. route ?? [127, 0, 0, 1, 0x2B, 0x1A]];

        // The name matches without regard to case, and the endpoint comes from the route bytes.
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 6699), WpnDownload.ReadEndpoint(Offer(name: "ALICE"), "bob", file, out _));
        // An all-zero route is accepted only when allowZeroAddress is set, and then gives
        // IPAddress.Any and port 0.
        Assert.Equal(new IPEndPoint(IPAddress.Any, 0), WpnDownload.ReadEndpoint(Offer(route: none), "bob", file, out _, allowZeroAddress: true));
        foreach (var (offer, reason) in new[]
        {
            (Offer(login: "carol"), "it is not addressed to us"),
            (Offer(handle: "0100007F1A2C"), "it names another source"),
            (Offer(name: "mallory"), "it names another source"),
            (Offer(path: "A.mp3"), "it names another file"),
            (Offer(route: none[..5]), "its address is malformed"),
            (Offer(route: none), "it has no address"),
        })
        {
            Assert.Null(WpnDownload.ReadEndpoint(offer, "bob", file, out string why));
            Assert.Equal(reason, why);
        }
        // A login in the shape "bob_00001" is taken from the offer. Otherwise the caller's own
        // login is returned.
        Assert.Equal("bob_00001", WpnDownload.RelayTransferLogin(Offer(login: "bob_00001"), "me"));
        Assert.Equal("me", WpnDownload.RelayTransferLogin("bob"u8, "me"));
    }

    [Fact]
    public async Task SavedPartial_BecomesTheDestinationOnlyWhenCompleteAndIsNeverShared()
    {
        var file = Lookup("a.mp3", 4);
        string destination = Path.Combine(dir, "a.mp3"), partial = WpnSession.GetPartialDownloadPath(file, destination)!;
        // No hash means no partial path, so nothing can be resumed.
        Assert.Null(WpnSession.GetPartialDownloadPath(file with { Hash = null }, destination));
        File.WriteAllBytes(partial, [1, 2, 3]);

        Assert.Equal(3u, WpnSession.GetPartialDownloadBytes(file, destination));
        // A partial one byte short of the size is not promoted.
        Assert.False(await WpnSession.TryFinishSavedDownloadAsync(file, destination));
        // The partial sits in the shared folder, yet the scan lists nothing, so an unfinished
        // download is never offered to others.
        Assert.Empty(SharedLibrary.Scan([dir]).Files);

        File.AppendAllBytes(partial, [4]);
        var reports = new List<uint>();
        Assert.True(await WpnDownload.TryFinishSavedDownloadAsync(file, destination, default, new Sink<uint>(reports.Add)));
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(destination));
        // Completing a saved download reports the full size once.
        Assert.Equal([4u], reports);
    }

    [Fact]
    public void MatchesReverse_NeedsTheOfferAddressAndThisSourcePathAndSize()
    {
        IPAddress source = IPAddress.Parse("203.0.113.5");
        bool Matches(IPAddress address, string name, string path, uint size) =>
            WpnDownload.MatchesReverse(Lookup("a.mp3", 1000), source, address, name, path, size);
        // The source address must equal the address the offer came from, the name may differ in
        // case, and path and size must match exactly.
        Assert.True(Matches(source, "ALICE", "a.mp3", 1000));
        Assert.False(Matches(IPAddress.Loopback, "alice", "a.mp3", 1000));
        Assert.False(Matches(source, "bob", "a.mp3", 1000));
        Assert.False(Matches(source, "alice", "b.mp3", 1000));
        Assert.False(Matches(source, "alice", "a.mp3", 999));
    }

    [Fact]
    public async Task UploadListener_ClosesConnectionsBeyondItsCap()
    {
        var (_, entry, _) = Source(1000);
        using var uploader = Uploader(entry, out _);
        Assert.NotNull(uploader.Confirm(Request("bob", entry.WirePath)));
        var clients = new List<TcpClient>();
        try
        {
            // The loop runs to MaximumSlots + 2 inclusive: every connection up to that count is
            // greeted with one byte, and the last one gets end of stream (a read of 0).
            for (int index = 0; index <= WpnUpload.MaximumSlots + 2; index++)
            {
                var client = new TcpClient(AddressFamily.InterNetwork);
                clients.Add(client);
                await client.ConnectAsync(IPAddress.Loopback, uploader.Port);
                int read = await client.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(Limit);
                Assert.Equal(index < WpnUpload.MaximumSlots + 2 ? 1 : 0, read);
            }
        }
        finally { clients.ForEach(client => client.Dispose()); }
    }

    /// <summary>
    /// Reports synchronously on the caller's thread, unlike Progress&lt;T&gt;, which posts to a
    /// context. The lists are therefore complete when the awaited call returns.
    /// </summary>
    private sealed class Sink<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>A primary end that signs a session in, then reads and writes its frames.</summary>
    private sealed class FakePrimary(TcpClient client) : IAsyncDisposable
    {
        private readonly NetworkStream stream = client.GetStream();
        /// <summary>
        /// The fake decrypts and encrypts as the primary end, so both ends are built with
        /// secondary: true.
        /// </summary>
        private readonly WinMxChatCipher cipher = new(secondary: true);
        private Task listening = Task.CompletedTask;
        internal WpnSession Session { get; private set; } = null!;

        internal static async Task<FakePrimary> StartAsync()
        {
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The only peer that accepts is the reserve listener, so this fake receives the
            // session's connection.
            Task<WpnSession> connect = WpnSession.ConnectAsync("127.0.0.1", 1, "bob", ConnectionType.Cable, _ => { },
                CancellationToken.None, reserves: [new PrimaryPeer((IPEndPoint)listener.LocalEndpoint, 1, 1)]);
            var primary = new FakePrimary(await listener.AcceptTcpClientAsync().WaitAsync(Limit));
            byte[] block = new byte[16];
            // Sign-in order: greeting byte, the client's 16-byte block, the cipher reply, then a
            // frame of type 1001 read, an 0x460 frame sent, and frames 909 and 900 read. Only then
            // does ConnectAsync complete.
            await primary.stream.WriteAsync(new byte[] { 0x31 });
            await primary.stream.ReadExactlyAsync(block);
            await primary.stream.WriteAsync(primary.cipher.CreateChatServerReply(block));
            await primary.ReadAsync(1001);
            await primary.SendAsync(0x460, [1, 0]);
            await primary.ReadAsync(909);
            await primary.ReadAsync(900);
            primary.Session = await connect.WaitAsync(Limit);
            // Kept so DisposeAsync can await it. Otherwise the session's listen loop would fault
            // unobserved.
            primary.listening = primary.Session.ListenAsync();
            return primary;
        }

        internal async Task<byte[]> ReadAsync(ushort type)
        {
            using var deadline = new CancellationTokenSource(Limit);
            // Every frame goes through the one cipher in arrival order, so a skipped read would
            // put the key stream out of step.
            var (read, body) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, deadline.Token);
            Assert.Equal(type, read);
            return body;
        }

        internal async Task SendAsync(ushort type, byte[] payload)
        {
            byte[] frame = ChatPacket.Frame(type, payload);
            cipher.Encrypt(frame);
            await stream.WriteAsync(frame);
        }

        public async ValueTask DisposeAsync()
        {
            // Disposing the session and socket ends the listen loop. Its failure after that is
            // expected, so it is swallowed.
            Session?.Dispose();
            client.Dispose();
            try { await listening; } catch (Exception) { }
        }
    }
}
