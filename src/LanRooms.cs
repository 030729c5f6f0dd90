using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// Lists a hosted room on the local network: a directory request datagram (type 9101, as
/// FetchChannelsAsync sends) to UDP port 7951 is answered with the room's 9102 entry, its address
/// rewritten to the public one, so "Lobby_0100007F1F90" answers as "Lobby_0100000A1F90" for
/// 10.0.0.1. Nothing is sent unasked.
/// </summary>
internal sealed class LanRooms : IDisposable
{
    internal const int Port = 7951;
    private readonly UdpClient socket;

    private LanRooms(UdpClient socket) => this.socket = socket;

    internal static LanRooms Start(Func<WpnChannel?> describe, Func<IPAddress> publicAddress)
    {
        var socket = new UdpClient(AddressFamily.InterNetwork);
        // Shared, so two rooms on one machine can both list; each answers broadcast requests.
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
        var rooms = new LanRooms(socket);
        _ = rooms.AnswerAsync(describe, publicAddress);
        return rooms;
    }

    private async Task AnswerAsync(Func<WpnChannel?> describe, Func<IPAddress> publicAddress)
    {
        while (true)
        {
            try
            {
                var request = await socket.ReceiveAsync();
                // A null entry means the room is hidden.
                if (request.Buffer.Length < 2 || BinaryPrimitives.ReadUInt16LittleEndian(request.Buffer) != 9101
                    || describe() is not { } entry) continue;
                var listed = entry with
                {
                    Name = RoomAddress.ForEndpoint(entry.Name[..entry.Name.LastIndexOf('_')],
                        new IPEndPoint(publicAddress(), RoomAddress.Endpoint(entry.Name).Port)),
                };
                await socket.SendAsync(WpnChannelBrowser.BuildChannelResult(listed), request.RemoteEndPoint);
            }
            // A failed answer, or a reset reported for an earlier one, does not end the listing;
            // Dispose does.
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    public void Dispose() => socket.Dispose();
}
