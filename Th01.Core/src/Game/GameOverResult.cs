/*
 * Snapshot of a finished game, used to build the options for continuing from a given stage with
 * score and point value reset to zero and lives set to the extra credit lives plus 2.
 */
namespace Th01.Core.Game;

public sealed record GameOverResult(
    uint Score,
    int StageNum,
    ScoreRoute Route,
    Rank Rank,
    int PelletSpeed,
    uint FrameRand)
{
    public int RegistStage => StageNum;

    public GameOptions ContinueOptions(StageSetup stage, int creditLivesExtra, bool entrance = false)
    {
        // Continuing slows pellets: 0 becomes -2, -4 becomes -9, and -12 gives -17, which is
        // clamped to -15.
        int speed = PelletSpeed > -2 ? -2 : PelletSpeed - 5;
        if (speed < -15) speed = -15;

        return new GameOptions
        {
            FrameRand = FrameRand,
            Rank = Rank,
            Lives = creditLivesExtra + 2,
            Bombs = 1,
            Score = 0,
            PointValue = 0,
            PelletSpeed = speed,
            Stage = stage,
            Entrance = entrance
        };
    }
}
