using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Th01.Assets.Disk;

/// <summary>A wrongly chosen or broken disk image, worded for the end user.</summary>
public sealed class GameFileException(string message) : Exception(message);

/// <summary>
/// Readiness checks and disk-image extraction, the two steps that can fail from a user's point of
/// view: the image is parsed with HdiImage and the expected file list is checked.
/// </summary>
public static class GameInstaller
{
    /// <summary>Largest image accepted: 512 MiB.</summary>
    const long MaxImageBytes = 536870912;

    /// <summary>
    /// Compared case-insensitively, and only against root entries.
    /// </summary>
    static readonly string[] BootFiles = ["IO.SYS", "MSDOS.SYS", "COMMAND.COM", "AUTOEXEC.BAT", "GAME.BAT"];

    /// <summary>The names of the required files missing from the folder.</summary>
    public static IReadOnlyList<string> MissingRequired(string folder)
    {
        var src = new FolderAssetSource(folder);
        return ExpectedFiles.All.Where(f => f.Required && !src.Exists(f.Name)).Select(f => f.Name).ToList();
    }

    /// <summary>
    /// Extracts the image into outDir. all = false copies only the root files and skips the DOS boot
    /// files; all = true copies every file, subdirectories included.
    /// </summary>
    public static int ExtractRoot(HdiImage image, string outDir, bool all = false)
    {
        Directory.CreateDirectory(outDir);
        var count = 0;
        foreach (var entry in image.Enumerate())
        {
            if (entry.IsDirectory) continue;
            // Without all, a '/' in the path marks a subdirectory entry, so only root files are
            // copied.
            if (!all && (entry.Path.Contains('/') || BootFiles.Contains(entry.Path, StringComparer.OrdinalIgnoreCase)))
                continue;
            var dest = Path.Combine(outDir, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            // Creates the subdirectories that nested entries need when all is true.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllBytes(dest, image.ReadFile(entry));
            count++;
        }
        // The count covers files written; directories are not counted.
        return count;
    }

    /// <summary>
    /// Resolves the user's pick to a ready game folder: a folder is checked as-is;
    /// a .HDI image is extracted into cacheDir\data (replacing what was there).
    /// </summary>
    public static string Prepare(string selected, string cacheDir)
    {
        if (Directory.Exists(selected))
            return CheckFolder(selected);
        if (!File.Exists(selected))
            throw new GameFileException("The file or folder was not found:\n" + selected);

        if (!selected.EndsWith(".hdi", StringComparison.OrdinalIgnoreCase))
            return CheckFolder(Path.GetDirectoryName(Path.GetFullPath(selected))!);

        HdiImage image;
        try
        {
            var info = new FileInfo(selected);
            // The size is checked before ReadAllBytes, so an oversized file is never loaded. Its
            // GameFileException is not caught by the InvalidDataException handler and reaches the
            // caller unchanged.
            if (info.Length > MaxImageBytes)
                throw new GameFileException("That file is too large to be a Touhou Reiiden disk image.");
            image = new HdiImage(File.ReadAllBytes(selected));
        }
        catch (InvalidDataException ex)
        {
            throw new GameFileException("This disk image could not be read. Only Anex86 .hdi images with a FAT12 partition are supported.\n(" + ex.Message + ")");
        }

        var tmp = Path.Combine(cacheDir, "data.tmp");
        var target = Path.Combine(cacheDir, "data");
        try
        {
            // Clears a data.tmp left behind by an earlier interrupted run.
            if (Directory.Exists(tmp))
                Directory.Delete(tmp, true);
            // Extracting into data.tmp and moving it only after the file check keeps an existing
            // data folder intact when the image is wrong or damaged.
            ExtractRoot(image, tmp);
            var missing = MissingRequired(tmp);
            if (missing.Count > 0)
                throw new GameFileException("This disk image does not look like Touhou Reiiden. Missing: " + string.Join(", ", missing));
            // Directory.Move fails if the target exists, so the old folder is removed first.
            if (Directory.Exists(target))
                Directory.Delete(target, true);
            Directory.Move(tmp, target);
        }
        catch (InvalidDataException ex)
        {
            throw new GameFileException("The disk image is damaged: " + ex.Message);
        }
        finally
        {
            if (Directory.Exists(tmp))
                Directory.Delete(tmp, true); // on failure only: a successful run has moved it away already
        }
        return target;
    }

    static string CheckFolder(string folder)
    {
        var missing = MissingRequired(folder);
        if (missing.Count > 0)
            throw new GameFileException("That folder does not contain the game files. Missing: " + string.Join(", ", missing));
        return folder;
    }
}
