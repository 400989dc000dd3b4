using System.Buffers.Binary;

namespace Th01.Audio.Mdrv;

/// <summary>
/// An FM instrument: its <c>ALG</c>/<c>FB</c> byte (bits <c>0-2</c>/<c>3-5</c>, pan bits <c>6-7</c>) and its four
/// operators.
/// </summary>
/// <remarks>
/// The operator parameters are stored parameter by parameter, four bytes each, one per operator. The
/// operators are kept in the order <c>0, 2, 1, 3</c> of the stored slots; that order is what
/// <see cref="Operators"/> holds.
/// </remarks>
public sealed class FmVoice
{
    /// <summary>The size of one voice record in bytes.</summary>
    public const int Size = 32;

    /// <summary>The connection algorithm, 0 to 7.</summary>
    public int Algorithm { get; }

    /// <summary>The modulator feedback, 0 to 7.</summary>
    public int Feedback { get; }

    /// <summary>Whether the voice sounds on the left: bit 7 set, or neither pan bit set.</summary>
    public bool Left { get; }

    /// <summary>Whether the voice sounds on the right: bit 6 set, or neither pan bit set.</summary>
    public bool Right { get; }

    /// <summary>The four operators in the stored order 0, 2, 1, 3.</summary>
    public System.Collections.Generic.IReadOnlyList<FmOperator> Operators { get; }

    /// <summary>Whether the <c>ALG</c>/<c>FB</c> byte and the first two parameters of the first stored operator are all zero.</summary>
    public bool IsEmpty { get; }

    private FmVoice(int algorithm, int feedback, bool left, bool right, FmOperator[] ops, bool empty)
    {
        Algorithm = algorithm;
        Feedback = feedback;
        Left = left;
        Right = right;
        Operators = ops;
        IsEmpty = empty;
    }

    /// <summary>Parses one 32-byte record.</summary>
    /// <exception cref="System.ArgumentException">The record is shorter than 32 bytes.</exception>
    public static FmVoice Parse(System.ReadOnlySpan<byte> rec)
    {
        if (rec.Length < Size)
        {
            throw new System.ArgumentException("A voice record has 32 bytes.", nameof(rec));
        }

        // Only the first 32 bytes are used, and any bytes after them are ignored.
        byte[] r = rec[..Size].ToArray();

        // Each of the six parameters takes four bytes, one per stored operator, starting at byte 6.
        FmOperator Stored(int t) =>
            new(r[6 + t], r[10 + t], r[14 + t], r[18 + t], r[22 + t], r[26 + t]);

        // This tests the first stored slot's bytes directly, so the check does not depend on the
        // 0, 2, 1, 3 reordering.
        bool empty = r[4] == 0 && r[6] == 0 && r[10] == 0;
        // Stored slots 1 and 2 swap places here, and anything that indexes Operators relies on
        // this order.
        FmOperator[] ops = [Stored(0), Stored(2), Stored(1), Stored(3)];

        int n = r[4];

        // A voice with neither pan bit set sounds on both sides.
        bool panned = (n & 0xC0) != 0;
        // Bits 0-2 give the algorithm, bits 3-5 the feedback, bit 7 left and bit 6 right. For 0x9A
        // that is algorithm 2, feedback 3, left only. For 0x1A it is algorithm 2, feedback 3, and
        // both sides sound.
        return new FmVoice(
            n & 7,
            (n >> 3) & 7,
            !panned || (n & 0x80) != 0,
            !panned || (n & 0x40) != 0,
            ops,
            empty);
    }
}
