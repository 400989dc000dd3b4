using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

/// <summary>
/// The two video pages: page 0 is on screen, page 1 holds the picture that page 0 is restored from.
/// </summary>
public sealed class VramPages(Framebuffer? page0, Framebuffer? page1)
{
    public Framebuffer Page0 { get; } = page0 ?? new Framebuffer();
    public Framebuffer Page1 { get; } = page1 ?? new Framebuffer();

    /// <summary>Copies a block of page 1 over the same block of page 0.</summary>
    public void Restore(int x, int y, int w, int h) => Page0.CopyRect(Page1, x, y, w, h);

    /// <summary>Copies all of page 1's pixels onto page 0; the palette stays.</summary>
    public void RestoreAllPixels() => Page0.CopyPixelsFrom(Page1);
}
