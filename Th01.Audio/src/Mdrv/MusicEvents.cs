using System.Buffers.Binary;
using Th01.Assets.Formats;

namespace Th01.Audio.Mdrv;

/// <summary>One sounding note and the driver state it latched at its attack.</summary>
/// <param name="StartTick">The attack tick on the track's own timeline.</param>
/// <param name="DurationTicks">The ticks until the next event.</param>
/// <param name="Semitone">The note number.</param>
/// <param name="Volume">The channel volume in effect at the attack.</param>
/// <param name="Voice">The FM voice in effect at the attack.</param>
/// <param name="Detune">The detune in effect at the attack; 0 plays the note tempered.</param>
/// <param name="Tone">Whether the tone path sounds.</param>
/// <param name="Noise">Whether the noise path sounds.</param>
/// <param name="NoisePeriod">The SSG noise period while <paramref name="Noise"/> is on.</param>
/// <param name="SweepDelta">The pitch sweep while the note sounds, 0 for none.</param>
/// <param name="DrumId">The drum sample id on the drum channel.</param>
/// <param name="Pan">The pan in effect at the attack.</param>
/// <param name="EnvelopePreset">The SSG envelope preset in effect, -1 when none.</param>
/// <param name="SpanTicks">The ticks the note keeps sounding under its envelope.</param>
public sealed record NoteEvent(
    int StartTick,
    int DurationTicks,
    int Semitone,
    int Volume,
    int Voice,
    int Detune,
    bool Tone = true,
    bool Noise = false,
    int NoisePeriod = 0,
    int SweepDelta = 0,
    int DrumId = 0,
    int Pan = 3,
    int EnvelopePreset = -1,
    int SpanTicks = 0);

/// <summary>One decoded track: its tempo changes, loop point, ignored writes, and notes.</summary>
public sealed class DecodedTrack
{
    /// <summary>The driver id of the track, which decides the channel engine: 64-65 are SSG, 66 is Drum, the rest Fm.</summary>
    public required int TrackId { get; init; }

    /// <summary>The channel engine of the track.</summary>
    public required ChannelKind Kind { get; init; }

    /// <summary>The sounding events in playback order.</summary>
    public required System.Collections.Generic.IReadOnlyList<NoteEvent> Notes { get; init; }

    /// <summary>The tempo changes in playback order, tick from the beginning of this track.</summary>
    public required System.Collections.Generic.IReadOnlyList<TempoChange> Tempos { get; init; }

    /// <summary>The track length in ticks.</summary>
    public required int TotalTicks { get; init; }

    /// <summary>Whether the track ends in a jump to its loop point rather than running off its end.</summary>
    public required bool Loops { get; init; }

    /// <summary>Tick of the loop point when <see cref="Loops"/>, otherwise <c>-1</c>.</summary>
    public int LoopStartTick { get; init; } = -1;

    /// <summary>Writes the channel ignores, by key with their value.</summary>
    public required System.Collections.Generic.IReadOnlyDictionary<int, int> Ignored { get; init; }
}
