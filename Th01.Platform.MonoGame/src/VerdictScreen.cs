using Th01.Assets.Model;
using Th01.Assets.Text;
using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

/// <summary>
/// The ending's verdict page on ENDM_A.GRP: fade in, the title line, then the
/// rank, scores and continue counts typed a line every thirty ticks, the thanks
/// and the assessment, and a long hold.
/// </summary>
public static class VerdictScreen
{
    /// <summary>The left edge of the figure lines.</summary>
    private const int Left = 296;
    private const int LineHeight = 32;
    private const int LineDelay = 30;

    /// <summary>The steps of the verdict page.</summary>
    public static IReadOnlyList<SlideStep> Steps(
        VerdictStrings v, string rankName, uint score, uint highest,
        IReadOnlyList<int> continues, int route, IFontSource font)
    {
        static int Y(int line) => line * LineHeight;
        int Width(string m) => TextRenderer.Measure(font, m);

        // The rank line with an empty rank name.
        string unknown = PrintfLite.Format(v.Rank, "");

        // The title lines end where the widest rank line ends.
        int xEver = Left + Width(unknown + "LUNATIC") - Width("  ") - Width(v.Version);
        int xVer = xEver - Width(v.Ver + " ");
        int xTitle = xVer - Width(v.Title + "  ");

        var s = new List<SlideStep>
            {
                new ToneTo(-15, Cutscenes.FadeTicks(10)),
                new LoadPics("ENDM_A.GRP"),
                new ShowFull(),
                new ToneTo(0, Cutscenes.FadeTicks(8)),
                new PutText(xTitle, Y(1), v.Title),
                new PutText(xVer, Y(1), v.Ver),
                new PutText(xEver, Y(1), v.Version),
                new Wait(LineDelay),
            };
        // Each typed line is followed by its own thirty-tick wait.
        void Line(int line, string text) { s.Add(new PutText(Left, Y(line), text)); s.Add(new Wait(LineDelay)); }

        // Seven columns, the width of "LUNATIC". For example, "HARD" becomes " HARD  ". Longer
        // names are not cut.
        Line(2, PrintfLite.Format(v.Rank, Centered(rankName, 7)));

        // Score lines, then the continue counters and their total.
        bool highLabel = IsHighLabel(v.HighScore) || !IsHighLabel(v.Score);
        Line(3, PrintfLite.Format(v.HighScore, highLabel ? highest : score));
        Line(4, PrintfLite.Format(v.Score, highLabel ? score : highest));
        Line(5, v.ContinuesLabel);
        // continues needs at least four entries: the shrine count, then three route stages. The
        // total sums all of them.
        Line(6, PrintfLite.Format(v.Shrine, continues[0]));
        var group = route == 0 ? v.Makai : v.Jigoku;
        for (int i = 0; i < 3; i++)
        {
            Line(7 + i, PrintfLite.Format(group[i], continues[i + 1]));
        }
        Line(10, PrintfLite.Format(route == 0 ? v.MakaiTotal : v.JigokuTotal,
            continues.Sum()));

        // The thanks and the assessment appear together, with no wait between them.
        s.Add(new PutText(Left, Y(11), v.ThankYou));
        s.Add(new PutText(Left - Width("    "), Y(12), v.Assessment)); // the assessment starts four spaces to the left

        // The final hold, in ticks.
        s.Add(new Wait(2150));
        return s;
    }

    /// <summary>
    /// Whether a format string is the highest-score line: it mentions "Hi", or
    /// holds both 最 and 高.
    /// </summary>
    private static bool IsHighLabel(string format) =>
        format.Contains("Hi", StringComparison.OrdinalIgnoreCase) ||
        (format.Contains('最') && format.Contains('高'));

    /// <summary>Centres text in a field of the given width.</summary>
    private static string Centered(string text, int width) => text.PadLeft((width + text.Length) / 2).PadRight(width);
}
