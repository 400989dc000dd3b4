using System;

namespace Th01.Assets.Text;

/// <summary>
/// Several glyph sources tried in turn, so one missing glyph does not blank the text.
/// </summary>
/// <remarks>
/// A source answers once it has the glyph, even an empty one (a full-width space is a glyph
/// with no pixels). Only a source that cannot provide the glyph at all passes the question
/// on. A later provider may be lower quality; it is used only where the one before it was silent.
/// </remarks>
public sealed class GlyphChain : IGlyphProvider
{
    private readonly IGlyphProvider[] _providers;

    /// <param name="providers">Sources in the order they are asked. Earlier sources win.</param>
    public GlyphChain(params IGlyphProvider[] providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        // The caller's array is kept, not copied, so changing it afterwards changes the order
        // providers are asked in.
        _providers = providers;
    }

    /// <inheritdoc/>
    public bool TryGet(int jisRow, int jisCol, out byte[] bitmap, out int w, out int h)
    {
        // The first provider that answers true wins, even with an empty bitmap. Later providers
        // are not asked.
        foreach (IGlyphProvider provider in _providers)
        {
            if (provider.TryGet(jisRow, jisCol, out bitmap, out w, out h))
            {
                return true;
            }
        }
        // When no provider answers, the outputs are reset, so a failed provider's values never
        // leak out.
        bitmap = Array.Empty<byte>();
        w = h = 0;
        return false;
    }

    /// <inheritdoc/>
    public bool TryGetAnk(int code, out byte[] bitmap, out int w, out int h)
    {
        // Same rule as TryGet: the first provider with a half-width glyph wins.
        foreach (IGlyphProvider provider in _providers)
        {
            if (provider.TryGetAnk(code, out bitmap, out w, out h))
            {
                return true;
            }
        }
        bitmap = Array.Empty<byte>();
        w = h = 0;
        return false;
    }
}
