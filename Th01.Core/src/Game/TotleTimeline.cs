namespace Th01.Core.Game;

/// <summary>The results screen's timed tick table.</summary>
public static class TotleTimeline
{
    /// <summary>Frames before the column slides in (the fade).</summary>
    public const int SceneTicks = 50;
    /// <summary>Frames per slide step.</summary>
    public const int StepTicks = 2;
    /// <summary>Column rows revealed per step (column only).</summary>
    public const int RowsPerStep = 8;
    /// <summary>Upper bound of a row's step count.</summary>
    public const int StepsPerRow = 20;
    private const int ScreenRows = 400;
    /// <summary>
    /// SceneTicks + Steps * StepTicks = 50 + 140 = 190 = PictureAt, so the slide ends on the
    /// picture's reveal tick.
    /// </summary>
    public const int Steps = 70;
    public const int SlideDots = 32;

	/// <summary>The badge's (picture's) reveal tick.</summary>
	public const int PictureAt = 190;
	/// <summary>
	/// Digit counting begins 30 ticks after the picture, at tick 220.
	/// </summary>
	public const int TimeAt = PictureAt + 30;
	public const int StageNumberLeft = 224;
	public const int StageNumberTop = 14;
	public const int MetricLeft = 224;
	public const int DigitW = 16;
	public const int TimeTop = 86;
	public const int ComboTop = TimeTop + 21;
	public const int ResourcesTop = ComboTop + 21;
	public const int StageMetricTop = ResourcesTop + 21;
    public const int TotalTop = 196;
    public const int StepMilli = 226;
    public const int GroupDelayMilli = 5000;

    /// <summary>How many steps a row has advanced by a given tick,
    /// clamped to 0..StepsPerRow.</summary>
    public static int RowSteps(int elapsed, int row)
    {
        // Rows 0..7 start together, and each further block of 8 rows starts one step later.
        // Elapsed 60, row 16 gives 10/2 - 1 - 2 = 2 steps.
        int step = (elapsed - SceneTicks) / StepTicks;
        if (elapsed < SceneTicks) return 0;
        return Math.Clamp(step - 1 - row / RowsPerStep,
            0, StepsPerRow);
    }

    /// <summary>How far the scene's number column has slid, in
    /// steps (0..Steps).</summary>
    public static int SlideProgress(int elapsed) =>
        elapsed < SceneTicks
            ? 0 : Math.Min(Steps, (elapsed - SceneTicks) / StepTicks);

    /// <summary>The digit slots of every row, each with its start time;
    /// <paramref name="endMilli"/> receives the table's total length.</summary>
    public static DigitSlot[] Slots(StageBonus b, out int endMilli)
    {
        // The capacity is 27 because there are three five-digit rows and two six-digit rows.
        var list = new List<DigitSlot>(27);
        int now = 0;
        Row(TimeTop, 0, Packed(b.Time));
        Row(ComboTop, 0, Packed(b.CardCombo));
        Row(ResourcesTop, 0, Packed(b.Resources));
        // The stage row starts one place further left and always ends in two zero columns.
        int st = b.StageNumber;
        Row(StageMetricTop, -1, [
            st / 10000 % 10, st / 1000 % 10, st / 100 % 10, st / 10 % 10, 0, 0]);
        // Only the total's low six digits are shown.
        uint total = b.Total;
        Row(TotalTop, -1, [
            (int)(total / 100000 % 10), (int)(total / 10000 % 10),
            (int)(total / 1000 % 10), (int)(total / 100 % 10),
            (int)(total / 10 % 10), (int)(total % 10)]);
        endMilli = now;
        return [.. list];

        void Row(int top, int first, int[] digits)
        {
            for (int col = 0; col < digits.Length; col++)
            {
                var slot = new DigitSlot(first + col, top,
                    digits[col], now);
                list.Add(slot);
                // A column rolls 10 + digit steps of 226 ms, and the next column starts only after
                // it. A 7 takes 17 * 226 = 3842 ms.
                now += slot.Steps * StepMilli;
            }
            // Every row, including the last, adds a 5000 ms pause, so endMilli includes a trailing
            // delay.
            now += GroupDelayMilli;
        }
    }

    // Four digits followed by a zero column.
    internal static int[] Packed(int v) =>
        [v / 1000 % 10, v / 100 % 10, v / 10 % 10, v % 10, 0];

    /// <summary>The tick at which input is taken: TimeAt plus the
    /// table's length in whole seconds, rounded up.</summary>
    public static int InputAt(StageBonus b)
    {
        _ = Slots(b, out int endMilli);
        // Milliseconds are rounded up to whole thousands and added to the tick. An endMilli of
        // 12345 gives 220 + 13 = 233.
        return TimeAt + (endMilli + 999) / 1000;
    }

    /// <summary>The number of steps all columns have completed
    /// by a given millisecond of the count.</summary>
    public static int StepsDone(DigitSlot[] slots, int milli)
    {
        int done = 0;
        // Columns that have not started add 0, and finished columns add their full Steps.
        foreach (var s in slots)
            done += Math.Clamp((milli - s.StartMilli) / StepMilli,
                0, s.Steps);
        return done;
    }

    /// <summary>The digit shown after <paramref name="done"/> steps:
    /// the final value once all steps are done, otherwise a rolling
    /// digit, or -1 when none is shown.</summary>
    public static int Numeral(int done, int steps, int value)
    {
        if (done >= steps) return value % 10;
        int m = done % StepsPerRow;
        // In each 20-step cycle, m 0..9 gives 0..9 and m 10..17 gives 2,3,0,1,6,7,4,5. m 18 and 19
        // give 10 and 11, which are returned as blank (-1).
        int v = (m % 10 / 4) * 4 + m % 4;
        return v >= 10 ? -1 : v;
    }

    /// <summary>The palette fade steps for a tick, clamped at 25.</summary>
    public static int PaletteSteps(int elapsed)
    {
        int n = (elapsed - SceneTicks) / StepTicks - 1;
        // The fade starts at n 21 (tick 94) and rises one step every two steps. It reaches 25 at n
        // 69, tick 190, together with the slide.
        return n < 21 ? 0 : Math.Min(25, (n - 21) / 2 + 1);
    }

    /// <summary>One column's digit, position and roll start.</summary>
    public readonly record struct DigitSlot(
        int Place, int Top, int Digit, int StartMilli)
    {
        /// <summary>10..19 steps by the roll rule.</summary>
        public int Steps => 10 + Digit % 10;
    }
}
