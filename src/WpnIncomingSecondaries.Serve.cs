using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;

namespace WinMX.Core;

internal sealed partial class WpnIncomingSecondaries
{
    /// <summary>
    /// A whois or browse passed to an attached user's session that has not been answered in this
    /// time is answered from what the node holds.
    /// </summary>
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(5);
    /// <summary>A session sends a keep-alive each minute, so one silent for three has gone.</summary>
    private static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(3);
    private readonly List<PendingLookup> pendingLookups = [];
    private sealed record PendingLookup(OnlinePeer Asker, OnlinePeer Target, bool Browse)
    {
        public TaskCompletionSource Answered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Serves one SecondaryLogin connection after its key block: the key exchange, the login 1001
    /// answered by SerialAssignment with the user's Id as serial (base "bob" with Id 42 is
    /// "bob_00042"), then each frame the session sends until it leaves or is silent past IdleLimit.
    /// A connection past its slots (externalSlots for a non-loopback address) is closed at once.
    /// While connected the user is found by name; on leaving, everything pending on it goes too.
    /// </summary>
    internal async Task ServeAsync(Stream stream, byte[] block, IPAddress address, WpnRecipient primary,
        Func<WpnChannel?> listing, CancellationToken token)
    {
        var pool = IPAddress.IsLoopback(address) ? slots : externalSlots;
        if (!pool.Wait(0)) return;
        OnlinePeer? peer = null;
        var searches = new ConcurrentDictionary<uint, CancellationTokenSource>();
        try
        {
            var cipher = new WinMxChatCipher(secondary: true);
            await stream.WriteAsync(cipher.CreateChatServerReply(block), token);
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
            idle.CancelAfter(IdleLimit);
            var (type, payload) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, idle.Token);
            if (type != 1001 || WpnChannelBrowser.ReadLogin(payload) is not { } login)
                throw new InvalidDataException("The secondary did not log in.");
            var writer = new SemaphoreSlim(1);
            // Frames are encrypted under the writer lock, so the cipher advances in wire order.
            async Task Send(byte[] frame)
            {
                await writer.WaitAsync(token);
                try { cipher.Encrypt(frame); await stream.WriteAsync(frame, token); }
                finally { writer.Release(); }
            }
            ushort id;
            lock (allocated) do id = ++nextId; while (!allocated.Add(id));
            peer = new(new(id, UserName(login.Name, id), (ushort)login.Speed, login.Port),
                Environment.TickCount64, Send, address, LocalTransfer: false);
            connected[id] = peer;
            await Send(Serial(id));
            while (true)
            {
                idle.CancelAfter(IdleLimit);
                (type, payload) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, idle.Token);
                await HandleAsync(peer, type, payload, primary, listing, searches);
            }
        }
        finally
        {
            foreach (var search in searches.Values) search.Cancel();
            if (peer is not null) Forget(peer);
            pool.Release();
        }
    }

    private static string UserName(string baseName, ushort id) => FormattableString.Invariant($"{baseName}_{id:00000}");

    private static byte[] Serial(ushort id)
    {
        var serial = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(serial, id);
        return ChatPacket.Frame(ChatCommand.SerialAssignment, serial);
    }

    /// <summary>
    /// Hands one frame to its rule. The identity report 909, the queue status 900, the keep-alive
    /// and any unknown or malformed frame change nothing.
    /// </summary>
    private async Task HandleAsync(OnlinePeer peer, ushort type, byte[] payload, WpnRecipient primary,
        Func<WpnChannel?> listing, ConcurrentDictionary<uint, CancellationTokenSource> searches)
    {
        switch (type)
        {
            // A rename keeps the Id, so the new name takes the same serial.
            case 1001 when WpnChannelBrowser.ReadLogin(payload) is { } rename:
                peer.Peer = peer.Peer with
                { Name = UserName(rename.Name, peer.Peer.Id), Speed = (ushort)rename.Speed, TransferPort = rename.Port };
                await peer.Send(Serial(peer.Peer.Id));
                break;
            case 9101:
                if (listing() is { } room) await peer.Send(WpnChannelBrowser.BuildChannelResult(room));
                break;
            case 5100 when ReadMessageRequest(payload) is ({ } target, { } text):
                await ForwardMessageAsync(peer, primary, target, text);
                break;
            case 5199 when ReadMessageAcknowledgement(payload) is ({ } id, { } sender):
                await AcknowledgeMessageAsync(peer, id, sender, primary);
                break;
            case ChatCommand.UserLookup or 7001 when ReadLookupTarget(payload) is { } target:
                _ = LookUpAsync(peer, type, target);
                break;
            case ChatCommand.WhoisReply or 7100 or 7110:
                await PassLookupAnswerAsync(peer, type, payload);
                break;
            case ChatCommand.SearchRequest when WpnSearch.ReadRequest(payload) is { } search:
                RecordSearch();
                var running = new CancellationTokenSource();
                searches.AddOrUpdate(search.Id, running, (_, earlier) => { earlier.Cancel(); return running; });
                _ = Task.Run(() => AnswerSearchAsync(peer, primary, search.Id, search.Terms, search.Mode, running.Token));
                break;
            case ChatCommand.StopSearch when WpnSearch.ReadStop(payload) is { } stop:
                if (searches.TryRemove(stop, out var stopped)) stopped.Cancel();
                break;
            case ChatCommand.SharedFiles:
                foreach (var entry in WpnSharedFiles.Read(payload))
                    if (peer.Shares.Count < MaximumSharesPerPeer || peer.Shares.ContainsKey(entry.WirePath))
                        peer.Shares[entry.WirePath] = entry;
                break;
            case ChatCommand.DownloadRequest when ReadTransferTarget(
                payload, primary, WpnDownload.RequestFlagBytes) is ({ } source, { } path):
                await ForwardDownloadAsync(peer, primary, source, path, payload[^WpnDownload.RequestFlagBytes..]);
                break;
            case 8040 when ReadTransferTarget(payload, primary, 0) is ({ } requester, { } path):
                await ConfirmDownloadAsync(peer, requester, path);
                break;
            case ChatCommand.ReverseDownloadRequest when ReadTransferTarget(
                payload, primary, WpnDownload.ReverseRequestTrailingBytes) is ({ } source, { } path):
                await ForwardReverseCallbackAsync(peer, primary, source, path);
                break;
        }
    }

    /// <summary>
    /// A whois (5001) or browse (7001) of another attached user goes to that user's session, whose
    /// answer PassLookupAnswerAsync hands back. One of the host, or of a user who gives no answer
    /// within LookupTimeout, is answered from what the node holds: BuildLocalWhoisReply, or a
    /// BuildBrowseEntry per share and then the 7110 end frame. An unknown user gets the failure.
    /// </summary>
    private async Task LookUpAsync(OnlinePeer asker, ushort type, WpnRecipient target)
    {
        bool browse = type != ChatCommand.UserLookup;
        if (FindHost(target.Name) is null && FindPeer(target.Name) is { } user)
        {
            var pending = new PendingLookup(asker, user, browse);
            lock (pendingLookups) pendingLookups.Add(pending);
            bool answered = await TrySendAsync(user, WpnSession.BuildLookupRequest(type, target))
                && await Task.WhenAny(pending.Answered.Task, Task.Delay(LookupTimeout)) == pending.Answered.Task;
            lock (pendingLookups) pendingLookups.Remove(pending);
            if (answered) return;
        }
        if (!browse) { await TrySendAsync(asker, BuildLocalWhoisReply(target, null)); return; }
        var files = FindHost(target.Name)?.Files ?? FindPeer(target.Name)?.Shares.Values.ToArray();
        if (files is null) { await TrySendAsync(asker, BuildLookupFailure(type, target)); return; }
        foreach (var file in files) await TrySendAsync(asker, BuildBrowseEntry(target, file));
        await TrySendAsync(asker, WpnSession.BuildLookupRequest(7110, target));
    }

    /// <summary>
    /// A session's answer goes to the first asker waiting on it: a whois reply (5002) as
    /// BuildLocalWhoisReply with the speed, seconds online and file count it carries, browse
    /// entries (7100) as they are, and the end frame (7110) as it is, which closes the browse.
    /// </summary>
    private async Task PassLookupAnswerAsync(OnlinePeer user, ushort type, byte[] payload)
    {
        bool whois = type == ChatCommand.WhoisReply;
        PendingLookup? pending;
        lock (pendingLookups)
        {
            pending = pendingLookups.FirstOrDefault(entry => entry.Target == user && entry.Browse != whois);
            if (pending is null) return;
            if (type != 7100) pendingLookups.Remove(pending);
        }
        var frame = ChatPacket.Frame(type, payload);
        if (whois)
        {
            ReadOnlySpan<byte> fields = payload;
            if (!WpnSession.ReadLookupRecipient(ref fields, out var owner) || owner is null || fields.Length < 8) return;
            frame = BuildLocalWhoisReply(owner, (BinaryPrimitives.ReadUInt16LittleEndian(fields),
                BinaryPrimitives.ReadUInt32LittleEndian(fields[2..]), BinaryPrimitives.ReadUInt16LittleEndian(fields[6..])));
        }
        await TrySendAsync(pending.Asker, frame);
        if (type != 7100) pending.Answered.TrySetResult();
    }

    /// <summary>
    /// Sends at most MaximumLocalSearchResults replies, each naming its owner on this primary,
    /// until the asker stops the search or leaves.
    /// </summary>
    private async Task AnswerSearchAsync(OnlinePeer asker, WpnRecipient primary, uint id, string[] terms,
        WpnSearchMode mode, CancellationToken token)
    {
        try
        {
            foreach (var (owner, file) in GetSearchMatches(terms, mode, token, asker.Peer.Id).Take(MaximumLocalSearchResults))
                if (!await TrySendAsync(asker, WpnSearch.BuildReply(id, primary with { Name = owner }, file, ""))) return;
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Removes a user that left, with its messages, downloads and lookups.</summary>
    private void Forget(OnlinePeer peer)
    {
        connected.TryRemove(peer.Peer.Id, out _);
        lock (allocated) allocated.Remove(peer.Peer.Id);
        lock (pendingMessages)
            foreach (var entry in pendingMessages.Where(entry => entry.Value.Sender == peer || entry.Value.Receiver == peer).ToArray())
                pendingMessages.Remove(entry.Key);
        // A remote delivery waiting on this user ends as "User not reachable".
        lock (routedMessages)
            foreach (var entry in routedMessages.Where(entry => entry.Value.Receiver == peer).ToArray())
                if (routedMessages.Remove(entry.Key)) entry.Value.Acknowledged.TrySetResult(false);
        lock (pendingDownloads)
            foreach (var entry in pendingDownloads.Where(entry => entry.Value.Downloader == peer || entry.Value.Uploader == peer).ToArray())
                pendingDownloads.Remove(entry.Key);
        lock (pendingLookups) pendingLookups.RemoveAll(entry => entry.Asker == peer || entry.Target == peer);
    }
}
