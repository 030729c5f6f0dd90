namespace WinMX.Core;

/// <summary>
/// Counts searches over the last minute, in Environment.TickCount64 milliseconds: a search
/// recorded at 1000 counts for Count(60999) but not for Count(61000). Thread-safe.
/// </summary>
internal sealed class WpnSearchActivity
{
    private const long Window = 60_000;
    private readonly Queue<long> recorded = new();

    internal void Record()
    {
        var now = Environment.TickCount64;
        lock (recorded)
        {
            // Only the last minute is kept, so the queue stays as long as the recent searches.
            while (recorded.TryPeek(out var oldest) && oldest <= now - Window) recorded.Dequeue();
            recorded.Enqueue(now);
        }
    }

    internal int Count(long now)
    {
        lock (recorded) return recorded.Count(time => time > now - Window && time <= now);
    }
}
