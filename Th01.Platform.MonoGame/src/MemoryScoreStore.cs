using Th01.Core.Game;

namespace Th01.Platform.MonoGame;

/// <summary>
/// An in-memory score store that persists nothing.
/// </summary>
public sealed class MemoryScoreStore : IScoreStore
{
    /// <summary>The default table.</summary>
    /// <param name="rank">The rank.</param>
    public HiScoreTable Load(Rank rank) =>
        ScoreConvert.FromFile(Th01.Assets.Formats.ScoreFileIO.CreateDefault());

    /// <summary>Nothing is persisted.</summary>
    /// <param name="rank">The rank.</param>
    /// <param name="table">The table.</param>
    public void Save(Rank rank, HiScoreTable table)
    {
    }
}
