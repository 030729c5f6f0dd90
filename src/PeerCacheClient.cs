/*
 * Fetches a list of primary peers from a peer cache over TCP and decodes the fixed 149-byte reply;
 * Encode builds a reply in the same format. FetchAsync resolves the host, tries each IPv4 address
 * in turn, reads exactly one reply and hands it to Decode. Decode checks the header, takes the
 * first 12-byte record as a key and decodes ten records, where each cipher byte both yields a
 * plain byte and picks the next key byte from Substitution. Encode runs the same chain forward, so
 * the two methods must change together.
 */
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace WinMX.Core;

public static class PeerCacheClient
{
    public const int DefaultPort = 7950;
    /// <summary>
    /// Each peer record and the key record are 12 bytes. Decode reads the IPv4 address from bytes 0
    /// to 3, the UDP port from bytes 4 and 5, the TCP port from bytes 6 and 7, both little-endian,
    /// and the flags from byte 9, and it ignores bytes 8, 10 and 11.
    /// </summary>
    private const int RecordSize = 12;
    private const int PeerCount = 10;
    /// <summary>
    /// The reply is 1 header byte, a 16-byte block, a 12-byte key and PeerCount records: 1 + 16 +
    /// 12 + 10 × 12 = 149.
    /// </summary>
    private const int ResponseSize = 149;

    public static async Task<IReadOnlyList<PrimaryPeer>> FetchAsync(string host, int port, CancellationToken cancellationToken)
    {
        // The calls use the linked token, while the catch filter checks the caller's token, so
        // once the caller cancels, a socket or I/O error is rethrown instead of moving on to the
        // next address.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.Token.ThrowIfCancellationRequested();
        var hosts = await Dns.GetHostAddressesAsync(host, attempt.Token);
        Exception? lastError = null;
        // IPv4 addresses are tried in the order DNS returns them; if there are none, the loop is
        // skipped and the final IOException has no inner exception.
        foreach (var address in hosts.Where(candidate => candidate.AddressFamily == AddressFamily.InterNetwork))
        {
            // A new client is made for each address and is disposed at the end of that iteration,
            // whether the attempt succeeded or failed.
            using var client = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                await client.ConnectAsync(address, port, attempt.Token);
                using var stream = client.GetStream();
                var response = new byte[ResponseSize];
                // Reads exactly ResponseSize bytes; a peer that closes early raises
                // EndOfStreamException, which is an IOException, so the next address is tried.
                await stream.ReadExactlyAsync(response, attempt.Token);
                // Decode's InvalidDataException is neither a socket nor an I/O error, so a
                // malformed reply ends the fetch at once instead of trying other addresses.
                return Decode(response);
            }
            catch (Exception ex) when (ex is SocketException or IOException && !cancellationToken.IsCancellationRequested)
            {
                // Only the latest failure is kept, and it becomes the inner exception of the final
                // error.
                lastError = ex;
            }
        }
        throw new IOException($"The peer cache at {host}:{port} could not be reached.", lastError);
    }

    internal static IReadOnlyList<PrimaryPeer> Decode(ReadOnlySpan<byte> response)
    {
        // Rejects any reply that is not exactly 149 bytes, whose first byte is not 56, or whose
        // block at bytes 1 to 16 does not have the id 84 as WinMxChatCipher reads it.
        if (response.Length != ResponseSize || response[0] != 56 || WinMxChatCipher.ReadBlockId(response.Slice(1, 16)) != 84)
            throw new InvalidDataException("The peer cache did not return a valid WinMX bootstrap reply.");
        // Bytes 17 onward hold 11 records: record 0 is the key and records 1 to 10 are peers.
        var records = response[17..];
        Span<byte> key = stackalloc byte[RecordSize];
        Span<byte> decoded = stackalloc byte[RecordSize];
        // The key is copied because it is rewritten byte by byte as each record is decoded.
        records[..RecordSize].CopyTo(key);
        var list = new List<PrimaryPeer>(PeerCount);
        var seen = new HashSet<IPEndPoint>();
        for (var index = 1; index <= PeerCount; index++)
        {
            // Index starts at 1 to step past the key record.
            var record = records.Slice(index * RecordSize, RecordSize);
            for (var position = 0; position < RecordSize; position++)
            {
                var value = record[position];
                // Byte arithmetic wraps. At position 9, which is subtracted, cipher 0x05 with key
                // 0x10 gives 0xF5. At position 2, which is XORed, the same bytes give 0x15.
                decoded[position] = (byte)(SubtractedAt(position) ? value - key[position] : value ^ key[position]);
                // The next key byte comes from the cipher byte, not the decoded one, at row value
                // and column position of a 12-wide table. Each record therefore depends on all the
                // records before it, and Encode can rebuild the same chain from what it writes.
                key[position] = Substitution[value * RecordSize + position];
            }
            var address = new IPAddress(decoded[..4]);
            var port = BinaryPrimitives.ReadUInt16LittleEndian(decoded[6..]);
            var flags = decoded[9];
            if (!address.Equals(IPAddress.Any) && port != 0 && flags != 0)
            {
                var endpoint = new IPEndPoint(address, port);
                // A repeated endpoint keeps only the UDP port and flags of its first record; the
                // UDP port is read from bytes 4 and 5.
                if (seen.Add(endpoint)) list.Add(new PrimaryPeer(endpoint, BinaryPrimitives.ReadUInt16LittleEndian(decoded[4..]), flags));
            }
        }
        return list;
    }

    /// <summary>
    /// Builds the reply that Decode reads: header 56, a block with id 84, a random key record and
    /// PeerCount records encoded against the key chain Decode undoes. The peers fill the first
    /// records in order; the rest decode to zeros, so Decode skips them. For example, one peer
    /// gives a reply whose record 1 decodes to it and records 2 to 10 to nothing.
    /// </summary>
    internal static byte[] Encode(IReadOnlyList<PrimaryPeer> peers)
    {
        // At most PeerCount peers fit, and passing more throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(peers.Count, PeerCount);
        var response = new byte[ResponseSize];
        response[0] = 56;
        WinMxChatCipher.CreateKeyBlock(84).CopyTo(response, 1);
        var records = response.AsSpan(17);
        // A fresh random key is drawn on each call, so the same peers give different bytes each
        // time; Decode recovers them from the key record, which is sent as is.
        var key = RandomNumberGenerator.GetBytes(RecordSize);
        key.CopyTo(records);
        Span<byte> plain = stackalloc byte[RecordSize];
        for (var index = 1; index <= PeerCount; index++)
        {
            // Cleared on each pass so that unused records and the unwritten bytes 8, 10 and 11
            // stay zero.
            plain.Clear();
            if (index <= peers.Count && peers[index - 1] is var (endpoint, udpPort, flags))
            {
                endpoint.Address.GetAddressBytes().CopyTo(plain);
                BinaryPrimitives.WriteUInt16LittleEndian(plain[4..], udpPort);
                BinaryPrimitives.WriteUInt16LittleEndian(plain[6..], (ushort)endpoint.Port);
                plain[9] = flags;
            }
            var record = records.Slice(index * RecordSize, RecordSize);
            for (var position = 0; position < RecordSize; position++)
            {
                // Mirrors Decode: addition at the subtracted positions wraps the same way, so key
                // 0x10 and plain 0xF5 at position 9 give 0x05.
                record[position] = (byte)(SubtractedAt(position) ? plain[position] + key[position] : plain[position] ^ key[position]);
                // Feeds the written cipher byte into the table exactly as Decode does, which keeps
                // both key chains in step.
                key[position] = Substitution[record[position] * RecordSize + position];
            }
        }
        return response;
    }

    /// <summary>Positions whose byte Decode undoes by subtraction and Encode makes by addition, for example 9, the flags.</summary>
    private static bool SubtractedAt(int position) => position is 0 or 1 or 3 or 7 or 9 or 10;

    /// <summary>
    /// The table is read at cipher byte × RecordSize + position, so every index up to 255 × 12 + 11
    /// = 3071 must be in range.
    /// </summary>
    private static readonly byte[] Substitution = Convert.FromHexString("C7484DC85D5C29B6300E5A70CB09D7F2A031102F5D4F94E6CFA2F1E820B047725777EC4E7D4E191E431F6B057C2EFED1AFE70E13717148312FF24F3128BBC090221E1E4645F5CC374FDC5E4C306937C26599D8E92BDD8B7ADF38694EC2FBC8A379F22E66E82CAEE180E8FC1B9CCAF88D9D280534CCB3A12E72F880633C9A7561B5B8B191323E207589C1FAB1AA17F9C9F0DFD56BDECE84A9FD81D42859CB9194527B4D52B4B684794524164A9A155263AC423673FA0433888035AB9291524A62B692AC2893D8706C50442B32FE3CFB52DCA631489E7195B0B00A8E7D0825E9E6103B19969773903C65F2D6E7A6C37AC066187E04058B68AC4733B86F35E22F715CA4C8FA6D964D1D82E15F5BCB1133A54861B0242A981DD237B24606818669176D1561255EE44C3A066B87973E5D9E8E2756E496281403F73F9C4C3434000ACD53DC55C20C6842675F70C43690A32880D64B21BB9E845D4200E2F5267F94DF0B6B270D238739C0BDBC1A6CAAFE3BA06DCE80F13FE6439629A38DA60EF52BBE8C33F9921669A29A9E25D3816343C523720664E1A643C0963040E4BB23473A95ED29079333ED46BD0CB9C22F98B30D15AED02C69470BD0E0FB70E7C3CE4AFE813A07FFF279929B0A11DC9FEF1CD47CB0DF0862B2B76937364558CDBF5A0127A3587B0C1C6E38EE0B8205381F770D4CCA9BC48042F3EBAD63AC176639DDBEC6F955A82F0CA16E166FCDBBD173CA7B4CF29F29BEC1656461B6350C60007F2C9BE155AE932485D520F4CB346266AEF2BE8191D85BDE098F234EA8E596D3170D8FC7D25B7AA8FE98ABF06A8A952116F9B99396AFD4DC7FD9B4A5ADFC7102DE1887C0D3B059FA02B2CCED80141DF102BB7CB54A81116242ECC0F3394E4AEFA88B88BFC24C8A19B0C6495F4BC8F02AFA74BC831FDBF1759B8D2D7883E2D763A45A92C5D59E5759E4480EBB703F46495549F3DB22332BD4874A6F1EFC160F9BD9D0219FA3550C6B0F2F2044BCD122EACE71258E7A4B6B24A24BE82A5D2C746E8DCE7401EC7909E7F7F8E956C3B4D229263B855F9D1D88702008551BEF4117117B9783655A56BA6DA9BCE28850E20A54B283A7AB918C5244262203C65E9136B7ACFFF039935918ABA5AE58FA8C29EDFE4D64D7B6661BBFEC38BF14BDD967C2378B6017186821B7CEEFDD265D3E057FD220AB916A1840A76CF2D3E0CF69394E6E2ACFCA2F2CBE399A3EAC8C917AA241DF255253F41556DE1A20899FD3296A28372FD7D617FE8E1ACD459D76EB543F86926FE8FF7201D26D1095F1A18AF13CAF66A6E4026A1968FEA807D6FDFBCA78673EC43E66EE0C962D976CC0D19F9DA1304BCB8F3211642534BC616E59B84BA121519A8A1FFD8B10F6ED1C38562D4911ABF5FCFDC86CC036827E3ACD5BB4D5A5D90CFD887BDDBC5549708A59292EFFC3A2FFE2A9130BB6A907761411B989C59B47156A1AF8325F939DB40CC465C71B4F9285AD02AA62937C01273FB5BB071352C842F837BC304D7548DD59AEA638CCB1B7477CC9673801F70058C7674FA2BF2BD2ECC342E57818C71286B4287D169BE6F30D74303012F0E1EC02DDCD3A90E151FFD4707DF3878F4998C483132B79C511B9B245356E995CA72199737B1901B81E3F1A579F7DFCD00F4955F2377A181CE014E5CC7C2494E8E904DA6509A4A96C266C030A82CC88D964039C2B0EA99D4020CBE63C70D8857F9946F767A4BAF3F971913C5AAA74DBCFD778525F4E9DAE03A75104122AE36140857B3DE9EF6FFF607435760D873DCD5EF737E884753791ED62F7842A45A761781BCDE0DEA3D0B81A903953B38D8E9B5D0231C9878E557D51BCDBAF07C664575D545F35D427D186C8E53A3A12834C6D57DFC6224118B5C332B63497C16CA5E76824DE9DCAF8E12C73E0726FB8EE193F5C8F62D03395EA1CDDF37E40D4043EB5281611BA380E8273BEA67F822B1FF6E9533970FFB50DDD0647C8D0D0CFDD857FFB5703E3AAE4DE2EE073B446EEE940D51E07FE13BECCB2D9A3C09F20D0AFC1CA39D79300E3F36D43A1F38D2535C58B3B3B02339877ECE073362D727CD1F69E145CBDCFEED3B78DA78FCA8E1CB77E1C350A7E56586D9BE7492E1AE6B77D42C42281E60571E5A0575BC66CAD094F84655A6624A4F72AE2C21AC61B10E29CB6FCEDA057D6E0065A20DF7DB2BCA0EA76354BEA869C34217AF47BD06BEADCA5CDC94AF869A1BDB6C1776E17D6C709BA23973A52A8D7ADF33A2F584AA5DF0EDB079011C9F4453F37FE0BD6F503E6FE33B79D7A1D39C7832DD8B8DA4850F4BA9A54083E06EAF10FD67AB650199B02596A982E06B309763A5BF979D151D9332B1D874A79DE134DE8F48EC055E19789120DEE586D90ABAAF93D537725A7D0BEAD4C0BA6D8074A0FF5FC9412121A90B05ABD168FAA16AD5060EEE81D9778C72E7C9F9ADDF8BAECE87679FA1AC28D4DD906B5152574F6734B77DCDC0F297C53A1D09E8143C1C7CA9CCF21F8D5D3022E12624903D468FBF161E8FF60E0A938DA3031BF504198CF17ADD9E9C510A4E5BB5C54AD9FAF27A23D4B8B05DBCD875761CFCF2C5F3D5E892183DD41DBFC99AB17BB454DA6FCB5E0E75D67B2981BE1EF46FB4AAB3DCB8CC6B789F044D4E98940FB082BA8193E674FBF60729CA279ACDB0B3CC98E3A81C214766ECBF683EE77125C0043F9BADA3C1AB8AB39889532C80D6616FB564FE41D7BADFA4F4ED9C4B48A41B16A1F1FE332B89568B9BCC0730842B50EA1E68553AF0361134B9DD1D9F7F8EB321F0B14C5D5236159E2DA0CA030746FB2E33D9A9A25891390D132FA6C9EB9934DA6F4EEFD285815B024FD997CD6A7B844514C9F064619FFC183B2E3364EE3C9057F951EA08C7E255A9E8EE1A08014C95EA35015B508EEF4ECE246DA6975FD94AA4F906AF74C15FDED07BAFC95CA22BF473248C322B608917836A01287AA87DED4C605927E96C44CBD8A9EA205EE6012F5A53DDE758CB13CAFD1C355A5F662515464D60A5050E7B30445977291051E541B26C0236054532EF08DA4F29EAA98365722DAD3235C13928460DF3202EF689DE1020480A31E51ED2D74007D2C9C82E1EE3153C6990FEBE76A3CFF1C6FCEE249C5860F5C6633C1101C2DE54E72BC75468CDB721AA5956F78F1CC3CA9F9B33B44860D09CFEFA28C2664CEFA88F5CCED7FB3F876791E0734AA4AF05FC84765F4BA4E578AF5EB8D2ECE881B04E584C1A248DBBAA61D943E1B1C707D94B8FDB184722AB7AF5E1DE4F0E38F0A01DDBA419999283DE3BA6CB35819FAF4D1FF5AFD7658C677A4E0F9C989B9940B7E04CE8A3135BDDA30D10120856FA852CE62EA895E73299F675E0DF282E4E68F7EC4AEA2DA77E5F662D89B5B86A348C29C232A5D49630B7E43F06D41CD84545356B0131583FBB5102BA46EC536B25BFC546E31266E4C797D770050AD107769746127D3082CB1BF93CC6B55D784758E7BD71E7AEBF084858F810138031F4D979029B15D85E714F45B115BA33B41569E2C6919EF6BA09C5EA33EE3D240BBB3B688B777B48D3FABBF176D635A1335C2D364D8682404FE5F75F3006ACC6FE044F85027A16AC410F04F802D5BEBBC2F265F9444DA54C5888C7F9850A010142D1F184081182ABB005D0749CB030157273E1F8254F41E2899310A9BB5664592D43678B218CCE3E511F6C97CF1B98CA49296583D6ECB6501D7A5BDEAF7BD1CA7C9319009DF68F6E997D38300B9EDB7EA6B65C904241CE9D7D60EA99DB43106A57B6DDCDEEA3B22A8EB0026BE9F46DB72BB63AC538F1D4271F52FCA7B64D2CEDC9296A96830423C189576672AB35A87179A70235E080940D9992E8A0C866FA8216B86934475069664D86773B3E40A8BA65BEB63B076C563D8AE9CEDB9F3DF3FDE85F5B126256076E5AA3D802CB92A41788B78D8ACECF7896327513D5CE2215C4843E7C73543D5EB6024BE191BA97AC3A0B0240DCDC8C134A74722DA487488F77FD5F25F340847978F372CB8E64FFC8A43ABAC95E659441BC3B485FABF03C2B3E7F101262D712B094E9874ACCB0E8BAC8E09041671E83808560F8A42B1D2EAEF47DC3B3BAFB10A751DEC0F5314C494440521C36BFDC58BD5300B2045384BF94DC76562A83FF6F652340AEA8123F54B36165912515CEBB4C39C943A7EF6228CB151C76C0C567C2D7DD2AF0FC8E4AF8DD513F9C71527E441CF65DC82AEA1BDF1439A60BD29E3D37EDF663B34D623714DAE41C1C182D280EF5E798689EC1F93A86AC644A7DAA90EFB4082DBA4E50EBE5851AED8E927B9462D988B6933C40F56860B7A64D2FBA415D4683B78D52F6739AD0659BF3263EB10EF9945A1403FBED77F9ACBA7");
}

/// <summary>
/// A primary that a peer cache lists. FreeSecondarySlots is the record's flags byte, so a listed
/// primary has at least one.
/// </summary>
public sealed record PrimaryPeer(IPEndPoint TcpEndpoint, ushort UdpPort, byte FreeSecondarySlots);
