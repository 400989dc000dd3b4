using Th01.Audio.Playback;
using Microsoft.Xna.Framework.Audio;

namespace Th01.Platform.MonoGame;

/// <summary>
/// The port's PCM output through MonoGame's DynamicSoundEffectInstance, with a pull model:
/// once per frame, top the queued stream up with whatever the mixer renders.
/// </summary>
/// <remarks>
/// 16-bit signed stereo at 44.1 kHz.
/// A device or driver refusal costs the player audio, never the game: the port stays silent
/// for the rest of the run.
/// The 4-block queue keeps ~93 ms of audio ahead of the speaker.
/// The stream plays continuously from first render; Dispose() stops it on the way out.
/// </remarks>
public sealed class MonoGameAudioOutput : IDisposable
{
    private readonly AudioMixer _mixer;
    private DynamicSoundEffectInstance? _instance;
    private bool _failed;

    /// <summary>
    /// One block is 1024 frames × 2 channels = 2048 shorts = 4096 bytes. Both buffers are reused
    /// for every block.
    /// </summary>
    private readonly short[] _samples = new short[BlockFrames * 2];
    private readonly byte[] _bytes = new byte[BlockFrames * 2 * sizeof(short)];

    /// <summary>Bind the output to a mixer.</summary>
    /// <param name="mixer">The mixer that renders the samples.</param>
    public MonoGameAudioOutput(AudioMixer mixer) => _mixer = mixer;

    /// <summary>
    /// Top the device queue up to <see cref="QueuedBlocks"/> blocks (once per frame).
    /// </summary>
    public void Update()
    {
        // After the first device failure, audio stays off for the rest of the run and creation is
        // never retried.
        if (_failed)
        {
            return;
        }

        try
        {
            if (_instance is null)
            {
                // Created lazily inside the try, so a missing device or driver is caught here
                // rather than at construction.
                _instance = new DynamicSoundEffectInstance(44100, AudioChannels.Stereo);
                _instance.Play();
            }

            // Keep 4 blocks pending: 4 × 1024 / 44100 ≈ 93 ms ahead. This loop is the only place
            // the mixer is pulled.
            while (_instance.PendingBufferCount < QueuedBlocks)
            {
                _mixer.Mix(_samples);
                // Copies the samples as raw bytes in the machine's byte order into the buffer the
                // stream expects.
                Buffer.BlockCopy(_samples, 0, _bytes, 0, _bytes.Length);
                _instance.SubmitBuffer(_bytes);
            }
        }
        catch (Exception e) when (e is NoAudioHardwareException or InvalidOperationException
            or NullReferenceException or DllNotFoundException)
        {
            _failed = true;
            _instance?.Dispose();
            _instance = null;
        }
    }

    /// <summary>Stop and release the stream.</summary>
    public void Dispose()
    {
        _instance?.Dispose();
        _instance = null;
    }

    /// <summary>~23 ms per block at 44.1 kHz; the
    /// queue holds <see cref="QueuedBlocks"/> of them ahead of the speaker.</summary>
    private const int BlockFrames = 1024;

    /// <summary>How much audio sits queued ahead of the speaker.</summary>
    private const int QueuedBlocks = 4;
}
