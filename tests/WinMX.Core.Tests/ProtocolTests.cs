/*
 * Tests the wire formats and codecs. It covers chat frame layout, screen-name suffixes, connection
 * type names, room address codes, recipient handles, colour codes, the chat and UDP ciphers, peer
 * cache reply checks and the sampled file hash. Each test builds values, decodes or round-trips
 * them, and checks refusals of bad input.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace WinMX.Core.Tests;

public class ProtocolTests
{
    [Fact]
    public void ChatPacketFramesCarryTypeLengthAndFields()
    {
        // A frame is a little-endian type (0xFDE8) and payload length (0) with no payload.
        Assert.Equal([0xE8, 0xFD, 0, 0], ChatPacket.KeepAlive());
        // The length field has 16 bits, so a 65 536-byte payload is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => ChatPacket.Frame(1, new byte[65536]));

        var join = ChatPacket.Join("Lobby_0100007F1F90", "bob");
        Assert.Equal(0x64, BinaryPrimitives.ReadUInt16LittleEndian(join));
        Assert.Equal(join.Length - 4, BinaryPrimitives.ReadUInt16LittleEndian(join.AsSpan(2)));
        // Room, NUL, speed (Unknown = 0), address, port, files, name, NUL.
        Assert.Equal("Lobby_0100007F1F90\0"u8.ToArray(), join[4..23]);
        Assert.Equal(new byte[12], join[23..35]);
        Assert.Equal("bob\0"u8.ToArray(), join[35..]);

        var rename = ChatPacket.Rename("al", ConnectionType.Cable, 0x0100007F, 6699, 3);
        Assert.Equal(0x65, BinaryPrimitives.ReadUInt16LittleEndian(rename));
        // 0x0100007F little-endian starts with byte 0x7F, so the 7 at offset 4 reads as the speed
        // field, the port sits at offset 10 and the name starts at 16.
        Assert.Equal(7, BinaryPrimitives.ReadUInt16LittleEndian(rename.AsSpan(4)));
        Assert.Equal(6699, BinaryPrimitives.ReadUInt16LittleEndian(rename.AsSpan(10)));
        Assert.Equal("al\0"u8.ToArray(), rename[16..]);

        Assert.Throws<ArgumentException>(() => ChatPacket.Join("room\n", "bob"));
        // U+0100 is outside Latin-1, so the name cannot be encoded.
        Assert.Throws<ArgumentException>(() => ChatPacket.Rename("b\u0100b", ConnectionType.Dsl, 0, 0));
    }

    [Fact]
    public void ScreenNamesDropOnlyTheLoginSuffix()
    {
        // The suffix is three digits, an underscore and five digits. Only that shape is dropped.
        Assert.Equal("Bob", ChatUsername.ScreenName("Bob123_45678"));
        Assert.Equal("Bob", ChatUsername.EnteredScreenName("Bob123"));
        // A name made only of digits is kept whole.
        Assert.Equal("12345", ChatUsername.EnteredScreenName("12345"));
        // ForLogin reuses the suffix of the login given, here "042_12345".
        Assert.Equal("Bob042_12345", ChatUsername.ForLogin("Bob", "Al042_12345"));
        Assert.Matches("^Bob[0-9]{3}_[0-9]{5}$", ChatUsername.ForLogin("Bob"));
        Assert.False(ChatUsername.IsWireName(" "));
    }

    [Fact]
    public void ConnectionTypesShowTheirNamesAndUnknownOtherwise()
    {
        // Values 1 to 10 have names, and 0 or anything above 10 shows as "Unknown".
        Assert.Equal("Unknown", ConnectionTypes.DisplayName(default));
        Assert.Equal("Dial-up 14.4K", ConnectionTypes.DisplayName((ConnectionType)1));
        Assert.Equal("T3+", ConnectionTypes.DisplayName((ConnectionType)10));
        Assert.Equal("Unknown", ConnectionTypes.DisplayName((ConnectionType)11));
    }

    [Fact]
    public void RoomAddressesRoundTripAndRefuseBadCodes()
    {
        var endpoint = new IPEndPoint(IPAddress.Parse("10.1.2.3"), 8080);
        var address = RoomAddress.ForEndpoint("My_Room", endpoint);
        Assert.Equal("My_Room_0302010A1F90", address);
        Assert.Equal(endpoint, RoomAddress.Endpoint(address));
        // A code one digit short and an all-zero address are both refused.
        Assert.Throws<FormatException>(() => RoomAddress.Endpoint("Room_0302010A1F9"));
        Assert.Throws<FormatException>(() => RoomAddress.Endpoint("Room_000000001F90"));
        Assert.Throws<ArgumentException>(() => RoomAddress.ForEndpoint("Room", new IPEndPoint(IPAddress.Any, 1)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ChatCipherKeyExchangeGivesBothEndsOneStream(bool secondary)
    {
        var client = new WinMxChatCipher(secondary);
        var server = new WinMxChatCipher(secondary);
        // Both ends must agree on the secondary flag for the key exchange to succeed.
        client.AcceptServerBlock(server.CreateChatServerReply(client.CreateClientBlock()));
        foreach (var text in new[] { "hello", "and more" })
        {
            var bytes = Encoding.Latin1.GetBytes(text);
            client.Encrypt(bytes);
            Assert.NotEqual(text, Encoding.Latin1.GetString(bytes));
            server.Decrypt(bytes);
            Assert.Equal(text, Encoding.Latin1.GetString(bytes));
        }
        // A block for the other service is refused, and so is a damaged one.
        Assert.Throws<InvalidDataException>(() => server.CreateChatServerReply(new WinMxChatCipher(!secondary).CreateClientBlock()));
        var damaged = client.CreateClientBlock();
        damaged[4] ^= 1;
        Assert.Throws<InvalidDataException>(() => server.CreateChatServerReply(damaged));
    }

    [Fact]
    public void RecipientHandleRoundTripsAndRefusesOthers()
    {
        var recipient = new WpnRecipient("bob_00042", 0x0100007F, 6699);
        // The handle is the address as eight hex digits followed by the port, 6699 = 0x1A2B.
        Assert.Equal("0100007F1A2B", recipient.Handle);
        Assert.True(WpnRecipient.TryParse(recipient.Name, recipient.Handle, out var parsed));
        Assert.Equal(recipient, parsed);
        Assert.False(WpnRecipient.TryParse("", recipient.Handle, out _));
        // Refused: 11 or 13 characters, a non-hex digit, dotted notation, and a leading space.
        foreach (var handle in new[] { "0100007F1A2", "0100007F1A2B0", "0100007F1A2G", "127.0.0.1:66", " 100007F1A2B" })
            Assert.False(WpnRecipient.TryParse("bob", handle, out _));
    }

    [Fact]
    public void ColourCodesAreDroppedForDisplayAndKeptOnTheWire()
    {
        Assert.Equal("SyleVio Test Room", ChatColours.PlainText("#c64#SyleVio Test Room"));
        // Codes are removed in either case with any number. A code only counts when # follows the
        // digits.
        Assert.Equal("a b", ChatColours.PlainText("#C1#a #c221#b"));
        Assert.Equal("#c2 not a code#", ChatColours.PlainText("#c2 not a code#"));
        // On the wire a tab and the euro sign, which Latin-1 lacks, become '?', while é is kept.
        Assert.Equal("#c2#a?b?\u00e9", ChatColours.ToWire("#c2#a\tb\u20ac\u00e9"));
    }

    [Fact]
    public void UdpCipherRoundTripsAndKeepsTheId()
    {
        var packet = WpnPrimaryUdp.CreateInitiation(0x01020304, WpnPrimaryUdp.CreateLegacyKey(), 1, 2, 6699);
        var plain = packet.ToArray();
        WpnUdpCipher.Encrypt(packet);
        // The first four bytes stay plain, so the id can be read before decryption.
        Assert.Equal(plain[..4], packet[..4]);
        Assert.NotEqual(plain[4..], packet[4..]);
        WpnUdpCipher.Decrypt(packet);
        Assert.Equal(plain, packet);
    }

    [Fact]
    public void PeerCacheDecodeRefusesMalformedReplies()
    {
        var reply = new byte[149];
        reply[0] = 56;
        WinMxChatCipher.CreateKeyBlock(84).CopyTo(reply, 1);
        // Each of these is refused: one byte short of 149, a different first byte, and a key block
        // made from 85 instead of 84.
        Assert.Throws<InvalidDataException>(() => PeerCacheClient.Decode(reply[..148]));
        Assert.Throws<InvalidDataException>(() => PeerCacheClient.Decode([57, .. reply[1..]]));
        WinMxChatCipher.CreateKeyBlock(85).CopyTo(reply, 1);
        Assert.Throws<InvalidDataException>(() => PeerCacheClient.Decode(reply));
    }

    [Fact]
    public void FileHashSamplesBlocksOneStrideApart()
    {
        var data = new byte[1 << 20];
        new Random(7).NextBytes(data);
        string Hash() => WpnFileHash.Compute(new MemoryStream(data));
        var original = Hash();
        // The hash is 32 uppercase hex digits.
        Assert.Matches("^[0-9A-F]{32}$", original);
        // Only the blocks at 0 and 655,360 are read; a change between them is not seen.
        data[300_000] ^= 1;
        Assert.Equal(original, Hash());
        data[655_360] ^= 1;
        Assert.NotEqual(original, Hash());
        Assert.Equal(new string('0', 32), WpnFileHash.Compute(new MemoryStream(new byte[16])));
    }
}
