using System.Buffers.Binary;

namespace WinMX.Core;

/// <summary>
/// The primaries' UDP packet cipher. The first four bytes, the packet id, stay in clear and seed
/// a keystream for the rest; each byte's keystream also takes in the encrypted byte before it.
/// Decrypt undoes Encrypt in place, and a packet of four bytes or fewer is left as it is.
/// </summary>
internal static class WpnUdpCipher
{
    internal static void Encrypt(byte[] packet) => Transform(packet, decrypt: false);
    internal static void Decrypt(byte[] packet) => Transform(packet, decrypt: true);

    private static void Transform(byte[] packet, bool decrypt)
    {
        if (packet.Length <= 4) return;
        uint state = BinaryPrimitives.ReadUInt32LittleEndian(packet);
        for (int index = 4; index < packet.Length; index++)
        {
            state = state * 214013 + 2531011;
            byte input = packet[index];
            packet[index] = (byte)(input ^ (state >> 16));
            // Both directions add the encrypted byte, so the two ends' states stay equal.
            state += decrypt ? input : packet[index];
        }
    }
}
