namespace Th01.Core.Graphics;

/// <summary>
/// Walks the 16 DAC entries one 4-bit step per <see cref="Step"/> until they reach their
/// target, writing every step through <see cref="Framebuffer.SetPalette4"/>.
/// </summary>
public sealed class PaletteFader
{
    /// <summary>
    /// Set by Begin before Active turns true. Step and Finish return early while inactive, so this
    /// is never read as null.
    /// </summary>
    private Framebuffer _fb = null!;
    /// <summary>
    /// 16 entries, with R, G and B at i * 3, i * 3 + 1 and i * 3 + 2.
    /// </summary>
    private readonly int[] _cur = new int[Framebuffer.ColorCount * 3];
    private readonly int[] _target = new int[Framebuffer.ColorCount * 3];

    /// <summary>True while a fade is in progress.</summary>
    public bool Active { get; private set; }

    /// <summary>
    /// Fade from one colour back to the framebuffer's current palette. Entries whose bit is
    /// set in <paramref name="keepMask"/> start at their target already.
    /// </summary>
    public void FadeFrom(Framebuffer fb, int r4, int g4, int b4, int keepMask = 0)
    {
        // Bit i of keepMask refers to palette index i; bits above 15 are ignored.
        Load(fb, _target);
        for (int i = 0; i < Framebuffer.ColorCount; i++)
        {
            bool keep = (keepMask & (1 << i)) != 0;
            _cur[i * 3] = keep ? _target[i * 3] : r4;
            _cur[i * 3 + 1] = keep ? _target[i * 3 + 1] : g4;
            _cur[i * 3 + 2] = keep ? _target[i * 3 + 2] : b4;
        }
        // Begin applies _cur at once, so the start colour shows before the first Step.
        Begin(fb);
    }

    /// <summary>
    /// Fade the framebuffer's current palette to one colour. Entries whose bit is set in
    /// <paramref name="keepMask"/> stay as they are.
    /// </summary>
    public void FadeTo(Framebuffer fb, int r4, int g4, int b4, int keepMask = 0)
    {
        Load(fb, _cur);
        for (int i = 0; i < Framebuffer.ColorCount; i++)
        {
            bool keep = (keepMask & (1 << i)) != 0;
            _target[i * 3] = keep ? _cur[i * 3] : r4;
            _target[i * 3 + 1] = keep ? _cur[i * 3 + 1] : g4;
            _target[i * 3 + 2] = keep ? _cur[i * 3 + 2] : b4;
        }
        Begin(fb);
    }

    /// <summary>
    /// Whole-palette target: 16 RGB triplets, each component clamped to 0..15.
    /// </summary>
    public void FadeToPalette(Framebuffer fb, ReadOnlySpan<int> rgb4)
    {
        if (rgb4.Length != 48) throw new ArgumentException("expected 48 components", nameof(rgb4));
        Load(fb, _cur);
        for (int i = 0; i < _target.Length; i++) _target[i] = Math.Clamp(rgb4[i], 0, 15);
        Begin(fb);
    }

    /// <summary>One 4-bit step toward the target. True while anything is still moving.</summary>
    public bool Step()
    {
        if (!Active) return false;

        bool moving = false;
        for (int i = 0; i < _cur.Length; i++)
        {
            if (_cur[i] == _target[i]) continue;
            // One unit per call. Black to white returns true 15 times, then false on the call that
            // finds nothing moving.
            _cur[i] += _cur[i] < _target[i] ? 1 : -1;
            moving = true;
        }
        Apply();
        if (!moving) Active = false;
        return Active;
    }

    /// <summary>Snap to the target, for callers that want the endpoint without 15 ticks.</summary>
    public void Finish()
    {
        if (!Active) return;
        Array.Copy(_target, _cur, _cur.Length);
        Apply();
        Active = false;
    }

    private void Begin(Framebuffer fb)
    {
        // A new fade replaces any running one; the earlier framebuffer keeps the palette it had
        // reached.
        _fb = fb;
        Active = true;
        Apply();
    }

    private void Apply()
    {
        for (int i = 0; i < Framebuffer.ColorCount; i++)
            _fb.SetPalette4(i, _cur[i * 3], _cur[i * 3 + 1], _cur[i * 3 + 2]);
    }

    private static void Load(Framebuffer fb, int[] dest)
    {
        for (int i = 0; i < Framebuffer.ColorCount; i++)
        {
            fb.GetPalette4(i, out int r, out int g, out int b);
            dest[i * 3] = r;
            dest[i * 3 + 1] = g;
            dest[i * 3 + 2] = b;
        }
    }
}
