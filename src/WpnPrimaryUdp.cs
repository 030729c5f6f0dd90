/*
 * Builds and checks the UDP packets a primary peer exchanges: the initiation, the confirmation,
 * the room advertisement and its parsed reply. Each packet starts with a four-byte little-endian
 * id and a type letter at offset 4 ('A' initiation, 'B' challenge, 'C' confirmation, 'D' or 'E'
 * final reply, 'G' room). ExchangePeerAsync runs the handshake through a caller-supplied
 * send-and-receive callback, encrypting and decrypting with WpnUdpCipher around each step.
 * CreateRoomReply and ReadRoomReply share one layout: counts at 9 and 13, TCP port at 17, then a
 * NUL-terminated room name and topic.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace WinMX.Core;

/// <summary>Encodes primary-server UDP peer discovery and peer advertisements.</summary>
internal static class WpnPrimaryUdp
{
    /// <summary>
    /// Returns null instead of throwing when the type is not 'G', the request id differs, the port
    /// is zero, the origin is Any, the name is empty or either terminator is missing; 22 bytes is
    /// the smallest packet with a one-character name.
    /// </summary>
    internal static WpnChannel? ReadRoomReply(ReadOnlySpan<byte> packet,
                                              IPAddress origin, uint requestId)
    {
        if (packet.Length < 22 || packet[4] != (byte)'G' ||
            BinaryPrimitives.ReadUInt32LittleEndian(packet[5..]) != requestId)
            return null;
        ushort tcpPort = BinaryPrimitives.ReadUInt16LittleEndian(packet[17..]);
        if (tcpPort == 0 || origin.Equals(IPAddress.Any)) return null;
        ReadOnlySpan<byte> body = packet[19..];
        int nameEnd = body.IndexOf((byte)0);
        if (nameEnd <= 0) return null;
        ReadOnlySpan<byte> afterName = body[(nameEnd + 1)..];
        int topicEnd = afterName.IndexOf((byte)0);
        if (topicEnd < 0) return null;
        return new WpnChannel(
            RoomAddress.ForEndpoint(
                Encoding.Latin1.GetString(body[..nameEnd]),
                new IPEndPoint(origin, tcpPort)),
            BinaryPrimitives.ReadUInt32LittleEndian(packet[9..]),
            BinaryPrimitives.ReadUInt32LittleEndian(packet[13..]),
            Encoding.Latin1.GetString(afterName[..topicEnd]));
    }

    /// <summary>
    /// Bytes 3 and 0 are derived from bytes 1, 2 and 4 and byte 5 starts at zero. The loop then
    /// walks the key cyclically, chaining each new byte into the next: every fifth step XORs and
    /// the rest add with byte wraparound. For example, step 0 sets key[0] ^= 213, and step 5 sets
    /// key[5] = 0 ^ carry, so byte 5 ends non-zero in general.
    /// </summary>
    internal static byte[] CreateLegacyKey()
    {
        byte[] key = RandomNumberGenerator.GetBytes(6);
        key[3] = (byte)(key[1] ^ key[2] ^ key[4]);
        key[0] = (byte)((key[4] ^ key[1]) + key[2]);
        key[5] = 0;

        byte carry = 213;
        for (int i = 0; i < 102; i++) {
            int index = i % key.Length;
            key[index] = carry = (byte)(i % 5 == 0 ? key[index] ^ carry : key[index] + carry);
        }
        return key;
    }

    internal static byte[] CreateIndexProbe()
    {
        // Uses a fixed id and port, zero slots and a fresh key.
        byte[] packet = CreateInitiation(0x2A2A2A2Au, CreateLegacyKey(), 0, 0, 7950);
        WpnUdpCipher.Encrypt(packet);
        return packet;
    }

    /// <summary>
    /// The callback sends a packet and returns the raw reply.
    /// </summary>
    internal static async Task<byte> ExchangePeerAsync(
        Func<byte[], ValueTask<byte[]>> exchange, uint id, byte[] localKey,
        ushort tcpPort, byte secondarySlots = 0, byte primarySlots = 0)
    {
        byte[] initiation = CreateInitiation(id, localKey, primarySlots, secondarySlots,
            tcpPort);
        WpnUdpCipher.Encrypt(initiation);
        byte[] challenge = await exchange.Invoke(initiation);
        if (challenge.Length != 17)
            throw new InvalidDataException("Unexpected primary peer challenge size.");
        WpnUdpCipher.Decrypt(challenge);
        byte[] confirmation = CreateConfirmation(
            BinaryPrimitives.ReadUInt32LittleEndian(RandomNumberGenerator.GetBytes(4)),
            localKey, challenge);
        // Taking the range copies the 12 plaintext bytes echoed from the challenge before Encrypt
        // runs, so the final reply can be checked against them.
        byte[] keys = confirmation[5..];
        WpnUdpCipher.Encrypt(confirmation);
        byte[] reply = await exchange.Invoke(confirmation);
        // The size is checked before decryption; 1168 is 148 + 4 * 255, the largest 'E' reply.
        if (reply.Length is < 145 or > 1168)
            throw new InvalidDataException("Unexpected primary peer reply size.");
        WpnUdpCipher.Decrypt(reply);
        // An 'E' reply carries a count at byte 27 and 4 bytes per entry: a count of 5 needs 168
        // bytes.
        bool valid = reply[4] switch {
            (byte)'D' => reply.Length == 145,
            (byte)'E' => reply.Length == 148 + 4 * reply[27],
            _ => false,
        };
        if (!valid || !reply.AsSpan(5, 12).SequenceEqual(keys))
            throw new InvalidDataException("Invalid primary peer reply.");
        return reply[4];
    }
    /// <summary>
    /// The room name must be 1 to 80 characters and pass the wire check, and the topic may have at
    /// most 230 printable ASCII characters. The zero-filled array supplies both NUL terminators:
    /// room "abc" with an empty topic gives 24 bytes, name at 19–21, NULs at 22 and 23.
    /// </summary>
    internal static byte[] CreateRoomReply(uint id, uint requestId, uint users,
                                           uint limit, ushort tcpPort,
                                           string room, string topic)
    {
        if (room is not { Length: > 0 and <= 80 } ||
            topic.Length > 230 || !ChatPacket.IsWireRoomAddress(room) ||
            topic.Any(character => character is < ' ' or > '~'))
            throw new ArgumentException("Invalid room advertisement text.");
        byte[] packet = new byte[21 + room.Length + topic.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(packet, id);
        packet[4] = (byte)'G';
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(5), requestId);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(9), users);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(13), limit);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(17), tcpPort);
        Encoding.Latin1.GetBytes(room, packet.AsSpan(19));
        Encoding.ASCII.GetBytes(topic, packet.AsSpan(20 + room.Length));
        return packet;
    }
    /// <summary>
    /// Produces a 15-byte packet with the key at 5, the primary then secondary slot counts at 11
    /// and 12, and the TCP port at 13.
    /// </summary>
    internal static byte[] CreateInitiation(uint id, ReadOnlySpan<byte> localKey,
                                            byte primarySlots, byte secondarySlots, ushort tcpPort)
    {
        if (localKey.Length != 6)
            throw new ArgumentException("Expected a six-byte key.", nameof(localKey));
        byte[] packet = new byte[15];
        BinaryPrimitives.WriteUInt32LittleEndian(packet, id);
        packet[4] = (byte)'A';
        localKey.CopyTo(packet.AsSpan(5, 6));
        packet[11] = primarySlots;
        packet[12] = secondarySlots;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(13), tcpPort);
        return packet;
    }
    /// <summary>
    /// The challenge must be 17 bytes of type 'B' and must echo the local key at 5; its bytes 5–16
    /// are copied unchanged after the new id and 'C'.
    /// </summary>
    internal static byte[] CreateConfirmation(uint id, ReadOnlySpan<byte> localKey,
                                              ReadOnlySpan<byte> challenge)
    {
        if (localKey.Length != 6)
            throw new ArgumentException("Expected a six-byte key.", nameof(localKey));
        if (challenge.Length != 17 || challenge[4] != (byte)'B' || !challenge.Slice(5, 6).SequenceEqual(localKey))
            throw new InvalidDataException("Invalid primary UDP challenge.");
        byte[] packet = new byte[17];
        BinaryPrimitives.WriteUInt32LittleEndian(packet, id);
        packet[4] = (byte)'C';
        challenge.Slice(5, 12).CopyTo(packet.AsSpan(5));
        return packet;
    }
}
