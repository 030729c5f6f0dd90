// The stand-in peer cache as a console program (see PeerCacheServer). It listens on 127.0.0.1,
// on PeerCacheClient.DefaultPort unless --port gives another, until Ctrl+C. Each primary is
// address:tcpPort:udpPort:freeSlots, for example: dotnet run --project stubs/PeerCache --
// --port 7950 127.0.0.1:6699:6699:1
using System.Net;
using PeerCache;
using WinMX.Core;

var (port, listed) = args is ["--port", var given, .. var rest] ? (int.Parse(given), rest) : (PeerCacheClient.DefaultPort, args);
var primaries = listed
    .Select(arg => arg.Split(':'))
    .Select(part => new PrimaryPeer(new IPEndPoint(IPAddress.Parse(part[0]), int.Parse(part[1])),
        ushort.Parse(part[2]), byte.Parse(part[3])))
    .ToList();
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, press) => { press.Cancel = true; stopped.TrySetResult(); };
await using (var cache = new PeerCacheServer(IPAddress.Loopback, port, primaries))
{
    Console.WriteLine($"Peer cache stand-in on 127.0.0.1:{cache.Port}, listing {primaries.Count} primaries.");
    await stopped.Task;
}
