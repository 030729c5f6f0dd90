/*
 * Listens for TCP peers, runs each accepted client through the incoming handshake and passes the
 * classified connection to a serve callback. Admission is tracked per address through a guard,
 * which the client leaves as soon as the handshake is classified or, if it never is, when
 * ServeAsync ends. ServeAsync gives hosted-room sessions roomToken in place of the per-connection
 * token, so StopAsync can stop accepting while those sessions keep running.
 */
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>Accepts and separates incoming WinMX client connection classes.</summary>
internal sealed partial class WpnIncomingListener : IAsyncDisposable
{
    private const int MaximumConnections = 640;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationTokenSource roomLifetime = new();
    private readonly WpnAdmissionGuard admission = new();
    private readonly Task acceptLoop;
    internal event Action? AdmissionLimited;

    internal void SetBlockedAddresses(IEnumerable<IPAddress> addresses)
        => admission.SetBlocked(addresses);

    internal WpnIncomingListener(
        IPEndPoint endpoint,
        Func<WpnIncomingHandshake.Service, TcpClient, byte[], CancellationToken, Task> serve)
        : this(new TcpListener(endpoint), serve)
    {
    }

    internal WpnIncomingListener(
        TcpListener listener,
        Func<WpnIncomingHandshake.Service, TcpClient, byte[], CancellationToken, Task> serve)
    {
        this.listener = listener;
        listener.Start();
        // This is read after Start, so a listener bound to port 0 reports the port it was actually
        // given.
        Endpoint = (IPEndPoint)listener.LocalEndpoint;
        acceptLoop = AcceptAsync(serve);
    }

    internal IPEndPoint Endpoint { get; }

    private async Task ServeAsync(
        TcpClient client,
        IPAddress address,
        Func<WpnIncomingHandshake.Service, TcpClient, byte[], CancellationToken, Task> serve,
        CancellationToken token,
        CancellationToken roomToken)
    {
        bool pending = true;
        using (client)
        {
            // Network, protocol and cancellation errors from the handshake or from serve end only
            // this connection, quietly; other exceptions propagate.
            try
            {
                await WpnIncomingHandshake.DispatchAsync(
                    client.GetStream(),
                    async (service, _, block, cancellation) =>
                    {
                        // The guard is left here, before serving, so it covers only the handshake;
                        // pending is cleared right after so the finally block does not leave a
                        // second time.
                        admission.Leave(address);
                        pending = false;
                        cancellation.ThrowIfCancellationRequested();
                        var socketToken = service == WpnIncomingHandshake.Service.HostedRoom
                            ? roomToken
                            : cancellation;
                        // Cancelling the chosen token disposes the client, so reads and writes in
                        // serve fail instead of waiting; the registration ends when serve does.
                        using var registration = socketToken.Register(client.Dispose);
                        await serve(service, client, block, socketToken);
                    },
                    token);
            }
            catch (Exception ex) when (
                ex is IOException or InvalidDataException or SocketException or
                    OperationCanceledException or ObjectDisposedException)
            {
            }
            finally
            {
                if (pending)
                    admission.Leave(address);
            }
        }
    }

    public ValueTask DisposeAsync()
        => StopAsync(keepRoomSessions: false);

    /// <summary>
    /// A call after the first only ends the room sessions that the first kept: StopAsync with
    /// keepRoomSessions, then DisposeAsync, closes them.
    /// </summary>
    internal async ValueTask StopAsync(bool keepRoomSessions)
    {
        if (!keepRoomSessions && !roomLifetime.IsCancellationRequested)
            roomLifetime.Cancel();
        // A repeat call returns here after the room check, without stopping the listener twice.
        if (lifetime.IsCancellationRequested)
            return;
        lifetime.Cancel();
        // Stopping the listener ends any pending accept call.
        listener.Stop();
        // The accept loop is awaited before its token sources are disposed; roomLifetime stays
        // while it may still have kept sessions to cancel.
        try { await acceptLoop; }
        finally
        {
            lifetime.Dispose();
            if (!keepRoomSessions)
                roomLifetime.Dispose();
        }
    }
}
