namespace WinMX.Core;

/// <summary>
/// Thread-safe ignored-user store. Only the whole collection is replaced, so
/// readers never see a partially updated list.
/// </summary>
public sealed class WpnIgnoredUsers
{
    public const int Maximum = 512;
    private HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);

    public static string Normalize(string? name)
        => string.IsNullOrEmpty(name) ? "" : ChatColours.PlainText(name).Trim();

    public void Set(IEnumerable<string> users)
    {
        // A name is kept only if it is 1 to 100 characters after normalizing. Case-insensitive
        // duplicates collapse, and only the first 512 remain.
        var normalized = users.Select(Normalize)
            .Where(name => name.Length > 0 && name.Length <= 100)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Maximum);
        // A new set is always published. The published set is never mutated.
        Volatile.Write(
            ref names,
            new HashSet<string>(normalized, StringComparer.OrdinalIgnoreCase));
    }

    public bool Contains(string? name)
        => Volatile.Read(in names).Contains(Normalize(name));
}
