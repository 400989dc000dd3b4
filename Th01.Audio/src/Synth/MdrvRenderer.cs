/*
 * Renders MDRV songs and sound effects into float stereo buffers and converts them to 16-bit PCM.
 * For songs, RenderSong picks a length, RenderNotes allocates the buffer, Place sorts notes into
 * fixed-size chunks by onset frame, and RenderChunk renders each chunk's channels in parallel into
 * private buffers before summing them into the shared target under a lock. RenderNote dispatches
 * each note by channel kind to FM, SSG or drum synthesis, and RenderSsgNote turns an envelope
 * preset into per-tick gains. Effects are rendered serially at a fixed tick length, with pitch
 * sweep enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Th01.Audio.Mdrv;
using static Th01.Audio.Synth.NoteSynth;

namespace Th01.Audio.Synth;

public static class MdrvRenderer
{
    /// <summary>
    /// Default tick length for effects, used by the one-argument RenderEffect overload.
    /// </summary>
    public static readonly double EffectSecondsPerTick =
        TempoMap.SecondsPerTick(65);

    /// <summary>Group gains for the FM, SSG and drum parts of a song.</summary>
    private const double FmGain = 0.34, SsgGain = 0.12, DrumGain = 0.3;

    /// <summary>MDRV music and MDSP effects have distinct output scales; effects get their own gain.</summary>
    private const double EffectGain = 0.195;

    // Upper bound on an SSG envelope's span in ticks.
    private const int MaxEnvelopeTicks = 1200;

    /// <summary>
    /// Two seconds at the 44100 Hz sample rate.
    /// </summary>
    public const int ChunkFrames = 88200;

    public static StereoBuffer RenderSong(MdrvSong song, double maxSeconds = 600)
    {
        // Adds a 2.5 s tail after the last tick so releases can decay, capped at maxSeconds; a
        // song ending at 120 s renders 122.5 s.
        double seconds = Math.Min(maxSeconds, song.TickToSeconds(song.TotalTicks) + 2.5);
        return RenderNotes(song, song.Tracks.Select(t => (t.Kind, (IEnumerable<NoteEvent>)t.Notes)), seconds);
    }

    /// <summary>A note placed onto its chunk: which track it came from, its timing, its onset frame.</summary>
    internal readonly record struct Placed(int Channel, ChannelKind Kind, NoteEvent Note, int Start, int Gate);

    /// <summary>Buckets each note into the fixed-size chunk that holds its onset frame.</summary>
    internal static List<Placed>[] Place(MdrvSong song, IEnumerable<(ChannelKind, IEnumerable<NoteEvent>)> channels, int frames)
    {
        // The extra bucket keeps every start below frames in range: with 176400 frames there are 3
        // buckets, and start 176399 lands in bucket 1.
        var buckets = new List<Placed>[frames / ChunkFrames + 1];
        for (int i = 0; i < buckets.Length; i++)
            buckets[i] = new List<Placed>();
        // Channel index in enumeration order; RenderChunk groups by it so each channel renders
        // into its own buffer.
        int ch = 0;
        foreach (var (kind, notes) in channels)
        {
            foreach (var n in notes)
            {
                int start = (int)(song.TickToSeconds(n.StartTick) * SampleRate);
                // Skips the rest of this channel, which relies on the channel's notes being
                // ordered by start tick.
                if (start >= frames)
                    break;
                // Gate is the difference of two converted times, so a tempo change inside the note
                // is honoured; it is at least one frame.
                int gate = Math.Max(1, (int)((song.TickToSeconds(n.StartTick + n.DurationTicks)
                                            - song.TickToSeconds(n.StartTick)) * SampleRate));
                buckets[start / ChunkFrames].Add(new Placed(ch, kind, n, start, gate));
            }
            ch++;
        }
        return buckets;
    }

    internal static void RenderChunk(MdrvSong song, List<Placed> notes, int chunk, StereoBuffer target)
    {
        int origin = chunk * ChunkFrames;
        var merge = new object();
        // Channels render concurrently, each into a private buffer; only the merge into the shared
        // target is serialized.
        Parallel.ForEach(notes.GroupBy(p => p.Channel), group =>
        {
            // Spans from the chunk origin to the latest gate end plus one second, matching the
            // release tail Fm renders after its gate. A note starting 1000 frames into the chunk
            // with a 44100-frame gate needs 89201 frames, so it may ring into later chunks.
            int graceFrames = group.Max(p => p.Start - origin + p.Gate) + SampleRate + 1;
            var chunkBuf = new StereoBuffer(graceFrames);
            foreach (var p in group)
                RenderNote(song, chunkBuf, p.Kind, p.Note, p.Start - origin, p.Gate);
            lock (merge)
            {
                // Stops the merge at the end of the target buffer.
                int end = Math.Min(graceFrames, target.Frames - origin);
                for (int i = 0; i < end; i++)
                {
                    target.Left[origin + i] += chunkBuf.Left[i];
                    target.Right[origin + i] += chunkBuf.Right[i];
                }
            }
        });
    }

    /// <summary>Renders note streams (song notes or a single effect track) into a stereo buffer.</summary>
    public static StereoBuffer RenderNotes(
        MdrvSong song,
        IEnumerable<(ChannelKind Kind, IEnumerable<NoteEvent> Notes)> channels,
        double seconds)
    {
        var buf = new StereoBuffer((int)(seconds * SampleRate));
        var chunks = Place(song, channels, buf.Frames);
        for (int c = 0; c < chunks.Length; c++)
            if (chunks[c].Count > 0)
                RenderChunk(song, chunks[c], c, buf);
        return buf;
    }

    private static void RenderNote(MdrvSong song, StereoBuffer buf, ChannelKind kind,
        NoteEvent n, int start, int gate)
    {
        switch (kind)
        {
            case ChannelKind.Fm:
                // Notes naming a missing or empty voice are skipped without sound; detune is
                // scaled by 4 before being passed as cents.
                if (n.Voice < song.Voices.Count && !song.Voices[n.Voice].IsEmpty)
                    NoteSynth.Fm(buf, start, song.Voices[n.Voice],
                        NoteSynth.Frequency(n.Semitone, n.Detune * 4.0), gate, FmGain * NoteSynth.FmVolumeGain(n.Volume), n.Pan);
                break;
            case ChannelKind.Ssg:
                // One tick's length in frames at the note's start, so the envelope advances at the
                // tempo in effect when the note begins.
                RenderSsgNote(buf, start, gate, n, song.SsgPresets, (song.TickToSeconds(n.StartTick + 1)
                    - song.TickToSeconds(n.StartTick)) * SampleRate, SsgGain, false);
                break;
            default:
                NoteSynth.Drum(buf, start, n.DrumId, DrumGain);
                break;
        }
    }

    private static void RenderSsgNote(
        StereoBuffer buf,
        int start,
        int gate,
        NoteEvent n,
        IReadOnlyList<SsgEnvelopePreset> presets,
        double framesPerTick,
        double gain,
        bool sweep,
        int endTicks = 0)
    {
        double freq = NoteSynth.SsgFrequency(n.Semitone, n.Detune);
                        // Pitch sweep applies only when the caller asks for it, which only
                        // RenderEffect does.
                        int sweepDelta = sweep ? n.SweepDelta : 0;
                        double secondsPerTick = framesPerTick / SampleRate;
                        if (n.EnvelopePreset >= 0 && n.EnvelopePreset < presets.Count)
                        {
                            // Uses the explicit span, or else the duration plus 96 ticks, clamped
                            // to 1..1200: a 48-tick note with no span gets 144 ticks.
                            int spanTicks = Math.Clamp(
                                n.SpanTicks > 0 ? n.SpanTicks : n.DurationTicks + 96,
                                1, MaxEnvelopeTicks);
                            // Effects also cap the span at the ticks left in their part.
                            if (endTicks > 0)
                                spanTicks = Math.Clamp(
                                    Math.Min(spanTicks, endTicks),
                                    1, MaxEnvelopeTicks);
                            byte[] levels = SsgEnvelope.Levels(
                                presets[n.EnvelopePreset], n.DurationTicks, spanTicks);
                            int last = levels.Length;
                            // Drops trailing silent ticks but keeps at least one, so the rendered
                            // length, tick count times frames per tick, ends at the last audible
                            // tick.
                            while (last > 1 && NoteSynth.SsgVolumeGain(
                                SsgEnvelope.OutputLevel(n.Volume, levels[last - 1])) == 0)
                                last--;
                            var tickGains = new double[last];
                            for (int t = 0; t < last; t++)
                                tickGains[t] = NoteSynth.SsgVolumeGain(
                                    SsgEnvelope.OutputLevel(n.Volume, levels[t]));
                            NoteSynth.Ssg(buf, start, freq, gate, gain, n.Tone, n.Noise,
                                n.NoisePeriod, sweepDelta, secondsPerTick, n.Semitone, tickGains, framesPerTick);
                        }
                        else
                        {
                            // Without a valid preset the note uses a flat volume gain and Ssg's
                            // short release after the gate.
                            NoteSynth.Ssg(buf, start, freq, gate,
                                gain * NoteSynth.SsgVolumeGain(n.Volume), n.Tone,
                                n.Noise, n.NoisePeriod, sweepDelta, secondsPerTick, n.Semitone);
        }
    }

    /// <summary>Renders an effect at the default effect tempo.</summary>
    public static StereoBuffer RenderEffect(SoundEffect effect) =>
        RenderEffect(effect, EffectSecondsPerTick);

    /// <summary>RenderEffect against a configured tempo.</summary>
    public static StereoBuffer RenderEffect(SoundEffect effect, double secondsPerTick)
    {
        double frames = secondsPerTick * SampleRate;
        // Longest part in ticks times the tick length, plus 50 ms; an effect with no parts yields
        // a 0.05 s silent buffer.
        double total = (effect.Parts.Count == 0 ? 0 : effect.Parts.Max(p => p.TotalTicks))
                          * secondsPerTick + 0.05;
        var buf = new StereoBuffer((int)(total * SampleRate));
        foreach (var part in effect.Parts)
            foreach (var n in part.Notes)
            {
                int start = (int)(n.StartTick * secondsPerTick * SampleRate);
                int gate = Math.Max(1, (int)(n.DurationTicks * secondsPerTick * SampleRate));
                // Keep rendering until the part's own end tick, not just its last note's end.
                int endTicks = Math.Max(1, part.TotalTicks - n.StartTick);
                RenderSsgNote(buf, start, gate, n, effect.Presets, frames, EffectGain, true, endTicks);
            }
        return buf;
    }

    public static short[] ToPcm16(StereoBuffer buf, double gain = 1.0)
    {
        // Output is interleaved left then right per frame.
        var pcm = new short[buf.Frames * 2];
        for (int i = 0; i < buf.Frames; i++)
        {
            pcm[i * 2] = Clip(buf.Left[i] * gain);
            pcm[i * 2 + 1] = Clip(buf.Right[i] * gain);
        }
        return pcm;
    }

    /// <summary>
    /// tanh saturates smoothly toward ±32000 instead of wrapping; 0.5 becomes about 14787.
    /// </summary>
    internal static short Clip(double x) => (short)(Math.Tanh(x) * 32000.0);
}
