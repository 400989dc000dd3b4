using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Th01.Audio.Mdrv;
using Th01.Audio.Playback;
using Th01.Audio.Synth;

namespace Th01.Tests.Audio;

public class MdrvSoundSinkTests
{
    [Fact]
    public async Task PlayBgm_ReachesTheMixerAsSoundThatLoops()
    {
        // One FM note of 48 ticks, under a second, then the jump back to the start.
        byte[] mdt = SyntheticMdrv.Mdt([(0, [0x30, 48, 0x8B])], [SyntheticMdrv.LoudVoice()], []);
        using var sink = new MdrvSoundSink(name => name == "ST1.MDT" ? mdt : null);
        sink.PlayBgm("ST1.MDT");

        // Played once, the song and its two second tail would end before 3 s; looping, it sounds on.
        var chunk = new short[AudioMixer.SampleRate / 10 * AudioMixer.Channels];
        int sounding = 0;
        var clock = Stopwatch.StartNew();
        while (sounding < 40 && clock.Elapsed < TimeSpan.FromSeconds(30))
        {
            sink.Mixer.Mix(chunk);
            if (chunk.Any(s => s != 0))
            {
                sounding++;
            }
            else if (sounding > 0)
            {
                break;
            }
            else
            {
                await Task.Delay(10);
            }
        }

        Assert.Equal(40, sounding);
    }

    [Fact]
    public void SongLooper_Render_WaitsForTheBackgroundFill()
    {
        // The mixer holds a song at its unrendered frames, so a song must not count as ready before its fill.
        byte[] mdt = SyntheticMdrv.Mdt([(0, [0x30, 48, 0x8B])], [SyntheticMdrv.LoudVoice()], []);
        Assert.Contains(SongLooper.Render(MdrvSong.Load(mdt)).Pcm, s => s != 0);
    }

    [Fact]
    public void PlaySe_ReachesTheMixer()
    {
        // One effect of one SSG part under envelope preset 0.
        byte[] mde = SyntheticMdrv.Mde([[[0x88, 0, 0x30, 20, 0xFF]]], [15, 0, 2, 10, 0, 1]);
        using var sink = new MdrvSoundSink(name => name == SoundEffectCatalog.BankFile ? mde : null);
        sink.PlaySe(1);

        var output = new short[2000];
        sink.Mixer.Mix(output);
        Assert.Contains(output, s => s != 0);
    }

    [Fact]
    public async Task PlayBgm_ReportsAMissingFileThroughFailed()
    {
        using var sink = new MdrvSoundSink(_ => null);
        var failed = new TaskCompletionSource<string>();
        sink.Failed += (name, _) => failed.TrySetResult(name);
        sink.PlayBgm("ST1.MDT");

        Assert.Equal("ST1.MDT", await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(sink.Mixer.MusicPlaying);
    }
}
