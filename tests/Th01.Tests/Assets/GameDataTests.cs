/*
 * Tests the game-data check, the disk-image install and each asset loader against data written by
 * SyntheticData into a temporary folder. Each test builds a folder or an .hdi image, then checks
 * it with GameDataCheck.Inspect, extracts it with GameInstaller.Prepare, or reads it through
 * GameAssets over a FolderAssetSource. The folder is made when the class is constructed and
 * deleted in Dispose. xUnit makes a new instance for each test, so no test sees another's files.
 */
using Th01.Assets;
using Th01.Assets.Disk;
using Th01.Tests.Synthetic;

namespace Th01.Tests.Assets;

/// <summary>The data check, the .hdi install and the format loaders, over synthetic data.</summary>
public sealed class GameDataTests : IDisposable
{
    private readonly string _temp = SyntheticData.TempFolder();

    /// <summary>
    /// Recursive, because the tests leave subfolders such as "game" and "cache" under the temporary
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public void A_complete_folder_and_its_disk_image_pass_the_check()
    {
        string folder = SyntheticData.WriteDataFolder(Path.Combine(_temp, "game"));

        GameDataReport report = GameDataCheck.Inspect(folder);
        Assert.True(report.Valid);
        Assert.False(report.FromDiskImage);
        // A plain folder is valid and reports four essential files found.
        Assert.Equal(4, report.EssentialFilesFound.Count);

        GameDataReport image = GameDataCheck.Inspect(SyntheticData.WriteHdi(Path.Combine(_temp, "game.hdi"), folder));
        Assert.True(image.Valid);
        Assert.True(image.FromDiskImage);
        // The image built from the same folder is still valid, so EditionUnknown is a warning: it
        // is the only problem the image reports.
        Assert.Equal(GameProblemCode.EditionUnknown, Assert.Single(image.Problems).Code);
    }

    [Fact]
    public void Prepare_extracts_a_disk_image_into_a_folder_that_passes_the_check()
    {
        string folder = SyntheticData.WriteDataFolder(Path.Combine(_temp, "game"));
        string hdi = SyntheticData.WriteHdi(Path.Combine(_temp, "game.hdi"), folder);

        string prepared = GameInstaller.Prepare(hdi, Path.Combine(_temp, "cache"));

        // Prepare extracts into a "data" subfolder of the given cache folder and returns that
        // path.
        Assert.Equal(Path.Combine(_temp, "cache", "data"), prepared);
        Assert.True(GameDataCheck.Inspect(prepared).Valid);
        // The extracted archive must match the source byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, ExpectedFiles.ArchiveName)),
            File.ReadAllBytes(Path.Combine(prepared, ExpectedFiles.ArchiveName)));
    }

    [Fact]
    public void Each_format_loads_through_GameAssets()
    {
        // Here the data folder is the temporary folder itself, not a subfolder.
        var assets = new GameAssets(new FolderAssetSource(SyntheticData.WriteDataFolder(_temp)));

        Assert.Equal(5, assets.GetScene(0).Count);
        Assert.True(assets.GetStage(7).Cards[0, 0]);
        Assert.False(assets.GetStage(7).Cards[0, 1]);
        Assert.Equal(4, assets.GetPtn("MIKO.PTN").Frames.Count);
        Assert.Equal(32, assets.GetBos("BOSS1.BOS").FrameWidth);
        Assert.Equal(32, assets.GetGrc("KUZI1.GRC").FrameHeight);
        var grp = assets.GetGrp("ST0.GRP");
        Assert.Equal((640, 400), (grp.Width, grp.Height));
        Assert.All(grp.Pixels, static p => Assert.Equal(0, p));
    }

    [Fact]
    public void A_run_in_the_GRF_and_GRX_streams_covers_its_count_of_positions()
    {
        // MASK.GRF, control byte 0xAA: a run of three 0xFF bytes, then the literal 0x0F.
        byte[] grf = [.. "HGRF"u8, 0, 0xAA, .. new byte[58], 0xAA, 3, 0xFF, 0x0F];
        // One GRX frame: a run of two drawn positions, one more drawn, then an empty one; the
        // planar stream holds exactly the three positions' bytes.
        byte[] grx = [.. "HGRX"u8, 1, 0, 0, 0, 4, 0, 12, 0, 0, 0, 0, 0, .. new byte[48], 1, 2, 0, 0, 2, .. new byte[12]];
        // The GRZ is a header and padding followed by the whole GRX above, so the GRX frame is
        // read through the GRZ loader.
        byte[] grz = [.. "HGRZ"u8, 1, 0, 0, 0, 96, 0, 0, 0, .. new byte[84], .. grx];
        var files = SyntheticData.DataFiles();
        (files["MASK.GRF"], files["TEST.GRZ"]) = (grf, grz);
        // Only the two entries replaced above differ from the default synthetic file set.
        var assets = new GameAssets(new FolderAssetSource(SyntheticData.WriteFolder(_temp, files)));

        var mask = assets.GetHudMask();
        // These checks sample the alpha values near where each run ends.
        Assert.Equal(1, mask.Alpha[23]);
        Assert.Equal(0, mask.Alpha[24]);
        Assert.Equal(1, mask.Alpha[28]);
        var frame = Assert.Single(Assert.Single(assets.GetGrz("TEST.GRZ")).Frames);
        Assert.Equal(1, frame.Alpha[23]);
        Assert.Equal(0, frame.Alpha[24]);
    }

    [Fact]
    public void The_problems_the_launcher_shows_carry_their_codes()
    {
        var files = SyntheticData.DataFiles();
        // With the executable removed, the first reported problem is MissingFile, naming that
        // file.
        files.Remove("REIIDEN.EXE");
        GameProblem missing = GameDataCheck.Inspect(SyntheticData.WriteFolder(Path.Combine(_temp, "a"), files)).Problems[0];
        Assert.Equal((GameProblemCode.MissingFile, "REIIDEN.EXE"), (missing.Code, missing.File));

        var entries = SyntheticData.ArchiveEntries();
        // The archive is rebuilt without this entry, so every file is present but the archive is
        // incomplete.
        entries.Remove("MIKO.PTN");
        var report = GameDataCheck.Inspect(SyntheticData.WriteFolder(Path.Combine(_temp, "b"), SyntheticData.DataFiles(entries)));
        Assert.Equal((GameProblemCode.ArchiveEntryMissing, "MIKO.PTN"), (report.Problems[0].Code, report.Problems[0].File));

        string bad = Path.Combine(_temp, "bad.hdi");
        // A file of zero bytes stands in for an image whose format is not recognised.
        File.WriteAllBytes(bad, new byte[4096]);
        Assert.Equal(GameProblemCode.DiskImageUnrecognized, GameDataCheck.Inspect(bad).Problems[0].Code);
        // Prepare throws for the same file instead of returning a folder.
        Assert.Throws<GameFileException>(() => GameInstaller.Prepare(bad, _temp));
    }
}
