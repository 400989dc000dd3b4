/*
 * Maps stage, route and scene numbers, and fixed game screens, to music file names.
 */
namespace Th01.Audio.Playback;

/// <summary>
/// ステージが道・曲番号から直接引くファイル名表。
/// </summary>
public static class BgmTracks
{
    // REIMU.MDT はタイトル画面の曲。
    public const string Title = "REIMU.MDT";
    public const string Ending = "IRIS.MDT";
    public const string SarielSecondForm = "SYUGEN.MDT";
    public const string AfterEnding = "ST1.MDT";
    public const string DriverInit = "INIT.MDT";
    /// <summary>
    /// Every fifth stage counting from 4 (4, 9, 14, 19…) is a boss stage.
    /// </summary>
    public static bool IsBossStage(int stageId) => stageId % 5 == 4;

    /// <summary>
    /// Boss tracks are chosen by stageId / 5; for example, stage 9 gives 1 and so LEGEND.MDT.
    /// Groups 3 and above share the route-based choice, and all other stages use the scene number.
    /// </summary>
    public static string ForStage(int stageId, int route, int scene) => IsBossStage(stageId)
        ? (stageId / 5) switch
        {
            0 => "POSITIVE.MDT",
            1 => "LEGEND.MDT",
            2 => route == 1 ? "KAMI.MDT" : "KAMI2.MDT",
            _ => route == 0 ? "TENSI.MDT" : "ALICE.MDT",
        }
        : $"ST{scene}.MDT";

    /// <summary>音楽室がこの順に出す曲。</summary>
    public static readonly IReadOnlyList<string> MusicRoom =
    [
        "REIMU.MDT", "ZIPANGU.MDT", "ST0.MDT", "ST1.MDT", "ST2.MDT", "ST3.MDT", "ST4.MDT", "ST5.MDT",
        "POSITIVE.MDT", "LEGEND.MDT", "KAMI.MDT", "TENSI.MDT", "SYUGEN.MDT", "ALICE.MDT", "IRIS.MDT"
    ];
}
