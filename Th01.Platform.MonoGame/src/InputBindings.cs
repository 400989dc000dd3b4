/*
 * Maps keyboard keys and gamepad buttons to GameButtons flags, and also holds a stick deadzone and
 * a numpad toggle. Load starts from built-in defaults and overlays entries from input.local.json,
 * looking first in the given or base directory and then in the current directory. Save writes the
 * current state back as JSON and remembers where it wrote. Poll takes one keyboard and pad
 * snapshot and ORs every matching source into a single flag set.
 */
using Microsoft.Xna.Framework.Input;
using System.Text.Json;
using System.Text.Json.Serialization;
using Th01.Core.Input;

namespace Th01.Platform.MonoGame;

/// <summary>
/// キー/パッドのバインド。input.local.json があれば読み込み、Save で書き出す
/// </summary>
public sealed class InputBindings
{
    public const string FileName = "input.local.json";
    public const float DefaultDeadzone = 0.3f;

    /// <summary>
    /// Target path for Save when none is given. It is set by Load only when a file was found, and
    /// by every Save.
    /// </summary>
    private string? _loadedFrom;

    public float Deadzone { get; set; } = DefaultDeadzone;

    /// <summary>
    /// テンキーの 8/2/4/6 を方向として拾う
    /// </summary>
    public bool Numpad { get; set; } = true;

    /// <summary>
    /// The defaults share Z and X between gameplay and menu buttons, so one press sets both flags.
    /// </summary>
    public Dictionary<GameButtons, Keys[]> Keyboard { get; } = new()
    {
        [GameButtons.Up] = [Keys.Up],
        [GameButtons.Down] = [Keys.Down],
        [GameButtons.Left] = [Keys.Left],
        [GameButtons.Right] = [Keys.Right],
        [GameButtons.Shot] = [Keys.Z, Keys.Space],
        [GameButtons.Bomb] = [Keys.X],
        [GameButtons.Pause] = [Keys.P],
        [GameButtons.Ok] = [Keys.Enter, Keys.Z],
        [GameButtons.Cancel] = [Keys.Escape, Keys.X],
    };

    public Dictionary<GameButtons, Buttons[]> Gamepad { get; } = new()
    {
        [GameButtons.Up] = [Buttons.DPadUp],
        [GameButtons.Down] = [Buttons.DPadDown],
        [GameButtons.Left] = [Buttons.DPadLeft],
        [GameButtons.Right] = [Buttons.DPadRight],
        [GameButtons.Shot] = [Buttons.A],
        [GameButtons.Bomb] = [Buttons.B],
        [GameButtons.Pause] = [Buttons.Start],
        [GameButtons.Ok] = [Buttons.A],
        [GameButtons.Cancel] = [Buttons.B],
    };

    public static InputBindings Load(string? directory = null)
    {
        var bindings = new InputBindings();
        var path = System.IO.Path.Combine(directory ?? AppContext.BaseDirectory, FileName);
        if (!File.Exists(path))
            path = System.IO.Path.Combine(Directory.GetCurrentDirectory(), FileName);
        // With no file anywhere, defaults are returned and _loadedFrom stays null.
        if (!File.Exists(path)) return bindings;
        // Save は読み込んだファイルへ書き戻す
        bindings._loadedFrom = path;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // The deadzone is read only when it is a number that fits a float, then clamped to
            // 0..0.95, so 1.2 becomes 0.95.
            if (doc.RootElement.TryGetProperty("deadzone", out var dz) && dz.ValueKind == JsonValueKind.Number
                && dz.TryGetSingle(out var value))
                bindings.Deadzone = Math.Clamp(value, 0f, 0.95f);

            if (doc.RootElement.TryGetProperty("keyboard", out var kb))
                Apply(kb, bindings.Keyboard);
            if (doc.RootElement.TryGetProperty("gamepad", out var gp))
                Apply(gp, bindings.Gamepad);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            // ローカル設定が壊れていても既定で動かす
        }
        return bindings;
    }

    /// <summary>
    /// デッドゾーンとキー/パッドのバインドを既定値に戻す
    /// </summary>
    public void ResetToDefaults()
    {
        // A fresh instance supplies the defaults. Numpad is left unchanged.
        var defaults = new InputBindings();
        Deadzone = defaults.Deadzone;
        Keyboard.Clear();
        foreach (var (button, keys) in defaults.Keyboard) Keyboard[button] = keys;
        Gamepad.Clear();
        foreach (var (button, pad) in defaults.Gamepad) Gamepad[button] = pad;
    }

    public void Save(string? path = null)
    {
        // Precedence is the explicit path, then the file Load read, then the current directory.
        path ??= _loadedFrom ?? System.IO.Path.Combine(Directory.GetCurrentDirectory(), FileName);
        // Enum names are written as strings, matching what Apply parses back case-insensitively.
        var file = new SavedFile(
            Deadzone,
            Keyboard.ToDictionary(p => p.Key.ToString(), p => p.Value.Select(k => k.ToString()).ToArray()),
            Gamepad.ToDictionary(p => p.Key.ToString(), p => p.Value.Select(g => g.ToString()).ToArray()));
        // Write errors are not caught here and reach the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        _loadedFrom = path;
    }

    private static void Apply<T>(JsonElement obj, Dictionary<GameButtons, T[]> target) where T : struct, Enum
    {
        foreach (var entry in obj.EnumerateObject())
        {
            // Unknown button names are skipped, and buttons absent from the file keep their
            // defaults.
            if (!Enum.TryParse<GameButtons>(entry.Name, ignoreCase: true, out var button)) continue;
            var bound = new List<T>();
            foreach (var code in entry.Value.EnumerateArray())
                if (Enum.TryParse<T>(code.GetString(), ignoreCase: true, out var key)) bound.Add(key);
            // If none of the listed codes parse, for example ["Foo"], the existing binding is kept
            // rather than emptied.
            if (bound.Count > 0) target[button] = bound.ToArray();
        }
    }

    /// <summary>
    /// 設定画面用の再割当て。そのボタンのバインドを1つのキー/パッドボタンに置き換える
    /// </summary>
    public void RebindKey(GameButtons button, Keys key) => Keyboard[button] = [key];
    /// <summary>
    /// Replaces the whole array. Rebinding Shot to C leaves Ok still bound to Z.
    /// </summary>
    public void RebindPadButton(GameButtons button, Buttons pad) => Gamepad[button] = [pad];

    /// <summary>
    /// All sources are ORed together, so a key listed under several buttons sets each of them. By
    /// default, Z sets both Shot and Ok.
    /// </summary>
    public GameButtons Poll(KeyboardState kb, GamePadState pad)
    {
        var result = GameButtons.None;
        foreach (var (button, keys) in Keyboard)
            foreach (var key in keys)
                if (kb.IsKeyDown(key)) result |= button;
        // Numpad directions are added on top of the Keyboard map and cannot be rebound through it.
        if (Numpad)
        {
            if (kb.IsKeyDown(Keys.NumPad8)) result |= GameButtons.Up;
            if (kb.IsKeyDown(Keys.NumPad2)) result |= GameButtons.Down;
            if (kb.IsKeyDown(Keys.NumPad4)) result |= GameButtons.Left;
            if (kb.IsKeyDown(Keys.NumPad6)) result |= GameButtons.Right;
        }
        // A disconnected pad contributes nothing, including its stick.
        if (pad.IsConnected)
        {
            foreach (var (button, pads) in Gamepad)
                foreach (var p in pads)
                    if (pad.IsButtonDown(p)) result |= button;
            result |= StickToDirections(pad.ThumbSticks.Left.X, pad.ThumbSticks.Left.Y, Deadzone);
        }
        return result;
    }

    /// <summary>
    /// スティックの振り込み分解（純粋関数）。X は左(-)が Left、Y は上(+)が Up。
    /// 中立から deadzone 以内は無入力で、各軸が deadzone を超えた方向を合わせて返す
    /// </summary>
    public static GameButtons StickToDirections(float x, float y, float deadzone)
    {
        // The radius check comes first, then each axis is tested on its own. With deadzone 0.3,
        // (0.25, 0.25) passes the circle but no axis reaches 0.3, so it returns None. (0.5, 0.1)
        // gives Right, and (0.4, -0.4) gives Right|Down.
        if (x * x + y * y <= deadzone * deadzone) return GameButtons.None;

        var result = GameButtons.None;
        if (x <= -deadzone) result |= GameButtons.Left;
        if (x >= deadzone) result |= GameButtons.Right;
        if (y >= deadzone) result |= GameButtons.Up;
        if (y <= -deadzone) result |= GameButtons.Down;
        return result;
    }

    /// <summary>
    /// Property names match the keys Load reads, so a saved file loads back unchanged.
    /// </summary>
    private sealed record SavedFile(
        [property: JsonPropertyName("deadzone")] float Deadzone,
        [property: JsonPropertyName("keyboard")] Dictionary<string, string[]> Keyboard,
        [property: JsonPropertyName("gamepad")] Dictionary<string, string[]> Gamepad);
}
