using System;
using System.Threading;
using Th01.Audio.Mdrv;

namespace Th01.Audio.Synth;

/// <summary>
/// Voice synthesis: <see cref="Fm"/> renders four-operator FM voices, <see cref="Ssg"/> square and
/// noise channels, and <see cref="Drum"/> simple synthesized drum hits.
/// </summary>
public static class NoteSynth
{
    public const int SampleRate = 44100;
    private const double Tau = Math.PI * 2;

    private const double SsgClock = 1_248_000.0 / 10;
    private const double SsgBaseHz = 32.70319566257483;
    private const int SineSize = 4096;
    private static readonly double[] SineTable = BuildSine();

    /// <summary>
    /// Semitone 57 is 440 Hz, so 69 gives 880 Hz.
    /// </summary>
    public static double Frequency(int semitone, double detuneCents = 0) =>
        440 * Math.Pow(2, (semitone - 57) / 12.0 + detuneCents / 1200);

    public static double SsgFrequency(int semitone, int detune = 0)
    {
        // The octave is clamped to 0-12. Division truncates toward zero, so negative semitones
        // land in octave 0, note 0.
        int octave = Math.Clamp(semitone / 12, 0, 12);
        int note = Math.Max(0, semitone) % 12;
        // This is the period of the note in the lowest octave, halved once per octave by the
        // shift. Semitone 0 gives 3816 and semitone 24 gives 954.
        int hardwarePeriod = (int)Math.Round(SsgClock / (SsgBaseHz * Math.Pow(2, note / 12.0))) >> octave;
        // Detune is subtracted from the period, so positive values raise the pitch. The period
        // never falls below 1.
        return SsgClock / Math.Max(1, hardwarePeriod - detune);
    }

    /// <summary>Builds 4097 entries; the extra tail entry lets callers interpolate the next table
    /// slot without a branch or modulo.</summary>
    private static double[] BuildSine()
    {
        var t = new double[SineSize + 1];
        for (int i = 0; i <= SineSize; i++)
            t[i] = Math.Sin(Tau * i / SineSize);
        return t;
    }

    private static double FastSin(double radians)
    {
        // pos is the fraction of a turn in [0,1), so i is 0-4095 and i + 1 stays inside the table.
        double pos = radians * (1.0 / Tau) - Math.Floor(radians * (1.0 / Tau));
        pos *= SineSize;
        int i = (int)pos;
        double frac = pos - i;
        return SineTable[i] + (SineTable[i + 1] - SineTable[i]) * frac;
    }

    /// <summary>
    /// Takes attenuation in dB: 6 dB gives about 0.501.
    /// </summary>
    private static double DbToGain(double db) => Math.Pow(10, -db / 20.0);

    // 0.75 dB per step below 127; volume is saturated to 0-127.
    public static double FmVolumeGain(int volume) => DbToGain((127 - Math.Clamp(volume, 0, 127)) * 0.75);

    // 3 dB per step below 15; volume 0 is silent.
    public static double SsgVolumeGain(int volume) => volume > 0
        ? DbToGain((15 - Math.Min(volume, 15)) * 3.0)
        : 0;

    /// <summary>4-operator FM voice.</summary>
    public static void Fm(StereoBuffer buf, int startFrame, FmVoice voice, double freq,
        int gateFrames, double gain, int pan = 3) /* pan bit0 = left, bit1 = right */
    {
        var ops = voice.Operators;
        var env = new Env[4];
        var tl = new double[4];
        var ml = new double[4];
        var phase = new double[4];
        for (int o = 0; o < 4; o++)
        {
            env[o] = new Env(ops[o]);
            tl[o] = DbToGain(ops[o].TotalLevel * 0.75);
            // A multiple of 0 stands for half the frequency.
            ml[o] = ops[o].Multiple == 0 ? 0.5 : ops[o].Multiple;
        }
        // Feedback 0 is off. Otherwise the depth is pi·2^(fb-7), so 7 gives pi and 6 gives pi/2.
        double fbGain = voice.Feedback == 0 ? 0 : Math.PI * Math.Pow(2, voice.Feedback - 7);
        double m1 = 0, m2 = 0;
        var e4 = new double[4];
        // An operator whose envelope is under 1e-6 skips the sine and returns 0.
        double Op(int o, double mod) => e4[o] < 1e-6 ? 0 : FastSin(Tau * phase[o] + mod) * e4[o];
        float panL = (pan & 1) != 0 ? 1 : 0, panR = (pan & 2) != 0 ? 1 : 0;
        // Allows at most one second of release after the gate; the loop stops earlier once all
        // four envelopes are off.
        int total = gateFrames + SampleRate;
        for (int i = 0; i < total; i++)
        {
            if (i == gateFrames) foreach (var e in env) e.Release();
            // compute all four envelopes before any operator reads them (e4[0..2] feed other ops)
            for (int o = 0; o < 4; o++)
                e4[o] = env[o].Next() * tl[o];
            // Operator 1 modulates itself by the sum of its last two outputs.
            double op1 = e4[0] < 1e-6 ? 0 : FastSin(Tau * phase[0] + fbGain * (m1 + m2)) * e4[0];
            m2 = m1;
            m1 = op1;
            double output;
            // Modulation depth is 4·pi per unit of modulator output. With several carriers, their
            // sum is divided by their count so the output keeps one carrier's scale. Algorithms
            // above 6 fall to the default, with all four operators as carriers.
            switch (voice.Algorithm)
            {
                case 0: { var o2 = Op(1, op1 * 4 * Math.PI); var o3 = Op(2, o2 * 4 * Math.PI); var o4 = Op(3, o3 * 4 * Math.PI); output = o4; break; }
                case 1: { var o2 = Op(1, 0); var o3 = Op(2, (op1 + o2) * 4 * Math.PI); var o4 = Op(3, o3 * 4 * Math.PI); output = o4; break; }
                case 2: { var o2 = Op(1, 0); var o3 = Op(2, o2 * 4 * Math.PI); var o4 = Op(3, (op1 + o3) * 4 * Math.PI); output = o4; break; }
                case 3: { var o2 = Op(1, op1 * 4 * Math.PI); var o3 = Op(2, 0); var o4 = Op(3, (o2 + o3) * 4 * Math.PI); output = o4; break; }
                case 4: { var o2 = Op(1, op1 * 4 * Math.PI); var o3 = Op(2, 0); var o4 = Op(3, o3 * 4 * Math.PI); output = (o2 + o4) * 0.5; break; }
                case 5: { var o2 = Op(1, op1 * 4 * Math.PI); var o3 = Op(2, op1 * 4 * Math.PI); var o4 = Op(3, op1 * 4 * Math.PI); output = (o2 + o3 + o4) / 3; break; }
                case 6: { var o2 = Op(1, op1 * 4 * Math.PI); var o3 = Op(2, 0); var o4 = Op(3, 0); output = (o2 + o3 + o4) / 3; break; }
                default: { var o2 = Op(1, 0); var o3 = Op(2, 0); var o4 = Op(3, 0); output = (op1 + o2 + o3 + o4) * 0.25; break; }
            }
            for (int o = 0; o < 4; o++)
                phase[o] += freq / SampleRate * ml[o];
            var s = (float)(output * gain);
            buf.Add(startFrame + i, s * panL, s * panR);
            // The early exit only applies after the gate has closed.
            if (i >= gateFrames && env[0].Done && env[1].Done && env[2].Done && env[3].Done)
                break;
        }
    }

    /// <summary>
    /// Operator envelope: attack, decay to the sustain level, sustain decay, and release after the
    /// gate closes. Sustain level 15 maps to 93 dB of attenuation.
    /// </summary>
    private sealed class Env
    {
        private enum Stage { Attack, Decay, Sustain, Release, Off }
        private Stage _stage = Stage.Attack;
        public double Level;
        private readonly double _attackStep, _decayFactor, _sustainFactor, _releaseFactor;
        private readonly double _sustainLevel;

        public Env(FmOperator op)
        {
            // The attack aims at 1.2 so the curve crosses 0.999 in finite time instead of
            // approaching 1 forever. Math.Max keeps the step at most 1.
            _attackStep = 1.0 / Math.Max(1, 3 * Math.Pow(2, -op.Attack / 3.2) * SampleRate);
            _decayFactor = RateFactor(op.Decay);
            _sustainFactor = RateFactor(op.Sustain);
            // Release maps to rate 2R+1, so a release of 0 still decays.
            _releaseFactor = RateFactor(op.Release * 2 + 1);
            _sustainLevel = op.SustainLevel >= 15 ? DbToGain(93) : DbToGain(op.SustainLevel * 3);
        }

        /// <summary>
        /// A per-sample factor that drops the level 3 dB every 2^(-rate/3) seconds; rate 3 drops 3
        /// dB every 0.5 s. A rate of 0 or below holds the level.
        /// </summary>
        private static double RateFactor(int rate) => rate > 0
            ? Math.Pow(10, -3.0 / (20.0 * Math.Pow(2, -rate / 3.0) * SampleRate))
            : 1;

        /// <summary>
        /// A finished envelope stays off; any earlier stage goes straight to release.
        /// </summary>
        public void Release() { if (_stage != Stage.Off) _stage = Stage.Release; }

        public double Next()
        {
            switch (_stage)
            {
                case Stage.Attack:
                    Level += _attackStep * (1.2 - Level);
                    if (Level >= 0.999) { Level = 1; _stage = Stage.Decay; }
                    break;
                case Stage.Decay:
                    Level *= _decayFactor;
                    if (Level <= _sustainLevel) { Level = _sustainLevel; _stage = Stage.Sustain; }
                    break;
                // Sustain never ends on its own; only Release leaves it.
                case Stage.Sustain: Level *= _sustainFactor; break;
                case Stage.Release:
                    Level *= _releaseFactor;
                    // Below 0.001 (about -60 dB) the level snaps to 0 and the envelope is done.
                    if (Level < 0.001) { Level = 0; _stage = Stage.Off; }
                    break;
            }
            return Level;
        }

        public bool Done => _stage == Stage.Off;
    }

    /// <summary>PSG voice: tone is a ±1 square; noise is a 17-bit LFSR clocked at
    /// 250 kHz/(period+1). If both are on, their sum is halved. With per-tick gains the note follows
    /// its envelope; otherwise the gate closes with a ~10 ms release to avoid clicks.</summary>
    public static void Ssg(StereoBuffer buf, int startFrame, double freq, int gateFrames,
        double gain, bool tone, bool noise, int noisePeriod, int sweepDelta = 0,
        double secondsPerTick = 0.02, int semitone = 0,
        double[] tickGains = null, double framesPerTick = 0)
    {
        // With per-tick gains, the length comes from the gain count and gateFrames is ignored.
        // Otherwise it is the gate plus 441 release frames.
        bool enveloped = tickGains != null && tickGains.Length > 0 && framesPerTick > 0;
        int total = enveloped ? (int)(tickGains.Length * framesPerTick) : gateFrames + SampleRate / 100;
        double phase = 0, rawPhase = 0;
        uint lfsr = 1;
        double lfsrRate = 250_000.0 / Math.Max(1, noisePeriod + 1) / SampleRate;
        double rawLevel = 1;
        const int releaseFrames = SampleRate / 100;
        double xFreq = 617 * Math.Pow(2, semitone % 12 / 12.0);
        for (int i = 0; i < total; i++)
        {
            double f = freq;
            if (sweepDelta != 0)
            {
                double seconds = (double)i / SampleRate;
                double ticks = seconds / secondsPerTick;
                // Pitch scales by (xFreq + sweepDelta·ticks) / xFreq and is floored at 20 Hz.
                f = Math.Max(20, freq * (xFreq + sweepDelta * ticks) / xFreq);
            }
            phase += f / SampleRate;
            phase -= Math.Floor(phase);
            rawPhase += lfsrRate;
            // A short period clocks the register more than once a sample.
            while (rawPhase >= 1)
            {
                rawPhase -= 1;
                // Bits 0 and 3, XORed, feed bit 16. Seed 1 keeps the register off the all-zero
                // state, which it could never leave.
                lfsr = (lfsr >> 1) | (((lfsr ^ (lfsr >> 3)) & 1u) << 16);
                rawLevel = (lfsr & 1) != 0 ? 1 : -1;
            }
            double v = 0;
            if (tone) v += phase < 0.5 ? 1 : -1;
            if (noise) v += rawLevel;
            if (tone && noise) v *= 0.5;
            double env = i < 40 ? i / 40.0 : 1.0; // ~0.9 ms attack against clicks
            if (enveloped)
                env *= tickGains[Math.Min(tickGains.Length - 1, (int)(i / framesPerTick))];
            else if (i >= gateFrames)
                env *= 1.0 - (i - gateFrames) / (double)releaseFrames;
            var s = (float)(v * env * gain);
            buf.Add(startFrame + i, s, s);
        }
    }

    /// <summary>Synthesized drum hit: kind 1 a pitched sine drop, kind 2 noise with a 440 Hz tone,
    /// other kinds a differenced noise burst; the length depends on the kind.</summary>
    public static void Drum(StereoBuffer buf, int startFrame, int drumId, double gain)
    {
        // The seed is fixed per call, so every hit of one kind sounds the same.
        uint seed = 12345;
        double Noise()
        {
            seed = seed * 1664525 + 1013904223;
            return ((seed >> 8) & 0xFFFF) / 32768.0 - 1;
        }
        // Only the low four bits pick the kind.
        int kind = drumId & 0x0F;
        double length = kind switch
        {
            1 => 0.18,
            2 => 0.2,
            4 => 0.45,
            3 => 0.06,
            _ => 0.05,
        };
        int frames = (int)(length * SampleRate);
        double sine = 0, held = 0;
        for (int i = 0; i < frames; i++)
        {
            double t = (double)i / SampleRate;
            // The time constant is a quarter of the length, so the hit ends near e^-4, about 1.8%.
            double env = Math.Exp(-t / (length / 4));
            double s;
            switch (kind)
            {
                case 1: // pitched snap with fast drop
                    // Pitch glides from 165 Hz toward 45 Hz.
                    sine += (45 + 120 * Math.Exp(-t * 30)) / SampleRate;
                    s = Math.Sin(Tau * sine) * env * 1.5;
                    break;
                case 2: // noise mixed with a 440 Hz tone
                    s = (Noise() * 0.7 + Math.Sin(Tau * (sine += 440.0 / SampleRate)) * 0.4) * env;
                    break;
                default: // differenced noise burst
                    {
                        double nz = Noise();
                        // Differencing successive noise values tilts the burst toward high
                        // frequencies.
                        s = (nz - held) * 0.5 * env;
                        held = nz;
                        break;
                    }
            }
            var c = (float)(s * gain);
            buf.Add(startFrame + i, c, c);
        }
    }
}

/// <summary>
/// Interleaved stereo PCM with an optional loop region, which may still be decoding.
/// </summary>
public sealed class LoopedPcm
{
    /// <summary>
    /// Written through SetReady and read with Volatile, so readers on other threads see decode
    /// progress.
    /// </summary>
    private int _ready;
    public short[] Pcm { get; }
    public int LoopStartFrame { get; }
    public int EndFrame { get; }
    public bool Loops { get; }
    public bool PeriodsMatch { get; }
    public int Frames => Pcm.Length / 2;

    /// <summary>Frames decoded so far; equals the end frame when the sample was decoded whole
    /// (<see cref="SetReady"/> marks progressive ones).</summary>
    public int ReadyFrames => Volatile.Read(ref _ready);
    public bool Complete => ReadyFrames >= EndFrame;
    internal void SetReady(int frames) => Volatile.Write(ref _ready, frames);

    public LoopedPcm(short[] pcm, int loopStartFrame, int endFrame, bool loops, bool periodsMatch, int? ready = null)
    {
        Pcm = pcm; LoopStartFrame = loopStartFrame; EndFrame = endFrame;
        // No ready count means the sample is already fully decoded.
        Loops = loops; PeriodsMatch = periodsMatch; _ready = ready ?? endFrame;
    }

    /// <summary>Blocks until decode reaches <c>EndFrame</c>; returns false once the timeout passes.</summary>
    public bool WaitComplete(int timeoutMs = -1)
    {
        var wait = System.Diagnostics.Stopwatch.StartNew();
        while (!Complete)
        {
            // A timeout of -1 waits forever; otherwise progress is checked every 2 ms.
            if (timeoutMs != -1 && wait.ElapsedMilliseconds > timeoutMs)
                return false;
            Thread.Sleep(2);
        }
        return true;
    }
}
