namespace WinMX.Core;

/// <summary>Frame types between a session and its primary, for ChatPacket.Frame.</summary>
internal static class ChatCommand
{
    /// <summary>The primary's answer to a login or a rename: the u16 serial, 42 as 2A 00.</summary>
    internal const ushort SerialAssignment = 1120;
    internal const ushort UserLookup = 5001;
    internal const ushort WhoisReply = 5002;
    internal const ushort UserLookupNotFound = 5003;
    internal const ushort PrivateMessageDelivery = 5101;
    internal const ushort PrivateMessageRequest = 5110;
    internal const ushort SearchRequest = 6000;
    internal const ushort StopSearch = 6001;
    internal const ushort SearchReply = 6010;
    internal const ushort SharedFiles = 7200;
    internal const ushort ShareCountFailure = 7120;
    internal const ushort DownloadRequest = 8030;
    internal const ushort ReverseDownloadRequest = 8050;
    internal const ushort TransferConfirmationRequest = 8120;
    internal const ushort RelayedDownloadRequest = 8130;
    internal const ushort ReverseCallbackRequest = 8150;
}
