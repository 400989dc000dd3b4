using Th01.Assets.Formats;
using Th01.Assets.Model;

namespace Th01.Assets;

/// <summary>The game's data, read from its original archive.</summary>
/// <remarks>
/// Construct from the installed folder; the archive is read once, and every entry
/// is decoded on first request and then cached.
/// </remarks>
public sealed class GameAssets
{
    /// <summary>Stages per scene file; absolute stage = scene * 5 + index.</summary>
    public const int StagesPerScene = 5;

    private readonly IAssetSource _source;
    private readonly byte[] _archive;
    private readonly IReadOnlyList<PackEntry> _entries;
    /// <summary>
    /// Keys carry a kind prefix, so one name can be cached as different result types.
    /// </summary>
    private readonly Dictionary<string, object> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <param name="source">The game folder (or any <see cref="IAssetSource"/>).</param>
    /// <exception cref="FileNotFoundException">The archive is not in the folder.</exception>
    /// <exception cref="InvalidDataException">The archive is corrupt.</exception>
    public GameAssets(IAssetSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        if (!source.Exists(ExpectedFiles.ArchiveName))
        {
            throw new FileNotFoundException(
                $"The data archive '{ExpectedFiles.ArchiveName}' is not in the game folder.", ExpectedFiles.ArchiveName);
        }
        // The whole archive is kept in memory, so each entry read wraps its own MemoryStream over
        // it and shares no stream position or file handle.
        using (Stream stream = source.Open(ExpectedFiles.ArchiveName))
        using (MemoryStream copy = new MemoryStream())
        {
            stream.CopyTo(copy);
            _archive = copy.ToArray();
        }
        try
        {
            _entries = PackFile.Entries(new MemoryStream(_archive));
        }
        catch (InvalidDataException error)
        {
            throw new InvalidDataException(ExpectedFiles.ArchiveName + ": " + error.Message, error);
        }
    }

    /// <summary>Entries of the archive, in archive order.</summary>
    public IReadOnlyList<string> PackNames => _entries.Select(e => e.Name).ToList();

    /// <summary>One scene's stages, in file order.</summary>
    /// <param name="scene">0..9 (see <see cref="StagesPerScene"/>).</param>
    public IReadOnlyList<StageLayout> GetScene(int scene)
    {
        if (scene is < 0 or > 9)
        {
            throw new ArgumentOutOfRangeException(nameof(scene), "Scene must be 0..9.");
        }
        return Cached($"scene:{scene}", () =>
        {
            string name = $"STAGE{scene}.DAT";
            return Parse(name, FromPack(name), StageDat.Load);
        });
    }

    /// <summary>One stage of a scene, by its index in the scene.</summary>
    public StageLayout GetStage(int scene, int index)
    {
        IReadOnlyList<StageLayout> scene_stages = GetScene(scene);
        // The scene file decides how many stages it holds, so the bound comes from the parsed
        // list, not from StagesPerScene.
        if (index is < 0 || index >= scene_stages.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), $"STAGE{scene}.DAT has {scene_stages.Count} stage(s).");
        }
        return scene_stages[index];
    }

    /// <summary>Absolute stage number (scene * 5 + stage).</summary>
    public StageLayout GetStage(int stage)
    {
        if (stage < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stage));
        }
        // Example: stage 12 gives scene 2, index 2. Stages past 49 fail the scene check in
        // GetScene.
        return GetStage(stage / StagesPerScene, stage % StagesPerScene);
    }

    /// <summary>Stage texture (name as written in the stage file, with .PTN).</summary>
    public SpriteSheet GetPtn(string name) => CachedPack(name, ".PTN", PtnSprites.Load);

    /// <summary>Boss set (name as written in the stage file, with .BOS).</summary>
    public SpriteSheet GetBos(string name) => CachedPack(name, ".BOS", BosSprites.Load);

    /// <summary>Ending-scene set (name as written in the stage file, with .GRC).</summary>
    public SpriteSheet GetGrc(string name) => CachedPack(name, ".GRC", GrcSprites.Load);

    /// <summary>16-color image, by its file name in the game folder (.GRP).</summary>
    public IndexedImage GetGrp(string name) => Cached("grp:" + name, () =>
        Parse(name, FromFolder(name), data => GrpImage.Load(data)));

    /// <summary>16-color image with one color made see-through.</summary>
    public IndexedImageA GetGrpWithColorKey(string name, int colorKey = GrpImage.ColorKey) =>
        Cached($"grpkey:{name}:{colorKey}", () => GrpImage.WithColorKey(GetGrp(name), colorKey));

    /// <summary>Sprite sheets of a .GRZ image file.</summary>
    /// <param name="name">File name, e.g. "BOSS8.GRZ".</param>
    public IReadOnlyList<SpriteSheet> GetGrz(string name) => Cached("grz:" + name, () =>
        Parse(name, FromFolder(name), data => GrzImage.LoadGrz(data)));

    /// <summary>The first plane of MASK.GRF, read as an 80x66 image.</summary>
    public IndexedImageA GetHudMask() => Cached("grf:MASK", () =>
        Parse("MASK.GRF", FromFolder("MASK.GRF"), data => GrfImage.LoadFirstPlane(data, 80, 66)));

    /// <summary>Sprites embedded in a program's binary.</summary>
    public EmbeddedSprites GetEmbeddedSprites(string exeName = "REIIDEN.EXE") => Cached("exe:" + exeName, () =>
        EmbeddedSprites.Locate(FromFolder(exeName)));

    /// <summary>Text strings of a program, read from its binary.</summary>
    public CutsceneText GetExeText(string exeName = "REIIDEN.EXE") => Cached("text:" + exeName, () =>
        ExeText.Scan(exeName, FromFolder(exeName)));

    /// <summary>
    /// Named subtitle scenes of a program, resolved through the references to its
    /// strings (empty when the scan finds none).
    /// </summary>
    /// <param name="exeName">The program's file name.</param>
    public IReadOnlyList<CutsceneScene> GetCutsceneScenes(string exeName = "FUUIN.EXE") =>
        Cached("scenes:" + exeName, () =>
        {
            byte[] data = FromFolder(exeName);
            // GetExeText goes through the cache too, so the text scan is shared with its direct
            // callers.
            ExeStringRefs.Result? refs = ExeStringRefs.Scan(data, GetExeText(exeName).Runs);
            return refs is null
                ? Array.Empty<CutsceneScene>()
                : ExeStringRefs.Scenes(refs.Refs);
        });

    /// <summary>Raw bytes of one archive entry (not cached).</summary>
    public byte[] GetPackBytes(string name) => FromPack(name);

    private SpriteSheet CachedPack(string name, string extension, ParseFunc<SpriteSheet> parse)
    {
        // The extension check keeps one format's loader from parsing another's entry, since all
        // three share the pack: key prefix.
        if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"'{name}' is not a {extension} file.", nameof(name));
        }
        return Cached("pack:" + name, () => Parse(name, FromPack(name), parse));
    }

    private static T Parse<T>(string name, byte[] data, ParseFunc<T> parse)
    {
        try
        {
            return parse(data);
        }
        catch (InvalidDataException error)
        {
            // Adds the entry or file name to the parser's message; other exception types pass
            // through unchanged.
            throw new InvalidDataException(name + ": " + error.Message, error);
        }
    }

    private byte[] FromPack(string name)
    {
        PackEntry entry = _entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"'{name}' is not in the data archive.", name);
        try
        {
            return PackFile.Read(new MemoryStream(_archive), entry, PackFile.DefaultKey);
        }
        catch (InvalidDataException error)
        {
            throw new InvalidDataException(name + ": " + error.Message, error);
        }
    }

    private byte[] FromFolder(string name)
    {
        if (!_source.Exists(name))
        {
            throw new FileNotFoundException($"'{name}' is not in the game folder.", name);
        }
        using (Stream stream = _source.Open(name))
        using (MemoryStream copy = new MemoryStream())
        {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    private T Cached<T>(string key, Func<T> create)
    {
        // The lock is held while create runs, so each key is built at most once, even under
        // concurrent calls. Monitor locks are reentrant, so a factory that calls another cached
        // getter on the same thread does not deadlock, as GetGrpWithColorKey and GetCutsceneScenes
        // do.
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out object? value))
            {
                // Each key prefix is used with only one result type, so this cast holds.
                return (T)value;
            }
            // If create throws, nothing is stored and the next call tries again.
            T made = create();
            _cache[key] = made!;
            return made;
        }
    }

    /// <summary>
    /// The delegate exists because a span, being a ref struct, cannot be a Func type argument here.
    /// </summary>
    private delegate T ParseFunc<out T>(ReadOnlySpan<byte> data);
}
