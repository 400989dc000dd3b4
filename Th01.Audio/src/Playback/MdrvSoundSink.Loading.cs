using Th01.Audio.Mdrv;
using Th01.Audio.Synth;

namespace Th01.Audio.Playback;

/// <summary>The loading half of the sink: a requested song from its file to the mixer.</summary>
public sealed partial class MdrvSoundSink
{
    void LoadAndPlay(string name, CancellationTokenSource cts, int request)
    {
        try
        {
            var song = MdrvSong.Load(_load(name) ?? throw new FileNotFoundException("The music file is missing.", name));
            var pcm = SongLooper.Start(song, cts.Token);
            lock (_lock)
            {
                // A newer request, a stop or a fade took over while this one loaded; its render stops too.
                if (cts.IsCancellationRequested || request != _request)
                {
                    cts.Cancel();
                    return;
                }

                // Effects follow the song's tempo, as they share the driver's timer.
                _tempo = song.Tempos.Count > 0 ? song.Tempos[0].Tempo : TempoMap.DefaultTempo;
                _secondsPerTick = TempoMap.SecondsPerTick(_tempo);
                Mixer.PlayMusic(pcm, CrossfadeOutSeconds, CrossfadeInSeconds);
            }
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException or IOException)
        {
            _failed?.Invoke(name, e);
        }
    }
}
