/*
 * Mixes one current music stream, up to three fading music streams and up to eight one-shot effect
 * voices into interleaved 16-bit stereo. Everything is done under one lock, so the playback calls
 * and Mix can run on different threads. Music streams wrap LoopedPcm, whose loop point and
 * ready-frame count decide where Advance reads. Fades use either a per-frame linear volume step or
 * a decibel curve. The two volume levels are volatile fields, clamped to 0–1 and read each frame
 * without the lock.
 */
namespace Th01.Audio.Playback;

using Th01.Audio.Synth;

/// <summary>
/// 音楽・効果音を音量付きで出力へ重ねるだけの担当。
/// ループ点・演奏終了は LoopedPcm が知っている。
/// </summary>
public sealed class AudioMixer
{
    public const int SampleRate = 44_100;
    public const int Channels = 2;
    public const int MaxEffects = 8;

    const float MusicGain = 0.8f;
    const float EffectGain = 0.6f;
    /// <summary>
    /// Fading streams beyond this count are dropped oldest first, which cuts them off mid-fade.
    /// </summary>
    const int MaxFading = 3;

    public float MusicLevel
    {
        get => _musicLevel;
        set => _musicLevel = Math.Clamp(value, 0f, 1f);
    }

    public float EffectLevel
    {
        get => _effectLevel;
        set => _effectLevel = Math.Clamp(value, 0f, 1f);
    }

    volatile float _musicLevel = 1;
    volatile float _effectLevel = 1;

    /// <summary>
    /// True while anything musical can still be heard, including streams that are only fading out.
    /// </summary>
    public bool MusicPlaying { get { lock (_lock) return _music is not null || _fading.Count > 0; } }

    public void PlayMusic(LoopedPcm music, double fadeOutOld = 0, double fadeInNew = 0)
    {
        lock (_lock)
        {
            if (_music is { } old && fadeOutOld > 0)
            {
                // A stream that is already fading out keeps its own step. Any other stream fades
                // from its current volume to zero, so a half-faded-in track fades out from where
                // it is.
                if (old.Step >= 0) old.Step = Ramp(-old.Volume, fadeOutOld);
                _fading.Add(old);
                while (_fading.Count > MaxFading) _fading.RemoveAt(0);
            }
            // Without a fade-in the new stream starts at full volume with no step. With a fade-in
            // it starts silent and Advance raises it to 1.
            _music = fadeInNew > 0 ? new Stream(music, 0, Ramp(1, fadeInNew)) : new Stream(music, 1, 0);
        }
    }

    public void StopMusic() { lock (_lock) { _music = null; _fading.Clear(); } }

    /// <summary>
    /// Gives the per-frame volume change that covers delta over the given time, spread over at
    /// least one frame. Example: 1 over 0.5 s is 1/22050 per frame.
    /// </summary>
    static float Ramp(float delta, double seconds) => (float)(delta / Math.Max(1, seconds * SampleRate));

    public void FadeOutMusic(double seconds, (double, double)[]? curve = null)
    {
        lock (_lock)
        {
            if (_music is not { } old) return;
            // A curve needs at least two points; with fewer the fade is a linear ramp from the
            // current volume.
            if (curve is { Length: >= 2 })
            {
                old.Curve = curve;
                // Fade length in frames, at least one. Advance counts FramesLeft down to get the
                // elapsed fraction.
                old.TotalFrames = old.FramesLeft = Math.Max(1, (long)(seconds * SampleRate));
                old.Segment = 0;
            }
            else old.Step = Ramp(-old.Volume, seconds);
            _fading.Add(old);
            _music = null;
            while (_fading.Count > MaxFading) _fading.RemoveAt(0);
        }
    }

    public void PlayEffect(int id, short[] pcm)
    {
        // Empty samples are ignored rather than queued.
        if (pcm.Length == 0) return;
        lock (_lock)
        {
            // Replaying an id restarts that effect instead of stacking copies. When eight voices
            // are still active, the oldest one is evicted.
            _voices.RemoveAll(v => v.Id == id);
            if (_voices.Count >= MaxEffects) _voices.RemoveAt(0);
            _voices.Add(new Voice(id, pcm));
        }
    }

    public void Mix(Span<short> output)
    {
        lock (_lock)
        {
            // Works in whole stereo frames; an odd trailing sample in output is left untouched.
            for (int i = 0; i + 1 < output.Length; i += 2)
            {
                float left = 0, right = 0;
                float musicGain = MusicGain * _musicLevel;
                float effectGain = EffectGain * _effectLevel;

                // A stream whose Advance returns false has ended or faded out, and it is removed.
                if (_music is { } m && !Advance(m, musicGain, ref left, ref right)) _music = null;
                // The lists are walked backwards so that RemoveAt does not skip the next entry.
                for (int k = _fading.Count - 1; k >= 0; k--)
                    if (!Advance(_fading[k], musicGain, ref left, ref right)) _fading.RemoveAt(k);

                for (int k = _voices.Count - 1; k >= 0; k--)
                {
                    var v = _voices[k];
                    left += v.Pcm[v.Pos] * effectGain;
                    right += v.Pcm[v.Pos + 1] * effectGain;
                    v.Pos += 2;
                    // A voice is dropped once no full stereo pair remains at its position.
                    if (v.Pos + 1 >= v.Pcm.Length) _voices.RemoveAt(k);
                }

                output[i] = Clip(left);
                output[i + 1] = Clip(right);
            }
        }
    }

    static bool Advance(Stream s, float gain, ref float left, ref float right)
    {
        var pcm = s.Pcm;
        // At the end frame a looping stream jumps back to its loop start, while a non-looping one
        // ends.
        if (s.Pos >= pcm.EndFrame)
        {
            if (!pcm.Loops) return false;
            s.Pos = pcm.LoopStartFrame;
        }
        // Frames not yet rendered in the background give silence, and the position is held so
        // playback resumes at the same frame.
        if (s.Pos >= pcm.ReadyFrames) return true;   // 崩すより黙る
        left += pcm.Pcm[s.Pos * 2] * s.Volume * gain;
        right += pcm.Pcm[s.Pos * 2 + 1] * s.Volume * gain;
        s.Pos++;
        if (s.Curve is { } curve)
        {
            // 経過は消費した frame 数から取り、減衰曲線を区間ごとに補間する。
            if (--s.FramesLeft <= 0) return false;
            // Elapsed runs from 0 to 1. Each curve point is (fraction of the fade, attenuation in
            // dB), and Segment only moves forward, stopping at the last pair.
            double elapsed = 1.0 - (double)s.FramesLeft / s.TotalFrames;
            while (s.Segment < curve.Length - 2 && elapsed > curve[s.Segment + 1].Item1) s.Segment++;
            var (t0, a0) = curve[s.Segment];
            var (t1, a1) = curve[s.Segment + 1];
            // Decibels are interpolated linearly within the segment; a zero-width segment jumps to
            // its end value.
            double attenuation = t1 > t0 ? a0 + (a1 - a0) * Math.Clamp((elapsed - t0) / (t1 - t0), 0, 1) : a1;
            // Converts decibels to amplitude: 6 dB gives about 0.5 and 20 dB gives 0.1. The curve
            // value replaces the stream's earlier volume.
            s.Volume = (float)Math.Pow(10, -attenuation / 20);
        }
        else if (s.Step != 0)
        {
            s.Volume += s.Step;
            // A fade-out ends the stream when volume reaches zero. A fade-in stops at exactly 1
            // and clears the step.
            if (s.Step < 0 && s.Volume <= 0) return false;
            if (s.Step > 0 && s.Volume >= 1) { s.Volume = 1; s.Step = 0; }
        }
        return true;
    }

    /// <summary>
    /// The cast truncates toward zero before the value is clamped to the 16-bit range.
    /// </summary>
    static short Clip(float x) => (short)Math.Clamp((int)x, short.MinValue, short.MaxValue);

    sealed class Voice(int id, short[] pcm)
    {
        public readonly int Id = id;
        public readonly short[] Pcm = pcm;
        public int Pos;
    }

    /// <summary>
    /// Pos counts stereo frames, unlike Voice.Pos, which counts samples.
    /// </summary>
    sealed class Stream(LoopedPcm pcm, float volume, float step)
    {
        public readonly LoopedPcm Pcm = pcm;
        public int Pos;
        public float Volume = volume;
        public float Step = step;
        public (double T, double A)[]? Curve;
        public long TotalFrames, FramesLeft;
        public int Segment;
    }

    readonly object _lock = new();
    readonly List<Voice> _voices = new();
    readonly List<Stream> _fading = new();
    Stream? _music;
}
