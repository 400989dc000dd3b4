using System.Text;

using System.Collections.Generic;

namespace Th01.Assets.Text;

/// <summary>
/// Shift-JIS handling for game strings, encoding 932 strictly: an invalid byte sequence throws,
/// and an unrepresentable character throws the same way. Nothing silent.
/// </summary>
public static class TextCodec
{
    // Encoding.GetEncoding(932) is unsupported without the code-pages provider.
    private static readonly Encoding Sjis = CreateEncoding();

    /// <summary>
    /// Runs once, during the type's static initialization, so the provider is registered before
    /// Sjis is first used.
    /// </summary>
    private static Encoding CreateEncoding()
    {
        // The provider is registered here, where the encoding is first needed.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The exception fallbacks make GetString and GetBytes throw instead of substituting
        // replacement characters.
        return Encoding.GetEncoding(932,
            EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }

    /// <summary>
    /// 0xA0–0xDF are single-byte characters, not lead bytes.
    /// </summary>
    public static bool IsLeadByte(byte b) => b is >= 0x81 and <= 0x9F or >= 0xE0 and <= 0xFC;

    /// <summary>
    /// 0x7F is never a trail byte.
    /// </summary>
    public static bool IsTrailByte(byte b) => b is >= 0x40 and <= 0x7E or >= 0x80 and <= 0xFC;

    /// <summary>
    /// Decodes Shift-JIS. Throws <see cref="InvalidDataException"/> on a malformed sequence —
    /// never returns half-decoded text.
    /// </summary>
    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        try
        {
            return Sjis.GetString(bytes);
        }
        catch (DecoderFallbackException e)
        {
            // Callers see one exception type for bad game data; the fallback exception stays as
            // InnerException.
            throw new InvalidDataException("Invalid Shift-JIS data.", e);
        }
    }

    /// <summary>Decodes, or returns false when the bytes are not valid Shift-JIS.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> bytes, out string text)
    {
        try
        {
            text = Sjis.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            // The out value is "" on failure, never partial text.
            text = "";
            return false;
        }
    }

    /// <summary>
    /// Encodes; throws <see cref="InvalidDataException"/> if <paramref name="text"/> holds a
    /// character Shift-JIS cannot represent, rather than emitting a `?` into a game string.
    /// </summary>
    public static byte[] Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            return Sjis.GetBytes(text);
        }
        catch (EncoderFallbackException e)
        {
            throw new InvalidDataException("Text has characters that Shift-JIS cannot represent.", e);
        }
    }

    /// <summary>
    /// Joins the cells' bytes (lead byte in the high byte) and decodes them once, so a character
    /// whose bytes span two cells still decodes.
    /// </summary>
    public static string DecodeCells(ReadOnlySpan<ushort> cells)
    {
        // Each cell gives two bytes, high byte first: 0x8140 becomes 0x81, 0x40.
        var bytes = new byte[cells.Length * 2];
        for (int i = 0; i < cells.Length; i++)
        {
            bytes[i * 2] = (byte)(cells[i] >> 8);
            bytes[i * 2 + 1] = (byte)(cells[i] & 0xFF);
        }
        // Decoding the joined array lets a lead byte in one cell's low byte pair with the next
        // cell's high byte.
        return Decode(bytes);
    }

    /// <summary>
    /// Cells for the original's fixed-width fields: two bytes per cell, lead byte in the high
    /// byte, and unused bytes padded with spaces. Throws if <paramref name="text"/>
    /// encodes to more than <paramref name="cellCount"/> cells.
    /// </summary>
    public static ushort[] EncodeCells(string text, int cellCount)
    {
        var bytes = Encode(text);
        // Example: cellCount 3 allows at most 6 encoded bytes.
        if (bytes.Length > cellCount * 2)
            throw new ArgumentException($"Text needs more than {cellCount} cells.", nameof(text));
        var cells = new ushort[cellCount];
        for (int i = 0; i < cellCount; i++)
        {
            // A short text fills the remaining bytes with 0x20: "AB" in 2 cells gives 0x4142,
            // 0x2020. An odd byte count leaves the last cell's low byte as 0x20.
            byte hi = i * 2 < bytes.Length ? bytes[i * 2] : (byte)0x20;
            byte lo = i * 2 + 1 < bytes.Length ? bytes[i * 2 + 1] : (byte)0x20;
            cells[i] = (ushort)((hi << 8) | lo);
        }
        return cells;
    }

    /// <summary>The Unicode character a cell holds, or null when the cell is not a valid double-byte code.</summary>
    public static string? ToUnicode(ushort sjis)
    {
        var bytes = new[] { (byte)(sjis >> 8), (byte)(sjis & 0xFF) };
        // Single-byte codes and invalid pairs are rejected before decoding.
        if (!IsLeadByte(bytes[0]) || !IsTrailByte(bytes[1])) return null;
        return TryDecode(bytes, out var text) && text.Length >= 1 ? text : null;
    }

    /// <summary>
    /// The Shift-JIS code for <paramref name="character"/>, or false for text the encoding
    /// cannot hold as a single double-byte code (Latin letters, etc.).
    /// </summary>
    public static bool TryFromUnicode(string character, out ushort sjis)
    {
        sjis = 0;
        try
        {
            var bytes = Sjis.GetBytes(character);
            // Exactly two bytes starting with a lead byte. ASCII, single-byte katakana and
            // multi-character strings give false.
            if (bytes.Length != 2 || !IsLeadByte(bytes[0])) return false;
            sjis = (ushort)((bytes[0] << 8) | bytes[1]);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    // ---- JIS grid ----------------------------------------------------------------------------
    // Shift-JIS lead bytes interleave two JIS rows each: odd rows take trails 0x40-0x9E
    // (skipping 0x7F), even rows 0x9F-0xFC (col = trail - 0x9E).

    /// <summary>JIS (row, col) of a Shift-JIS code.</summary>
    public static (int Row, int Col) ToJis(ushort sjis)
    {
        int lead = sjis >> 8, trail = sjis & 0xFF;
        // Leads above 0xEF are rejected because 0xEF already maps to rows 93 and 94.
        if (!IsLeadByte((byte)lead) || !IsTrailByte((byte)trail) || lead > 0xEF)
            throw new ArgumentOutOfRangeException(nameof(sjis), $"0x{sjis:X4} is not a JIS X 0208 Shift-JIS code.");
        // Leads 0x81–0x9F give rows 1–62 and 0xE0–0xEF give rows 63–94, skipping the single-byte
        // range. Example: 0x889F gives lead 0x88, row 15, then trail 0x9F moves it to row 16, col
        // 1.
        int row = (lead - (lead <= 0x9F ? 0x81 : 0xC1)) * 2 + 1;
        int col;
        if (trail >= 0x9F)
        {
            row++;
            col = trail - 0x9E;
        }
        else
        {
            // Trails 0x40–0x7E give cols 1–63 and 0x80–0x9E give cols 64–94, because 0x7F is
            // skipped.
            col = trail - (trail >= 0x80 ? 0x40 : 0x3F);
        }
        return (row, col);
    }

    /// <summary>The Shift-JIS code at JIS (row, col) — the inverse of <see cref="ToJis"/>.</summary>
    public static ushort FromJis(int row, int col)
    {
        if (row is < 1 or > 94 || col is < 1 or > 94)
            throw new ArgumentOutOfRangeException(nameof(row), "Row and column are 1..94.");
        // Row 62 gives lead 0x9F and row 63 gives 0xE0, mirroring the gap in ToJis.
        int lead = (row - 1) / 2 + (row <= 62 ? 0x81 : 0xC1);
        // Odd rows: col 63 gives 0x7E and col 64 gives 0x80, skipping 0x7F. Even rows: col 1 gives
        // 0x9F and col 94 gives 0xFC.
        int trail = row % 2 == 1 ? col + (col <= 63 ? 0x3F : 0x40) : col + 0x9E;
        return (ushort)((lead << 8) | trail);
    }

    /// <summary>
    /// The JIS cell a Japanese character occupies, or false for text cp932 cannot hold as a
    /// JIS X 0208 code (lead bytes above 0xEF count as unencodable).
    /// </summary>
    public static bool TryUnicodeToJis(string character, out int row, out int col)
    {
        row = col = 0;
        // Codes with leads above 0xEF make ToJis throw; that is turned into false here.
        if (!TryFromUnicode(character, out var sjis)) return false;
        try
        {
            (row, col) = ToJis(sjis);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>Enumerates a cp932 byte stream as cells, pairing lead/trail bytes.</summary>
    public static IEnumerable<ushort> Cells(byte[] bytes)
    {
        for (int i = 0; i < bytes.Length; i++)
        {
            // A lead byte with no valid trail, or at the end, is yielded alone as a value below
            // 0x100.
            if (IsLeadByte(bytes[i]) && i + 1 < bytes.Length && IsTrailByte(bytes[i + 1]))
            {
                yield return (ushort)((bytes[i] << 8) | bytes[i + 1]);
                // Skips the trail that was just paired.
                i++;
            }
            else
            {
                yield return bytes[i];
            }
        }
    }
}
