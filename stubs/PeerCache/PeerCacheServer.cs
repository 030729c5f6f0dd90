// Stand-in for the network's peer caches, servers that can't be had here. It lists the primaries
// it was given to whoever connects: one 149-byte reply per connection, built by
// PeerCacheClient.Encode the way PeerCacheClient.Decode reads it, then the connection closes.
using System.Net;
using System.Net.Sockets;
using WinMX.Core;

namespace PeerCache;

/// <summary>
/// Listens on address and port (0 lets the system pick; Port gives the one bound) until
/// disposed. For example, new PeerCacheServer(IPAddress.Loopback, 0, [node]) lists node to each
/// PeerCacheClient.FetchAsync("127.0.0.1", server.Port, token).
/// </summary>
public sealed class PeerCacheServer : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stop = new();
    private readonly Task serving;

    public PeerCacheServer(IPAddress address, int port, IReadOnlyList<PrimaryPeer> primaries)
    {
        listener = new TcpListener(address, port);
        listener.Start();
        serving = ServeAsync(primaries);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    private async Task ServeAsync(IReadOnlyList<PrimaryPeer> primaries)
    {
        try
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(stop.Token);
                try { await client.GetStream().WriteAsync(PeerCacheClient.Encode(primaries), stop.Token); }
                catch (IOException) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        await serving;
        listener.Stop();
        stop.Dispose();
    }
}
