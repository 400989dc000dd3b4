using Th01.Assets.Model;
using Th01.Assets.Text;

namespace Th01.Assets.Formats;

/// <summary>
/// Finds the code references to strings in the executable: the 16-bit immediate operands
/// of <c>mov reg16,imm16</c> and <c>push imm16</c> that point at the start of a known
/// text run in the data segment.
/// </summary>
public static class ExeStringRefs
{
    public sealed record Result(int HeaderSize, int DataBase, IReadOnlyList<StringRef> Refs);

    /// <summary>EXE header size and data base, or <c>null</c> when not recognised.</summary>
    public static Result? Scan(ReadOnlySpan<byte> exe, IReadOnlyList<TextRun> runs)
    {
        // The MZ header fields read below end at byte 27, so 28 bytes is the minimum.
        if (exe.Length < 28 || exe[0] != 'M' || exe[1] != 'Z')
        {
            return null;
        }
        // The header size is stored in 16-byte paragraphs. For example, 0x20 paragraphs is 512
        // bytes.
        var headerSize = BitConverter.ToUInt16(exe[8..]) * 16;
        var n = BitConverter.ToUInt16(exe[6..]);
        var reloc = BitConverter.ToUInt16(exe[24..]);
        // The whole relocation table of n four-byte entries must lie inside the file.
        if (headerSize >= exe.Length || reloc + n * 4 > exe.Length)
        {
            return null;
        }

        // Each relocation entry points at a segment word in the image; the most common
        // values are the candidates for the data segment.
        var votes = new Dictionary<int, int>();
        for (var i = 0; i < n; i++)
        {
            var off = BitConverter.ToUInt16(exe[(reloc + 4 * i)..]);
            var seg = BitConverter.ToUInt16(exe[(reloc + 4 * i + 2)..]);
            // Each entry is an offset:segment pair into the load image. For example, with segment
            // 0x10, offset 4 and a 512-byte header, the file offset is 512 + 256 + 4 = 772.
            var loc = headerSize + seg * 16 + off;
            // The segment word needs two bytes, and entries that fall outside the file are
            // skipped.
            if (loc + 1 >= exe.Length)
            {
                continue;
            }
            var target = BitConverter.ToUInt16(exe[loc..]);
            votes[target] = votes.GetValueOrDefault(target) + 1;
        }

        Result? best = null;
        var bestCount = 0;
        // Only the 64 most-voted segments are tried, each costing a full code scan.
        foreach (var candidate in votes.OrderByDescending(kv => kv.Value).Take(64).Select(kv => kv.Key))
        {
            var dataBase = headerSize + candidate * 16;
            if (dataBase >= exe.Length)
            {
                continue;
            }
            var refs = Collect(exe, headerSize, dataBase, runs);
            var distinct = refs.Select(r => r.DataOffset).Distinct().Count();
            // A strictly greater count is needed, so a candidate with no references never wins. If
            // none has any, the result is null.
            if (distinct > bestCount)
            {
                bestCount = distinct;
                best = new Result(headerSize, dataBase, refs);
            }
        }
        return best;
    }

    private static List<StringRef> Collect(
        ReadOnlySpan<byte> exe, int header, int baseOffset, IReadOnlyList<TextRun> runs)
    {
        var byOffset = new Dictionary<int, TextRun>();
        foreach (var r in runs)
        {
            // A 16-bit operand can only reach runs that start within 64 KiB after the base.
            if (r.Offset >= baseOffset && r.Offset - baseOffset <= ushort.MaxValue)
            {
                byOffset[r.Offset - baseOffset] = r;
            }
        }

        var refs = new List<StringRef>();
        // Every byte position is tried, not only instruction boundaries. Stray matches inside
        // other instructions are kept only when they land exactly on a known run start.
        for (var i = header; i + 2 < baseOffset && i + 2 < exe.Length; i++)
        {
            // mov reg16, imm16 (B8-BF) and push imm16 (68)
            if (exe[i] is not (>= 0xB8 and <= 0xBF or 0x68))
            {
                continue;
            }
            var dataOffset = BitConverter.ToUInt16(exe[(i + 1)..]);
            if (byOffset.TryGetValue(dataOffset, out var run))
            {
                // The code offset is stored relative to the image start, not the file.
                refs.Add(new StringRef(i - header, dataOffset, run));
            }
        }
        return refs;
    }

    public static VerdictStrings? Verdict(ReadOnlySpan<byte> exe, Result result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var refs = new List<(int CodeOffset, int DataOffset, string Text)>();
        // Unlike Collect, this keeps operands that point at any zero-preceded string, and it
        // records file offsets.
        for (var i = result.HeaderSize; i + 2 < result.DataBase && i + 2 < exe.Length; i++)
        {
            // mov reg16, imm16 (B8-BF) and push imm16 (68)
            if (exe[i] is not (>= 0xB8 and <= 0xBF or 0x68))
            {
                continue;
            }
            var dataOffset = BitConverter.ToUInt16(exe[(i + 1)..]);
            var text = StringAt(exe, result.DataBase, dataOffset);
            if (text is not null)
            {
                refs.Add((i, dataOffset, text));
            }
        }

        // The verdict page's own strings follow its image name in code order with
        // ascending data offsets, so the block is bounded by code distance and count.
        var start = refs.FindIndex(r => r.Text.Equals("endm_a.grp", StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            return null;
        }
        var verdict = new List<string>();
        var high = refs[start].DataOffset;
        foreach (var r in refs.Skip(start + 1))
        {
            // The block must lie within 0x500 code bytes of the image name and holds at most 18
            // lines.
            if (r.CodeOffset - refs[start].CodeOffset > 0x500 || verdict.Count == 18)
            {
                break;
            }
            // Only offsets above every one taken so far are kept, which drops repeated references
            // and strings that lie earlier in the data segment.
            if (r.DataOffset <= high)
            {
                continue;
            }
            high = r.DataOffset;
            verdict.Add(r.Text);
        }

        if (verdict.Count < 18)
        {
            return null;
        }
        // The lines at these positions are format strings; every other line is fixed text.
        int[] format = [3, 4, 5, 7, 8, 9, 10, 11, 12, 13, 14, 15];
        for (var i = 0; i < verdict.Count; i++)
        {
            // The '%' check must match at every position. One mismatch rejects the block, so a
            // differently ordered executable gives null instead of mislabelled fields.
            if (verdict[i].Contains('%') != format.Contains(i))
            {
                return null;
            }
        }

        return new VerdictStrings(
            Title: verdict[0],
            Ver: verdict[1],
            Version: verdict[2],
            Rank: verdict[3],
            HighScore: verdict[4],
            Score: verdict[5],
            ContinuesLabel: verdict[6],
            Shrine: verdict[7],
            Makai: [verdict[8], verdict[10], verdict[12]],
            Jigoku: [verdict[9], verdict[11], verdict[13]],
            MakaiTotal: verdict[14],
            JigokuTotal: verdict[15],
            ThankYou: verdict[16],
            Assessment: verdict[17]);
    }

    private static string? StringAt(ReadOnlySpan<byte> exe, int dataBase, int dataOffset)
    {
        var at = dataBase + dataOffset;
        // The byte before the target must be a terminator, so only string starts count. Offset
        // zero is never taken.
        if (dataOffset <= 0 || at >= exe.Length || exe[at - 1] != 0 || exe[at] == 0)
        {
            return null; // not the start of a string
        }
        var end = at;
        while (end < exe.Length && exe[end] != 0)
        {
            end++;
        }
        return TextCodec.TryDecode(exe[at..end], out var s) ? s : null;
    }

    public static bool IsImageName(string text)
        => text.EndsWith(".GRP", StringComparison.OrdinalIgnoreCase)
            || text.EndsWith(".GRF", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The scene groups of the cutscene strings: each image name opens a group that
    /// collects the spoken lines up to the next one, skipping file names and very
    /// short strings.
    /// </summary>
    public static IReadOnlyList<CutsceneScene> Scenes(IReadOnlyList<StringRef> refs)
    {
        var scenes = new List<CutsceneScene>();
        string? image = null;
        var at = 0;
        var lines = new List<TextRun>();
        // Lines seen before the first image name are dropped. Each scene gets its own copy of the
        // lines.
        void Flush()
        {
            if (image is not null)
            {
                scenes.Add(new CutsceneScene(image, at, lines.ToArray()));
            }
            lines = [];
        }
        foreach (var r in refs)
        {
            var t = r.Run.Text;
            if (IsImageName(t))
            {
                Flush();
                image = t;
                at = r.CodeOffset;
                continue;
            }
            // Strings of three characters or fewer are skipped.
            if (image is null || IsFileName(t) || t.Length <= 3)
            {
                continue;
            }
            // The same run referenced twice in a row becomes one line.
            if (lines.Count == 0 || lines[^1].Offset != r.Run.Offset)
            {
                lines.Add(r.Run);
            }
        }
        // The last group has no following image name to close it.
        Flush();
        return scenes;
    }

    /// <summary>
    /// This matches 8.3 names of at most 12 characters made of letters, digits, dots and
    /// underscores.
    /// </summary>
    private static bool IsFileName(string t)
        => t.Length <= 12 && t.Contains('.') && !t.Contains(' ') && t.All(
            c => char.IsLetterOrDigit(c) || c == '.' || c == '_');
}
