namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// Turns per-tick held-key snapshots into discrete key presses: a press
/// on the tick a key goes down, then auto-repeat for held direction keys
/// after an initial delay.
/// </summary>
public sealed class LauncherInputState
{
    public const int RepeatDelay = 24;
    public const int RepeatEvery = 5;

    private LauncherKey _prev;
    private int _heldTicks;

    public LauncherKey Step(LauncherKey held)
    {
        // Bits that went down this tick.
        var pressed = held & ~_prev;
        var dirs = LauncherKey.Up | LauncherKey.Down | LauncherKey.Left | LauncherKey.Right;
        var heldDirs = held & dirs;
        // Repeats need the same set of held directions and no new press. With these constants,
        // held ticks 24, 29, 34 and onward each repeat every held direction.
        if (heldDirs != 0 && heldDirs == (_prev & dirs) && pressed == 0)
        {
            _heldTicks++;
            if (_heldTicks >= RepeatDelay && (_heldTicks - RepeatDelay) % RepeatEvery == 0)
                pressed |= heldDirs;
        }
        else
        {
            _heldTicks = 0;
        }
        _prev = held;
        return pressed;
    }
}
