/*
 * Turns a decoded song into LoopedPcm, working out the loop bounds on the calling thread and
 * rendering samples on a background task. Start returns at once with zero ready frames. Fill then
 * renders chunk by chunk, converting each chunk to 16-bit and raising the ready count so playback
 * can begin early. For looping songs, the sound ringing past the loop end is folded onto the loop
 * start before the last frames are released.
 */
using System.Threading;
using System.Threading.Tasks;
using Th01.Audio.Mdrv;

namespace Th01.Audio.Synth;

public static class SongLooper
{
    /// <summary>
    /// Blocks until every frame is rendered.
    /// </summary>
    public static LoopedPcm Render(MdrvSong song, double maxSeconds = 400)
    {
        var pcm = Start(song, maxSeconds: maxSeconds);
        pcm.WaitComplete();
        return pcm;
    }

    const double TailSeconds = 1.2;

    public static LoopedPcm Start(MdrvSong song, CancellationToken cancel = default, double maxSeconds = 400)
    {
        // ループするトラックがあればループ再生にする。周期が揃わないときは accurate を落とす。
        // ループの終わりが maxSeconds を超える場合は1回演奏する。
        var looping = song.Tracks.Where(t => t.Loops && t.LoopStartTick >= 0 &&
            t.TotalTicks > t.LoopStartTick && t.Notes.Count > 0).ToList();
        int loopStart = 0, endTick;
        bool loops = looping.Count > 0;
        bool accurate = true;
        if (loops)
        {
            // The loop period is the longest track loop, and it is exact only if every loop length
            // divides it. Example: loops of 96 and 192 ticks are exact, but 96 and 144 are not.
            int period = looping.Max(t => t.TotalTicks - t.LoopStartTick);
            accurate = looping.All(t => period % (t.TotalTicks - t.LoopStartTick) == 0);
            // The loop begins where the last track has entered its loop.
            loopStart = looping.Max(t => t.LoopStartTick);
            endTick = loopStart + period;
            if (song.TickToSeconds(endTick) > maxSeconds) { loops = false; endTick = song.TotalTicks; }
        }
        else endTick = song.TotalTicks;

        // One-shot songs get two extra seconds for decay, and either way the length is capped at
        // maxSeconds.
        double length = Math.Min(song.TickToSeconds(endTick) + (loops ? 0 : 2), maxSeconds);
        int total = (int)(length * NoteSynth.SampleRate);
        int loopStartFrame = loops ? (int)(song.TickToSeconds(loopStart) * NoteSynth.SampleRate) : 0;
        // Nothing is rendered yet: the fill below marks its progress, which Render and the mixer wait on.
        var result = new LoopedPcm(new short[total * 2], loopStartFrame, total, loops, accurate, ready: 0);

        // PCM化はバックグラウンドで行う。
        var channels = song.Tracks.Select(t => (t.Kind, loops ? Unroll(t, endTick) : (IEnumerable<NoteEvent>)t.Notes)).ToList();
        Task.Run(() => Fill(song, channels, result, cancel));
        return result;
    }

    // チャンクごとに描画してPCM化し、変換済みのframeまでを再生可能にする。
    static void Fill(MdrvSong song, List<(ChannelKind, IEnumerable<NoteEvent>)> channels, LoopedPcm result,
        CancellationToken cancel)
    {
        int total = result.EndFrame;
        // 1.2 seconds of decay past the loop end is rendered so it can be folded back.
        int tail = result.Loops ? NoteSynth.SampleRate * 6 / 5 : 0;   // 終端を越える余韻の長さ
        int work = total + tail;

        var acc = new StereoBuffer(work);
        var evs = MdrvRenderer.Place(song, channels, work);
        int done = 0;
        for (int c = 0; c < evs.Length; c++)
        {
            if (cancel.IsCancellationRequested) return;
            if (evs[c].Count > 0) MdrvRenderer.RenderChunk(song, evs[c], c, acc);
            int upTo = Math.Min(total, (c + 1) * MdrvRenderer.ChunkFrames);
            Convert(acc, result.Pcm, done, upTo);
            done = Math.Max(done, upTo);
            // The final frames are held back from SetReady until the fold below has rewritten the
            // loop start.
            if (upTo < total) result.SetReady(upTo);
        }

        if (result.Loops)
        {
            // 終端を越えた余韻をループ開始点へ重ねてから変換し直す。
            int fold = Math.Min(tail, total - result.LoopStartFrame);
            for (int i = 0; i < fold; i++)
            {
                acc.Left[result.LoopStartFrame + i] += acc.Left[total + i];
                acc.Right[result.LoopStartFrame + i] += acc.Right[total + i];
            }
            Convert(acc, result.Pcm, result.LoopStartFrame, result.LoopStartFrame + fold);
        }
        // Converts any frames the chunk loop did not reach, then marks the whole buffer ready.
        Convert(acc, result.Pcm, done, total);
        result.SetReady(total);
    }

    static void Convert(StereoBuffer acc, short[] pcm, int from, int to)
    {
        for (int f = from; f < to; f++)
        {
            pcm[f * 2] = MdrvRenderer.Clip(acc.Left[f]);
            pcm[f * 2 + 1] = MdrvRenderer.Clip(acc.Right[f]);
        }
    }

    public static IEnumerable<NoteEvent> Unroll(DecodedTrack t, int endTick)
    {
        foreach (var n in t.Notes) yield return n;
        if (!t.Loops || t.LoopStartTick < 0) yield break;
        if (t.TotalTicks <= t.LoopStartTick) yield break;
        int len = t.TotalTicks - t.LoopStartTick;
        var body = t.Notes.Where(n => n.StartTick >= t.LoopStartTick).ToList();
        if (body.Count == 0) yield break;
        // Repeats the notes at or after the loop start, shifted by k loop lengths, while each
        // repeat begins before endTick. Example: for a loop from 100 to 300 and an endTick of 700,
        // copies are placed at +200 and +400.
        for (int k = 1; t.TotalTicks + (k - 1) * len < endTick; k++)
            foreach (var n in body)
                yield return n with { StartTick = n.StartTick + k * len };
    }
}
