using Th01.Core.Game;
using Th01.Core.Graphics;
using Th01.Core.Input;
using Th01.Core.Rng;
using Th01.Core.Sim;

namespace Th01.Tests.Core;

public class BossTests
{
    /// <summary>A boss stage's options as the game flow makes them: empty grids, entrance on.</summary>
    private static GameOptions BossStage(int stageId, int route) => new()
    {
        Stage = new StageSetup
        {
            StageId = stageId, Route = route,
            Cards = new bool[StageSetup.Rows, StageSetup.Cols],
            Obstacles = new byte[StageSetup.Rows, StageSetup.Cols],
        },
        Lives = 6, Bombs = 3, FrameRand = 0, Entrance = true,
    };

    [Theory]
    [InlineData(4, 0, typeof(SinGyoku))]
    [InlineData(9, 0, typeof(YuugenMagan))]
    [InlineData(9, 1, typeof(Mima))]
    [InlineData(14, 0, typeof(Elis))]
    [InlineData(14, 1, typeof(Kikuri))]
    [InlineData(19, 0, typeof(Sariel))]
    [InlineData(19, 1, typeof(Konngara))]
    public void BossStage_IsFoughtToClearOrGameOver(int stageId, int route, Type boss)
    {
        var s = new GameSession(BossStage(stageId, route));
        Boss b = s.World.Boss!;
        Assert.IsType(boss, b);
        int hpStart = b.Hp;
        var fb = new Framebuffer();
        // Sweeps left and right a second at a time, shooting on every other tick.
        for (int t = 0; t < 60000 && s.Outcome == SessionOutcome.Running; t++)
        {
            s.Step((t / 60 % 2 == 0 ? GameButtons.Left : GameButtons.Right)
                | (t % 2 == 0 ? GameButtons.Shot : GameButtons.None));
            if (t % 256 == 0) s.Render(fb);
        }
        Assert.NotEqual(SessionOutcome.Running, s.Outcome);
        Assert.True(b.Hp < hpStart);
    }

    /// <summary>The stage's boss right after its entrance, fighting in its first phase.</summary>
    private static (GameWorld, Boss) Fighting(CardStageTests.SeLog se, int stageId = 4, int route = 0)
    {
        var w = new GameWorld(BossStage(stageId, route), se);
        Boss b = w.Boss!;
        while (!b.EntranceFrame()) { }
        return (w, b);
    }

    /// <summary>Puts the orb's previous position inside Sin-Gyoku's orb hitbox, then updates.</summary>
    private static void UpdateWithOrbInside(GameWorld w, Boss b)
    {
        w.Orb.PrevLeft = b.Left + 8;
        w.Orb.PrevTop = b.Top + 8;
        b.Update();
    }

    [Fact]
    public void OrbHit_CostsOneHp_ThenNoDamageUntilInvincibilityEnds()
    {
        var se = new CardStageTests.SeLog();
        var (w, b) = Fighting(se);
        int hp = b.Hp;
        UpdateWithOrbInside(w, b);
        Assert.Equal(hp - 1, b.Hp);
        Assert.Equal((uint)SinGyoku.HitScore, w.Score);
        Assert.True(b.Invincible);
        Assert.Contains(Boss.HitSe, se.Effects);
        // The orb stays inside: no damage until the window has run out, then the next hit lands.
        for (int i = 0; i < Boss.InvincibilityFrames; i++)
            UpdateWithOrbInside(w, b);
        Assert.Equal(hp - 1, b.Hp);
        UpdateWithOrbInside(w, b);
        Assert.Equal(hp - 2, b.Hp);
    }

    [Fact]
    public void InactiveOrbHitbox_IgnoresTheOrb_ButAShotInTheWindowHits()
    {
        var se = new CardStageTests.SeLog();
        var (w, b) = Fighting(se);
        int hp = b.Hp;
        b.HitboxOrbInactive = true;
        UpdateWithOrbInside(w, b);
        Assert.Equal(hp, b.Hp);
        Assert.False(b.Invincible);

        // Sin-Gyoku's shot window starts 16 px right of Left and 32 px below Top.
        w.Shots.Moving[0] = true;
        w.Shots.Left[0] = b.Left + 20;
        w.Shots.Top[0] = b.Top + 40;
        b.Update();
        Assert.Equal(hp - 1, b.Hp);
        Assert.True(b.Invincible);
        Assert.False(w.Shots.Moving[0]);
        Assert.Equal(1, w.Shots.DecayFrame[0]);
        // The shot's own hit sound plays; the boss-hit sound is the orb's.
        Assert.Contains(16, se.Effects);
        Assert.DoesNotContain(Boss.HitSe, se.Effects);
    }

    /// <summary>The spawn points of the pellets that the boss's next updates add.</summary>
    private static List<(int, int)> SpawnsOver(GameWorld w, Boss b, int updates, Action? before = null)
    {
        var spawns = new List<(int, int)>();
        Pellets p = w.Pellets;
        for (int t = 0; t < updates; t++)
        {
            bool[] was = (bool[])p.Moving.Clone();
            before?.Invoke();
            b.Update();
            for (int i = 0; i < Pellets.Count; i++)
                if (p.Moving[i] && !was[i]) spawns.Add((p.CurLeft[i] >> 4, p.CurTop[i] >> 4));
        }
        return spawns;
    }

    [Fact]
    public void Kikuri_OrbHitsInsideItsBox_DiscSpiralFiresFromOppositeSides_RainLinesTakeTheRankInterval()
    {
        var se = new CardStageTests.SeLog();
        var (w, b) = Fighting(se, 14, 1);
        int hp = b.Hp;
        // The box spans x 256..352 and y 132..180: above it misses, inside it hits.
        (w.Orb.Left, w.Orb.Top) = (300, 100);
        b.Update();
        Assert.Equal(hp, b.Hp);
        w.Orb.Top = 150;
        b.Update();
        Assert.Equal(hp - 1, b.Hp);

        // Phase 6 starts with the spiral along the disc: its first volley is four pellets from
        // each of two opposite points.
        (w, b) = Fighting(se, 14, 1);
        (b.Phase, b.PhaseFrame) = (6, 99);
        var volley = SpawnsOver(w, b, 5);
        Assert.Equal(8, volley.Count);
        Assert.Equal(2, volley.Distinct().Count());

        // The rain lines fire every 25 frames on Normal from frame 100 to 251, a sound for each
        // of the two souls.
        (w, b) = Fighting(se, 14, 1);
        b.Phase = 6;
        int rainStart = 0;
        for (int t = 0; t < 5000 && b.PatternCur != 3; t++)
        {
            b.Update();
            if (b.PatternCur == 2 && rainStart == 0) rainStart = se.Effects.Count;
        }
        Assert.Equal(2 * 7, se.Effects.Skip(rainStart).Count(e => e == 7));
    }

    [Fact]
    public void YuugenMagan_EastLaserHitsLikeTheOthers_MissilePairsAimAtThePlayer()
    {
        var (w, b) = Fighting(new CardStageTests.SeLog(), 9, 0);
        var eye = ((YuugenMagan)b).East;
        // The lateral lasers burn from frame 161 and hit a player wholly inside the beam.
        b.PhaseFrame = 170;
        w.Player.Left = eye.OffcenterX - 4;
        b.Update();
        Assert.False(w.PlayerIsHit);
        w.Player.Left = eye.OffcenterX - 16;
        b.Update();
        Assert.True(w.PlayerIsHit);

        // Phase 3: with the player midway between the south eyes, the pair flies out mirrored.
        (w, b) = Fighting(new CardStageTests.SeLog(), 9, 0);
        (b.Phase, b.PhaseFrame) = (3, 99);
        w.Player.Left = 324;
        for (int t = 0; t < 10 && w.Missiles.Alive == 0; t++) b.Update();
        Assert.Equal(2, w.Missiles.Alive);
        Assert.Equal(w.Missiles.VelY[0], w.Missiles.VelY[1]);
        Assert.InRange(w.Missiles.VelX[0] + w.Missiles.VelX[1], -16, 16);
    }

    [Fact]
    public void Elis_SafetyCirclePattern_FiresItsLastPelletsFromTheGirl()
    {
        var (w, b) = Fighting(new CardStageTests.SeLog(), 14, 0);
        var elis = (Elis)b;
        // Phase 5 in girl form; the seed's first draw picks the safety circle. Leaving the circle
        // at once ends it, and aimed pellets follow from the girl's centre.
        (b.Phase, b.PhaseFrame, elis.Form, elis.BatLeft, elis.BatTop) = (5, 0, Elis.FGirl, 0, 100);
        uint seed = 0;
        while (new IRand(seed).Next() % 3 != 1) seed++;
        w.Rng = new IRand(seed);
        var spawns = SpawnsOver(w, b, 600, () => w.PlayerIsHit = true);
        Assert.Contains((b.Left + 60, b.Top + 44), spawns);
        Assert.DoesNotContain((60, 144), spawns);
    }
}
