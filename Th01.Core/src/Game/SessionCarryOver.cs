/*
 * Holds the player state passed from one session to the next as init-only properties; unless set,
 * ExtendNext starts at 1, PlayerLeft at the playfield's start position and BonusPerStage at null.
 */
using System.Runtime.CompilerServices;

namespace Th01.Core.Game;

/// <summary>
/// Player state carried across sessions.
/// </summary>
public sealed record SessionCarryOver
{
    public uint Score { get; init; }
    public int RemLives { get; init; }
    public int RemBombs { get; init; }
    public ushort PointValue { get; init; }
    public int PelletSpeed { get; init; }
    public int ExtendNext { get; init; } = 1;
    public byte CardFlipCycle { get; init; }
    public long OrbVelocityYBits { get; init; }
    public uint FrameRand { get; init; }
    public int PlayerLeft { get; init; } = Playfield.PlayerLeftStart;
    public uint[] BonusPerStage { get; init; }
    public int RouteChosen { get; init; }
}
