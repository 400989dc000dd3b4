/*
 * Reads and writes four player settings, namely rank, extra lives, bombs and music, as a small
 * JSON file. Load seeds them from REIIDEN.CFG only when the JSON file is absent. It clamps every
 * loaded value into range and swallows JSON and IO errors so the defaults survive. Save writes the
 * private Model record, whose attributes fix the JSON key names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Th01.Assets.Formats;
using Th01.Core.Game;

namespace Th01.Platform.MonoGame;

/// <summary>
/// Modern settings in their own small file (the original's
/// REIIDEN.CFG is left untouched). Unknown or malformed files fall
/// back to defaults.
/// </summary>
public sealed class GameSettings
{
    public const string FileName = "settings.local.json";
    public const int LivesExtraMax = 4;

    public Rank Rank { get; set; } = Rank.Normal;
    public int LivesExtra { get; set; } = 2;
    public int Bombs { get; set; } = 1;
    public bool Music { get; set; } = true;

    /// <summary>First run (no file yet) seeds the settings from the original REIIDEN.CFG next to the game assets; afterwards the JSON file owns the settings.</summary>
    public static GameSettings Load(string? path = null, string? gameFolder = null)
    {
        // Without a path, the file is looked for in the current directory.
        path ??= Path.Combine(Directory.GetCurrentDirectory(), FileName);
        var settings = new GameSettings();
        try
        {
            if (!File.Exists(path))
            {
                SeedFromCfg(settings, gameFolder);
                return settings;
            }
            var model = JsonSerializer.Deserialize<Model>(File.ReadAllText(path));
            // A file that holds just JSON null leaves all defaults.
            if (model is null) return settings;
            // Out-of-range values are clamped rather than rejected: rank 7 becomes 3 and bombs -1
            // becomes 0.
            settings.Rank = (Rank)Math.Clamp(model.Rank, 0, 3);
            settings.LivesExtra = Math.Clamp(model.LivesExtra, 0, LivesExtraMax);
            settings.Bombs = Math.Clamp(model.Bombs, 0, 9);
            settings.Music = model.Music;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
        return settings;
    }

    private static void SeedFromCfg(GameSettings s, string? gameFolder)
    {
        if (gameFolder is null) return;
        try
        {
            var path = Path.Combine(gameFolder, "REIIDEN.CFG");
            if (!File.Exists(path)) return;
            var cfg = ReiidenCfg.Load(File.ReadAllBytes(path));
            s.Rank = (Rank)Math.Clamp((int)cfg.Rank, 0, 3);
            // Music is on only when BgmMode is 1; any other mode turns it off.
            s.Music = cfg.BgmMode == 1;
            s.Bombs = Math.Clamp((int)cfg.CreditBombs, 0, 9);
            s.LivesExtra = Math.Clamp((int)cfg.CreditLivesExtra, 0, LivesExtraMax);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { }
    }

    public void Save(string? path = null)
    {
        path ??= Path.Combine(Directory.GetCurrentDirectory(), FileName);
        // Unlike Load, Save catches no errors, so a failed write reaches the caller.
        File.WriteAllText(path,
            JsonSerializer.Serialize(new Model((int)Rank, LivesExtra, Bombs, Music)));
    }

    /// <summary>
    /// Keys missing from the file deserialize as 0 or false before Load clamps them.
    /// </summary>
    private sealed record Model(
        [property: JsonPropertyName("rank")] int Rank,
        [property: JsonPropertyName("livesExtra")] int LivesExtra,
        [property: JsonPropertyName("bombs")] int Bombs,
        [property: JsonPropertyName("music")] bool Music);
}
