using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

/// <summary>
/// Plays an ending cut scene, showing 320x200 quarters of its pictures and
/// caption text with the original timing. A picture is shown as one 320x200
/// slice of its file.
/// </summary>
public sealed class Slideshow
{
    /// <summary>
    /// Pixel size of one quarter, the slice of a set that is shown at a time.
    /// </summary>
    public const int PicW = 320;

    public const int PicH = 200;
    const int PicLeft = 160;

    const int PicTop = 100;
    const byte TextColor = 15;

    /// <summary>Caption lines are spaced 32 pixels apart.</summary>
    const int CaptionLineHeight = 32;

    readonly IScreenImages _images;
    readonly IReadOnlyList<SlideStep> _steps;
    readonly IFontSource? _font;
    readonly ICaptionSource? _captions;
    readonly SlideEffects _effects;

    /// <summary>Y of the current caption block.</summary>
    int _captionY;

    /// <summary>Vertical scroll applied to the whole screen.</summary>
    int _scrollY;

    /// <summary>
    /// Whether the picture is to be drawn as the whole source image rather
    /// than as a quarter of it.
    /// </summary>
    bool _full;

    /// <summary>
    /// Index of the next step to run, so StepIndex is one past the step now holding.
    /// </summary>
    int _index;

    /// <summary>Ticks the current step has left before the next one runs.</summary>
    int _remaining;

    int _toneFrom;
    int _toneTarget;

    /// <summary>Length of the current tone sweep in ticks, or 0 for none.</summary>
    int _toneTicks;

    int _toneElapsed;

    /// <summary>
    /// Valid only while _hasSet is true.
    /// </summary>
    ArtFrame _set;
    bool _hasSet;
    /// <summary>
    /// Pixels to blit: one 320x200 quarter, or the whole set when _full is true; null draws no
    /// picture.
    /// </summary>
    byte[]? _quarter;

    public bool Finished { get; private set; }
    
    public int StepIndex => _index;

    /// <summary>The caption lines in force.</summary>
    string[] _captionLines = [];
    readonly List<PutText> _texts = [];

    /// <summary>
    /// Which quarter of the screen the loaded picture occupies (0 to 3), or -1
    /// when none has been shown.
    /// </summary>
    int _quarterIndex = -1;

    /// <summary>
    /// Palette tone from -15 (black) through 0 (unchanged) to 15 (white). Starting at -15 keeps the
    /// screen black until a step sets the tone.
    /// </summary>
    public int Tone { get; set; } = -15;

    public Slideshow(IScreenImages images, IReadOnlyList<SlideStep> steps,
                     IFontSource? font = null, ICaptionSource? captions = null,
                     SlideEffects? effects = null)
    {
        _effects = effects ?? SlideEffects.Original;
        _images = images;
        _steps = steps;
        _font = font;
        _captions = captions;
        // Runs the steps that have no hold up to the first one that has, so the first Render
        // already shows them. It must come after the fields it reads are set.
        Advance();
    }

    /// <summary>
    /// Runs one frame of the show: advances any fade, and once the step's hold
    /// has elapsed moves to the next.
    /// </summary>
    public void Tick()
    {
        if (Finished) return;

        if (_toneTicks > 0)
        {
            _toneElapsed++;
            // Linear sweep with integer division: from -15 to 0 over 96 ticks, tick 48 gives -15 +
            // 15*48/96 = -8.
            Tone = _toneFrom + (_toneTarget - _toneFrom) * Math.Min(_toneElapsed, _toneTicks) / _toneTicks;
            if (_toneElapsed >= _toneTicks) _toneTicks = 0;
        }

        if (_remaining > 0) _remaining--;
        if (_remaining == 0) Advance();
    }

    void Advance()
    {
        // Steps without a hold run back to back in one call. Only ShowPic, ToneTo and Wait set
        // _remaining and so end the loop.
        while (_remaining == 0)
        {
            if (_index >= _steps.Count)
            {
                Finished = true;
                return;
            }
            switch (_steps[_index++])
            {
                case LoadPics load:
                    // A failed load leaves _hasSet false, so picture steps then show nothing and
                    // Render shows only a grey ramp.
                    _hasSet = _images.TryLoad(load.File, out _set);
                    // Loading a set also drops the old captions and placed text.
                    Blank();
                    break;
                case Caption caption:
                    var lines = _captions?.Lines(caption.Scene) ?? [];
                    // An out-of-range First or a negative Count gives fewer lines or none instead
                    // of throwing.
                    int first = Math.Clamp(caption.First, 0, lines.Count);
                    _captionLines = [.. lines.Skip(first).Take(Math.Max(0, caption.Count))];
                    _captionY = caption.Y;
                    break;
                case ClearCaption: _captionLines = []; break;
                case PutText text: _texts.Add(text); break;
                case ClearPic: Blank(); break;
                case ShowPic pic:
                    SetQuarter(pic.Quarter);
                    // At least one tick, so a zero or negative hold still shows the picture for a
                    // frame and ends the loop.
                    _remaining = Math.Max(1, pic.Hold);
                    break;
                case SetPic set:
                    SetQuarter(set.Quarter);
                    break;
                case ShowFull:
                    _full = true;
                    _quarter = _hasSet ? [.. _set.Pixels.Span] : null;
                    break;
                case ToneTo fade:
                    _toneFrom = Tone;
                    _toneTarget = Math.Clamp(fade.Target, -15, 15);
                    _toneTicks = Math.Max(1, fade.Ticks);
                    _toneElapsed = 0;
                    // The fade holds the show for its whole length, so a Wait that follows adds to
                    // it.
                    _remaining = _toneTicks;
                    break;
                case SetTone set:
                    // Cancels any sweep still running, which would otherwise overwrite this tone
                    // on the next tick.
                    _toneTicks = 0;
                    Tone = Math.Clamp(set.Tone, -15, 15);
                    break;
                case Scroll scroll:
                    // With shake turned off, every scroll becomes 0.
                    _scrollY = _effects.Shake ? scroll.Y : 0;
                    break;
                case StrobeTone strobe:
                    _toneTicks = 0;
                    Tone = Math.Clamp(_effects.SoftFlashes ? strobe.SoftTone : strobe.Tone, -15, 15);
                    break;
                case StrobePic strobe:
                    SetQuarter(_effects.SoftFlashes ? strobe.SoftQuarter : strobe.Quarter);
                    break;
                case Wait wait:
                    _remaining = Math.Max(1, wait.Ticks);
                    break;
            }
        }
    }

    void Blank()
    {
        _quarterIndex = -1;
        _quarter = null;
        _full = false;
        _captionLines = [];
        _texts.Clear();
    }

    void SetQuarter(int q)
    {
        _full = false;
        _quarterIndex = q;
        _quarter = _hasSet ? ExtractQuarter(q) : null;
    }

    /// <summary>
    /// Copies the 320x200 slice for quarter <paramref name="q"/> out of the set,
    /// or returns a blank slice when the set is too small to hold it.
    /// </summary>
    byte[] ExtractQuarter(int q)
    {
        var src = _set.Pixels.Span;
        var dst = new byte[PicW * PicH];
        // Quarters run left to right, then top to bottom: q = 3 takes x 320, y 200 of a 640x400
        // set.
        int left = (q & 1) * PicW;
        int top = (q >> 1) * PicH;
        // The blank slice draws entirely in palette index 0.
        if (_set.Width < left + PicW || _set.Height < top + PicH) return dst;
        for (int row = 0; row < PicH; row++)
            src.Slice((top + row) * _set.Width + left, PicW).CopyTo(dst.AsSpan(row * PicW));
        return dst;
    }

    /// <summary>
    /// Draws the current picture, captions and tone into the framebuffer.
    /// </summary>
    public void Render(Framebuffer fb)
    {
        fb.ScrollY = _scrollY;
        fb.Clear(0);
        // Without a set, indices map to a grey ramp and no text or tone is drawn.
        if (!_hasSet)
        {
            for (int i = 0; i < 16; i++) fb.SetPalette4(i, i, i, i);
            return;
        }
        var palette = _set.Palette.Span;
        // The palette is reloaded from the set every frame, so the tone never compounds across
        // frames.
        for (int i = 0; i < 16; i++)
            fb.SetPalette4(i, palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2]);
        if (_quarter is not null)
        {
            if (_full) fb.Blit(_quarter, _set.Width, _set.Height, 0, 0);
            else fb.Blit(_quarter, PicW, PicH, PicLeft, PicTop);
        }
        DrawText(fb);
        // Applied last, after the set's palette is in place, so the tone scales the set's colours.
        ApplyTone(fb, Tone);
    }

    /// <summary>
    /// Draws the captions, each line centred and aligned to 8 pixels, and any
    /// placed text over the picture.
    /// </summary>
    void DrawText(Framebuffer fb)
    {
        if (_font is null) return;
        for (int i = 0; i < _captionLines.Length; i++)
        {
            int width = TextRenderer.Measure(_font, _captionLines[i]);
            // Centres on x 320 and rounds the left edge up to a multiple of 8: a 200-pixel line
            // gives (320 - 100 + 7) & ~7 = 224.
            int x = (PicW - width / 2 + 7) & ~7;
            TextRenderer.DrawString(fb, _font, _captionLines[i],
                x, _captionY + i * CaptionLineHeight, TextColor);
        }
        foreach (var text in _texts)
            TextRenderer.DrawString(fb, _font, text.Text, text.X, text.Y, TextColor);
    }

    /// <summary>
    /// Scales every palette entry towards black, or towards white for a positive
    /// tone.
    /// </summary>
    static void ApplyTone(Framebuffer fb, int tone)
    {
        if (tone == 0) return;
        for (int i = 0; i < 16; i++)
        {
            fb.GetPalette4(i, out int r, out int g, out int b);
            fb.SetPalette4(i, Scale(r, tone), Scale(g, tone), Scale(b, tone));
        }
    }

    /// <summary>
    /// Scales one level: to black for a negative tone, to white for a positive
    /// one.
    /// </summary>
    static int Scale(int c, int tone)
    {
        // Level 8 at tone -5 gives 8*10/15 = 5, and at tone 5 gives 8 + 7*5/15 = 10. Tone -15
        // gives 0 and tone 15 gives 15.
        return tone >= 0 ? c + (0x0F - c) * tone / 0x0F : c * (0x0F + tone) / 0x0F;
    }
}
