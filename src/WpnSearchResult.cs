namespace WinMX.Core;

/// <summary>A source supporting or known for an active WPN search ID.</summary>
public sealed record WpnSearchResult(
    uint SearchId,
    WpnLookup File,
    string Status
);
