using System;

namespace Th01.Assets.Text;

/// <summary>
/// Where inside a font ROM the glyphs are, since font images do not all use the same layout.
/// </summary>
/// <param name="KanjiOffset">Byte offset of the first kanji cell.</param>
/// <param name="RowStride">Bytes between the start of one kanji row and the next (94 cells wide).</param>
/// <param name="CellStride">Bytes between two cells in a row.</param>
/// <param name="HalvesSplit">
/// True when the left 8 columns of all 16 rows come before the right ones.
/// False when each row holds its own left and right byte.
/// </param>
/// <param name="AnkOffset">Byte offset of the 8×16 half-width cells, 256 of them.</param>
public sealed record FontRomLayout(int KanjiOffset, int RowStride, int CellStride,
    bool HalvesSplit, int AnkOffset)
{
    /// <summary>The layout of the Anex86 emulator's font image (FNT1616.BIN).</summary>
    public static FontRomLayout EmulatorImage { get; } =
        new(KanjiOffset: 6176, RowStride: 3072, CellStride: 32, HalvesSplit: true, AnkOffset: 2048);
}

/// <summary>
/// The PC-98 Kanji ROM (JIS X 0208, 16×16), read from a dumped ROM file.
/// This is mask ROM that belongs to the player, so it is read from disk and never embedded.
/// </summary>
public sealed class PcFontRom : IGlyphProvider
{
    /// <summary>Width and height of a kanji cell.</summary>
    public const int KanjiSize = 16;

    /// <summary>The half-width cell: 8 columns by 16 rows.</summary>
    public const int AnkWidth = 8, AnkHeight = 16;
    /// <summary>
    /// 8 columns at one bit per pixel fill one byte per row: 8 × 16 / 8 = 16.
    /// </summary>
    private const int AnkSize = AnkWidth * AnkHeight / 8; // 16 bytes, one per row

    /// <summary>Size of the Anex86 emulator font image (FNT1616.BIN).</summary>
    public const int EmulatorImageSize = 0x46800;

    private readonly byte[] _rom;
    private readonly FontRomLayout _layout;

    /// <summary>Wraps a font ROM that is already in memory.</summary>
    public PcFontRom(byte[] rom, FontRomLayout layout)
    {
        ArgumentNullException.ThrowIfNull(rom);
        ArgumentNullException.ThrowIfNull(layout);
        // A kanji cell takes 32 bytes, so a smaller CellStride would overlap the next cell.
        // AnkOffset is not checked here; a negative one only disables half-width glyphs.
        if (layout.KanjiOffset < 0 || layout.RowStride <= 0 || layout.CellStride < 2 * KanjiSize)
        {
            throw new ArgumentException("Invalid font ROM layout.", nameof(layout));
        }
        _rom = rom;
        _layout = layout;
    }

    /// <summary>True when the file is the Anex86 emulator's font image rather than a ROM dump.</summary>
    public static bool LooksLikeEmulatorImage(byte[] rom) => rom.Length == EmulatorImageSize;

    /// <summary>Loads a font ROM from the file at the given path.</summary>
    public static PcFontRom Load(string path, FontRomLayout layout) =>
        new(System.IO.File.ReadAllBytes(path), layout);

    /// <inheritdoc/>
    public bool TryGet(int jisRow, int jisCol, out byte[] bitmap, out int w, out int h)
    {
        bitmap = Array.Empty<byte>();
        w = h = 0;
        // JIS rows and columns are 1-based, 94 of each.
        if (jisRow is < 1 or > 94 || jisCol is < 1 or > 94)
        {
            return false;
        }
        // Computed in long so large strides cannot overflow. For example, row 2, column 3 in the
        // emulator layout gives 6176 + 1 × 3072 + 2 × 32 = 9312.
        long offset = _layout.KanjiOffset + ((long)(jisRow - 1) * _layout.RowStride) +
            ((long)(jisCol - 1) * _layout.CellStride);
        // The whole 32-byte cell must fit, so a short ROM returns false rather than throwing.
        // Passing this check also keeps offset within int range for the cast below.
        if (offset + 2L * KanjiSize > _rom.Length)
        {
            return false;
        }

        Span<byte> cell = _rom.AsSpan((int)offset, 2 * KanjiSize);
        bitmap = new byte[KanjiSize * KanjiSize];
        for (int row = 0; row < KanjiSize; row++)
        {
            // With split halves a row's bytes are at row and 16 + row. When interleaved they are
            // at 2 × row and 2 × row + 1.
            byte left = _layout.HalvesSplit ? cell[row] : cell[row * 2];
            byte right = _layout.HalvesSplit ? cell[KanjiSize + row] : cell[(row * 2) + 1];
            for (int col = 0; col < 8; col++)
            {
                // The output is one byte per pixel, 0 or 1, row by row and 16 wide. The most
                // significant bit is the leftmost pixel.
                bitmap[(row * KanjiSize) + col] = (byte)((left >> (7 - col)) & 1);
                bitmap[(row * KanjiSize) + 8 + col] = (byte)((right >> (7 - col)) & 1);
            }
        }
        w = h = KanjiSize;
        return true;
    }

    /// <inheritdoc/>
    public bool TryGetAnk(int code, out byte[] bitmap, out int w, out int h)
    {
        bitmap = Array.Empty<byte>();
        w = h = 0;
        // A negative AnkOffset means the ROM has no half-width cells, and codes outside 0–255 have
        // no cell.
        if (_layout.AnkOffset < 0 || code is < 0 or > byte.MaxValue)
        {
            return false;
        }
        // In the emulator layout, code 0x41 starts at 2048 + 65 × 16 = 3088.
        long offset = _layout.AnkOffset + (code * AnkSize);
        if (offset + AnkSize > _rom.Length)
        {
            return false;
        }
        bitmap = new byte[AnkWidth * AnkHeight];
        for (int row = 0; row < AnkHeight; row++)
        {
            // Each row is a single byte, in the same bit order as the kanji.
            byte line = _rom[offset + row];
            for (int col = 0; col < AnkWidth; col++)
            {
                bitmap[(row * AnkWidth) + col] = (byte)((line >> (7 - col)) & 1);
            }
        }
        w = AnkWidth;
        h = AnkHeight;
        return true;
    }
}
