using System.IO;
using System.Linq;
using Th01.Audio.Mdrv;

namespace Th01.Tests.Audio;

public class TrackDecoderTests
{
    [Fact]
    public void Decode_FollowsNotesRestsTempoAndTheLoop()
    {
        // Tempo 90, volume 100, a note, a rest, the loop point, the SSG mixer, a note, the jump back.
        byte[] track = [0x81, 90, 0x82, 100, 0x30, 24, 0x80, 12, 0x8A, 0x86, 3, 0x32, 24, 0x8B, 0x30, 1];
        DecodedTrack t = TrackDecoder.Decode(track, 0, track.Length, 0, ChannelKind.Fm);

        Assert.Equal([new TempoChange(0, 90)], t.Tempos);
        // The first note keeps sounding through the rest up to the next attack.
        Assert.Equal([(0, 24, 48, 36), (36, 24, 50, 24)], t.Notes.Select(n => (n.StartTick, n.DurationTicks, n.Semitone, n.SpanTicks)));
        Assert.All(t.Notes, n => Assert.Equal(100, n.Volume));
        // The SSG mixer means nothing to an FM channel.
        Assert.Equal(3, t.Ignored[0x86]);
        Assert.True(t.Loops);
        Assert.Equal(36, t.LoopStartTick);
        Assert.Equal(60, t.TotalTicks);
    }

    [Fact]
    public void Decode_StopsAtTheEndCommandOfAnEffectPart()
    {
        // Envelope preset 2, a note, the end, then the next part's bytes.
        byte[] part = [0x88, 2, 0x30, 10, 0xFF, 0x40, 10];
        DecodedTrack t = TrackDecoder.Decode(part, 0, part.Length, 0, ChannelKind.Ssg);

        Assert.Equal(2, Assert.Single(t.Notes).EnvelopePreset);
        Assert.Equal(10, t.TotalTicks);
        Assert.False(t.Loops);
        Assert.Equal(-1, t.LoopStartTick);
    }

    [Fact]
    public void Decode_RejectsAnUnknownCommand()
    {
        byte[] track = [0x30, 10, 0x9C, 1];
        Assert.Throws<InvalidDataException>(() => TrackDecoder.Decode(track, 0, track.Length, 0, ChannelKind.Fm));
    }

    [Fact]
    public void Levels_RunAttackDecaySustainAndReleaseAfterKeyOff()
    {
        var preset = new SsgEnvelopePreset(Start: 13, Attack: 1, Decay: 1, SustainLevel: 12, Sustain: 0, Release: 2);

        Assert.Equal([13, 14, 15, 14, 13, 12, 12, 12, 12, 11], SsgEnvelope.Levels(preset, 7, 10));
        Assert.Equal(11, SsgEnvelope.OutputLevel(12, 14));
        Assert.Equal(0, SsgEnvelope.OutputLevel(10, 4));
    }
}
