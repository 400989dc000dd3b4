using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Th01.Assets.Disk;
using Th01.Assets.Formats;
using Th01.Assets.Text;
using Th01.Core.Game;

namespace Th01.Assets;

/// <summary>
/// One problem found while checking the game data.
/// </summary>
/// <param name="Code">A short code for programs to act on.</param>
/// <param name="Message">What went wrong, in plain words.</param>
/// <param name="File">The file involved, or nothing for a problem about the folder as a whole.</param>
/// <param name="IsError">
/// Whether the game cannot be started as a result; otherwise it only means something is
/// unusual but the game may still start.
/// </param>
public sealed record GameProblem(GameProblemCode Code, string Message, string? File = null,
    bool IsError = true);

/// <summary>
/// The result of checking a game folder or disk image.
/// </summary>
public sealed record GameDataReport(bool Valid, GameEdition Edition,
    IReadOnlyList<GameProblem> Problems, IReadOnlyList<string> EssentialFilesFound,
    bool FromDiskImage);

/// <summary>
/// Checks that a game folder has everything the game needs.
/// Use this before starting, so a missing file is explained instead of producing code that fell through to nothing.
/// </summary>
public static class GameDataCheck
{
    /// <summary>Nothing in it is larger than this, so even a corrupt image cannot hang the check.</summary>
    private const long MaxImageBytes = 512 * 1024 * 1024;

    /// <summary>A file that belongs to a translation rather than to the original game.</summary>
    private const string TranslationMarker = "ST7.MDT";

    /// <summary>Files the disk boots from, which the game simply does not have.</summary>
    private static readonly string[] BootFiles =
    [
        "IO.SYS", "MSDOS.SYS", "COMMAND.COM", "AUTOEXEC.BAT", "GAME.BAT",
    ];

    /// <summary>
    /// Checks the game data in the given folder or disk image.
    /// A disk image is opened without copying it to a working folder.
    /// </summary>
    public static GameDataReport Inspect(string path)
    {
        // A blank path is reported as a failed check rather than thrown, so callers always get a
        // report back.
        if (string.IsNullOrWhiteSpace(path))
        {
            return Fail(GameProblemCode.NotFound, "No game file or folder was given.", null);
        }

        try
        {
            // Folders are tested first, so a folder whose name ends in .hdi is still checked as a
            // folder.
            if (Directory.Exists(path))
            {
                return Inspect(new FolderAssetSource(path));
            }
            if (!File.Exists(path))
            {
                return Fail(GameProblemCode.NotFound, "The file or folder was not found.", path);
            }
            // Any file that is not a .hdi image stands for the folder it sits in, so pointing at
            // one of the game's files checks that whole folder.
            if (!path.EndsWith(".hdi", StringComparison.OrdinalIgnoreCase))
            {
                return Inspect(new FolderAssetSource(
                    Path.GetDirectoryName(Path.GetFullPath(path))!));
            }
            return InspectImage(path);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // Read failures from either branch, including reading the image itself in
            // InspectImage, become one unreadable-file problem instead of an exception.
            return Fail(GameProblemCode.UnreadableFile,
                "The game files could not be read: " + exc.Message, path);
        }
    }

    /// <summary>Checks a disk image by reading its files in memory.</summary>
    private static GameDataReport InspectImage(string path)
    {
        // The size is checked before File.ReadAllBytes, so an oversized file is never loaded into
        // memory.
        if (new FileInfo(path).Length > MaxImageBytes)
        {
            return Fail(GameProblemCode.DiskImageTooLarge,
                "That file is too large to be a Touhou Reiiden disk image.", path, image: true);
        }

        var mem = new MemoryAssetSource();
        try
        {
            var hdi = new HdiImage(File.ReadAllBytes(path));
            foreach (var entry in hdi.Enumerate())
            {
                // Nothing in the game is kept in a folder, and boot files are not part of it.
                if (entry.IsDirectory || entry.Path.Contains('/') ||
                    BootFiles.Contains(entry.Path, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Files are stored under their image path, and MemoryAssetSource matches those
                // names ignoring case.
                mem.Add(entry.Path, hdi.ReadFile(entry));
            }
        }
        catch (Exception exc) when (exc is InvalidDataException or ArgumentException or
            OverflowException or IndexOutOfRangeException)
        {
            // Only these parse failures count as an unrecognised image. Any other exception still
            // reaches the caller.
            return Fail(GameProblemCode.DiskImageUnrecognized,
                "This disk image could not be read. Only Anex86 .hdi images with a FAT12 " +
                "partition are supported.", path, image: true);
        }

        // The image's contents go through the same checks as a folder. Only the flag differs.
        return Inspect(mem) with { FromDiskImage = true };
    }

    /// <summary>Checks the game data behind any asset source.</summary>
    public static GameDataReport Inspect(IAssetSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var problems = new List<GameProblem>();
        var found = new List<string>();
        // Only required files are checked, so an optional file never produces a problem.
        foreach (var expect in ExpectedFiles.All.Where(static f => f.Required))
        {
            if (!source.Exists(expect.Name))
            {
                problems.Add(new GameProblem(GameProblemCode.MissingFile,
                    "Missing file: " + expect.Name, expect.Name));
                // A missing file is reported once and not again as unreadable.
                continue;
            }
            // A file that is present but unreadable or empty stays out of found, so the steps
            // below that depend on it are skipped.
            if (Readable(source, expect.Name))
            {
                found.Add(expect.Name);
            }
            else
            {
                problems.Add(new GameProblem(GameProblemCode.UnreadableFile,
                    "The file cannot be read or is empty: " + expect.Name, expect.Name));
            }
        }

        // The archive's contents are checked only when the archive itself opened and held at least
        // one byte.
        if (found.Contains(ExpectedFiles.ArchiveName))
        {
            CheckArchive(source, problems);
        }

        var edition = GameEdition.Unknown;
        // Edition detection needs one of the executables to have opened. Otherwise the edition
        // stays Unknown.
        if (found.Contains("OP.EXE") || found.Contains("REIIDEN.EXE"))
        {
            edition = DetectEdition(source);
        }
        // The unknown-edition notice is added only when nothing else is wrong. It is not an error,
        // so it never makes the report invalid.
        if (problems.Count == 0 && edition == GameEdition.Unknown)
        {
            problems.Add(new GameProblem(GameProblemCode.EditionUnknown,
                "The language of the game texts could not be told.", null, IsError: false));
        }

        // OrderByDescending on a bool puts true first, so errors come before warnings. The sort is
        // stable, so each group keeps the order it was found in.
        var list = problems.OrderByDescending(static p => p.IsError).ToList();
        return new GameDataReport(!list.Any(static p => p.IsError), edition, list, found, false);
    }

    /// <summary>Whether a file at a name actually opens.</summary>
    private static bool Readable(IAssetSource source, string name)
    {
        try
        {
            using Stream s = source.Open(name);
            // Reading one byte proves the file both opens and is not empty, since ReadByte returns
            // -1 at the end of the stream.
            return s.ReadByte() >= 0;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Checks that the data archive opens and holds every file inside it.</summary>
    private static void CheckArchive(IAssetSource source, List<GameProblem> problems)
    {
        byte[] data;
        try
        {
            using Stream s = source.Open(ExpectedFiles.ArchiveName);
            using var buffer = new MemoryStream();
            // The whole archive is copied to memory once, so each entry can be read from a fresh
            // stream over the same bytes.
            s.CopyTo(buffer);
            data = buffer.ToArray();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            problems.Add(new GameProblem(GameProblemCode.UnreadableFile,
                "The data archive cannot be read.", ExpectedFiles.ArchiveName));
            return;
        }

        IReadOnlyList<PackEntry> entries;
        try
        {
            // Reading the directory on its own step means a damaged directory is reported once,
            // not once per expected entry.
            entries = PackFile.Entries(new MemoryStream(data));
        }
        catch (InvalidDataException)
        {
            problems.Add(new GameProblem(GameProblemCode.ArchiveInvalid,
                "The data archive is not a valid Touhou Reiiden archive.", ExpectedFiles.ArchiveName));
            return;
        }

        foreach (string name in ExpectedFiles.PackEntries)
        {
            // Names are matched ignoring case. If the archive lists a name twice, only the first
            // listing is read.
            var entry = entries.FirstOrDefault(e =>
                e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                problems.Add(new GameProblem(GameProblemCode.ArchiveEntryMissing,
                    "Missing from the data archive: " + name, name));
                continue;
            }
            try
            {
                // The decoded data is discarded. Only whether reading throws matters here.
                PackFile.Read(new MemoryStream(data), entry, PackFile.DefaultKey);
            }
            catch (InvalidDataException)
            {
                problems.Add(new GameProblem(GameProblemCode.ArchiveEntryUnreadable,
                    "Damaged in the data archive: " + name, name));
            }
        }
    }

    /// <summary>Works out which language the game was made in, from its files.</summary>
    private static GameEdition DetectEdition(IAssetSource source)
    {
        // The marker file alone decides a translation, before any executable is opened.
        if (source.Exists(TranslationMarker))
        {
            return GameEdition.Translated;
        }
        TitleTexts titles = TitleTextLoader.Load(source, "OP.EXE");
        // Anything other than the shared Default instance counts as titles read from OP.EXE. The
        // test is by reference, so an equal copy would still count.
        if (!ReferenceEquals(titles, TitleTexts.Default))
        {
            return titles.FullwidthText ? GameEdition.Japanese : GameEdition.Translated;
        }
        UiTexts ui = UiTextLoader.Load(source);
        // Without titles, only full-width numerals can confirm Japanese. Their absence proves
        // nothing, so the result is Unknown rather than Translated.
        return ui.FullwidthNumerals ? GameEdition.Japanese : GameEdition.Unknown;
    }

    /// <summary>Makes a result describing a problem with the folder itself.</summary>
    private static GameDataReport Fail(GameProblemCode code, string message, string? file,
        bool image = false) => new(false, GameEdition.Unknown,
        new[] { new GameProblem(code, message, file) }, Array.Empty<string>(), image);
}
