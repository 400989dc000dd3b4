using System.Collections.Generic;
using System.Linq;
using Th01.Core.Audio;
using Th01.Core.Game;
using Th01.Core.Graphics;
using Th01.Core.Input;

namespace Th01.Tests.Core;

public class CardStageTests
{
    /// <summary>Keeps every effect id the session plays.</summary>
    internal sealed class SeLog : ISoundSink
    {
        public readonly List<int> Effects = new();
        public void PlayBgm(string trackFileName) { }
        public void StopBgm() { }
        public void FadeOutBgm() { }
        public void PlaySe(int effectId) => Effects.Add(effectId);
    }

    /// <summary>Stage 1 with one card in the top left corner, far from the orb's start.</summary>
    private static GameSession OneCardStage(SeLog se, VisualOptions? visuals = null, IGameArt? art = null)
    {
        var cards = new bool[StageSetup.Rows, StageSetup.Cols];
        cards[0, 0] = true;
        var setup = new StageSetup { StageId = 0, Route = 0, Cards = cards, Obstacles = new byte[StageSetup.Rows, StageSetup.Cols] };
        return new GameSession(new GameOptions { Stage = setup, FrameRand = 0, Bombs = 1 }, se, art, visuals: visuals);
    }

    /// <summary>The two kuji-in sheets, cel i of each a full 32x32 mask; no other art.</summary>
    private sealed class KujiArt : IGameArt
    {
        private static readonly ArtFrame Cel = new(32, 32, new byte[32 * 32], Enumerable.Repeat((byte)1, 32 * 32).ToArray(), default);

        public int FrameCount(string sheet) => sheet is "KUZI1.GRC" or "KUZI2.GRC" ? 3 : 0;

        public bool TryGetFrame(string sheet, int frame, out ArtFrame art)
        {
            art = Cel;
            return frame < FrameCount(sheet);
        }
    }

    /// <summary>Starts play with a shot, fires one more, then bombs with left and right held and a shot.</summary>
    private static void StartAndBomb(GameSession s)
    {
        GameButtons[] script =
        [
            GameButtons.None, GameButtons.Shot, GameButtons.None, GameButtons.None,
            GameButtons.Shot, GameButtons.None, GameButtons.None, GameButtons.None,
            GameButtons.Left | GameButtons.Right, GameButtons.Left | GameButtons.Right | GameButtons.Shot,
        ];
        foreach (GameButtons b in script) s.Step(b);
    }

    [Fact]
    public void ShotAndBomb_FlipTheCardAndClearTheStage()
    {
        var se = new SeLog();
        GameSession s = OneCardStage(se);
        StartAndBomb(s);
        Assert.Equal(SessionPhase.Playing, s.Phase);
        Assert.Contains(1, se.Effects);

        uint scoreBefore = s.World.Score;
        bool damaged = false;
        for (int i = 0; i < 400 && s.Phase != SessionPhase.StageBonus; i++)
        {
            s.Step(GameButtons.None);
            damaged |= s.World.Bomb.Damaging;
        }

        Assert.Equal(0, s.World.RemBombs);
        Assert.True(damaged);
        // Kuji-in once, then the pulses; the bomb's damage flipped the only card.
        Assert.Equal(1, se.Effects.Count(e => e == 8));
        Assert.Contains(9, se.Effects);
        Assert.Contains(2, se.Effects);
        Assert.Equal(SessionPhase.StageBonus, s.Phase);
        Assert.True(s.World.Score > scoreBefore);

        // The tally moves on when a held shot is let go.
        for (int i = 0; i < GameSession.BonusBoxTicks + 2; i++) s.Step(GameButtons.Shot);
        s.Step(GameButtons.None);
        Assert.Equal(SessionPhase.Cleared, s.Phase);
        Assert.NotNull(s.CarryOver);
    }

    [Fact]
    public void Bomb_ShowsTheKujiSignsOverThePlayfieldOnlyDuringTheKujiIn()
    {
        GameSession s = OneCardStage(new SeLog(), art: new KujiArt());
        var fb = new Framebuffer();
        StartAndBomb(s);
        var signed = new List<bool>();
        for (int i = 0; i < (int)Bomb.EndFrame; i++)
        {
            s.Step(GameButtons.None);
            s.Render(fb);
            signed.Add(fb.GetPixel(Playfield.CenterX, Playfield.Top + Playfield.Height / 2) == 15);
        }
        Assert.All(signed.Take((int)Bomb.KujiFrames - 1), Assert.True);
        Assert.All(signed.Skip((int)Bomb.KujiFrames + 1), Assert.False);
    }

    private static bool AllWhite(Framebuffer fb) => fb.Palette.ToArray().All(c => (c & 0xFFFFFF) == 0xFFFFFF);

    private static int Brightness(Framebuffer fb)
    {
        int sum = 0;
        for (int i = 0; i < Framebuffer.ColorCount; i++)
        {
            fb.GetPalette4(i, out int r, out int g, out int b);
            sum += r + g + b;
        }
        return sum;
    }

    /// <summary>The palette of every frame rendered while the bomb runs, and of one idle frame before it.</summary>
    private static (int Idle, List<(bool White, int Brightness)> Frames) RenderBomb(BombFlash flash)
    {
        GameSession s = OneCardStage(new SeLog(), new VisualOptions { BombFlash = flash });
        var fb = new Framebuffer();
        s.Step(GameButtons.None);
        s.Render(fb);
        int idle = Brightness(fb);
        StartAndBomb(s);
        var frames = new List<(bool, int)>();
        for (int i = 0; i < (int)Bomb.EndFrame + 20; i++)
        {
            s.Step(GameButtons.None);
            s.Render(fb);
            frames.Add((AllWhite(fb), Brightness(fb)));
        }
        return (idle, frames);
    }

    [Fact]
    public void BombFlash_OriginalFlashesWhite_SoftenedOnlyDarkensSmoothly()
    {
        var original = RenderBomb(BombFlash.Original).Frames;
        Assert.Contains(original, f => f.White);
        Assert.Contains(original, f => !f.White);

        var (idle, soft) = RenderBomb(BombFlash.Softened);
        Assert.DoesNotContain(soft, f => f.White);
        Assert.Contains(soft, f => f.Brightness < idle);
        // One palette step a frame at most, over 16 entries of three channels: no flicker.
        for (int i = 1; i < soft.Count; i++)
            Assert.InRange(soft[i].Brightness - soft[i - 1].Brightness, -48, 48);
        Assert.Equal(idle, soft[^1].Brightness);
    }
}
