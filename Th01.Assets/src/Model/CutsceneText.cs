using System.Collections.Generic;

using System.Linq;

namespace Th01.Assets.Model;

/// <summary>
/// A run of game text: <paramref name="Offset"/> and <paramref name="Length"/> locate the
/// original Shift-JIS bytes; <paramref name="Text"/> is their decoded form.
/// </summary>
public sealed record TextRun(int Offset, int Length, string Text);

/// <summary>
/// The text runs read from one source, located by offset so translation is a write-back
/// rather than byte arithmetic.
/// </summary>
public sealed class CutsceneText
{
    public string Source { get; }

    public IReadOnlyList<TextRun> Runs { get; }

    /// <summary>
    /// Runs keep the order given; Japanese filters them without reordering.
    /// </summary>
    public CutsceneText(string source, IReadOnlyList<TextRun> runs)
    {
        Source = source;
        // Offset and Length in each run locate its bytes in the source, so text can be written
        // back there.
        Runs = runs;
    }

    /// <summary>The runs holding at least one non-ASCII character.</summary>
    public IEnumerable<TextRun> Japanese => Runs.Where(r => r.Text.Any(c => c > 127));
}

/// <summary>A reference to a string: the code offset that refers to it, where its data lies, and the run itself.</summary>
public sealed record StringRef(int CodeOffset, int DataOffset, TextRun Run);

/// <summary>
/// A cutscene image and the strings its image records reference, in file order.
/// </summary>
public sealed record CutsceneScene(string Image, int CodeOffset, IReadOnlyList<TextRun> Lines);
