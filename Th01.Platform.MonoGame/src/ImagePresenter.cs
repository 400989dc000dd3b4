/*
 * Draws a rendered texture scaled into a destination rectangle in one of three looks. Present gets
 * a plan from FilterPlan.Choose using the filter and the horizontal scale. It then draws either
 * one point- or linear-sampled copy, or two offset linear copies clipped by a scissor rectangle,
 * and may lay dark bands from Scanlines.Rows over the result. The presenter caches the band list
 * per texture height and destination height, and lazily creates a 1x1 white texture that Dispose
 * releases. Each step runs its own SpriteBatch Begin/End, so the batch must not already be begun.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Th01.Platform.MonoGame;

/// <summary>
/// `Image.Draw` が出した1枚のテクスチャを、出力先サイズにどう見せるかの選択。
///
/// - Sharp   : 点サンプリング。
/// - Smooth  : bilinear で描き、TapShift だけ斜めにずらした2枚目を 50% で重ねる。
/// - それ以外: 点サンプリングの上に、出力先の高さに合わせた暗帯（Scanlines）を重ねる。
/// </summary>
public sealed record FilterPlan(
    bool Linear,
    bool TwoTap,
    int TapShift,
    bool Scanlines)
{
    /// <summary>
    /// TapShift is half the scale, rounded, with a floor of 1. Scale 4.0 gives 2, scale 3.0 gives
    /// Round(1.5)=2, and scale 1.0 gives Round(0.5)=0, which is raised to 1.
    /// </summary>
    public static FilterPlan Choose(ImageFilter filter, double scale) => filter switch
    {
        ImageFilter.Sharp => new FilterPlan(false, false, 0, false),
        ImageFilter.Smooth => new FilterPlan(true, true,
                                             Math.Max(1, (int)Math.Round(scale * 0.5)), false),
        _ => new FilterPlan(false, false, 0, true),
    };
}

/// <summary>
/// Scanlines の帯の列挙。出力先の高さが行数の2倍に満たなければ 1px おきの帯、
/// それ以上なら各行の下端に行の高さの約 1/3 の帯を敷く
/// </summary>
public static class Scanlines
{
    public const int Alpha = 110;

    public static IReadOnlyList<(int Y, int H)> Rows(int lines, int destHeight)
    {
        var bands = new List<(int Y, int H)>();
        if (lines <= 0 || destHeight <= 0) return bands;
        // Too few pixels per row for per-row bands: 400 lines into 600 px gives 1px bands at
        // y=1,3,…,599, not tied to row edges.
        if (destHeight < lines * 2)
        for (var y = 1; y < destHeight; y += 2) bands.Add((y, 1));
        else
        {
            // Example: 200 lines into 600 px gives k=3 and h=Round(1.02)=1. Row 0 spans 0..3, so
            // its band is at y=2 with height 1.
            var k = (double)destHeight / lines;
            var h = Math.Max(1, (int)Math.Round(k * 0.34));
            for (var r = 0; r < lines; r++)
            {
                var top = (int)Math.Round(r * k);
                var bot = (int)Math.Round((r + 1) * k);
                // Capping at bot-top-1 leaves at least one unshaded pixel per row. Rows that come
                // out one pixel tall get no band.
                var bandH = Math.Min(h, bot - top - 1);
                if (bandH >= 1) bands.Add((bot - bandH, bandH));
            }
        }
        return bands;
    }
}

public sealed class ImagePresenter : IDisposable
{
    public ImagePresenter(GraphicsDevice device) => _device = device;

    /// <summary>
    /// `dest` は出力先の矩形。Scanlines はテクスチャの行数と dest の高さから帯を作る
    /// </summary>
    public void Present(SpriteBatch batch, Texture2D texture, Rectangle dest, ImageFilter filter)
    {
        // Only the width ratio is used for scale, so a non-uniform dest does not affect TapShift.
        var plan = FilterPlan.Choose(filter, (double)dest.Width / texture.Width);

        if (plan.TwoTap)
        {
            DrawSmooth(batch, texture, dest, plan);
        }
        else
        {
            batch.Begin(samplerState: plan.Linear ? SamplerState.LinearClamp : SamplerState.PointClamp);
            batch.Draw(texture, dest, Color.White);
            batch.End();
        }

        if (plan.Scanlines) DrawScanlines(batch, texture.Height, dest);
    }

    private static readonly RasterizerState Scissor = new()
    {
        ScissorTestEnable = true,
        CullMode = CullMode.None,
    };

    /// <summary>
    /// ずらした2枚が dest の外にはみ出さないよう、dest と画面の重なりで切って描く
    /// </summary>
    private void DrawSmooth(SpriteBatch batch, Texture2D texture, Rectangle dest, FilterPlan plan)
    {
        // Splits the shift so the copies sit TapShift apart in total. A shift of 3 moves the first
        // copy up-left by 1 and the second down-right by 2.
        var half = plan.TapShift / 2;
        var rest = plan.TapShift - half;
        // Intersecting with the viewport keeps the scissor rectangle on screen, and the Scissor
        // rasterizer state then clips both shifted copies to dest.
        var drawn = Rectangle.Intersect(dest, _device.Viewport.Bounds);
        _device.ScissorRectangle = drawn;
        batch.Begin(samplerState: SamplerState.LinearClamp, rasterizerState: Scissor);
        batch.Draw(texture, new Rectangle(dest.X - half, dest.Y - half, dest.Width, dest.Height), Color.White);
        batch.Draw(texture, new Rectangle(dest.X + rest, dest.Y + rest, dest.Width, dest.Height), Color.White * 0.5f);
        batch.End();
    }

    private void DrawScanlines(SpriteBatch batch, int lines, Rectangle dest)
    {
        // Bands are rebuilt only when the line count or dest height changes. Their Y values are
        // relative to dest.Y, so moving dest needs no rebuild.
        if (_bands == null || _bandsFor != (lines, dest.Height))
        {
            _bands = Th01.Platform.MonoGame.Scanlines.Rows(lines, dest.Height);
            _bandsFor = (lines, dest.Height);
        }
        if (_pixel == null)
        {
            _pixel = new Texture2D(_device, 1, 1, false, SurfaceFormat.Color);
            _pixel.SetData(new[] { Color.White });
        }
        // Alpha 110 of 255 gives black at about 43% opacity.
        var tint = Color.Black * (Scanlines.Alpha / 255f);

        batch.Begin(samplerState: SamplerState.PointClamp);
        foreach (var (y, h) in _bands)
            batch.Draw(_pixel, new Rectangle(dest.X, dest.Y + y, dest.Width, h), tint);
        batch.End();
    }

    public void Dispose()
    {
        _pixel?.Dispose();
        _pixel = null;
    }

    private readonly GraphicsDevice _device;
    private Texture2D? _pixel;
    private IReadOnlyList<(int Y, int H)>? _bands;
    private (int Lines, int Height) _bandsFor;
}
