/*
 * Shared mutable state for one play session. The constructor copies GameOptions, builds every
 * subsystem with a reference back to this world so they read and write its fields directly, and
 * then applies any carry-over. Random draws happen in a fixed order: the card flip cycle draw when
 * there is no carry-over, then stage construction, then one extra draw when cards exist.
 * SeedAfterInit records where the sequence stands afterwards.
 */
using Th01.Core.Audio;
using Th01.Core.Rng;

namespace Th01.Core.Game;

public sealed class GameWorld
{
    /// <summary>
    /// Not readonly because a carry-over replaces it with a generator seeded from the carried frame
    /// value.
    /// </summary>
    public IRand Rng;
    public readonly ISoundSink Sound;
    public readonly InputLatch Input = new();

    public readonly Orb Orb;
    public readonly Shots Shots;
    public readonly Player Player;
    public readonly Bomb Bomb = new();
    public readonly Items Items;
    public readonly Pellets Pellets;
    public uint SeedAfterInit;

    public readonly InvincibilitySparkles Sparkles;
    public readonly ParticleField Particles;
    public readonly Missiles Missiles;
    public readonly ShootoutLasers Lasers;

    public readonly StageObjects? Stage;
    public readonly Boss? Boss;
    /// <summary>
    /// True for any stage given in the options, boss or not; on boss stages Stage stays null.
    /// </summary>
    public readonly bool HasStage;

    public readonly StageTimer Timer = new();

    public Rank Rank;
    public int RemLives;
    public int RemBombs;
    public uint Score;
    public uint FrameRand;

    public bool PlayerIsHit;
    public bool PlayerInvincible;
    public int PlayerInvincibilityTime;
    public bool PlayerDeflecting;
    public bool PlayerSliding;

    public int StageId;
    public int RouteChosen;
    public int Route;

    public bool StageCleared;
    public bool GameCleared;

    public ushort PointValue;
    public byte CardFlipCycle;
    public int PelletSpeed;
    public int ExtendNext = 1;
    public int CardComboCur;
    public uint HiScoreBase;
    /// <summary>
    /// The shown high score follows the live score once it passes the stored base.
    /// </summary>
    public uint HudHiScore => Math.Max(HiScoreBase, Score);
    public int CardComboMax;
    public readonly uint[] BonusPerStage = new uint[5];
    public uint BombFrame;
    public int BombDoubletapFrame;

    public GameWorld(GameOptions o, ISoundSink sound)
    {
        Sound = sound;
        Rank = o.Rank;
        RemLives = o.Lives;
        RemBombs = o.Bombs;
        Score = o.Score;
        HiScoreBase = o.HiScore;
        FrameRand = o.FrameRand;
        // One extend per 400000 points already held: a score of 850000 gives 2 + 1 = 3.
        ExtendNext = (int)(o.Score / 400000u) + 1;
        Rng = new IRand(o.FrameRand);
        Orb = new Orb(this);
        Shots = new Shots(this);
        Player = new Player(this);
        Items = new Items(this);
        Pellets = new Pellets(this);
        Sparkles = new InvincibilitySparkles(this);
        Particles = new ParticleField(this);
        Missiles = new Missiles(this);
        Lasers = new ShootoutLasers(this);
        PelletSpeed = o.PelletSpeed;
        PointValue = o.PointValue;
        // Carry-over values overwrite those just copied from the options and reseed Rng, so the
        // card flip cycle comes from the carry-over instead of a draw.
        if (o.CarryOver is { } carry)
        {
            Score = carry.Score;
            RemLives = carry.RemLives;
            RemBombs = carry.RemBombs;
            PointValue = carry.PointValue;
            PelletSpeed = carry.PelletSpeed;
            ExtendNext = carry.ExtendNext;
            CardFlipCycle = carry.CardFlipCycle;
            FrameRand = carry.FrameRand;
            Rng = new IRand(carry.FrameRand);
            Orb.Y.VelocityYBits = carry.OrbVelocityYBits;
            Player.Left = carry.PlayerLeft;
            carry.BonusPerStage?.CopyTo(BonusPerStage, 0);
        }
        else
        {
            // Taken from a random draw modulo CardFlipCycleInitialMax, only when no carry-over
            // supplies it.
            CardFlipCycle = (byte)(Rng.Next() % StageObjects.CardFlipCycleInitialMax);
        }
        if (o.Stage is { } stage)
        {
            StageId = stage.StageId;
            Route = stage.Route;
            HasStage = true;
            // The boss is chosen by stage id and route: ids 4, 9, 14 and 19 are handled, 9 splits
            // on route 1 versus any other route, 14 and 19 need route 0 or 1, and any other
            // pairing leaves Boss null.
            if (stage.IsBoss)
            {
                if (stage.StageId == 4)
                    Boss = new SinGyoku(this);
                else if (stage.StageId == 9 && stage.Route != 1)
                    Boss = new YuugenMagan(this);
                else if (stage.StageId == 9 && stage.Route == 1)
                    Boss = new Mima(this);
                else if (stage.StageId == 14 && stage.Route == 1)
                    Boss = new Kikuri(this);
                else if (stage.StageId == 14 && stage.Route == 0)
                    Boss = new Elis(this);
                else if (stage.StageId == 19 && stage.Route == 1)
                    Boss = new Konngara(this);
                else if (stage.StageId == 19 && stage.Route == 0)
                    Boss = new Sariel(this);
            }
            else
            {
                // Non-boss stages get StageObjects, followed by one discarded draw when the stage
                // has cards, which shifts every later random value.
                Stage = new StageObjects(this, stage);
                if (Stage.CardCount > 0)
                    Rng.Next();
            }
        }
        // Taken last so it reflects every draw the constructor made.
        SeedAfterInit = Rng.Seed;
    }

    public void OrbPlayerHitTest(int repelFriction)
    {
        Player.OrbPlayerHitTest(repelFriction);
    }

}
