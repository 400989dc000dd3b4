using Th01.Core.Game;

namespace Th01.Platform.MonoGame;

/// <summary>Where the ranking board of each Rank is kept.</summary>
public interface IScoreStore
{
    /// <summary>The rank's board, or the default board when none is kept.</summary>
    HiScoreTable Load(Rank rank);

    /// <summary>Keeps the rank's board.</summary>
    void Save(Rank rank, HiScoreTable table);
}
