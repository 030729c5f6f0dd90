/*
 * Converts an IPv4 endpoint into a room name of the form name, underscore, 12 hex digits, and
 * parses such a name back into the endpoint, so the endpoint can be recovered from the room name
 * alone.
 */
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

public static class RoomAddress
{
    public static string ForEndpoint(string name, IPEndPoint endpoint)
    {
        var bytes = endpoint.Address.GetAddressBytes();
        if (bytes.Length != 4 || endpoint.Port == 0 || endpoint.Address.Equals(IPAddress.Any)) throw new ArgumentException("A reachable IPv4 address and port are required.", nameof(endpoint));
        // The address bytes are written in reverse order and the port in four big-endian hex
        // digits, so port 6699 ends the name with 1A2B.
        Array.Reverse(bytes);
        return $"{name}_{Convert.ToHexString(bytes)}{endpoint.Port:X4}";
    }

    public static IPEndPoint Endpoint(string room)
    {
        var separator = room.LastIndexOf('_');
        // LastIndexOf lets the name itself contain underscores. An empty name, or anything other
        // than 12 characters after the underscore, is rejected, and a non-hex character makes
        // FromHexString throw.
        if (separator <= 0 || room.Length - separator != 13) throw new FormatException("Enter the full room name ending in an underscore and 12 hexadecimal digits.");
        var raw = Convert.FromHexString(room[(separator + 1)..]);
        var address = new IPAddress([raw[3], raw[2], raw[1], raw[0]]);
        var port = raw[4] << 8 | raw[5];
        if (address.Equals(IPAddress.Any) || port == 0) throw new FormatException("The room code has an invalid address or port.");
        return new IPEndPoint(address, port);
    }
}
