/*
 * Provides a shared byte-rate limiter and the chat stream cipher with its key exchange.
 * TransferRateLimit serialises callers through a one-slot semaphore and a shared next-allowed
 * timestamp, so concurrent transfers draw on one budget. WinMxChatCipher builds and checks
 * shuffled 16-byte key blocks that carry an id. It derives separate send and receive keys from an
 * accepted block, then transforms data byte by byte through substitution tables, carrying each key
 * across calls. One of the Accept or Create...Reply methods must run before Encrypt or Decrypt.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// Limits the long-run byte rate of upload and download transfers. Zero removes
/// the limit.
/// </summary>
internal sealed class TransferRateLimit
{
    /// <summary>
    /// Lets only one waiter read and move next at a time, so two transfers cannot claim the same
    /// time slot.
    /// </summary>
    private readonly SemaphoreSlim pace = new(1);
    private int bytesPerSecond;
    /// <summary>
    /// Stopwatch timestamp before which the next chunk may not start.
    /// </summary>
    private long next;

    internal int BytesPerSecond
    {
        get => Volatile.Read(ref bytesPerSecond);
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            Volatile.Write(ref bytesPerSecond, value);
        }
    }

    internal int ChunkSize(int maximum)
    {
        var rate = BytesPerSecond;
        // Chunks are a fifth of the per-second rate, clamped to [1, maximum]: at 10000 bytes/s
        // with a maximum of 65536 a chunk is 2000 bytes, about five waits a second.
        return rate == 0 ? maximum : Math.Min(maximum, Math.Max(1, rate / 5));
    }

    internal async ValueTask WaitAsync(int bytes, CancellationToken token)
    {
        if (BytesPerSecond == 0 || bytes == 0) return;
        await pace.WaitAsync(token);
        try
        {
            var rate = BytesPerSecond;
            // Checked again after the semaphore wait, because the limit may have been set to zero
            // in the meantime.
            if (rate == 0) return;
            var now = Stopwatch.GetTimestamp();
            // Sleeps off the previous chunk's time; the first call after an idle period finds next
            // in the past and goes straight through.
            if (next > now)
                await Task.Delay(Stopwatch.GetElapsedTime(now, next), token);
            now = Stopwatch.GetTimestamp();
            // Charges this chunk forward: 2000 bytes at 10000 bytes/s puts next 0.2 s after now.
            // now is read after any delay, so time spent sleeping is not counted as credit.
            next = now + (long)(bytes * (double)Stopwatch.Frequency / rate);
        }
        finally { pace.Release(); }
    }
}

/// <summary>
/// A chat stream cipher: each call continues the stream where the last one ended, in place.
/// </summary>
public interface IChatCipher
{
    void Encrypt(byte[] data);
    void Decrypt(byte[] data);
}

public sealed class WinMxChatCipher : IChatCipher
{
    // Client/server key block ids are 87/88, or 82/83 for the secondary
    // exchange.
    private readonly bool secondary;
    /// <summary>
    /// Each key packs four one-byte registers, a in the low byte through d in the high byte; the
    /// two directions advance independently.
    /// </summary>
    private uint send, receive;
    /// <summary>
    /// Set only once a peer block has been accepted; Transform throws before that.
    /// </summary>
    private bool initialized;
    public WinMxChatCipher(bool secondary = false) => this.secondary = secondary;

    public byte[] CreateClientBlock() => CreateKeyBlock(secondary ? (byte)82 : (byte)87);

    /// <summary>
    /// Overwrites three bytes of a random block: byte 4 checks bytes 2, 5, 13 and 15, byte 9 holds
    /// the id masked by bytes 1, 8 and 14, and byte 11 checks six other bytes plus the id's top
    /// bit. None of those bytes feed each other's checks, so the order of assignment is free. The
    /// 105 shuffle steps then chain each byte into the next.
    /// </summary>
    internal static byte[] CreateKeyBlock(byte id)
    {
        var block = RandomNumberGenerator.GetBytes(16);
        block[4] = CheckFirst(block);
        block[9] = (byte)(IdMask(block) + id);
        block[11] = (byte)(CheckLast(block) + (id >> 7));
        for (var step = 0; step <= 104; step++) Shuffle(block, step, false);
        return block;
    }

    public void AcceptServerBlock(byte[] block)
    {
        // ReadBlockId yields -1 for a wrong length or a failed check, so a single comparison
        // rejects both bad blocks and blocks from the other exchange.
        if (ReadBlockId(block) != (secondary ? 83 : 88))
            throw new InvalidDataException("The server key is invalid or belongs to a different service.");
        // Keys come from the block as it was sent, still shuffled.
        send = Pack((byte)(block[2] + (secondary ? 85 : 122)), block[8], block[13], block[6]);
        receive = Pack((byte)(block[7] + (secondary ? 84 : -34)), block[3], block[9], block[5]);
        initialized = true;
    }

    /// <summary>
    /// Server side: it derives keys from its own reply the way the client will, then swaps them so
    /// its send key equals the client's receive key.
    /// </summary>
    internal byte[] CreateChatServerReply(byte[] clientBlock)
    {
        if (ReadBlockId(clientBlock) != (secondary ? 82 : 87))
            throw new InvalidDataException("The peer key is invalid or belongs to a different service.");
        var reply = CreateKeyBlock(secondary ? (byte)83 : (byte)88);
        AcceptServerBlock(reply);
        (send, receive) = (receive, send);
        return reply;
    }

    // Primary exchange: key block ids 80 (initiator) and 81 (reply).
    internal void AcceptPrimaryReply(byte[] block)
    {
        // Same scheme as the chat exchange, but ids 80 and 81 are fixed whatever secondary is, and
        // other block positions feed the keys.
        if (ReadBlockId(block) != 81) throw new InvalidDataException("The peer did not return a valid primary key.");
        send = Pack((byte)(block[4] - 103), block[12], block[10], block[7]);
        receive = Pack((byte)(block[2] - 104), block[5], block[9], block[11]);
        initialized = true;
    }

    internal byte[] CreatePrimaryServerReply(byte[] clientBlock)
    {
        if (ReadBlockId(clientBlock) != 80) throw new InvalidDataException("Expected a primary initiator key.");
        var reply = CreateKeyBlock(81);
        AcceptPrimaryReply(reply);
        (send, receive) = (receive, send);
        return reply;
    }

    internal static int ReadBlockId(ReadOnlySpan<byte> block)
    {
        if (block.Length != 16) return -1;
        // Copies the block because callers still read key bytes from the shuffled original.
        var unshuffled = block.ToArray();
        // Undoes the steps newest first, turning each add into a subtract, while every fifth step
        // is an XOR that undoes itself. Reverse order means each step sees the same previous byte
        // it saw when shuffling.
        for (var step = 104; step >= 0; step--) Shuffle(unshuffled, step, true);
        // Byte 9 minus the mask gives back the id; its top bit must also match what was added into
        // byte 11.
        var id = (byte)(unshuffled[9] - IdMask(unshuffled));
        return unshuffled[4] != CheckFirst(unshuffled)
            || unshuffled[11] != (byte)(CheckLast(unshuffled) + (id >> 7)) ? -1 : id;
    }

    public void Encrypt(byte[] data) => Transform(data, ref send, false);
    public void Decrypt(byte[] data) => Transform(data, ref receive, true);

    /// <summary>
    /// c's low two bits choose the table mode, and c advances by a lookup on the ciphertext byte:
    /// input when decrypting, output when encrypting. Both ends therefore feed c the same byte and
    /// stay in step.
    /// </summary>
    private void Transform(Span<byte> data, ref uint key, bool decrypt)
    {
        if (!initialized) throw new InvalidOperationException("The chat key exchange is incomplete.");
        var a = (byte)key;
        var b = (byte)(key >> 8);
        var c = (byte)(key >> 16);
        var d = (byte)(key >> 24);
        for (var index = 0; index < data.Length; index++)
        {
            var input = data[index];
            // Modes 0 and 1 substitute and then mask with b. Modes 2 and 3 mask with a or d and
            // then substitute. Decryption applies the inverse table and the mask in the opposite
            // order.
            var output = (c & 3) switch
            {
                0 => decrypt ? UndoZero[input ^ b] : (byte)(b ^ ModeZero[input]),
                1 => decrypt ? UndoOneAndThree[input ^ b] : (byte)(b ^ ModeOneAndThree[input]),
                2 => decrypt ? (byte)(a ^ UndoTwo[input]) : ModeTwo[a ^ input],
                _ => decrypt ? (byte)(d ^ UndoOneAndThree[input]) : ModeOneAndThree[d ^ input],
            };
            data[index] = output;
            a += b;
            b = (byte)((b ^ d) + 1);
            c += Advance[decrypt ? input : output];
            d = (byte)((d ^ c) + 1);
            c++;
        }
        // Saves the registers so the next call resumes the stream; encrypting a message in two
        // calls gives the same bytes as one call.
        key = Pack(a, b, c, d);
    }

    /// <summary>
    /// The position cycles through 0..15; step 0 mixes with a fixed seed because it has no earlier
    /// byte.
    /// </summary>
    private static void Shuffle(Span<byte> block, int step, bool undo)
    {
        var index = step & 0x0f;
        var previous = step == 0 ? (byte)87 : block[(step - 1) & 0x0f];
        block[index] = (byte)(step % 5 == 0 ? block[index] ^ previous : block[index] + (undo ? -previous : previous));
    }
    private static byte CheckFirst(byte[] block) => (byte)(block[15] ^ block[13] ^ block[5] ^ block[2]);
    private static byte CheckLast(byte[] block) => (byte)(block[12] ^ block[10] ^ block[7] ^ block[6] ^ block[3] ^ block[0]);
    private static byte IdMask(byte[] block) => (byte)(block[14] ^ block[8] ^ block[1]);
    private static uint Pack(byte a, byte b, byte c, byte d) => (uint)(a | (b << 8) | (c << 16) | (d << 24));

    private static byte[] Inverse(byte[] forward)
    {
        var result = new byte[256];
        // If forward[x] is y then result[y] is x; this needs each table to be a permutation of
        // 0..255.
        for (var index = 0; index < forward.Length; index++) result[forward[index]] = (byte)index;
        return result;
    }

    /// <summary>
    /// Added to register c after every byte, indexed by the ciphertext byte.
    /// </summary>
    private static readonly byte[] Advance = Convert.FromHexString("1624ED25A8555D1AE103684C4EFAFD6E3AEAF1F4F6219D7F44CF2D4D0D9663138FDC07C9EB3E314AA4A67A72F004E36C0519B7483DAB14F3BAD6D9B50B6BD477D78D582E87E6664034FC18F585DE27C61B7C2011C8908B6F289417A154E7EC12E200F8A5D58EDAC322FB80B8D16A3951F27E5E06BF4B82988A61E9497D1CAF999A46C0830A15C1A01FEFA95CDB86B3AC1E4281693FDFD2B4269B5629626D09A2E03C36CD8874659592C7B13076C23B2BD85F3510752C8C60AD0884D3E55AA7CB0C2A33373223BE59C4CAB2BD7B974FB9A3AEB0C50E457371575BF9FE41EE919379B6AA4738890164BB2F1D9EDDD0785043E870E4CC520267F79CBCCE0F539FFF");
    private static readonly byte[] ModeZero = Convert.FromHexString("887AC2D3A0C974E57D9DD8898B9FCA1A5BAE481371BCD0D53E98DB18905F8C7524DE1B0F7B6B972192284781DF15414D2A3AFE536CFB4AFF1DDA013427B1B48E32842D42E116080A65FC1F8F2566823646AB238762F6F98563B7AD806A8A73679577CE9A9139401EB20DBB43C8CFB9C0B078556E02E454BE11BAE62ED97CA9B35610F1D47F5AC3A69BBF4CA29314179EC533580729AA095EF52694E2F47EC7A5E88DC186D73DC6E90C052259ED701903E0EC504F44044569EB1C38E32CA1A872D1685C52E764964EACB6F05D990B0661BDF300CC60A3D6B8F7CDAF3FA4FDA7DC3CF2D2C4203051F82BB5796FDDEFFA356D9C373B8357EA0E4B49CB12312F76EE");
    private static readonly byte[] ModeTwo = Convert.FromHexString("DF9B75B8E6DE3223B0EB34625F4C2A81F0972646FC27B4804419C78E83FDD5BB52407806790229113AC445ECCD3710FBA50CA724A8394A567ED131887DACF600BAF1729243861BC50F412D42ED67D37158E8207BAA08AE33981CCA211822EE8C49BF2CBC635BDDB3CC30B266536C746B6555358D155D9D9F84D4A399941E879CC98528694DE589F53DAFC10EF7EAC8541A9AF3038F48DA8B76168238A9C0C2A1D88AD2E7A69550F4D65EFA1FE10B6801DC0DB1F205C312F92B09EF70A2044F6DFF7AE2F8D00A59B6C63BABFECBD793A4BD917CD9CEE414576E6077B57313CF9EA0473C4B6F7F51ADB7E3613F6AB92F173EE0900725DBBE5A64362EE91D965C4E");
    private static readonly byte[] ModeOneAndThree = Convert.FromHexString("78B20F49B572654BCE5FF466AEB4CF22D7398047B3FDC84CDFE9BCAA37EDA02F432B400BD4C9D36DAB17869D54BB465E219FF601580344F828AD7C0435F010D9323A6FBF3B078FAC8EB764F1F234600908B61CDC57568CA2CD4FA797D6EACB3D0C79A50690EBD1944E12A4841A2E029C2398EFE0774DE74A2D55EE26AFFCCC33D570A999C06A25838A6C597631A8307A1E05DA6E1388C44516F336819129711D1B68938D955A8967A3A13F6B500073C1BA859AFB188B52A62CB0BEFE7EEC92DD9EC53EF76982C6D2875D63F92448F51FC2E26214411151E827B97B74FF2042E4D0E17F61535B9BD875DE3C965CDBB1BD38CA0D190E7DE3B8C70AFAE5E6C32A15");
    private static readonly byte[] UndoZero = Inverse(ModeZero);
    private static readonly byte[] UndoTwo = Inverse(ModeTwo);
    private static readonly byte[] UndoOneAndThree = Inverse(ModeOneAndThree);
}
