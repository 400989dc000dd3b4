using Th01.Core.Game;
using Th01.Core.Graphics;
using Th01.Core.Input;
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

    /// <summary>Sin-Gyoku right after its entrance, fighting in phase 1.</summary>
    private static (GameWorld, Boss) FightingSinGyoku(CardStageTests.SeLog se)
    {
        var w = new GameWorld(BossStage(4, 0), se);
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
        var (w, b) = FightingSinGyoku(se);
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
        var (w, b) = FightingSinGyoku(se);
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
}
