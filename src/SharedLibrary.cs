/*
 * Builds a sorted list of shareable files by walking root paths depth-first with an explicit
 * stack. It skips links, junctions, paths below them and transfer artifacts, and counts unreadable
 * items instead of failing. Two sets, case-insensitive on Windows, make sure each directory and
 * each file is processed once.
 */
namespace WinMX.Core;

public static class SharedLibrary
{
    public static SharedLibrarySnapshot Scan(IEnumerable<string> roots, CancellationToken token = default, bool includeSubfolders = true)
    {
        var files = new List<SharedFile>();
        // Follows file-system case rules: on Windows C:\A and c:\a collapse to one entry,
        // elsewhere they stay distinct.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var indexedFiles = new HashSet<string>(comparer);
        void IndexFile(FileInfo file)
        {
            if (WpnDownload.IsTransferArtifact(file.Name))
                return;
            // Reading the length before touching the set means a file that vanishes and throws
            // here is never recorded as indexed.
            var length = file.Length;
            if (indexedFiles.Add(file.FullName))
                files.Add(new SharedFile(file.FullName, length));
        }
        var visitedDirectories = new HashSet<string>(comparer);
        var pending = new Stack<string>(roots);
        var inaccessibleItems = 0;
        while (pending.TryPop(out var current))
        {
            token.ThrowIfCancellationRequested();
            // Overlapping roots can queue the same directory twice; the second pop is ignored.
            if (!visitedDirectories.Add(current))
                continue;
            try
            {
                var attributes = File.GetAttributes(current);
                // A root under a reparse point is dropped without being counted as inaccessible.
                if (!HasPhysicalPath(current)) continue;
                if ((attributes & FileAttributes.Directory) == 0)
                    IndexFile(new FileInfo(current));
                else foreach (var entry in new DirectoryInfo(current).EnumerateFileSystemInfos())
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // Links and junctions are skipped.
                        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                            continue;
                        if (entry is DirectoryInfo child)
                        {
                            // With includeSubfolders false, only the direct files of each root are
                            // indexed.
                            if (includeSubfolders)
                                pending.Push(child.FullName);
                        }
                        else if (entry is FileInfo file)
                            IndexFile(file);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // One failing entry is skipped while the rest of the directory continues.
                        inaccessibleItems++;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                inaccessibleItems++;
            }
        }
        // The sort uses ordinal ignore-case on every platform, so output order does not depend on
        // root order or push order.
        files.Sort((first, second) => StringComparer.OrdinalIgnoreCase.Compare(first.Path, second.Path));
        return new SharedLibrarySnapshot(files, inaccessibleItems);
    }

    internal static bool HasPhysicalPath(string path)
    {
        // Walks from the path up to the drive root, e.g. C:\a\b, C:\a, C:\; GetDirectoryName
        // returns null past the root and ends the loop.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                return false;
        return true;
    }
}

public sealed record SharedFile(string Path, long Length);

public sealed record SharedLibrarySnapshot(IReadOnlyList<SharedFile> Files, int InaccessibleItems);
