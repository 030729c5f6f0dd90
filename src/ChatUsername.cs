/*
 * Converts between login names and displayed screen names. A login ends in a three-digit chosen
 * number, an underscore and a five-digit suffix. ScreenName strips both parts, while ForLogin adds
 * whichever parts are missing, reusing digits from the current login when it has them and random
 * digits otherwise.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace WinMX.Core;

public static class ChatUsername
{
    const string SuffixPattern = "[0-9]{3}_[0-9]{5}\\z";
    const string ChosenNumberPattern = "(?<=[^0-9])[0-9]{3}\\z";

    public static bool IsWireName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.All(c => c is >= ' ' and <= (char)255 and not '\u007f');

    public static string ScreenName(string login) =>
        Regex.Replace(login, SuffixPattern, "").Trim();

    public static string EnteredScreenName(string name)
    {
        return Regex.IsMatch(name, SuffixPattern)
            ? ScreenName(name)
            : Regex.Replace(name, ChosenNumberPattern, "").Trim();
    }

    public static string ForLogin(string name, string? currentLogin = null)
    {
        if (Regex.IsMatch(name, SuffixPattern)) return name;
        var current = Regex.Match(currentLogin ?? "", SuffixPattern);
        var visible = name;
        if (!Regex.IsMatch(name, ChosenNumberPattern))
            visible += current.Success ? current.Value[..3]
                : RandomNumberGenerator.GetInt32(1000).ToString("000", CultureInfo.InvariantCulture);
        // For example, name "bob" with current login "amy123_45678" gives "bob123_45678", taking
        // both the chosen number and the suffix from the current login.
        if (!current.Success) return FormattableString.Invariant($"{visible}_{RandomNumberGenerator.GetInt32(100000):00000}");
        return visible + current.Value[3..];
    }
}
