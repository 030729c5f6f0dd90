/*
 * Holds the records for room participants and room messages, and the one-byte rank that makes
 * operators and hosts admins.
 */
namespace WinMX.Core;

public sealed record Participant(string Name, uint PrimaryAddress, ushort PrimaryPort, RoomRank Rank = RoomRank.Guest, ConnectionType Speed = ConnectionType.Unknown, uint Files = 0)
{
    public bool IsAdmin => Rank is RoomRank.Operator or RoomRank.Host;
    /// <summary>
    /// Compares only the name and the primary address and port, so a change in rank, speed or file
    /// count keeps the same identity.
    /// </summary>
    public bool SameIdentity(Participant other) => Name == other.Name && PrimaryAddress == other.PrimaryAddress && PrimaryPort == other.PrimaryPort;
}

public sealed record RoomMessage(ushort Type, string Text = "", Participant? User = null, Participant? PreviousUser = null, string? Speaker = null, bool? Typing = null);

/// <summary>A room user's rank, sent as one byte: Host is 2.</summary>
public enum RoomRank : byte
{
    Guest,
    Operator,
    Host,
}
