namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// One line of the options page: what it is named, what it does, and its
/// current state. The Kind says how it renders.
/// </summary>
/// <param name="Id">Identifier; unique within the page.</param>
/// <param name="Kind">The rendering kind, so the renderer knows how to draw
///   it.</param>
/// <param name="Label">The display label (left column).</param>
/// <param name="Hint">The description; empty when the row has no hint.</param>
/// <param name="Value">The current value, rendered after the label; empty when
///   the row has none.</param>
/// <param name="On">The checkbox state for a <see cref="RowKind.Toggle"/> row;
///   ignored for other kinds.</param>
/// <param name="Level">The fill of a <see cref="RowKind.Bar"/>.</param>
/// <param name="Keys">For a <see cref="RowKind.Keys"/> row, the display names
///   of the keys currently bound to that action.</param>
/// <param name="Button">The result line a <see cref="RowKind.Button"/> shows;
///   null on every other kind.</param>
/// <param name="Danger">The line is drawn as a dangerous pick.</param>
/// <param name="Tag">Per-row state rendered to the right of the
///   label (e.g. the gamepad's connection status); null when the kind has no tag.</param>
/// <param name="Good">Whether <see cref="Tag"/> is drawn in the positive
///   colour rather than the neutral one.</param>
/// <param name="Listening">The row is waiting for input.</param>
public sealed record OptionRow(
    RowId Id, RowKind Kind,
    TextId Label, TextId Hint, string Value = "", bool On = false,
    int Level = 0,
    string[]? Keys = null, string? Button = null, bool Danger = false, string? Tag = null,
    bool Good = false,
    bool Listening = false);
