namespace Th01.Core.Game;

/// <summary>
/// The base of the seven bosses. GameWorld creates one by stage and route, GameSession drives its
/// entrance, update and defeat, and GameRenderer reads its state. Damage is taken only in
/// <see cref="HitCommon"/>.
/// </summary>
public abstract class Boss
{
    /// <summary>Frames a hit keeps the boss invincible, counted by <see cref="InvincibilityFrame"/>.</summary>
    public const int InvincibilityFrames = 40;
    /// <summary>The sound of the orb hitting the boss; a shot's hit sounds from Shots alone.</summary>
    public const int HitSe = 3;

    protected GameWorld World { get; }

    // Fields, not properties: the bosses pass PhaseFrame by ref.
    public int Phase;
    public int PhaseFrame;
    public int PatternCur;
    public int InvincibilityFrame;
    public int Hp;
    public int Left;
    public int Top;
    public bool Invincible;
    public bool HitboxOrbInactive;

    protected Boss(GameWorld w) => World = w;

    public int CenterX => Left + Width / 2;
    public int CenterY => Top + Height / 2;

    public abstract int Width { get; }
    public abstract int Height { get; }
    public abstract bool Defeated { get; }
    /// <summary>Palette entries turned white while the boss flashes after a hit.</summary>
    public abstract IReadOnlyList<int> FlashColors { get; }

    /// <summary>Ticks of the defeat sequence before the bonus or route menu.</summary>
    public abstract int DefeatTicks();
    /// <summary>Advances the entrance by one tick; true once the fight starts.</summary>
    public abstract bool EntranceFrame();
    public abstract void Update();
    public abstract void Hash(ref StateHasher h);

    /// <summary>False starts play at once, with no BossEntrance phase.</summary>
    public virtual bool HasEntrance => true;
    /// <summary>Whether the boss updates once when a life starts.</summary>
    public virtual bool RunsAtLifeStart => true;
    /// <summary>While true only the boss updates, and nothing else of the frame runs.</summary>
    public virtual bool BlockingTransition => false;
    /// <summary>Whether the defeat leads to the route menu instead of the bonus tally.</summary>
    public virtual bool HasRouteSelect => false;
    /// <summary>Points added when the defeat sequence ends.</summary>
    public virtual uint DefeatBonus => 0;
    /// <summary>Whether the defeat clears the game.</summary>
    public virtual bool ClearsGame => false;
    /// <summary>HP points below this draw red in the HP bar.</summary>
    public virtual int HpFirstRedWhite => 0;
    /// <summary>HP points from this one up draw white; those between alternate red and white.</summary>
    public virtual int HpFirstWhite => 0;
    /// <summary>Rows between the defeat lines; the line count is the distance divided by it.</summary>
    public virtual int DefeatLineDistance => 2;
    /// <summary>Ticks per palette step of the whiteout while the defeat lines spread.</summary>
    public virtual int DefeatWhiteoutInterval => 5;
    /// <summary>Ticks per level of the 15-level white-in after the lines.</summary>
    public virtual int DefeatWhiteinInterval => 5;
    /// <summary>Whether the defeat lines spread from the boss's center row instead of the orb's.</summary>
    public virtual bool DefeatFromBossCenter => false;

    /// <summary>The flash colors blink on every other frame of invincibility.</summary>
    public bool FlashOn => Invincible && InvincibilityFrame % 2 == 0;
    /// <summary>The flash without blinking, for softened flashes.</summary>
    public bool FlashSteady => Invincible;

    /// <summary>
    /// Whether the orb's previous top-left lies in the box from Left + left to Left + right and
    /// Top + top to Top + bottom, edges included.
    /// </summary>
    protected bool OrbPrevInside(int left, int right, int top, int bottom)
    {
        Orb orb = World.Orb;
        return Left + left <= orb.PrevLeft && Left + right >= orb.PrevLeft
            && Top + top <= orb.PrevTop && Top + bottom >= orb.PrevTop;
    }

    /// <summary>
    /// Takes a hit: an orb hit (unless <see cref="HitboxOrbInactive"/>) or a player shot inside the
    /// shot window, while not invincible, costs one HP, scores <paramref name="hitScore"/> and
    /// starts <see cref="InvincibilityFrames"/> frames of invincibility; an orb hit also plays
    /// <see cref="HitSe"/>. A window with no size (the default) takes no shots.
    /// </summary>
    protected void HitCommon(bool orbHit, int hitScore,
        int shotLeft = 0, int shotTop = 0, int shotW = 0, int shotH = 0)
    {
        GameWorld w = World;
        // Shots pop on the boss even while it is invincible. The window is shrunk by the shot
        // size because only the shot's top-left point is tested.
        bool shotHit = w.Shots.HitTestBoss(shotLeft, shotTop, shotW - Shots.W, shotH - Shots.H);
        if (Invincible)
        {
            if (InvincibilityFrame >= InvincibilityFrames)
                Invincible = false;
            return;
        }
        bool orbCounts = orbHit && !HitboxOrbInactive;
        if (!orbCounts && !shotHit)
            return;
        Hp--;
        w.Score += (uint)hitScore;
        Invincible = true;
        InvincibilityFrame = 0;
        if (orbCounts)
            w.Sound.PlaySe(HitSe);
    }
}
