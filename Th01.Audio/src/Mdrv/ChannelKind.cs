namespace Th01.Audio.Mdrv;

/// <summary>
/// The sound engine a track plays on, chosen from its driver id by <see cref="MdrvSong.KindOf"/>:
/// 64-65 are SSG, 66 is Drum, the rest Fm.
/// </summary>
public enum ChannelKind
{
    /// <summary>A four-operator FM channel, playing a voice from the song's table.</summary>
    Fm,

    /// <summary>An SSG channel: square tone and noise under a software envelope.</summary>
    Ssg,

    /// <summary>The drum channel: each note is a drum id.</summary>
    Drum,
}
