using System.Text.RegularExpressions;

namespace WinMX.Core;

/// <summary>Room texts carry colour codes of the form #cNN#: "#c64#Test Room" shows as "Test Room".</summary>
internal static partial class ChatColours
{
    [GeneratedRegex("#c[0-9]+#", RegexOptions.IgnoreCase)]
    private static partial Regex ColourCode();

    internal static string PlainText(string text) => ColourCode().Replace(text, "");

    /// <summary>
    /// The room protocol is Latin-1 with one byte a character: colour codes stay, and a control or
    /// a character above U+00FF becomes '?', so "#c2#a\tb€" gives "#c2#a?b?".
    /// </summary>
    internal static string ToWire(string text) =>
        string.Concat(text.Select(static c => char.IsControl(c) || c > '\u00ff' ? '?' : c));
}
