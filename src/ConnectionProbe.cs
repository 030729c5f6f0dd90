/*
 * Connects to the host and port and returns the first byte the server sends; ReadExactlyAsync
 * throws if the server closes first.
 */
using System.Net.Sockets;

namespace WinMX.Core;

public static class ConnectionProbe
{
    public static async Task<byte> ReadGreetingAsync(string host, int port, CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(host, port, cancellationToken);
        using var stream = client.GetStream();
        var greeting = new byte[1];
        await stream.ReadExactlyAsync(greeting, cancellationToken);
        return greeting[0];
    }
}
