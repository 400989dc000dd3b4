using System.Linq;
using Th01.Assets;
using Th01.Assets.Formats;
using Th01.Assets.Model;
using Th01.Assets.Text;
using Th01.Core.Audio;
using Th01.Core.Game;
using Th01.Core.Graphics;
using Th01.Core.Sim;

namespace Th01.Platform.MonoGame;

/// <summary>
/// Builds a <see cref="GameSession"/> over real game assets: the archive's sprite sheets →
/// <c>IGameArt</c>, the stage's background picture, and <c>STAGE?.DAT</c> → <c>StageSetup</c>.
/// </summary>
public sealed class SessionFactory
{
    /// <summary>
    /// The boss frame archive, read lazily: it is registered only when the data folder carries it.
    /// </summary>
    public const string BossGrz = "BOSS8.GRZ";

    private readonly IAssetSource _assets;
    private readonly int _stageId, _route;
    private readonly IFontSource? _font;
    private UiTexts? _texts;
    private readonly MissingArtLog? _log;
    private readonly ISoundSink? _sound;
    private readonly VisualOptions? _visuals;

    public SessionFactory(IAssetSource assets, int stageId = 0, int route = 0, IFontSource? font = null, MissingArtLog? log = null,
        ISoundSink? sound = null, VisualOptions? visuals = null)
    {
        _visuals = visuals;
        // With ids 0..19 and routes 0..1, SceneId stays within 0..6, matching ST0–ST6 and
        // STAGE0–STAGE6.
        if (stageId is < 0 or >= 20) throw new ArgumentOutOfRangeException(nameof(stageId), "Stage must be 0..19.");
        // The route is added directly to the scene id, so only 0 and 1 are valid.
        if (route is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(route), "Route must be 0 (Makai) or 1 (Jigoku).");
        _assets = assets; _font = font; _sound = sound; _log = log; _stageId = stageId; _route = route;
    }

    /// <summary>
    /// The stage scene a run's DAT comes from: 0 for stages 1–5, then 1–2 for 6–10, 3–4
    /// for 11–15, 5–6 for 16–20. Stage 5 keeps STAGE0.DAT on both routes.
    /// </summary>
    public static int SceneId(int stageId, int route) => stageId < 5 ? 0 : stageId / 5 * 2 - 1 + route;

    /// <summary>
    /// The stage's background picture: the boss pictures for stages 5, 10, 15 and 20,
    /// else ST0–ST6 by scene id.
    /// </summary>
    public static string BackgroundFile(int stageId, int route, int scene) => stageId switch
    {
        4 => "BOSS1.GRP",
        9 => route == 0 ? "BOSS2.GRP" : "BOSS3.GRP",
        14 => route == 1 ? "BOSS4.GRP" : "BOSS5.GRP",
        19 => route == 1 ? "BOSS8_A1.GRP" : "BOSS6_A1.GRP",
        _ => $"ST{scene}.GRP",
    };

    /// <summary>A stage's layout → the engine's setup (the grids copied).</summary>
    public static StageSetup ToStageSetup(StageLayout layout, int stageId, int route)
    {
        // Both grids are fixed at 10×20. Array.Copy moves the first 200 elements in row-major
        // order, so the layout's grids must hold at least that many. The copies keep the session
        // from changing the loaded layout.
        var cards = new bool[10, 20];
        var obstacles = new byte[10, 20];
        Array.Copy(layout.Cards, cards, cards.Length);
        Array.Copy(layout.Obstacles, obstacles, obstacles.Length);
        return new StageSetup { StageId = stageId, Route = route, Cards = cards, Obstacles = obstacles };
    }

    /// <summary>The stage's session and its art, with the frame noise at zero.</summary>
    public GameStart Create() => Create(s => new GameOptions { Stage = s, FrameRand = 0 });

    /// <summary>
    /// Like <see cref="Create()"/>, but the caller builds the option bag from the stage setup
    /// this provider loads.
    /// </summary>
    public GameStart Create(Func<StageSetup, GameOptions> makeOptions)
    {
        // Worked example: stage id 6 on route 1 gives 6 / 5 * 2 - 1 + 1 = 2. Stage id 19 on route
        // 0 gives 5, and any id below 5 gives 0.
        var scene = SceneId(_stageId, _route);
        var layouts = LoadStageDat(scene);
        // Each DAT covers five consecutive stages, so the slot is the stage's place in that group.
        // A DAT with fewer layouts fails here rather than during play.
        var slot = _stageId % 5;
        if (slot >= layouts.Count)
            throw new InvalidOperationException($"STAGE{scene}.DAT has {layouts.Count} stage(s) but stage {_stageId + 1} was asked for.");
        var setup = ToStageSetup(layouts[slot], _stageId, _route);

        // Each Create builds a fresh art set; only the UI strings are shared across sessions from
        // this factory.
        var art = new GameAssetArt(_log);
        RegisterSheets(art);
        RegisterEmbedded(art);
        RegisterHudMask(art);
        RegisterResultsPicture(art);
        RegisterBossPictures(art);
        var background = BackgroundFile(_stageId, _route, scene);
        // A missing background is not an error; the session starts with none set.
        if (_assets.Exists(background))
            art.SetBackground(Load(background, GrpImage.Load));
        // The UI strings are loaded once and reused by every session this factory creates.
        _texts ??= UiTextLoader.Load(_assets);
        return new GameStart(new GameSession(makeOptions(setup), _sound, art, _font, _texts, _visuals), art);
    }

    // The prefab sprite sheets read from the game's own executable.
    public static readonly string[] EmbeddedSheetNames =
    [
        "pellet", "pellet_c", "laser_s", "bonusbox", "pillar", "shape8x8",
        "leaf_s", "leaf_l", "leaf_r", "ileave_m",
        "mousecur",
    ];

    public static readonly string[] OpaquePictureNames =
    [
        "BOSS7_D1.GRP", "BOSS8_A1.GRP", "BOSS6_A.GRP", "BOSS6_A1.GRP", "BOSS6_A2.GRP", "BOSS6_A3.GRP",
        "BOSS6_A4.GRP", "BOSS6_A5.GRP", "BOSS6_A6.GRP", "BOSS6_H.GRP", "BOSS6_L.GRP",
    ];

    public static readonly string[] KeyedPictureNames =
    [
        "BOSS8_D1.GRP", "BOSS8_D2.GRP", "BOSS8_D3.GRP", "BOSS8_D4.GRP",
    ];

    private void RegisterSheets(GameAssetArt art)
    {
        // Open the archive only when the data folder contains it.
        const string pack = ExpectedFiles.ArchiveName;
        if (!_assets.Exists(pack)) return;
        // The lambdas capture this instance, so each sheet is decoded through it on first use,
        // after this method has returned.
        var gameAssets = new GameAssets(_assets);
        // Every PTN, BOS and GRC entry of the archive becomes a lazy sheet, decoded on first use.
        foreach (var name in gameAssets.PackNames)
            if (name.EndsWith(".PTN", System.StringComparison.OrdinalIgnoreCase))
                art.AddLazySheet(name, () => gameAssets.GetPtn(name));
            else if (name.EndsWith(".BOS", System.StringComparison.OrdinalIgnoreCase))
                art.AddLazySheet(name, () => gameAssets.GetBos(name));
            else if (name.EndsWith(".GRC", System.StringComparison.OrdinalIgnoreCase))
                art.AddLazySheet(name, () => gameAssets.GetGrc(name));
    }

    /// <summary>The HUD mask picture as a lazy one-frame sheet.</summary>
    private void RegisterHudMask(GameAssetArt art)
    {
        if (!_assets.Exists("MASK.GRF")) return;
        var gameAssets = new GameAssets(_assets);
        art.AddLazySheet("mask", () => new SpriteSheet([gameAssets.GetHudMask()]));
    }

    /// <summary>
    /// The results screen's picture, CLEAR3.GRP, as a lazy one-frame sheet drawn fully opaque.
    /// </summary>
    private void RegisterResultsPicture(GameAssetArt art)
    {
        if (!_assets.Exists("CLEAR3.GRP")) return;
        art.AddLazySheet("CLEAR3.GRP", () =>
        {
            var clear = Load("CLEAR3.GRP", GrpImage.Load);
            // Every alpha is 1, so even colour-15 pixels are drawn, unlike the keyed pictures.
            return new SpriteSheet([new IndexedImageA(clear.Width, clear.Height, clear.Pixels,
                Enumerable.Repeat((byte)1, clear.Pixels.Length).ToArray(), clear.Palette)]);
        });
    }

    /// <summary>The opaque boss pictures and keyed cards, plus the frame sheet of BOSS8.GRZ.</summary>
    public void RegisterBossPictures(GameAssetArt art)
    {
        // Absent files are skipped without error. A malformed one fails only when its sheet is
        // first used, reported by Load with the file name.
        foreach (var name in OpaquePictureNames)
            if (_assets.Exists(name))
                art.AddLazySheet(name, () => OpaqueSheet(Load(name, GrpImage.Load)));
        foreach (var name in KeyedPictureNames)
            if (_assets.Exists(name))
                art.AddLazySheet(name, () => KeyedSheet(Load(name, GrpImage.Load)));
        if (_assets.Exists(BossGrz))
            art.AddLazySheet(BossGrz, () => GrzFrames(Load(BossGrz, s =>
            {
                // LoadGrz takes a byte array, so the whole stream is buffered first.
                using var ms = new MemoryStream(); s.CopyTo(ms);
                return GrzImage.LoadGrz(ms.ToArray());
            })));
    }

    /// <summary>A full background picture: every pixel is real, so the art stays opaque.</summary>
    public static SpriteSheet OpaqueSheet(IndexedImage img) =>
        new([new IndexedImageA(img.Width, img.Height, img.Pixels, Enumerable.Repeat((byte)1, img.Pixels.Length).ToArray(), img.Palette)]);

    /// <summary>A picture whose colour-15 pixels are transparent.</summary>
    public static SpriteSheet KeyedSheet(IndexedImage img) =>
        new([GrpImage.WithColorKey(img, 15)]);

    /// <summary>A boss's frames: flatten the sheets' frames in order.</summary>
    public static SpriteSheet GrzFrames(IReadOnlyList<SpriteSheet> images) =>
        new(images.SelectMany(i => i.Frames).ToList());

    /// <summary>
    /// The prefab sprites read from REIIDEN.EXE, each as a lazy sheet; a name the executable
    /// does not carry fails when the sheet is first used. The pellet sheet is repacked into its cells.
    /// </summary>
    private void RegisterEmbedded(GameAssetArt art)
    {
        if (!_assets.Exists("REIIDEN.EXE")) return;
        var gameAssets = new GameAssets(_assets);
        foreach (var name in EmbeddedSheetNames)
            art.AddLazySheet(name, () =>
            {
                // This runs on the sheet's first use, so a name missing from the executable throws
                // then, not at registration.
                var sprites = gameAssets.GetEmbeddedSprites("REIIDEN.EXE");
                if (!sprites.Has(name))
                    throw new FileNotFoundException($"{name} was not found inside REIIDEN.EXE.");
                var raw = sprites.Get(name);
                return name == "pellet" ? PelletCells(raw) : raw;
            });
    }

    /// <summary>
    /// The pellet sheet's 24 frames of 16×8 are three 8×8 cells at eight shifts apiece: the
    /// unshifted frame of each cell, cut to its left 8×8, becomes one frame of the result.
    /// </summary>
    public static SpriteSheet PelletCells(SpriteSheet raw)
    {
        // This check guards the indexing below, which assumes exactly three groups of eight 16×8
        // frames.
        if (raw.Frames.Count != 24 || raw.FrameWidth != 16 || raw.FrameHeight != 8)
            throw new InvalidDataException("The pellet table does not have the expected 3 cells x 8 shifts of 16x8.");
        var cells = new List<IndexedImageA>(3);
        for (int cell = 0; cell < 3; cell++)
        {
            // Frames 0, 8 and 16 are the unshifted frame of each cell.
            var shifted = raw.Frames[cell * 8];
            var pixels = new byte[8 * 8];
            for (int row = 0; row < 8; row++)
                Array.Copy(shifted.Pixels, row * 16, pixels, row * 8, 8);
            // The cloned pixel array doubles as the alpha mask, so colour-0 pixels get alpha 0 and
            // every other pixel a non-zero alpha. Cloning keeps the two arrays unshared.
            cells.Add(new IndexedImageA(8, 8, pixels, (byte[])pixels.Clone()));
        }
        return new SpriteSheet(cells);
    }

    /// <summary>
    /// All stages of the scene: the loose <c>STAGE%d.DAT</c> in the data folder, and the
    /// archive's entry only when that file is absent.
    /// </summary>
    private IReadOnlyList<StageLayout> LoadStageDat(int scene)
    {
        const string pack = ExpectedFiles.ArchiveName;
        var name = $"STAGE{scene}.DAT";
        byte[] body;
        // A loose file in the data folder takes precedence over the archive's entry.
        if (_assets.Exists(name))
        {
            body = Load(name, s =>
            {
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            });
        }
        else if (_assets.Exists(pack))
        {
            // The archive stream is closed when this branch ends, after the entry's bytes have
            // been read.
            using var archive = _assets.Open(pack);
            try
            {
                body = PackFile.Read(archive, name, 118);
            }
            catch (FileNotFoundException)
            {
                throw new FileNotFoundException($"'{name}' is not in '{pack}'. Is the data folder from a different version?");
            }
        }
        else
        {
            throw new FileNotFoundException($"Neither {name} nor the archive '{pack}' was found in the game data folder.");
        }
        return StageDat.Load(body);
    }

    /// <summary>
    /// Only malformed-data errors are rewrapped with the file name, keeping the original as the
    /// inner exception. A missing file or other I/O error passes through unchanged.
    /// </summary>
    private T Load<T>(string name, Func<Stream, T> read)
    {
        try
        {
            using var src = _assets.Open(name);
            return read(src);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
        {
            throw new InvalidDataException($"{name} could not be read: {ex.Message}", ex);
        }
    }
}
