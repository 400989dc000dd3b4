using System.Collections.Immutable;

namespace Th01.Assets.Model;

/// <summary>A set of sprite frames that all have the same size.</summary>
public sealed class SpriteSheet
{
    /// <summary>Frames in order; all the same size (see FrameWidth/FrameHeight).</summary>
    public IReadOnlyList<IndexedImageA> Frames { get; }

    /// <summary>Frame width in pixels.</summary>
    public int FrameWidth { get; }

    /// <summary>Frame height in pixels.</summary>
    public int FrameHeight { get; }

    /// <summary>Create a sheet. All frames must have the same width and height.</summary>
    public SpriteSheet(IReadOnlyList<IndexedImageA> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        // The frame size comes from the first frame, so at least one frame is needed.
        if (frames.Count == 0)
        {
            throw new ArgumentException("A sprite sheet needs at least one frame.", nameof(frames));
        }

        FrameWidth = frames[0].Width;
        FrameHeight = frames[0].Height;

        foreach (IndexedImageA frame in frames)
        {
            if (frame.Width != FrameWidth || frame.Height != FrameHeight)
            {
                throw new ArgumentException(
                    "All frames must have the same size.", nameof(frames));
            }
        }

        // The list is stored as given, not copied.
        Frames = frames;
    }
}

/// <summary>Card and obstacle layout of one game stage.</summary>
public sealed class StageLayout
{
    /// <summary>Fixed grid size (10 x 20).</summary>
    public const int Rows = 10;

    /// <summary>Fixed grid size (10 x 20).</summary>
    public const int Columns = 20;

    /// <summary>True where a cell holds a card.</summary>
    public bool[,] Cards { get; }

    /// <summary>Obstacle byte of each cell, as stored.</summary>
    public byte[,] Obstacles { get; }

    /// <summary>Create an empty 10 x 20 layout.</summary>
    public StageLayout() : this(new bool[Rows,Columns], new byte[Rows,Columns])
    {
    }

    /// <summary>Create a layout; both grids must be 10 x 20.</summary>
    public StageLayout(bool[,] cards, byte[,] obstacles)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(obstacles);

        // GetLength(0) is rows and GetLength(1) is columns, so a 20 x 10 array is rejected.
        if (cards.GetLength(0) != Rows || cards.GetLength(1) != Columns)
        {
            throw new ArgumentException($"Cards must be [{Rows},{Columns}].", nameof(cards));
        }

        if (obstacles.GetLength(0) != Rows || obstacles.GetLength(1) != Columns)
        {
            throw new ArgumentException($"Obstacles must be [{Rows},{Columns}].", nameof(obstacles));
        }

        // The arrays are kept by reference; StageDat.Load fills them in place through these
        // properties.
        Cards = cards;
        Obstacles = obstacles;
    }
}
