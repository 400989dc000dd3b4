/*
 * Draws one frame of gameplay into a Framebuffer from the GameSession's world each time Render is
 * called. Render clears the buffer, sets up the background and palette (from art when the art
 * supplies one, otherwise a fixed fallback palette), then layers stage cards and obstacles, the
 * boss, projectiles and effects, the orb, the player and the HUD, and finally overlays driven by
 * the session phase such as defeat whiteouts, the route menu, the bonus tally and entrance text.
 * Sprites come from IGameArt; when a frame is missing, the helpers usually fill a plain rectangle
 * so the frame still shows every object. Many effects rewrite palette entries after drawing
 * instead of changing pixels, so the order of palette writes matters. _paletteFromArt is per-frame
 * state written by DrawBackground and read by Render.
 */
using System;
using Th01.Core.Graphics;

namespace Th01.Core.Game;

/// <summary>
/// Renders the gameplay world. Where game art has been decoded it is used.
/// Synthetic rectangles are retained only as explicit missing-art fallbacks.
/// </summary>
internal sealed class GameRenderer
{
    /// <summary>
    /// Column index into CardAnim; DrawCards reads CardAnim[0][4], which is STG.PTN frame 21, for
    /// every removed card.
    /// </summary>
    private const int CardRemovedCel = 4;
    /// <summary>
    /// HUD positions in framebuffer pixels. Lives are laid out LivesPerRow to a row, ColW apart, so
    /// life index 7 lands at x = 128 + 1 * 16 = 144, y = 0 + 1 * 16 = 16.
    /// </summary>
    private const int LivesLeft = 128;
    private const int LivesTop = 0;
    private const int BombsLeft = 128;
    private const int BombsTop = 16;
    private const int LivesPerRow = 6;
    private const int ScoreLeft = 256;
    private const int ScoreTop = 16;
    private const int MaxTop = 0;
    private const int ComboLeft = 400;
    private const int RankCenterX = 600;
    private const int RankTop = 48;
    /// <summary>
    /// Sheet drawn in one flat color by DrawMono to form the HUD bar; only its opaque pixels are
    /// used.
    /// </summary>
    private const string HudMask = "mask";
    private const int TimerLeft = 512;
    private const int StageLeft = 608;
    private const int StageTop = 32;
    /// <summary>
    /// Frame numbers in STG.PTN. DrawCards picks the row with Math.Min(CardHp, 4) and the column
    /// with the current flip cel (0 when not flipping), so a card with CardHp 2 at cel 0 draws
    /// frame 11.
    /// </summary>
    private static readonly int[][] CardAnim =
    {
        new[] { 17, 18, 19, 20, 21 }, // 5 HP face
        new[] { 14, 15, 16, 18, 17 }, // 4 HP
        new[] { 11, 12, 13, 15, 14 }, // 3 HP
        new[] { 8, 9, 10, 12, 11 },   // 2 HP
        new[] { 8, 9, 10, 9, 8 },     // 1 HP
    };

    /// <summary>
    /// Basic sprite unit in pixels: it spaces HUD icons and sets the size of shot and pellet
    /// fallback squares (ColW / 2 = 8 for pellets).
    /// </summary>
    private const int ColW = 16;
    private const string Stg = "STG.PTN";
    private const string Miko = "MIKO.PTN";
    private const string MikoAc = "MIKO_AC.BOS";
    private const string MikoAc2 = "MIKO_AC2.BOS";
    /// <summary>
    /// Source of the world, the session phase and its timers, visual options and texts; read fresh
    /// on every Render call.
    /// </summary>
    private readonly GameSession _s;
    /// <summary>
    /// Optional; with null art every draw helper returns false and its caller falls back to flat
    /// rectangles or does nothing.
    /// </summary>
    private readonly IGameArt? _art;
    /// <summary>
    /// Optional; with no font, text, digits and HUD numbers are skipped, while boxes and sprites
    /// still draw.
    /// </summary>
    private readonly IFontSource? _font;
    /// <summary>
    /// Cleared at the start of Render and set by DrawBackground only when a 16-entry art palette
    /// was applied; when it stays false Render installs FallbackPalette.
    /// </summary>
    private bool _paletteFromArt;
    /// <summary>
    /// Palette components are 4-bit, 0..15, as used by SetPalette4 and GetPalette4.
    /// </summary>
    private const int PaletteMax = 15;
    private const int ColWhiteIdx = 7;
    /// <summary>
    /// With soft flashes on, a flashing color is raised by 3 per component instead of being forced
    /// to white.
    /// </summary>
    private const int SoftFlashLift = 3;
    /// <summary>
    /// Upper bound the soft defeat fade scales toward: a step count over 0..15 is rescaled to 0..9.
    /// </summary>
    private const int SoftDefeatCeiling = 9;
    private const int MakaiTop = 250;
    private const int JigokuTop = 300;
    private const int CursorLeft = 128;
    private const int ColMakai = 1;
    private const int ColJigoku = 3;
    /// <summary>
    /// RouteElapsed thresholds: entries 0..4 reveal the five menu lines in order, and entry 5
    /// reveals the cursor.
    /// </summary>
    private static readonly int[] RouteReveal = { 2, 6, 10, 14, 18, 22 };
    private const string PelletSheet = "pellet";
    private const string PelletCloudSheet = "pellet_c";
    private const byte ColWhite = 7;
    private const byte ColRed = 10;
    private const string Shape8Sheet = "shape8x8";
    /// <summary>
    /// First cel of the four-cel sparkle sequence in shape8x8; DrawSparkles uses cels 3..6.
    /// </summary>
    private const int Shape8Invincibility = 3;
    private const int Shape8InvincibilityCels = 4;
    private const string ElisGrc = "BOSS5_GR.GRC";
    private const byte ColElisFx = 4;
    private const byte ColEntranceSphere = 8;
    private const byte ColStar = 2;
    private const int Shape8Star = 1;
    private const string ScrollPicture = "BOSS7_D1.GRP";
    private const string BossPicture = "BOSS8_A1.GRP";
    private const string SlashSheet = "BOSS8.GRZ";
    private const int SealColor = 9;
    private const int Shape8Diamond = 0;
    private const string TotleSheet = "CLEAR3.GRP";
    private const string NumbSheet = "NUMB.PTN";
    private const int BonusPadLeft = 32;
    private const int BonusPadTop = 40;
    private const int BonusRows = 14;
    private const int BonusPadH = 280;
    private const int BonusHalfRows = 140;
    private const string BonusBoxSheet = "bonusbox";
    private const int KujiFirstImage = 7;
    private const int SoftDefeatCeilingKuji = 3;
    private const string SarielLow = "BOSS6_L.GRP";
    private const string SarielHigh = "BOSS6_H.GRP";
    private const string InterleaveSheet = "ileave_m";
    private const string SarielShield = "BOSS6_1.BOS";
    private const string SarielWand = "BOSS6_2.BOS";
    private const string SarielDress = "BOSS6_3.BOS";
    private const string SarielVortexSheet = "BOSS6GR1.GRC";
    private const string SarielBirdSheet = "BOSS6GR2.GRC";
    private const string SarielCrossSheet = "BOSS6GR3.GRC";
    private const byte ColSarielBird = 15;
    private const byte ColSarielLaser = 4;
    private const byte ColDetonationStart = 6;
    private const byte ColDetonation = 5;
    private const byte ColAir = 12;

    /// <summary>
    /// Pairs of angles on a 256-step circle. DrawBigCircle masks each with &amp; 0xFF (so -64
    /// becomes 192) and draws a chord between the two points on the radius-128 circle, giving six
    /// star lines.
    /// </summary>
    private static readonly (int, int)[] StarLines =
    {
        (-64, 22), (-64, 106), (22, 106), (64, -106), (64, -22), (-106, -22),
    };

    /// <summary>
    /// Drawn in this order: the entrance shows only the first SealCount pictures, while the fight
    /// draws all four.
    /// </summary>
    private static readonly string[] SealPictures =
    {
        "BOSS8_D1.GRP", "BOSS8_D2.GRP", "BOSS8_D3.GRP", "BOSS8_D4.GRP",
    };

    /// <summary>
    /// Drawn on every frame with or without a boss; Render passes null art when the player is not
    /// bombing.
    /// </summary>
    private readonly BombEffects _bomb = new();

    public GameRenderer(GameSession s, IGameArt? art, IFontSource? font)
    {
        _s = s;
        _art = art;
        _font = font;
    }

    public void Render(Framebuffer fb)
    {
        GameWorld w = _s.World;
        // Reset before DrawBackground so a frame whose art carries no palette still gets
        // FallbackPalette instead of keeping the previous frame's choice.
        _paletteFromArt = false;
        fb.Clear();
        fb.ClearTextLayer();
        if (_art is not null)
        {
            DrawBackground(fb);
        }

        // FallbackPalette writes only a handful of entries; the rest keep whatever the buffer
        // held.
        if (!_paletteFromArt)
        {
            FallbackPalette(fb);
        }

        // The Konngara entrance backdrop writes all 640x400 pixels, so it must come before
        // anything else that is drawn this frame.
        if (w.Boss is Konngara && w.Boss.Phase == 0 && _s.Phase == SessionPhase.BossEntrance)
        {
            DrawKonngaraEntranceBackdrop(fb, (Konngara)w.Boss);
        }

        if (w.Boss is Sariel sariel)
        {
            DrawSarielBackdrop(fb, sariel);
        }

        // The Konngara defeat takes over the whole screen: bomb effects are drawn without art, the
        // defeat screen clears and redraws the buffer, and the rest of the pass is skipped.
        if (_s.Phase == SessionPhase.BossDefeat && w.Boss is Konngara)
        {
            _bomb.Draw(fb, null);
            DrawKonngaraDefeat(fb, _s.DefeatElapsed);
            return;
        }

        if (w.Boss is Kikuri kx
            && kx.Phase == 0
            && _s.Phase == SessionPhase.BossEntrance)
        {
            DrawKikuriEntranceBackdrop(fb, kx);
        }

        // Hides the HUD, orb and player during Konngara's entrance, and during Sariel's entrance
        // until tick 775, which is the 400 ticks of rising picture plus the 375-tick page
        // transition in DrawSarielBackdrop.
        bool inEntrance = ((w.Boss is Konngara && w.Boss.Phase == 0)
                           || (w.Boss is Sariel se && se.Phase == 0 && se.EntranceTick <= 775))
                          && _s.Phase == SessionPhase.BossEntrance;
        // Sariel's defeat flash starts 5 ticks into the defeat; form1Flash covers the first 38
        // ticks of phase 100. Both suppress the HUD bar and HUD.
        bool defeatFlash = _s.Phase == SessionPhase.BossDefeat
                           && w.Boss is Sariel
                           && _s.DefeatElapsed >= 5;
        bool form1Flash = w.Boss is Sariel sform1
                          && w.Boss.Phase == 100
                          && sform1.Form2Ticks < 38;
        defeatFlash |= form1Flash;
        // Draws the HUD bar mask, then a 2-pixel line at rows 62..63 to close it off.
        if (!inEntrance && !defeatFlash)
        {
            DrawMono(fb, HudMask, 0, 0, 0, 10); // color 10 = HUD bar bright
            fb.FillRect(0, 62, 640, 2, 10);
        }

        if (w.Stage is not null)
        {
            DrawCards(fb, w.Stage);
            DrawObstacles(fb, w.Stage);
        }

        // The route menu shows in its own phase, or during the stage bonus of a boss that offers a
        // route choice.
        bool inRouteMenu = _s.Phase == SessionPhase.RouteSelect
                           || (_s.Phase == SessionPhase.StageBonus && w.Boss is not null && w.Boss.HasRouteSelect);
        // Bosses other than Sariel vanish once the defeat lines have spread to both screen edges,
        // which is the moment DrawDefeat switches from whiteout to fade-in.
        bool bossHidden = inRouteMenu
                          || (_s.Phase == SessionPhase.BossDefeat
                              && w.Boss is not Sariel
                              && _s.DefeatElapsed >= DefeatLineTicks(w.Boss!));
        if (w.Boss is not null && !bossHidden)
        {
            DrawBoss(fb, w.Boss);
        }

        // Later draws overwrite earlier ones, so shots sit above particles, and so on down to the
        // player and HUD.
        DrawItems(fb, w.Items);
        DrawPellets(fb, w.Pellets);
        DrawMissiles(fb, w.Missiles);
        DrawLasers(fb, w.Lasers);
        DrawParticles(fb, w.Particles);
        DrawSparkles(fb, w.Sparkles);
        DrawShots(fb, w.Shots);

        if (!inRouteMenu && !inEntrance)
        {
            DrawOrb(fb, w);
        }

        if (!inEntrance)
        {
            DrawPlayer(fb, w);
            if (!defeatFlash)
            {
                DrawHud(fb, w);
            }
        }

        // Runs after the player and HUD so the page dissolve covers them.
        if (w.Boss is Sariel sg)
        {
            DrawSarielTransformDissolve(fb, sg);
        }

        // During form1Flash, from Form2Ticks 7 the HUD bar and HUD are drawn again so they stay
        // visible over the dissolve.
        if (form1Flash && w.Boss is Sariel flashedSariel
            && flashedSariel.Form2Ticks >= 7)
        {
            DrawMono(fb, HudMask, 0, 0, 0, 10);
            fb.FillRect(0, 62, 640, 2, 10);
            DrawHud(fb, w);
        }

        if (w.Player.Bombing)
        {
            _bomb.Draw(fb, _art, w.BombFrame, _s.Visuals);
        }
        else
        {
            _bomb.Draw(fb, null);
        }

        // Defeat palette work happens here, after all sprites, because it rewrites palette entries
        // that those sprites share.
        if (_s.Phase == SessionPhase.BossDefeat && w.Boss is Sariel ssd)
        {
            DrawSarielDefeat(fb, ssd);
        }
        else if (_s.Phase == SessionPhase.BossDefeat)
        {
            DrawDefeat(fb, w.Boss);
        }
        else if (w.Boss is { } boss)
        {
            // With soft flashes the boss flash follows FlashSteady, which FlashColors turns into a
            // small lift rather than a white strobe.
            if (_s.Visuals.SoftFlashes ? boss.FlashSteady : boss.FlashOn)
            {
                FlashColors(fb, boss.FlashColors);
            }
        }

        if (inRouteMenu)
        {
            DrawRouteMenu(fb);
        }

        if (_s.Phase == SessionPhase.StageBonus)
        {
            // DrawTotle returns true once it has taken over the screen; otherwise the plain bonus
            // box is drawn.
            bool title = w.Boss is not null && DrawTotle(fb);
            if (!title)
            {
                DrawBonus(fb);
            }
        }

        if (_s.Phase == SessionPhase.Entrance)
        {
            EntranceOverlay.Draw(
                fb, _font, _s.EntranceElapsed, _s.EntranceHasTitle, w.StageId + 1);
        }
        else if (_s.Phase == SessionPhase.HarryUp)
        {
            EntranceOverlay.DrawHarryUp(fb, _font, _s.HarryUpElapsed);
        }
    }

    /// <summary>
    /// Converts one 8-bit channel of a packed RGB value to 0..15 by dividing by 17: 0xFF gives 15
    /// and 0x88 (136) gives 8.
    /// </summary>
    private static int Comp(uint rgb, int shift) => (int)((rgb >> shift) & 0xFF) / 17;

    /// <summary>
    /// Works from a snapshot of the palette and passes each 4-bit channel of each entry through f,
    /// so f always sees the value from before this call.
    /// </summary>
    private static void MapPalette(Framebuffer fb, Func<int, int> f)
    {
        Span<uint> base16 = stackalloc uint[Framebuffer.ColorCount];
        fb.Palette.CopyTo(base16);
        for (int i = 0; i < Framebuffer.ColorCount; i++)
        {
            fb.SetPalette4(i, f(Comp(base16[i], 16)), f(Comp(base16[i], 8)), f(Comp(base16[i], 0)));
        }
    }

    /// <summary>
    /// Hard flashes force each listed entry to white. Soft flashes add SoftFlashLift per channel,
    /// capped at 15, so (8, 8, 15) becomes (11, 11, 15).
    /// </summary>
    private void FlashColors(Framebuffer fb, System.Collections.Generic.IReadOnlyList<int> colors)
    {
        if (!_s.Visuals.SoftFlashes)
        {
            foreach (int c in colors)
            {
                fb.SetPalette4(c, PaletteMax, PaletteMax, PaletteMax);
            }
            return;
        }

        foreach (int c in colors)
        {
            fb.GetPalette4(c, out int r, out int g, out int b);
            fb.SetPalette4(
                c,
                Math.Min(PaletteMax, r + SoftFlashLift),
                Math.Min(PaletteMax, g + SoftFlashLift),
                Math.Min(PaletteMax, b + SoftFlashLift));
        }
    }

    /// <summary>
    /// Ticks until the defeat lines, one step of DefeatLineDistance per tick, have reached both row
    /// 0 and row 399 from DefeatStartY. With start 200 and distance 8: max(200/8+1, 199/8+1) =
    /// max(26, 25) = 26.
    /// </summary>
    private int DefeatLineTicks(Boss b)
    {
        int interval = b.DefeatLineDistance;
        int start = _s.DefeatStartY;
        return Math.Max(start / interval + 1, (399 - start) / interval + 1);
    }

    private void DrawDefeat(Framebuffer fb, Boss? boss)
    {
        // Two stages: while t < lineTicks the palette whites out and white lines spread; after
        // that the palette sinks back.
        int t = _s.DefeatElapsed;
        int lineTicks = DefeatLineTicks(boss!);
        int d = boss!.DefeatLineDistance;
        bool soft = _s.Visuals.SoftFlashes;
        if (t < lineTicks)
        {
            // One brightness step per DefeatWhiteoutInterval ticks: with t 20 and interval 4 that
            // is 5 steps, which soft mode rescales to 5 * 9 / 15 = 3.
            int steps = t / boss.DefeatWhiteoutInterval;
            if (soft)
            {
                steps = steps * SoftDefeatCeiling / PaletteMax;
            }
            // The cap is 15 normally. In soft mode it is max(c, 9), so channels already above 9
            // are not dimmed and darker ones stop at 9.
            MapPalette(fb, c => Math.Min(soft ? Math.Max(c, SoftDefeatCeiling) : PaletteMax, c + steps));
            if (soft)
            {
                // Soft mode skips the spreading lines entirely.
                return;
            }

            const int White = 7;
            int center = _s.DefeatStartY;
            // Redraws every line from k = 0 to t - 1 each frame, because the buffer was cleared at
            // the start of Render.
            for (int k = 0; k < t; k++)
            {
                fb.FillRect(0, center - d * k, 640, 1, White);
                fb.FillRect(0, center + d * k, 640, 1, White);
            }
        }
        else
        {
            // Starts at 15 and falls by one per DefeatWhiteinInterval ticks. Every channel is
            // raised to at least this floor, so colors settle back to their own values as the
            // floor drops.
            int level = PaletteMax - (t - lineTicks) / boss.DefeatWhiteinInterval;
            if (soft)
            {
                level = level * SoftDefeatCeiling / PaletteMax;
            }
            MapPalette(fb, c => Math.Max(c, Math.Max(level, 0)));
        }
    }

    private void DrawRouteMenu(Framebuffer fb)
    {
        // Outside the RouteSelect phase (the boss stage bonus) t is int.MaxValue, so every line
        // and the cursor appear at once.
        int t = _s.Phase == SessionPhase.RouteSelect ? _s.RouteElapsed : int.MaxValue;
        // Dims the whole scene by 4 levels, then restores full white for text color 7 and marks
        // the chosen route at full brightness and the other at grey 9.
        MapPalette(fb, c => Math.Max(0, c - 4));
        fb.SetPalette4(ColWhiteIdx, PaletteMax, PaletteMax, PaletteMax);
        bool makai = _s.World.RouteChosen == 0;
        fb.SetPalette4(ColMakai, makai ? PaletteMax : 9, makai ? PaletteMax : 9, makai ? PaletteMax : 9);
        fb.SetPalette4(ColJigoku, makai ? 9 : PaletteMax, makai ? 9 : PaletteMax, makai ? 9 : PaletteMax);
        if (_font is not null)
        {
            UiTexts ui = _s.Texts;
            if (t >= RouteReveal[0])
            {
                PutText(fb, ui.RouteRound, 64, 64, 7, scale: 2);
            }

            if (t >= RouteReveal[1])
            {
                PutText(fb, ui.RouteCongrats, 32, 96, 7, scale: 2);
            }

            if (t >= RouteReveal[2])
            {
                PutText(fb, ui.RouteSelect, 32, 180, 7, scale: 2);
            }

            if (t >= RouteReveal[3])
            {
                PutText(fb, ui.RouteMakai, 256, MakaiTop, ColMakai, scale: 2);
            }

            if (t >= RouteReveal[4])
            {
                PutText(fb, ui.RouteJigoku, 256, JigokuTop, ColJigoku, scale: 2);
            }
        }

        // The cursor appears only after the last reveal tick, beside whichever route line is
        // chosen; without art it is a 32x32 white square.
        if (t < RouteReveal[5])
        {
            return;
        }

        int y = makai ? MakaiTop : JigokuTop;
        if (!Draw(fb, Stg, 3, CursorLeft, y))
        {
            fb.FillRect(CursorLeft, y, 32, 32, 7);
        }
    }

    /// <summary>
    /// Draws a string glyph by glyph, 16 rows per glyph with the most significant bit leftmost,
    /// each set bit becoming a scale x scale block. Bold repeats each block one unit to the right.
    /// Returns the x after the last glyph; with no font x comes back unchanged.
    /// </summary>
    private int PutText(Framebuffer fb, string text, int x, int y, byte color, int scale = 1, bool bold = false)
    {
        if (_font is null)
        {
            return x;
        }

        foreach (System.Text.Rune rune in text.EnumerateRunes())
        {
            if (!_font.TryGetGlyph(rune.Value, out Glyph g))
            {
                // Unknown code points still advance: 16 units for characters above 0xFF and 8
                // otherwise, times scale, so the layout matches TextWidth.
                x += (rune.Value > 0xFF ? 16 : 8) * scale;
                continue;
            }

            ReadOnlySpan<byte> rows = g.Rows.Span;
            // Rows are packed whole bytes: a 16-wide glyph uses 2 bytes per row, and bit b = 9 is
            // read from byte 1 with mask 0x80 >> 1 = 0x40.
            int bytesPerRow = (g.Width + 7) / 8;
            for (int row = 0; row < 16; row++)
            {
                for (int b = 0; b < g.Width; b++)
                {
                    if ((rows[row * bytesPerRow + b / 8] & (0x80 >> (b & 7))) != 0)
                    {
                        fb.FillRect(x + b * scale, y + row * scale, scale, scale, color);
                        if (bold)
                        {
                            fb.FillRect(x + (b + 1) * scale, y + row * scale, scale, scale, color);
                        }
                    }
                }
            }

            x += g.Width * scale;
        }

        return x;
    }

    /// <summary>
    /// Width at scale 1 under the same advance rules as PutText; 0 when there is no font, which
    /// collapses the bonus box layout.
    /// </summary>
    private int TextWidth(string text)
    {
        int width = 0;
        if (_font is null)
        {
            return width;
        }

        foreach (System.Text.Rune rune in text.EnumerateRunes())
        {
            width += _font.TryGetGlyph(rune.Value, out Glyph g)
                ? g.Width
                : rune.Value > 0xFF ? 16 : 8;
        }

        return width;
    }

    /// <summary>
    /// Sets only entries 1 and 9..15 as 4-bit RGB; entries 0 and 2..8 are left as they were.
    /// </summary>
    private static void FallbackPalette(Framebuffer fb)
    {
        fb.SetPalette4(1, 6, 6, 6);
        fb.SetPalette4(9, 15, 8, 8);
        fb.SetPalette4(10, 8, 8, 15);
        fb.SetPalette4(11, 15, 15, 8);
        fb.SetPalette4(12, 8, 15, 8);
        fb.SetPalette4(13, 12, 12, 12);
        fb.SetPalette4(14, 15, 8, 15);
        fb.SetPalette4(15, 15, 15, 15);
    }

    private void DrawBackground(Framebuffer fb)
    {
        // A background picture wins and is drawn at the origin. Its palette is taken only when it
        // holds exactly 16 RGB triples.
        if (_art!.TryGetBackground(out ArtFrame bg))
        {
            if (bg.Palette.Length == 16 * 3)
            {
                ArtFrameExtensions.ApplyPalette(fb, in bg);
                _paletteFromArt = true;
            }

            ArtFrameExtensions.Draw(fb, in bg, 0, 0);
        }
        else if (_art.TryGetFrame(Stg, 0, out ArtFrame f))
        {
            if (f.Palette.Length == 16 * 3)
            {
                ArtFrameExtensions.ApplyPalette(fb, in f);
                _paletteFromArt = true;
            }
        }
    }

    /// <summary>
    /// Returns false when there is no art or the frame is missing, so the caller can fill a
    /// rectangle instead.
    /// </summary>
    private bool Draw(Framebuffer fb, string sheet, int frame, int x, int y)
    {
        if (_art is null || !_art.TryGetFrame(sheet, frame, out ArtFrame f))
        {
            return false;
        }

        ArtFrameExtensions.Draw(fb, in f, x, y);
        return true;
    }

    /// <summary>
    /// Cuts one 16x16 quadrant from a frame at least 32x32: quarter 0 top-left, 1 top-right, 2
    /// bottom-left, 3 bottom-right. For quarter 3, sx = 16 and sy = 16.
    /// </summary>
    private bool DrawQuarter(Framebuffer fb, string sheet, int frame, int quarter, int x, int y)
    {
        if (_art is null || !_art.TryGetFrame(sheet, frame, out ArtFrame f) || f.Width < 32 || f.Height < 32)
        {
            return false;
        }

        Span<byte> px = stackalloc byte[16 * 16];
        Span<byte> alpha = stackalloc byte[16 * 16];
        ReadOnlySpan<byte> src = f.Pixels.Span;
        ReadOnlySpan<byte> srcAlpha = f.Alpha.Span;

        int sx = (quarter & 1) * 16;
        int sy = (quarter >> 1) * 16;
        for (int y2 = 0; y2 < 16; y2++)
        {
            for (int x2 = 0; x2 < 16; x2++)
            {
                int i = (sy + y2) * f.Width + sx + x2;
                px[y2 * 16 + x2] = src[i];
                // A frame with no alpha plane is treated as fully opaque.
                alpha[y2 * 16 + x2] = srcAlpha.Length == 0 ? (byte)1 : srcAlpha[i];
            }
        }

        fb.Blit(px, 16, 16, x, y, alpha);
        return true;
    }

    private void DrawCards(Framebuffer fb, StageObjects st)
    {
        for (int i = 0; i < st.CardCount; i++)
        {
            if (st.CardFlagArr[i] == CardFlag.Removed)
            {
                Draw(fb, Stg, CardAnim[0][CardRemovedCel], st.CardLeft[i], st.CardTop[i]);
                continue;
            }

            int hpRow = Math.Min(st.CardHp[i], 4);
            // While flipping, the cel advances once per CardFramesPerCel frames and stops at
            // CardCelFlipped; other live cards show cel 0.
            int cel = st.CardFlagArr[i] == CardFlag.Flipping ? Math.Min(st.CardFlipFrame[i] / StageObjects.CardFramesPerCel, StageObjects.CardCelFlipped) : 0;
            if (!Draw(fb, Stg, CardAnim[hpRow][cel], st.CardLeft[i], st.CardTop[i]))
            {
                // deterministic fallback: 32px solid square keyed by state
                fb.FillRect(st.CardLeft[i] + 2, st.CardTop[i] + 2, 28, 28, (byte)((byte)st.CardFlagArr[i] == 0 ? 14 : 13));
            }

            if (_font is not null
                && st.CardScore[i] != 0
                && st.CardFlipFrame[i] >= StageObjects.CardScoreFirst)
            {
                // The score sits 8 pixels below the card top and rises one pixel per flip frame
                // past 21: at flip frame 25 it is drawn at top + 4.
                int scoreY = st.CardTop[i] + 8
                             - Math.Max(0, st.CardFlipFrame[i] - 21);
                TextRenderer.DrawString(fb, _font, st.CardScore[i].ToString(),
                    st.CardLeft[i], scoreY, 15, -1);
            }
        }
    }

    private void DrawObstacles(Framebuffer fb, StageObjects st)
    {
        for (int i = 0; i < st.ObstacleCount; i++)
        {
            int type = st.ObsType[i];
            int x = st.ObsLeft[i];
            int y = st.ObsTop[i];
            // Turrets switch between frames 23 and 24 on TurretFlag. An unknown type maps to -1
            // and is skipped with no fallback.
            int frame = type switch
            {
                ObstacleType.Bumper => 22,
                >= ObstacleType.TurretFirst and <= ObstacleType.TurretLast => st.TurretFlag(i) == 0 ? 23 : 24,
                ObstacleType.Portal => PortalFrame(st, i),
                ObstacleType.BarTop => 25,
                ObstacleType.BarBottom => 27,
                ObstacleType.BarLeft => 26,
                ObstacleType.BarRight => 28,
                _ => -1,
            };
            if (frame >= 0 && !Draw(fb, Stg, frame, x, y))
            {
                fb.FillRect(x + 4, y + 4, 24, 24, 12);
            }
        }
    }

    /// <summary>
    /// Maps the portal animation counter to a frame: 1..9 gives 30, 10..19 gives 31, and 0 or 20
    /// and above give 29.
    /// </summary>
    private static int PortalFrame(StageObjects st, int i)
    {
        int anim = st.ObsFrame[i];
        if (anim is >= 1 and < 10)
        {
            return 30;
        }

        if (anim is >= 10 and < 20)
        {
            return 31;
        }

        return 29;
    }

    private void DrawItems(Framebuffer fb, Items items)
    {
        foreach (Items.Slot s in items.Bombs)
        {
            ItemFlag f = s.Flag;
            // Only items falling or bouncing are shown; bombs use frame 32 (fallback color 10) and
            // points frame 33 (fallback color 11).
            if (f is ItemFlag.Fall or ItemFlag.Bounce
                && !Draw(fb, Stg, 32, s.Left, s.Top))
            {
                fb.FillRect(s.Left + 8, s.Top + 8, 16, 16, 10);
            }
        }

        foreach (Items.Slot s in items.Points)
        {
            ItemFlag f = s.Flag;
            if (f is ItemFlag.Fall or ItemFlag.Bounce
                && !Draw(fb, Stg, 33, s.Left, s.Top))
            {
                fb.FillRect(s.Left + 8, s.Top + 8, 16, 16, 11);
            }
        }
    }

    /// <summary>
    /// Draws the opaque pixels of a frame in a single color. Returns false if
    /// the frame is absent, so the caller can fall back to a plain fill.
    /// </summary>
    private bool DrawMono(Framebuffer fb, string sheet, int frame, int x, int y, byte color)
    {
        if (_art is null || !_art.TryGetFrame(sheet, frame, out ArtFrame f))
        {
            return false;
        }

        ReadOnlySpan<byte> px = f.Pixels.Span;
        ReadOnlySpan<byte> alpha = f.Alpha.Span;
        for (int py = 0; py < f.Height; py++)
        {
            for (int px2 = 0; px2 < f.Width; px2++)
            {
                int i = py * f.Width + px2;
                // Opacity comes from the alpha plane when present, otherwise from any nonzero
                // pixel. The source color is ignored and each opaque pixel takes the given color.
                if (alpha.Length != 0 ? alpha[i] != 0 : px[i] != 0)
                {
                    fb.SetPixel(x + px2, y + py, color);
                }
            }
        }

        return true;
    }

    private void DrawPellets(Framebuffer fb, Pellets p)
    {
        for (int i = 0; i < Pellets.Count; i++)
        {
            int decay = p.DecayFrame[i];
            if (p.Moving[i])
            {
                if (decay >= 20)
                {
                    continue;
                }

                // Pellet positions carry 4 fractional bits, so >> 4 gives pixels.
                int left = p.CurLeft[i] >> 4;
                int top = p.CurTop[i] >> 4;
                // Decay 0 gives cel 0, 1..10 give cel 1 and 11..19 give cel 2; from decay 20 the
                // pellet is no longer drawn.
                int cel = (decay + 9) / 10;
                if (!DrawMono(fb, PelletSheet, cel, left, top, ColWhite))
                {
                    fb.FillRect(left, top, ColW / 2, ColW / 2, (byte)(decay == 0 ? PaletteMax : 13));
                }
            }
            else if (p.CloudFrame[i] != 0)
            {
                int cf = p.CloudFrame[i];
                // Cloud frames 2..4 show cel 0 and 6..8 show cel 1; frames 1 and 5 draw nothing,
                // which makes the cloud flicker.
                int cel = cf is >= 2 and <= 4 ? 0 : cf is >= 6 and <= 8 ? 1 : -1;
                if (cel >= 0)
                {
                    // The cloud cel is drawn 4 pixels up and left of the cloud position; the
                    // fallback square sits at the unshifted position.
                    int left = p.CloudLeft[i] - ColW / 4;
                    int top = p.CloudTop[i] - ColW / 4;
                    if (!DrawMono(fb, PelletCloudSheet, cel, left, top, ColWhite))
                    {
                        fb.FillRect(p.CloudLeft[i], p.CloudTop[i], ColW / 2, ColW / 2, 13);
                    }
                }
            }
        }
    }

    private void DrawParticles(Framebuffer fb, ParticleField pf)
    {
        for (int i = 0; i < ParticleField.Count; i++)
        {
            if (!pf.Alive(i))
            {
                continue;
            }

            (int x, int y) = pf.PixelPos(i);
            fb.SetPixel(x, y, (byte)ColWhiteIdx);
        }
    }

    private void DrawSparkles(Framebuffer fb, InvincibilitySparkles sp)
    {
        if (!sp.Active)
        {
            return;
        }

        for (int i = 0; i < InvincibilitySparkles.Count; i++)
        {
            // Only stored frames 2..9 (ts 1..8) are drawn, and a negative Left marks a slot to
            // skip.
            int ts = sp.Frame[i] - 1;
            if (ts is < 1 or > 8)
            {
                continue;
            }

            int x = sp.Left[i];
            int y = sp.Top[i];
            if (x < 0)
            {
                continue;
            }

            // Cels rise then fall: ts 1..4 give 0..3 and ts 5..8 give 3..0, so ts 5 repeats cel 3.
            int cel = ts <= 4 ? ts - 1 : 8 - ts;
            if (!DrawMono(fb, Shape8Sheet, Shape8Invincibility + cel, x, y, ColRed))
            {
                fb.FillRect(x, y, 8, 8, 14);
            }
        }
    }

    private void DrawLasers(Framebuffer fb, ShootoutLasers lasers)
    {
        foreach (ShootoutLaser l in lasers.Slots)
        {
            if (!l.Alive)
            {
                continue;
            }

            if (_art is null || !_art.TryGetFrame("laser_s", l.WidthCel, out ArtFrame mask))
            {
                DrawLaserBars(fb, l);
                continue;
            }

            // The mask is taken from the alpha plane when present, otherwise from the pixel
            // values.
            ReadOnlySpan<byte> px = mask.Alpha.Length != 0 ? mask.Alpha.Span : mask.Pixels.Span;
            int x = l.RayStartLeft;
            int y = l.RayStartY;
            // Ray positions have 8 fractional bits, so x >> 11 is the 8-pixel column cell the ray
            // starts in and y >> 8 its row.
            int cellX = x >> 11;
            int cellY = y >> 8;
            uint dots = 0;
            for (int i = 0; i < l.RayLength; i++)
            {
                int px0 = x >> 8;
                int py = y >> 8;
                // crossing into a new 8-column cell flushes the accumulator
                if ((px0 >> 3) != cellX || py != cellY)
                {
                    PutLaserCell(fb, cellX, cellY, dots, l.Color);
                    dots = 0;
                    cellX = px0 >> 3;
                    cellY = py;
                    // stop at the play field edge (0..638 x, 64..399 y)
                    if (px0 > 638 || px0 < 0 || py < 64 || py > 399)
                    {
                        break;
                    }
                }

                // The row of the mask is chosen by the pixel's offset inside its 8-pixel cell, and
                // its 16 columns become a 16-bit pattern that spans this cell and the next. A ray
                // pixel at x 13 is in cell 1 with offset 5, and the pattern covers x 8..23.
                int dotx = px0 & 7;
                for (int col = 0; col < 16 && col < mask.Width; col++)
                {
                    if (px[dotx * mask.Width + col] != 0)
                    {
                        dots |= (uint)0x8000 >> col;
                    }
                }

                x += l.StepX;
                y += l.StepY;
            }
            // The last cell's dots, when the ray ends inside the field.
            PutLaserCell(fb, cellX, cellY, dots, l.Color);
        }
    }

    /// <summary>
    /// Writes a 16-bit pattern onto one row, most significant bit first, starting at cellX * 8.
    /// Empty patterns and rows outside 64..399 are dropped, and columns outside 0..639 are clipped.
    /// </summary>
    private static void PutLaserCell(Framebuffer fb, int cellX, int y, uint dots, int color)
    {
        if (dots == 0 || y < 64 || y >= 400)
        {
            return;
        }

        for (int col = 0; col < 16; col++)
        {
            if ((dots & (uint)(0x8000 >>> col)) != 0)
            {
                int x = cellX * 8 + col;
                if (x is >= 0 and < 640)
                {
                    fb.SetPixel(x, y, (byte)color);
                }
            }
        }
    }

    /// <summary>
    /// No laser asset found: thickened line sketch along the fixed ray.
    /// </summary>
    private static void DrawLaserBars(Framebuffer fb, ShootoutLaser l)
    {
        // Walks the same fixed-point ray and stops at the first point outside the field, painting
        // WidthCel + 1 pixels rightward at each step.
        int x = l.RayStartLeft;
        int y = l.RayStartY;
        for (int i = 0; i < l.RayLength; i++)
        {
            int px = x >> 8;
            int py = y >> 8;
            if (px is < 0 or > 638 || py is < 64 or > 399)
            {
                break;
            }

            for (int k = 0; k <= l.WidthCel; k++)
            {
                fb.SetPixel(px + k, py, (byte)l.Color);
            }

            x += l.StepX;
            y += l.StepY;
        }
    }

    private void DrawMissiles(Framebuffer fb, Missiles m)
    {
        for (int i = 0; i < Missiles.Count; i++)
        {
            if (m.Flag[i] == 0)
            {
                continue;
            }

            // Flag 1 is a missile in flight at its current position. Any other nonzero flag draws
            // at the previous position using frame 4, quarter flag - 2.
            bool airborne = m.Flag[i] == 1;
            int left = (airborne ? m.CurLeft[i] : m.PrevLeft[i]) >> 4;
            int top = (airborne ? m.CurTop[i] : m.PrevTop[i]) >> 4;
            // Sixteen direction cels are packed four per frame: direction 6 draws frame 1, quarter
            // 2.
            int dir = m.DirectionCel(i);
            bool drew = airborne
                ? DrawQuarter(fb, "BOSS3_M.PTN", dir / 4, dir % 4, left, top)
                : DrawQuarter(fb, "BOSS3_M.PTN", 4, m.Flag[i] - 2, left, top);
            if (!drew)
            {
                fb.FillRect(left, top, ColW, ColW, (byte)(airborne ? 10 : 12));
            }
        }
    }

    private void DrawShots(Framebuffer fb, Shots s)
    {
        for (int i = 0; i < Shots.Count; i++)
        {
            if (s.Moving[i])
            {
                if (!DrawQuarter(fb, Stg, PtnId.Shot, 0, s.Left[i], s.Top[i]))
                {
                    fb.FillRect(s.Left[i], s.Top[i], ColW, ColW, 11);
                }
            }
            else if (s.DecayFrame[i] != 0 && !DrawQuarter(fb, Stg, PtnId.Shot, Shots.DecayQuarterFor(s.DecayFrame[i]), s.Left[i], s.Top[i]))
            {
                fb.FillRect(s.Left[i], s.Top[i], ColW, ColW, 13);
            }
        }
    }

    private void DrawOrb(Framebuffer fb, GameWorld w)
    {
        // The orb is hidden inside a portal and during game over; AnimCel above 3 is held at the
        // last frame.
        if (w.Orb.InPortal || _s.Phase == SessionPhase.GameOver)
        {
            return;
        }

        int anim = Math.Min(w.Orb.AnimCel, 3);
        if (!Draw(fb, Stg, PtnId.Orb + anim, w.Orb.Left, w.Orb.Top))
        {
            fb.FillRect(w.Orb.Left, w.Orb.Top, 32, 32, 10);
        }
    }

    /// <summary>
    /// Picks the drawing routine by boss type; a boss type not listed here draws nothing.
    /// </summary>
    private void DrawBoss(Framebuffer fb, Boss boss)
    {
        if (boss is SinGyoku sg)
        {
            DrawSinGyoku(fb, sg);
        }
        else if (boss is Mima mima)
        {
            DrawMima(fb, mima);
        }
        else if (boss is YuugenMagan ymg)
        {
            DrawYuugenMagan(fb, ymg);
        }
        else if (boss is Kikuri kk)
        {
            DrawKikuri(fb, kk);
        }
        else if (boss is Elis el)
        {
            DrawElis(fb, el);
        }
        else if (boss is Konngara konngara)
        {
            DrawKonngara(fb, konngara);
        }
        else if (boss is Sariel sariel)
        {
            DrawSariel(fb, sariel);
        }
    }

    private void DrawSinGyoku(Framebuffer fb, SinGyoku b)
    {
        // Before its entrance starts, phase 0 outside BossEntrance draws nothing, HP bar included.
        if (b.Phase == 0 && _s.Phase != SessionPhase.BossEntrance)
        {
            return;
        }

        int left = b.Left;
        int top = b.Top;
        // Flashing takes priority over the person sprite, which takes priority over the plain
        // sphere; the cel comes from the same branch as the sheet.
        string sheet = b.Flashing ? "BOSS1_2.BOS" : b.PersonVisible ? "BOSS1_3.BOS" : "BOSS1.BOS";
        int cel = b.Flashing ? b.FlashCel : b.PersonVisible ? b.PersonCel : b.SphereImage;
        if (!Draw(fb, sheet, cel, left, top))
        {
            fb.FillRect(left, top, 24 * 4, 24 * 4, (byte)(b.Invincible ? 15 : 12));
        }

        DrawHpBar(fb, b);
    }

    private void DrawYuugenMagan(Framebuffer fb, YuugenMagan y)
    {
        foreach (YuugenMagan.Eye eye in y.Eyes)
        {
            // Eyes with Image 0 are hidden; the connecting lines are drawn over the eyes, then the
            // HP bar over everything.
            if (eye.Image == 0)
            {
                continue;
            }

            if (!Draw(fb, "BOSS2.BOS", eye.Image, eye.Left, eye.Top))
            {
                fb.FillRect(
                    eye.Left + 4,
                    eye.Top + 4,
                    56,
                    40,
                    (byte)(eye.HitboxInactive ? 13 : 12));
            }
        }

        foreach ((int x0, int y0, int x1, int y1) in y.Lines())
        {
            DrawLine(fb, x0, y0, x1, y1, 7);
        }

        DrawHpBar(fb, y);
    }

    private void DrawElis(Framebuffer fb, Elis e)
    {
        // Layer order matters: the HP bar comes first, then the entrance and attack effects, then
        // the girl or bat sprite on top.
        if (e.Phase >= 1 && e.Phase < 8)
        {
            DrawHpBar(fb, e);
        }

        foreach ((int frame, int cx, int cy) in e.EntranceSpheres())
        {
            DrawGrc(fb, frame, cx, cy, ColEntranceSphere);
        }

        if (e.HandRing is { } ring)
        {
            DrawArc(fb, ring.Item1, ring.Item2, ring.Item3, 0, 255, ColElisFx);
        }

        if (e.ActiveCircle(out bool star) is { } c)
        {
            DrawBigCircle(fb, c, star);
        }

        foreach ((int left, int top, int frame) in e.PatternSpheres())
        {
            DrawGrc(fb, frame, left, top, ColElisFx);
        }

        // Rift frames alternate every 4 phase frames: PhaseFrame 0..3 gives 4 and 4..7 gives 5.
        int riftFrame = 4 + e.PhaseFrame / 4 % 2;
        foreach ((int left, int top) in e.Rifts())
        {
            DrawGrc(fb, riftFrame, left, top, ColElisFx);
        }

        if (e.StarsShown)
        {
            for (int i = 0; i < e.StarLeft.Length; i++)
            {
                if (!DrawMono(fb, Shape8Sheet, Shape8Star, e.StarLeft[i], e.StarTop[i], ColStar))
                {
                    fb.FillRect(e.StarLeft[i], e.StarTop[i], 8, 8, ColStar);
                }
            }
        }

        // In phase 5 the bat form replaces the girl sprite and is drawn at the bat's own position
        // at the end.
        bool batHidden = e.IsBat && e.Phase == 5;
        if (e.Phase >= 1 && !batHidden)
        {
            (string sheet, int frame) = e.GirlPose();
            if (frame >= 0 && !Draw(fb, sheet, frame, e.Left, e.Top))
            {
                fb.FillRect(e.Left, e.Top, 128, 96,
                    (byte)(e.Invincible ? PaletteMax : 12));
            }
        }
        else if (e.EntranceGirlVisible)
        {
            if (e.EntranceWave is { } wave)
            {
                DrawWavy(fb, "BOSS5.BOS", 0,
                    e.Left, e.Top, wave.Item1, wave.Item2, wave.Item3);
            }
            else if (!Draw(fb, "BOSS5.BOS", 0, e.Left, e.Top))
            {
                fb.FillRect(e.Left, e.Top, 128, 96, 12);
            }
        }

        if (e.IsBat && e.Phase == 5
            && !Draw(fb, "BOSS5_3.BOS", e.BatImage, e.BatLeft, e.BatTop))
        {
            fb.FillRect(e.BatLeft, e.BatTop, 48, 32,
                (byte)(e.Invincible ? PaletteMax : 12));
        }
    }

    private void DrawGrc(Framebuffer fb, int cel, int x, int y, byte color)
    {
        if (DrawMono(fb, ElisGrc, cel, x, y, color))
        {
            return;
        }
        // Fallback square size grows with the cel, 8 pixels per cel up to cel 3 and 20 after that,
        // centred in a 32x32 cell. Cel 2 gives 16 pixels at offset 8, and cel 0 draws nothing.
        int size = cel <= 3 ? cel * 8 : 20;
        fb.FillRect(x + (32 - size) / 2, y + (32 - size) / 2, size, size, color);
    }

    /// <summary>
    /// Angles use a 256-step circle and a0..a1 is inclusive. Consecutive points are joined with
    /// lines, so a 0..255 arc is a closed circle.
    /// </summary>
    private static void DrawArc(Framebuffer fb, int cx, int cy, int r, int a0, int a1, byte color)
    {
        int px = AngleMath.PolarX(cx, r, a0), py = AngleMath.PolarY(cy, r, a0);
        for (int a = a0 + 1; a <= a1; a++)
        {
            int x = AngleMath.PolarX(cx, r, a), y = AngleMath.PolarY(cy, r, a);
            DrawLine(fb, px, py, x, y, color);
            px = x;
            py = y;
        }
    }

    private void DrawBigCircle(Framebuffer fb, Elis.BigCircle c, bool star)
    {
        byte a;
        if (c.Frame == 0)
        {
            for (int q = 0; q < 4; q++)
            {
                // Frame 0 grows four arcs, one from each quarter point, each Angle + 2 steps long
                // and capped at 64. Once Angle reaches 62 they meet as a full circle.
                DrawArc(fb, c.CenterX, c.CenterY, 128, q * 64, q * 64 + Math.Min(c.Angle + 2, 64), 7);
            }

            return;
        }

        // Star circles blink between colors 4 and 7 after frame 20, two frames each. Plain circles
        // blink from frame 8 in blocks of four frames.
        a = c.Frame > 20 && c.Frame % 4 < 2 ? (byte)4 : (byte)7;
        if (!star)
        {
            a = c.Frame >= 8 && c.Frame % 8 < 4 ? (byte)4 : (byte)7;
        }

        DrawArc(fb, c.CenterX, c.CenterY, 128, 0, 255, a);
        if (!star)
        {
            return;
        }

        foreach ((int x0, int x1) in StarLines)
        {
            DrawLine(fb, AngleMath.PolarX(c.CenterX, 128, x0 & 0xFF),
                         AngleMath.PolarY(c.CenterY, 128, x0 & 0xFF),
                         AngleMath.PolarX(c.CenterX, 128, x1 & 0xFF),
                         AngleMath.PolarY(c.CenterY, 128, x1 & 0xFF), a);
        }
    }

    private void DrawWavy(Framebuffer fb, string sheet, int cel, int x, int y,
                          int len, int amp, int phase)
    {
        // Each row shifts horizontally by amp * Sin8(angle) / 256, where the angle steps once
        // around the circle over len rows plus phase. Math.Max keeps len = 0 from dividing by
        // zero.
        int Shift(int row) => amp * AngleMath.Sin8((row * 256 / Math.Max(len, 1)) + phase) / 256;
        if (_art is null || !_art.TryGetFrame(sheet, cel, out ArtFrame f))
        {
            // Without art the sprite becomes 96 rows of a 128-wide bar in color 12, each row still
            // shifted.
            for (int row = 0; row < 96; row++)
            {
                fb.FillRect(x + Shift(row), y + row, 128, 1, 12);
            }

            return;
        }

        ReadOnlySpan<byte> px = f.Pixels.Span, alpha = f.Alpha.Span;
        for (int row = 0; row < f.Height; row++)
        {
            int s = Shift(row);
            for (int col = 0; col < f.Width; col++)
            {
                int i = row * f.Width + col;
                if (alpha.Length != 0 ? alpha[i] != 0 : px[i] != 0)
                {
                    fb.SetPixel(x + col + s, y + row, px[i]);
                }
            }
        }
    }

    private void DrawKonngara(Framebuffer fb, Konngara k)
    {
        // During the entrance only the seal pictures show; the rest of the entrance is painted by
        // DrawKonngaraEntranceBackdrop.
        bool entrance = k.Phase == 0 && _s.Phase == SessionPhase.BossEntrance;
        Konngara.EntranceView view = entrance ? k.ViewAt(k.EntranceTick) : default;
        if (entrance)
        {
            if (view.SealCount > 0)
            {
                DrawSealSyllables(fb, k, view.SealStep, view.SealCount);
            }

            return;
        }

        if (k.Phase >= 1)
        {
            DrawHpBar(fb, k);
        }

        DrawSealSyllables(fb, k, -1, SealPictures.Length);
        // Slash layers build up: every image from 0 to SlashImage is drawn, not only the latest.
        for (int i = 0; i <= k.SlashImage; i++)
        {
            DrawColorKey(fb, SlashSheet, i);
        }

        bool face = Draw(fb, "BOSS8_1.BOS", k.FaceDirection, 280, 80);
        // Expression 3 has its own sheet indexed by direction. Expressions 1 and 2 share a sheet
        // with three directions per expression, so expression 2 facing direction 1 is frame 4.
        if (k.FaceExpression == 3)
        {
            Draw(fb, "BOSS8_E2.BOS", k.FaceDirection, 280, 128);
        }
        else if (k.FaceExpression != 0)
        {
            Draw(fb, "BOSS8_E1.BOS", (k.FaceExpression - 1) * 3 + k.FaceDirection, 280, 128);
        }

        // The fallback box depends only on the face frame, not on the expression overlays.
        if (!face)
        {
            fb.FillRect(288, 120, 96, 72, (byte)(k.Invincible ? PaletteMax : 12));
        }

        if (k.DiamondsActive)
        {
            for (int i = 0; i < 4; i++)
            {
                DrawDiamond(fb, k.DiamondLeft[i], k.DiamondTop[i], SealColor);
            }
        }

        if (k.RowActive)
        {
            DrawDiamond(fb, k.RowLeft, k.RowTop, 6);
        }

        foreach (Konngara.Snakes snakes in new Konngara.Snakes[] { k.TwoSnakes, k.FourSnakes })
        {
            for (int i = 0; i < snakes.Count; i++)
            {
                if (!snakes.Alive(i))
                {
                    continue;
                }

                // Body segments 4..1 are drawn tail first, then the head segment 0 in white on
                // top.
                for (int seg = 4; seg >= 1; seg--)
                {
                    DrawDiamond(fb, snakes.Left[i][seg], snakes.Top[i][seg], SealColor);
                }

                DrawDiamond(fb, snakes.Left[i][0], snakes.Top[i][0], 7);
            }
        }

        if (k.RayActive)
        {
            DrawLine(fb, 410, 70, k.RayEndX, k.RayEndY, 6);
        }
    }

    private void DrawDiamond(Framebuffer fb, int x, int y, byte color)
    {
        if (!DrawMono(fb, Shape8Sheet, Shape8Diamond, x, y, color))
        {
            fb.FillRect(x, y, 8, 8, color);
        }
    }

    /// <summary>
    /// Draws a full-screen picture at the origin in its own colors, skipping transparent pixels and
    /// clipping to 640x400.
    /// </summary>
    private bool DrawColorKey(Framebuffer fb, string sheet, int frame)
    {
        if (_art is null || !_art.TryGetFrame(sheet, frame, out ArtFrame f))
        {
            return false;
        }

        ReadOnlySpan<byte> px = f.Pixels.Span;
        ReadOnlySpan<byte> alpha = f.Alpha.Span;
        for (int y = 0; y < Math.Min(f.Height, 400); y++)
        {
            for (int x = 0; x < Math.Min(f.Width, 640); x++)
            {
                int i = y * f.Width + x;
                if (alpha.Length != 0 ? alpha[i] != 0 : px[i] != 0)
                {
                    fb.SetPixel(x, y, px[i]);
                }
            }
        }

        return true;
    }

    private void DrawSealSyllables(Framebuffer fb, Konngara k, int entranceStep, int count)
    {
        for (int i = 0; i < count; i++)
        {
            DrawColorKey(fb, SealPictures[i], 0);
        }

        // The seal color brightness comes from the entrance step, or from SiddhamSteps while
        // flashing, or else a settled 16. Each step takes one level off white down to floors of
        // (0, 9, 10): 16 steps give (0, 9, 10) and 0 steps give (15, 15, 15).
        int steps = entranceStep >= 0 ? entranceStep : k.SiddhamFlash ? k.SiddhamSteps : 16;
        steps = Math.Min(steps, 16);
        int r = Math.Max(0, PaletteMax - steps);
        int g = Math.Max(9, PaletteMax - steps);
        int b = Math.Max(10, PaletteMax - steps);
        // Soft mode keeps the flash within 3 levels of the floor, so 0 steps give (3, 12, 13)
        // instead of white.
        if (_s.Visuals.SoftFlashes)
        {
            r = Math.Min(r, 3);
            g = 9 + Math.Min(g - 9, 3);
            b = 10 + Math.Min(b - 10, 3);
        }

        fb.SetPalette4(SealColor, r, g, b);
    }

    private void DrawKonngaraEntranceBackdrop(Framebuffer fb, Konngara k)
    {
        Konngara.EntranceView view = k.ViewAt(k.EntranceTick);
        byte[]? scroll = null;
        byte[]? boss = null;
        int scrollWidth = 0;
        int bossWidth = 0;
        if (_art is not null && _art.TryGetFrame(ScrollPicture, 0, out ArtFrame scrollFrame))
        {
            scroll = scrollFrame.Pixels.ToArray();
            scrollWidth = scrollFrame.Width;
        }

        if (_art is not null && _art.TryGetFrame(BossPicture, 0, out ArtFrame bossFrame))
        {
            boss = bossFrame.Pixels.ToArray();
            bossWidth = bossFrame.Width;
            if (bossFrame.Palette.Length == 16 * 3)
            {
                ArtFrameExtensions.ApplyPalette(fb, in bossFrame);
            }
        }

        for (int y = 0; y < 400; y++)
        {
            // Rows from PanLine down show the boss picture, or keep the existing pixel when it is
            // missing. Rows above show the scroll picture, or color 0.
            bool lower = y >= view.PanLine;
            for (int x = 0; x < 640; x++)
            {
                byte p = 0;
                if (lower)
                {
                    p = boss is not null ? boss[y * bossWidth + x] : fb.GetPixel(x, y);
                }
                else if (scroll is not null)
                {
                    p = scroll[y * scrollWidth + x];
                }

                fb.SetPixel(x, y, p);
            }
        }

        // The boss picture's palette, when applied, is capped at PaletteSteps so the scene fades
        // in; at 15 nothing is changed.
        int steps = view.PaletteSteps;
        if (steps < PaletteMax)
        {
            MapPalette(fb, c => Math.Min(c, steps));
        }

        fb.ScrollY = view.ScrollLine % 400;
    }

    private void DrawKikuri(Framebuffer fb, Kikuri k)
    {
        // The HP bar shows only in phases 2..7.
        if (k.Phase >= 2 && k.Phase < 8)
        {
            DrawHpBar(fb, k);
        }

        if (k.Phase == 0 && k.EntranceStage == 1)
        {
            DrawEntranceRings(fb, k.PhaseFrame, 70, 0);
        }

        if (!k.SoulsActive)
        {
            return;
        }

        foreach (Kikuri.Mover soul in k.Souls)
        {
            if (!Draw(fb, "TAMASII.BOS", soul.Image, soul.Left, soul.Top))
            {
                fb.FillRect(soul.Left, soul.Top, 32, 32, 11);
            }
        }

        for (int i = 0; i < 10; i++)
        {
            if (k.TearAnimFrame[i] == 0)
            {
                continue;
            }

            Kikuri.Mover tear = k.Tears[i];
            // Tears down to y 384 are drawn as falling sprites; below that they turn into a ripple
            // driven by their animation frame.
            if (tear.Top <= 384)
            {
                if (!Draw(fb, "TAMASII2.BOS", 0, tear.Left, tear.Top))
                {
                    fb.FillRect(tear.Left, tear.Top, 16, 16, 10);
                }
            }
            else
            {
                DrawRipple(fb, tear.Left, k.TearAnimFrame[i]);
            }
        }
    }

    private void DrawRipple(Framebuffer fb, int tearLeft, int frame)
    {
        // Each ring advances one step per 5 frames, and the three rings start 2 steps apart, so
        // ring 2 begins at frame 20.
        int stage = frame / 5;
        for (int ring = 0; ring < 3; ring++)
        {
            int step = stage - ring * 2;
            if (step is < 0 or > 9)
            {
                continue;
            }

            // Height rises 8 pixels a step from step 2 to 32 at step 5, then falls back to 0 at
            // step 9: step 6 gives 24. Steps 1..4 use the tall quarter 1, and the rest use quarter
            // 0.
            int rise = step == 0 ? 0 : step <= 5 ? 8 * (step - 1) : 8 * (9 - step);
            int quarter = step != 0 && step <= 4 ? 1 : 0;
            int top = 384 - rise;
            // Ring 0 is a single sprite at the tear. Rings 1 and 2 are a pair at plus and minus
            // ring * 16 pixels, each snapped down to a multiple of 8.
            for (int side = ring == 0 ? 0 : -1; side <= (ring != 0 ? 1 : 0); side += 2)
            {
                int left = (tearLeft + side * ring * 16) & -8;
                if (!DrawQuarter(fb, "TAMAYEN.PTN", 0, quarter, left, top))
                {
                    fb.FillRect(left, top + (quarter == 1 ? 0 : 8), 16, quarter == 1 ? 16 : 8, 10);
                }
            }
        }
    }

    private void DrawKikuriEntranceBackdrop(Framebuffer fb, Kikuri k)
    {
        if (k.EntranceStage == 0)
        {
            int frame = k.InvincibilityFrame;
            // Each pattern is a 16-pixel row mask with 1 keeping the pixel and 0 blanking it;
            // level 0 blanks the whole row.
            ReadOnlySpan<int> patterns = new[] { 0x2222, 0xAAAA, 0xEEEE, 0xFFFF };
            for (int y = 0; y < 400; y++)
            {
                // The dither closes in from the top and bottom edges: a row gains a level when its
                // edge distance plus 8 * h reaches the frame. At frame 10, row 0 gets level 2
                // (keeping every other pixel) and row 5 gets level 1.
                int edge = Math.Min(y, 399 - y);
                int level = 0;
                for (int h = 0; h < 4; h++)
                {
                    if (edge + 8 * h <= frame)
                    {
                        level = h + 1;
                    }
                }

                int pattern = level == 0 ? 0 : patterns[level - 1];
                for (int x = 0; x < 640; x++)
                {
                    if (((pattern >> (15 - x % 16)) & 1) == 0)
                    {
                        fb.SetPixel(x, y, 0);
                    }
                }
            }
        }

        if (_s.Visuals.SoftFlashes)
        {
            return;
        }

        // Flash colors are floored at white during stage 0, then the floor drops one level per
        // frame after PhaseFrame 71: at 80 it is 15 - 9 = 6.
        int lift = k.EntranceStage == 0
            ? PaletteMax
            : Math.Max(0, PaletteMax - Math.Max(0, k.PhaseFrame - 71));
        foreach (int c in k.FlashColors)
        {
            fb.GetPalette4(c, out int r, out int g, out int b);
            fb.SetPalette4(c, Math.Max(r, lift), Math.Max(g, lift), Math.Max(b, lift));
        }
    }

    private static void DrawEntranceRings(Framebuffer fb, int frame, int firstFrame = 70, int radiusInitial = 0)
    {
        if (frame <= firstFrame)
        {
            return;
        }

        // Radius grows 16 pixels per 4 frames past firstFrame: frame 80 with firstFrame 70 gives
        // 80/4 - 71/4 = 3, so 48.
        int radius = radiusInitial + 16 * Math.Max(0, frame / 4 - (firstFrame + 1) / 4);
        if (radius <= 0)
        {
            return;
        }

        // Indices 32..159 make four rings of 32 blocks, 8 angle steps apart, at one to four times
        // the radius.
        for (int i = 32; i < 160; i++)
        {
            int r = radius * (i / 32);
            int angle = i % 32 * 8;
            // The left comes from PolarY around 304 and is snapped to a multiple of 8; the top
            // comes from PolarX around 180.
            int left = AngleMath.PolarY(304, r, angle) & -8;
            int top = AngleMath.PolarX(180, r, angle);
            // Only blocks fully on screen are drawn, and XOR with 2 means a block that overlaps
            // itself twice cancels out.
            if (left >= 0 && top >= 0 && left + 32 <= 640 && top + 32 <= 400)
            {
                for (int y = top; y < top + 32; y++)
                {
                    for (int x = left; x < left + 32; x++)
                    {
                        fb.SetPixel(x, y, (byte)(fb.GetPixel(x, y) ^ 2));
                    }
                }
            }
        }
    }

    private void DrawMima(Framebuffer fb, Mima m)
    {
        if (m.Phase == 0 && _s.Phase != SessionPhase.BossEntrance)
        {
            return;
        }

        int left = m.Left;
        int top = m.Top;
        if (!Draw(fb, "BOSS3_1.BOS", 0, left, top))
        {
            fb.FillRect(left, top, 128, 160, (byte)(m.Invincible ? PaletteMax : 12));
        }

        // The cast pose uses cel 0; while a meteor is active the overlay cycles cels 1..4,
        // changing every 8 frames.
        int cel = m.CastVisible ? 0 : 1 + m.PhaseFrame / 8 % 4;
        if (m.CastVisible || m.MeteorActive)
        {
            Draw(fb, "BOSS3_2.BOS", cel, left, top + 48);
        }

        // Bits 0 and 1 of SquareFlag each enable one square, drawn as four edges joining
        // consecutive corners.
        if (m.SquareFlag != 0)
        {
            for (int sq = 0; sq < 2; sq++)
            {
                if (((m.SquareFlag >> sq) & 1) == 0)
                {
                    continue;
                }

                for (int c = 0; c < 4; c++)
                {
                    (int x0, int y0) = m.SquareCorner(sq, c);
                    (int x1, int y1) = m.SquareCorner(sq, (c + 1) % 4);
                    DrawLine(fb, x0, y0, x1, y1, PaletteMax);
                }
            }
        }

        DrawHpBar(fb, m);
        for (int i = 0; i < 8; i++)
        {
            (int stage, int x) = m.Pillar(i);
            // Pillars show in phase 3 while their stage is 17..32 and shrink as the stage rises:
            // height 16 * (34 - stage) is 272 at stage 17 and 32 at stage 32, standing on y 400.
            if (stage > 16 && stage <= 32 && m.Phase == 3)
            {
                int height = 16 * (34 - stage);
                if (!PillarDrawing.Draw(fb, _art, x - 16, 400, height, 10))
                {
                    fb.FillRect(x - 16, 400 - height, 32, height, 10);
                }
            }
        }
    }

    /// <summary>
    /// Each HP point is a 7x15 column at x 128 + 8p, y 48. Points below HpFirstRedWhite are red
    /// (10), points below HpFirstWhite alternate red and white by pixel column, and the rest are
    /// white (7). points overrides the count shown.
    /// </summary>
    private static void DrawHpBar(Framebuffer fb, Boss b, int? points = null)
    {
        int red = b.HpFirstRedWhite;
        int white = b.HpFirstWhite;
        for (int p = 0; p < (points ?? b.Hp); p++)
        {
            for (int row = 0; row < 15; row++)
            {
                for (int c = 0; c < 7; c++)
                {
                    byte color = p < red ? (byte)10
                        : p < white ? ((c & 1) == 0 ? (byte)10 : (byte)7)
                        : (byte)7;
                    fb.SetPixel(128 + p * 8 + c, 48 + row, color);
                }
            }
        }
    }

    private static void DrawLine(Framebuffer fb, int x0, int y0, int x1, int y1, byte c)
    {
        // Bresenham straight line
        int dx = Math.Abs(x1 - x0);
        // dy is kept negative so err = dx + dy can decide both axis steps in one test; both
        // endpoints are plotted.
        int dy = -Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            fb.SetPixel(x0, y0, c);
            if (x0 == x1 && y0 == y1)
            {
                break;
            }

            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    private void DrawPlayer(Framebuffer fb, GameWorld w)
    {
        Player p = w.Player;

        // While bombing in normal play only the bomb pose is drawn, with no other player sprite.
        if (p.Bombing && _s.Phase == SessionPhase.Playing)
        {
            if (!Draw(fb, Miko, 3, p.Left, Player.Top))
            {
                fb.FillRect(p.Left, Player.Top, ColW * 2, ColW * 2, 9);
            }
            return;
        }

        if (_s.Phase == SessionPhase.MissAnimation && _s.MissStage == 1)
        {
            // During miss stage 1, two effect sprites, at the player and at EffectLeft, alternate
            // between frames 20 and 21 each frame.
            int celDelta = _s.MissFrame % 2;
            DrawMissEffect(fb, w.Player.Left, celDelta);
            DrawMissEffect(fb, _s.EffectLeft, celDelta);
            return;
        }

        switch (p.SpriteKind)
        {
            case PlayerSpriteKind.Ptn32:
                // Ptn32 cels are numbered from 64, so the offset is removed to index MIKO.PTN.
                if (!Draw(fb, Miko, p.SpriteCel - 64, p.SpriteLeft, Player.Top))
                {
                    fb.FillRect(p.SpriteLeft, Player.Top, ColW * 2, ColW * 2, 9);
                }
                break;
            case PlayerSpriteKind.Bos48x48:
                // 48x48 sprites are pinned to y 352 instead of Player.Top; a sprite kind not
                // listed draws nothing.
                if (!Draw(fb, MikoAc, p.SpriteCel, p.SpriteLeft, 352))
                {
                    fb.FillRect(p.SpriteLeft, 352, 48, 48, 9);
                }
                break;
            case PlayerSpriteKind.Bos48x32:
                if (!Draw(fb, MikoAc2, p.SpriteCel, p.SpriteLeft, Player.Top))
                {
                    fb.FillRect(p.SpriteLeft, Player.Top, 48, 32, 9);
                }
                break;
        }
    }

    private void DrawMissEffect(Framebuffer fb, int left, int cel)
    {
        if (!Draw(fb, Miko, 20 + cel, left, Player.Top))
        {
            fb.FillRect(left, Player.Top, ColW * 2, ColW * 2, 12);
        }
    }

    private void DrawHud(Framebuffer fb, GameWorld w)
    {
        for (int i = 0; i < w.RemLives; i++)
        {
            int left = LivesLeft + i % LivesPerRow * ColW;
            int top = LivesTop + i / LivesPerRow * ColW;
            if (!DrawQuarter(fb, Stg, 0, 0, left, top))
            {
                fb.FillRect(left + 2, top + 2, 12, 12, 9);
            }
        }

        for (int i = 0; i < w.RemBombs; i++)
        {
            if (!DrawQuarter(fb, Stg, 0, 1, BombsLeft + i * ColW, BombsTop))
            {
                fb.FillRect(BombsLeft + i * ColW + 2, BombsTop + 2, 12, 12, 11);
            }
        }

        if (_font is null)
        {
            return;
        }

        // Scores are clamped to 9999999 to fit seven digits; the timer is drawn only while a stage
        // is loaded.
        Digits(fb, ScoreLeft, MaxTop, (int)Math.Min(w.HudHiScore, 9999999u), 7);
        Digits(fb, ComboLeft, MaxTop, w.CardComboMax, 2);
        Digits(fb, ScoreLeft, ScoreTop, (int)Math.Min(w.Score, 9999999u), 7);
        Digits(fb, ComboLeft, ScoreTop, w.CardComboCur, 2);
        TextRenderer.DrawString(fb, _font, (w.StageId + 1).ToString().PadLeft(2),
            StageLeft, StageTop, 7, -1);
        string rank = w.Rank.ToString().ToUpperInvariant();
        TextRenderer.DrawString(fb, _font, rank,
            RankCenterX - TextRenderer.Measure(_font, rank) / 2, RankTop, 7, -1);

        // card timer exists only while cards are active
        if (w.Stage is not null)
        {
            Digits(fb, TimerLeft, MaxTop, w.Timer.Value, 4);
        }
    }

    /// <summary>
    /// Writes exactly `digits` characters, rightmost first, 16 pixels apart, with leading zeros.
    /// Higher digits are dropped, so 12345 in 4 digits shows 2345.
    /// </summary>
    private void Digits(Framebuffer fb, int x, int y, int value, int digits)
    {
        for (int d = digits - 1; d >= 0; d--)
        {
            TextRenderer.DrawString(fb, _font!, ((char)('0' + value % 10)).ToString(),
                x + d * 16 + 4, y, 7, -1);
            value /= 10;
        }
    }

    private bool DrawTotle(Framebuffer fb)
    {
        // The title sequence needs a stage bonus and a full 640x400 title picture; otherwise the
        // caller draws the plain bonus box.
        if (_s.Bonus is not StageBonus b)
        {
            return false;
        }

        if (_art is null || !_art.TryGetFrame(TotleSheet, 0, out ArtFrame title)
            || title.Width != 640 || title.Height != 400)
        {
            return false;
        }

        int elapsed = _s.BonusElapsed;
        // Before SceneTicks it returns true without drawing, which holds back DrawBonus and leaves
        // the gameplay frame in place.
        if (elapsed < TotleTimeline.SceneTicks)
        {
            return true;
        }

        // The current frame is copied because rows are rewritten in place while reading shifted
        // pixels.
        byte[] background = fb.Pixels.ToArray();
        ReadOnlySpan<byte> art = title.Pixels.Span;
        for (int y = 0; y < 400; y++)
        {
            int shift = Math.Min(640, TotleTimeline.RowSteps(elapsed, y) * TotleTimeline.SlideDots);
            if (shift == 0)
            {
                continue;
            }

            for (int x = 0; x < 640; x++)
            {
                // Even rows slide one way and odd rows the other. Pixels pushed past an edge are
                // replaced by the title art wrapped from the other side: an even row shifted 64
                // reads x 600 from art column 24.
                int src = (y & 1) == 0 ? x + shift : x - shift;
                byte p = (uint)src < 640u
                    ? background[y * 640 + src]
                    : art[y * 640 + (src < 0 ? src + 640 : src - 640)];
                fb.SetPixel(x, y, p);
            }
        }

        if (title.Palette.Length == 16 * 3)
        {
            int steps = TotleTimeline.PaletteSteps(elapsed);
            // Each channel moves toward the title palette by at most `steps` per frame, so the
            // palette blends over several frames.
            int Step(int from, int to) => from + Math.Clamp(to - from, -steps, steps);
            ReadOnlySpan<byte> target = title.Palette.Span;
            for (int i = 0; i < Framebuffer.ColorCount; i++)
            {
                uint current = fb.Palette[i];
                fb.SetPalette4(i,
                    Step(Comp(current, 16), target[i * 3]),
                    Step(Comp(current, 8), target[i * 3 + 1]),
                    Step(Comp(current, 0), target[i * 3 + 2]));
            }
        }

        if (elapsed >= TotleTimeline.PictureAt)
        {
            int n = _s.World.StageId + 1;
            Draw(fb, NumbSheet, n / 10, TotleTimeline.StageNumberLeft, TotleTimeline.StageNumberTop);
            // The tens digit uses the shared StageNumberLeft, and the units digit sits at x 256.
            Draw(fb, NumbSheet, n % 10, 256, TotleTimeline.StageNumberTop);
        }

        // Numbers roll in after TimeAt. Slots are visited in order and the loop stops at the first
        // slot whose start has not arrived.
        int valueMilli = (elapsed - TotleTimeline.TimeAt) * 1000;
        if (valueMilli >= 0)
        {
            foreach (TotleTimeline.DigitSlot slot in TotleTimeline.Slots(b, out _))
            {
                if (valueMilli < slot.StartMilli)
                {
                    break;
                }
                int numeral = TotleTimeline.Numeral(
                    Math.Min(slot.Steps, (valueMilli - slot.StartMilli) / TotleTimeline.StepMilli),
                    slot.Steps, slot.Digit);
                if (numeral >= 0)
                {
                    // NUMB.PTN packs four numerals per frame from frame 10, so numeral 6 is frame
                    // 11, quarter 2.
                    DrawQuarter(fb, NumbSheet, 10 + numeral / 4, numeral & 3,
                                TotleTimeline.MetricLeft + slot.Place * TotleTimeline.DigitW, slot.Top);
                }
            }
        }

        return true;
    }

    private void DrawBonus(Framebuffer fb)
    {
        int RowY(int row) => 80 + row * 16;

        if (_s.Bonus is not StageBonus b)
        {
            return;
        }

        UiTexts ui = _s.Texts;
        bool wide = ui.FullwidthNumerals;
        // Six digits at 16 pixels full-width or 8 otherwise; the content width is the wider of the
        // title and the total label plus a 16-pixel gap and those digits.
        int digitStride = 6 * (wide ? 16 : 8);
        int contentW = Math.Max(TextWidth(ui.BonusTitle),
                                TextWidth(ui.BonusTotal) + 16 + digitStride);
        DrawBonusBox(fb, BonusPadLeft + contentW);
        // The box always opens; the text waits until the box has finished opening after
        // BonusBoxTicks.
        if (_font is null
            || _s.BonusElapsed < GameSession.BonusBoxTicks)
        {
            return;
        }

        int left = 48;
        // With full-width numerals digits start at U+FF10, otherwise at '0'.
        string Num(int d) => ((char)((wide ? 0xFF10 : '0') + d)).ToString();
        string Digits(long value, int count)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = count - 1; i >= 0; i--)
            {
                sb.Append(Num((int)(value / (long)Math.Pow(10, i) % 10)));
            }

            return sb.ToString();
        }

        void Label(string text, int row)
        {
            PutText(fb, text, left, RowY(row), 7, bold: true);
        }

        void Metric(int value, int row)
        {
            // Each metric shows four digits plus a literal trailing 0 and a space: 123 becomes
            // "01230 ", right-aligned to the content width.
            PutText(fb, Digits(value, 4) + Num(0) + (wide ? "\u3000" : " "),
                    left + contentW + 16 - digitStride,
                    RowY(row), 7, bold: true);
        }

        string title = ui.BonusTitle;
        const int TitleStageLeft = 6;
        // Characters 6 and 7 of the title are replaced with the two-digit stage number, so stage
        // id 4 writes "05"; shorter titles are left unchanged.
        if (title.Length >= TitleStageLeft + 2)
        {
            title = title[..TitleStageLeft] + Digits(
                _s.World.StageId + 1, 2)
                + title[(TitleStageLeft + 2)..];
        }

        PutText(fb, title,
                left + (contentW - TextWidth(title)), RowY(0),
                10, bold: true);
        Label(ui.BonusSubtitle, 2);
        Label(ui.BonusTime, 3);
        Label(ui.BonusCardCombo, 5);
        Label(ui.BonusResources, 7);
        Label(ui.BonusStage, 9);
        Label(ui.BonusTotal, 11);
        PutText(fb, ui.BonusHitKey,
                left + contentW - 32 - TextWidth(ui.BonusHitKey),
                RowY(13), 10, bold: true);
        Metric(b.Time, 3);
        Metric(b.CardCombo, 5);
        Metric(b.Resources, 7);
        Metric(b.StageNumber, 9);
        // The total is divided by 10 and a literal 0 appended, keeping the last digit shown as 0.
        PutText(fb, Digits(b.Total / 10u, 5) + Num(0),
                left + contentW - digitStride, RowY(11), 7, bold: true);
    }

    private void DrawBonusBox(Framebuffer fb, int paddedW)
    {
        int rows = Math.Min(BonusHalfRows, 6 * _s.BonusElapsed + 1);
        ArtFrame pattern = default;
        bool patterned = _art is not null
                         && _art.TryGetFrame(BonusBoxSheet, 0, out pattern)
                         && pattern.Width == 8 && pattern.Height == 4;
        const int CenterLine = 180;
        for (int r = 0; r < rows; r++)
        {
            for (int col = 0; col < paddedW; col++)
            {
                int x = BonusPadLeft + col;
                bool visible = true;
                if (patterned)
                {
                    ReadOnlySpan<byte> mask = pattern.Alpha.Length != 0
                        ? pattern.Alpha.Span : pattern.Pixels.Span;
                    // An 8x4 pattern tiles the box by row and by absolute x; only mask pixels set
                    // are blacked out, which leaves a dithered box. Without the pattern the box is
                    // solid black.
                    visible = mask[(r % 4) * 8 + (x & 7)] != 0;
                }
                if (visible)
                {
                    fb.SetPixel(x, CenterLine - r, 0);
                    fb.SetPixel(x, CenterLine + r, 0);
                }
            }
        }
    }

    private void DrawKonngaraDefeat(Framebuffer fb, int tick)
    {
        DrawKonngaraDefeatScreen(fb, tick);
        if (_s.Visuals.ScreenShake && tick is >= 91 and <= 160)
        {
            // Shake alternates ScrollY between 24 and 8 each tick from 91 to 160: tick 91 gives 24
            // and tick 92 gives 8.
            fb.ScrollY = 8 + (tick - 91 + 1) % 2 * 16;
        }
    }

    private void DrawKonngaraDefeatScreen(Framebuffer fb, int tick)
    {
        // Cleared every tick because the defeat screen replaces the whole frame.
        fb.Clear();
        const int Player = 90, Fade = Player + 4;
        const int White = Fade + 56;
        if (tick < White)
        {
            // Up to tick 150 the kuji images step one image per 10 ticks, from image 7 to 15.
            // Color 0 lights white on the ticks KujiBackgroundLit picks before tick 90, unless
            // soft flashes are on.
            int level = Math.Min(tick / 10, 8);
            int lit = !_s.Visuals.SoftFlashes && tick < Player
                      && Konngara.KujiBackgroundLit(tick) ? PaletteMax : 0;
            fb.SetPalette4(0, lit, lit, lit);
            DrawColorKey(fb, SlashSheet, KujiFirstImage + level);
            if (tick >= Fade)
            {
                // From tick 94 the palette fades by one level per 4 ticks: tick 101 is 2 levels
                // down.
                int steps = (tick - Fade + 1) / 4;
                MapPalette(fb, c => Math.Max(0, c - steps));
            }

            return;
        }

        // Ticks 150..154 and from 427 show only the cleared buffer, with color 0 black.
        if (tick < 155 || tick >= 427)
        {
            fb.SetPalette4(0, 0, 0, 0);
            return;
        }

        if (Picture(ScrollPicture, out ArtFrame s))
        {
            for (int y = 0; y < 400; y++)
            {
                for (int x = 0; x < 640; x++)
                {
                    fb.SetPixel(x, y, s.Pixels.Span[y * s.Width + x]);
                }
            }

            if (s.Palette.Length == 48)
            {
                ArtFrameExtensions.ApplyPalette(fb, in s);
            }
        }

        int shake = tick - 166;
        if (shake >= 0 && tick <= 426 && _s.Visuals.ScreenShake)
        {
            fb.ScrollY = shake * 32 % 400;
        }

        // The scroll picture fades in from tick 162, one level per 8 ticks (162 gives 1, 170 gives
        // 2). From 318 it fades out again: tick 358 caps at 15 - 5 = 10.
        int level2 = tick < 162 ? 0 : Math.Min((tick - 162) / 8 + 1, PaletteMax);
        if (tick >= 318)
        {
            level2 = Math.Min(level2, Math.Max(0, PaletteMax - (tick - 318) / 8));
        }

        MapPalette(fb, c => Math.Min(c, level2));
    }

    private static string SarielBg(int index) => $"BOSS6_A{index + 1}.GRP";

    /// <summary>
    /// Succeeds only for a full 640x400 picture, so callers can index pixels by y * Width + x
    /// without bounds checks.
    /// </summary>
    private bool Picture(string name, out ArtFrame f)
    {
        f = default;
        return _art is not null && _art.TryGetFrame(name, 0, out f)
               && f.Width == 640 && f.Height == 400;
    }

    /// <summary>
    /// For each pixel, takes the over picture where overAt is true, otherwise the under picture,
    /// otherwise keeps the current pixel.
    /// </summary>
    private void ComposePictures(Framebuffer fb, ArtFrame? under, ArtFrame? over,
                                 Func<int, int, bool> overAt)
    {
        for (int y = 0; y < 400; y++)
        {
            for (int x = 0; x < 640; x++)
            {
                byte p = over is ArtFrame top && overAt(x, y)
                    ? top.Pixels.Span[y * top.Width + x]
                    : under is ArtFrame bottom
                        ? bottom.Pixels.Span[y * bottom.Width + x]
                        : fb.GetPixel(x, y);
                fb.SetPixel(x, y, p);
            }
        }
    }

    /// <summary>
    /// Returns a per-pixel test for where the new page shows. Diagonals count 8x8 cells, 0 to 128
    /// across the screen. One wave advances from the top-left and one from the bottom-right, each
    /// letting through only the cells its interleave mask leaves clear.
    /// </summary>
    private Func<int, int, bool> DiagonalPageTransition(int frame)
    {
        bool Interleave(int mask, int x, int y)
        {
            if (_art is not null
                && _art.TryGetFrame(InterleaveSheet, mask, out ArtFrame m)
                && m.Width == 8 && m.Height == 8)
            {
                return m.Pixels.Span[(y & 7) * 8 + (x & 7)] != 0;
            }

            // deterministic checker fallback only when the interleave masks are absent
            return mask != 1 ? (x + y & 1) == 0 : (x + y & 1) == 1;
        }

        return (x, y) =>
        {
            int diagonal = (x >> 3) + (y >> 3);
            bool forward = diagonal <= frame;
            bool backward = 128 - diagonal <= frame;
            return (forward && !Interleave(1, x, y)) || (backward && !Interleave(2, x, y));
        };
    }

    private void DrawSarielBackdrop(Framebuffer fb, Sariel s)
    {
        if (s.Phase == 0)
        {
            int entranceTick = Math.Max(s.EntranceTick, 1);
            if (entranceTick <= 400)
            {
                int line = 400 - entranceTick;
                bool low = Picture(SarielLow, out ArtFrame under);
                bool high = Picture(SarielHigh, out ArtFrame over);
                ComposePictures(fb, low ? under : null, high ? over : null,
                                (x, y) => y >= line);
                if (high && over.Palette.Length == 48)
                {
                    ArtFrameExtensions.ApplyPalette(fb, in over);
                }

                fb.ScrollY = line % 400;
                return;
            }

            bool haveLine = Picture(SarielHigh, out ArtFrame top);
            bool havePage = Picture(SarielBg(0), out ArtFrame page);
            // After tick 400, the rising picture gives way to background 0 through the diagonal
            // transition. From 375 ticks later the page is shown in full.
            int mask = Sariel.TransitionFrameAt(entranceTick - 400);
            ComposePictures(
                fb, haveLine ? top : null, havePage ? page : null,
                entranceTick - 400 >= 375
                    ? (_, _) => true
                    : DiagonalPageTransition(mask));
            if (havePage && page.Palette.Length == 16 * 3)
            {
                ArtFrameExtensions.ApplyPalette(fb, in page);
            }

            return;
        }

        if (s.Phase == 99)
        {
            DrawSarielTransformation(fb, s, s.PhaseFrame);
            return;
        }

        // Early phase 100 continues the transformation timeline at frame 282 + Form2Ticks, the
        // same numbering SarielTransformTick uses.
        if (s.Phase == 100 && s.Form2Ticks < 38)
        {
            DrawSarielTransformation(fb, s, 282 + s.Form2Ticks);
            return;
        }

        if (s.Phase >= 100)
        {
            if (Picture(SarielBg(5), out ArtFrame form2))
            {
                ComposePictures(fb, form2, null, (_, _) => false);
                if (form2.Palette.Length == 48)
                {
                    ArtFrameExtensions.ApplyPalette(fb, in form2);
                }
            }

            // Phase 100 also pulses color 6 from the boss's PulseR, PulseG and PulseB values.
            if (s.Phase == 100)
            {
                fb.SetPalette4(6, s.PulseR, s.PulseG, s.PulseB);
            }
            return;
        }

        if (Picture(SarielBg(s.BackgroundId), out ArtFrame bg))
        {
            ComposePictures(fb, bg, null, (_, _) => false);
            if (bg.Palette.Length == 48)
            {
                ArtFrameExtensions.ApplyPalette(fb, in bg);
            }

            // Gust streaks run only in the even phases 2..8 from frame 50, over the background
            // just drawn.
            if (s.Phase is 2 or 4 or 6 or 8 && s.PhaseFrame >= 50)
            {
                DrawGustStreaks(fb, s);
            }
        }

        if (_s.Visuals.ScreenShake && s.ShakeLine != 0)
        {
            fb.ScrollY = s.ShakeLine % 400;
        }
    }

    private void DrawGustStreaks(Framebuffer fb, Sariel s)
    {
        // Only GustId 0..2 draw streaks.
        if (s.GustId >= 3)
        {
            return;
        }

        int offsetX = s.GustCalls * 32;
        ReadOnlySpan<byte> streak = stackalloc byte[] { 2, 3, 4, 3, 2 };
        for (int y = 0; y < 400; y += 4) // every fourth line
        {
            // Phase varies the streak start per row within 0..7: row 8, GustId 1, GustCalls 2
            // gives (10 + 3 + 14) % 8 = 3.
            int phase = (y / 4 * 5 + s.GustId * 3 + s.GustCalls * 7) % 8;
            for (int i = 0; i < 5; i++)
            {
                // Five 8-pixel segments run leftward, 16 pixels apart, colored 2, 3, 4, 3, 2; they
                // paint only pixels currently in color 12.
                int x = offsetX + phase - i * 16;
                // old underlay color 12 is transparent
                for (int dx = x; dx < x + 8; dx++)
                {
                    if (dx >= 0 && dx < 640 && fb.GetPixel(dx, y) == ColAir)
                    {
                        fb.SetPixel(dx, y, streak[i]);
                    }
                }
            }
        }
    }

    private void DrawSariel(Framebuffer fb, Sariel s)
    {
        if (s.Phase == 0 && _s.Phase == SessionPhase.BossEntrance)
        {
            // After the 400-tick rise and 375-tick page transition, rings expand at double speed
            // from a 16-pixel start.
            int ringTick = s.EntranceTick - 400 - 375;
            if (ringTick > 0)
            {
                DrawEntranceRings(fb, ringTick * 2, 1, 16);
            }

            return;
        }

        bool hpPhase = s.Phase is >= 1 and <= 8 or 100;
        if (hpPhase && (s.Phase != 100 || s.Form2Ticks >= 7))
        {
            // In phases 1 and 100 the bar shows HpShown until InitialHpRendered, so it can fill up
            // before tracking real HP.
            bool live = s.InitialHpRendered || !(s.Phase is 1 or 100);
            DrawHpBar(fb, s, live ? s.Hp : s.HpShown);
        }

        if (s.Phase == 101)
        {
            return;
        }

        // Form one covers phases 1..8 and the transformation phase 99; its body parts are drawn
        // only then. Phase 100 goes straight to patterns.
        bool formOne = s.Phase is >= 1 and <= 8 || s.Phase == 99;
        if (!formOne && s.Phase != 100)
        {
            return;
        }

        if (formOne)
        {
            if (s.WandStage > 0 && !Draw(fb, SarielWand, s.WandStage - 1, 296, 48))
            {
                fb.FillRect(336, 48, 24, 64, 12);
            }

            if (s.DressShown && !Draw(fb, SarielDress, s.DressCel, 280, 192))
            {
                fb.FillRect(280, 192, 96, 32, 13);
            }

            if (s.ShieldShown && !Draw(fb, SarielShield, s.ShieldCel, 304, 144))
            {
                fb.FillRect(304, 144, s.Width, s.Height, (byte)(s.Invincible ? PaletteMax : 12));
            }
        }

        if (hpPhase)
        {
            DrawSarielPatterns(fb, s);
        }
    }

    private void DrawSarielPatterns(Framebuffer fb, Sariel s)
    {
        int t = s.PhaseFrame;
        for (int i = 0; i < 30; i++)
        {
            if (s.ParticleAlive[i] && s.Phase is 3 or 7)
            {
                // Three particle pools, each 30 slots, are drawn only in their own phases. The
                // horizontal positions of phase-100 particles are stored times 10.
                fb.FillRect(s.ParticleLeft[i], s.ParticleTop[i], 2, 2, 4);
            }

            if (s.WavyAlive[i] && s.Phase == 5)
            {
                fb.FillRect(AngleMath.PolarY(s.WavyLeft[i], 16, s.WavyAge[i]),
                            s.WavyTop[i], 2, 2, 4);
            }

            if (s.HParticleAlive[i] && s.Phase == 100)
            {
                fb.FillRect(s.HParticleLeft[i] / 10, s.HParticleTop[i], 2, 2, 4);
            }
        }

        for (int i = 0; i < 30; i++)
        {
            if (s.BirdAlive[i])
            {
                // A hatching bird plays cels 1..5 as its hatch counter drops from 25 (25 gives 1,
                // 1 gives 5). A grown bird alternates cels 6 and 7 every 5 frames.
                int v = s.BirdHatch[i] > 0
                    ? 1 + (25 - s.BirdHatch[i]) / 5
                    : 6 + t / 5 % 2;
                DrawGrcSprite(fb, SarielBirdSheet, v, s.BirdLeft[i] >> 4,
                              s.BirdTop[i] >> 4, ColSarielBird, 20);
            }
        }

        if (s.Phase == 1 && s.PatternCur == 0 && s.WarningRadius > 0)
        {
            // From frame 50 a new spawner gets the warning circle every 10 frames: t 75 shows
            // spawner 2.
            int j = (t - 50) / 10;
            if (j is >= 0 and < 10)
            {
                DrawDottedEllipse(fb, s.SpawnerX[j], s.SpawnerY[j],
                                  s.WarningRadius, s.WarningRadius, 1, 4);
            }
        }

        if (s.VorticesShown && t < 320)
        {
            for (int i = 0; i < 2; i++)
            {
                DrawGrcSprite(fb, SarielVortexSheet, t % 3,
                              s.VortexLeft[i], s.VortexTop[i], 7, 24);
            }
        }

        if (s.Phase == 1 && s.PatternCur == 2 && t is > 50 and < 200)
        {
            for (int i = 0; i < s.EggsAlive; i++)
            {
                DrawGrcSprite(fb, SarielBirdSheet, 0, s.EggLeft[i], s.EggTop[i],
                              ColSarielBird, 16);
            }

            // The spawner cross alternates cels each frame and cycles its color through 2..5.
            DrawGrcSprite(fb, SarielCrossSheet, t % 2,
                          s.SpawnerLeft >> 4, s.SpawnerTop >> 4,
                          (byte)(t % 4 + 2), 20);
        }

        if (s.Phase == 3 && s.PatternCur == 0)
        {
            int x = s.SnowflakeLeft >> 4;
            int y = s.SnowflakeTop >> 4;
            // Snowflake state 2 draws the falling flake. From state 3 it draws detonation ellipses
            // at player height, with the color changing after state 4 and a star added from state
            // 5.
            if (s.SnowflakeState == 2)
            {
                if (!DrawMono(fb, Shape8Sheet, 2, x, y, 7))
                {
                    fb.FillRect(x, y, 8, 8, 7);
                }
            }
            else if (s.SnowflakeState >= 3)
            {
                int yc = Player.Top + 16;
                byte color = s.SnowflakeState <= 4 ? ColDetonationStart : ColDetonation;
                DrawDottedEllipse(fb, x, yc, s.SnowRadiusOuter1,
                                  s.SnowRadiusOuter2, 8, color);
                DrawDottedEllipse(fb, x, yc, s.SnowRadiusOuter2,
                                  s.SnowRadiusOuter1, 8, color);
                DrawDottedEllipse(fb, x, yc, s.SnowRadiusInner,
                                  s.SnowRadiusInner, 6, 7);
                if (s.SnowflakeState >= 5
                    && !DrawMono(fb, Shape8Sheet, 1, s.SnowStarLeft,
                                 s.SnowStarTop, 7))
                {
                    fb.FillRect(s.SnowStarLeft, s.SnowStarTop, 8, 8, 7);
                }
            }
        }

        // Rays skip frames 100, 150 and 200, leaving a one-frame gap at each.
        if (s.Phase == 5 && s.PatternCur is 0 or 2 or 5
            && t > s.RayStartFrame && t > 50 && t < 250
            && t != 100 && t != 150 && t != 200)
        {
            // The ray end moves with its velocity from the frame after RayStartFrame.
            int step = t - s.RayStartFrame - 1;
            DrawLine(fb, 320, 120, s.RayOriginX + step * s.RayVelX,
                     s.RayOriginY + step * s.RayVelY, 7);
        }

        if (s.Phase == 5 && s.PatternCur == 3 && t is >= 150 and < 200)
        {
            // The sweep angle follows triangular numbers, so it speeds up: t 155 gives 5 * 6 / 2 =
            // 15.
            int angle = (t - 150) * (t - 150 + 1) / 2 & 255;
            DrawLine(fb, 320, 160, AngleMath.PolarX(320, 140, angle),
                     AngleMath.PolarY(160, 140, angle), 7);
        }

        bool cardRays = s.Phase == 7
                        && (s.PatternCur == 0 && t is > 50 and < 100
                            || s.PatternCur == 2 && t is > 50 and < 130);
        bool form2Rays = s.Phase == 100 && s.PatternCur is 2 or 7
                         && t >= 50 && s.RaysTargetY > 185;
        if (cardRays || form2Rays)
        {
            int cx = 320;
            int cy = cardRays ? 120 : 185;
            int left = s.RaysTargetLeftX;
            // The second ray mirrors the first across the screen centre, and the end sprites are
            // placed symmetrically for the given width.
            int right = 639 - s.RaysTargetLeftX;
            int y = s.RaysTargetY;
            DrawLine(fb, cx, cy, left, y, 7);
            DrawLine(fb, cx, cy, right, y, 7);
            int cel = 3 + t / 2 % 3, w = cardRays ? 8 : 32;
            DrawGrcSprite(fb, SarielVortexSheet, cel, left - (32 - w), y - 16, 7, 24);
            DrawGrcSprite(fb, SarielVortexSheet, cel, 640 - w - left, y - 16, 7, 24);
        }

        if (s.Phase == 100)
        {
            if (s.PatternCur is 1 or 6 && t >= 50 && t < 140)
            {
                // The ring grows 16 pixels every 4 frames from a 32-pixel radius: t 57 gives 2
                // steps, so 64.
                DrawDottedEllipse(fb, 320, 185, (t - 49) / 4 * 16 + 32,
                                  (t - 49) / 4 * 16 + 32, 1, 7);
            }

            for (int i = 0; i < 30; i++)
            {
                int flag = s.LeafFlag[i];
                // Leaf flags 2..5 are not drawn. Flag 1 uses leaf_s, and other flags face by the
                // sign of the X velocity; positions are stored times 10.
                if (flag != 0 && (flag < 2 || flag > 5))
                {
                    string sheet = flag == 1 ? "leaf_s"
                        : s.LeafVelocityX(i) < 0 ? "leaf_l" : "leaf_r";
                    int x = s.LeafLeft[i] / 10;
                    int y = s.LeafTop[i] / 10;
                    if (!DrawMono(fb, sheet, 0, x, y, 7))
                    {
                        fb.FillRect(x, y, 8, 8, 7);
                    }
                }
            }
        }
    }

    /// <summary>Draw an active sparse mono cel in its mask color.</summary>
    private void DrawGrcSprite(Framebuffer fb, string sheet, int cel, int x, int y,
                               byte color, int fallbackSize)
    {
        if (!DrawMono(fb, sheet, cel, x, y, color))
        {
            // The fallback square is centred on the 32x32 cel.
            fb.FillRect(x + 16 - fallbackSize / 2, y + 16 - fallbackSize / 2,
                        fallbackSize, fallbackSize, color);
        }
    }

    private static void DrawDottedEllipse(Framebuffer fb, int cx, int cy, int rx,
                                          int ry, int step, byte color)
    {
        // Plots one dot every `step` angle units of 256: step 1 gives 256 dots and step 8 gives
        // 32.
        for (int a = 0; a <= 255; a += step)
        {
            fb.SetPixel(AngleMath.PolarX(cx, rx, a),
                        AngleMath.PolarY(cy, ry, a), color);
        }
    }

    private void DrawSarielTransformation(Framebuffer fb, Sariel s, int t)
    {
        if (Picture(SarielBg(s.BackgroundId), out ArtFrame bg))
        {
            ComposePictures(fb, bg, null, (_, _) => false);
            if (bg.Palette.Length == 48)
            {
                ArtFrameExtensions.ApplyPalette(fb, in bg);
            }
        }

        // Between frames 7 and 209 color 15 strobes with Form1DefeatFlash. Soft mode replaces the
        // strobe with SoftStrobe, which runs only over that window's first 28 frames.
        if (t is >= 7 and < 210)
        {
            if (_s.Visuals.ScreenShake && s.Phase == 99
                && s.Form1DefeatShakeLine != 0)
            {
                fb.ScrollY = s.Form1DefeatShakeLine;
            }

            if (!_s.Visuals.SoftFlashes)
            {
                int level = s.Form1DefeatFlash ? PaletteMax : 0;
                fb.SetPalette4(15, level, level, level);
                return;
            }

            SoftStrobe(fb, t - 7);
        }
    }

    /// <summary>
    /// Reveals background 4 over the screen through the diagonal transition for dissolve frames
    /// 0..129.
    /// </summary>
    private void DrawSarielTransformDissolve(Framebuffer fb, Sariel s)
    {
        int framePhase = SarielTransformTick(s);
        int frame = framePhase < 0 ? -1 : Sariel.TransformFrame(framePhase);
        if (frame is < 0 or >= 130)
        {
            return;
        }

        if (!Picture(SarielBg(4), out ArtFrame destination))
        {
            return;
        }

        Func<int, int, bool> mask = DiagonalPageTransition(frame);
        ReadOnlySpan<byte> src = destination.Pixels.Span;
        for (int y = 0; y < 400; y++)
        {
            for (int x = 0; x < 640; x++)
            {
                if (mask(x, y))
                {
                    fb.SetPixel(x, y, src[y * destination.Width + x]);
                }
            }
        }

        // From phase tick 210 the destination palette takes over, and color 2 starts 3 levels
        // brighter, losing one level per 6 ticks: tick 216 adds 2 and tick 228 adds none.
        if (framePhase >= 210
            && destination.Palette.Length == 48)
        {
            ArtFrameExtensions.ApplyPalette(fb, in destination);
            int bright = 3 - Math.Clamp((framePhase - 210) / 6, 0, 3);
            if (bright > 0)
            {
                fb.GetPalette4(2, out int r, out int g, out int b);
                fb.SetPalette4(2, Math.Min(PaletteMax, r + bright),
                               Math.Min(PaletteMax, g + bright),
                               Math.Min(PaletteMax, b + bright));
            }
        }
    }

    /// <summary>
    /// Phase 99 counts its own frames, and early phase 100 continues from 282, so one timeline
    /// spans both phases; -1 means no transformation.
    /// </summary>
    private static int SarielTransformTick(Sariel s) => s.Phase switch
    {
        99 => s.PhaseFrame,
        100 when s.Form2Ticks < 38 => 282 + s.Form2Ticks,
        _ => -1,
    };

    private void SoftStrobe(Framebuffer fb, int i)
    {
        if (i >= 28) { return; }
        // n rises to 8 over 14 frames, then returns to 0 by frame 27. Color 15 moves n/8 of the
        // way toward grey 8: with r 15 and n 4, 15 + (-7 * 4) / 8 = 12.
        int n = i < 14 ? i * 8 / 14 : (27 - i) * 8 / 13;
        fb.GetPalette4(15, out int r, out int g, out int b);
        fb.SetPalette4(15, r + (8 - r) * n / 8, g + (8 - g) * n / 8,
                       b + (8 - b) * n / 8);
    }

    private void DrawSarielDefeat(Framebuffer fb, Sariel s)
    {
        int tick = _s.DefeatElapsed;
        if (tick is >= 5 and < 464
            && _s.Visuals.ScreenShake)
        {
            // Shake alternates ScrollY between 16 (416 % 400) and 386 every two ticks, from tick 5
            // until 463.
            fb.ScrollY = (tick / 2 % 2 == 0 ? 416 : 386) % 400;
        }

        // The fade starts after tick 384 at one level per 4 ticks (tick 400 is 4 levels down) and
        // is fully black from 464.
        int steps = tick switch
        {
            >= 464 => PaletteMax,
            > 384 => (tick - 384) / 4,
            _ => 0,
        };
        if (steps > 0)
        {
            MapPalette(fb, c => Math.Max(0, c - steps));
        }
    }
}
