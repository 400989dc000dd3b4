namespace Th01.Platform.MonoGame;

public static partial class Cutscenes
{
    /// <summary>
    /// The four bosses of a route, one after another: boss b is quarter b % 4 of ENDB_A.GRP (0 to 3)
    /// or ENDB_B.GRP (4 to 7), its caption line following after BossTextDelay. In an ending the last
    /// boss stays up for FinalDelay before the fade out.
    /// </summary>
    public static IReadOnlyList<SlideStep> BossSlides(int route, bool betterEnding)
    {
        var s = new List<SlideStep> { new SetTone(ToneOf(0)) };
        string? loaded = null;
        var bosses = RouteBosses[route];
        for (int i = 0; i < bosses.Length; i++)
        {
            string file = bosses[i] < 4 ? "ENDB_A.GRP" : "ENDB_B.GRP";
            // Loading drops the captions, so a set is loaded only when the file changes.
            if (file != loaded) { s.Add(new LoadPics(file)); loaded = file; }
            s.Add(new SetPic(bosses[i] % 4));
            // Only the first picture fades in from black.
            if (i == 0) s.Add(new ToneTo(0, FadeTicks(4)));
            Add(s, new Wait(BossTextDelay), new Caption(file, bosses[i] % 4, 1, CaptionY));
            Add(s, new Wait(betterEnding && i == bosses.Length - 1 ? FinalDelay : BossSlideDelay), new ClearCaption());
        }
        s.AddRange(EndDone());
        return s;
    }
}
