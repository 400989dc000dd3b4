namespace Th01.Core.Graphics;

/// <summary>
/// One font cell: 16 rows of dots, each row packed most significant bit leftmost and padded
/// to whole bytes.
/// </summary>
public readonly record struct Glyph(int Width, ReadOnlyMemory<byte> Rows);
