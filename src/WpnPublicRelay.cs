/*
 * Runs one relay transfer at a time over one listening socket. RunAsync claims the busy flag and
 * links the caller's token with the relay's lifetime. AcceptAsync publishes a reservation, sends
 * the endpoint through the offer callback, and waits up to eight seconds for ListenAsync to fill
 * that reservation with a matching connection. ListenAsync closes any connection it cannot match.
 * Dispose cancels the lifetime and stops the listener, which ends the accept loop and any running
 * transfer.
 */
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// Private, per-transfer TCP relay. Each transfer accepts only the connection
/// from the expected requester address. Concurrent attempts fail immediately
/// instead of holding their TCP.
/// </summary>
internal sealed class WpnPublicRelay : IDisposable {
    private readonly TcpListener listener;
    /// <summary>
    /// The one reservation the accept loop may fill; read and written under gate, and null when no
    /// offer is waiting.
    /// </summary>
    private PendingOffer? pending;
    private bool busy;
    /// <summary>
    /// Set to 1 by Dispose through Interlocked.Exchange, so a second Dispose does nothing.
    /// </summary>
    private int disposed;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();

    internal WpnPublicRelay(ushort port)
    {
        listener = new(IPAddress.Any, port) { ExclusiveAddressUse = true };
        listener.Start(4);
        // Port 0 gives an OS-assigned port, so Port is read back from the bound endpoint rather
        // than taken from the argument.
        Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        // The accept loop runs unawaited for the relay's whole life and stops on cancellation,
        // disposal or a socket error it does not skip.
        _ = ListenAsync();
    }

    internal ushort Port { get; }
    internal bool IsBusy
    {
        // Also true after Dispose, since RunAsync then refuses every transfer.
        get { lock (gate) return busy || lifetime.IsCancellationRequested; }
    }

    internal Task RelayAsync(
        IPAddress advertisedAddress,
        IPAddress requester,
        WpnRelayOffer offer,
        Func<TcpClient,CancellationToken,Task> relay,
        CancellationToken token) => RunAsync(async stop =>
    {
        using TcpClient? client = await AcceptAsync(
            advertisedAddress,requester,offer,stop);
        // A null client means the offer failed or timed out, so relay is not called; the client is
        // disposed when relay returns.
        if (client is not null) await relay(client,stop);
    },token);

    internal Task RelayReversePairAsync(
        IPAddress advertisedAddress,
        IPAddress senderAddress,
        IPAddress downloaderAddress,
        WpnRelayOffer requestCallback,
        WpnRelayOffer offerDownload,
        Func<TcpClient,Func<Func<TcpClient,Task>,Task>,
             CancellationToken,Task> relay,
        CancellationToken token) => RunAsync(async stop =>
    {
        using TcpClient? sender = await AcceptAsync(
            advertisedAddress,senderAddress,requestCallback,stop);
        // The sender is accepted first. The downloader is accepted only when relay invokes the
        // callback, on the same listener, busy slot and token, and it is disposed after forward
        // finishes.
        if (sender is not null)
            await relay(sender,async forward =>
            {
                using TcpClient? downloader = await AcceptAsync(
                    advertisedAddress,downloaderAddress,
                    offerDownload,stop);
                if (downloader is not null) await forward(downloader);
            },stop);
    },token);

    private async Task RunAsync(
        Func<CancellationToken,Task> relay,CancellationToken token)
    {
        lock (gate)
        {
            // A refused call returns a completed task without running relay, so the caller sees no
            // error.
            if (busy || lifetime.IsCancellationRequested) return;
            busy = true;
        }
        using var transfer = CancellationTokenSource.CreateLinkedTokenSource(
            token,lifetime.Token);
        // busy is cleared even if relay throws, which frees the relay for the next transfer.
        try { await relay(transfer.Token); }
        finally { lock (gate) busy = false; }
    }

    private async Task<TcpClient?> AcceptAsync(
        IPAddress advertisedAddress,IPAddress requester,
        WpnRelayOffer offer,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Asynchronous continuations keep TrySetResult in the accept loop from running the rest of
        // this method on the loop's thread.
        var reservation = new PendingOffer(
            requester,new TaskCompletionSource<TcpClient>(
                TaskCreationOptions.RunContinuationsAsynchronously));
        // The reservation is published before the offer, so a peer that connects as soon as it
        // learns the endpoint is still matched.
        lock (gate) pending = reservation;
        TcpClient? accepted = null;
        // Keep the preceding peer coroutine suspended until both sides
        // have a matching advertisement and verified requester endpoint.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // The eight seconds cover both the offer and the wait for the connection.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            if (!await offer(
                new IPEndPoint(advertisedAddress,Port),deadline.Token))
                return null;
            TcpClient connection = await reservation.Connection.Task.WaitAsync(
                deadline.Token);
            // If the deadline fires as the connection arrives, this counts it as a timeout, and
            // finally then disposes the connection.
            deadline.Token.ThrowIfCancellationRequested();
            accepted = connection;
            return accepted;
        }
        catch (OperationCanceledException) when (
            !token.IsCancellationRequested) { return null; }
        finally
        {
            // Clearing the reservation makes the accept loop refuse any later connection for this
            // offer, and cancelling it makes the loop drop one it read just before.
            lock (gate) pending = null;
            // When nothing is returned, cancelling fails only if the loop already delivered a
            // connection, and that connection is then disposed.
            if (accepted is null && !reservation.Connection.TrySetCanceled() &&
                reservation.Connection.Task.IsCompletedSuccessfully)
                reservation.Connection.Task.Result.Dispose();
        }
    }

    private async Task ListenAsync()
    {
        while (!lifetime.IsCancellationRequested && disposed == 0)
        {
            try
            {
                TcpClient connection = await listener.AcceptTcpClientAsync(lifetime.Token);
                PendingOffer? offer;
                lock (gate) offer = pending;
                IPEndPoint? remote = connection.Client.RemoteEndPoint
                    as IPEndPoint;
                // Only the remote address is compared, not its port. A connection with no
                // reservation, from another address, or for a reservation that is already
                // completed is closed.
                if (offer is null || remote is null ||
                    !remote.Address.Equals(offer.Requester) ||
                    !offer.Connection.TrySetResult(connection))
                {
                    connection.Dispose();
                }
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            // A connection reset or aborted by its peer before or during accept fails only that
            // accept; any other socket error ends the loop.
            catch (SocketException error) when (
                error.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionAborted) { }
            catch (SocketException) { return; }
        }
    }

    public void Dispose()
    {
        // Cancelling lifetime ends running transfers through their linked tokens and stops the
        // accept loop; Stop closes the listening socket.
        if (Interlocked.Exchange(ref disposed,1) != 0) return;
        lifetime.Cancel();
        listener.Stop();
    }

    /// <summary>
    /// Pairs the only address allowed to connect with the task that delivers its connection.
    /// </summary>
    private sealed record PendingOffer(
        IPAddress Requester,
        TaskCompletionSource<TcpClient> Connection);
}

/// <summary>Offers the relay's endpoint to a peer; false when the offer could not be made.</summary>
internal delegate Task<bool> WpnRelayOffer(IPEndPoint endpoint, CancellationToken token);
