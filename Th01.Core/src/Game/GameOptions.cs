/*
 * Immutable starting values that the GameWorld constructor copies into its fields; when CarryOver
 * is set, its values replace score, lives, bombs, point value, pellet speed and the random seed.
 */
namespace Th01.Core.Game;

public sealed record GameOptions
{
    public uint FrameRand { get; init; }
    public Rank Rank { get; init; } = Rank.Normal;
    public int Lives { get; init; } = 4;
    public int Bombs { get; init; } = 1;
    public uint Score { get; init; }
    public uint HiScore { get; init; }
    public ushort PointValue { get; init; }
    public int PelletSpeed { get; init; } = -4;
    public StageSetup? Stage { get; init; }
    public bool Entrance { get; init; }
    public SessionCarryOver? CarryOver { get; init; }
}
