/*
 * Answers channel-list requests read from a peer stream with encrypted UDP room replies, and
 * checks a requester with a UDP challenge. ServeVerifiedPeerAsync reads requests in a loop. It
 * drops those not from the requester endpoint, those within two seconds of its last reply, and
 * repeats known to WpnPrimaryListingHistory, then passes the rest to ReplyAsync.
 * VerifyRequesterAsync sends an initiation carrying a fresh key and accepts only a reply that
 * echoes that key.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

internal static class WpnRoomAdvertisement {
    internal static async Task ServeVerifiedPeerAsync(
        Stream stream,WinMxChatCipher cipher,IPEndPoint requester,
        Func<HostedRoom?> getRoom,
        WpnPrimaryListingHistory history,
        Func<IPEndPoint,byte[],CancellationToken,ValueTask> send,
        CancellationToken token)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // long.MinValue lets the first request pass the two-second limit.
        long nextReply = long.MinValue;
        while (true)
        {
            // The 30-second limit restarts for each request; if none arrives in time, ReadAsync is
            // cancelled and the exception ends the loop, which ends in no other way.
            stop.CancelAfter(TimeSpan.FromSeconds(30));
            WpnPrimaryRequest request =
                await WpnPrimaryRequest.ReadAsync(stream,cipher,stop.Token);
            HostedRoom? room = getRoom();
            long now = Environment.TickCount64;
            // TryBegin is checked last, so a request dropped by an earlier check is not recorded
            // as answered.
            if (room is null || !request.IsChannelList ||
                request.UdpPort != requester.Port ||
                !request.Origin.Equals(requester.Address) || now < nextReply ||
                !history.TryBegin(request,now)) continue;
            if (!await ReplyAsync(request,room.ListingName,
                room.ListingTopic,room.ParticipantCount,
                room.ParticipantLimit,(ushort)room.Port,requester,
                send,stop.Token))
                continue;
            // Set only after a reply is sent: a reply at 10000 means requests read before 12000
            // are skipped.
            nextReply = now + 2000;
        }
    }

    internal static async Task<bool> VerifyRequesterAsync(
        ushort tcpPort,Func<byte[],ValueTask<byte[]>> exchange)
    {
        byte[] key = WpnPrimaryUdp.CreateLegacyKey();
        uint transactionId = BinaryPrimitives.ReadUInt32LittleEndian(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
        byte[] probe = WpnPrimaryUdp.CreateInitiation(
            transactionId,key,0,0,tcpPort);
        WpnUdpCipher.Encrypt(probe);
        byte[] encrypted = await exchange(probe);
        // A reply that is not exactly 17 bytes is refused before decrypting.
        if (encrypted.Length != 17) return false;
        WpnUdpCipher.Decrypt(encrypted);
        return IsMatchingChallenge(encrypted,key);
    }

    /// <summary>
    /// Requires a 17-byte reply, a 6-byte key, 0x42 at offset 4, and bytes 5 to 10 equal to the
    /// key.
    /// </summary>
    internal static bool IsMatchingChallenge(
        ReadOnlySpan<byte> reply,ReadOnlySpan<byte> key) =>
        reply.Length == 17 && key.Length == 6 && reply[4] == 0x42 &&
        reply[5..11].SequenceEqual(key);

    internal static async Task<bool> ReplyAsync(
        Stream peer,WinMxChatCipher cipher,string room,string topic,
        uint users,uint capacity,ushort tcpPort,
        IPEndPoint verifiedRequester,
        Func<IPEndPoint,byte[],CancellationToken,ValueTask> send,
        CancellationToken token) =>
        await ReplyAsync(await WpnPrimaryRequest.ReadAsync(peer,cipher,token),
            room,topic,users,capacity,tcpPort,verifiedRequester,send,token);

    /// <summary>
    /// Replies only when the request's origin and UDP port are both set and equal the verified
    /// endpoint, and sends only there; true means the packet was sent.
    /// </summary>
    internal static async Task<bool> ReplyAsync(
        WpnPrimaryRequest request,string room,string topic,uint users,
        uint capacity,ushort tcpPort,IPEndPoint verifiedRequester,
        Func<IPEndPoint,byte[],CancellationToken,ValueTask> send,
        CancellationToken token)
    {
        if (!request.IsChannelList || request.UdpPort == 0 ||
            request.Origin.Equals(IPAddress.Any)) return false;
        if (!verifiedRequester.Address.Equals(request.Origin) ||
            verifiedRequester.Port != request.UdpPort) return false;
        uint transactionId = BinaryPrimitives.ReadUInt32LittleEndian(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
        byte[] packet = WpnPrimaryUdp.CreateRoomReply(
            transactionId,request.RequestId,users,capacity,
            tcpPort,room,topic);
        WpnUdpCipher.Encrypt(packet);
        await send(verifiedRequester,packet,token);
        return true;
    }
}

/// <summary>
/// Remembers the channel-list requests answered in the last minute by origin and request id, so a
/// repeated request is answered once: TryBegin of (1.2.3.4, id 7) at 0 is true, again at 59999
/// false, and at 60000 true. It holds at most 256 requests, forgetting the oldest first.
/// </summary>
internal sealed class WpnPrimaryListingHistory
{
    private const long Window = 60_000;
    private const int Capacity = 256;
    private readonly Dictionary<(IPAddress Origin, uint RequestId), long> answered = [];

    internal bool TryBegin(WpnPrimaryRequest request, long now)
    {
        lock (answered)
        {
            // Expired entries are pruned first, and an entry exactly 60000 ms old already counts
            // as expired.
            foreach (var expired in answered.Where(entry => entry.Value <= now - Window).ToArray())
                answered.Remove(expired.Key);
            if (answered.ContainsKey((request.Origin, request.RequestId))) return false;
            // Eviction happens only when the table is still full after pruning, and it removes the
            // entry with the oldest time.
            if (answered.Count >= Capacity) answered.Remove(answered.MinBy(entry => entry.Value).Key);
            answered[(request.Origin, request.RequestId)] = now;
            return true;
        }
    }
}
