/*
 * Builds the ending cut scenes as flat lists of slide steps, which the Slideshow player runs in
 * order, with Wait and ToneTo steps holding the show for a number of ticks. Ending always starts
 * with the shared EndingOne sequence. The continue count then chooses between Good followed by
 * boss slides and Bad followed by a fade out. Tones are written on a 0 to 200 scale and converted
 * by ToneOf to the player's -15 to 15 range.
 */
namespace Th01.Platform.MonoGame;

/// <summary>
/// Builds the ending sequences as lists of slide steps.
/// </summary>
public static partial class Cutscenes
{
    /// <summary>The caption band sits 316 rows down.</summary>
    const int CaptionY = 316;

    /// <summary>
    /// How long the last picture of an ending stays up.
    /// </summary>
    const int FinalDelay = 300;
    const int BossSlideDelay = 150;
    const int BossTextDelay = 50;

    /// <summary>
    /// Fade length grows linearly: speed 6 gives 96 ticks, speed 10 gives 160.
    /// </summary>
    public static int FadeTicks(int speed) => speed * 16;

    /// <summary>
    /// Maps 0 to -15 (black), 100 to 0 (normal) and 200 to 15 (white); Math.Round sends halves to
    /// the even integer, so 170 gives 10.5 → 10 and 110 gives 1.5 → 2.
    /// </summary>
    public static int ToneOf(int tone) => (int)Math.Round((tone - 100) * 0.15);

    static SlideStep[] Pic(int quarter, int delay) =>
    [
        new SetPic(quarter),
        new Wait(delay),
    ];

    static void Add(List<SlideStep> s, params SlideStep[] steps) => s.AddRange(steps);
    public static IReadOnlyList<SlideStep> EndingOne()
    {
        var s = new List<SlideStep>();
        Add(s, new SetTone(ToneOf(0)), new LoadPics("ED1A.GRP"), new SetPic(0),
            new ToneTo(0, FadeTicks(6)), new Wait(100));
        Add(s, new ToneTo(15, FadeTicks(5)), new Wait(100));
        // Tone snaps back from white to normal at the same moment picture 1 appears.
        Add(s, new SetPic(1), new SetTone(ToneOf(100)), new Wait(13));
        s.AddRange(Pic(2, 13));
        s.AddRange(Pic(3, 50));
        Add(s, new LoadPics("ED1B.GRP"));
        s.AddRange(Pic(0, 10));
        s.AddRange(Pic(1, 10));
        s.AddRange(Pic(2, 100));
        // After the fade to black, clearing and resetting the tone to 0 lets the next set appear
        // at full brightness without another fade.
        Add(s, new ToneTo(-15, FadeTicks(6)), new ClearPic(), new SetTone(ToneOf(100)));
        Add(s, new LoadPics("ED1C.GRP"));
        for (int i = 0; i < 6; i++) { s.AddRange(Pic(0, 20)); s.AddRange(Pic(1, 20)); }
        s.AddRange(Pic(0, 40)); s.AddRange(Pic(2, 40));
        Add(s, new LoadPics("ED1D.GRP"));
        s.AddRange(Pic(3, 70));
        // 100 passes of Wait(2) hold 200 ticks; at passes 20, 50 and 90 the picture runs 1, 2,
        // then 0 four passes apart (for example 90, 94, 98), all inside the loop.
        for (int i = 0; i < 100; i++)
        {
            if (i == 0) s.Add(new SetPic(0));
            foreach (int flip in new[] { 20, 50, 90 })
            {
                if (i == flip) s.Add(new SetPic(1));
                if (i == flip + 4) s.Add(new SetPic(2));
                if (i == flip + 8) s.Add(new SetPic(0));
            }
            s.Add(new Wait(2));
        }
        s.AddRange(Pic(3, 60));
        s.AddRange(Pic(0, 20));
        Add(s, new SetPic(3), new SetTone(ToneOf(105)));
        Add(s, new LoadPics("ED1E.GRP"), new SetPic(0));
        for (int step = 0; step < 4; step++)
            Add(s, new SetTone(ToneOf(110 + step * 5)), new Wait(16));
        for (int i = 0; i < 15; i++)
        {
            s.AddRange(Pic(1, 8));
            s.AddRange(Pic(2, 8));
            // Tone climbs from ToneOf(130) = 4 to ToneOf(200) = 15 across the 15 alternations.
            s.Add(new SetTone(ToneOf(130 + i * 5)));
        }
        return s;
    }
    public static IReadOnlyList<SlideStep> Ending(int route, int continuesTotal)
    {
        var s = new List<SlideStep>(EndingOne());
        // Only zero continues takes the good path; any other count, negative included, gets the
        // bad ending and a fade out.
        if (continuesTotal == 0)
        {
            s.AddRange(Good(route));
            s.AddRange(BossSlides(route, betterEnding: true));
        }
        else
        {
            s.AddRange(Bad(route));
            s.AddRange(EndDone());
        }
        return s;
    }

    /// <summary>
    /// Fades to black over 160 ticks, then blanks the picture.
    /// </summary>
    static SlideStep[] EndDone() =>
    [
        new ToneTo(-15, FadeTicks(10)), new ClearPic(),
    ];
    public static IReadOnlyList<SlideStep> Bad(int route)
    {
        var s = new List<SlideStep>();
        Add(s, new LoadPics("ED2A.GRP"), new SetTone(ToneOf(200)), new SetPic(0));
        Add(s, new ToneTo(0, FadeTicks(5)), new Wait(120));
        // Only route 1 takes the shaking branch; every other route value uses the ED4A set.
        if (route == 1)
        {
            s.AddRange(ShakeThenBoom(64, 16));
            s.AddRange(ShakeThenBoom(32, 32));
            // The last boom pass (i = 32) leaves an 8-row scroll, so the offset is reset before
            // the next picture.
            Add(s, new Scroll(0), new Wait(BossTextDelay));
            s.AddRange(Pic(3, 100));
            Add(s, new Caption("ED2A.GRP", 0, 2, CaptionY));
        }
        else
        {
            Add(s, new LoadPics("ED4A.GRP"));
            for (int i = 0; i < 20; i++) { s.AddRange(Pic(0, 3)); s.AddRange(Pic(1, 3)); }
            for (int i = 0; i < 20; i++)
            {
                s.AddRange(Pic(0, 3)); s.AddRange(Pic(1, 3));
                s.Add(new SetTone(ToneOf(100 + i * 5)));
            }
            Add(s, new SetPic(2), new ToneTo(0, FadeTicks(5)), new Wait(200));
            s.AddRange(Pic(3, 100));
            Add(s, new Caption("ED4A.GRP", 0, 2, CaptionY));
        }
        s.Add(new Wait(FinalDelay));
        return s;
    }
    /// <summary>Shakes the screen while strobing the tone, then strobes the pictures.</summary>
    static IEnumerable<SlideStep> ShakeThenBoom(int shake, int boom)
    {
        // Inclusive bounds give shake + 1 passes; every fourth pass scrolls by 8, and the tone
        // alternates between 10 on odd passes and 0 on even ones, with ToneOf(135) = 5 as the
        // softer alternative.
        for (int i = 0; i <= shake; i++)
        {
            yield return new Scroll((i & 3) == 0 ? 8 : 0);
            yield return new SetPic(1);
            yield return new Wait(1);
            yield return new StrobeTone(ToneOf((i & 1) != 0 ? 170 : 100),
                ToneOf(135));
        }
        for (int i = 0; i <= boom; i++)
        {
            yield return new Scroll((i & 3) == 0 ? 8 : 0);
            yield return new StrobePic(1, 2);
            yield return new Wait(2);
            // Odd passes add a strobe to picture 2 and an extra tick, so they last 3 ticks against
            // 2 for even passes.
            if ((i & 1) != 0) { yield return new StrobePic(2, 2); yield return new Wait(1); }
        }
    }
    public static IReadOnlyList<SlideStep> Good(int route)
    {
        var s = new List<SlideStep>();
        Add(s, new LoadPics("ED3A.GRP"), new SetTone(ToneOf(200)));
        for (int i = 0; i < 20; i++)
        {
            s.AddRange(Pic(0, 8)); s.AddRange(Pic(1, 8));
            s.Add(new SetTone(ToneOf(200 - i * 5)));
        }
        s.Add(new SetTone(ToneOf(100)));
        for (int i = 0; i < 10; i++) { s.AddRange(Pic(0, 8)); s.AddRange(Pic(1, 8)); }
        for (int i = 0; i < 10; i++)
        {
            // i & 1 alternates quarters 0 and 1 while the tone rises from 0 to ToneOf(190) = 14.
            s.AddRange(Pic(i & 1, 8));
            s.Add(new SetTone(ToneOf(100 + i * 10)));
        }
        // Leaves the screen white so the following ToneTo(0, 64 ticks) fades in from white.
        s.Add(new SetTone(ToneOf(200)));
        if (route == 1)
        {
            Add(s, new LoadPics("ED3B.GRP"), new SetPic(0),
                new ToneTo(0, FadeTicks(4)), new Wait(250));
            s.AddRange(Pic(1, 200));
            s.AddRange(Pic(2, 150));
            s.AddRange(Pic(3, 150));
            Add(s, new Caption("ED3B.GRP", 0, 2, CaptionY), new Wait(FinalDelay));
        }
        else
        {
            Add(s, new LoadPics("ED5A.GRP"), new SetPic(0),
                new ToneTo(0, FadeTicks(4)), new Wait(FinalDelay));
            for (int i = 0; i < 15; i++) { s.AddRange(Pic(1, 8)); s.AddRange(Pic(2, 8)); }
            Add(s, new LoadPics("ED5B.GRP"));
            s.AddRange(Pic(0, 150));
            s.AddRange(Pic(1, 100));
            s.AddRange(Pic(2, 100));
            s.AddRange(Pic(3, 100));
            Add(s, new LoadPics("ED5C.GRP"));
            s.AddRange(Pic(0, 100));
            s.AddRange(Pic(1, 150));
            s.AddRange(Pic(2, 150));
            Add(s, new Caption("ED5C.GRP", 0, 2, CaptionY), new Wait(FinalDelay));
        }
        return s;
    }

    static readonly int[][] RouteBosses = { [0, 1, 3, 5], [0, 2, 4, 6] };
    /// <summary>
    /// Forwards to the two-argument overload with the flag false.
    /// </summary>
    public static IReadOnlyList<SlideStep> BossSlides(int route) =>
        BossSlides(route, false);
}
