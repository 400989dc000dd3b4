/*
 * Turns songs and sound effects into PCM and hands them to a mixer. Song requests share one lock:
 * each play, stop, fade or dispose bumps a request counter. A song loading on a worker thread
 * compares that counter when it finishes and drops its result if another request came after.
 * Effects are rendered per effect id and current song tempo, then cached. A bank that fails to
 * load is kept and reported to each Failed subscriber.
 */
using Th01.Audio.Mdrv;
using Th01.Audio.Synth;
using Th01.Core.Audio;

namespace Th01.Audio.Playback;

/// <summary>
/// 曲と効果音をPCMにしてミキサーへ渡す。
/// </summary>
public sealed partial class MdrvSoundSink : ISoundSink, IDisposable
{
    /// <param name="mixer">The mixer to play on; a sink built anew for another data folder keeps
    /// the one the output already pulls from.</param>
    public MdrvSoundSink(Func<string, byte[]?> loadFile, string effectsFile = SoundEffectCatalog.BankFile, AudioMixer? mixer = null)
    {
        _load = loadFile;
        Mixer = mixer ?? new();
        try
        {
            var bytes = loadFile(effectsFile);
            if (bytes is not null)
            {
                _bank = SoundEffectBank.Load(bytes);
                // Effect ids are the bank index plus one; rendering each at the tempo _tempo
                // starts with means a PlaySe before any song already finds its PCM cached.
                foreach (var effect in _bank.Effects) EffectPcm(effect.Index + 1, StartupTempo);
            }
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException or IOException)
        {
            // Without a bank the sink still plays music, and EffectPcm returns null for every
            // effect. No one can have subscribed yet, so each subscriber is told when it does.
            _bankFailure = (effectsFile, e);
        }
    }

    /// <summary>
    /// ファイルを読めない/解釈できないとき。A failed effects file is reported to each subscriber as
    /// it subscribes.
    /// </summary>
    public event Action<string, Exception>? Failed
    {
        add
        {
            _failed += value;
            // A subscriber added after the bank failed is told at once, on the subscribing thread.
            if (_bankFailure is var (file, error)) value?.Invoke(file, error);
        }
        remove => _failed -= value;
    }

    Action<string, Exception>? _failed;
    readonly (string File, Exception Error)? _bankFailure;

    /// <summary>
    /// For example, at 0.01 seconds per tick the 433 fade ticks give a 4.33-second fade.
    /// </summary>
    public static double FadeSeconds(double secondsPerTick) => FadeTicks * secondsPerTick;
    public const double FadeTicks = 433;
    public const double CrossfadeOutSeconds = 1;
    public const double CrossfadeInSeconds = 0.4;

    private readonly Func<string, byte[]?> _load;
    SoundEffectBank? _bank;
    const int StartupTempo = 65;
    readonly Dictionary<(int Id, int Tempo), short[]> _effects = new();
    int _tempo = StartupTempo;

    /// <summary>
    /// Passed unchanged to the mixer's fade; T rises from 0 to 1.
    /// </summary>
    public static readonly (double T, double A)[] FadeCurve =
    [
        (0, 0), (0.017035775127768313, 4.3), (0.08517887563884156, 11.7),
        (0.15332197614991483, 23.9), (0.32367972742759793, 33.6),
        (0.4940374787052811, 42.5), (0.6643952299829642, 51.9),
        (0.8347529812606475, 62.7), (1, 76)
    ];

    public string? CurrentTrack { get { lock (_lock) return _current; } }

    public AudioMixer Mixer { get; }

    public void PlayBgm(string trackFileName)
    {
        CancellationTokenSource? cts;
        int request;
        lock (_lock)
        {
            // Asking again for the current track, ignoring case, does not restart it; after
            // Dispose nothing new plays.
            if (_disposed || string.Equals(_current, trackFileName, StringComparison.OrdinalIgnoreCase)) return;
            _cancel?.Cancel();
            _cancel = cts = new CancellationTokenSource();
            _current = trackFileName;
            // LoadAndPlay checks this number once loading is done and drops its song if a later
            // request exists.
            request = ++_request;
        }
        Task.Run(() => LoadAndPlay(trackFileName, cts, request));
    }

    public void StopBgm()
    {
        lock (_lock) Supersede();
        Mixer.StopMusic();
    }

    public void FadeOutBgm()
    {
        double seconds;
        lock (_lock)
        {
            _request++;
            _current = null;
            // Unlike Supersede, the running render is not cancelled, so the mixer can still fade
            // it out; the request bump alone keeps a song that is still loading from starting.
            _cancel = null;
            seconds = FadeSeconds(_secondsPerTick);
        }
        Mixer.FadeOutMusic(seconds, FadeCurve);
    }

    public void PlaySe(int effectId)
    {
        int tempo;
        // Only the tempo is read under this lock; any rendering happens under the cache's own
        // lock, so it does not hold up song requests.
        lock (_lock) tempo = _tempo;
        if (EffectPcm(effectId, tempo) is { } pcm) Mixer.PlayEffect(effectId, pcm);
    }

    short[]? EffectPcm(int effectId, int tempo)
    {
        lock (_effects)
        {
            // Cached per tempo, since an effect's length follows the seconds per tick it is
            // rendered at.
            if (_effects.TryGetValue((effectId, tempo), out var cached)) return cached;
            // Null when the bank failed to load or has no effect for this id, and PlaySe then
            // plays nothing.
            if (_bank?.ForSeId(effectId) is not { } effect) return null;
            return _effects[(effectId, tempo)] =
                MdrvRenderer.ToPcm16(MdrvRenderer.RenderEffect(effect, TempoMap.SecondsPerTick(tempo)), 1.0);
        }
    }

    bool _disposed;
    void Supersede()
    {
        _request++;
        _current = null;
        _cancel?.Cancel();
        _cancel = null;
    }

    CancellationTokenSource? _cancel;
    string? _current;
    int _request;
    readonly object _lock = new();
    double _secondsPerTick = TempoMap.SecondsPerTick(TempoMap.DefaultTempo);

    public void Dispose()
    {
        // Setting the flag under the lock PlayBgm uses means no song request can start after this.
        lock (_lock) { _disposed = true; Supersede(); }
        Mixer.StopMusic();
    }
}
