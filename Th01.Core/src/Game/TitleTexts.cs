/*
 * Title screen, option menu and sound room strings, held as an immutable record whose strings and
 * arrays can each be replaced through init or a with expression. Default is a single instance
 * built from the values shown here.
 */
namespace Th01.Core.Game;

/// <summary>The title/option/sound-room text page.</summary>
public sealed record TitleTexts
{
    /// <summary>
    /// Each count constant equals the length of its default array, but an array replaced through
    /// init is not checked against these counts.
    /// </summary>
    public const int MainChoiceCount = 4;
    public const int OptionChoiceCount = 5;
    public const int RankCount = 4;
    public const int BgmModeCount = 2;
    public const int MusicChoiceCount = 2;
    public const int MusicTrackCount = 15;

    public string HitKey { get; init; } = "HIT KEY";

    public string[] MainChoices { get; init; } =
        ["START", "CONTINUE", "OPTION", "QUIT"];

    public string[] OptionChoices { get; init; } =
        ["RANK", "MUSIC", "PLAYER", "M.TEST", "QUIT"];

    public string[] Ranks { get; init; } = ["EASY", "NORMAL", "HARD", "LUNATIC"];
    public string[] BgmModes { get; init; } = ["OFF", "ON"];

    public string[] MusicChoices { get; init; } = ["MUSIC No.", "QUIT"];

    public string[] MusicTitles { get; init; } =
    [
        "TRACK 01", "TRACK 02", "TRACK 03",
        "TRACK 04", "TRACK 05", "TRACK 06",
        "TRACK 07", "TRACK 08", "TRACK 09",
        "TRACK 10", "TRACK 11", "TRACK 12",
        "TRACK 13", "TRACK 14", "TRACK 15",
    ];

    /// <summary>
    /// Holds fifteen entries by default, the same count as MusicTitles and MusicTrackCount.
    /// </summary>
    public string[] MusicFiles { get; init; } =
    [
        "reimu.mdt", "ZIPANGU.mdt", "st0.mdt",
        "st1.mdt", "st2.mdt", "st3.mdt",
        "st4.mdt", "st5.mdt", "positive.mdt",
        "legend.mdt", "kami.mdt", "tensi.mdt",
        "syugen.mdt", "alice.mdt", "iris.mdt",
    ];

    /// <summary>Credit roll farewell (<c>B_title_goodbye</c>); centered at
    /// draw time.</summary>
    public string Goodbye { get; init; } = "THANK YOU FOR PLAYING";

    /// <summary>Render title/option text through full-width glyph atlases for
    /// languages without native bitmap font support.</summary>
    public bool FullwidthText { get; init; }

    /// <summary>
    /// Created once and returned on every read.
    /// </summary>
    public static TitleTexts Default { get; } = new();
}
