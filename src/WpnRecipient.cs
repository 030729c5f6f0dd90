using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace WinMX.Core;

/// <summary>
/// A user and the route to the user's primary: its IPv4 address as a little-endian u32 and its
/// UDP port. Handle, the route as every frame carries it before the name, is twelve hex digits,
/// the address then the port: 127.0.0.1 with port 6699 gives "0100007F1A2B".
/// </summary>
public sealed record WpnRecipient(string Name, uint PrimaryAddress, ushort PrimaryPort)
{
    public string Handle => FormattableString.Invariant($"{PrimaryAddress:X8}{PrimaryPort:X4}");

    /// <summary>
    /// Reads a name and a handle back. An empty name, or a handle other than twelve hex digits,
    /// fails: ("bob", "0100007F1A2B") succeeds, ("bob", "127.0.0.1") does not.
    /// </summary>
    public static bool TryParse(string? name, string? handle, [NotNullWhen(true)] out WpnRecipient? recipient)
    {
        recipient = null;
        if (string.IsNullOrEmpty(name) || handle is not { Length: 12 } ||
            !uint.TryParse(handle.AsSpan(0, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var address) ||
            !ushort.TryParse(handle.AsSpan(8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var port))
            return false;
        recipient = new(name, address, port);
        return true;
    }
}

/// <summary>
/// One whois or browse reply. A browse entry (Type 7100) has the path in Text, the size in Number
/// and 40 hex characters in Hash; the other types leave Number 0 and Hash null.
/// </summary>
public sealed record WpnLookup(WpnRecipient Recipient, ushort Type, string Text, uint Number, string? Hash);

/// <summary>
/// An incoming private message. MessageId and WireHandle are echoed unchanged in its
/// acknowledgement.
/// </summary>
public sealed record WpnPrivateMessage(WpnRecipient Sender, string Text, byte[] MessageId, string WireHandle);
