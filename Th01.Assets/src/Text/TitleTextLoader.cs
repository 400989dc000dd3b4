using System.Collections.Generic;
using System.Linq;

using Th01.Core.Game;

namespace Th01.Assets.Text;

/// <summary>
/// Reads the title screen's strings out of the game binary: the menu labels, the music room's
/// titles and files, and the closing message. They sit in the null-separated string table right
/// after the op_win.grp / reiiden entries; when that layout is not found, or a string fails to
/// decode, the Default entry is returned instead of garbage.
/// </summary>
public static class TitleTextLoader
{
    public const string ExeName = "OP.EXE";

    /// <summary>
    /// Counts of consecutive table strings. RestFiles plus the file before the .grp names gives 15,
    /// one per title.
    /// </summary>
    private const int Main = 4;
    private const int Options = 5;
    private const int Ranks = 4;
    private const int BgmAll = 7;
    private const int Choices = 2;
    private const int Titles = 15;
    private const int RestFiles = 14;

    public static TitleTexts Load(IAssetSource source, string exeName = ExeName)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A missing binary is not an error; defaults are returned.
        if (!source.Exists(exeName)) return TitleTexts.Default;
        using var stream = source.Open(exeName);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return FromExe(memory.ToArray());
    }

    /// <summary>Overload for tests: the same parse over an in-memory binary.</summary>
    public static TitleTexts FromExe(ReadOnlySpan<byte> exe)
    {
        var segs = Split(exe);
        // Starts at 3 because the match looks back to opWin - 2 and TryBuild reads opWin - 3.
        for (int opWin = 3; opWin + 1 < segs.Count; opWin++)
        {
            if (Is(segs[opWin], "op_win.grp") && Is(segs[opWin + 1], "reiiden")
                && Is(segs[opWin - 1], "REIIDEN3.grp") && Is(segs[opWin - 2], "REIIDEN2.grp"))
            {
                var texts = TryBuild(segs, opWin);
                // A matching layout that fails to build does not end the search; later matches are
                // still tried.
                if (texts is not null) return texts;
            }
        }
        return TitleTexts.Default;
    }

    private static TitleTexts? TryBuild(List<byte[]> segs, int opWin)
    {
        int at = opWin + 2;
        // 1 + 4 + 5 + 4 + 7 = 21 strings from the hit-key label through the BGM strings, then
        // "%s%s".
        int menuSpan = 1 + Main + Options + Ranks + BgmAll;
        // ">=" makes sure segs[at + menuSpan] exists before it is read.
        if (at + menuSpan >= segs.Count || !Is(segs[at + menuSpan], "%s%s")) return null;

        int hitKey = at++;
        var main = Take(segs, ref at, Main);
        var options = Take(segs, ref at, Options);
        var ranks = Take(segs, ref at, Ranks);
        var bgm = Take(segs, ref at, BgmAll);
        // Skips the "%s%s" separator.
        at++;

        // 2 + 15 = 17 strings, then the "%s%.2d" separator.
        if (at + Choices + Titles >= segs.Count || !Is(segs[at + Choices + Titles], "%s%.2d")) return null;
        var choices = Take(segs, ref at, Choices);
        var titles = Take(segs, ref at, Titles);
        at++;

        // The first music file sits before the .grp names; the rest follow the titles.
        if (at + RestFiles > segs.Count || !EndsMdt(segs[opWin - 3])) return null;
        var files = new List<byte[]> { segs[opWin - 3] };
        files.AddRange(Take(segs, ref at, RestFiles));
        if (files.Any(f => !EndsMdt(f))) return null;

        // Optional: taken only when the segment after the files' next one is "CON", and it reads
        // the one after that.
        byte[]? goodbye = at + 2 < segs.Count && Is(segs[at + 1], "CON") ? segs[at + 2] : null;
        var defaults = TitleTexts.Default;

        var raw = new List<byte[]> { segs[hitKey] };
        raw.AddRange(main);
        raw.AddRange(options);
        raw.AddRange(ranks);
        // Only the first two of the seven BGM strings are kept.
        raw.AddRange(bgm.Take(2));
        raw.AddRange(choices);
        raw.AddRange(titles);
        raw.AddRange(files);
        if (goodbye is not null) raw.Add(goodbye);

        var text = new List<string>();
        foreach (var bytes in raw)
        {
            // One undecodable string rejects the whole candidate rather than mixing defaults in.
            if (!TextCodec.TryDecode(bytes, out var decoded)) return null;
            text.Add(decoded);
        }

        // Next() must consume in exactly the order raw was filled.
        int next = 0;
        string Next() => text[next++];
        string[] NextN(int n) => Enumerable.Range(0, n).Select(_ => Next()).ToArray();

        var texts = new TitleTexts
        {
            HitKey = Next(),
            MainChoices = NextN(Main),
            OptionChoices = NextN(Options),
            Ranks = NextN(Ranks),
            BgmModes = NextN(2),
            MusicChoices = NextN(Choices),
            MusicTitles = NextN(Titles),
            MusicFiles = NextN(Titles),
            Goodbye = goodbye is not null ? Next() : defaults.Goodbye,
        };
        // A byte above 127 in any main-menu label marks the text as fullwidth.
        return texts with { FullwidthText = texts.MainChoices.Any(s => s.Any(c => c > 127)) };
    }

    private static byte[][] Take(List<byte[]> segs, ref int at, int count)
    {
        var taken = segs.GetRange(at, count).ToArray();
        at += count;
        return taken;
    }

    // Case-insensitive match of a whole segment against an ASCII string.
    private static bool Is(byte[] seg, string ascii) =>
        seg.Length == ascii.Length
        && seg.Select((b, i) => char.ToLowerInvariant((char)b) == char.ToLowerInvariant(ascii[i])).All(x => x);

    /// <summary>
    /// Length over 4 requires at least one character before ".mdt".
    /// </summary>
    private static bool EndsMdt(byte[] seg) =>
        seg.Length > 4
        && seg[^4] == (byte)'.'
        && char.ToLowerInvariant((char)seg[^3]) == 'm'
        && char.ToLowerInvariant((char)seg[^2]) == 'd'
        && char.ToLowerInvariant((char)seg[^1]) == 't';

    // The binary's null-separated segments, empty ones skipped.
    private static List<byte[]> Split(ReadOnlySpan<byte> exe)
    {
        var segs = new List<byte[]>();
        int start = 0;
        // The extra pass at i == exe.Length flushes a final segment that has no trailing null.
        for (int i = 0; i <= exe.Length; i++)
        {
            if (i < exe.Length && exe[i] != 0) continue;
            // Consecutive nulls add nothing, so indexes count only non-empty strings.
            if (i > start) segs.Add(exe[start..i].ToArray());
            start = i + 1;
        }
        return segs;
    }
}
