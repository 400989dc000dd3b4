namespace Th01.Core.Timing;

/// <summary>
/// Tick rate of the original game loop.
/// </summary>
public static class TickRate
{
    public const long TicksPerThousandSeconds = 56_423;
    /// <summary>
    /// 56423 / 1000.0 gives 56.423 ticks per second, and 1e6 / 56.423 is about 17723 microseconds
    /// per tick.
    /// </summary>
    public const double Hz = TicksPerThousandSeconds / 1000.0;
    public const long MicrosecondsPerTick = 17_723;
}
