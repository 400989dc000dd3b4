/*
 * Adds up events and elapsed time, and publishes the count as PerSecond each time a full second
 * has passed.
 */
namespace Th01.Core.Timing;

/// <summary>Counts events (fps, tps, connects/s …) over a one-second sliding window.</summary>
public sealed class RateCounter
{
    public int PerSecond { get; private set; }
    public long Total { get; private set; }

    private long _windowMicroseconds;
    private int _count;

    public void Add(int events, long elapsedMicroseconds)
    {
        _count += events;
        Total += events;
        _windowMicroseconds += elapsedMicroseconds;

        // If one call spans several seconds, the later passes publish 0. For example, Add(30,
        // 2_500_000) leaves PerSecond at 0.
        while (_windowMicroseconds >= 1_000_000)
        {
            _windowMicroseconds -= 1_000_000;
            PerSecond = _count;
            _count = 0;
        }
    }
}
