using System.Text.Json;
using System.Text.Json.Serialization;
using Th01.Core.Input;

namespace Th01.Platform.MonoGame;

/// <summary>
/// A previously recorded history of one game's inputs, replayed instead of reading any device.
/// One Append()ed GameButtons is one tick -- stored as a run-length-encoded ordered list.
/// </summary>
public sealed class InputScript
{
    /// <summary>The default script file name next to the executable.</summary>
    public const string FileName = "input-script.local.json";

    /// <summary>
    /// Consecutive equal ticks share one run, so a held button costs one entry. The counts always
    /// sum to TickCount.
    /// </summary>
    private readonly List<(int Count, ushort Buttons)> _runs = [];

    /// <summary>Ticks recorded so far.</summary>
    public int TickCount { get; private set; }

    /// <summary>Append one tick's buttons.</summary>
    public void Append(GameButtons buttons)
    {
        var bits = (ushort)buttons;

        // Extend the last run only when its buttons match; any change starts a new run.
        if (_runs.Count > 0 && _runs[^1].Buttons == bits)
        {
            _runs[^1] = (_runs[^1].Count + 1, bits);
        }
        else
        {
            _runs.Add((1, bits));
        }

        TickCount++;
    }

    /// <summary>The buttons held during one tick; nothing past the end of the recording.</summary>
    public GameButtons At(int tick)
    {
        // The unsigned cast also rejects negative ticks, which become huge values.
        if ((uint)tick >= (uint)TickCount)
        {
            return GameButtons.None;
        }

        // This is a linear walk over the runs. For example, with runs (3, X) and (2, Y), tick 4
        // skips 3, leaves 1 < 2, and returns Y.
        foreach (var (count, buttons) in _runs)
        {
            if (tick < count)
            {
                return (GameButtons)buttons;
            }

            tick -= count;
        }

        return GameButtons.None;
    }

    /// <summary>Write the recording out as UTF-8 JSON (version, ticks, runs).</summary>
    /// <param name="path">Where to write it.</param>
    public void Save(string path)
    {
        // The "ticks" field is informational; TryLoad rebuilds TickCount from the run counts and
        // ignores it.
        var model = new Model(
            1,
            TickCount,
            [.. _runs.Select(static r => new[] { r.Count, r.Buttons })]);

        File.WriteAllText(path, JsonSerializer.Serialize(model));
    }

    /// <summary>A script from a file; null (with <paramref name="error"/> set) when it does not exist or holds nothing usable.</summary>
    public static InputScript? TryLoad(string path, out string? error)
    {
        error = null;

        if (!File.Exists(path))
        {
            error = path + " does not exist (record one first).";
            return null;
        }

        try
        {
            var model = JsonSerializer.Deserialize<Model>(File.ReadAllText(path));

            if (model is null || model.Version != 1)
            {
                error = "unsupported script version";
                return null;
            }

            if (model.Runs is null)
            {
                error = "no runs";
                return null;
            }

            var script = new InputScript();

            foreach (var run in model.Runs)
            {
                // Each run must be a [count, buttons] pair with a positive count and buttons that
                // fit in 16 bits, so the ushort cast loses nothing.
                if (run is null || run.Length != 2 || run[0] <= 0 || run[1] is < 0 or > 0xFFFF)
                {
                    error = "bad run";
                    return null;
                }

                script._runs.Add((run[0], (ushort)run[1]));
                script.TickCount += run[0];
            }

            return script;
        }
        catch (JsonException e)
        {
            error = e.Message;
            return null;
        }
    }

    /// <summary>The serialized shape.</summary>
    private sealed record Model(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("ticks")] int Ticks,
        [property: JsonPropertyName("runs")] int[][] Runs);
}
