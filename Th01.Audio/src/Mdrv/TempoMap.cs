namespace Th01.Audio.Mdrv;

/// <summary>One tempo change: from this tick on, the tempo is the given value until the next change.</summary>
/// <param name="Tick">The tick the change starts at, counted from the beginning of the song.</param>
/// <param name="Tempo">The new tempo byte, used by the per-tick tempo formula (see <see cref="TempoMap.SecondsPerTick"/>).</param>
public readonly record struct TempoChange(int Tick, int Tempo);

/// <summary>
/// Converts the driver's tick counter into seconds. The length of a tick depends on the tempo byte, so a
/// change of tempo mid song changes the speed of everything after it.
/// </summary>
public static class TempoMap
{
    /// <summary>The tempo byte a song starts with.</summary>
    public const int DefaultTempo = 72;

    /// <summary>The seconds of one engine timer step.</summary>
    public const double TimerStepSeconds = 0.0002884615384615385;

    /// <summary>
    /// Seconds per engine tick at a given tempo byte: below 17 a tick takes 255 timer steps, otherwise
    /// 4340 divided by the tempo, in whole steps.
    /// </summary>
    public static double SecondsPerTick(int tempo)
    {
        // This is integer division: tempo 72 gives 60 steps, about 0.0173 s per tick. At 17 the
        // formula also gives 255, so the two branches meet, and a tempo of 0 never reaches the
        // division.
        int steps = tempo < 17 ? 255 : 4340 / tempo;
        return steps * TimerStepSeconds;
    }

    /// <summary>
    /// The seconds from the start of the song to the given tick under the tempo changes.
    /// Ticks before the first change play at <see cref="DefaultTempo"/>.
    /// </summary>
    public static double ToSeconds(System.Collections.Generic.IReadOnlyList<TempoChange> tempos, int tick)
    {
        double seconds = 0;
        int at = 0;
        int tempo = DefaultTempo;
        foreach (TempoChange change in tempos)
        {
            // The changes must be sorted by tick, since the first change at or past the target
            // tick ends the walk.
            if (change.Tick >= tick)
            {
                break;
            }

            // With one change (100, 144), tick 160 is 100 × 60 + 60 × 30 = 7800 steps, which is
            // 2.25 s.
            seconds += (change.Tick - at) * SecondsPerTick(tempo);
            at = change.Tick;
            tempo = change.Tempo;
        }

        return seconds + ((tick - at) * SecondsPerTick(tempo));
    }
}
