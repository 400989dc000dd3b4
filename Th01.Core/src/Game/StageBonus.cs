namespace Th01.Core.Game;

/// <summary>
/// Stage clear bonus. Stores the capped bonus items and their score total.
/// </summary>
public readonly record struct StageBonus(int Time, int CardCombo, int Resources, int StageNumber, uint Total)
{
    /// <summary>
    /// Per-item cap applied by Clamp. The stage term in ComputeTotle is not clamped to this; it has
    /// its own cap.
    /// </summary>
    private const int Max = 6553;

    /// <summary>
    /// Caps each item and converts to a score total: the timer bonus is <c>timerValue * 5</c>,
    /// the card combo is <c>cardComboMax * 200</c>, resources are <c>lives*500 + bombs*200</c>,
    /// each clamped at 6553. The stage term is <c>stageNum * 1000</c>, capped at 65530.
    /// The total is ten times the sum of all terms.
    /// </summary>
    public static StageBonus ComputeTotle(
        int stageNum,
        int timerValue,
        int cardComboMax,
        int lives,
        int bombs
    )
    {
        // Clamp only limits from above, so negative inputs pass through unchanged. Example: timer
        // 1000 gives 5000, and timer 2000 gives 10000, which is clamped to 6553.
        int TClamped = Clamp(timerValue * 5);
        int CardClamped = Clamp(cardComboMax * 200);
        int ResClamped = Clamp((lives * 500) + (bombs * 200));
        int StageClamped = Math.Min(stageNum * 1000, 0xFFFA);

        // Example: stage 3, timer 1000, combo 20, 2 lives and 1 bomb give 5000 + 4000 + 1200 +
        // 3000 = 13200, so the total is 132000.
        return new StageBonus(
            TClamped,
            CardClamped,
            ResClamped,
            StageClamped,
            (uint)(TClamped + CardClamped + ResClamped + StageClamped) * 10
        );
    }

    private static int Clamp(int v) => Math.Min(v, Max);

    /// <summary>
    /// The sound steps for the clear bonus count-up. Every displayed digit adds 10 plus the digit:
    /// Time, CardCombo and Resources 4 digits each followed by a 0, the stage bonus 4 digits
    /// followed by two 0s, and the total 6 digits.
    /// </summary>
    public int TotleSoundSteps()
    {
        // 27 digits are counted and each adds 10 to 19, so the result is at least 270.
        int steps = 0;

        // The % 10 keeps each step in 10..19 even when the value passed exceeds 9.
        void Digit(int d) => steps += 10 + d % 10;
        void Four(int v)
        {
            Digit(v / 1000);
            Digit((v % 1000) / 100);
            Digit((v % 100) / 10);
            Digit(v % 10);
            Digit(0);
        }

        Four(Time);
        Four(CardCombo);
        Four(Resources);
        // Only the ten-thousands to tens digits of StageNumber are read. Its units digit is never
        // counted; the two fixed 0 steps follow instead.
        Digit(StageNumber / 10000);
        Digit((StageNumber % 10000) / 1000);
        Digit((StageNumber % 1000) / 100);
        Digit((StageNumber % 100) / 10);
        Digit(0);
        Digit(0);
        uint t = Total / 10000;
        int b = (int)(Total % 10000);
        Digit((int)t / 10);
        Digit((int)t % 10);
        Digit(b / 1000);
        Digit((b % 1000) / 100);
        Digit((b % 100) / 10);
        Digit(b % 10);
        return steps;
    }

    /// <summary>
    /// Computes the stage-clear bonus from the collected items.
    /// <para/>
    /// Similar to <see cref="ComputeTotle"/>, but with different values and calculation:
    /// timer * 3, card combo * 100, lives * 200 + bombs * 100, and a (stage number - 1) * 200 stage bonus,
    /// all clamped at 6553. The total is ten times the sum of all terms.
    /// </summary>
    public static StageBonus Compute(
        int stageNum,
        int timerValue,
        int cardComboMax,
        int lives,
        int bombs
    )
    {
        // Example: stage 1 gives a stage term of 0, and stage 6 gives 1000.
        int TClamped = Clamp(timerValue * 3);
        int CardClamped = Clamp(cardComboMax * 100);
        int ResClamped = Clamp((lives * 200) + (bombs * 100));
        int StageClamped = Clamp((stageNum - 1) * 200);

        return new StageBonus(
            TClamped,
            CardClamped,
            ResClamped,
            StageClamped,
            (uint)(TClamped + CardClamped + ResClamped + StageClamped) * 10
        );
    }
}
