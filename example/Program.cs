// The README's example: the stand-in peer cache and the library's own primary on 127.0.0.1, and
// a session that starts through the cache, lists the rooms, searches the host's files and
// downloads one.
using System.Net;
using System.Security.Cryptography;
using PeerCache;
using WinMX.Core;

var folder = Directory.CreateTempSubdirectory("wpn-example-").FullName;
File.WriteAllBytes(Path.Combine(folder, "Example Song.mp3"), RandomNumberGenerator.GetBytes(100_000));
await using var node = new WpnSupervisor(IPAddress.Loopback, 0, "host", SharedLibrary.Scan([folder]).Files, "Lobby");
// The node is listed with its one port as both its TCP and its UDP port.
await using var cache = new PeerCacheServer(IPAddress.Loopback, 0,
    [new PrimaryPeer(new IPEndPoint(IPAddress.Loopback, node.Port), (ushort)node.Port, 1)]);
using var session = await WpnSession.ConnectAsync("127.0.0.1", cache.Port, "visitor", ConnectionType.Cable,
    _ => { }, CancellationToken.None);
var found = new TaskCompletionSource<WpnLookup>();
session.SearchResult += result => found.TrySetResult(result.File);
_ = session.ListenAsync();

foreach (var room in await session.FetchChannelsAsync(CancellationToken.None))
    Console.WriteLine($"Room: {room.Name} ({room.Users}/{room.Limit} users) {room.Topic}");
await session.SearchAsync(session.NewSearchId(), "song", WpnSearchMode.Any);
var file = await found.Task.WaitAsync(TimeSpan.FromSeconds(20));
Console.WriteLine($"Search result: {file.Text}, {file.Number} bytes, shared by {file.Recipient.Name}");
var destination = Path.Combine(folder, "Downloaded.mp3");
await session.DownloadAsync(file, destination, maxRetries: 0);
Console.WriteLine($"Downloaded: {new FileInfo(destination).Length} bytes");
Directory.Delete(folder, true);
