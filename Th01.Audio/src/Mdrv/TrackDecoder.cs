using System.Collections.Generic;
using System.IO;

namespace Th01.Audio.Mdrv;

/// <summary>
/// The interpreter of one MDRV track: walks its command bytes, keeps the driver state each command
/// sets, and latches that state into every note it attacks.
/// </summary>
/// <remarks>
/// A byte below <c>0x80</c> is a note: the byte is the semitone (the drum id on the drum channel) and
/// the next byte its length in ticks, until the next event. The commands:
/// <list type="table">
/// <item><term><c>80 n</c></term><description>rest for <c>n</c> ticks</description></item>
/// <item><term><c>81 t</c></term><description>tempo byte (<see cref="TempoMap"/>)</description></item>
/// <item><term><c>82 v</c></term><description>volume: 0-127 on FM, 0-15 on SSG and drum</description></item>
/// <item><term><c>83 n</c></term><description>FM voice, an index into the song's voice table</description></item>
/// <item><term><c>84 d</c></term><description>detune, signed</description></item>
/// <item><term><c>85 p</c></term><description>FM pan: bit 0 left, bit 1 right</description></item>
/// <item><term><c>86 m</c></term><description>SSG mixer: bit 0 tone, bit 1 noise</description></item>
/// <item><term><c>87 p</c></term><description>SSG noise period</description></item>
/// <item><term><c>88 e</c></term><description>SSG envelope preset, <c>FF</c> for none</description></item>
/// <item><term><c>89 s</c></term><description>pitch sweep per tick, signed</description></item>
/// <item><term><c>8A</c></term><description>loop point</description></item>
/// <item><term><c>8B</c></term><description>jump to the loop point (the track start without one); ends the track</description></item>
/// <item><term><c>FF</c></term><description>end of track</description></item>
/// </list>
/// A setting the channel's engine has no use for is kept in <see cref="DecodedTrack.Ignored"/> instead.
/// A track whose bytes run out, or stop inside a command, ends there without looping.
/// </remarks>
public static class TrackDecoder
{
    private const int Rest = 0x80, Tempo = 0x81, Volume = 0x82, Voice = 0x83, Detune = 0x84, Pan = 0x85,
        Mixer = 0x86, NoisePeriod = 0x87, Envelope = 0x88, Sweep = 0x89, LoopPoint = 0x8A, LoopJump = 0x8B,
        End = 0xFF;

    /// <summary>Decodes the track at <paramref name="offset"/>, at most <paramref name="length"/> bytes long.</summary>
    /// <exception cref="InvalidDataException">A byte is no note and no known command.</exception>
    public static DecodedTrack Decode(byte[] data, int offset, int length, int trackId, ChannelKind kind)
    {
        var notes = new List<NoteEvent>();
        var tempos = new List<TempoChange>();
        var ignored = new Dictionary<int, int>();
        int tick = 0, loopStart = 0;
        bool loops = false;
        int volume = kind == ChannelKind.Fm ? 127 : 15, voice = 0, detune = 0, pan = 3, mixer = 1,
            noisePeriod = 0, envelope = -1, sweep = 0;
        int end = offset + length;
        int at = offset;
        while (at < end)
        {
            int cmd = data[at];
            if (cmd == End)
            {
                break;
            }

            if (cmd == LoopJump)
            {
                loops = true;
                break;
            }

            if (cmd == LoopPoint)
            {
                loopStart = tick;
                at++;
                continue;
            }

            if (cmd > Sweep)
            {
                throw new InvalidDataException($"Track {trackId} has an unknown command {cmd:X2} at {at:X4}.");
            }

            // Every other command carries one argument byte.
            if (at + 1 >= end)
            {
                break;
            }

            int arg = data[at + 1];
            at += 2;
            if (cmd < Rest)
            {
                notes.Add(new NoteEvent(tick, arg, cmd, volume, voice, detune, (mixer & 1) != 0, (mixer & 2) != 0,
                    noisePeriod, sweep, kind == ChannelKind.Drum ? cmd : 0, pan, envelope));
                tick += arg;
            }
            else if (cmd == Rest)
            {
                tick += arg;
            }
            else if (cmd == Tempo)
            {
                tempos.Add(new TempoChange(tick, arg));
            }
            else if (!Applies(kind, cmd))
            {
                ignored[cmd] = arg;
            }
            else
            {
                switch (cmd)
                {
                    case Volume: volume = arg; break;
                    case Voice: voice = arg; break;
                    case Detune: detune = (sbyte)arg; break;
                    case Pan: pan = arg; break;
                    case Mixer: mixer = arg; break;
                    case NoisePeriod: noisePeriod = arg; break;
                    case Envelope: envelope = arg == 0xFF ? -1 : arg; break;
                    default: sweep = (sbyte)arg; break;
                }
            }
        }

        // A note keeps sounding under its envelope through the rests after it, until the next attack
        // or the end of the track.
        for (int i = 0; i < notes.Count; i++)
        {
            int next = i + 1 < notes.Count ? notes[i + 1].StartTick : tick;
            notes[i] = notes[i] with { SpanTicks = next - notes[i].StartTick };
        }

        return new DecodedTrack
        {
            TrackId = trackId,
            Kind = kind,
            Notes = notes,
            Tempos = tempos,
            TotalTicks = tick,
            Loops = loops,
            LoopStartTick = loops ? loopStart : -1,
            Ignored = ignored,
        };
    }

    /// <summary>Whether the engine of a channel acts on a setting command.</summary>
    private static bool Applies(ChannelKind kind, int cmd) => kind switch
    {
        ChannelKind.Fm => cmd is Volume or Voice or Detune or Pan,
        ChannelKind.Ssg => cmd is Volume or Detune or Mixer or NoisePeriod or Envelope or Sweep,
        _ => cmd == Volume,
    };
}
