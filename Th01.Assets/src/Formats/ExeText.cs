using Th01.Assets.Model;
using Th01.Assets.Text;

namespace Th01.Assets.Formats;

/// <summary>
/// The text set is found by scanning the binary itself rather than from an offsets
/// table: every decodable run of printable ASCII or Shift-JIS text long enough to be
/// a sentence.
/// </summary>
public static class ExeText
{
    /// <summary>A run must approach sentence length; shorter hits are table entries
    /// and symbol data rather than prose.</summary>
    public const int MinAscii = 4;
    public const int MinJapanese = 5;
    /// <summary>
    /// The minimum share of kana and full-width characters a japanese run must carry;
    /// anything below it is treated as code bytes that happen to decode.
    /// </summary>
    public const int MinKanaPercent = 40;

    public static CutsceneText Scan(string source, ReadOnlySpan<byte> exe)
    {
        var runs = new List<TextRun>();
        var i = 0;
        while (i < exe.Length)
        {
            // A zero-length run means the byte cannot start text, so the scan advances by one.
            var end = RunEnd(exe, i);
            if (end > i)
            {
                if (TextCodec.TryDecode(exe[i..end], out var s) && Keep(s))
                {
                    runs.Add(new TextRun(i, end - i, s));
                }
                // The scan skips the whole run even when it is rejected, so no suffix of it is
                // tried again.
                i = end;
            }
            else
            {
                i++;
            }
        }
        return new CutsceneText(source, runs);
    }

    /// <summary>
    /// A single half-width katakana byte opens and continues a run instead of
    /// stopping it.
    /// </summary>
    private static bool IsHalfKana(byte b) => b is >= 0xA1 and <= 0xDF;

    /// <summary>
    /// Code holds short japanese-looking runs of punctuation and full-width letters;
    /// real captions carry kana or a real sentence of ascii.
    /// </summary>
    private static bool Keep(string text)
    {
        var others = text.Any(c => c > 0x7F);
        // Low surrogates are not counted, so a surrogate pair counts as one character.
        var letters = text.Count(c => !char.IsLowSurrogate(c));
        if (others)
        {
            // This counts CJK punctuation, hiragana and katakana, and half- and full-width forms.
            var kana = text.Count(c => c is >= '\uFF00' and <= '\uFFEF'
                or >= '\u3000' and <= '\u30FF');
            // For example, a 10-character run needs at least 4 such characters.
            return letters >= MinJapanese && kana * 100 >= letters * MinKanaPercent;
        }
        // Line breaks fail this test, so all-ASCII runs containing them are dropped.
        return letters >= MinAscii && text.All(c => c >= 0x20 && c < 0x7F);
    }

    /// <summary>
    /// Printable ASCII, line breaks, half-width katakana and valid Shift-JIS byte pairs
    /// extend a run; anything else ends it.
    /// </summary>
    private static int RunEnd(ReadOnlySpan<byte> d, int start)
    {
        var at = start;
        while (at < d.Length)
        {
            var b = d[at];
            if (b is >= 0x20 and < 0x7F || b == '\n' || b == '\r' || IsHalfKana(b))
            {
                at++;
                continue;
            }
            // A lead byte in the last position, or one followed by an invalid trail byte, ends the
            // run before the lead.
            if (!TextCodec.IsLeadByte(b) || at + 1 >= d.Length || !TextCodec.IsTrailByte(d[at + 1]))
            {
                break;
            }
            at += 2;
        }
        return at;
    }
}
