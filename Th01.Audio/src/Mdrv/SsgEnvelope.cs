namespace Th01.Audio.Mdrv;

/// <summary>
/// One software envelope for the SSG channels, as stored in the trailer of an MDT or MDE: six bytes,
/// one per field in the order below. Levels run from 0 (silent) to 15 (full); rates count the ticks
/// the level holds before it moves one step.
/// </summary>
/// <param name="Start">The level at key-on.</param>
/// <param name="Attack">Ticks per step up from <paramref name="Start"/> to 15; 0 jumps straight to 15.</param>
/// <param name="Decay">Ticks per step down from 15 to <paramref name="SustainLevel"/>; 0 jumps straight there.</param>
/// <param name="SustainLevel">The level the decay stops at.</param>
/// <param name="Sustain">Ticks per step down while the key stays on after the decay; 0 holds the level.</param>
/// <param name="Release">Ticks per step down after key-off; 0 silences the note at once.</param>
public readonly record struct SsgEnvelopePreset(
    int Start,
    int Attack,
    int Decay,
    int SustainLevel,
    int Sustain,
    int Release)
{
    /// <summary>The size of one preset record in bytes.</summary>
    public const int Size = 6;

    /// <summary>Parses one record from the first <see cref="Size"/> bytes.</summary>
    public static SsgEnvelopePreset Parse(System.ReadOnlySpan<byte> rec) =>
        new(rec[0], rec[1], rec[2], rec[3], rec[4], rec[5]);
}

/// <summary>Runs an <see cref="SsgEnvelopePreset"/> tick by tick, as the driver steps it once per tick.</summary>
public static class SsgEnvelope
{
    private const int Full = 15;

    /// <summary>
    /// The envelope level of every tick over <paramref name="spanTicks"/>: attack, decay and sustain
    /// while the key is on, release from tick <paramref name="durationTicks"/> on.
    /// </summary>
    public static byte[] Levels(SsgEnvelopePreset preset, int durationTicks, int spanTicks)
    {
        var levels = new byte[System.Math.Max(0, spanTicks)];
        int level = System.Math.Clamp(preset.Start, 0, Full);
        int sustainLevel = System.Math.Clamp(preset.SustainLevel, 0, Full);
        // 0 attack, 1 decay, 2 sustain, 3 release.
        int stage = 0;
        int count = 0;
        for (int t = 0; t < levels.Length; t++)
        {
            if (t == durationTicks)
            {
                stage = 3;
                count = 0;
            }

            // A rate of 0 ends the attack and decay at once, and the release silences at once.
            if (stage == 0 && (preset.Attack == 0 || level >= Full))
            {
                level = Full;
                stage = 1;
            }

            if (stage == 1 && (preset.Decay == 0 || level <= sustainLevel))
            {
                level = System.Math.Min(level, sustainLevel);
                stage = 2;
            }

            if (stage == 3 && preset.Release == 0)
            {
                level = 0;
            }

            levels[t] = (byte)level;
            int rate = stage switch
            {
                0 => preset.Attack,
                1 => preset.Decay,
                2 => preset.Sustain,
                _ => preset.Release,
            };
            if (rate > 0 && ++count >= rate)
            {
                count = 0;
                level = System.Math.Clamp(level + (stage == 0 ? 1 : -1), 0, Full);
            }
        }

        return levels;
    }

    /// <summary>
    /// The SSG output level, 0 to 15 with 0 silent, of a channel volume under an envelope level:
    /// each step the envelope stands below full takes one step off the volume.
    /// </summary>
    public static int OutputLevel(int volume, byte level) =>
        System.Math.Max(0, System.Math.Clamp(volume, 0, Full) - (Full - System.Math.Min((int)level, Full)));
}
