using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>
/// STAGE?.DAT files: the card and obstacle layout of up to five stages, and every
/// stage is a 10 x 20 grid (10 rows, 20 columns).
/// </summary>
/// <remarks>
/// After a 22-byte header starting with "STAGE", each stage takes 250 bytes:
/// <list type="bullet">
/// <item><description>bytes 0-49: 5 bytes per row. Each byte holds 4 cells in its low 4 bits,
/// column 4k in bit 3 down to column 4k+3 in bit 0. A set bit marks a card.</description></item>
/// <item><description>bytes 50-249: the obstacle byte for each cell (row 0 left to right, then row 1, ...).</description></item>
/// </list>
/// Shorter files just hold fewer stages.
/// </remarks>
public static class StageDat
{
    /// <summary>Stage file header size.</summary>
    public const int HeaderSize = 22;

    /// <summary>Bytes per stage.</summary>
    public const int StageSize = 250;

    /// <summary>Stages packed in a full STAGE?.DAT file.</summary>
    public const int StagesPerScene = 5;

    /// <summary>Read STAGE*.DAT data into a layout per stage (up to five).</summary>
    public static IReadOnlyList<StageLayout> Load(ReadOnlySpan<byte> data)
    {
        // A file must hold the header and at least one full stage, 272 bytes in all.
        if ((data.Length) < HeaderSize + StageSize ||
            (!data[0..5].SequenceEqual("STAGE"u8)))
        {
            throw new InvalidDataException("Not a STAGE?.DAT file (missing STAGE header or no stage data).");
        }

        // Bytes short of a full stage and stages past five are ignored: 872 bytes give (872 - 22)
        // / 250 = 3 stages.
        int stageCount = Math.Min((data.Length - HeaderSize) / StageSize, StagesPerScene);
        List<StageLayout> layouts = new List<StageLayout>(stageCount);

        for (int s = 0; s < stageCount; s++)
        {
            ReadOnlySpan<byte> stage = data.Slice(HeaderSize + s * StageSize, StageSize);
            StageLayout layout = new StageLayout();

            for (int r = 0; r < StageLayout.Rows; r++)
            {
                for (int c = 0; c < StageLayout.Columns; c++)
                {
                    // Column 5 reads byte r*5 + 1 with mask 8 >> 1 = 4, bit 2.
                    layout.Cards[r, c] = (stage[r * 5 + (c / 4)] & (8 >> (c % 4))) != 0;
                    // Row 9, column 19 lands on byte 50 + 180 + 19 = 249, the last byte of the
                    // stage.
                    layout.Obstacles[r, c] = stage[50 + r * StageLayout.Columns + c];
                }
            }

            layouts.Add(layout);
        }

        return layouts;
    }
}
