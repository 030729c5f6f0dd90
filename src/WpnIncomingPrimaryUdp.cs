/*
 * Verifies incoming primary peers over UDP in two steps: a 15-byte 'A' packet earns a 'B' reply
 * carrying stored keys, and a 17-byte 'C' packet that echoes those keys from the same endpoint
 * earns a 145-byte 'D' reply and an admission for its address. TakeAdmission consumes that
 * admission once. One lock guards both dictionaries, and each Receive first purges expired
 * entries.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

namespace WinMX.Core;

/// <summary>
/// Public endpoint verification for incoming primary peers over UDP. A sender
/// must answer its challenge within five seconds; its address then stays
/// admitted for eight seconds.
/// </summary>
internal sealed class WpnIncomingPrimaryUdp
{
    private readonly object gate = new();
    private readonly Dictionary<IPEndPoint, Challenge> challenges = new();
    private readonly Dictionary<IPAddress, Admission> admissions = new();

    internal byte[]? Receive(IPEndPoint endpoint, ReadOnlySpan<byte> packet, long now)
    {
        // Only IPv4 senders and the two handshake lengths pass.
        if ((packet.Length is not (15 or 17)) ||
            endpoint.Address.GetAddressBytes().Length != 4)
            return null;
        lock (gate)
        {
            foreach (var pair in challenges.Where(pair => pair.Value.ExpiresAt <= now).ToArray())
                challenges.Remove(pair.Key);
            foreach (var pair in admissions.Where(pair => pair.Value.ExpiresAt <= now).ToArray())
                admissions.Remove(pair.Key);
            if (packet.Length >= 5 && packet[4] == (byte)'A' && packet.Length == 15)
            {
                // Unknown senders may not consume tracked endpoints.
                if (challenges.ContainsKey(endpoint) || challenges.Count >= 64)
                    return null;
                // The expected answer is the packet's six bytes at offset 5 followed by a fresh
                // legacy key.
                byte[] keys = packet.Slice(5, 6)
                    .ToArray()
                    .Concat(WpnPrimaryUdp.CreateLegacyKey())
                    .ToArray();
                challenges.Add(endpoint, new Challenge(keys, now + 5000));
                return Reply(0x42, keys, 17);
            }
            if (packet[4] != (byte)'C' || packet.Length != 17 ||
                !challenges.TryGetValue(endpoint, out var challenge) ||
                !packet.Slice(5).SequenceEqual(challenge.Keys))
                return null;
            // A matched challenge is removed, so each challenge is answered once.
            challenges.Remove(endpoint);
            // At 64 admissions new addresses are refused; an address already admitted is refreshed
            // with the new endpoint and deadline.
            if (admissions.Count >= 64 && !admissions.ContainsKey(endpoint.Address))
                return null;
            admissions[endpoint.Address] = new Admission(endpoint, now + 8000);
            return Reply(0x44, challenge.Keys, 145);
        }
    }

    internal IPEndPoint? TakeAdmission(IPAddress address, long now)
    {
        lock (gate)
        {
            // Expired entries are removed too, and no admission is returned twice.
            return admissions.Remove(address, out var admission) &&
                admission.ExpiresAt > now
                ? admission.Endpoint
                : null;
        }
    }

    private static byte[] Reply(byte type, byte[] keys, int length)
    {
        byte[] packet = new byte[length];
        // Reply bytes after the keys stay zero.
        RandomNumberGenerator.Fill(packet.AsSpan(0, 4));
        packet[4] = type;
        keys.CopyTo(packet, 5);
        return packet;
    }

    private sealed record Challenge(byte[] Keys, long ExpiresAt);
    private sealed record Admission(IPEndPoint Endpoint, long ExpiresAt);
}
