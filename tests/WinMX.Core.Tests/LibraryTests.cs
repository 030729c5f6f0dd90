/*
 * Tests folder scanning and the ignore list. The scan dedupes its roots, counts roots it cannot
 * reach, leaves partial downloads out and honours cancellation. The ignore list matches names
 * after dropping colour codes and case, with length and count limits.
 */
namespace WinMX.Core.Tests;

public sealed class LibraryTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void ScanListsFilesOnceAndLeavesPartialDownloadsOut()
    {
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "B.txt"), "bb");
        File.WriteAllText(Path.Combine(root, "sub", "a.txt"), "a");
        var download = new WpnLookup(new WpnRecipient("bob", 1, 1), 7100, "c.txt", 9, new string('A', 40));
        File.WriteAllText(WpnDownload.PartialPath(download, Path.Combine(root, "c.txt"))!, "part");
        var missing = Path.Combine(root, "missing");

        // The root given twice is listed once, and the missing folder counts as one inaccessible
        // item rather than failing the scan.
        var all = SharedLibrary.Scan([root, root, missing]);
        Assert.Equal([Path.Combine(root, "B.txt"), Path.Combine(root, "sub", "a.txt")], all.Files.Select(file => file.Path));
        // Length is the file's byte count: "bb" is 2.
        Assert.Equal(2, all.Files[0].Length);
        Assert.Equal(1, all.InaccessibleItems);

        var top = SharedLibrary.Scan([root], includeSubfolders: false);
        Assert.Equal([Path.Combine(root, "B.txt")], top.Files.Select(file => file.Path));
        // A token already cancelled makes the scan throw before returning.
        Assert.Throws<OperationCanceledException>(() => SharedLibrary.Scan([root], new CancellationToken(true)));
    }

    [Fact]
    public void IgnoredUsersMatchPlainNamesIgnoringCase()
    {
        var ignored = new WpnIgnoredUsers();
        // Entries are trimmed and stripped of colour codes. A 101-character name and an empty one
        // are dropped.
        ignored.Set(["#c4#Bob ", new string('x', 101), ""]);
        Assert.True(ignored.Contains("bob"));
        Assert.True(ignored.Contains("#c9#BOB"));
        Assert.False(ignored.Contains(new string('x', 101)));
        Assert.False(ignored.Contains(null));
        // Set replaces the whole list and keeps only the first 512 names, user0 to user511.
        ignored.Set(Enumerable.Range(0, 600).Select(index => $"user{index}"));
        Assert.True(ignored.Contains("user511"));
        Assert.False(ignored.Contains("user512"));
    }
}
