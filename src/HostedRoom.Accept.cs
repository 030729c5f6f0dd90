using System.Buffers.Binary;
using System.Net;

namespace WinMX.Core;

public sealed partial class HostedRoom
{
    // Room packet types beside those named in HostedRoom.cs: 116 roster update, 201 chat, 203
    // action, 210 notice, 300 topic, 400 redirect.
    private const ushort JoinType = 0x64;
    private const ushort RenameType = 0x65;
    private const ushort JoinAccepted = 0x66;
    private const ushort UserJoined = 110;
    private const ushort RosterEntry = 114;
    private const ushort UserLeft = 115;
    private const ushort ClientText = 200;

    /// <summary>
    /// Serves one room client after its key block: key exchange, join, then its packets until it
    /// leaves. A refused join ends the connection, with a 210 notice where the room has words for
    /// the reason ("You were banned.", "Username already in use.").
    /// </summary>
    private async Task AcceptClientBlockAsync(Stream stream, byte[] key, bool local, CancellationToken token,
        IPAddress? address)
    {
        var cipher = new WinMxChatCipher();
        await stream.WriteAsync(cipher.CreateChatServerReply(key), token);
        // Join layout: room text NUL, speed u16, route u32, route port u16, files u32, name NUL.
        var (type, payload) = await ReadAsync(stream, cipher, token);
        if (type != JoinType) return;
        var room = ReadText(payload, 0);
        int fields = room.Length + 1;
        if (payload.Length < fields + 12) return;
        var login = ReadText(payload, fields + 12);
        var route = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(fields + 2));
        var guest = new Guest(stream, cipher, login, route,
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(fields + 6)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(fields)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(fields + 8)),
            local && ChatUsername.ScreenName(ChatColours.PlainText(login))
                .Equals(owner, StringComparison.OrdinalIgnoreCase))
        {
            Address = address,
            // A client that sends its primary route shows joins from the join packet itself; one
            // without a route is also sent a 210 line for each later join.
            UsesNativeJoinNotice = route != 0,
        };
        // The password follows the room address and one space in the join's room text:
        // ChatPacket.Join("Lobby_0100007F1F90 secret", "bob") gives "secret" for the room Lobby.
        var password = room.Length > name.Length + 14 ? room[(name.Length + 14)..] : null;
        await gate.WaitAsync(token);
        try
        {
            if (address is not null && bans.Contains(address))
            {
                await SendWithDeadlineAsync(guest, 210, Text("You were banned."), token);
                return;
            }
            if (!ValidUsername(login)) return;
            if (NameInUse(login))
            {
                await SendWithDeadlineAsync(guest, 210, Text("Username already in use."), token);
                return;
            }
            if (ParticipantCount >= ParticipantLimit ||
                passwordHash is { } hash && (password is null || !HashPassword(password).AsSpan().SequenceEqual(hash)))
                return;
            joined.Add(guest);
            Interlocked.Increment(ref participantCount);
            Interlocked.Increment(ref acceptedJoins);
            await SendWithDeadlineAsync(guest, JoinAccepted, [], token);
            foreach (var peer in joined)
                await SendWithDeadlineAsync(guest, RosterEntry, User(peer, roster: true), token);
            await SendWithDeadlineAsync(guest, 300, Text(ChatColours.ToWire(topic)), token);
            foreach (var line in WelcomeLines(welcome))
                await SendWithDeadlineAsync(guest, 210, Text(line), token);
            if (serverVersion is not null)
                await SendWithDeadlineAsync(guest, 210, Text(serverVersion), token);
            foreach (var peer in joined.Where(peer => !ReferenceEquals(peer, guest)))
            {
                await SendWithDeadlineAsync(peer, UserJoined, User(guest), token);
                if (!peer.UsesNativeJoinNotice)
                    await SendWithDeadlineAsync(peer, 210, Text(guest.Name + " has joined the room."), token);
            }
        }
        finally
        {
            gate.Release();
        }
        try
        {
            while (true)
            {
                // The gate is taken only once a packet has arrived.
                (type, payload) = await ReadAsync(stream, cipher, token);
                await gate.WaitAsync(token);
                try
                {
                    if (type == ChatPacket.KeepAliveType)
                        await SendWithDeadlineAsync(guest, ChatPacket.KeepAliveType, KeepAliveReply, token);
                    else if (type == ClientText)
                        await HandleMessageAsync(guest, ReadText(payload, 0), token);
                    else if (type == RenameType)
                        guest = await RenameAsync(guest, payload, token);
                }
                finally
                {
                    gate.Release();
                }
            }
        }
        finally
        {
            // Not cancellable: a guest that leaves is always removed.
            await gate.WaitAsync(CancellationToken.None);
            try
            {
                joined.Remove(guest);
                Interlocked.Decrement(ref participantCount);
                await BroadcastAsync(UserLeft, Identity(guest), token);
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
