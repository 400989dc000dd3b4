using Th01.Core.Game;

namespace Th01.Platform.MonoGame;

/// <summary>Sets up one stage of a run for the game flow.</summary>
public interface IStageProvider
{
    /// <summary>
    /// The session of stage <paramref name="stageId"/> on <paramref name="route"/>, its options made
    /// from the stage's setup by <paramref name="makeOptions"/>.
    /// </summary>
    GameStart Create(int stageId, int route, Func<StageSetup, GameOptions> makeOptions);
}
