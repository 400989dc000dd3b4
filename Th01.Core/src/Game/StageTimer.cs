using System.Linq;
using System.Runtime.CompilerServices;

namespace Th01.Core.Game;

/// <summary>
/// The stage timer and hurry-up patterns. Ticked by the GameWorld loop each frame.
/// </summary>
public sealed class StageTimer
{
    /// <summary>
    /// How much the stage timer value decreases each frame.
    /// </summary>
    public const int Tick = 2;

    /// <summary>
    /// Initial timer values, indexed by stageId below 5, otherwise by route * 15 + stageId.
    /// </summary>
    private static readonly int[] StageTimes =
    {
        1000, 1000, 1000, 1000, 2000,
        1200, 1200, 1200, 1200, 3000,
        1400, 1400, 1400, 1400, 4000,
        1600, 1600, 1600, 600,  6000,
        1200, 1200, 1200, 1200, 2000,
        1400, 1400, 1400, 1400, 4000,
        1600, 1800, 1800, 1600, 8000,
    };
    /// <summary>
    /// Stage ids below 5 share the first row on both routes. Later ids index route * 15 + stageId,
    /// so route 0 uses entries 5..19 and route 1 uses entries 20..34. Example: route 1, stage 7
    /// gives entry 22, which is 1200.
    /// </summary>
    private const int StagesOutsideRoute = 5;
    private const int StagesOnRoute = 15;

    public int Value;
    public int FrameSinceHarryUp;
    private byte _harryUpCycle;

    /// <summary>
    /// Any index past 34 throws IndexOutOfRangeException.
    /// </summary>
    public static int InitialFor(int stageId, int route) =>
        stageId >= StagesOutsideRoute ? StageTimes[route * StagesOnRoute + stageId]
        : StageTimes[stageId];

    /// <summary>
    /// Stage start: initial value, hurry-up frame count cleared.
    /// </summary>
    public void InitFor(int stageId, int route)
    {
        Value = InitialFor(stageId, route);
        FrameSinceHarryUp = 0;
    }

    /// <summary>
    /// Stage timer tick. On reaching 0, pellets speed up and a sound plays. After that, "hurry up"
    /// patterns are spawned on a timer.
    /// </summary>
    /// <returns> True only on the transition (for sound). </returns>
    public bool TickDown(GameWorld w)
    {
        if (Value > 0)
        {
            Value -= Tick;
            // The transition needs Value to land exactly on 0. It does because Tick, every table
            // entry and both Extend amounts are even.
            if (Value == 0)
            {
                w.Pellets.SpeedRaise(2);
                w.Sound.PlaySe(17);
                return true;
            }
        }
        else
        {
            PatternHarryUp(w);
        }

        return false;
    }

    /// <summary>
    /// Hurry-up patterns: the spawn interval shrinks from every 5th frame to every frame
    /// as time runs on.
    /// </summary>
    private void PatternHarryUp(GameWorld w)
    {
        FrameSinceHarryUp++;
        _harryUpCycle++;
        // Example: frames 1 to 199 spawn on every 5th cycle; from frame 500 on, every frame
        // spawns.
        int rate = FrameSinceHarryUp < 200 ? 5
            : FrameSinceHarryUp < 300 ? 4
            : FrameSinceHarryUp < 400 ? 3
            : FrameSinceHarryUp < 500 ? 2
            : 1;
        if (_harryUpCycle % rate != 0)
            return;
        // One pellet per rank level, plus one.
        for (int i = 0; i <= (byte)w.Rank; i++)
            w.Pellets.AddGroup(w.Rng.Next() % 640, 64, PelletGroup.OneRandomWide, 48);
    }

    /// <summary>Extension item: Value += (Value != 0 ? 200 : 1000), hurry-up frame count cleared.</summary>
    public void Extend()
    {
        // At 0 the timer is in hurry-up, so the larger amount restarts the countdown. Clearing the
        // frame count puts a later hurry-up back at the every-5th-frame rate.
        Value += Value != 0 ? 200 : 1000;
        FrameSinceHarryUp = 0;
    }

    public void Hash(ref StateHasher h)
    {
        h.Add(Value);
        h.Add(FrameSinceHarryUp);
        h.Add(_harryUpCycle);
    }
}
