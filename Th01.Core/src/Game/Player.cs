/*
 * Runs the player's per-frame state machine. Update first advances the dash animation, then drives
 * a running bomb, arms a new one, or hands the frame to the handler for the current mode: regular,
 * shoot, swing or slide, or one of three chained specials. Each handler reads the shared
 * InputLatch, clears the Shot, Strike or Bomb latch it consumes, and sets the shared GameWorld
 * flags PlayerDeflecting and PlayerSliding. Moves that touch the orb call OrbPlayerHitTest, which
 * either checks for a hit or repels the orb with a force chosen by the caller. Drawing is only
 * recorded in SpriteKind, SpriteCel and SpriteLeft, and Reset sets the rank-based swing timing,
 * which is otherwise zero.
 */
namespace Th01.Core.Game;

/// <summary>
/// The player.
/// </summary>
public sealed class Player
{
    /// <summary>
    /// Dash cels alternate every 4 frames over the 8-frame cycle counted by _dashCycle.
    /// </summary>
    private const int DashFramesPerCel = 4;

    private const int DashCels = 2;
    private const int DashFrames = DashFramesPerCel * DashCels; /* 8 */
    /// <summary>
    /// A slide moves on each frame up to _modeFrame 12 and stops on the frame it reaches 12.
    /// </summary>
    private const int SlideFrames = 12;
    private const int SwingFramesPerCel = 3;
    private const int SwingFrames = SwingFramesPerCel * 8 - 1; /* 23 */
    private const int ShotComboFramesPerCel = 6;
    /// <summary>
    /// A shot combo runs frames 0 through 19 and fires its last shot on frame 19.
    /// </summary>
    private const int ShotComboFrames = 19;
    private const int SwingCels = 8;
    private const int FlipkickCels = 6;
    private const int ShotComboCels = 4;
    private const int SlideCels = 2;

    /// <summary>
    /// Cels drawn by Put48: swing 0..7, left flipkick 8..13, right flipkick 14..19, left shot combo
    /// 20..23, right shot combo 24..27.
    /// </summary>
    public const int CSwing = 0;

    private const int CSwingLast = CSwing + SwingCels - 1; /* 7 */
    public const int CLFlipkick = 8;
    public const int CRFlipkick = CLFlipkick + FlipkickCels; /* 14 */
    public const int CLShotCombo = 20;
    public const int CRShotCombo = CLShotCombo + ShotComboCels; /* 24 */
    /// <summary>
    /// Cels drawn by Put32: left slide 0..1, right slide 2..3, then one slidekick cel for each
    /// side.
    /// </summary>
    public const int CLSlide = 0;
    private const int CLSlideLast = CLSlide + 1;
    public const int CRSlide = CLSlideLast + 1;
    private const int CRSlideLast = CRSlide + 1;
    public const int CLSlidekick = CRSlideLast + 1; /* 4 */
    public const int CRSlidekick = CLSlidekick + 1; /* 5 */

    // Modes.
    private const int MRegular = 0;
    private const int MShoot = 1;
    private const int MSwingOrSlide = 2;
    /// <summary>
    /// UpdateSpecial increments _mode on each chain, so at most three specials run back to back.
    /// </summary>
    private const int MSpecialFirst = 3;
    private const int MSpecialSecond = 4;
    private const int MSpecialThird = 5;

    // Dashing/sliding directions.
    private const int SdStationary = 0;
    private const int SdRight = 1;
    private const int SdLeft = 2;
    private const int SdNoOrbRepelThenStationaryBug = 3;

    // Special submodes.
    private const int SsFlipkickMoving = 0;
    private const int SsFlipkickStationary = 2;
    private const int SsSlidekick = 4;
    private const int SsShotCombo = 6;

    // Directions.
    private const int XRight = 0;
    private const int XLeft = 1;

    // Bomb state.
    private const int BfNone = 0;
    /// <summary>
    /// The bomb button sets BfStart, the next Update turns it into BfActive and uses up a bomb, and
    /// BfNone returns once Bomb.UpdateFrame reports the end.
    /// </summary>
    private const int BfStart = 2;
    private const int BfActive = 3;

    private readonly GameWorld _w;

    /// <summary>
    /// Set when a swing or slide starts and kept through any specials it chains into; it only
    /// blocks the repelFriction 0 hit check.
    /// </summary>
    private bool _invincibleAgainstOrb;
    /// <summary>
    /// Wraps through 0..7 on each Update and picks between the two dash cels.
    /// </summary>
    private int _dashCycle;
    /// <summary>
    /// Frame counter within the current mode, set to 0 whenever a shot, strike or special starts.
    /// </summary>
    private int _modeFrame;
    private int _mode;
    private int _dashDirection = XLeft;
    private int _bombFlag;
    private bool _bombing;
    private bool _comboEnabled;
    /// <summary>
    /// _modeFrame at which a stationary swing stops deflecting.
    /// </summary>
    private int _swingDeflectionFrames;
    /// <summary>
    /// Holds a dash direction in regular, shoot and swing-or-slide modes (0 meaning a swing in the
    /// latter), and a special value in the special modes; 3 marks an action that has just ended.
    /// </summary>
    private int _submode;
    /// <summary>
    /// Starts at the standing cel that PutDefault draws.
    /// </summary>
    private int _prevPtn = PtnId.MikoL;

    public Player(GameWorld w) => _w = w;

    public PlayerSpriteKind SpriteKind { get; private set; }

    /// <summary>
    /// Which frame of the player sheet to draw. Meaningless while SpriteKind is None.
    /// </summary>
    public int SpriteCel { get; private set; }

    /// <summary>
    /// Left edge the sprite is drawn at. Differs from Left for the bos sprites,
    /// which are left-offset by 8 pixels.
    /// </summary>
    public int SpriteLeft { get; private set; }

    /// <summary>
    /// Set while a bomb is active.
    /// </summary>
    public bool Bombing => _bombing;


    /// <summary>Left edge of the 32x32 hitbox.</summary>
    public int Left = Playfield.PlayerLeftStart;

    public int CenterX => Left + 16;

    public static int Top => Playfield.PlayerTop;

    private void Unput() => SpriteKind = PlayerSpriteKind.None;

    private void PutPtn(int cel)
    {
        SpriteKind = PlayerSpriteKind.Ptn32;
        SpriteCel = cel;
        SpriteLeft = Left;
    }

    private void Put48(int cel)
    {
        SpriteKind = PlayerSpriteKind.Bos48x48;
        SpriteCel = cel;
        SpriteLeft = Left - 8;
    }

    private void Put32(int cel)
    {
        SpriteKind = PlayerSpriteKind.Bos48x32;
        SpriteCel = cel;
        SpriteLeft = Left - 8;
    }

    /// <summary>
    /// Positions outside the range snap to the nearer bound, so a 4 or 6 pixel step at an edge is
    /// shortened, not refused.
    /// </summary>
    public void MoveAndClamp(int delta)
    {
        Left += delta;

        if (Left < Playfield.PlayerLeftMin)
        {
            Left = Playfield.PlayerLeftMin;
        }
        else if (Left >= Playfield.PlayerLeftMax)
        {
            Left = Playfield.PlayerLeftMax;
        }
    }

    /// <summary>
    /// Adds a shot 8 pixels right of Left, shifted by dx.
    /// </summary>
    private void ShotsAddCentered(int dx = 0) => _w.Shots.Add(Left + 8 + dx, Top);

    /// <summary>
    /// Example: _dashCycle 0..3 gives baseCel, 4..7 gives baseCel + 1.
    /// </summary>
    private int DashCel(int baseCel) => _dashCycle % DashFrames >= DashFramesPerCel ? baseCel + 1 : baseCel;

    /// <summary>
    /// In shoot mode v is only 0 or 1 before the mode ends, so this yields baseCel or baseCel + 1.
    /// </summary>
    private static int ModeDashCel(int v, int baseCel) => baseCel + (v & 3);

    /// <summary>
    /// Frames at or past SwingFrames clamp to 21. Example: v 3 with off 1 gives 4 / 3 = cel 1, and
    /// v 21 gives 22 / 3 = cel 7.
    /// </summary>
    private static int SwingCel(int v, int off) => (v + off >= SwingFrames ? 21 : v + off) / SwingFramesPerCel;

    /// <summary>
    /// Because C# division truncates toward zero, frames 0 to 10 all stay on baseCel. Example: v 11
    /// gives (11 - 7) / 4 = 1, and v 28 gives 21 / 4 = 5, the sixth cel.
    /// </summary>
    private static int FlipkickCel(int v, int off, int baseCel) => v + off >= 4 ? (v + off - 7) / 4 + baseCel : baseCel;
    /// <summary>
    /// v 0..5 gives baseCel, and v 18..19 gives baseCel + 3, the last of four cels.
    /// </summary>
    private static int ShotComboCel(int v, int off, int baseCel) => (v + off) / ShotComboFramesPerCel + baseCel;
    /// <summary>
    /// Alternates between the two cels of a slide on each frame.
    /// </summary>
    private static int SlideCelCur(int v, int baseCel) => baseCel + v % SlideCels;
    private static int SlideCelPrev(int v, int baseCel) => baseCel + (SlideCels - 1 - v % SlideCels);

    /// <summary>
    /// Returns the player to regular mode and clears bomb, slide and deflection state; the swing
    /// deflection window shortens with rank, from 15 frames on Easy to 8 on Lunatic, with 12 for
    /// any other rank.
    /// </summary>
    public void Reset()
    {
        _dashCycle = 0;
        _modeFrame = 0;
        _mode = MRegular;
        // Because this is not 0, the first idle frame after Reset leaves the sprite as it is, and
        // the next idle frame draws the standing cel.
        _submode = -1; // Means nothing.
        _dashDirection = XLeft;
        _bombFlag = BfNone;
        _w.Bomb.Damaging = false;
        _w.PlayerSliding = false;
        _w.PlayerDeflecting = false;
        _swingDeflectionFrames = _w.Rank switch
        {
            Rank.Easy => 15,
            Rank.Normal => 12,
            Rank.Hard => 10,
            Rank.Lunatic => 8,
            _ => 12,
        };
        _bombing = false;
        _comboEnabled = false;

        // Drops any bomb press latched before the reset, so it cannot start a bomb on the first
        // Update.
        _w.Input.Bomb = false;
        _invincibleAgainstOrb = false;
        _prevPtn = PtnId.MikoL;
    }

    public void PutDefault() => PutPtn(PtnId.MikoL);

    /// <summary>
    /// Draws the miss cel, with a 1 in 8 chance of the alternate one.
    /// </summary>
    public void PutMiss() => PutPtn(PtnId.MikoMiss + (_w.Rng.Next() % 8 == 0 ? 1 : 0));

    /// <summary>
    /// Starts a special move; deflecting ones also turn on deflection.
    /// </summary>
    private void SpecialStart(bool deflect)
    {
        if (deflect)
        {
            _w.PlayerDeflecting = true;
        }
        _w.Sound.PlaySe(11);
        _comboEnabled = false;
    }

    /// <summary>
    /// Picks the special from the current direction.
    /// </summary>
    private void SpecialCombo(int dir, int same, int other)
    {
        int lr = _w.Input.Lr;
        // Holding against the facing gives the stationary flipkick, holding along it gives the
        // slidekick, and anything else gives the moving flipkick. Example: after a right slide
        // (dir 0, same SdRight, other SdLeft), holding left gives 2 | 0 = SsFlipkickStationary.
        _submode = lr == other ? 2 | dir : lr == same ? 4 | dir : 0 | dir;
    }

    private void SpecialStartStrike(int dir)
    {
        SpecialCombo(dir, dir == XRight ? SdRight : SdLeft, dir == XRight ? SdLeft : SdRight);
        _mode = MSpecialFirst;
        // Only the two flipkicks, whose submodes are below SsSlidekick, deflect.
        SpecialStart(_submode < SsSlidekick);
    }

    private void SpecialStartShot(int dir)
    {
        _submode = SsShotCombo | dir;
        _mode = MSpecialFirst;
        SpecialStart(true);
    }

    private bool IsFlipkick(int dir) => _submode == (SsFlipkickStationary | dir) || _submode == (SsFlipkickMoving | dir);

    /// <summary>
    /// Leaves _submode at 3, unless a special then overwrites it, so the next regular frame does
    /// not draw the standing cel right away.
    /// </summary>
    private void SlideStop()
    {
        _mode = MRegular;
        Unput();
        _submode = 3;
        _modeFrame = 0;
        _w.PlayerSliding = false;
    }

    /// <summary>
    /// Bomb handling takes priority over every mode; a mode handler runs only on frames when no
    /// bomb is running or being armed.
    /// </summary>
    public void Update()
    {
        InputLatch input = _w.Input;
        _dashCycle = (_dashCycle + 1) % DashFrames;

        // _bombing keeps a bomb running after it used the last stock. With RemBombs 1, the start
        // frame drops it to 0, and later frames get through only because of _bombing.
        if ((_w.RemBombs != 0 || _bombing) && _bombFlag >= BfStart)
        {
            if (_bombFlag == BfStart)
            {
                _w.BombFrame = 0;
                _bombFlag = BfActive;
                _w.PlayerDeflecting = true;
                _bombing = true;
                _w.RemBombs--;
            }

            // Each bomb frame repels the orb with friction 1, the strongest regular force.
            OrbPlayerHitTest(1);

            bool bombDone = _w.Bomb.UpdateFrame(_w, _w.BombFrame);
            _bombFlag = bombDone ? BfNone : BfActive;

            if (bombDone)
            {
                _bombing = false;
                input.Bomb = false;
                PutPtn(PtnId.MikoL);
                _prevPtn = PtnId.MikoL;
            }
            else if (_w.BombFrame > Bomb.KujiFrames)
            {
                PutPtn(PtnId.MikoLCast);
            }

            // The attack latches are cleared and regular mode is forced on every bomb frame, so
            // nothing pressed during the bomb is queued and an interrupted move does not resume.
            input.Shot = false;
            input.Strike = false;
            _mode = MRegular;

            if (_bombFlag == BfNone)
            {
                _w.PlayerDeflecting = false;
            }
        }
        else if (input.Bomb && _mode != MSpecialFirst && _w.RemBombs != 0)
        {
            // Arming takes effect on the next Update; a bomb press is ignored only during the
            // first special.
            _bombFlag = BfStart;
            input.Bomb = false;

            _w.Pellets.SpeedRaise(1);
        }
        else if (_mode == MRegular)
        {
            UpdateRegular();
        }
        else if (_mode == MShoot)
        {
            UpdateShoot();
        }
        else if (_mode == MSwingOrSlide)
        {
            UpdateSwingOrSlide();
        }
        else
        {
            UpdateSpecial();
        }
    }

    /// <summary>
    /// Moves 4 pixels per frame while a direction is held, then starts a shot or strike if its
    /// latch is set; if both start on one frame, the strike is handled last and its mode wins.
    /// </summary>
    private void UpdateRegular()
    {
        InputLatch input = _w.Input;

        switch (input.Lr)
        {
            case SdRight:
                _dashDirection = XRight;
                Unput();
                MoveAndClamp(4);

                PutPtn(DashCel(PtnId.MikoRDash));
                _prevPtn = DashCel(PtnId.MikoRDash);

                _submode = SdRight;
                break;
            case SdLeft:
                _dashDirection = XLeft;
                Unput();
                MoveAndClamp(-4);

                PutPtn(DashCel(PtnId.MikoLDash));
                _prevPtn = DashCel(PtnId.MikoLDash);

                _submode = SdLeft;
                break;
            default:
                // The standing cel is redrawn only when the previous frame was idle too, so the
                // frame after a dash or an ended action keeps its old sprite.
                if (_submode == 0)
                {
                    int cel = _dashDirection != XRight ? PtnId.MikoL : PtnId.MikoR;
                    PutPtn(cel);
                    _prevPtn = cel;
                }
                _submode = 0;
                break;
        }

        if (input.Shot)
        {
            Unput();
            _mode = MShoot;
            _modeFrame = 0;
            _submode = input.Lr;

            // Lr 3 starts a standing shot, as if it were 0.
            if (_submode == 3)
            {
                _submode = SdStationary;
            }

            if (_submode == SdStationary)
            {
                int cel = _dashDirection != XRight ? PtnId.MikoLCast : PtnId.MikoRCast;
                PutPtn(cel);
                _prevPtn = cel;
            }
            else if (_submode == SdRight)
            {
                PutPtn(PtnId.MikoRDashShoot);
                _prevPtn = PtnId.MikoRDashShoot;
            }
            else if (_submode == SdLeft)
            {
                PutPtn(PtnId.MikoLDashShoot);
                _prevPtn = PtnId.MikoLDashShoot;
            }
        }

        if (input.Strike)
        {
            Unput();
            // Lr 0 or 3 starts a stationary swing that deflects from its first frame; any other
            // direction starts a slide, showing the slide-end cel until Slide draws.
            if (input.Lr == SdStationary || input.Lr == SdNoOrbRepelThenStationaryBug)
            {
                _modeFrame = 0;
                _mode = MSwingOrSlide;
                _submode = SdStationary;
                _w.PlayerDeflecting = true;
            }
            else
            {
                _w.Sound.PlaySe(11);

                _modeFrame = 0;
                _mode = MSwingOrSlide;
                _submode = input.Lr;
                _w.PlayerSliding = true;
                _comboEnabled = false;

                Put32(_submode == SdRight ? 3 : 1);
            }

            // Stays set until the swing, the slide or the specials chained from it end.
            _invincibleAgainstOrb = true;
        }
    }

    /// <summary>
    /// A standing shot fires on frame 0 and returns to regular mode on frame 2; a dashing shot
    /// keeps moving 4 pixels, draws two cels and fires on frame 1 as it ends.
    /// </summary>
    private void UpdateShoot()
    {
        InputLatch input = _w.Input;
        if (_submode == SdStationary)
        {
            if (_modeFrame == 0)
            {
                ShotsAddCentered();
            }
            else if (_modeFrame >= 2)
            {
                _w.BombFrame = 0;
                _mode = MRegular;
                input.Shot = false;
                _submode = 3;
            }
        }
        else if (_submode == SdRight)
        {
            _dashDirection = XRight;
            Unput();
            MoveAndClamp(4);

            PutPtn(ModeDashCel(_modeFrame, PtnId.MikoRDashShoot));
            _prevPtn = ModeDashCel(_modeFrame, PtnId.MikoRDashShoot);

            if (_modeFrame >= 1)
            {
                ShotsAddCentered();
                _w.BombFrame = 0;
                input.Shot = false;
                _mode = MRegular;
            }
        }
        else if (_submode == SdLeft)
        {
            _dashDirection = XLeft;
            Unput();
            MoveAndClamp(-4);

            PutPtn(ModeDashCel(_modeFrame, PtnId.MikoLDashShoot));
            _prevPtn = ModeDashCel(_modeFrame, PtnId.MikoLDashShoot);

            if (_modeFrame >= 1)
            {
                ShotsAddCentered();
                _w.BombFrame = 0;
                input.Shot = false;
                _mode = MRegular;
            }
        }

        // Also runs on the frame the mode ends, which is harmless because the next shot or strike
        // resets the count.
        _modeFrame++;
    }

    /// <summary>
    /// From frame 5 on, any frame with both Strike and Shot released enables a combo press at the
    /// slide's end.
    /// </summary>
    private void Slide(int delta, int celBase)
    {
        MoveAndClamp(delta);
        Put32(SlideCelCur(_modeFrame, celBase));

        if (_modeFrame >= 5 && !_w.Input.Strike && !_w.Input.Shot)
        {
            _comboEnabled = true;
        }
    }

    /// <summary>
    /// A stationary swing lasts until frame 23 and deflects until _swingDeflectionFrames; a slide
    /// moves 6 pixels a frame and, when it stops with a combo enabled and a button latched, goes
    /// straight into the first special.
    /// </summary>
    private void UpdateSwingOrSlide()
    {
        InputLatch input = _w.Input;
        if (_submode == 0)
        {
            if (_modeFrame < 1)
            {
                // Lr 3 becomes 0 and stays a swing, while a held direction turns the swing into a
                // slide; the increment below makes such a slide begin at frame 1.
                _submode = input.Lr % 3;
                if (_submode != 0)
                {
                    _modeFrame = 0;

                    _w.PlayerDeflecting = false;
                    _w.Sound.PlaySe(11);
                    _w.PlayerSliding = true;
                }
            }
            else
            {
                // Cels change every third frame: frame 3 draws cel 1, and frame 21 draws cel 7.
                if (_modeFrame % SwingFramesPerCel == 0)
                {
                    Put48(SwingCel(_modeFrame, 1));
                }

                if (_modeFrame == _swingDeflectionFrames)
                {
                    _w.PlayerDeflecting = false;
                }

                if (_modeFrame >= SwingFrames)
                {
                    _mode = MRegular;
                    Unput();
                    _submode = 3;
                    _modeFrame = 0;
                    input.Strike = false;
                    _w.BombFrame = 0;
                    _invincibleAgainstOrb = false;
                }
            }
        }
        else if (_submode == SdRight || _submode == SdLeft)
        {
            bool isRight = _submode == SdRight;
            int slideDirection = isRight ? XRight : XLeft;
            int slideCel = isRight ? CRSlide : CLSlide;

            // At most 13 moves of 6 pixels, on frames 0 to 12, before clamping.
            Slide(isRight ? 6 : -6, slideCel);

            if (_modeFrame >= SlideFrames)
            {
                SlideStop();

                // Strike is checked before Shot, so with both latched the strike special wins;
                // returning early keeps _invincibleAgainstOrb set for the special.
                if (_comboEnabled && input.Strike)
                {
                    SpecialStartStrike(slideDirection);
                    return;
                }

                if (_comboEnabled && input.Shot)
                {
                    SpecialStartShot(slideDirection);
                    return;
                }

                input.Strike = false;
                _w.BombFrame = 0;

                if (isRight)
                {
                    _comboEnabled = false;
                }

                _invincibleAgainstOrb = false;
            }
        }

        // Orb contact is handled after the counter advances: a swing repels with friction 1 to 20
        // and stops repelling from frame 21, and a slide uses the fixed special repel for its
        // direction.
        _modeFrame++;
        if (_submode == 0)
        {
            if (_modeFrame < 21)
            {
                OrbPlayerHitTest(_modeFrame);
            }
        }
        else
        {
            if (_submode == SdRight)
            {
                OrbPlayerHitTest(OrbRepel.ThreeX4Right);
            }
            if (_submode == SdLeft)
            {
                OrbPlayerHitTest(OrbRepel.ThreeX4Left);
            }
        }
    }

    private void UpdateSpecial()
    {
        InputLatch input = _w.Input;
        switch (_submode)
        {
            case SsFlipkickStationary:
                Put48(FlipkickCel(_modeFrame, 0, CRFlipkick));
                break;
            // Odd submodes are the left-facing variants of the special below them, so 1, 3, 5 and
            // 7 draw the L cels.
            case SsFlipkickStationary | XLeft:
                Put48(FlipkickCel(_modeFrame, 0, CLFlipkick));
                break;
            case SsFlipkickMoving:
                MoveAndClamp(2);
                Put48(FlipkickCel(_modeFrame, 0, CRFlipkick));
                break;
            case SsFlipkickMoving | XLeft:
                MoveAndClamp(-2);
                Put48(FlipkickCel(_modeFrame, 0, CLFlipkick));
                break;
            case SsSlidekick:
                MoveAndClamp(6);
                Put32(CRSlidekick);
                break;
            case SsSlidekick | XLeft:
                MoveAndClamp(-6);
                Put32(CLSlidekick);
                break;
            case SsShotCombo:
                Put48(ShotComboCel(_modeFrame, 0, CRShotCombo));
                break;
            case SsShotCombo | XLeft:
                Put48(ShotComboCel(_modeFrame, 0, CLShotCombo));
                break;
        }

        // Flipkicks run frames 0..28, the slidekick 0..13 and the shot combo 0..19; the move ends
        // once the incremented counter passes endFrame.
        int endFrame;
        switch (_submode)
        {
            case SsFlipkickMoving:
            case SsFlipkickMoving | XLeft:
            case SsFlipkickStationary:
            case SsFlipkickStationary | XLeft:
                // Flipkicks deflect until frame 20, and releasing both buttons from then on
                // enables a chain.
                if (_modeFrame == 20)
                {
                    _w.PlayerDeflecting = false;
                }
                if (_modeFrame >= 20 && !input.Strike && !input.Shot)
                {
                    _comboEnabled = true;
                }
                endFrame = 28;
                break;
            case SsSlidekick:
            case SsSlidekick | XLeft:
                endFrame = 13;
                break;
            default: // Shot combo
                // Seven shots, three frames apart from frame 1 to 19, offset -8, +8, 0, -16, 0,
                // +16 and 0 from the base position.
                if (_modeFrame == 1)
                {
                    ShotsAddCentered(-8);
                }
                if (_modeFrame == 4)
                {
                    ShotsAddCentered(8);
                }
                if (_modeFrame == 7)
                {
                    ShotsAddCentered();
                }
                if (_modeFrame == 10)
                {
                    ShotsAddCentered(-16);
                }
                if (_modeFrame == 13)
                {
                    ShotsAddCentered();
                }
                if (_modeFrame == 16)
                {
                    ShotsAddCentered(16);
                }
                if (_modeFrame == ShotComboFrames)
                {
                    ShotsAddCentered();
                }
                if (_modeFrame == 4)
                {
                    _w.PlayerDeflecting = false;
                }
                endFrame = ShotComboFrames;
                break;
        }

        _modeFrame++;

        if (_modeFrame > endFrame)
        {
            Unput();
            _w.BombFrame = 0;
            _modeFrame = 0;
            _w.PlayerSliding = false;
            _w.PlayerDeflecting = false;

            // The third special never chains further.
            if (_mode < MSpecialThird)
            {
                // Only flipkicks set _comboEnabled in this method, and SpecialStart and the shot
                // chain clear it, so only a flipkick can chain. A strike picks the next special
                // again from the current direction; a shot turns the move into a shot combo with
                // the same facing.
                if (_comboEnabled && input.Strike)
                {
                    if (IsFlipkick(XLeft))
                    {
                        SpecialCombo(XLeft, SdLeft, SdRight);
                    }
                    else if (IsFlipkick(XRight))
                    {
                        SpecialCombo(XRight, SdRight, SdLeft);
                    }

                    // Moves from MSpecialFirst to MSpecialSecond, or from MSpecialSecond to
                    // MSpecialThird.
                    _mode++;
                    SpecialStart(_submode < SsSlidekick);
                    return;
                }
                else if (_comboEnabled && input.Shot)
                {
                    if (IsFlipkick(XLeft))
                    {
                        _submode = SsShotCombo + XLeft;
                    }
                    else if (IsFlipkick(XRight))
                    {
                        _submode = SsShotCombo + XRight;
                    }

                    _mode++;
                    _w.PlayerDeflecting = true;
                    _w.Sound.PlaySe(11);
                    _comboEnabled = false;
                    return;
                }
            }

            _invincibleAgainstOrb = false;
            _mode = MRegular;
        }
        else
        {
            switch (_submode)
            {
                case SsFlipkickMoving:
                case SsFlipkickMoving | XLeft:
                case SsFlipkickStationary:
                case SsFlipkickStationary | XLeft:
                    // After the increment, _modeFrame / 2 runs from 0 to 14: frame 1 passes 0, the
                    // hit check, and later frames repel with forces from -13 to -6.
                    OrbPlayerHitTest(_modeFrame / 2);
                    break;
                case SsSlidekick:
                    OrbPlayerHitTest(OrbRepel.ThreeX8Right);
                    break;
                case SsSlidekick | XLeft:
                    OrbPlayerHitTest(OrbRepel.ThreeX8Left);
                    break;
                case SsShotCombo:
                case SsShotCombo | XLeft:
                    // The shot combo repels only on frames 1 to 15, with forces from -13 to -6.
                    if (_modeFrame < 16)
                    {
                        OrbPlayerHitTest(_modeFrame);
                    }
                    break;
            }
        }
    }

    private static int DeltaAbs(int a, int b)
    {
        int diff = a - b;
        return diff >= 0 ? diff : -diff;
    }

    /// <summary>
    /// Compares the orb's and player's top-left corners, with strict limits on both axes.
    /// </summary>
    private bool OrbHitsPlayer(int w, int h) => DeltaAbs(_w.Orb.Left, Left) < w && DeltaAbs(_w.Orb.Top, Top) < h;

    private bool InRepelRange() => OrbHitsPlayer(40, 32);

    /// <summary>
    /// 0 tests whether the orb hits the player; 1..99 repel the orb with a force
    /// derived from repelFriction; 101..104 are the special repels.
    /// </summary>
    public void OrbPlayerHitTest(int repelFriction)
    {
        Orb orb = _w.Orb;
        if (repelFriction == 0)
        {
            // A hit needs the orb's left within 23 pixels and its top within 15 pixels of the
            // player's.
            if (!_w.PlayerInvincible && !_invincibleAgainstOrb && OrbHitsPlayer(24, 16))
            {
                _w.PlayerIsHit = true;
            }
        }
        else if (repelFriction < 100)
        {
            // A repel needs the orb within 40 pixels horizontally and 32 vertically.
            if (!InRepelRange())
            {
                return;
            }

            // The orb is pushed away from the player's side; with equal Left it usually stops
            // moving sideways, but two separate draws each give a 1 in 8 chance of sending it
            // left.
            int diff = Left - orb.Left;
            if (diff > 0)
            {
                orb.VelocityX = OrbVelocityX.Left4;
            }
            else if (diff == 0)
            {
                orb.VelocityX = OrbVelocityX.Zero;
                if (_w.Rng.Next() % 8 == 0)
                {
                    orb.VelocityX = OrbVelocityX.Left4;
                }
                if (_w.Rng.Next() % 8 == 4)
                {
                    orb.VelocityX = OrbVelocityX.Left4;
                }
            }
            else
            {
                orb.VelocityX = OrbVelocityX.Right4;
            }

            // Lower friction pushes harder: 1 gives 0 - 13 = -13, and 20 gives 10 - 13 = -3.
            orb.ForceNew(repelFriction / 2 - 13, OrbForce.Immediate);
        }
        else if (InRepelRange()) // Special repelling
        {
            if (repelFriction == OrbRepel.ThreeX4Left)
            {
                orb.VelocityX = OrbVelocityX.Left4;
            }
            else if (repelFriction == OrbRepel.ThreeX4Right)
            {
                orb.VelocityX = OrbVelocityX.Right4;
            }
            else if (repelFriction == OrbRepel.ThreeX8Right)
            {
                orb.VelocityX = OrbVelocityX.Right8;
            }
            else if (repelFriction == OrbRepel.ThreeX8Left)
            {
                orb.VelocityX = OrbVelocityX.Left8;
            }
            // Every special repel applies the same force of -10; only the sideways speed differs.
            orb.ForceNew(-10, OrbForce.Immediate);
        }
    }

    /// <summary>
    /// Adds position, each state field and the recorded sprite in a fixed order, so changing the
    /// order or the set of fields changes every resulting value.
    /// </summary>
    public void Hash(ref StateHasher h)
    {
        h.Add(Left);
        h.Add(_invincibleAgainstOrb);
        h.Add(_dashCycle);
        h.Add(_modeFrame);
        h.Add(_mode);
        h.Add(_dashDirection);
        h.Add(_bombFlag);
        h.Add(_bombing);
        h.Add(_comboEnabled);
        h.Add(_swingDeflectionFrames);
        h.Add(_submode);
        h.Add(_prevPtn);
        h.Add((int)SpriteKind);
        h.Add(SpriteCel);
        h.Add(SpriteLeft);
    }
}
