/*
 * Decodes encrypted request frames from a primary server connection and builds the channel-list
 * request. A frame is a 17-byte header (IPv4 origin at 0, UDP port at 4, request id at 8, body
 * length at 15) followed by that many body bytes, each part decrypted with the shared cipher after
 * it is read. ReadSessionAsync yields an already-decoded opening request, then calls ReadAsync
 * repeatedly on the same stream and cipher.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;

namespace WinMX.Core;

/// <summary>A decoded encrypted WPN request from a primary server connection.</summary>
internal sealed record WpnPrimaryRequest(
    IPAddress Origin,
    ushort UdpPort,
    uint RequestId,
    byte[] Body)
{
    internal bool IsChannelList => Body is [(byte)'N'];

    /// <summary>
    /// Needs exactly 19 body bytes with a first byte of 'U' or 'V'.
    /// </summary>
    internal bool IsObservedPeerFrame =>
        Body.Length == 19 && Body[0] is (byte)'U' or (byte)'V';

    /// <summary>
    /// Builds an 18-byte frame in the header layout ReadAsync decodes, with the TCP port at 6 and a
    /// length of 1 followed by the body 'N', so the decoded frame reports IsChannelList; it is
    /// returned unencrypted, and a non-IPv4 origin throws.
    /// </summary>
    internal static byte[] CreateChannelList(IPAddress origin, ushort udpPort,
                                             ushort tcpPort, uint id)
    {
        byte[] bytes = new byte[18];
        if (!origin.TryWriteBytes(bytes.AsSpan(0, 4), out int written) || written != 4)
            throw new ArgumentException("Primary channel discovery needs an IPv4 address.", nameof(origin));
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), udpPort);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(6), tcpPort);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), id);
        bytes[13] = 3;
        bytes[14] = 9;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(15), 1);
        bytes[17] = (byte)'N';
        return bytes;
    }

    /// <summary>Reads one fixed header (origin, UDP port, request id, length) and its content.</summary>
    internal static async Task<WpnPrimaryRequest> ReadAsync(
        Stream stream, WinMxChatCipher cipher, CancellationToken cancellationToken)
    {
        byte[] header = new byte[17];
        await stream.ReadExactlyAsync(header, cancellationToken);
        cipher.Decrypt(header);

        // The length comes from the decrypted header, so decryption must come first; zero gives an
        // empty body, and a stream that ends early makes ReadExactlyAsync throw.
        int length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(15));
        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken);
        cipher.Decrypt(body);

        return new WpnPrimaryRequest(
            new IPAddress(header.AsSpan(0, 4)),
            BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)),
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)),
            body);
    }

    /// <summary>Yields the opening request, then further requests until cancelled.</summary>
    internal static async IAsyncEnumerable<WpnPrimaryRequest> ReadSessionAsync(
        Stream stream,
        WinMxChatCipher cipher,
        WpnPrimaryRequest opening,
        [EnumeratorCancellation] CancellationToken token)
    {
        // The opening request is yielded without reading the stream; cancellation is checked
        // before each further read.
        token.ThrowIfCancellationRequested();
        yield return opening;
        while (!token.IsCancellationRequested) {
            yield return await ReadAsync(stream, cipher, token);
        }
    }
}
