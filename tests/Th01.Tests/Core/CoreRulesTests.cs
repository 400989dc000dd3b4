/*
 * Tests core rules in isolation. It checks the bomb's frame timeline and sounds, and how pellet
 * slots are freed and reused. It also checks the 256-step angle arithmetic, and how text measuring
 * and drawing advance over glyphs that the font lacks. Most tests build a bare GameWorld from
 * default options with a SeLog that records every sound effect.
 */
using System.Collections.Generic;
using System.Linq;
using Th01.Core.Game;
using Th01.Core.Graphics;

namespace Th01.Tests.Core;

public class CoreRulesTests
{
    [Fact]
    public void Bomb_DamagesAfterTheKujiIn_AndEndsWithDamagingOff()
    {
        var se = new CardStageTests.SeLog();
        var w = new GameWorld(new GameOptions(), se);
        var damaging = new List<bool>();
        uint frame = 0;
        // UpdateFrame returns true on the frame the bomb ends. Damaging is recorded after each
        // earlier frame, so the list holds one entry per frame before EndFrame.
        while (!w.Bomb.UpdateFrame(w, frame))
        {
            damaging.Add(w.Bomb.Damaging);
            frame++;
        }

        Assert.Equal(Bomb.EndFrame, frame);
        Assert.False(w.Bomb.Damaging);
        Assert.All(damaging.Take((int)Bomb.KujiFrames), Assert.False);
        Assert.All(damaging.Skip((int)Bomb.KujiFrames), Assert.True);
        // The kuji-in sound, effect 8, is the first sound the bomb plays.
        Assert.Equal(8, se.Effects[0]);
        // Integer division: one pulse sound, effect 9, for each full PulseInterval in the damage
        // span.
        Assert.Equal((int)(Bomb.DamageFrames / Bomb.PulseInterval), se.Effects.Count(e => e == 9));
    }

    [Fact]
    public void Pellets_AShotHitAtTheEdgeFreesOnce_ASlingInAReusedSlotCurlsFromTheStart()
    {
        var w = new GameWorld(new GameOptions(), new CardStageTests.SeLog());
        Pellets p = w.Pellets;
        // A pellet flying up out of the field meets a shot on the same frame.
        p.AddSingle(300, 64, 192, 16);
        (w.Shots.Moving[0], w.Shots.Left[0], w.Shots.Top[0]) = (true, 296, 56);
        p.Update();
        // The pellet leaves the field and is hit on the same update, but Alive drops by one and no
        // further.
        Assert.Equal(0, p.Alive);

        // A spin pellet turns its slot's angle on; a sling put in that slot then curls for its
        // whole turn before it aims.
        p.AddSingle(320, 200, 0, 16, PelletMotion.Spin, 0, 320, 200);
        for (int i = 0; i < 50; i++) p.Update();
        // Freeing slot 0 by hand means the sling below is read back from slot 0.
        p.Moving[0] = false;
        p.AddSingle(320, 200, 0, 16, PelletMotion.SlingAimed, 16);
        for (int i = 0; i < 10; i++) p.Update();
        Assert.Equal(PelletGroup.None, p.FromGroup[0]);
    }

    [Fact]
    public void AngleMath_KnownAnglesAndSymmetry()
    {
        Assert.Equal(0, AngleMath.Iatan2(0, 5));
        Assert.Equal(64, AngleMath.Iatan2(5, 0));
        Assert.Equal(128, AngleMath.Iatan2(0, -5));
        Assert.Equal(192, AngleMath.Iatan2(-5, 0));
        // Angles run 0 to 255 for a full turn, with the first argument as y. So (7, 7) lands
        // halfway to 64, the quarter turn.
        Assert.Equal(32, AngleMath.Iatan2(7, 7));
        Assert.Equal(160, AngleMath.Iatan2(-7, -7));
        // Sine and cosine are scaled so that 256 stands for 1.
        Assert.Equal(256, AngleMath.Sin8(64));
        Assert.Equal(-256, AngleMath.Cos8(128));
        Assert.Equal(100 + 40, AngleMath.PolarX(100, 40, 0));
        Assert.Equal(100 + 40, AngleMath.PolarY(100, 40, 64));
        for (int a = 0; a < 256; a++)
        {
            Assert.Equal(-AngleMath.Sin8(a), AngleMath.Sin8(256 - a));
            Assert.Equal(AngleMath.Cos8(a), AngleMath.Sin8(a + 64));
            // A long enough vector at each step points back at that step.
            Assert.Equal(a, AngleMath.Iatan2(AngleMath.PolarY(0, 4096, a), AngleMath.PolarX(0, 4096, a)));
        }
    }

    /// <summary>'A' only: a dot in the top left corner of an 8 wide cell.</summary>
    private sealed class OneGlyphFont : IFontSource
    {
        /// <summary>
        /// The glyph is filled in even on failure, so the renderer must go by the return value,
        /// which is true only for 'A'.
        /// </summary>
        public bool TryGetGlyph(int codePoint, out Glyph glyph)
        {
            var rows = new byte[16];
            rows[0] = 0x80;
            glyph = new Glyph(8, rows);
            return codePoint == 'A';
        }
    }

    [Fact]
    public void TextRenderer_MeasureIsThePenAdvance_MissingGlyphsStillAdvance()
    {
        var font = new OneGlyphFont();
        var fb = new Framebuffer();
        // 'A' is 8 wide; a missing 'b' advances 8 and a missing kana 16.
        Assert.Equal(8 + 8 + 16, TextRenderer.Measure(font, "Abあ"));
        // DrawString returns the pen position after the last glyph: 10 + 8 + 8 + 16 = 42.
        Assert.Equal(10 + 32, TextRenderer.DrawString(fb, font, "Abあ", 10, 20, 5));
        Assert.Equal(5, fb.GetPixel(10, 20));
        // The missing 'b' takes its 8-pixel cell but draws nothing there.
        Assert.Equal(0, fb.GetPixel(18, 20));
        // With no font, the text measures zero width.
        Assert.Equal(0, TextRenderer.Measure(null, "A"));
    }

    [Fact]
    public void EmbeddedFonts_LoadWithAsciiAndKana()
    {
        BdfFont spleen = BdfFont.LoadSpleen8x16();
        Assert.True(spleen.TryGetGlyph('A', out Glyph a));
        Assert.Equal(8, a.Width);
        Assert.Contains(a.Rows.ToArray(), r => r != 0);

        // The kana glyph is 16 wide, matching the 16-pixel advance used for kana missing from a
        // font.
        BdfFont kanji = BdfFont.LoadShinonome16();
        Assert.True(kanji.TryGetGlyph('あ', out Glyph kana));
        Assert.Equal(16, kana.Width);
        Assert.Contains(kana.Rows.ToArray(), r => r != 0);
    }
}
