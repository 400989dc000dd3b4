using Th01.Core.Game;

namespace Th01.Assets.Text;

/// <summary>
/// Reads the labels the route-select and bonus screens draw out of the game binary.
/// <para>
/// The five route strings start at the fullwidth ＲＯＵＮＤ label. The bonus screen's nine
/// strings start at a 34-byte string beginning with fullwidth ＳＴＡＧＥ that is followed by a
/// 12-byte one. Anything not found keeps its default.
/// </para>
/// </summary>
public static class UiTextLoader
{
    // Shift-JIS for the run's anchors: fullwidth "ＲＯＵＮＤ" and "ＳＴＡＧＥ".
    private static readonly byte[] RoundKey = [0x82, 0x71, 0x82, 0x6e, 0x82, 0x74, 0x82, 0x6d, 0x82, 0x63];
    private static readonly byte[] StageKey = [0x82, 0x72, 0x82, 0x73, 0x82, 0x60, 0x82, 0x66, 0x82, 0x64];

    /// <summary>
    /// The labels REIIDEN.EXE ships. A missing or unreadable file, or labels that cannot be
    /// found or decoded, fall back to the Default entry rather than show garbage.
    /// </summary>
    public static UiTexts Load(IAssetSource assets)
    {
        // Only IOException is caught below; other exceptions propagate.
        if (!assets.Exists("REIIDEN.EXE")) return UiTexts.Default;
        try
        {
            using var stream = assets.Open("REIIDEN.EXE");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return FromExe(memory.ToArray());
        }
        catch (IOException e)
        {
            Console.Error.WriteLine("REIIDEN.EXE could not be read for its labels: " + e.Message);
            return UiTexts.Default;
        }
    }

    /// <summary>Pure decode of <paramref name="exe"/>'s bytes, for tests: same fallback, no file IO.</summary>
    public static UiTexts FromExe(ReadOnlySpan<byte> exe)
    {
        var texts = UiTexts.Default;

        {
            var at = FindAtStringStart(exe, RoundKey);
            // The five route strings must be non-empty and back to back from the ROUND label.
            if (at is >= 0 && ReadStrings(exe, at.Value, 5) is { } s)
                texts = texts with
                {
                    RouteRound = s[0],
                    RouteCongrats = s[1],
                    RouteSelect = s[2],
                    RouteMakai = s[3],
                    RouteJigoku = s[4],
                };
        }
        // Searches a slice, so rel is relative to at and is rebased below.
        for (var at = 0; FindAtStringStart(exe[at..], StageKey) is { } rel;)
        {
            at += rel;
            // A STAGE string is only taken as the bonus table when it is 34 bytes long and the
            // next string is 12 bytes; other STAGE hits are skipped.
            if (StringLength(exe, at) == 34 && ReadStrings(exe, at, 9) is { } s &&
                StringLength(exe, NextStringStart(exe, at)) == 12)
            {
                texts = texts with
                {
                    BonusTitle = s[0],
                    BonusSubtitle = s[2],
                    BonusTime = s[3],
                    BonusCardCombo = s[4],
                    BonusResources = s[5],
                    BonusStage = s[6],
                    BonusTotal = s[7],
                    BonusHitKey = s[8],
                    FullwidthNumerals = true,
                };
                break;
            }
            // Moves past this hit so the next search finds a later one.
            at++;
        }
        return texts;
    }

    // The first offset where <paramref name="key"/> starts a string (at the file's start or
    // right after a null), or null if there is none.
    private static int? FindAtStringStart(ReadOnlySpan<byte> exe, byte[] key)
    {
        var at = 0;
        while (at < exe.Length)
        {
            var hit = exe[at..].IndexOf(key);
            if (hit < 0) return null;
            hit += at;
            // A hit counts only at a string start; otherwise the search resumes one byte later.
            if (hit == 0 || exe[hit - 1] == 0) return hit;
            at = hit + 1;
        }
        return null;
    }

    private static int StringLength(ReadOnlySpan<byte> exe, int start)
    {
        if (start < 0 || start >= exe.Length) return -1;
        // -1 when no terminator follows.
        return exe[start..].IndexOf((byte)0);
    }

    // The offset one past a string's own null terminator, or -1 at the end of the file.
    private static int NextStringStart(ReadOnlySpan<byte> exe, int start)
    {
        var length = StringLength(exe, start);
        return length < 0 ? -1 : start + length + 1;
    }

    // <paramref name="count"/> strings laid back to back from <paramref name="start"/>,
    // or null if any one is empty, runs off the end of the file or fails to decode.
    private static string[]? ReadStrings(ReadOnlySpan<byte> exe, int start, int count)
    {
        var strings = new string[count];
        var at = start;
        for (var i = 0; i < count; i++)
        {
            var length = StringLength(exe, at);
            // Length 0 is an empty string and -1 means no terminator; both reject the whole run.
            if (length <= 0 || !TextCodec.TryDecode(exe.Slice(at, length), out strings[i]))
                return null;
            // +1 steps over the terminator.
            at += length + 1;
        }
        return strings;
    }
}
