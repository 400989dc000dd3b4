namespace Th01.Core.Timing;

/// <summary>
/// Converts elapsed time into whole ticks, carrying the fractional remainder between calls.
/// </summary>
public sealed class FixedTimestep
{
    private readonly long _perMicrosecond;
    private readonly long _threshold;
    private readonly int _maxTicksPerUpdate;

    private long _accumulator;
    private bool _stepRequested;

    public FixedTimestep(int maxTicksPerUpdate = 5)
    {
        // Each microsecond adds 56423 units and a tick costs 1_000_000_000. Two 16_667 µs frames
        // give 0 ticks, then 1 tick with 880_804_282 carried.
        _perMicrosecond = TickRate.TicksPerThousandSeconds;
        _threshold = 1_000_000_000;
        _maxTicksPerUpdate = maxTicksPerUpdate;
    }

    public FixedTimestep(long tickMicroseconds, int maxTicksPerUpdate = 5)
    {
        if (tickMicroseconds <= 0) throw new ArgumentOutOfRangeException(nameof(tickMicroseconds));
        _perMicrosecond = 1;
        _threshold = tickMicroseconds;
        _maxTicksPerUpdate = maxTicksPerUpdate;
    }

    /// <summary>Freeze gameplay ticking while rendering continues.</summary>
    public bool Paused { get; set; }

    /// <summary>While paused, run exactly one tick on the next update. No-op while running.</summary>
    public void RequestStep() => _stepRequested = true;

    /// <summary>Advance the clock by <paramref name="elapsedMicroseconds"/> and return how many game ticks are due.</summary>
    public int Advance(long elapsedMicroseconds)
    {
        if (Paused)
        {
            if (!_stepRequested) return 0;
            _stepRequested = false;
            return 1;
        }

        // Drops a step requested while running, so it can't fire on a later pause.
        _stepRequested = false;
        _accumulator += elapsedMicroseconds * _perMicrosecond;

        long due = _accumulator / _threshold;
        // Livelock guard: past the limit, the backlog is dropped.
        if (due > _maxTicksPerUpdate)
        {
            due = _maxTicksPerUpdate;
            // The remainder goes too, so a stall is never replayed.
            _accumulator = 0;
        }
        else
        {
            _accumulator -= due * _threshold;
        }

        return (int)due;
    }
}
