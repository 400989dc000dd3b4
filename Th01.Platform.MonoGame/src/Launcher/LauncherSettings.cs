/*
 * Keeps the launcher's own options, reads them from launcher.json, writes them back and turns them
 * into the game's VisualOptions and FlowOptions. Load starts from a fresh instance, so each
 * property keeps its initializer value unless the JsonObject from LauncherFile.Read has a usable
 * value for its key; integers are also clamped to a range. Save hands a callback to
 * LauncherFile.Update that sets each key on the object it receives. ResetToDefaults and CopyFrom
 * together restore the initializer values without touching Language.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Th01.Core.Game;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// Settings that exist only in the launcher (<c>launcher.json</c>).
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>
    /// SoftenBombFlash drives both BombFlash and SoftFlashes, while shake is the inverse of
    /// ReduceShake; with the defaults (true, false) this gives Softened, soft flashes and screen
    /// shake on.
    /// </summary>
    public Th01.Core.Game.VisualOptions ToVisualOptions()
    {
        return new Th01.Core.Game.VisualOptions
        {
            BombFlash = SoftenBombFlash ? Th01.Core.Game.BombFlash.Softened : Th01.Core.Game.BombFlash.Original,
            SoftFlashes = SoftenBombFlash,
            ScreenShake = !ReduceShake
        };
    }

    /// <summary>
    /// The warning flag is on only when the run starts at the logo and PhotosensitivityWarning is
    /// set; the next two arguments are the inverses of ReduceShake and RemoveTitleLines.
    /// </summary>
    public FlowOptions ToFlowOptions(bool startsAtLogo)
    {
        return new FlowOptions(
            startsAtLogo && PhotosensitivityWarning,
            !ReduceShake,
            !RemoveTitleLines,
            ToVisualOptions()
        );
    }

    /// <summary>File name inside the configuration folder.</summary>
    public const string FileName = "launcher.json";

    /// <summary>
    /// Has no initializer, so it holds the enum's default until Load reads "ja"; Save writes "en"
    /// for any value other than Japanese.
    /// </summary>
    public LauncherLanguage Language { get; set; }

    /// <summary>Replaces the white bomb flash with a soft one.</summary>
    public bool SoftenBombFlash { get; set; } = true;

    /// <summary>
    /// Turns off the screen shake on a hit. Default off.
    /// </summary>
    public bool ReduceShake { get; set; }

    /// <summary>Skips the white lines on the title screen.</summary>
    public bool RemoveTitleLines { get; set; }

    /// <summary>
    /// True when all three reductions are on; setting it switches all three at once.
    /// </summary>
    public bool ReduceAll
    {
        // With the defaults (true, false, false) this reads false.
        get => SoftenBombFlash && ReduceShake && RemoveTitleLines;
        set
        {
            // Setting false also turns SoftenBombFlash off, even though its own default is true.
            SoftenBombFlash = value;
            ReduceShake = value;
            RemoveTitleLines = value;
        }
    }

    public bool PhotosensitivityWarning { get; set; } = true;

    public bool Fullscreen { get; set; }

    /// <summary>Window size: 0 = 1x (640x400), 1 = 2x, 2 = 3x.</summary>
    public int WindowScale { get; set; } = 1;

    /// <summary>Only enlarge by whole multiples, so the pixels stay square.</summary>
    public bool IntegerScale { get; set; } = true;

    /// <summary>Image filter sent to the game: 0 = Sharp, 1 = Smooth, 2 = CRT.</summary>
    public int Filter { get; set; }

    /// <summary>Music volume (BGM), in steps of 0..10.</summary>
    public int MusicVolume { get; set; } = 10;

    /// <summary>Effects volume, separate from the music.</summary>
    public int EffectsVolume { get; set; } = 10;

    /// <summary>Music volume as a 0..1 multiplier.</summary>
    public float MusicLevel => MusicVolume / 10.0f;

    /// <summary>Effects volume as a 0..1 multiplier.</summary>
    public float EffectsLevel => EffectsVolume / 10.0f;

    public bool PreferFontRom { get; set; } = true;

    /// <summary>Where a user's FONT.ROM lives, when one was chosen.</summary>
    public string? FontRomPath { get; set; }

    public bool Numpad { get; set; } = true;

    public bool RecordMissingArt { get; set; } = true;

    /// <summary>
    /// Puts back the default values, keeping the language.
    /// </summary>
    public void ResetToDefaults()
    {
        // The new instance carries every initializer default; giving it the current language makes
        // CopyFrom write that language back unchanged.
        LauncherSettings defaults = new LauncherSettings { Language = Language };
        CopyFrom(defaults);
    }

    /// <summary>
    /// Copies every stored property. A new property must be added here, or ResetToDefaults will
    /// leave it as it was. ReduceAll is derived, so it needs no copy.
    /// </summary>
    private void CopyFrom(LauncherSettings o)
    {
        Language = o.Language;
        SoftenBombFlash = o.SoftenBombFlash;
        ReduceShake = o.ReduceShake;
        RemoveTitleLines = o.RemoveTitleLines;
        PhotosensitivityWarning = o.PhotosensitivityWarning;
        Fullscreen = o.Fullscreen;
        WindowScale = o.WindowScale;
        IntegerScale = o.IntegerScale;
        Filter = o.Filter;
        MusicVolume = o.MusicVolume;
        EffectsVolume = o.EffectsVolume;
        PreferFontRom = o.PreferFontRom;
        FontRomPath = o.FontRomPath;
        Numpad = o.Numpad;
        RecordMissingArt = o.RecordMissingArt;
    }

    public static LauncherSettings Load(string? path = null)
    {
        // With no path given, the file is looked up in the current working directory.
        path ??= Path.Combine(Directory.GetCurrentDirectory(), FileName);

        LauncherSettings result = new LauncherSettings();
        JsonObject root = LauncherFile.Read(path);

        // Only "ja", in any letter case, switches the language; any other string, a missing key or
        // a non-string value keeps the default.
        if (string.Equals(Str(root, "language"), "ja", System.StringComparison.OrdinalIgnoreCase))
            result.Language = LauncherLanguage.Japanese;

        result.SoftenBombFlash = Bool(root, "softenBombFlash", result.SoftenBombFlash);
        result.ReduceShake = Bool(root, "reduceShake", result.ReduceShake);
        result.RemoveTitleLines = Bool(root, "removeTitleLines", result.RemoveTitleLines);
        result.PhotosensitivityWarning = Bool(root, "photosensitivityWarning",
            result.PhotosensitivityWarning);

        result.Fullscreen = Bool(root, "fullscreen", result.Fullscreen);
        // Out-of-range numbers are clamped: 5 becomes 2 and -1 becomes 0. A value that can't be
        // read as an int, such as 1.5, keeps the default of 1.
        result.WindowScale = Int(root, "windowScale", result.WindowScale, 0, 2);
        result.IntegerScale = Bool(root, "integerScale", result.IntegerScale);

        result.Filter = Int(root, "filter", result.Filter, 0, 2);

        // Clamping to 0..10 keeps MusicLevel and EffectsLevel between 0.0 and 1.0; for example, 15
        // is stored as 10.
        result.MusicVolume = Int(root, "musicVolume", result.MusicVolume, 0, 10);
        result.EffectsVolume = Int(root, "effectsVolume", result.EffectsVolume, 0, 10);

        result.PreferFontRom = Bool(root, "preferFontRom", result.PreferFontRom);
        // Has no fallback: a missing or non-string value leaves the path null.
        result.FontRomPath = Str(root, "fontRomPath");
        result.Numpad = Bool(root, "numpad", result.Numpad);

        result.RecordMissingArt = Bool(root, "recordMissingArt", result.RecordMissingArt);

        return result;
    }

    public void Save(string? path = null)
    {
        path ??= Path.Combine(Directory.GetCurrentDirectory(), FileName);

        LauncherFile.Update(path, o =>
        {
            o["language"] = Language == LauncherLanguage.Japanese ? "ja" : "en";
            o["softenBombFlash"] = SoftenBombFlash;
            o["reduceShake"] = ReduceShake;
            o["removeTitleLines"] = RemoveTitleLines;
            o["photosensitivityWarning"] = PhotosensitivityWarning;
            o["fullscreen"] = Fullscreen;
            o["windowScale"] = WindowScale;
            o["integerScale"] = IntegerScale;
            o["filter"] = Filter;
            o["musicVolume"] = MusicVolume;
            o["effectsVolume"] = EffectsVolume;
            o["preferFontRom"] = PreferFontRom;
            // A null path removes the key instead of writing a JSON null, so a later Load also
            // reads it back as null.
            if (FontRomPath is null)
                o.Remove("fontRomPath");
            else
                o["fontRomPath"] = FontRomPath;
            o["numpad"] = Numpad;
            o["recordMissingArt"] = RecordMissingArt;
        });
    }

    private static string? Str(JsonObject o, string key)
    {
        // The indexer yields null both for a missing key and for a JSON null, so both fail the
        // pattern and return null.
        return o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    }

    private static bool Bool(JsonObject o, string key, bool fallback)
    {
        // Any value that isn't a JSON boolean falls back.
        return o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;
    }

    private static int Int(JsonObject o, string key, int fallback, int min, int max)
    {
        // The min and max passed by callers must be in order, because Math.Clamp throws when min
        // is greater than max.
        if (o[key] is not JsonValue v || !v.TryGetValue(out int i))
            return fallback;
        return System.Math.Clamp(i, min, max);
    }
}
