/*
 * Builds chat-protocol messages as byte arrays. Every message passes through Frame, which prefixes
 * a little-endian u16 type and a u16 payload length. Rename and Join first check names against the
 * printable Latin-1 range. They then lay out the connection type, address, port and shared-file
 * count as little-endian integers, and write names one byte per character.
 */
using System.Buffers.Binary;
using System.Text;
using System.Linq;

namespace WinMX.Core;

public static class ChatPacket
{
    internal const ushort KeepAliveType = 0xFDE8;

    public static byte[] KeepAlive() => Frame(KeepAliveType, ReadOnlySpan<byte>.Empty);

    public static byte[] Frame(ushort type, ReadOnlySpan<byte> payload)
    {
        // The length field is a u16, so longer payloads cannot be described; a 3-byte payload of
        // type 0x64 frames as 64 00 03 00 followed by the payload.
        if (payload.Length > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(payload));
        var bytes = new byte[4 + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, type);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2), (ushort)payload.Length);
        payload.CopyTo(bytes.AsSpan(4));
        return bytes;
    }

    public static byte[] Rename(string username,
                                ConnectionType connection,
                                uint primaryAddress,
                                ushort primaryPort,
                                uint sharedFiles = 0)
    {
        if (!ChatUsername.IsWireName(username))
            throw new ArgumentException("Enter a screen name using WinMX-compatible characters.", nameof(username));
        // Twelve bytes of fixed fields come first, then the name at offset 12; the extra byte
        // stays zero as the name's terminator, so a two-letter name gives a 15-byte payload.
        var payload = new byte[13 + username.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)connection);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(2), primaryAddress);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(6), primaryPort);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(8), sharedFiles);
        // Names are limited to characters up to 255, so Latin-1 writes one byte per character and
        // fills the slot exactly.
        Encoding.Latin1.GetBytes(username.AsSpan(), payload.AsSpan(12));
        return Frame(0x65, payload);
    }

    public static byte[] Join(string room, string username) =>
        Join(room, username, default, 0, 0, 0);

    public static bool IsWireRoomAddress(string room) =>
        !string.IsNullOrWhiteSpace(room) && room.All(c => c is >= ' ' and <= (char)255 and not '\u007f');

    public static byte[] Join(string room,
                              string username,
                              ConnectionType connection,
                              uint primaryAddress = 0,
                              ushort primaryPort = 0,
                              uint sharedFiles = 0)
    {
        if (!IsWireRoomAddress(room))
            throw new ArgumentException("The room address contains unsupported characters.", nameof(room));
        if (!ChatUsername.IsWireName(username))
            throw new ArgumentException("Enter a screen name using WinMX-compatible characters.", nameof(username));
        // BinaryWriter writes integers little-endian, like Frame; the room and name each end in a
        // NUL byte, which the character checks keep out of the text itself.
        using var payload = new MemoryStream();
        using var output = new BinaryWriter(payload, Encoding.ASCII, leaveOpen: true);
        output.Write(Encoding.Latin1.GetBytes(room));
        output.Write((byte)0);
        output.Write((ushort)connection);
        output.Write(primaryAddress);
        output.Write(primaryPort);
        output.Write(sharedFiles);
        output.Write(Encoding.Latin1.GetBytes(username));
        output.Write((byte)0);
        return Frame(0x64, payload.ToArray());
    }
}
