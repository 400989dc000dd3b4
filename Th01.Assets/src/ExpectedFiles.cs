using System.Collections.ObjectModel;

namespace Th01.Assets;

/// <summary>One file of the genuine 1.00 disk, as the port wants it named.</summary>
/// <param name="Name">Uppercase DOS 8.3 name, e.g. <c>BOSS1.GRP</c>.</param>
/// <param name="Required">True for the files the port cannot run without.</param>
public sealed record ExpectedFile(string Name, bool Required, string Note);

/// <summary>
/// The shape of the genuine "東方靈異.伝" disk: the original release and the
/// community English translation share every Japanese name.
/// </summary>
public static class ExpectedFiles
{
    /// <summary>File name of the data archive.</summary>
    public const string ArchiveName = "東方靈異.伝";

    /// <summary>Every data file a complete install carries, sorted by name.</summary>
    public static readonly IReadOnlyList<ExpectedFile> All = new ReadOnlyCollection<ExpectedFile>(new[]
    {
        new ExpectedFile("ALICE.MDT", false, "music"),
        new ExpectedFile("BOSS1.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS2.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS3.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS4.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS5.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS6_A.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS6_A1.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS6_A2.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS6_A3.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS6_A4.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS6_A5.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS6_A6.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS6_H.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS6_L.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS7_D1.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS8.GRZ", false, "image (RLE + alpha)"),
        new ExpectedFile("BOSS8_A1.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS8_D1.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS8_D2.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS8_D3.GRP", false, "image (PI variant)"),
        new ExpectedFile("BOSS8_D4.GRP", false, "image (PI variant)"),
        new ExpectedFile("CLEAR3.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED1A.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED1B.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED1C.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED1D.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED1E.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED2A.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED3A.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED3B.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED4A.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED5A.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED5B.GRP", false, "image (PI variant)"),
        new ExpectedFile("ED5C.GRP", false, "image (PI variant)"),
        new ExpectedFile("ENDB_A.GRP", false, "image (PI variant)"),
        new ExpectedFile("ENDB_B.GRP", false, "image (PI variant)"),
        new ExpectedFile("ENDM_A.GRP", false, "image (PI variant)"),
        new ExpectedFile("FONT.ROM", false, "PC-98 font ROM supplied by the user (optional; not part of the game)"),
        new ExpectedFile("FUUIN.EXE", false, "executable"),
        new ExpectedFile("GAME_O.GRP", false, "image (PI variant)"),
        new ExpectedFile("INIT.MDT", false, "music"),
        new ExpectedFile("IRIS.MDT", false, "music"),
        new ExpectedFile("KAMI.MDT", false, "music"),
        new ExpectedFile("KAMI2.MDT", false, "music"),
        new ExpectedFile("LEGEND.MDT", false, "music"),
        new ExpectedFile("MASK.GRF", false, "mask image"),
        new ExpectedFile("MDRV98.COM", false, "sound driver (not used by the port)"),
        new ExpectedFile("OP.EXE", true, "executable"),
        new ExpectedFile("OP_WIN.GRP", false, "image (PI variant)"),
        new ExpectedFile("POSITIVE.MDT", false, "music"),
        new ExpectedFile("REIIDEN.CFG", false, "options (not on the disk: the game creates it on first run)"),
        new ExpectedFile("REIIDEN.EXE", true, "executable"),
        new ExpectedFile("REIIDEN2.GRP", false, "image (PI variant)"),
        new ExpectedFile("REIIDEN3.GRP", false, "image (PI variant)"),
        new ExpectedFile("REIMU.MDT", false, "music"),
        new ExpectedFile("REYHINO.DAT", false, "high scores (not on the disk: the game creates it on first run)"),
        new ExpectedFile("REYHILU.DAT", false, "high scores (Lunatic rank; the disk ships it, the game keeps one REYHI<rank>.DAT per rank)"),
        new ExpectedFile("SHUGEN.MDT", false, "music"),
        new ExpectedFile("ST0.GRP", true, "image (PI variant)"),
        new ExpectedFile("ST0.MDT", false, "music"),
        new ExpectedFile("ST1.GRP", false, "image (PI variant)"),
        new ExpectedFile("ST1.MDT", false, "music"),
        new ExpectedFile("ST2.GRP", false, "image (PI variant)"),
        new ExpectedFile("ST2.MDT", false, "music"),
        new ExpectedFile("ST3.GRP", false, "image (PI variant)"),
        new ExpectedFile("ST3.MDT", false, "music"),
        new ExpectedFile("ST4.GRP", false, "image (PI variant)"),
        new ExpectedFile("ST4.MDT", false, "music"),
        new ExpectedFile("ST5.GRP", false, "image (PI variant)"),
        new ExpectedFile("ST5.MDT", false, "music"),
        new ExpectedFile("ST6.GRP", false, "image (PI variant)"),
        new ExpectedFile("ST6.MDT", false, "music"),
        new ExpectedFile("ST7.MDT", false, "music (only on the translated copy)"),
        new ExpectedFile("SYUGEN.MDT", false, "music"),
        new ExpectedFile("TENSI.MDT", false, "music"),
        new ExpectedFile("TOUHOU.DAT", false, "data"),
        new ExpectedFile("ZIGOKU.MDE", false, "music/SE"),
        new ExpectedFile("ZIPANGU.MDT", false, "music"),
        new ExpectedFile("ZUNSOFT.COM", false, "executable"),
        new ExpectedFile(ArchiveName, true, "data archive"),
    });

    /// <summary>The .GRP images shown by the cutscenes and title screens.</summary>
    public static readonly IReadOnlyList<string> CutsceneImages = new ReadOnlyCollection<string>(new[]
    {
        "CLEAR3.GRP", "ED1A.GRP", "ED1B.GRP", "ED1C.GRP", "ED1D.GRP", "ED1E.GRP",
        "ED2A.GRP", "ED3A.GRP", "ED3B.GRP", "ED4A.GRP", "ED5A.GRP", "ED5B.GRP", "ED5C.GRP",
        "ENDB_A.GRP", "ENDB_B.GRP", "ENDM_A.GRP", "GAME_O.GRP", "OP_WIN.GRP",
        "REIIDEN2.GRP", "REIIDEN3.GRP",
    });

    /// <summary>Executables whose text strings are read.</summary>
    public static readonly IReadOnlyList<string> TextExecutables = new ReadOnlyCollection<string>(new[]
    {
        "REIIDEN.EXE", "OP.EXE", "FUUIN.EXE",
    });

    /// <summary>Every entry of <see cref="ArchiveName"/>, in archive order.</summary>
    public static readonly IReadOnlyList<string> PackEntries = new ReadOnlyCollection<string>(new[]
    {
        "STAGE0.DAT", "STAGE1.DAT", "STAGE2.DAT", "STAGE3.DAT", "STAGE4.DAT", "STAGE5.DAT", "STAGE6.DAT", "STAGE7.DAT",
        "BOSS1.BOS", "BOSS1_2.BOS", "MIKO_AC.BOS", "MIKO_AC2.BOS", "BOSS1_3.BOS", "BOSS2.BOS", "BOSS3.BOS", "BOSS3_1.BOS",
        "BOSS3_2.BOS", "BOSS5.BOS", "BOSS5_2.BOS", "BOSS5_3.BOS", "BOSS6_1.BOS", "BOSS6_2.BOS", "BOSS6_3.BOS", "BOSS8_1.BOS",
        "BOSS8_E1.BOS", "BOSS8_E2.BOS", "TAMASII.BOS", "TAMASII2.BOS",
        "BOSS5_GR.GRC", "BOSS6GR1.GRC", "BOSS6GR2.GRC", "BOSS6GR3.GRC", "BOSS6GR4.GRC", "KUZI1.GRC", "KUZI2.GRC",
        "BOSS3_M.PTN", "MIKO.PTN", "NUMB.PTN", "STG.PTN", "STG_B.PTN", "TAMAYEN.PTN",
    });
}
