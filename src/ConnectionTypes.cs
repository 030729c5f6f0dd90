namespace WinMX.Core;

public static class ConnectionTypes
{
    /// <summary>
    /// Any value without a case, including numbers cast outside the enum, shows as "Unknown".
    /// </summary>
    public static string DisplayName(ConnectionType speed) => speed switch
    {
        ConnectionType.DialUp14K => "Dial-up 14.4K",
        ConnectionType.DialUp28K => "Dial-up 28.8K",
        ConnectionType.DialUp33K => "Dial-up 33.6K",
        ConnectionType.DialUp56K => "Dial-up 56K",
        ConnectionType.Isdn64K => "ISDN 64K",
        ConnectionType.Isdn128K => "ISDN 128K",
        ConnectionType.Cable => "Cable",
        ConnectionType.Dsl => "DSL",
        ConnectionType.T1 => "T1",
        ConnectionType.T3 => "T3+",
        _ => "Unknown"
    };
}

/// <summary>
/// A user's line speed, sent on the wire as a u16: Cable is 7. Unknown is 0, what a join without a
/// speed sends.
/// </summary>
public enum ConnectionType : ushort
{
    Unknown,
    DialUp14K,
    DialUp28K,
    DialUp33K,
    DialUp56K,
    Isdn64K,
    Isdn128K,
    Cable,
    Dsl,
    T1,
    T3,
}
