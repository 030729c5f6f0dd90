/*
 * Classifies a newly accepted connection by what the peer sends after a one-byte 0x31 greeting,
 * then hands the stream to a serve callback. Plain-text GET and SEND openings go straight to the
 * upload or reverse-transfer service with an empty block. Anything else is read as a 16-byte
 * block, and the block's id selects one of three services or throws InvalidDataException.
 * ReadClientBlockAsync sends the same greeting and reads 16 bytes without classifying them.
 */
using System.IO;

namespace WinMX.Core;

internal static class WpnIncomingHandshake
{
    internal enum Service
    {
        PrimaryPeer,
        SecondaryLogin,
        HostedRoom,
        DirectUpload,
        ReverseTransfer,
    }

    internal static async Task DispatchAsync(
        Stream stream,
        Func<Service, Stream, byte[], CancellationToken, Task> serve,
        CancellationToken token)
    {
        byte[] block = new byte[16];
        Service? transfer = null;
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // The five-second limit covers only the greeting and the opening bytes; serve runs
            // under the caller's token alone.
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            await stream.WriteAsync(new byte[] { 0x31 }, deadline.Token);
            await stream.ReadExactlyAsync(block.AsMemory(0, 3), deadline.Token);
            if (block.AsSpan(0, 3).SequenceEqual("GET"u8))
            {
                transfer = Service.DirectUpload;
            }
            else if (block.AsSpan(0, 3).SequenceEqual("SEN"u8))
            {
                await stream.ReadExactlyAsync(block.AsMemory(3, 1), deadline.Token);
                if (block[3] != (byte)'D')
                    throw new InvalidDataException("Invalid reverse transfer command.");
                transfer = Service.ReverseTransfer;
            }
            else
            {
                // The three bytes already read stay as the start of the 16-byte block.
                await stream.ReadExactlyAsync(block.AsMemory(3), deadline.Token);
            }
        }
        if (transfer is { } direct)
        {
            await serve(direct, stream, [], token);
            return;
        }
        var service = WinMxChatCipher.ReadBlockId(block) switch
        {
            80 => Service.PrimaryPeer,
            82 => Service.SecondaryLogin,
            87 => Service.HostedRoom,
            _ => throw new InvalidDataException("Unsupported incoming WinMX handshake.")
        };
        await serve(service, stream, block, token);
    }

    internal static async Task<byte[]> ReadClientBlockAsync(Stream stream, CancellationToken token)
    {
        await stream.WriteAsync(new byte[] { 0x31 }, token);
        byte[] block = new byte[16];
        await stream.ReadExactlyAsync(block, token);
        return block;
    }
}
