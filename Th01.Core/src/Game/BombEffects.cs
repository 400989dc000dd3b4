using Th01.Core.Graphics;

namespace Th01.Core.Game;

/// <summary>
/// The bomb's screen effect, applied to the finished frame's palette. Original flashes the
/// whole palette white on the first frames of every pulse while the bomb damages; Softened
/// instead darkens it for a short while as the damage starts, easing in and out one step a
/// frame, with no flicker. The easing level is the effect's own state, so the renderer calls
/// Draw on every frame, bombing or not. During the kuji-in the bombing call also shows the nine
/// signs, the cels of KUZI1.GRC and then KUZI2.GRC, one after the other over the playfield.
/// </summary>
internal sealed class BombEffects
{
    /// <summary>Frames of white at the start of every pulse.</summary>
    private const uint FlashFrames = 2;

    /// <summary>Frames after the damage starts during which the softened darkening deepens.</summary>
    private const uint SoftDarkenFrames = 16;

    /// <summary>Palette steps the softened darkening takes off at most.</summary>
    private const int SoftDarkenMax = 4;

    private const int PaletteMax = 15;

    /// <summary>The kuji-in's sheets, whose cels are one-plane masks drawn in white.</summary>
    private static readonly string[] KujiSheets = ["KUZI1.GRC", "KUZI2.GRC"];

    private int _darken;

    /// <summary>
    /// The palette before this effect's last change and what the effect wrote, 16 entries of
    /// R, G and B. Entries nothing rewrote since are put back on the next frame, so a flash or
    /// darkening never outlives its frame where the scene keeps its palette between frames.
    /// </summary>
    private readonly int[] _before = new int[Framebuffer.ColorCount * 3];
    private readonly int[] _written = new int[Framebuffer.ColorCount * 3];
    private bool _changed;

    /// <summary>An idle frame: a darkening left from the bomb fades out.</summary>
    public void Draw(Framebuffer fb, IGameArt? art)
    {
        Restore(fb);
        if (_darken > 0) _darken--;
        Darken(fb);
    }

    /// <summary>A bomb frame; <paramref name="bombFrame"/> counts from the bomb's start.</summary>
    public void Draw(Framebuffer fb, IGameArt? art, uint bombFrame, VisualOptions visuals)
    {
        Restore(fb);
        if (art != null && bombFrame < Bomb.KujiFrames) DrawKuji(fb, art, bombFrame);
        bool damaging = bombFrame >= Bomb.KujiFrames && bombFrame < Bomb.EndFrame;
        uint sinceDamage = bombFrame - Bomb.KujiFrames;
        if (visuals.BombFlash == BombFlash.Original)
        {
            _darken = 0;
            if (damaging && sinceDamage % Bomb.PulseInterval < FlashFrames)
            {
                MapPalette(fb, _ => PaletteMax);
            }
            return;
        }

        if (damaging && sinceDamage < SoftDarkenFrames)
        {
            if (_darken < SoftDarkenMax) _darken++;
        }
        else if (_darken > 0)
        {
            _darken--;
        }
        Darken(fb);
    }

    /// <summary>The sign due at this frame, the kuji-in's frames shared evenly among all cels.</summary>
    private static void DrawKuji(Framebuffer fb, IGameArt art, uint bombFrame)
    {
        int total = KujiSheets.Sum(art.FrameCount);
        if (total == 0) return;
        int cel = (int)(bombFrame * total / Bomb.KujiFrames);
        foreach (string sheet in KujiSheets)
        {
            int count = art.FrameCount(sheet);
            if (cel < count)
            {
                if (art.TryGetFrame(sheet, cel, out ArtFrame f))
                    fb.DrawMono(f, Playfield.CenterX - f.Width / 2, Playfield.Top + (Playfield.Height - f.Height) / 2, PaletteMax);
                return;
            }
            cel -= count;
        }
    }

    private void Darken(Framebuffer fb)
    {
        if (_darken > 0) MapPalette(fb, c => Math.Max(0, c - _darken));
    }

    private void MapPalette(Framebuffer fb, Func<int, int> f)
    {
        for (int i = 0; i < Framebuffer.ColorCount; i++)
        {
            fb.GetPalette4(i, out _before[i * 3], out _before[i * 3 + 1], out _before[i * 3 + 2]);
            for (int c = 0; c < 3; c++) _written[i * 3 + c] = f(_before[i * 3 + c]);
            fb.SetPalette4(i, _written[i * 3], _written[i * 3 + 1], _written[i * 3 + 2]);
        }
        _changed = true;
    }

    private void Restore(Framebuffer fb)
    {
        if (!_changed) return;
        _changed = false;
        for (int i = 0; i < Framebuffer.ColorCount; i++)
        {
            fb.GetPalette4(i, out int r, out int g, out int b);
            if (r == _written[i * 3] && g == _written[i * 3 + 1] && b == _written[i * 3 + 2])
                fb.SetPalette4(i, _before[i * 3], _before[i * 3 + 1], _before[i * 3 + 2]);
        }
    }
}
