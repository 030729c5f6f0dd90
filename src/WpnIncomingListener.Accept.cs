using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

internal sealed partial class WpnIncomingListener
{
    private int serving;

    /// <summary>
    /// Accepts until stopped. A connection is closed at once when MaximumConnections are already
    /// being served or the admission guard refuses its address; AdmissionLimited is raised when
    /// the guard says to warn. Stopping ends the loop quietly.
    /// </summary>
    private async Task AcceptAsync(
        Func<WpnIncomingHandshake.Service, TcpClient, byte[], CancellationToken, Task> serve)
    {
        // The tokens are taken once, since StopAsync disposes their sources after this loop ends.
        var token = lifetime.Token;
        var roomToken = roomLifetime.Token;
        try
        {
            while (true)
            {
                TcpClient client;
                // A connection reset or aborted by its peer during accept fails only that accept.
                try { client = await listener.AcceptTcpClientAsync(token); }
                catch (SocketException error) when (
                    error.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionAborted) { continue; }
                var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                bool warn = false;
                if (Volatile.Read(ref serving) >= MaximumConnections || !admission.TryEnter(address, out warn))
                {
                    client.Dispose();
                    if (warn) AdmissionLimited?.Invoke();
                    continue;
                }
                Interlocked.Increment(ref serving);
                _ = Task.Run(async () =>
                {
                    try { await ServeAsync(client, address, serve, token, roomToken); }
                    finally { Interlocked.Decrement(ref serving); }
                });
            }
        }
        catch (Exception ex) when (token.IsCancellationRequested &&
            ex is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
    }
}
