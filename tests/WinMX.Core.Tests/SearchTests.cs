/*
 * Round-trips the search side of the protocol through its builders and readers. It covers scanning
 * files into share entries with unique wire paths, framing the shared-file list, search and stop
 * requests, replies, term matching, recovery queries and the alternate-source check. Every built
 * frame starts with a four-byte header, so each reader here is fed the frame from offset 4.
 */
namespace WinMX.Core.Tests;

public class SearchTests
{
    private static readonly WpnRecipient Owner = new("bob_00001", 0x0100007F, 6699);
    private const string Hash = "00112233445566778899AABBCCDDEEFF";

    /// <summary>
    /// Builds a lookup the way the browse and reply decoders produce it: type 7100, the given path
    /// and size, and by default the content hash with the suffix those decoders append.
    /// </summary>
    private static WpnLookup Browse(string path, uint size = 5, string? hash = null) =>
        new(Owner, 7100, path, size, hash ?? Hash + "05000000");

    [Fact]
    public void ScanHashesReadableFilesUnderUniqueWirePaths()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string Write(string folder, string name, string text)
            {
                string path = Path.Combine(root, folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, text);
                return path;
            }
            // The two names differ only in case, so they clash with each other and with the
            // earlier SONG.mp3 entry.
            string first = Write("a", "Song.mp3", new string('x', 100)), second = Write("b", "song.mp3", "two");
            // The middle path was never written; Scan skips it, which is why one entry fewer comes
            // back.
            var additions = new List<SharedFile> { new(first, 100), new(Path.Combine(root, "gone.mp3"), 1), new(second, 3) };
            // Quotes and tabs are not allowed in Windows file names, so this case runs elsewhere
            // only; each of those characters becomes an underscore in the wire path.
            if (!OperatingSystem.IsWindows()) additions.Add(new(Write("c", "say \"hi\"\t.txt", ""), 0));
            // SONG.mp3 is already taken, so new names equal to it ignoring case are numbered from
            // (2), and the next clash gets (3).
            var previous = new[] { new WpnShareEntry("SONG.mp3", "SONG.mp3", Hash, 1) };

            var entries = WpnShareCatalog.Scan(additions, CancellationToken.None, previous);

            using (var stream = File.OpenRead(first))
                Assert.Equal(new WpnShareEntry("Song.mp3", "Song (2).mp3", WpnFileHash.Compute(stream), 100, first), entries[0]);
            Assert.Equal(("song.mp3", "song (3).mp3", 3u, second), (entries[1].Name, entries[1].WirePath, entries[1].Size, entries[1].LocalPath));
            if (!OperatingSystem.IsWindows()) Assert.Equal("say _hi__.txt", entries[2].WirePath);
            Assert.Equal(additions.Count - 1, entries.Count);
            Assert.Throws<OperationCanceledException>(() => WpnShareCatalog.Scan(additions, new CancellationToken(true), []));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void SharedFilesSplitAcrossFramesAndReadBack()
    {
        // Three hundred wire paths of over 250 characters each cannot fit in one frame, which
        // forces a split.
        var entries = Enumerable.Range(0, 300)
            .Select(index => new WpnShareEntry($"{index}.mp3", $"{index}{new string('x', 250)}.mp3", Hash, (uint)index)).ToArray();

        var frames = WpnSharedFiles.BuildFrames(entries).ToArray();

        Assert.True(frames.Length > 1);
        Assert.All(frames, frame => Assert.Equal(ChatCommand.SharedFiles, BitConverter.ToUInt16(frame)));
        // The second header field is the length of everything after the four header bytes.
        Assert.All(frames, frame => Assert.Equal(frame.Length - 4, BitConverter.ToUInt16(frame, 2)));
        // Entries come back in order, but with the name replaced by the wire path, the only path
        // the frames carry.
        Assert.Equal(entries.Select(entry => entry with { Name = entry.WirePath }),
            frames.SelectMany(frame => WpnSharedFiles.Read(frame.AsSpan(4))));
        Assert.Empty(WpnSharedFiles.BuildFrames([]));
    }

    [Fact]
    public void SharedFilesReaderDropsEntriesBrowseCannotWrite()
    {
        // Hashes that are too short, not hex or too long, plus an entry with empty paths, must all
        // be dropped by the reader.
        string[] badHashes = ["ABC", "XY", Hash + "00"];
        var sent = badHashes.Select(hash => new WpnShareEntry("x", "x.mp3", hash, 1))
            .Append(new WpnShareEntry("", "", Hash, 1)).Append(new WpnShareEntry("a.mp3", @"music\a.mp3", "", 2));
        var payload = WpnSharedFiles.BuildFrames(sent).Single()[4..];

        var read = Assert.Single(WpnSharedFiles.Read(payload));

        Assert.Equal(new WpnShareEntry("a.mp3", @"music\a.mp3", "", 2), read);
        WpnIncomingSecondaries.BuildBrowseEntry(Owner, read);
        // Cutting the final payload byte truncates the record, and the reader drops it rather than
        // return a damaged entry.
        Assert.Empty(WpnSharedFiles.Read(WpnSharedFiles.BuildFrames([read]).Single()[4..^1]));
    }

    [Fact]
    public void SearchAndStopRequestsReadBack()
    {
        // Surrounding whitespace is trimmed and inner whitespace splits the terms, keeping their
        // case.
        var read = WpnSearch.ReadRequest(WpnSearch.Request(7, " long \tSong ", WpnSearchMode.All)[4..])!.Value;
        Assert.Equal((7u, WpnSearchMode.All), (read.Id, read.Mode));
        Assert.Equal(["long", "Song"], read.Terms);
        Assert.Equal(9u, WpnSearch.ReadStop(WpnSearch.Stop(9)[4..]));
        byte[] request = WpnSearch.Request(7, "a", WpnSearchMode.Any)[4..];
        // Setting the byte after the first four to 2, dropping the last byte or adding a trailing
        // byte all make the request unreadable.
        Assert.Null(WpnSearch.ReadRequest([.. request[..4], 2, .. request[5..]]));
        Assert.Null(WpnSearch.ReadRequest(request[..^1]));
        Assert.Null(WpnSearch.ReadRequest([.. request, 0]));
        Assert.Null(WpnSearch.ReadStop(new byte[5]));
    }

    [Fact]
    public void ReplyDecodesToTheBrowseEntryOfTheFile()
    {
        var file = new WpnShareEntry("a.mp3", "a.mp3", Hash, 5);
        byte[] payload = WpnSearch.BuildReply(3, Owner, file, "ok")[4..];

        var result = WpnSearch.Decode(payload);

        // A reply decodes to the same lookup as a browse entry for that file.
        var browse = WpnSession.DecodeLookup(7100, WpnIncomingSecondaries.BuildBrowseEntry(Owner, file).AsSpan(4));
        Assert.Equal(new WpnSearchResult(3, browse!, "ok"), result);
        Assert.Equal(Browse("a.mp3"), result!.File);
        Assert.Null(WpnSearch.Decode(payload[..^1]));
    }

    /// <summary>
    /// Terms are matched against the entry name, not the wire path, ignoring case: Any needs one
    /// term, All needs every term, and an empty term list matches nothing.
    /// </summary>
    [Theory]
    [InlineData(WpnSearchMode.Any, true, "SONG")]
    [InlineData(WpnSearchMode.Any, true, "tune", "long")]
    [InlineData(WpnSearchMode.All, true, "long", "song")]
    [InlineData(WpnSearchMode.All, false, "long", "tune")]
    [InlineData(WpnSearchMode.Any, false)]
    public void MatchesTermsAgainstTheFileName(WpnSearchMode mode, bool expected, params string[] terms) =>
        Assert.Equal(expected, WpnSearch.Matches(new("The Long Song.mp3", "x.mp3", Hash, 1), terms, mode));

    /// <summary>
    /// Only the first row gives a query, Long from the file name and not a folder word. The other
    /// rows have no usable word, another type or the hashes shown, and give null.
    /// </summary>
    [Theory]
    [InlineData(@"C:\music.old\The Long Song.mp3", 7100, Hash + "05000000", "Long")]
    [InlineData("!!.mp3", 7100, Hash + "05000000", null)]
    [InlineData("a.mp3", 7110, Hash + "05000000", null)]
    [InlineData("a.mp3", 7100, null, null)]
    [InlineData("a.mp3", 7100, "0000000000000000000000000000000005000000", null)]
    public void RecoveryQueryIsALongWordOfTheName(string path, int type, string? hash, string? expected)
    {
        var file = new WpnLookup(Owner, (ushort)type, path, 5, hash);

        string? query = WpnSearch.RecoveryQuery(file);

        Assert.Equal(expected, query);
        if (query is null) return;
        // The query must find the entry as the browse list delivers it, with the wire path as its
        // name.
        var request = WpnSearch.ReadRequest(WpnSearch.Request(1, query, WpnSearchMode.Any)[4..])!.Value;
        Assert.True(WpnSearch.Matches(WpnSharedFiles.Read(WpnSharedFiles.BuildFrames(
            [new("", path, Hash, 5)]).Single()[4..])[0], request.Terms, request.Mode));
    }

    /// <summary>
    /// An alternate needs equal type, size and hash, with the hash compared ignoring case; the
    /// owner and path may differ, and a missing hash never counts.
    /// </summary>
    [Fact]
    public void AlternateNeedsSameSizeAndContentHash()
    {
        var file = Browse("a.mp3");
        Assert.True(WpnSearch.IsAlternate(file, Browse("other.mp3", hash: file.Hash!.ToLowerInvariant()) with { Recipient = Owner with { Name = "eve" } }));
        Assert.False(WpnSearch.IsAlternate(file, Browse("a.mp3", size: 6)));
        Assert.False(WpnSearch.IsAlternate(file, Browse("a.mp3", hash: "F" + file.Hash[1..])));
        Assert.False(WpnSearch.IsAlternate(file, file with { Type = 7110 }));
        Assert.False(WpnSearch.IsAlternate(file with { Hash = null }, file with { Hash = null }));
        var blank = Browse("a.mp3", hash: new string('0', 32) + "05000000");
        Assert.False(WpnSearch.IsAlternate(blank, blank));
    }
}
