namespace Th01.Core.Game;

/// <summary>
/// The bomb's timeline, run by Player.Update once per bomb frame. The first
/// <see cref="KujiFrames"/> frames are the kuji-in, while the player raises the gohei; the
/// bomb then damages for <see cref="DamageFrames"/> frames, which is what lets it flip the cards
/// (StageObjects) and keeps cards from dropping bomb items.
/// </summary>
public sealed class Bomb
{
    /// <summary>Frames of kuji-in before the bomb damages; the player's bomb pose changes after it.</summary>
    public const uint KujiFrames = 60;

    /// <summary>Frames the bomb damages.</summary>
    public const uint DamageFrames = 90;

    /// <summary>The bomb's pulse sound repeats this many frames apart while it damages.</summary>
    public const uint PulseInterval = 15;

    /// <summary>The frame on which UpdateFrame reports the bomb over.</summary>
    public const uint EndFrame = KujiFrames + DamageFrames;

    private const int SeKuji = 8;
    private const int SePulse = 9;

    /// <summary>True while the bomb hits what it touches.</summary>
    public bool Damaging;

    /// <summary>
    /// Runs bomb frame <paramref name="bombFrame"/> (0 on the bomb's first frame) and returns
    /// true once the bomb is over, with Damaging off again.
    /// </summary>
    public bool UpdateFrame(GameWorld w, uint bombFrame)
    {
        if (bombFrame == 0)
        {
            w.Sound.PlaySe(SeKuji);
        }

        if (bombFrame >= EndFrame)
        {
            Damaging = false;
            return true;
        }

        Damaging = bombFrame >= KujiFrames;
        if (Damaging && (bombFrame - KujiFrames) % PulseInterval == 0)
        {
            w.Sound.PlaySe(SePulse);
        }

        return false;
    }

    public void Hash(ref StateHasher h) => h.Add(Damaging);
}
