/*
 * Checks three server-side limits: the one-minute count of search activity, the window and
 * capacity of the primary listing history, and the listener's cap of 64 connections awaiting
 * routing. The listener test holds real loopback sockets open to fill that cap.
 */
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core.Tests;

public class ServerRulesTests
{
    [Fact]
    public void SearchActivityCountsTheLastMinute()
    {
        var activity = new WpnSearchActivity();
        var start = Environment.TickCount64;
        activity.Record();
        activity.Record();
        var end = Environment.TickCount64;
        // A record counts when it is at most 60 000 ms older than the probe time and not later
        // than it, so end + 60 000 and start - 1 both give zero.
        Assert.Equal(2, activity.Count(end));
        Assert.Equal(2, activity.Count(start + 59_999));
        Assert.Equal(0, activity.Count(end + 60_000));
        Assert.Equal(0, activity.Count(start - 1));
    }

    [Fact]
    public void ListingHistoryRefusesARepeatWithinTheWindow()
    {
        var history = new WpnPrimaryListingHistory();
        var request = new WpnPrimaryRequest(IPAddress.Parse("1.2.3.4"), 6699, 7, [(byte)'N']);
        // A request is a repeat only if its origin and id match within 60 000 ms; at exactly 60
        // 000 it is accepted again.
        Assert.True(history.TryBegin(request, 0));
        Assert.False(history.TryBegin(request, 59_999));
        Assert.True(history.TryBegin(request with { RequestId = 8 }, 1));
        Assert.True(history.TryBegin(request with { Origin = IPAddress.Parse("1.2.3.5") }, 1));
        Assert.True(history.TryBegin(request, 60_000));
        // Past its capacity the oldest request is forgotten first.
        for (uint id = 100; id < 356; id++) Assert.True(history.TryBegin(request with { RequestId = id }, 60_001));
        Assert.True(history.TryBegin(request, 60_002));
    }

    [Fact]
    public async Task ListenerRefusesConnectionsPastSixtyFourPending()
    {
        int served = 0, warnings = 0;
        var listener = new WpnIncomingListener(new IPEndPoint(IPAddress.Loopback, 0),
            (service, _, _, token) =>
            {
                Interlocked.Increment(ref served);
                // Hosted-room sessions are held open until cancelled, and every other service ends
                // at once.
                return service == WpnIncomingHandshake.Service.HostedRoom ? Task.Delay(Timeout.Infinite, token) : Task.CompletedTask;
            });
        listener.AdmissionLimited += () => Interlocked.Increment(ref warnings);
        var pending = new List<TcpClient>();
        try
        {
            // Each of these reads its prompt and then says nothing, so it stays pending.
            for (int index = 0; index < 64; index++)
            {
                var client = new TcpClient();
                pending.Add(client);
                await client.ConnectAsync(IPAddress.Loopback, listener.Endpoint.Port);
                // None of these clients sends a key block, so none is routed and each keeps its
                // admission slot.
                Assert.Equal(0x31, await ReadByteAsync(client));
            }
            using var refused = new TcpClient();
            await refused.ConnectAsync(IPAddress.Loopback, listener.Endpoint.Port);
            // The 65th connection is closed without a prompt.
            Assert.Equal(-1, await ReadByteAsync(refused));
            // The warning is raised just after the refused connection is closed.
            for (int attempt = 0; attempt < 50 && Volatile.Read(ref warnings) == 0; attempt++) await Task.Delay(20);
            Assert.Equal(1, warnings);
            Assert.Equal(0, served);

            // Once one pending connection routes, its admission slot is free again.
            await pending[0].GetStream().WriteAsync(WinMxChatCipher.CreateKeyBlock(82));
            using var admitted = new TcpClient();
            // Waits until the first client has been served, so its slot is free before the next
            // connect.
            for (int attempt = 0; attempt < 50 && Volatile.Read(ref served) == 0; attempt++) await Task.Delay(20);
            await admitted.ConnectAsync(IPAddress.Loopback, listener.Endpoint.Port);
            Assert.Equal(0x31, await ReadByteAsync(admitted));

            // A room session outlives a stop that keeps room sessions, and DisposeAsync then ends it.
            await admitted.GetStream().WriteAsync(WinMxChatCipher.CreateKeyBlock(87));
            // The second key block routes to the handler that waits for cancellation, so served
            // stays 1 until that route is taken.
            for (int attempt = 0; attempt < 50 && Volatile.Read(ref served) == 1; attempt++) await Task.Delay(20);
            await listener.StopAsync(keepRoomSessions: true);
            // No readable data or close within 200 ms means the session survived the stop.
            Assert.False(admitted.Client.Poll(200_000, SelectMode.SelectRead));
            await listener.DisposeAsync();
            Assert.Equal(-1, await ReadByteAsync(admitted));
        }
        finally
        {
            pending.ForEach(client => client.Dispose());
            await listener.StopAsync(keepRoomSessions: false);
        }
    }

    private static async Task<int> ReadByteAsync(TcpClient client)
    {
        var buffer = new byte[1];
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // A read of zero bytes or a reset counts as closed. The four-second timeout throws
            // instead, so a silent listener fails the test rather than hanging it.
            return await client.GetStream().ReadAsync(buffer, timeout.Token) == 0 ? -1 : buffer[0];
        }
        catch (IOException) { return -1; }
    }
}
