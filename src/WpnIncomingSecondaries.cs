/*
 * Tracks secondary peers attached to this primary and relays their traffic: private messages,
 * download handshakes, whois replies, browse entries and searches over their shared files.
 * Connected peers live in a concurrent dictionary keyed by id. Messages and downloads in flight
 * sit in plain dictionaries that are touched only under a lock on that dictionary, and each entry
 * expires 15000 ms after creation, measured by Environment.TickCount64. A download from an
 * attached peer runs in steps: ForwardDownloadAsync records a pending entry and asks the owner to
 * confirm, and ConfirmDownloadAsync then sends the downloader the owner's route. If the owner has
 * no transfer port, ForwardReverseCallbackAsync later consumes the confirmed entry and asks the
 * owner to connect back. Private messages carry a random 12-byte id that the receiver's
 * acknowledgement must echo.
 */
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

internal sealed partial class WpnIncomingSecondaries
{
    internal sealed record Peer(ushort Id, string Name, ushort Speed, ushort TransferPort);
    /// <summary>
    /// Shares of the local host itself; when SharedUploadPort is zero, ForwardDownloadAsync
    /// advertises Uploads.Port instead.
    /// </summary>
    internal sealed record HostLibrary(string Name, ushort Speed, WpnShareEntry[] Files, WpnUpload Uploads, ushort SharedUploadPort = 0);
    /// <summary>
    /// State of one attached connection; Send writes a framed packet to that peer, and
    /// LocalTransfer peers are left out of Count. Records compare by field values, and each
    /// constructed instance gets its own Shares dictionary, so two separate connections do not
    /// compare equal in the != checks below.
    /// </summary>
    private sealed record OnlinePeer(Peer initial, long ConnectedAt, Func<byte[], Task> Send, IPAddress? Address, bool LocalTransfer)
    {
        /// <summary>
        /// Starts from the positional argument; reads and writes go through Volatile so that a
        /// replaced Peer record is seen by other threads.
        /// </summary>
        private Peer peer = initial;

        internal Peer Peer
        {
            get => Volatile.Read(ref peer);
            set => Volatile.Write(ref peer, value);
        }
        /// <summary>
        /// Keyed by wire path, ignoring case, so the ContainsKey check in ForwardDownloadAsync also
        /// ignores case.
        /// </summary>
        internal System.Collections.Concurrent.ConcurrentDictionary<string, WpnShareEntry> Shares { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private const int MaximumSharesPerPeer = 10_000;
    internal const int MaximumLocalSearchResults = 100;
    private readonly SemaphoreSlim slots;
    private readonly SemaphoreSlim externalSlots;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ushort, OnlinePeer> connected;
    private readonly HashSet<ushort> allocated;
    /// <summary>
    /// Messages from an attached sender to an attached receiver, keyed by the hex form of their
    /// 12-byte id.
    /// </summary>
    private readonly Dictionary<string, PendingMessage> pendingMessages;
    /// <summary>
    /// Messages arriving from another primary, whose waiting DeliverRemoteMessageAsync call is
    /// completed through Acknowledged.
    /// </summary>
    private readonly Dictionary<string, RoutedMessage> routedMessages;
    /// <summary>
    /// One entry per downloader, uploader and path triple, so a second identical request is refused
    /// while the first is pending.
    /// </summary>
    private readonly Dictionary<(ushort Downloader, ushort Uploader, string Path), PendingDownload> pendingDownloads;
    private sealed record PendingMessage(
        OnlinePeer Sender, OnlinePeer Receiver, WpnRecipient Target, long ExpiresAt);
    private sealed record RoutedMessage(
        OnlinePeer Receiver, WpnRecipient Sender, TaskCompletionSource<bool> Acknowledged);
    private sealed record PendingDownload(
        OnlinePeer Downloader, OnlinePeer Uploader, WpnRecipient Source, long ExpiresAt,
        bool Confirmed = false);
    private ushort nextId;
    private HostLibrary? hostLibrary;
    private readonly WpnSearchActivity searchActivity;

    public WpnIncomingSecondaries(int capacity, int? externalCapacity = null)
    {
        slots = new SemaphoreSlim(capacity, capacity);
        // The external pool may start smaller than capacity but is capped at it; an
        // externalCapacity above capacity makes SemaphoreSlim throw.
        externalSlots = new SemaphoreSlim(externalCapacity ?? capacity, capacity);
        connected = new();
        allocated = [];
        pendingMessages = [];
        routedMessages = [];
        pendingDownloads = [];
        searchActivity = new();
    }

    internal void RecordSearch() => searchActivity.Record();
    internal int SearchesPerMinute(long now) => searchActivity.Count(now);
    internal int Count => connected.Values.Count(peer => !peer.LocalTransfer);
    internal HostLibrary? LocalLibrary
    {
        get => Volatile.Read(ref hostLibrary);
        set => Volatile.Write(ref hostLibrary, value);
    }

    /// <summary>
    /// Matches only the single local library, by name and ignoring case; returns null when no
    /// library is set.
    /// </summary>
    private HostLibrary? FindHost(string name)
        => LocalLibrary is { } library && library.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            ? library : null;

    private async Task ForwardDownloadAsync(OnlinePeer downloader, WpnRecipient primary,
        WpnRecipient source, string path, byte[] flags)
    {
        // When the source is the local host, the request goes straight to its upload manager and
        // no pending entry is kept.
        if (FindHost(source.Name) is { } host)
        {
            var request = System.Text.Encoding.Latin1.GetBytes($"{primary.Handle}\0{downloader.Peer.Name}\0{path}\0");
            // Confirm receives the same handle, name and path layout an attached owner would get,
            // plus the flags; a null result drops the request without a reply.
            if (host.Uploads.Confirm([.. request, .. flags]) is null) return;
            var confirmation = System.Text.Encoding.Latin1.GetBytes(
                $"{downloader.Peer.Name}\0{source.Handle}\0{source.Name}\0{path}\0");
            // The route is the 4-byte primary address followed by a 2-byte little-endian port; for
            // example, port 4660 (0x1234) is written as 0x34 0x12.
            var route = new byte[6];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(route, primary.PrimaryAddress);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(
                route.AsSpan(4), host.SharedUploadPort != 0 ? host.SharedUploadPort : host.Uploads.Port);
            await TrySendAsync(downloader, ChatPacket.Frame(
                ChatCommand.RelayedDownloadRequest, [.. confirmation, .. route]));
            return;
        }
        // Relays only to a different attached peer that has an address and lists the path. That
        // peer must be reachable on its own transfer port, or the downloader must be able to take
        // a callback.
        if (FindPeer(source.Name) is { } owner && owner != downloader && owner.Address is not null
            && owner.Shares.ContainsKey(path) && (owner.Peer.TransferPort != 0 || CanReceiveCallback(downloader)))
        {
            var tracked = (downloader.Peer.Id, owner.Peer.Id, path);
            lock (pendingDownloads)
            {
                var now = Environment.TickCount64;
                // Expired entries are pruned first, so the 256 cap below counts only live
                // requests.
                foreach (var expired in pendingDownloads.Where(entry => entry.Value.ExpiresAt <= now).ToArray())
                    pendingDownloads.Remove(expired.Key);
                // A duplicate triple is refused rather than refreshed, and at most 256 downloads
                // wait at once.
                if (pendingDownloads.Count >= 256 || !pendingDownloads.TryAdd(
                    tracked, new(downloader, owner, source, now + 15000)))
                    return;
            }
            var confirmation = System.Text.Encoding.Latin1.GetBytes(
                $"{primary.Handle}\0{downloader.Peer.Name}\0{path}\0");
            // If the owner cannot be reached, the entry is dropped so that a retry is not refused
            // as a duplicate.
            if (!await TrySendAsync(owner, ChatPacket.Frame(
                ChatCommand.TransferConfirmationRequest, [.. confirmation, .. flags])))
                lock (pendingDownloads) pendingDownloads.Remove(tracked);
        }
    }

    /// <summary>
    /// Handles the owner's confirmation. Only an unexpired, unconfirmed entry whose stored peers
    /// match both sides is accepted.
    /// </summary>
    private async Task ConfirmDownloadAsync(OnlinePeer uploader, WpnRecipient requester, string path)
    {
        if (FindPeer(requester.Name) is not { } downloader || uploader.Address is null)
            return;
        var tracked = (downloader.Peer.Id, uploader.Peer.Id, path);
        PendingDownload pending;
        lock (pendingDownloads)
        {
            if (!pendingDownloads.TryGetValue(tracked, out pending!)
                || pending.ExpiresAt <= Environment.TickCount64 || pending.Confirmed
                || pending.Downloader != downloader || pending.Uploader != uploader)
                return;
            // An owner without a transfer port keeps the entry, now marked confirmed, for
            // ForwardReverseCallbackAsync. An owner with a port gets a direct route, so the entry
            // is no longer needed.
            if (uploader.Peer.TransferPort == 0) pendingDownloads[tracked] = pending with { Confirmed = true };
            else pendingDownloads.Remove(tracked);
        }
        var command = System.Text.Encoding.Latin1.GetBytes(
            $"{downloader.Peer.Name}\0{pending.Source.Handle}\0{pending.Source.Name}\0{path}\0");
        var route = new byte[6];
        // Only an IPv4 address fills the 4 route bytes; any other address makes TryWriteBytes fail
        // or write a different count, and nothing is sent.
        if (!uploader.Address.TryWriteBytes(route, out var written) || written != 4)
            return;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(
            route.AsSpan(4), uploader.Peer.TransferPort);
        await TrySendAsync(downloader, ChatPacket.Frame(
            ChatCommand.RelayedDownloadRequest, [.. command, .. route]));
    }

    /// <summary>
    /// Acts only on an entry that ConfirmDownloadAsync marked confirmed, and removes it, so each
    /// confirmation yields at most one callback request.
    /// </summary>
    private async Task ForwardReverseCallbackAsync(
        OnlinePeer downloader, WpnRecipient primary, WpnRecipient source, string path)
    {
        if (FindPeer(source.Name) is { } target && target.Peer.TransferPort == 0
            && CanReceiveCallback(downloader))
        {
            var tracked = (downloader.Peer.Id, target.Peer.Id, path);
            lock (pendingDownloads)
            {
                if (!pendingDownloads.TryGetValue(tracked, out var pending)
                    || !pending.Confirmed || pending.ExpiresAt <= Environment.TickCount64
                    || pending.Downloader != downloader || pending.Uploader != target)
                    return;
                pendingDownloads.Remove(tracked);
            }
            var command = System.Text.Encoding.Latin1.GetBytes(
                $"{target.Peer.Name}\0{primary.Handle}\0{downloader.Peer.Name}\0{path}\0");
            var route = new byte[6];
            // CanReceiveCallback above has already shown Address to be non-null. The route carries
            // the downloader's own address and port so that the target connects back to it.
            downloader.Address!.GetAddressBytes().CopyTo(route, 0);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(
                route.AsSpan(4), downloader.Peer.TransferPort);
            await TrySendAsync(target, ChatPacket.Frame(
                ChatCommand.ReverseCallbackRequest, [.. command, .. route]));
        }
    }

    /// <summary>
    /// Requires a transfer port and a known address that WpnUpload accepts as a public callback
    /// address.
    /// </summary>
    private static bool CanReceiveCallback(OnlinePeer peer)
        => peer.Peer.TransferPort != 0 && peer.Address is { } address && WpnUpload.IsPublicCallbackAddress(address);

    /// <summary>
    /// Accepts a recipient followed by exactly one string of 1 to 500 characters with no control
    /// characters; any trailing bytes reject the request.
    /// </summary>
    private static (WpnRecipient, string)? ReadMessageRequest(ReadOnlySpan<byte> payload)
    {
        if (!WpnSession.ReadLookupRecipient(ref payload, out var recipient) || recipient is null
            || !WpnDownload.ReadString(ref payload, out var text) || !payload.IsEmpty
            || text is not { Length: >= 1 and <= 500 } || text.Any(char.IsControl))
            return null;
        return (recipient, text);
    }

    private async Task ForwardMessageAsync(
        OnlinePeer sender, WpnRecipient primary, WpnRecipient target, string message)
    {
        if (FindPeer(target.Name) is not { } receiver)
        {
            // This path calls Send directly rather than TrySendAsync, so a failed send reaches the
            // caller.
            await sender.Send(BuildDelivery(target, "User not found")); return;
        }
        // The 12 random bytes travel in the frame. Their 24-character hex form is the dictionary
        // key, the same form that ReadMessageAcknowledgement produces.
        var id = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var key = Convert.ToHexString(id);
        bool added;
        lock (pendingMessages)
        {
            var now = Environment.TickCount64;
            foreach (var expired in pendingMessages.Where(entry => entry.Value.ExpiresAt <= now).ToArray())
                pendingMessages.Remove(expired.Key);
            // Expired entries were pruned above; the cap of 256 and a key collision both lead to
            // the busy reply.
            added = pendingMessages.Count < 256 && pendingMessages.TryAdd(
                key, new(sender, receiver, target, now + 15000));
        }
        if (!added)
        {
            await sender.Send(BuildDelivery(target, "Primary busy")); return;
        }
        var forwarded = System.Text.Encoding.Latin1.GetBytes(
            $"{primary.Handle}\0{sender.Peer.Name}\0{message}\0");
        if (!await TrySendAsync(receiver, ChatPacket.Frame(
            ChatCommand.PrivateMessageRequest, [.. id, .. forwarded])))
        {
            // Removing the entry keeps a later acknowledgement from reporting success for an
            // undelivered message.
            lock (pendingMessages) pendingMessages.Remove(key);
            await sender.Send(BuildDelivery(target, "User not reachable"));
        }
    }

    /// <summary>
    /// Expected layout: a recipient, the 12-byte id, then the string SENT and nothing else. Fewer
    /// than 13 bytes after the recipient cannot hold the id plus a string.
    /// </summary>
    private static (string Id, WpnRecipient Sender)? ReadMessageAcknowledgement(ReadOnlySpan<byte> payload)
    {
        if (!WpnSession.ReadLookupRecipient(ref payload, out var recipient) || recipient is null
            || payload.Length < 13) return null;
        var id = Convert.ToHexString(payload[..12]);
        payload = payload[12..];
        if (!WpnDownload.ReadString(ref payload, out var status) || !payload.IsEmpty || status != "SENT")
            return null;
        return (id, recipient);
    }

    /// <summary>
    /// Remote-routed messages are checked first; a match on receiver, route and name completes the
    /// waiting DeliverRemoteMessageAsync. Otherwise the acknowledged sender must be routed through
    /// this primary before a local pending entry is considered.
    /// </summary>
    private async Task AcknowledgeMessageAsync(
        OnlinePeer receiver, string id, WpnRecipient sender, WpnRecipient localPrimary)
    {
        lock (routedMessages)
            if (routedMessages.TryGetValue(id, out var routed)
                && routed.Receiver == receiver && HasSameRoute(routed.Sender, sender)
                && routed.Sender.Name.Equals(sender.Name, StringComparison.OrdinalIgnoreCase))
            {
                routed.Acknowledged.TrySetResult(true); return;
            }
        if (!HasSameRoute(sender, localPrimary)) return;
        PendingMessage pending;
        lock (pendingMessages)
        {
            if (!pendingMessages.TryGetValue(id, out pending!)
                || pending.Receiver != receiver || pending.ExpiresAt <= Environment.TickCount64
                || !pending.Sender.Peer.Name.Equals(sender.Name, StringComparison.OrdinalIgnoreCase))
                return;
            pendingMessages.Remove(id);
        }
        // The entry was removed under the lock, so the original sender is told SENT at most once
        // per id.
        await TrySendAsync(pending.Sender, BuildDelivery(pending.Target, "SENT"));
    }

    /// <summary>
    /// Returns a status string for a message arriving from another primary. It yields SENT only if
    /// the receiver acknowledges within 5 seconds and a failure text otherwise, and the routed
    /// entry is removed in every case.
    /// </summary>
    internal async Task<string?> DeliverRemoteMessageAsync(
        WpnPrivateMessage delivery, string recipient, CancellationToken token)
    {
        if (FindPeer(recipient) is not { } receiver) return "User not found";
        var id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12));
        // RunContinuationsAsynchronously keeps TrySetResult, which AcknowledgeMessageAsync calls
        // while holding the routedMessages lock, from running this method's continuation inline
        // under that lock.
        var pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (routedMessages)
        {
            // Remote messages are capped at 64 waiting at once; this dictionary has no expiry, so
            // the finally block is what frees entries.
            if (routedMessages.Count >= 64 || !routedMessages.TryAdd(
                id, new(receiver, delivery.Sender, pending)))
                return "Primary busy";
        }
        try
        {
            var request = System.Text.Encoding.Latin1.GetBytes(
                $"{delivery.Sender.Handle}\0{delivery.Sender.Name}\0{delivery.Text}\0");
            if (!await TrySendAsync(receiver, ChatPacket.Frame(
                ChatCommand.PrivateMessageRequest, [.. Convert.FromHexString(id), .. request])))
                return "User not reachable";
            // WaitAsync throws TimeoutException after 5 seconds, which is caught below.
            // Cancellation through token throws an OperationCanceledException, which is not caught
            // here.
            return await pending.Task.WaitAsync(TimeSpan.FromSeconds(5), token) ? "SENT" : "User not reachable";
        }
        catch (TimeoutException) { return "User not reachable"; }
        finally { lock (routedMessages) routedMessages.Remove(id); }
    }

    /// <summary>
    /// Compares only the primary address and port; names are checked separately by callers.
    /// </summary>
    private static bool HasSameRoute(WpnRecipient left, WpnRecipient right)
        => left.PrimaryAddress == right.PrimaryAddress && left.PrimaryPort == right.PrimaryPort;

    private static byte[] BuildDelivery(WpnRecipient target, string status)
        => ChatPacket.Frame(ChatCommand.PrivateMessageDelivery,
            System.Text.Encoding.Latin1.GetBytes($"{target.Handle}\0{target.Name}\0{status}\0"));

    /// <summary>
    /// Turns the listed I/O, cancellation and disposal exceptions into false; any other exception
    /// still propagates.
    /// </summary>
    private static async Task<bool> TrySendAsync(OnlinePeer peer, byte[] frame)
    {
        try { await peer.Send(frame); return true; }
        catch (Exception exception) when (exception is IOException or SocketException
            or OperationCanceledException or ObjectDisposedException) { return false; }
    }

    /// <summary>
    /// Returns null when bytes remain after the recipient.
    /// </summary>
    private static WpnRecipient? ReadLookupTarget(ReadOnlySpan<byte> payload)
        => WpnSession.ReadLookupRecipient(ref payload, out var recipient) && payload.IsEmpty
            ? recipient : null;

    /// <summary>
    /// UserLookup maps to the not-found reply; every other type maps to the share-count failure.
    /// </summary>
    private static byte[] BuildLookupFailure(ushort type, WpnRecipient target)
        => WpnSession.BuildLookupRequest(type == ChatCommand.UserLookup
            ? ChatCommand.UserLookupNotFound : ChatCommand.ShareCountFailure, target);

    /// <summary>
    /// Linear scan over connected peers; the first name match, ignoring case, wins.
    /// </summary>
    private OnlinePeer? FindPeer(string name)
        => connected.Values.FirstOrDefault(entry => entry.Peer.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Values come first from profileInfo, then from the local host, then from the attached peer.
    /// Without any of the three, a not-found reply is sent.
    /// </summary>
    private byte[] BuildLocalWhoisReply(
        WpnRecipient target, (ushort Speed, uint OnlineSeconds, uint Files)? profileInfo)
    {
        var attached = FindPeer(target.Name);
        var host = FindHost(target.Name);
        if (attached is null && host is null && profileInfo is null)
            return WpnSession.BuildLookupRequest(ChatCommand.UserLookupNotFound, target);
        // The check above guarantees attached is non-null whenever both profileInfo and host are
        // null.
        var speed = profileInfo?.Speed ?? host?.Speed ?? attached!.Peer.Speed;
        // Without a profile, a host reports 0 seconds. An attached peer reports whole seconds
        // since it connected; for example, 90500 ms gives 90, capped at uint.MaxValue.
        var onlineSeconds = profileInfo?.OnlineSeconds ?? (attached is null ? 0
            : (uint)Math.Min(uint.MaxValue, (Environment.TickCount64 - attached.ConnectedAt) / 1000));
        var files = profileInfo?.Files ?? (uint)(host?.Files.Length ?? attached!.Shares.Count);
        return BuildWhoisReply(target, speed, onlineSeconds, files);
    }

    /// <summary>
    /// The profile block is 13 bytes: speed at offset 0, online seconds at 2 to 5, and the file
    /// count at 6 to 7. Bytes 8 to 12 stay zero.
    /// </summary>
    internal static byte[] BuildWhoisReply(
        WpnRecipient target, ushort speed, uint onlineSeconds, uint files)
    {
        var identity = System.Text.Encoding.Latin1.GetBytes(
            target.Handle + "\0" + target.Name + "\0");
        var profile = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(profile, speed);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(profile.AsSpan(2), onlineSeconds);
        // The file count is clamped to 16 bits; for example, 70000 files is reported as 65535.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(
            profile.AsSpan(6), (ushort)Math.Min(ushort.MaxValue, files));
        return ChatPacket.Frame(
            ChatCommand.WhoisReply, [.. identity, .. profile]);
    }

    /// <summary>
    /// Details are 24 bytes: the decoded hash from offset 0, then the 32-bit size written at
    /// offsets 16 and 20. A hash that decodes to more than 16 bytes makes CopyTo throw.
    /// </summary>
    internal static byte[] BuildBrowseEntry(WpnRecipient target, WpnShareEntry file)
    {
        var identity = System.Text.Encoding.Latin1.GetBytes(
            $"{target.Handle}\0{target.Name}\0{file.WirePath}\0");
        var details = new byte[24];
        Convert.FromHexString(file.Hash).CopyTo(details, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(details.AsSpan(16), file.Size);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(details.AsSpan(20), file.Size);
        return ChatPacket.Frame(7100, [.. identity, .. details]);
    }

    /// <summary>
    /// Lazy: peers and shares are read from the live concurrent dictionaries as the caller
    /// enumerates, and the token is checked once per candidate. The requesting secondary's own
    /// shares are excluded.
    /// </summary>
    internal IEnumerable<(string Owner, WpnShareEntry File)> GetSearchMatches(
        string[] terms, WpnSearchMode mode, CancellationToken token, ushort? requestingSecondary = null)
    {
        var snapshot = connected.Values
            .Where(entry => requestingSecondary is null || entry.Peer.Id != requestingSecondary)
            .SelectMany(entry => entry.Shares.Values.Select(file => (entry.Peer.Name, file)));
        // Local host files are searched only for a request from a secondary, and they come before
        // the attached peers' files.
        if (requestingSecondary is { } peerId && LocalLibrary is { } host)
            snapshot = host.Files.Select(file => (host.Name, file)).Concat(snapshot);
        foreach (var match in snapshot)
        {
            token.ThrowIfCancellationRequested();
            if (WpnSearch.Matches(match.file, terms, mode))
                yield return match;
        }
    }

    internal bool HasAttachedRecipient(string name) => FindPeer(name) is not null;

    /// <summary>
    /// When primary is given, the target must share its route. Exactly trailingBytes must follow
    /// the path, and the path must be 1 to 1024 characters with no control characters or double
    /// quotes.
    /// </summary>
    private static (WpnRecipient, string)? ReadTransferTarget(
        ReadOnlySpan<byte> payload, WpnRecipient primary, int trailingBytes)
    {
        if (!WpnSession.ReadLookupRecipient(ref payload, out var target) || target is null
            || primary is not null && !HasSameRoute(target, primary)
            || !WpnDownload.ReadString(ref payload, out var path) || payload.Length != trailingBytes
            || path is not { Length: >= 1 and <= 1024 } || path.Any(c => char.IsControl(c) || c == '"'))
            return null;
        return (target, path);
    }
}
