namespace Th01.Platform.MonoGame.Launcher;

using System.IO;
using Th01.Assets;
using Th01.Assets.Config;
using Th01.Assets.Disk;
using Th01.Assets.Formats;
using Th01.Assets.Model;

/// <summary>What game, if any, the launcher has adopted, and how a pick becomes one.
/// <para>A picked path is checked, prepared into the user folder, remembered, and adopted.</para></summary>
public sealed class LauncherGameHost(string? userDir, IUserPrompt prompt,
    Func<string?>? developerPath = null) : IGameChooser
{
    private readonly GameLocator _locator = new(userDir, prompt, developerPath);
    /// <summary>
    /// The locator gets the caller's delegate as given. This field falls back to the configured
    /// game data path.
    /// </summary>
    private readonly Func<string?> _developerPath = developerPath ?? (() => GameDataConfig.Resolve());

    /// <summary>The folder of the adopted game.</summary>
    public string? DataPath { get; private set; }

    public LauncherGameInfo Current { get; private set; } = LauncherGameInfo.None;

    /// <summary>The game's own logo, read once when the folder is adopted; null when the image is
    /// absent, unreadable, or shows no logo.</summary>
    public LauncherLogo? Logo { get; private set; }

    /// <summary>The game to start with: the data argument, then the game argument, then the
    /// developer path, then whatever the last successful run left behind, quietly. A remembered
    /// state that no longer passes the check is not asked about.</summary>
    public GameChoice? Startup(string? dataArg, string? gameArg)
    {
        // The data argument is adopted in place: not prepared, not remembered, and reported as its
        // own origin.
        if (dataArg != null) { return Adopt(dataArg, dataArg); }
        // The game argument takes the full pick path, so it is checked, prepared and remembered.
        if (gameArg != null) { return ChoosePath(gameArg); }
        // A developer folder that exists but fails the check is returned as a refusal; the
        // remembered state is not tried.
        if (_developerPath() is { } developer && Directory.Exists(developer))
        {
            return Adopt(developer, developer);
        }

        if (this._locator.LoadState() is { } state && Directory.Exists(state.DataPath))
        {
            // The remembered source, not the prepared folder, is reported as the origin.
            GameChoice stale = Adopt(state.DataPath, state.Source);
            // A remembered state that fails the check yields null, so startup shows no error for
            // it.
            if (stale.Game != null) { return stale; }
        }

        return null;
    }

    /// <summary>Show the standard picker and adopt what it gives back (null on cancel).</summary>
    public GameChoice? Choose()
    {
        string? picked = prompt.PickGameFile();
        return picked == null ? null : this.ChoosePath(picked);
    }

    /// <summary>Check <paramref name="picked"/>, prepare it into the user folder, remember it, and
    /// adopt the prepared folder. A failed check is refused with its first error; a failed
    /// preparation is reported as <see cref="GameProblemCode.BadSize"/>.</summary>
    public GameChoice ChoosePath(string picked)
    {
        // The picked source is checked before anything is copied. The same report is passed on to
        // Adopt, so the prepared folder is not inspected again.
        GameDataReport report = GameDataCheck.Inspect(picked);
        if (!report.Valid) { return Refuse(report); }

        string prepared;
        try
        { prepared = GameInstaller.Prepare(picked, userDir); }
        catch (GameFileException)
        { return new(Game: null, GameProblemCode.BadSize); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new(Game: null, GameProblemCode.BadSize); }

        // A full path, so the remembered source does not depend on the working directory.
        string sourceHandle = Path.GetFullPath(picked);
        // State is saved only after preparation succeeds.
        this._locator.SaveState(new(sourceHandle, prepared));
        return this.Adopt(prepared, sourceHandle, report);
    }

    /// <summary>Adopt <paramref name="folder"/>, reporting <paramref name="origin"/> as the source.
    /// <paramref name="report"/> reuses a check the caller already ran.</summary>
    private GameChoice Adopt(string folder, string origin, GameDataReport? report = null)
    {
        report ??= GameDataCheck.Inspect(folder);
        // A refusal leaves DataPath, Current and Logo from the previous adoption unchanged.
        if (!report.Valid) { return Refuse(report); }
        this.DataPath = folder;
        this.Current = new(origin, Valid: true, report.Edition switch
        {
            GameEdition.Japanese => GameVersion.Japanese,
            GameEdition.Translated => GameVersion.Translated,
            _ => GameVersion.Unknown,
        });
        // A missing or unreadable logo only leaves Logo null; it never refuses the game.
        this.Logo = LauncherLogo.TryLoad(new FolderAssetSource(folder));
        return new(this.Current, Logo: this.Logo);
    }

    /// <summary>
    /// The first problem flagged as an error supplies both code and file. With no error flagged,
    /// the code is MissingFile and the file null.
    /// </summary>
    private static GameChoice Refuse(GameDataReport report) =>
        new(Game: null, report.Problems.FirstOrDefault(p => p.IsError)?.Code ?? GameProblemCode.MissingFile,
            ErrorFile: report.Problems.FirstOrDefault(p => p.IsError)?.File);
}

/// <summary>The game's title logo: the letter pixels inside a search rectangle of the title image,
/// cropped to their bounding box and drawn at <see cref="Scale"/> times their size.</summary>
public sealed class LauncherLogo
{
    /// <summary>Image coordinates of the search rectangle.</summary>
    public const int SearchX = 96;
    public const int SearchY = 80;
    public const int SearchWidth = 448;
    public const int SearchHeight = 130;

    /// <summary>The logo is drawn at twice its native size.</summary>
    public const int Scale = 2;

    /// <summary>The title image the logo is read from.</summary>
    public const string FileName = "REIIDEN3.GRP";

    private LauncherLogo(int width, int height, uint[] pixels)
    {
        this.Width = width;
        this.Height = height;
        this.Pixels = pixels;
    }

    public int Width { get; }

    public int Height { get; }

    public uint[] Pixels { get; }

    public int DrawnWidth => this.Width * Scale;

    public int DrawnHeight => this.Height * Scale;

    /// <summary>Tight bounding box of the letter pixels, read out of the index plane against the
    /// image's palette (or <paramref name="paletteOverride"/> where the image has none).
    /// <c>null</c> when there is no palette or there are no letters there.</summary>
    public static LauncherLogo? FromImage(IndexedImage image,
        Palette4? paletteOverride = null)
    {
        Palette4? palette = image.Palette ?? paletteOverride;
        if (palette == null) { return null; }

        // Left edge of the search. Every bound is clamped to the image, so a small image narrows
        // the search, and one no wider than SearchX finds nothing.
        int left = Math.Min(SearchX, image.Width);
        int top = Math.Min(SearchY, image.Height);
        int right = Math.Min(SearchX + SearchWidth, image.Width);
        int bottom = Math.Min(SearchY + SearchHeight, image.Height);
        // Sentinels: x1 stays -1 when no letter pixel turns up.
        int x0 = int.MaxValue;
        int y0 = int.MaxValue;
        int x1 = -1;
        int y1 = -1;
        for (int y = top; y < bottom; y++)
        {
            for (int x = left; x < right; x++)
            {
                if (!IsLetter(palette, image.Pixels[(y * image.Width) + x]))
                {
                    continue;
                }

                x0 = Math.Min(x0, x);
                x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y);
                y1 = Math.Max(y1, y);
            }
        }

        if (x1 < 0) { return null; }
        // Inclusive bounds: letters spanning x 100 through 539 give a width of 440.
        int width = x1 - x0 + 1;
        int height = y1 - y0 + 1;
        // Non-letter pixels stay 0, which Draw skips. Letter pixels carry a 0xFF alpha byte, so
        // they are never 0.
        uint[] pixels = new uint[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                byte i = image.Pixels[((y0 + y) * image.Width) + x0 + x];
                if (!IsLetter(palette, i))
                {
                    continue;
                }

                var (r, g, b) = palette.ToRgb888(i);
                pixels[(y * width) + x] = 0xFF000000u | ((uint)r << 16) | ((uint)g << 8) | b;
            }
        }

        return new(width, height, pixels);
    }

    /// <summary>Whether <paramref name="index"/>'s colour is a letter of the logo: a neutral grey,
    /// each channel within two counts of the others, not black and at least 6 bright.</summary>
    private static bool IsLetter(Palette4 p, byte index)
    {
        (byte r, byte g, byte b) = p[index & 0xF];
        // Channels within two of each other and hi of at least 6 count as a letter: (7, 7, 8)
        // passes, (5, 5, 5) is too dark and (9, 6, 6) too coloured.
        if (r == 0 && g == 0 && b == 0) { return false; }
        int hi = Math.Max(r, Math.Max(g, b));
        int lo = Math.Min(r, Math.Min(g, b));

        return hi - lo <= 2 && hi >= 6;
    }

    public static LauncherLogo? TryLoad(IAssetSource assets)
    {
        try
        {
            if (!assets.Exists(FileName)) { return null; }
            using Stream stream = assets.Open(FileName);
            // No palette override is passed, so an image without its own palette yields null.
            return LauncherLogo.FromImage(GrpImage.Load(stream));
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IOException
            or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Draw(LauncherCanvas canvas, int x, int y)
    {
        for (int i = 0; i < this.Height; i++)
        {
            for (int j = 0; j < this.Width; j++)
            {
                uint px = this.Pixels[(i * this.Width) + j];
                // Each logo pixel becomes a Scale-by-Scale block, and zero entries leave the
                // canvas showing through.
                if (px != 0) { canvas.FillRect(x + (j * Scale), y + (i * Scale), Scale, Scale, px); }
            }
        }
    }
}
