/*
 * Turns the buttons held each frame into edge-triggered flags: direction bits, shot and strike
 * presses, a pause toggle and a latched Bomb request. Sense must see every frame's buttons in
 * order, because each decision compares them with the previous frame's state kept in the _prev
 * fields.
 */
using Th01.Core.Input;

namespace Th01.Core.Game;

public sealed class InputLatch
{
    public const byte LrNone = 0, LrRight = 1, LrLeft = 2, LrBoth = LrRight | LrLeft;
    public const int BombDoubletapWindow = 20;

    public byte Lr;
    public bool Shot, Strike;
    public bool Bomb;
    public bool Paused;

    private bool _prevLeft, _prevRight, _prevShot, _prevStrike, _prevPause;
    private byte _tapShot, _tapStrike;

    public void Reset()
    {
        Lr = LrNone;
        Shot = Strike = false;
        Bomb = false;
        Paused = false;
        _prevLeft = _prevRight = _prevShot = _prevStrike = _prevPause = false;
        _tapShot = _tapStrike = 0;
    }

    public void Sense(GameButtons held, ref int doubletapFrame)
    {
        bool left = (held & GameButtons.Left) != 0;
        bool right = (held & GameButtons.Right) != 0;
        bool shot = (held & GameButtons.Shot) != 0;
        bool strike = (held & GameButtons.Bomb) != 0;
        bool pause = (held & GameButtons.Pause) != 0;

        // A direction bit changes only when its button's state changes, so each press or release
        // updates just its own bit.
        if (_prevLeft != left) { if (left) Lr |= LrLeft; else Lr &= unchecked((byte)~LrLeft); }
        _prevLeft = left;
        if (_prevRight != right) { if (right) Lr |= LrRight; else Lr &= unchecked((byte)~LrRight); }
        _prevRight = right;

        if (_prevShot != shot)
        {
            if (shot) { Shot = true; Tap(ref _tapShot, ref _tapStrike, ref doubletapFrame); }
            else Shot = false;
        }
        _prevShot = shot;

        if (_prevStrike != strike)
        {
            if (strike) { Strike = true; Tap(ref _tapStrike, ref _tapShot, ref doubletapFrame); }
            else Strike = false;
        }
        _prevStrike = strike;

        if (_prevPause != pause && pause)
            Paused = !Paused;
        _prevPause = pause;

        // Bomb is set by two shot and two strike presses inside one window, or by pressing shot
        // while both directions are held; within this class only Reset clears it.
        if ((_tapStrike >= 2 && _tapShot >= 2) || (Lr == LrBoth && Shot))
        {
            Bomb = true;
            _tapStrike = 0;
            _tapShot = 0;
        }
    }

    public void SensePauseOnly(GameButtons held)
    {
        bool pause = (held & GameButtons.Pause) != 0;
        if (_prevPause != pause && pause) Paused = !Paused;
        _prevPause = pause;
    }

    /// <summary>
    /// A press inside the window adds to its count; a press outside restarts the window at zero,
    /// counts itself as the first press and clears the other button's count. Example: a shot at
    /// counter 25 resets the counter to 0, with shot at 1 and strike at 0.
    /// </summary>
    private static void Tap(ref byte pressed, ref byte other, ref int doubletapFrame)
    {
        if (doubletapFrame < BombDoubletapWindow)
            pressed++;
        else
        {
            doubletapFrame = 0;
            pressed = 1;
            other = 0;
        }
    }

    /// <summary>
    /// The order of additions determines the hash, so it must stay stable.
    /// </summary>
    public void Hash(ref StateHasher h)
    {
        h.Add(Lr); h.Add(Shot); h.Add(Strike); h.Add(Bomb); h.Add(Paused);
        h.Add(_prevLeft); h.Add(_prevRight); h.Add(_prevShot); h.Add(_prevStrike); h.Add(_prevPause);
        h.Add(_tapShot); h.Add(_tapStrike);
    }
}
