using Th01.Assets;
using Th01.Core.Audio;
using Th01.Core.Game;
using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

/// <summary>
/// The game-side <see cref="IStageProvider"/>: a stage set up from real assets by a
/// <see cref="SessionFactory"/> — the sprite sheets as <see cref="IGameArt"/>, the stage background,
/// and the stage's layout from <c>STAGE{scene}.DAT</c> (the scene chosen by <see cref="SessionFactory.SceneId"/>).
/// </summary>
public sealed class AssetStageProvider(IAssetSource assets, IFontSource? font = null, MissingArtLog? log = null, ISoundSink? sound = null,
    VisualOptions? visuals = null) : IStageProvider
{
    /// <summary>
    /// A new factory per call means its UI-text cache is never reused, so every stage start reloads
    /// the UI strings.
    /// </summary>
    public GameStart Create(int stageId, int route, Func<StageSetup, GameOptions> makeOptions)
        => new SessionFactory(assets, stageId, route, font, log, sound, visuals).Create(makeOptions);
}
