/*
 * Keeps one encrypted connection to an upstream primary and carries chat, lookup, search,
 * channel-list, share-publication and download traffic over it. ConnectAsync dials ranked
 * candidates through TryPrimaryPeersAsync and wires the optional upload listener to the new
 * session. ListenAsync must then run, because it is the only reader of the stream and completes
 * the requests that other methods wait on. Rename, download and channel-list requests each park a
 * request object in a single field that ListenAsync reads, so at most one of each kind is in
 * flight per session. All writes go through SendAsync, which serialises encryption and writing.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Channels;

namespace WinMX.Core;

public sealed partial class WpnSession : IDisposable
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    /// <summary>
    /// Shared by the frame reader and SendAsync; outgoing frames are encrypted under the writer
    /// lock, so they reach the stream in the order they were encrypted.
    /// </summary>
    private readonly WinMxChatCipher cipher;
    /// <summary>
    /// Single-entry lock that SendAsync holds across encryption and writing, so concurrent senders
    /// such as the keep-alive, message acknowledgements and user requests never interleave frames.
    /// </summary>
    private readonly SemaphoreSlim writer = new(1);
    /// <summary>
    /// Cancelled when the read loop ends or on Dispose; IsClosed reports it, and most sends link
    /// their cancellation to its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set only while FetchChannelsAsync runs; type 9102 frames are collected into it, and are
    /// dropped while it is null.
    /// </summary>
    private ChannelCollection? collection;
    /// <summary>
    /// Holds the one rename awaiting the primary's suffix; RenameAsync sets it with a
    /// compare-exchange and ListenAsync clears it on confirmation.
    /// </summary>
    private RenameRequest? pendingRename;
    /// <summary>
    /// Current download attempt. ListenAsync and the upload listener's callbacks read it to route
    /// offers, queue notices and reverse connections, and DownloadAsync swaps in a fresh object for
    /// each retry.
    /// </summary>
    private DownloadRequest? pendingDownload;
    /// <summary>
    /// Becomes false once PublishPrimarySharesAsync adopts a listener from a host library, so
    /// Dispose leaves that listener running.
    /// </summary>
    private bool ownsUploads = true;
    /// <summary>
    /// Replaced as a whole and read through Volatile, because the read loop and the upload
    /// callbacks read it on other threads without a lock.
    /// </summary>
    private WpnIgnoredUsers ignoredUsers = new();
    private WpnUpload? uploads;
    private Action<string>? diagnosticLog;
    /// <summary>
    /// Caps undecodable-search-reply diagnostics at eight per session.
    /// </summary>
    private int undecodedSearchReplies;
    /// <summary>
    /// Advanced atomically by NewSearchId, so the first id handed out is 1.
    /// </summary>
    private int nextSearchId;
    private readonly WpnSearchActivity searchActivity = new();
    private readonly long connectedAt = Stopwatch.GetTimestamp();
    /// <summary>
    /// Shared by direct and reverse downloads; SetTransferLimits writes its rate.
    /// </summary>
    private readonly TransferRateLimit downloadRate = new();

    public const int MaximumUploadSlots = 16;
    /// <summary>
    /// Null until the first publication; UpdatePublishedSharesAsync uses null to tell an initial
    /// publish from an append.
    /// </summary>
    private WpnShareEntry[]? publishedShares;
    /// <summary>
    /// Serialises UpdatePublishedSharesAsync so one call's state check, scan and frame sends finish
    /// before another call starts.
    /// </summary>
    private readonly SemaphoreSlim sharePublication = new(1);
    /// <summary>
    /// Null means no restriction, and lookups then list every published share.
    /// </summary>
    private HashSet<string>? lookupAllowedPaths;
    private int publishedFileCount;
    /// <summary>
    /// Tick count behind the online time reported in Whois replies; it is separate from
    /// connectedAt, which feeds ConnectedFor.
    /// </summary>
    private readonly long lookupConnectedAt = Environment.TickCount64;

    public WpnRecipient Identity { get; private set; }
    public int PrimaryTcpPort { get; }
    public IPAddress? LocalAddress { get; }
    /// <summary>
    /// Zero when there is no upload listener.
    /// </summary>
    public ushort IncomingUploadPort => uploads?.Port ?? 0;
    public bool UploadsEnabled => uploads is not null;
    public int ActiveUploadCount => uploads?.ActiveCount ?? 0;
    public event Action<string, WpnRecipient>? IdentityChanged;
    public event Action<WpnPrivateMessage>? PrivateMessage;
    internal Action<string>? PrivateMessageTrace { get; set; }
    /// <summary>
    /// Swaps the whole ignore list; it filters incoming private messages and is also read by the
    /// upload listener's IsIgnored callback set in ConnectAsync.
    /// </summary>
    public void SetIgnoredUsers(WpnIgnoredUsers users) => Volatile.Write(ref ignoredUsers, users);
    public event Action<WpnRecipient, string>? DeliveryNotice;
    public event Action<WpnLookup>? LookupReply;
    public event Action<WpnSearchResult>? SearchResult;
    /// <summary>
    /// Read from the live socket on each access rather than cached like PrimaryTcpPort.
    /// </summary>
    internal IPEndPoint? PrimaryEndpoint => (IPEndPoint?)client.Client.RemoteEndPoint;

    /// <summary>
    /// Takes a client that has already finished login; PrimaryTcpPort falls back to zero when the
    /// remote endpoint is not an IP endpoint.
    /// </summary>
    internal WpnSession(TcpClient client, WinMxChatCipher cipher, WpnRecipient identity)
    {
        this.client = client; stream = client.GetStream(); this.cipher = cipher; Identity = identity;
        PrimaryTcpPort = (client.Client.RemoteEndPoint as IPEndPoint)?.Port ?? 0;
        LocalAddress = (client.Client.LocalEndPoint as IPEndPoint)?.Address;
    }

    /// <summary>
    /// Validates the nickname, tries caller-supplied reserve primaries first and then asks the peer
    /// cache, and returns a session whose ListenAsync has not started. onCandidates receives only a
    /// list fetched from the cache, and only after a session was obtained from it. Any failure
    /// disposes the upload listener created here before rethrowing.
    /// </summary>
    public static async Task<WpnSession> ConnectAsync(string cache, int port, string nickname,
        ConnectionType speed, Action<string> status, CancellationToken token,
        Action<string>? diagnostic = null, ushort uploadPort = 0,
        Action<WpnUploadStatus>? uploadStatus = null, int uploadSlots = 1, bool allowReverseUploads = false,
        IReadOnlyList<PrimaryPeer>? reserves = null, Action<IReadOnlyList<PrimaryPeer>>? onCandidates = null)
    {
        // The 80-character limit is checked on the raw nickname, before ChatUsername produces the
        // login form.
        if (nickname.Length > 80 || !ChatUsername.IsWireName(nickname))
            throw new ArgumentException("Enter a nickname of up to 80 printable ASCII characters.");
        // Drops the last six characters of the login form; RenameAsync trims the same way, and its
        // confirmation appends an underscore and a five-digit suffix.
        string baseName = ChatUsername.ForLogin(nickname)[..^6];
        // A listener is created when there is an incoming port or reverse uploads are allowed; its
        // last argument is true only when a real port was given.
        WpnUpload? uploader = uploadPort == 0 && !allowReverseUploads ? null :
            new WpnUpload(uploadPort, diagnostic, uploadStatus, uploadSlots, uploadPort != 0);
        // One sign-in attempt against one peer; the token comes from TryPrimaryPeersAsync, so its
        // 8-second limit or a batch cancellation stops both the TCP connect and the login.
        async Task<WpnSession> Connect(PrimaryPeer peer, CancellationToken attemptToken)
        {
            TcpClient client = new(AddressFamily.InterNetwork);
            try
            {
                await client.ConnectAsync(peer.TcpEndpoint, attemptToken)
                    .ConfigureAwait(false);
                // Turns on socket-level TCP keep-alive, in addition to the one-minute keep-alive
                // frame that ListenAsync sends.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                var (cipher, identity) = await WpnChannelBrowser.LoginWithIdentityAsync(
                    client.GetStream(), baseName, speed, attemptToken, uploadPort).ConfigureAwait(false);
                uint address = BinaryPrimitives.ReadUInt32LittleEndian(
                    peer.TcpEndpoint.Address.GetAddressBytes());
                return new WpnSession(client, cipher, new WpnRecipient(identity, address, peer.UdpPort));
            }
            catch { client.Dispose(); throw; }
        }
        try
        {
            WpnSession? session = null;
            if (reserves is { Count: > 0 })
            {
                status($"Trying {reserves.Count} backup Primaries…");
                // The discard callback disposes sessions that connect after a winner and turns on
                // two-at-a-time dialing. Only an IOException without cancellation, which
                // TryPrimaryPeersAsync throws once every reserve failed, falls through to the
                // cache.
                try { session = await TryPrimaryPeersAsync(reserves, Connect, status, token, diagnostic, unused => unused.Dispose()).ConfigureAwait(false); }
                catch (IOException) when (!token.IsCancellationRequested)
                { diagnostic?.Invoke("Backup Primaries unavailable. Looking up fresh candidates."); }
            }
            if (session is null)
            {
                status("Finding primary peers through the cache…");
                var peers = await PeerCacheClient.FetchAsync(cache, port, token).ConfigureAwait(false);
                session = await TryPrimaryPeersAsync(
                    peers, Connect, status, token, diagnostic, unused => unused.Dispose()).ConfigureAwait(false);
                // Skipped when the cache peers all fail, since TryPrimaryPeersAsync then throws.
                onCandidates?.Invoke(peers);
            }
            // Attached after sign-in, so the listener exists before any session does and the outer
            // catch disposes it if no peer accepts.
            session.uploads = uploader;
            if (uploader is not null)
            {
                // These callbacks read session fields through Volatile on every call, so later
                // SetIgnoredUsers calls and each new pending download take effect without
                // rewiring.
                uploader.IsIgnored = name => Volatile.Read(ref session.ignoredUsers).Contains(name);
                uploader.ExpectsReverseDownload = () => Volatile.Read(ref session.pendingDownload)?.ReverseTransfer is not null;
                // Hands an inbound reverse connection to the current download's ReverseTransfer
                // handler; with no pending download or no handler it returns a completed task and
                // leaves the stream alone.
                uploader.ReceiveReverseDownload = (stream, address, name, path, size) =>
                    Volatile.Read(ref session.pendingDownload)?.ReverseTransfer is { } received
                        ? received(stream, address, name, path, size) : Task.CompletedTask;
            }
            session.diagnosticLog = diagnostic;
            // Stored for Whois replies; RenameAsync updates it after a confirmed rename.
            session.LookupSpeed = (ushort)speed;
            return session;
        }
        catch { uploader?.Dispose(); throw; }
    }

    /// <summary>Dial candidates ordered by free Secondary slots. When losing
    /// connections can be discarded, a second candidate starts 250 ms after the
    /// first unless the first has already succeeded.</summary>
    internal static async Task<T> TryPrimaryPeersAsync<T>(
        IReadOnlyList<PrimaryPeer> peers, Func<PrimaryPeer, CancellationToken, Task<T>> connect,
        Action<string> status, CancellationToken token,
        Action<string>? diagnostic = null, Action<T>? discard = null)
    {
        // Highest free Secondary slots first; duplicate TCP endpoints are dropped, keeping the
        // first after sorting, so the final error counts distinct peers.
        PrimaryPeer[] candidates = [.. peers.OrderByDescending(peer => peer.FreeSecondarySlots)
            .DistinctBy(peer => peer.TcpEndpoint)];
        Exception? last = null;
        // With a discard callback, candidates go in pairs: five peers give batches at offsets 0, 2
        // and 4, the last with a single attempt. Without one, each batch has one attempt, because
        // a second winner could not be released.
        for (int offset = 0; offset < candidates.Length; offset += discard is null ? 1 : 2)
        {
            token.ThrowIfCancellationRequested();
            // Cancelling this source stops every attempt of the batch once a winner is chosen or
            // the batch is abandoned.
            using var batchCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            async Task<(T? Session, Exception? Error)> Attempt(int index, CancellationToken batchToken)
            {
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(batchToken);
                // Each attempt has its own 8-second limit on top of the batch and caller tokens.
                attempt.CancelAfter(TimeSpan.FromSeconds(8));
                var peer = candidates[index];
                status($"Secondary sign-in {index + 1}/{candidates.Length}: trying {peer.TcpEndpoint}…");
                try { return (await connect(peer, attempt.Token).ConfigureAwait(false), null); }
                catch (Exception error) when (
                    error is SocketException or IOException or InvalidDataException or OperationCanceledException)
                {
                    // A cancellation while the batch is still live is treated as the 8-second
                    // limit and reported as a timeout; after a batch cancellation, where another
                    // attempt won or the caller cancelled, nothing is logged.
                    if (error is OperationCanceledException && !batchToken.IsCancellationRequested)
                        error = new TimeoutException(
                            "The peer did not complete Secondary sign-in within 8 seconds.", error);
                    if (!batchToken.IsCancellationRequested) diagnostic?.Invoke(
                        $"Secondary candidate {index + 1}/{candidates.Length} failed: {DescribeAttemptFailure(error)}.");
                    // Listed failures come back as values rather than exceptions, so the loop
                    // below can drain each attempt; other exception types escape the attempt.
                    return (default, error);
                }
            }
            var active = new List<Task<(T? Session, Exception? Error)>> { Attempt(offset, batchCancellation.Token) };
            if (discard is not null && offset + 1 < candidates.Length)
            {
                using var staggerCancellation = CancellationTokenSource.CreateLinkedTokenSource(batchCancellation.Token);
                // Waits up to 250 ms or until the first attempt finishes; cancelling the stagger
                // token afterwards stops the pending delay.
                await Task.WhenAny(active[0], Task.Delay(250, staggerCancellation.Token)).ConfigureAwait(false); staggerCancellation.Cancel();
                // The second peer starts unless the first has already signed in: after a fast
                // failure it starts at once, and after 250 ms without an answer it runs alongside
                // the first.
                if (!token.IsCancellationRequested && (!active[0].IsCompletedSuccessfully || active[0].Result.Error is not null))
                    active.Add(Attempt(offset + 1, batchCancellation.Token));
            }
            T? successfulSession = default;
            bool hasSuccess = false;
            try
            {
                // Takes attempts in completion order. The first success wins unless the caller has
                // cancelled, in which case it is discarded and cancellation is thrown; a failure
                // is kept as the last error and the next attempt is awaited.
                while (active.Count > 0)
                {
                    var attempt = await Task.WhenAny(active).ConfigureAwait(false);
                    active.Remove(attempt);
                    var (session, error) = await attempt.ConfigureAwait(false);
                    if (error is null)
                    {
                        if (!token.IsCancellationRequested) { successfulSession = session; hasSuccess = true; break; }
                        discard?.Invoke(session!);
                        token.ThrowIfCancellationRequested();
                    }
                    last = error;
                    token.ThrowIfCancellationRequested();
                }
            }
            finally
            {
                // Cancels the batch and awaits each attempt still running, so none is left behind;
                // one that still succeeded is passed to discard.
                batchCancellation.Cancel();
                foreach (var attempt in active)
                {
                    var (loser, error) = await attempt.ConfigureAwait(false);
                    if (error is null) discard?.Invoke(loser!);
                }
            }
            if (hasSuccess) return successfulSession!;
        }
        // Reached after every batch failed; the message carries the last recorded error, and an
        // empty peer list gives zero attempts and no detail.
        token.ThrowIfCancellationRequested();
        string detail = last is null ? "" : $" Last response: {last.Message}";
        throw new IOException($"No primary accepted the secondary connection after {candidates.Length} distinct peer attempts.{detail}", last);
    }

    /// <summary>Name a connection problem for the status line.</summary>
    internal static string DescribeAttemptFailure(Exception error) => error switch
    {
        SocketException socket => socket.SocketErrorCode.ToString(),
        TimeoutException or OperationCanceledException => "timed out",
        InvalidDataException => "unexpected protocol response",
        EndOfStreamException => "peer closed the connection",
        IOException { InnerException: SocketException socket } => socket.SocketErrorCode.ToString(),
        _ => error.GetType().Name,
    };

    /// <summary>
    /// Runs the session's only read loop until reading fails or the session is disposed,
    /// dispatching each frame by type to an event or to a pending request object. An exception from
    /// reading, from a send inside a case or from an event handler ends the loop and propagates to
    /// the caller. Frame types with no case are read and dropped.
    /// </summary>
    public async Task ListenAsync()
    {
        var token = lifetime.Token;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // The keep-alive task shares the session token and is awaited in the finally block, so it
        // stops with the loop.
        var keepAlive = KeepAliveAsync(timer, token);
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The only read from the stream; each frame is decrypted with the shared cipher.
                var (type, payload) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, token)
                    .ConfigureAwait(false);
                switch (type)
                {
                    case 9102:
                        if (Volatile.Read(ref collection) is { } current &&
                            WpnChannelBrowser.DecodeChannel(payload) is { } channel)
                        {
                            // Stops growing at 5,000 rooms and reports only new or changed rooms
                            // through Progress, so a repeated entry produces no duplicate update.
                            if (current.Rooms.Count < 5_000 &&
                                (!current.Rooms.TryGetValue(channel.Name, out var previous) ||
                                 previous != channel))
                            {
                                current.Rooms[channel.Name] = channel;
                                current.Progress?.Report(channel);
                            }

                            // Refreshed for every decoded channel, even an unchanged one, which
                            // keeps FetchChannelsAsync's idle wait from expiring while the list is
                            // still arriving.
                            Volatile.Write(ref current.LastResult, Stopwatch.GetTimestamp());
                        }
                        break;
                    case ChatCommand.PrivateMessageRequest:
                        PrivateMessageTrace?.Invoke($"Incoming message frame received ({payload.Length} bytes).");
                        if (DecodePrivateMessage(payload) is not { } incoming)
                        { PrivateMessageTrace?.Invoke("Message frame could not be decoded."); break; }
                        // Ignored senders get neither the event nor an acknowledgement; others are
                        // acknowledged only after the PrivateMessage handlers return.
                        if (Volatile.Read(ref ignoredUsers).Contains(incoming.Sender.Name))
                        { PrivateMessageTrace?.Invoke("Message suppressed by the Ignore list."); break; }
                        PrivateMessage?.Invoke(incoming);
                        await SendAsync(BuildAcknowledgement(incoming), token).ConfigureAwait(false);
                        PrivateMessageTrace?.Invoke("Message acknowledgement sent to the Primary.");
                        break;
                    // Delivery frames that fail to decode match no case and are dropped.
                    case ChatCommand.PrivateMessageDelivery when DecodeDelivery(payload) is { } delivery:
                        DeliveryNotice?.Invoke(delivery.Recipient, delivery.Status);
                        break;
                    case ChatCommand.SerialAssignment:
                        // Acts only while a rename is pending and the payload is exactly a 16-bit
                        // suffix; other payloads are ignored and the rename keeps waiting.
                        if (pendingRename is not { } request || payload.Length != 2) break;
                        ushort suffix = BinaryPrimitives.ReadUInt16LittleEndian(payload);
                        // The suffix is zero-padded to five digits: base name Base with suffix 42
                        // becomes Base_00042.
                        var confirmed = Identity with
                        { Name = FormattableString.Invariant($"{request.BaseName}_{suffix:00000}") };
                        // Queue status and the new identity go out in one write; without an upload
                        // listener the slot counts are sent as 1 and 1.
                        var slots = uploads?.GetSlotCounts() ?? (1, 1);
                        await SendAsync([.. WpnChannelBrowser.BuildQueueStatus(slots.Item1, slots.Item2),
                            .. BuildIdentityUpdate(confirmed.Name)], token).ConfigureAwait(false);
                        // Identity changes only after the frames were written, so a failed send
                        // leaves the old name and the rename still pending.
                        Identity = confirmed; pendingRename = null;
                        diagnosticLog?.Invoke("Upstream Primary confirmed the Secondary name change on the existing connection.");
                        IdentityChanged?.Invoke(request.ScreenName, Identity);
                        request.Confirmed.TrySetResult();
                        break;
                    case ChatCommand.TransferConfirmationRequest:
                        diagnosticLog?.Invoke("Upstream primary relayed an upload request.");
                        // Confirm yields a frame to send back or null; null is logged and the
                        // request goes unanswered.
                        if (uploads?.Confirm(payload) is { } confirmation)
                        {
                            await SendAsync(confirmation, token).ConfigureAwait(false);
                            diagnosticLog?.Invoke("Upload confirmation sent to the upstream primary.");
                        }
                        else diagnosticLog?.Invoke("Upload request not confirmed. Upload listener, published file, or slot unavailable.");
                        break;
                    case ChatCommand.ReverseCallbackRequest:
                        // Dropped when there is no upload listener; otherwise the listener gets
                        // the payload and the current identity name.
                        uploads?.StartReverseUpload(payload, Identity.Name);
                        break;
                    case ChatCommand.RelayedDownloadRequest:
                        // Offers count only while a download is pending. allowZeroAddress lets an
                        // offer with a zero address through, an offer ReadEndpoint rejects is
                        // traced with its reason, and only the first accepted offer completes the
                        // request.
                        if (Volatile.Read(ref pendingDownload) is not { } reverseRequest) break;
                        string reverseLogin = WpnDownload.RelayTransferLogin(payload, Identity.Name);
                        if (WpnDownload.ReadEndpoint(payload, reverseLogin,
                                reverseRequest.File, out string reverseReason, allowZeroAddress: true) is { } reverse)
                            reverseRequest.Offer.TrySetResult(new TransferOffer(reverse, reverseLogin));
                        else reverseRequest.Trace?.Invoke($"Transfer offer ignored: {reverseReason}.");
                        break;
                    case 8100 or 8140:
                        if (Volatile.Read(ref pendingDownload) is not { } activeRequest) break;
                        // A position goes to the attempt's OnQueuePosition callback. A failure
                        // faults the offer with DownloadSourceRejectedException, which
                        // IsRetryableDownloadError refuses, so DownloadAsync ends without another
                        // attempt.
                        if (WpnDownload.ReadTransferNotice(type, payload, activeRequest.File) is not { } notice) break;
                        if (notice.Position is { } position) activeRequest.OnQueuePosition?.Invoke(position);
                        if (notice.Failure is { } failure) activeRequest.Offer.TrySetException(
                            new DownloadSourceRejectedException(failure));
                        break;
                    case ChatCommand.SearchReply:
                        // Undecodable replies are logged at most eight times per session; the
                        // counter advances only while a diagnostic log is set.
                        if (WpnSearch.Decode(payload) is { } result)
                            SearchResult?.Invoke(result);
                        else if (diagnosticLog is not null && undecodedSearchReplies++ < 8)
                            diagnosticLog($"Search reply received but could not be decoded ({payload.Length} payload bytes).");
                        break;
                    // Answers Whois and browse requests only when the payload names exactly this
                    // session's identity; any other lookup is dropped.
                    case ChatCommand.UserLookup or 7001 when IsLookupForThisSession(payload):
                        await ReplyToLookupAsync(type, token).ConfigureAwait(false);
                        break;
                    case ChatCommand.WhoisReply or ChatCommand.UserLookupNotFound or 7100 or 7110 or ChatCommand.ShareCountFailure when
                            DecodeLookup(type, payload) is { } lookup:
                        LookupReply?.Invoke(lookup);
                        break;
                }
            }
        }
        finally
        {
            // Cancelling here marks the session closed, stops the keep-alive and fails sends
            // linked to the lifetime; a pending rename is cancelled so RenameAsync stops waiting.
            lifetime.Cancel();
            if (pendingRename is not null)
                diagnosticLog?.Invoke("The Secondary connection ended while a name change was awaiting confirmation.");
            pendingRename?.Confirmed.TrySetCanceled();
            // The keep-alive ends with OperationCanceledException once the token is cancelled;
            // that ending is swallowed, other keep-alive failures propagate.
            try { await keepAlive.ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }
    }

    /// <summary>Sends a keep-alive on each tick of the timer until the token is cancelled.</summary>
    private async Task KeepAliveAsync(PeriodicTimer timer, CancellationToken token)
    {
        // WaitForNextTickAsync throws when the token is cancelled and returns false only once the
        // timer is disposed.
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            await SendAsync(ChatPacket.KeepAlive(), token).ConfigureAwait(false);
    }

    public async Task SearchAsync(uint id, string query, WpnSearchMode mode)
    {
        // Activity is recorded only after the request was written, so a failed send does not count
        // toward SearchesPerMinute.
        await SendAsync(WpnSearch.Request(id, query, mode), lifetime.Token).ConfigureAwait(false);
        searchActivity.Record();
        diagnosticLog?.Invoke($"Search request {id} sent to the upstream primary.");
    }

    public int SearchesPerMinute => searchActivity.Count(Environment.TickCount64);

    public Task StopSearchAsync(uint id) => SendAsync(WpnSearch.Stop(id), lifetime.Token);

    public bool IsClosed => lifetime.IsCancellationRequested;

    public TimeSpan ConnectedFor => Stopwatch.GetElapsedTime(connectedAt);

    /// <summary>
    /// Atomic, so concurrent callers get distinct ids.
    /// </summary>
    public uint NewSearchId() => (uint)Interlocked.Increment(ref nextSearchId);

    /// <summary>Ask the upstream primary's cluster for alternate sources of a
    /// file, skipping users already tried.</summary>
    public async Task<IReadOnlyList<WpnLookup>> FindAlternateSourcesAsync(
        WpnLookup file, IReadOnlyCollection<WpnRecipient> attempted, CancellationToken token = default)
        => await FindAlternateSourcesAsync(file,
            result => attempted.Contains(result.Recipient), allowNewPaths: false, token).ConfigureAwait(false);

    /// <summary>Find alternate sources, skipping any user and path already
    /// tried; a user may appear again with a different path.</summary>
    public async Task<IReadOnlyList<WpnLookup>> FindAlternateDownloadSourcesAsync(
        WpnLookup file, IReadOnlyCollection<WpnLookup> attempted, CancellationToken token = default)
    {
        // Identifies tried sources by user and path, so the same user can come back offering a
        // different path.
        HashSet<(WpnRecipient User, string Path)> routes = attempted
            .Select(source => (source.Recipient, source.Text)).ToHashSet();
        return await FindAlternateSourcesAsync(file,
            result => routes.Contains((result.Recipient, result.Text)), allowNewPaths: true, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one any-mode search built from the file's recovery query and gathers matches for up to
    /// 10 seconds or until WpnSearch.MaximumResults arrive. With no recovery query it returns an
    /// empty list without searching. The search is stopped afterwards while the session is open.
    /// </summary>
    private async Task<IReadOnlyList<WpnLookup>> FindAlternateSourcesAsync(
        WpnLookup file, Func<WpnLookup, bool> alreadyAttempted, bool allowNewPaths, CancellationToken token)
    {
        string? query = WpnSearch.RecoveryQuery(file); if (query is null) return [];
        uint id = NewSearchId();
        // Ends the wait when the caller cancels or the session closes.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        HashSet<(WpnRecipient User, string Path)> seen = [];
        List<WpnLookup> matches = [];
        var found = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        object gate = new();
        void Collect(WpnSearchResult result)
        {
            // Runs on the read-loop thread for each search result; results of other searches, this
            // session's own identity, non-alternates and sources already tried are filtered out
            // before the lock is taken.
            if (result.SearchId != id || result.File.Recipient == Identity ||
                !WpnSearch.IsAlternate(file, result.File) || alreadyAttempted(result.File)) return;
            lock (gate)
            {
                // Without allowNewPaths the key has an empty path, so each user counts once with
                // the first path seen; with it, each user-and-path pair counts once.
                if (matches.Count >= WpnSearch.MaximumResults || !seen.Add(
                        (result.File.Recipient, allowNewPaths ? result.File.Text : "")))
                    return;
                matches.Add(result.File);
                // Ends the wait early once the list is full; the lock keeps the count check and
                // the add together.
                if (matches.Count == WpnSearch.MaximumResults) found.TrySetResult();
            }
        }
        Exception? failure = null; bool started = false;
        // Subscribed before the request goes out, so early replies are not missed.
        SearchResult += Collect;
        try
        {
            deadline.Token.ThrowIfCancellationRequested();
            await SearchAsync(id, query, WpnSearchMode.Any).ConfigureAwait(false); started = true;
            // If the deadline fires, the cancelled delay task merely completes WhenAny; the next
            // check turns that into an OperationCanceledException.
            await Task.WhenAny(found.Task, Task.Delay(TimeSpan.FromSeconds(10), deadline.Token))
                .ConfigureAwait(false);
            deadline.Token.ThrowIfCancellationRequested();
        }
        catch (Exception error) { failure = error; }
        finally { SearchResult -= Collect; }
        // Stop is sent only for a search that actually started and while the session is open; its
        // transport errors are swallowed so the original outcome is what the caller sees.
        if (started && !lifetime.IsCancellationRequested)
        {
            try { await StopSearchAsync(id).ConfigureAwait(false); }
            catch (Exception error) when (error is IOException or SocketException or
                ObjectDisposedException or OperationCanceledException) { }
        }
        // Rethrows with the original stack trace, after the search was stopped.
        if (failure is not null) ExceptionDispatchInfo.Throw(failure);
        lock (gate) return matches.ToArray();
    }

    /// <summary>
    /// Sends a fresh login plus an identity update on the existing connection and waits up to 12
    /// seconds for ListenAsync to receive the primary's suffix. Only one rename can be pending, so
    /// a second call throws until the first is confirmed. A failed send clears the pending request,
    /// and LookupSpeed changes only after confirmation.
    /// </summary>
    public async Task RenameAsync(string screenName, ConnectionType speed)
    {
        if (screenName.Length > 80 || !ChatUsername.IsWireName(screenName))
            throw new ArgumentException("Enter a screen name of up to 80 printable ASCII characters.");
        var request = new RenameRequest(screenName, ChatUsername.ForLogin(screenName)[..^6]);
        if (Interlocked.CompareExchange(ref pendingRename, request, null) is not null)
            throw new InvalidOperationException("The primary has not answered the previous name change.");
        try
        {
            await SendAsync(BuildRenameRequest(request.BaseName, speed, Identity.Name, uploads?.Port ?? 0),
                lifetime.Token).ConfigureAwait(false);
        }
        catch
        {
            // Clears the slot only if it still holds this request.
            Interlocked.CompareExchange(ref pendingRename, null, request);
            throw;
        }
        // Throws TimeoutException after 12 seconds, or cancellation once the session closes.
        await request.Confirmed.Task.WaitAsync(TimeSpan.FromSeconds(12), lifetime.Token).ConfigureAwait(false);
        LookupSpeed = (ushort)speed;
    }

    /// <summary>
    /// Concatenates a login frame for the new base name with an identity-update frame carrying the
    /// current name.
    /// </summary>
    internal static byte[] BuildRenameRequest(
        string baseName, ConnectionType speed, string currentName, ushort uploadPort = 0,
        Action<WpnUploadStatus>? uploadStatus = null, int uploadSlots = 1) =>
        [.. WpnChannelBrowser.BuildLogin(baseName, speed, uploadPort),
            .. BuildIdentityUpdate(currentName)];

    /// <summary>
    /// Null-terminated Latin-1 name in a type 909 frame.
    /// </summary>
    private static byte[] BuildIdentityUpdate(string identity) =>
        ChatPacket.Frame(909, Encoding.Latin1.GetBytes(identity + "\0"));

    /// <summary>
    /// Collects the channel list that ListenAsync gathers from type 9102 frames and returns it
    /// sorted by name, ignoring case. Only one collection can run per session.
    /// </summary>
    public async Task<IReadOnlyList<WpnChannel>> FetchChannelsAsync(
        CancellationToken cancellationToken, IProgress<WpnChannel>? progress = null)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        // The 25-second cap ends collection quietly with the rooms gathered so far; cancellation
        // by the caller or by session close is rethrown.
        stop.CancelAfter(TimeSpan.FromSeconds(25));
        ChannelCollection current = new(progress);
        if (Interlocked.CompareExchange(ref collection, current, null) is not null) throw new InvalidOperationException("A channel request is already running.");
        try
        {
            // Requests the list with a four-byte zero payload.
            await SendAsync(ChatPacket.Frame(9101, new byte[4]), stop.Token).ConfigureAwait(false);
            // Polls every 150 ms until 5,000 rooms or an idle gap: 12 seconds with no room yet,
            // then 4 seconds since the last room. A list trickling in every 3 seconds runs until
            // the 25-second cap.
            while (current.Rooms.Count < 5_000 && Stopwatch.GetElapsedTime(
                Volatile.Read(ref current.LastResult)) < TimeSpan.FromSeconds(current.Rooms.Count == 0 ? 12 : 4))
                await Task.Delay(150, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!lifetime.IsCancellationRequested && !cancellationToken.IsCancellationRequested) { }
        finally { Volatile.Write(ref collection, null); }
        return [.. current.Rooms.Values.OrderBy(room => room.Name, StringComparer.OrdinalIgnoreCase)];
    }

    private sealed class ChannelCollection(IProgress<WpnChannel>? progress)
    {
        public IProgress<WpnChannel>? Progress { get; } = progress;
        public ConcurrentDictionary<string, WpnChannel> Rooms { get; } =
            new(StringComparer.Ordinal);
        /// <summary>
        /// A public field so Volatile can take a reference to it; it starts at construction, which
        /// the 12-second wait for a first room is measured from.
        /// </summary>
        public long LastResult = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// The payload must hold exactly a handle and a name, with no trailing bytes; the primary
    /// address and port must match and the name matches ignoring case.
    /// </summary>
    private bool IsLookupForThisSession(ReadOnlySpan<byte> payload) =>
        ReadLookupRecipient(ref payload, out var source) && payload.IsEmpty &&
        source is not null && source.PrimaryAddress == Identity.PrimaryAddress &&
        source.PrimaryPort == Identity.PrimaryPort &&
        source.Name.Equals(Identity.Name, StringComparison.OrdinalIgnoreCase);

    private async Task ReplyToLookupAsync(ushort type, CancellationToken token)
    {
        // Takes one snapshot of identity and shares so every frame of the reply describes the same
        // owner and list.
        var owner = Identity;
        var shares = GetLookupShares();
        if (type == ChatCommand.UserLookup)
        {
            // A Whois reply carries speed, online seconds and the number of shares visible to
            // lookups.
            await SendAsync(WpnIncomingSecondaries.BuildWhoisReply(
                owner, LookupSpeed, LookupOnlineSeconds, (uint)shares.Length), token).ConfigureAwait(false);
            return;
        }
        foreach (var file in shares)
            await SendAsync(WpnIncomingSecondaries.BuildBrowseEntry(owner, file), token).ConfigureAwait(false);
        // After the browse entries a type 7110 frame with this session's identity is sent; with no
        // shares it is the only frame.
        await SendAsync(BuildLookupRequest(7110, owner), token).ConfigureAwait(false);
    }

    public async Task RequestLookupAsync(WpnRecipient recipient, bool browse)
    {
        // Every character of the name must fit one Latin-1 byte and none may be NUL, since the
        // name is written null-terminated.
        if (recipient.PrimaryAddress == 0 || recipient.PrimaryPort == 0 ||
            string.IsNullOrWhiteSpace(recipient.Name) || recipient.Name.Length > 255 ||
            recipient.Name.Any(c => c == 0 || c > 255))
            throw new ArgumentException("This user has no usable network handle.");
        // A browse sends type 7002 and then 7001; a Whois sends only UserLookup.
        if (browse)
            await SendAsync(BuildLookupRequest(7002, recipient), lifetime.Token).ConfigureAwait(false);
        await SendAsync(BuildLookupRequest(browse ? (ushort)7001 : ChatCommand.UserLookup, recipient),
            lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Handle and name, each null-terminated, in Latin-1.
    /// </summary>
    internal static byte[] BuildLookupRequest(ushort type, WpnRecipient recipient) =>
        ChatPacket.Frame(type, Encoding.Latin1.GetBytes(
            $"{recipient.Handle}\0{recipient.Name}\0"));

    /// <summary>
    /// Consumes the handle and name strings from the front of the span and leaves the rest for the
    /// caller.
    /// </summary>
    internal static bool ReadLookupRecipient(ref ReadOnlySpan<byte> fields, out WpnRecipient? recipient)
    {
        recipient = null;
        return WpnDownload.ReadString(ref fields, out string handle) &&
            WpnDownload.ReadString(ref fields, out string name) && WpnRecipient.TryParse(name, handle, out recipient);
    }

    // Decode one Whois or Browse reply.
    internal static WpnLookup? DecodeLookup(ushort type, ReadOnlySpan<byte> fields)
    {
        if (!ReadLookupRecipient(ref fields, out WpnRecipient? recipient)) return null;
        switch (type)
        {
            case ChatCommand.WhoisReply:
                // Whois layout after the names: 2-byte speed, 4-byte online seconds, 2-byte file
                // count at offset 6, then bytes 8 to 11 unread and a profile string from offset
                // 12; at least one byte must follow for its terminator.
                if (fields.Length < 13) return null;
                ConnectionType speed = (ConnectionType)BinaryPrimitives.ReadUInt16LittleEndian(fields);
                TimeSpan online = TimeSpan.FromSeconds(BinaryPrimitives.ReadUInt32LittleEndian(fields[2..]));
                uint files = BinaryPrimitives.ReadUInt16LittleEndian(fields[6..]);
                fields = fields[12..];
                if (!WpnDownload.ReadString(ref fields, out string profile)) return null;
                // Online time uses the general short format, so 3,725 seconds shows as 1:02:05.
                return new WpnLookup(recipient, type, $"Connection: {speed}{Environment.NewLine}" +
                    $"Online: {online:g}{Environment.NewLine}Shared files: {files}{Environment.NewLine}{profile}", 0, null);
            case 7100:
                // A browse entry needs a non-empty path followed by at least 24 bytes: the first
                // 20 become a 40-character hex string and the next four a little-endian number.
                if (!WpnDownload.ReadString(ref fields, out string path) || path.Length == 0 ||
                    fields.Length < 24) return null;
                return new WpnLookup(recipient, type, path, BinaryPrimitives.ReadUInt32LittleEndian(fields[20..]),
                    Convert.ToHexString(fields[..20]));
        }
        // Not-found, end-of-listing and share-count-failure frames carry only the recipient; any
        // other type yields null.
        return type is ChatCommand.UserLookupNotFound or 7110 or ChatCommand.ShareCountFailure ? new WpnLookup(recipient, type, "", 0, null) : null;
    }

    public Task SendPrivateAsync(WpnRecipient recipient, string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (recipient.PrimaryAddress == 0 || recipient.PrimaryPort == 0 ||
            string.IsNullOrWhiteSpace(recipient.Name) || recipient.Name.Length > 255 ||
            recipient.Name.Any(c => c == 0 || c > 255))
            throw new ArgumentException("A full network username and valid primary address and port are required.");
        // Text is limited to code points 32 to 255 so each character becomes one Latin-1 byte;
        // control characters such as newlines are refused.
        if (text.Length > 500 || text.Any(c => c < 32 || c > 255))
            throw new ArgumentException("Enter up to 500 characters supported by the legacy chat encoding.");
        return SendAsync(BuildPrivate(recipient, text), lifetime.Token);
    }

    /// <summary>
    /// Handle, name and text, each null-terminated, in a type 5100 frame.
    /// </summary>
    internal static byte[] BuildPrivate(WpnRecipient recipient, string text) =>
        ChatPacket.Frame(5100,
        Encoding.Latin1.GetBytes($"{recipient.Handle}\0{recipient.Name}\0{text}\0"));

    internal static WpnPrivateMessage? DecodePrivateMessage(ReadOnlySpan<byte> bytes)
    {
        // A 12-byte prefix plus three null-terminated strings needs at least 15 bytes, the three
        // terminators alone.
        if (bytes.Length < 15) return null;
        var fields = bytes[12..];
        if (!WpnDownload.ReadString(ref fields, out var handle) ||
            !WpnDownload.ReadString(ref fields, out var sender) ||
            !WpnDownload.ReadString(ref fields, out var text) ||
            !WpnRecipient.TryParse(sender, handle, out var recipient)) return null;
        // The 12-byte prefix is kept as the message id and the raw handle string is kept, both for
        // the acknowledgement.
        return new(recipient, text, bytes[..12].ToArray(), handle);
    }

    internal static byte[] BuildAcknowledgement(WpnPrivateMessage message)
    {
        byte[] senderFields = Encoding.Latin1.GetBytes(message.WireHandle + "\0" + message.Sender.Name + "\0");
        // Echoes the sender's handle and name, the 12-byte message id and a fixed SENT status in a
        // type 5199 frame.
        return ChatPacket.Frame(5199, [.. senderFields, .. message.MessageId, .. "SENT\0"u8]);
    }

    private static (WpnRecipient Recipient, string Status)? DecodeDelivery(ReadOnlySpan<byte> fields)
    {
        // Handle, name and status are each null-terminated; any missing string yields null.
        if (!WpnDownload.ReadString(ref fields, out var handle) || !WpnDownload.ReadString(ref fields, out var name) ||
            !WpnRecipient.TryParse(name, handle, out var recipient)) return null;
        return WpnDownload.ReadString(ref fields, out var status) ? (recipient, status) : null;
    }

    public static async Task<bool> TryFinishSavedDownloadAsync(
        WpnLookup file, string destination,
        CancellationToken token = default)
    {
        return await WpnDownload.TryFinishSavedDownloadAsync(file, destination, token)
            .ConfigureAwait(false);
    }

    public static string? GetPartialDownloadPath(WpnLookup file, string destination) =>
        WpnDownload.PartialPath(file, destination);

    public static uint GetPartialDownloadBytes(WpnLookup file, string destination) =>
        WpnDownload.PartialBytes(file, destination);

    /// <summary>
    /// True only for two browse entries with the same number that are equal or recognised as
    /// alternates of each other.
    /// </summary>
    public static bool SameDownload(WpnLookup first, WpnLookup second) =>
        first.Type == 7100 && second.Type == 7100 && first.Number == second.Number &&
        (first == second || WpnSearch.IsAlternate(first, second));

    /// <summary>
    /// Downloads one browse entry, retrying up to maxRetries times after timeouts and socket-level
    /// failures. Each attempt first tries to finish from saved data, then requests a transfer,
    /// waits for an offer from ListenAsync, and receives either directly or through a reverse
    /// connection. Only one download can run per session, and neither the caller's token nor
    /// session close is retried.
    /// </summary>
    public async Task DownloadAsync(
        WpnLookup file, string destination, CancellationToken token = default,
        IProgress<uint>? progress = null, IProgress<TimeSpan>? retrying = null, int maxRetries = 3,
        IProgress<ushort>? queued = null, bool findFreshSourceAfterNoOffer = false,
        Action<string>? trace = null, int? maxQueuePosition = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentOutOfRangeException.ThrowIfNegative(maxRetries);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxRetries, 3);
        if (file.Type != 7100) throw new ArgumentException("Choose a file from the browse results.", nameof(file));
        // The check applies to the final file name only.
        if (File.Exists(destination)) throw new IOException("Choose a filename that does not already exist.");
        DownloadRequest? request = new(file, trace);
        if (Interlocked.CompareExchange(ref pendingDownload, request, null) is not null)
            throw new InvalidOperationException("Another download is already running on this connection.");
        using var transfer = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        try
        {
            for (int retry = 0; ; retry++)
        {
            // Records how far this attempt got, for the trace text and for the give-up decision.
            bool receivedOffer = false; string failureReason = "The source did not offer a transfer.";
            try
            {
                // A filled destination is already complete.
                if (await WpnDownload.TryFinishSavedDownloadAsync(
                        file, destination, transfer.Token, progress).ConfigureAwait(false))
                    return;
                // Each attempt gets at most two minutes to obtain an offer, including time spent
                // queued.
                using var queueLimit = CancellationTokenSource.CreateLinkedTokenSource(transfer.Token);
                queueLimit.CancelAfter(TimeSpan.FromMinutes(2));
                using var negotiation = CancellationTokenSource.CreateLinkedTokenSource(queueLimit.Token);
                // Thirty seconds with no offer and no queue notice abandons the attempt.
                negotiation.CancelAfter(TimeSpan.FromSeconds(30));
                request.OnQueuePosition = position =>
                {
                    // A limit of 0 refuses any queue; with a limit of 5, position 7 is refused and
                    // position 5 accepted.
                    if (maxQueuePosition is { } limit && (limit == 0 || position > limit))
                    {
                        request.Offer.TrySetException(new DownloadSourceRejectedException(
                            $"Remote queue position {position:N0} is above your limit of {limit:N0}."));
                        return;
                    }
                    request.WasQueued = true;
                    // Each queue notice restarts a 90-second window, still bounded by the
                    // two-minute limit; a notice arriving as the attempt ends may find the source
                    // already disposed.
                    try { negotiation.CancelAfter(TimeSpan.FromSeconds(90)); }
                    catch (ObjectDisposedException) { return; }
                    queued?.Report(position);
                };
                TransferOffer offer;
                try
                {
                    await SendAsync(WpnDownload.BuildRequest(file), negotiation.Token).ConfigureAwait(false);
                    trace?.Invoke($"Attempt {retry + 1}: request sent to the upstream Primary.");
                    // ListenAsync completes the offer from a relayed download request or faults it
                    // on a failure notice.
                    offer = await request.Offer.Task.WaitAsync(negotiation.Token).ConfigureAwait(false);
                }
                finally { request.OnQueuePosition = null; }
                // From here on a failure counts as a broken transfer rather than a missing offer.
                receivedOffer = true;
                IPEndPoint endpoint = offer.Endpoint;
                trace?.Invoke(endpoint.Port == 0 ? "Reverse offer received." : "Direct TCP offer received.");
                failureReason = endpoint.Port == 0
                    ? "The source offered a reverse transfer, but it did not finish."
                    : "The source offered a transfer, but the data connection stopped responding.";
                // Port zero marks a reverse offer, where the source connects to this session's
                // upload listener; otherwise data is pulled from the offered endpoint using the
                // offer's login.
                if (endpoint.Port == 0)
                    await ReceiveReverseDownloadAsync(request, endpoint.Address,
                        destination, transfer.Token, progress).ConfigureAwait(false);
                else
                    await WpnDownload.ReceiveAsync(endpoint, offer.Login, file, destination,
                        transfer.Token, progress, downloadRate).ConfigureAwait(false);
                return;
            }
            catch (Exception error) when (!transfer.IsCancellationRequested && IsRetryableDownloadError(error))
            {
                trace?.Invoke($"Attempt {retry + 1}: {failureReason} ({error.GetType().Name})");
                // With maxRetries 3 up to four attempts run. With findFreshSourceAfterNoOffer the
                // loop gives up after the first attempt that neither got an offer nor was queued,
                // provided a recovery query exists, so the caller can search for another source.
                if (retry == maxRetries ||
                    (findFreshSourceAfterNoOffer && !receivedOffer && !request.WasQueued &&
                     WpnSearch.RecoveryQuery(file) is not null))
                    throw new DownloadRetryLimitException(
                        failureReason, error,
                        !receivedOffer && !request.WasQueued && error is OperationCanceledException or TimeoutException);
                // Backoff doubles: 2, 4 and then 8 seconds.
                var delay = TimeSpan.FromSeconds(2 << retry);
                retrying?.Report(delay);
                await Task.Delay(delay, transfer.Token).ConfigureAwait(false);
                // A fresh request per retry, so late offers or notices for the previous attempt
                // complete an object nobody awaits.
                request = new(file, trace);
                Interlocked.Exchange(ref pendingDownload, request);
            }
        }
        }
        finally
        {
            // Clears the slot only if this call's latest request is still there.
            Interlocked.CompareExchange(ref pendingDownload, null, request);
        }
    }

    /// <summary>
    /// Needs an upload listener with a real port and a partial path for the file. It installs a
    /// handler that the listener calls for inbound reverse connections, requests the reverse
    /// transfer, and waits 30 seconds for a matching connection to arrive; after that only the
    /// caller's token limits the receive.
    /// </summary>
    private async Task ReceiveReverseDownloadAsync(
        DownloadRequest request, IPAddress source, string destination,
        CancellationToken token, IProgress<uint>? progress)
    {
        if (uploads is not { Port: not 0 })
            throw new InvalidOperationException("This source needs an incoming connection. Enable the Secondary TCP listener and reconnect.");
        if (WpnDownload.PartialPath(request.File, destination) is null)
            throw new InvalidDataException("The source did not advertise a file identifier for a reverse transfer.");
        using var reverse = CancellationTokenSource.CreateLinkedTokenSource(token);
        var reverseToken = reverse.Token;
        using var arrivalDeadline = CancellationTokenSource.CreateLinkedTokenSource(reverseToken);
        arrivalDeadline.CancelAfter(TimeSpan.FromSeconds(30));
        var arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set once, so only the first matching connection receives data; later ones return at
        // once.
        int claimed = 0;
        request.ReverseTransfer = async (stream, address, name, path, size) =>
        {
            // Connections arriving after the wait ended, or not matching the source address, file
            // name, path and size, are left to the caller.
            if (reverseToken.IsCancellationRequested ||
                !WpnDownload.MatchesReverse(request.File, source, address, name, path, size) ||
                Interlocked.CompareExchange(ref claimed, 1, 0) != 0) return;
            arrived.TrySetResult();
            try
            {
                await WpnDownload.ReceiveReverseAsync(stream, request.File, destination,
                    reverseToken, progress, downloadRate).ConfigureAwait(false);
                completed.TrySetResult();
            }
            catch (OperationCanceledException) when (reverseToken.IsCancellationRequested)
            {
                completed.TrySetCanceled(reverseToken);
            }
            catch (Exception error) when (error is IOException or SocketException or
                InvalidDataException or UnauthorizedAccessException or OperationCanceledException or ArgumentException)
            {
                // The listed receive errors go through completed to the waiting download rather
                // than into the upload listener.
                completed.TrySetException(error);
            }
        };
        try
        {
            diagnosticLog?.Invoke("Requesting a reverse transfer from a source with no incoming TCP port.");
            await SendAsync(WpnDownload.BuildReverseRequest(request.File), arrivalDeadline.Token).ConfigureAwait(false);
            await arrived.Task.WaitAsync(arrivalDeadline.Token).ConfigureAwait(false);
            // Once data has started, the arrival deadline no longer applies.
            await completed.Task.WaitAsync(token).ConfigureAwait(false);
            diagnosticLog?.Invoke("Reverse transfer completed.");
        }
        finally
        {
            // Clears the handler and cancels any receive still running, whether this method
            // succeeded or not.
            request.ReverseTransfer = null;
            reverse.Cancel();
        }
    }

    /// <summary>
    /// An IOException with no socket inner exception, so IsRetryableDownloadError refuses it and
    /// the download stops at once.
    /// </summary>
    private sealed class DownloadSourceRejectedException(string reason) : IOException(reason);
    /// <summary>
    /// Thrown when DownloadAsync gives up; the last failure is the inner exception and
    /// OfferTimedOut records a source that never offered or queued.
    /// </summary>
    private sealed class DownloadRetryLimitException(
        string reason, Exception cause, bool offerTimedOut) : IOException(reason, cause)
    {
        internal bool OfferTimedOut { get; } = offerTimedOut;
    }

    /// <summary>
    /// A zero port in Endpoint marks a reverse transfer.
    /// </summary>
    private sealed record TransferOffer(IPEndPoint Endpoint, string Login);
    /// <summary>
    /// The volatile members are written by DownloadAsync and read by the read loop and the upload
    /// listener on other threads.
    /// </summary>
    private sealed record DownloadRequest(WpnLookup File, Action<string>? Trace = null)
    {
        public volatile Func<Stream, IPAddress, string, string, uint?, Task>? ReverseTransfer;
        public volatile Action<ushort>? OnQueuePosition;
        public volatile bool WasQueued;
        /// <summary>
        /// Continuations run asynchronously, so completing the offer from the read loop does not
        /// run download code on that thread.
        /// </summary>
        public TaskCompletionSource<TransferOffer> Offer { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Also true for a rejected source, because both end a download without further attempts.
    /// </summary>
    public static bool IsDownloadRetryLimit(Exception error) =>
        error is DownloadRetryLimitException or DownloadSourceRejectedException;

    public static bool IsDownloadSourceRejected(Exception error) =>
        error is DownloadSourceRejectedException;

    /// <summary>Distinguishes a source that never offered or queued the
    /// transfer before timing out from one that did.</summary>
    public static bool IsDownloadOfferTimeout(Exception error) =>
        error is DownloadRetryLimitException { OfferTimedOut: true };

    /// <summary>
    /// Timeouts, cancellations, end of stream and socket errors, bare or wrapped in IOException,
    /// are retryable; other IOExceptions are not.
    /// </summary>
    internal static bool IsRetryableDownloadError(Exception error) =>
        error is OperationCanceledException or TimeoutException or EndOfStreamException or SocketException ||
        error is IOException { InnerException: SocketException };

    /// <summary>
    /// Download rate changes here apply through the shared limiter; upload limits go to the
    /// listener when there is one.
    /// </summary>
    public void SetTransferLimits(int downloadBytesPerSecond, int uploadBytesPerSecond)
    {
        downloadRate.BytesPerSecond = downloadBytesPerSecond;
        uploads?.SetRateLimit(uploadBytesPerSecond);
    }

    public void SetUploadSlots(int slots) => uploads?.SetSlotLimit(slots);

    /// <summary>
    /// Limits both the upload listener and lookup replies to these paths; the path set ignores case
    /// on Windows only.
    /// </summary>
    public void RestrictUploadsTo(IReadOnlyList<SharedFile> files)
    {
        uploads?.RestrictFiles(files);
        Volatile.Write(ref lookupAllowedPaths, files.Select(file => file.Path).ToHashSet(
            OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal));
    }

    internal ushort LookupSpeed { get; set; }

    /// <summary>
    /// Without a restriction every published share is listed; with one, only shares whose local
    /// path is in the allowed set.
    /// </summary>
    internal WpnShareEntry[] GetLookupShares()
    {
        var allowed = Volatile.Read(ref lookupAllowedPaths);
        var shares = GetPublishedShares();
        return allowed is null ? shares : [.. shares.Where(file => file.LocalPath is { } path && allowed.Contains(path))];
    }
    /// <summary>
    /// Whole seconds since the session object was created, clamped to the uint range.
    /// </summary>
    internal uint LookupOnlineSeconds => (uint)Math.Min(uint.MaxValue,
        (Environment.TickCount64 - lookupConnectedAt) / 1_000);
    public uint PublishedFileCount => (uint)Volatile.Read(ref publishedFileCount);
    internal WpnShareEntry[] GetPublishedShares() => Volatile.Read(ref publishedShares) ?? [];
    public Task<(int Indexed, int Unreadable)> PublishSharedFilesAsync(IReadOnlyList<SharedFile> files) =>
        UpdatePublishedSharesAsync(files, false);
    public Task<(int Indexed, int Unreadable)> AppendSharedFilesAsync(IReadOnlyList<SharedFile> files) =>
        UpdatePublishedSharesAsync(files, true);

    /// <summary>
    /// Adopts a host library's upload listener without taking ownership, sends its file frames with
    /// an 8-second limit each and a 100 ms gap, and records the files as published only after every
    /// frame went out.
    /// </summary>
    internal async Task PublishPrimarySharesAsync(WpnIncomingSecondaries.HostLibrary library,
        CancellationToken token, Action<string>? diagnostic)
    {
        uploads = library.Uploads; ownsUploads = false; diagnosticLog = diagnostic;
        foreach (var frame in WpnSharedFiles.BuildFrames(library.Files))
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            await SendAsync(frame, deadline.Token).ConfigureAwait(false);
            await Task.Delay(100, token).ConfigureAwait(false);
        }
        Volatile.Write(ref publishedShares, library.Files);
        Volatile.Write(ref publishedFileCount, library.Files.Length);
    }

    /// <summary>
    /// Scans files not yet published on the thread pool, hands the full library to the upload
    /// listener, sends frames for the new entries, and only then records the library as published.
    /// </summary>
    private async Task<(int Indexed, int Unreadable)> UpdatePublishedSharesAsync(
        IReadOnlyList<SharedFile> files, bool append)
    {
        ArgumentNullException.ThrowIfNull(files);
        await sharePublication.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            // An initial publish requires no earlier list and an append requires one; either
            // mismatch throws.
            if (append == (publishedShares is null)) throw new InvalidOperationException(
                append ? "Publish the initial file list before adding files." :
                "A file list was already sent on this Secondary connection.");
            var previous = publishedShares ?? [];
            // Paths already published are skipped, compared ignoring case.
            var knownPaths = previous.Select(entry => entry.LocalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var additions = files.Where(file => !knownPaths.Contains(file.Path)).ToArray();
            var indexed = await Task.Run(() => WpnShareCatalog.Scan(additions, lifetime.Token, previous),
                lifetime.Token).ConfigureAwait(false);
            var library = previous.Concat(indexed).ToArray();
            uploads?.SetFiles(library);
            // A send failure disposes the whole session, because the primary would hold only part
            // of the list.
            try
            {
                foreach (var frame in WpnSharedFiles.BuildFrames(indexed))
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    deadline.CancelAfter(TimeSpan.FromSeconds(8));
                    await SendAsync(frame, deadline.Token).ConfigureAwait(false);
                    await Task.Delay(100, lifetime.Token).ConfigureAwait(false);
                }
            }
            catch { Dispose(); throw; }
            Volatile.Write(ref publishedShares, library);
            Volatile.Write(ref publishedFileCount, library.Length);
            // The second count is the additions the scan did not return: 10 new files with 8
            // indexed gives (8, 2).
            return (indexed.Count, additions.Length - indexed.Count);
        }
        finally { sharePublication.Release(); }
    }

    /// <summary>
    /// Encrypts the frame array in place and writes it under the writer lock, so callers must pass
    /// a new array for every send.
    /// </summary>
    private async Task SendAsync(byte[] frame, CancellationToken token)
    {
        await writer.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Covers a cancellation that lands as the lock is granted, so nothing is encrypted or
            // written.
            token.ThrowIfCancellationRequested();
            cipher.Encrypt(frame);
            // A failed write disposes the client, which also ends ListenAsync's read.
            try { await stream.WriteAsync(frame, token).ConfigureAwait(false); }
            catch { client.Dispose(); throw; }
        }
        finally { writer.Release(); }
    }

    /// <summary>
    /// Cancels the lifetime first so the loop sees a closed session, disposes the upload listener
    /// only when this session created it, then closes the socket.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        if (ownsUploads) uploads?.Dispose();
        client.Dispose();
    }

    /// <summary>
    /// Holds the requested screen name and its trimmed base name; Confirmed completes when
    /// ListenAsync receives the suffix.
    /// </summary>
    private sealed record RenameRequest(string ScreenName, string BaseName)
    {
        public TaskCompletionSource Confirmed { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
