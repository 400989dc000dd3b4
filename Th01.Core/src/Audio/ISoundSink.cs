namespace Th01.Core.Audio;

/// <summary>
/// Audio seam: gameplay requests named assets; the host decides how to fetch
/// and play them.
/// </summary>
public interface ISoundSink
{
    void PlayBgm(string trackFileName);
    void StopBgm();
    void FadeOutBgm();
    void PlaySe(int effectId);
}

/// <summary>Silent sink.</summary>
public sealed class NullSoundSink : ISoundSink
{
    /// <summary>
    /// Shared instance; it holds no state and every method ignores its arguments, so one copy
    /// serves all callers.
    /// </summary>
    public static readonly NullSoundSink Instance = new();

    public void PlayBgm(string trackFileName)
    {
    }

    public void StopBgm()
    {
    }

    public void FadeOutBgm()
    {
    }

    public void PlaySe(int effectId)
    {
    }
}
