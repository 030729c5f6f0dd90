/*
 * Runs a TCP text chat room. It either accepts connections on its own listener or receives them
 * from a shared listener through ServeSharedConnectionAsync. Each connection holds one slot of a
 * semaphore until it ends, and every packet is a four-byte header (type and little-endian length)
 * plus payload, both passed through the guest's cipher. Chat from guests goes to
 * HandleMessageAsync, which broadcasts plain text or runs slash commands gated by owner and
 * operator rank. Topic, welcome, limit and password form a profile that ProfileChanged announces
 * for persistence, while bans live in an in-memory set mirrored to an optional file. Dispose
 * cancels the room token, which ends the accept loop and every connection linked to it.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// A local WinMX-compatible text-room host. Each packet is read as an
/// encrypted four-byte header followed by its encrypted payload.
/// </summary>
public sealed partial class HostedRoom : IDisposable
{
    /// <summary>
    /// Upper bound enforced by the ParticipantLimit setter and by /setlimit; the connection
    /// semaphore is sized a little above it.
    /// </summary>
    public const int MaximumParticipants = 600;

    private readonly TcpListener? listener;
    private readonly CancellationToken roomToken;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Counts TCP connections from the moment they are accepted, before any handshake, so 616
    /// connections can be open at once and any further connection is dropped straight away.
    /// </summary>
    private readonly SemaphoreSlim slots = new(MaximumParticipants + 16);
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Guest records in join order; a rename replaces the record at its index, so code that needs a
    /// particular guest compares by reference.
    /// </summary>
    private readonly List<Guest> joined = [];
    /// <summary>
    /// Loaded from the ban file at construction and replaced as a whole by StoreBans.
    /// </summary>
    private readonly HashSet<IPAddress> bans = [];
    private readonly bool allowRemote;
    /// <summary>
    /// Created at most once, by ListOnLan, and disposed with the room.
    /// </summary>
    private LanRooms? lanListing;
    /// <summary>
    /// Stored as int so Volatile can read and write it; the property exposes it as uint.
    /// </summary>
    private int participantLimit;
    private readonly string name;
    private readonly string owner;
    private readonly string? serverVersion;
    private readonly string? banFile;

    /// <summary>
    /// Owns its listener, bound to every interface when remote guests are allowed and to loopback
    /// otherwise; port 0 lets the system choose a free port, which Port then reports.
    /// </summary>
    public HostedRoom(string name, string owner, bool allowRemote, ushort port = 0,
        string? banFile = null, Action<string>? diagnostic = null, int participantLimit = 24)
        : this(name, owner, port, banFile, diagnostic, participantLimit,
            new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, port),
            allowRemote, serverVersion: null)
    {
    }

    /// <summary>Creates a room with the supervisor's shared listener as its data plane.</summary>
    internal static HostedRoom OnSharedPort(string name, string owner, ushort port,
        string? banFile = null, Action<string>? diagnostic = null, int participantLimit = 24,
        bool allowRemote = false, string? serverVersion = null) =>
        new(name, owner, port, banFile, diagnostic, participantLimit, listener: null,
            allowRemote, serverVersion);

    /// <summary>
    /// Shared by both creation paths; a null listener means connections arrive through
    /// ServeSharedConnectionAsync.
    /// </summary>
    private HostedRoom(string name, string owner, ushort port, string? banFile,
        Action<string>? diagnostic, int participantLimit, TcpListener? listener,
        bool allowRemote, string? serverVersion = null)
    {
        // A name longer than 80 characters is rejected even when every character is valid on the
        // wire.
        if (name.Length > 80 || !ChatPacket.IsWireRoomAddress(name))
            throw new ArgumentException("Enter a room name of 1–80 WinMX-compatible characters.", nameof(name));
        // Goes through the setter, so a limit outside 1..600 throws before the ban file is read or
        // a listener is started.
        ParticipantLimit = (uint)participantLimit;
        this.name = name;
        this.owner = owner;
        this.serverVersion = serverVersion;
        this.banFile = banFile;
        Diagnostic = diagnostic;
        // A missing file leaves the ban set empty, and lines that do not parse as an IP address
        // are skipped.
        if (banFile is not null && File.Exists(banFile))
        {
            foreach (var line in File.ReadLines(banFile))
                if (IPAddress.TryParse(line, out var banned)) bans.Add(banned);
        }
        // Captured before the accept loop starts, so Dispose can stop the loop and every
        // connection that uses this token.
        roomToken = lifetime.Token;
        this.listener = listener;
        this.allowRemote = allowRemote;
        // Without a listener nothing is bound here, and Port is simply the value the caller
        // passed.
        if (listener is null)
        {
            Port = port;
            return;
        }
        // The endpoint is read after Start, so a requested port of 0 turns into the port the
        // system actually assigned.
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Not awaited; the loop runs until the room token is cancelled.
        _ = Task.Run(() => AcceptAsync(listener, roomToken));
    }

    /// <summary>
    /// Default profile, used until RestoreProfile or the /topic and /setmotd commands replace it.
    /// </summary>
    private string topic = "#c64#SyleVio Test Room";
    private string welcome = "#c221#This is a test motto.";
    /// <summary>
    /// SHA-256 of the UTF-8 password, or null when the room has no password.
    /// </summary>
    private byte[]? passwordHash;
    /// <summary>
    /// Set to 1 by the first Dispose; later calls see the 1 and return.
    /// </summary>
    private int stopped;
    private int acceptedJoins;
    private int chatMessages;
    private int actionMessages;
    private int participantCount;

    /// <summary>Raised after the room's topic, welcome, limit or password changes.</summary>
    public event Action? ProfileChanged;

    /// <summary>Captures the profile for the supervisor to persist.</summary>
    public (string Topic, string Welcome, byte[]? PasswordHash) ReadProfile()
    {
        // Read with Volatile because commands on connection tasks write these fields.
        var current = Volatile.Read(ref topic);
        var text = Volatile.Read(ref welcome);
        var hash = Volatile.Read(ref passwordHash);
        // The hash is returned as a copy, so a caller cannot change the room's password bytes;
        // null stays null.
        return (current, text, hash is null ? null : [.. hash]);
    }

    /// <summary>Applies a persisted profile before the room accepts connections.</summary>
    public void RestoreProfile(string savedTopic, string savedWelcome, byte[]? savedPasswordHash)
    {
        // Plain writes, since this runs before any connection exists; the hash is copied so later
        // edits to the caller's array have no effect.
        this.topic = savedTopic;
        this.welcome = savedWelcome;
        this.passwordHash = savedPasswordHash is null ? null : [.. savedPasswordHash];
    }

    public int Port { get; }
    public string Name => name;
    internal string ListingName => Name;
    /// <summary>
    /// The server-list topic is a fixed ASCII code-point field of at most 230 characters, all that
    /// WpnPrimaryUdp.CreateRoomReply takes, so the topic is cut to its first 223 after "[WM4U] ".
    /// </summary>
    internal string ListingTopic =>
        "[WM4U] " + new string(ChatColours.PlainText(Volatile.Read(ref topic))
            .Where(static c => c is >= ' ' and <= '~').Take(223).ToArray());
    /// <summary>
    /// Capacity shown in listings and by /limit.
    /// </summary>
    public uint ParticipantLimit
    {
        get => (uint)Volatile.Read(ref participantLimit);
        set
        {
            // Accepts 1..600 here, while /setlimit only accepts 5..600, so a limit of 1 to 4 can
            // come only from the constructor.
            if (value is < 1 or > MaximumParticipants)
                throw new ArgumentOutOfRangeException(nameof(value));
            Volatile.Write(ref participantLimit, (int)value);
        }
    }
    /// <summary>
    /// Statistics read with Volatile; the message counters are incremented with Interlocked.
    /// </summary>
    internal uint ParticipantCount => (uint)Volatile.Read(ref participantCount);
    internal int AcceptedJoins => Volatile.Read(ref acceptedJoins);
    internal int ChatMessages => Volatile.Read(ref chatMessages);
    internal int ActionMessages => Volatile.Read(ref actionMessages);
    internal Action<string>? Diagnostic { get; set; }

    /// <summary>The full address WinMX expects from a browser selection.</summary>
    public string AddressFor(IPAddress address) => RoomAddress.ForEndpoint(name, new IPEndPoint(address, Port));

    /// <summary>
    /// Does nothing unless remote guests are allowed, and does nothing on a second call. The
    /// description callback returns null while visible() is false, so the room is hidden without
    /// stopping the listing.
    /// </summary>
    public void ListOnLan(Func<IPAddress> publicAddress, Func<bool> visible)
    {
        if (allowRemote && lanListing is null)
        {
            lanListing = LanRooms.Start(
                () => visible() ? Describe(AddressFor(IPAddress.Loopback)) : null,
                publicAddress);
        }
    }

    /// <summary>
    /// Takes a snapshot of the current count, limit and sanitised topic for the given address.
    /// </summary>
    public WpnChannel Describe(string address) =>
        new(address, ParticipantCount, ParticipantLimit, ListingTopic);

    /// <summary>
    /// Accept loop used only when the room owns its listener.
    /// </summary>
    private async Task AcceptAsync(TcpListener listener, CancellationToken token)
    {
        try
        {
            // Only cancellation, socket and disposal exceptions raised after the token is
            // cancelled are swallowed; any other exception ends the loop.
            while (!token.IsCancellationRequested)
            {
                // Throws once the token is cancelled or the listener is stopped; the filtered
                // catches below absorb that.
                var client = await listener.AcceptTcpClientAsync(token);
                // Takes a slot without waiting; ServeAsync releases it in its finally block.
                if (!slots.Wait(0))
                {
                    client.Dispose();  // At the server limit. Reject without another task.
                    continue;
                }
                // Not awaited, so one slow client never holds up accepting the next one.
                _ = ServeAsync(client, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (SocketException) when (token.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Serves a connection whose outer handshake the shared listener has already done, which is why
    /// the cipher key is passed in.
    /// </summary>
    internal async Task ServeSharedConnectionAsync(TcpClient client, byte[] key,
        CancellationToken token)
    {
        var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        var local = IPAddress.IsLoopback(address);
        // A shared port can receive remote connections even when this room accepts only local
        // guests, so the check is repeated here.
        if (!allowRemote && !local)
        {
            Diagnostic?.Invoke("Remote room connection rejected because remote guests are disabled.");
            return;
        }
        // This return happens before the try block, so no slot is released unless one was taken.
        if (roomToken.IsCancellationRequested || !slots.Wait(0)) return;
        try
        {
            Diagnostic?.Invoke(local ? "Loopback room handshake started." : "Remote room handshake started.");
            // Either the supervisor's token or the room's Dispose ends the connection.
            using var connection = CancellationTokenSource.CreateLinkedTokenSource(token, roomToken);
            await AcceptClientBlockAsync(client.GetStream(), key, local, connection.Token, address);
        }
        finally
        {
            // Released exactly once for each successful Wait(0) above.
            slots.Release();
        }
    }

    /// <summary>
    /// Owns the accepted client: the using disposes it, and the finally block returns the slot
    /// taken in AcceptAsync.
    /// </summary>
    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using var transport = client;
        try
        {
            // Loopback peers are passed as local; the address is kept for banning.
            var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            await RunConnectedAsync(client.GetStream(), IPAddress.IsLoopback(address),
                token, address);
        }
        finally
        {
            slots.Release();
        }
    }

    /// <summary>
    /// Accepts the complete transport handshake and every room/mailbox block on
    /// this connection. The caller supplies any outer framing and token.
    /// </summary>
    internal async Task RunConnectedAsync(Stream stream, bool local, CancellationToken token,
        IPAddress? address = null)
    {
        // The stream is disposed whether the dispatch finishes or fails.
        using (stream)
        try
        {
            // The handshake callback serves only the hosted-room service; any other service gets a
            // completed task, and nothing is served on it.
            await WpnIncomingHandshake.DispatchAsync(stream, (service, connection, key, cancellation) =>
                service == WpnIncomingHandshake.Service.HostedRoom
                    ? AcceptClientBlockAsync(connection, key, local, cancellation, address)
                    : Task.CompletedTask, token);
        }
        catch (Exception exception) when (exception is IOException
            or SocketException or OperationCanceledException or InvalidDataException
            or ObjectDisposedException)
        {
            // Errors during shutdown stay silent; any other failure produces one diagnostic that
            // names the exception type.
            if (!token.IsCancellationRequested)
                Diagnostic?.Invoke($"Room handshake ended: {exception.GetType().Name}.");
        }
    }

    /// <summary>
    /// Handles one chat line from a guest: plain text is broadcast, and slash commands are matched
    /// in order, so the sequence of cases decides who may run what.
    /// </summary>
    private async Task HandleMessageAsync(Guest guest, string message, CancellationToken token)
    {
        // Reply of type 210 that only the sender receives.
        Task Note(string text) => SendWithDeadlineAsync(guest, 210, Text(text), token);

        // Plain chat goes to everyone as type 201 with the name and text; the counter rises only
        // after the broadcast has finished.
        if (!message.StartsWith('/'))
        {
            await BroadcastAsync(201, Text(guest.Name, ChatColours.ToWire(message)), token);
            Interlocked.Increment(ref chatMessages);
            return;
        }
        // Splits into at most two trimmed parts, so "/MSG  bob hi" gives the command "/msg" and
        // the argument "bob hi".
        var parts = message.Split(' ', 2, StringSplitOptions.TrimEntries);
        var command = parts[0].ToLowerInvariant();
        var argument = parts.Length == 2 ? parts[1] : "";
        // The read-only cases for /motd and /limit come before the access check, so anyone may
        // read them; the same commands with an argument fall through to that check.
        switch (command)
        {
            case "/me" or "/action" or "/emote":
                if (argument.Length > 0) await BroadcastActionAsync(guest, argument, token);
                else await Note("Use /me text.");
                break;
            case "/msg":
                await SendPrivateAsync(guest, argument, token);
                break;
            case "/login":
                await Note(guest.Owner ? "You are the room host." :
                    guest.Operator ? "You already have room admin privileges." :
                    "You are in the room as a guest. The host can grant admin privileges.");
                break;
            case "/channelname":
                await Note(Name);
                break;
            case "/motd" when argument.Length == 0:
                if (welcome.Length == 0) await Note("No welcome message is set.");
                else foreach (var line in WelcomeLines(welcome)) await Note(line);
                break;
            case "/limit" when argument.Length == 0:
                await Note($"Room capacity: {ParticipantLimit}.");
                break;
            case "/help":
                await Note("Commands: /me, /action, /emote, /msg, /channelname, /topic, /motd, /setmotd, /limit, /setlimit, /redirect, /redirectuser, /op, /deop, /opmsg, /kick, /ban, /unban, /listbans, /clearbans, /setpassword, /rempassword.");
                break;
            // && binds tighter than ||: a non-admin is denied every command listed, and anyone but
            // the owner is denied the four owner-only ones. An operator typing /op is denied,
            // while an operator typing /kick passes.
            case "/op" or "/opmsg" or "/topic" or "/unban" or "/ban" or "/setpassword" or
                 "/rempassword" or "/deop" or "/kick" or "/clearbans" or "/listbans" or
                 "/redirect" or "/setlimit" or "/setmotd" or "/redirectuser" or "/motd" or "/limit"
                when !guest.IsAdmin || command is "/op" or "/deop" or "/setpassword" or "/rempassword"
                                        && !guest.Owner:
                await Note("Access denied.");
                break;
            // Reached only by admins, because the access case above filters everyone else.
            case "/opmsg" when argument.Length == 0:
                await Note("Use /opmsg text.");
                break;
            case "/opmsg":
                // Sent one admin at a time, the sender included.
                foreach (var peer in joined.Where(peer => peer.IsAdmin))
                    await SendWithDeadlineAsync(peer, 210, Text($"[Operators · {guest.Name}] " +
                        ChatColours.ToWire(argument)), token);
                break;
            // An empty argument clears the topic; the new topic is broadcast as type 300.
            case "/topic":
                topic = argument;
                ProfileChanged?.Invoke();
                await BroadcastAsync(300, Text(ChatColours.ToWire(topic)), token);
                break;
            case "/redirect" or "/redirectuser":
            {
                var destination = argument;
                Guest? selected = null;
                if (command == "/redirectuser")
                {
                    // A quoted name ends at the closing quote followed by a space, and an unquoted
                    // name ends at the first space. For example, "Bob Smith" room gives separator
                    // 10 and address 12.
                    var separator = argument.StartsWith(
                        '"') ? argument.IndexOf("\" ", 1, StringComparison.Ordinal)
                        : argument.IndexOf(' ');
                    var address = separator + (argument.StartsWith('"') ? 2 : 1);
                    // Catches a missing separator (-1), an empty name (0) and an argument with no
                    // address after the name.
                    if (separator <= 0 || address >= argument.Length)
                    {
                        await Note("Use /redirectuser \"username\" followed by the "
                            + "full WinMX room address.");
                        break;
                    }
                    var username = argument[..separator].TrimStart('"');
                    destination = argument[address..].Trim();
                    // An exact match on the plain name wins; only when there is none does the
                    // screen name decide. An ambiguous name is refused, and admins cannot be
                    // redirected.
                    var matches = joined.Where(peer => ChatColours.PlainText(peer.Name)
                        .Equals(username, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (matches.Length == 0)
                        matches = joined.Where(peer => ChatUsername.ScreenName(ChatColours.PlainText(peer.Name))
                            .Equals(username, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (matches.Length > 1)
                    {
                        await Note("More than one user has that name. Use the username "
                            + "with its numeric ID.");
                        break;
                    }
                    if (matches.Length == 0 || matches[0].IsAdmin)
                    {
                        await Note("No eligible guest matches that username.");
                        break;
                    }
                    selected = matches[0];
                }
                // Allows at most 93 characters, each either printable ASCII or in the 160..255
                // range, so the address survives the Latin-1 encoding done by Text.
                if (destination.Length > 93
                    || destination.Any(static c => c is < (char)32 or (> (char)126 and < (char)160) or > (char)255))
                {
                    await Note("Enter the full destination room address, including "
                        + "its 12-character suffix.");
                    break;
                }
                // The parse is only used as a check; a FormatException rejects the destination.
                try { RoomAddress.Endpoint(destination); }
                catch (FormatException)
                {
                    await Note("Enter the full destination room address, including "
                        + "its 12-character suffix.");
                    break;
                }
                // Without a selected user every non-admin gets the type-400 redirect; otherwise
                // only the selected guest does.
                foreach (var peer in joined.Where(peer => !peer.IsAdmin &&
                                                          (selected is null || ReferenceEquals(peer, selected))))
                    await SendWithDeadlineAsync(peer, 400, Text(destination), token);
                await Note(selected is null ? "Redirect sent to guests."
                    : $"Redirect sent to {selected.Name}.");
                break;
            }
            // "/setlimit 50" sets the limit to 50, while "/setlimit 3" or a non-number fails this
            // guard and falls through to the next case's hint.
            case "/limit" or "/setlimit" when uint.TryParse(argument, out var limit) &&
                                              limit is >= 5 and <= MaximumParticipants:
                ParticipantLimit = limit;
                ProfileChanged?.Invoke();
                await Note($"Room capacity set to {limit}.");
                break;
            case "/limit" or "/setlimit":
                await Note($"Enter a room limit from 5 to {MaximumParticipants}.");
                break;
            // Also reached by /motd with an argument. An empty argument clears the welcome and
            // broadcasts one empty line.
            case "/motd" or "/setmotd":
                welcome = argument;
                ProfileChanged?.Invoke();
                if (argument.Length == 0)
                    await BroadcastAsync(210, Text(""), token);
                else foreach (var line in WelcomeLines(argument))
                        await BroadcastAsync(210, Text(line), token);
                break;
            // Only the owner reaches this case. The owner cannot be a target, and Operator is
            // changed on the existing record, so the guest in joined changes without being
            // replaced.
            case "/op" or "/deop":
            {
                var target = FindGuest(argument);
                if (target is null || target.Owner)
                {
                    await Note("Choose a current guest.");
                    break;
                }
                var grant = command == "/op";
                var username = ChatColours.PlainText(target.Name);
                if (target.Operator == grant)
                {
                    await Note(grant
                        ? $"{username} already has admin privileges."
                        : $"{username} does not have admin privileges.");
                    break;
                }
                target.Operator = grant;
                // Broadcasts type 116, the identity followed by the roster record, so clients can
                // show the new rank.
                await BroadcastAsync(116, [.. Identity(target), .. User(target, roster: true)], token);
                await BroadcastAsync(210, Text(grant
                    ? $"{username} has been added to admin."
                    : $"{username} has been removed from admin."), token);
                break;
            }
            // Admins cannot be kicked or banned. For /ban the ban is stored first; if the guest
            // has no address or storage fails, the guest stays connected.
            case "/kick" or "/ban":
            {
                var target = FindGuest(argument);
                if (target is null || target.IsAdmin)
                {
                    await Note("Choose a current guest without operator privileges.");
                    break;
                }
                if (command == "/ban" && (target.Address is not { } address || !UpdateBan(address, true)))
                {
                    await Note("Could not save the ban.");
                    break;
                }
                await SendWithDeadlineAsync(target, 210, Text(command == "/ban"
                    ? "You were banned." : "You were kicked."), token);
                // Disposing the stream closes the guest's connection.
                target.Stream.Dispose();
                await Note(command == "/ban" ? "Guest banned." : "Guest kicked.");
                break;
            }
            // Succeeds only when the argument parses as an IP that is currently banned and the new
            // set is stored.
            case "/unban":
                await Note(IPAddress.TryParse(argument, out var ipAddress) && bans.Contains(ipAddress) &&
                           UpdateBan(ipAddress, false) ? "Ban removed." : "No matching ban could be removed.");
                break;
            case "/clearbans":
                // Stores an empty set; the bans in memory change only if storage succeeds.
                await Note(StoreBans(new HashSet<IPAddress>()) ? "Room bans cleared." :
                    "Could not clear the room bans.");
                break;
            case "/listbans":
                // Sends the count first, then one note for each banned address.
                await Note(bans.Count == 0 ? "No bans." : $"Banned addresses: {bans.Count}.");
                foreach (var ban in bans) await Note(ban.ToString());
                break;
            // An empty argument skips this case and reaches the usage hint below.
            case "/setpassword" when argument.Length > 0:
                passwordHash = HashPassword(argument);
                ProfileChanged?.Invoke();
                await Note("Room password set.");
                break;
            case "/rempassword":
                passwordHash = null;
                ProfileChanged?.Invoke();
                await Note("Room password removed.");
                break;
            case "/setpassword":
                await Note("Use /setpassword password.");
                break;
            default:
                await Note(ChatColours.ToWire("#c58#Command unavailable. Type /help for room commands."));
                break;
        }
    }

    /// <summary>
    /// Returns the first guest in join order whose raw, plain or screen name matches without regard
    /// to case; unlike /redirectuser, it does not check for ambiguity.
    /// </summary>
    private Guest? FindGuest(string name) => joined.Find(peer =>
        peer.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
        ChatColours.PlainText(peer.Name).Equals(name, StringComparison.OrdinalIgnoreCase) ||
        ChatUsername.ScreenName(ChatColours.PlainText(peer.Name)).Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Parses the argument the same way /redirectuser does: "bob hi there" gives separator 3, body
    /// 4 and the text "hi there". A guest messaging itself receives only the "from" line.
    /// </summary>
    private async Task SendPrivateAsync(Guest sender, string argument, CancellationToken token)
    {
        int separator = argument.StartsWith('"') ? argument.IndexOf("\" ", 1, StringComparison.Ordinal)
            : argument.IndexOf(' ');
        int body = separator + (argument.StartsWith('"') ? 2 : 1);
        var recipient = separator > 0 ? FindGuest(argument[..separator].TrimStart('"')) : null;
        if (recipient is null || body >= argument.Length)
        {
            await SendWithDeadlineAsync(sender, 210, Text("Use /msg \"username\" message. The recipient must be in the room."), token);
            return;
        }
        var text = ChatColours.ToWire(argument[body..]);
        await SendWithDeadlineAsync(recipient, 210, Text("[Private from " + sender.Name + "] " + text), token);
        if (!ReferenceEquals(sender, recipient))
            await SendWithDeadlineAsync(sender, 210, Text("[Private to " + recipient.Name + "] " + text), token);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256; this array is what ReadProfile hands out as a copy.
    /// </summary>
    private static byte[] HashPassword(string value) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Edits a copy, so the live set changes only after StoreBans succeeds.
    /// </summary>
    private bool UpdateBan(IPAddress address, bool add)
    {
        var updated = new HashSet<IPAddress>(bans);
        if (add) updated.Add(address);
        else updated.Remove(address);
        return StoreBans(updated);
    }

    /// <summary>
    /// Writes a temporary file and then moves it over the ban file. On an I/O or access error it
    /// returns false and leaves the set in memory unchanged. Without a ban file, the set changes in
    /// memory only.
    /// </summary>
    private bool StoreBans(HashSet<IPAddress> updated)
    {
        if (banFile is not null)
        {
            try
            {
                // GetFullPath gives a bare file name a directory, so GetDirectoryName does not
                // return an empty path.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(banFile))!);
                File.WriteAllLines(banFile + ".tmp", updated.Select(static ip => ip.ToString()));
                File.Move(banFile + ".tmp", banFile, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Diagnostic?.Invoke("Room ban storage failed.");
                return false;
            }
        }
        bans.Clear();
        bans.UnionWith(updated);
        return true;
    }

    /// <summary>
    /// Reads the payload as speed (bytes 0-1), route (2-5), route port (6-7) and files (8-11), then
    /// a name from byte 12 up to a zero. A zero at 13..108 allows a name of 1 to 96 bytes; a short
    /// or invalid payload leaves the guest unchanged without any reply.
    /// </summary>
    private async Task<Guest> RenameAsync(Guest guest, byte[] payload, CancellationToken token)
    {
        if (payload.Length < 14) return guest;
        int terminator = Array.IndexOf(payload, (byte)0, 12);
        if (terminator is < 13 or > 108) return guest;
        var requested = Encoding.Latin1.GetString(payload, 12, terminator - 12);
        if (!ValidUsername(requested))
            return guest;
        // The guest's own record is excluded, so it can resend its name or change only its colours
        // or case.
        if (NameInUse(requested, guest))
        {
            await SendWithDeadlineAsync(guest, 210, Text("Username already in use."), token);
            return guest;
        }
        // with copies every property, so Address, Operator and UsesNativeJoinNotice carry over to
        // the new record.
        var updated = guest with
        {
            Name = requested, Speed = BinaryPrimitives.ReadUInt16LittleEndian(payload),
            Route = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(2)),
            RoutePort = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(6)),
            Files = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(8)),
        };
        // Callers must continue with the returned record, because the list no longer holds the old
        // one.
        joined[joined.IndexOf(guest)] = updated;
        // The old identity comes first, so clients can match the previous name and route to the
        // new record.
        await BroadcastAsync(116, [.. Identity(guest), .. User(updated, roster: true)], token);
        if (guest.Name != updated.Name)
            await BroadcastAsync(210, Text(guest.Name + " has changed their username to " + updated.Name + "."), token);
        Diagnostic?.Invoke("Room applied a screen-name change.");
        return updated;
    }

    /// <summary>
    /// Compares screen names after removing colour codes, without regard to case.
    /// </summary>
    private bool NameInUse(string login, Guest? current = null)
    {
        var name = ChatUsername.ScreenName(ChatColours.PlainText(login));
        return joined.Any(peer => !ReferenceEquals(peer, current) &&
            ChatUsername.ScreenName(ChatColours.PlainText(peer.Name)).Equals(
                name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Allows 1 to 96 characters, and the plain text must be a valid wire name.
    /// </summary>
    private static bool ValidUsername(string wireName) => wireName.Length <= 96
        && wireName.Length != 0
        && ChatUsername.IsWireName(ChatColours.PlainText(wireName));

    /// <summary>
    /// Actions are broadcast as type 203 and counted separately from chat.
    /// </summary>
    private async Task BroadcastActionAsync(Guest guest, string text, CancellationToken token)
    {
        await BroadcastAsync(203, Text(guest.Name, ChatColours.ToWire(text)), token);
        Interlocked.Increment(ref actionMessages);
    }

    // A participant can stop reading with its TCP send buffer full. Give each
    // recipient its own deadline and discard the stalled socket, so a shared
    // room operation never waits indefinitely or blocks other participants.
    private async Task BroadcastAsync(ushort type, byte[] payload, CancellationToken token) =>
        await Task.WhenAll(
            joined.Select(peer => SendWithDeadlineAsync(peer, type, payload, token)));

    /// <summary>
    /// Allows each send 2 seconds, also bounded by the caller's token. A failure or timeout
    /// disposes the guest's stream instead of throwing, so a broadcast never fails because of one
    /// recipient.
    /// </summary>
    private static async Task SendWithDeadlineAsync(Guest guest, ushort type, byte[] payload,
        CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            await SendAsync(guest, type, payload, deadline.Token);
        }
        catch (Exception exception) when (exception is IOException or SocketException
            or OperationCanceledException or ObjectDisposedException)
        {
            guest.Stream.Dispose();
        }
    }

    /// <summary>
    /// Frames the packet, encrypts it in place, then writes it.
    /// </summary>
    private static async Task SendAsync(Guest guest, ushort type, byte[] payload,
        CancellationToken token)
    {
        var packet = ChatPacket.Frame(type, payload);
        guest.Cipher.Encrypt(packet);
        await guest.Stream.WriteAsync(packet, token);
    }

    private static readonly byte[] KeepAliveReply = [0];

    /// <summary>
    /// Decrypts the header first to learn the length; bytes 0-1 hold the type and bytes 2-3 the
    /// length. A payload over 1024 bytes is refused before anything is allocated.
    /// </summary>
    private static async Task<(ushort Type, byte[] Payload)> ReadAsync(Stream stream,
        WinMxChatCipher cipher, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        cipher.Decrypt(header);
        int length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
        // Explicit invalid-data rejection: an assert is not a protocol boundary.
        if (length > 1024)
            throw new InvalidDataException("Oversized room packet.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token);
        cipher.Decrypt(payload);
        return (BinaryPrimitives.ReadUInt16LittleEndian(header), payload);
    }

    /// <summary>
    /// Reads Latin-1 text from start up to the next zero byte; a missing zero throws
    /// InvalidDataException.
    /// </summary>
    private static string ReadText(byte[] payload, int start)
    {
        int end = Array.IndexOf(payload, (byte)0, start);
        if (end < 0) throw new InvalidDataException("Unterminated room text.");
        return Encoding.Latin1.GetString(payload, start, end - start);
    }

    /// <summary>
    /// "Hi#NEWLINE##NEWLINE#Bye" yields "Hi", " " and "Bye". CRLF is replaced before a lone CR, so
    /// one CRLF gives one break, not two.
    /// </summary>
    private static IEnumerable<string> WelcomeLines(string message)
    {
        if (message.Length == 0) yield break;
        // WinMX translates its literal newline marker before protocol normalisation.
        var normalised = message
            .Replace("#NEWLINE#", "\n", StringComparison.OrdinalIgnoreCase)
            .Replace("#\\r\\n#", "\n", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal);
        // An empty line is sent as a single space.
        foreach (var line in normalised.Split('\n'))
            yield return line.Length == 0 ? " " : ChatColours.ToWire(line);
    }

    /// <summary>
    /// Ends every value with a zero byte, so Text("a", "b") gives the bytes 61 00 62 00.
    /// </summary>
    private static byte[] Text(params string[] values) =>
        Encoding.Latin1.GetBytes(string.Join('\0', values) + '\0');

    /// <summary>
    /// Layout: the name in Latin-1, a zero (the array starts zero-filled), a four-byte route and a
    /// two-byte port, so "Bob" gives 10 bytes with the route at offset 4 and the port at 8.
    /// </summary>
    private static byte[] Identity(Guest guest)
    {
        // Identify the peer by name and route.
        var raw = new byte[guest.Name.Length + 7];
        Encoding.Latin1.GetBytes(guest.Name, raw);
        BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(guest.Name.Length + 1), guest.Route);
        BinaryPrimitives.WriteUInt16LittleEndian(raw.AsSpan(guest.Name.Length + 5), guest.RoutePort);
        return raw;
    }

    /// <summary>
    /// Adds seven bytes to the identity: speed at name length + 7, files at + 9 and rank at + 13.
    /// For "Bob" that is 17 bytes, with speed at 10, files at 12 and rank at 16. The roster form
    /// adds one more zero byte.
    /// </summary>
    private static byte[] User(Guest guest, bool roster = false)
    {
        var rank = guest.Owner ? RoomRank.Host :
            guest.Operator ? RoomRank.Operator : RoomRank.Guest;
        var payload = Identity(guest);
        payload =
        [
            .. payload,
            0, 0, 0, 0, 0, 0, ((byte)rank),
        ];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(guest.Name.Length + 7), guest.Speed);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(guest.Name.Length + 9), guest.Files);
        return roster ?
        [
            .. payload,
            0,
        ] : [.. payload];
    }

    /// <summary>
    /// Cancels before stopping the listener, so the accept loop's filters see a cancelled token and
    /// end quietly; the token source is disposed last.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        lifetime.Cancel();
        lanListing?.Dispose();
        listener?.Stop();
        lifetime.Dispose();
    }

    /// <summary>
    /// A record, so Equals compares values; the code uses ReferenceEquals where one particular
    /// guest is meant. Address and Operator are mutable and survive with copies.
    /// </summary>
    private sealed record Guest(Stream Stream, WinMxChatCipher Cipher, string Name, uint Route,
        ushort RoutePort, ushort Speed, uint Files, bool Owner)
    {
        public IPAddress? Address { get; set; }
        public bool UsesNativeJoinNotice { get; init; }
        public bool Operator { get; set; }
        public bool IsAdmin => Owner || Operator;
    }
}
