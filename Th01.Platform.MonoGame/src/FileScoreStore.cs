using Th01.Core.Game;
using Th01.Assets.Formats;
using Th01.Assets.Text;

namespace Th01.Platform.MonoGame;

/// <summary>
/// The game's high-score persistence: one file per rank -- REYHIES/NO/HA/LU.DAT.
/// Reads the user directory's copy first and the game directory's as the fallback; writes go to the
/// user directory (created on demand) so a shared game directory stays untouched.
/// </summary>
public sealed class FileScoreStore : IScoreStore
{
    /// <summary>Construct.</summary>
    /// <param name="userDir">The mutable user directory.</param>
    /// <param name="gameDir">The read-only game directory to fall back on, or null.</param>
    public FileScoreStore(string userDir, string? gameDir = null)
    {
        _userDir = userDir;
        _gameDir = gameDir;
    }

    /// <summary>The save name of one rank.</summary>
    /// <param name="rank">The rank.</param>
    public static string FileName(Rank rank) => rank switch
    {
        Rank.Easy => "REYHIES.DAT",
        Rank.Normal => "REYHINO.DAT",
        Rank.Hard => "REYHIHA.DAT",
        _ => "REYHILU.DAT",
    };

    /// <summary>The user directory's table first, the game directory's as fallback, defaults on absence or damage.</summary>
    /// <param name="rank">The rank.</param>
    public HiScoreTable Load(Rank rank)
    {
        string name = FileName(rank);
        // The user copy wins. A missing or unreadable user file falls through to the game
        // directory, and only then to the defaults.
        foreach (string? directory in new[] { _userDir, _gameDir })
        {
            if (directory is null)
            {
                continue;
            }

            string path = Path.Combine(directory, name);
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                return ScoreConvert.FromFile(ScoreFileIO.Parse(File.ReadAllBytes(path)));
            }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // This only logs and keeps looking, so a damaged user file does not hide a good
                // game-directory copy.
                Console.Error.WriteLine(path + " could not be read (" + e.Message + "); using the default table.");
            }
        }

        return ScoreConvert.FromFile(ScoreFileIO.CreateDefault());
    }

    /// <summary>
    /// Save one rank's table to the user directory (created on demand); a failure is printed and the scores
    /// stay in memory only.
    /// </summary>
    /// <param name="rank">The rank.</param>
    /// <param name="table">The table to save.</param>
    public void Save(Rank rank, HiScoreTable table)
    {
        try
        {
            // Saves go only to the user directory. From then on, that copy shadows the game
            // directory's file for this rank.
            Directory.CreateDirectory(_userDir);
            ScoreFileIO.Save(Path.Combine(_userDir, FileName(rank)), ScoreConvert.ToFile(table));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The table is not retried. A later Save call tries the write again.
            Console.Error.WriteLine("Could not save the high scores (" + e.Message + "); they stay in memory until the game closes.");
        }
    }

    private readonly string _userDir;
    private readonly string? _gameDir;
}
