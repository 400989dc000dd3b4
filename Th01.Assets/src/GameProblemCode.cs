namespace Th01.Assets;

/// <summary>
/// What kind of problem a check found, for programs to act on. The first value is the one a
/// caller falls back to when no code was given.
/// </summary>
public enum GameProblemCode
{
    /// <summary>No game file or folder was given, or it is not there.</summary>
    NotFound,

    /// <summary>A file is there but cannot be read, or is empty.</summary>
    UnreadableFile,

    /// <summary>The picked file is too large to be the game's disk image.</summary>
    DiskImageTooLarge,

    /// <summary>The disk image is not an .hdi image with a FAT12 partition.</summary>
    DiskImageUnrecognized,

    /// <summary>A file the game needs is missing.</summary>
    MissingFile,

    /// <summary>The language of the game could not be told; not an error.</summary>
    EditionUnknown,

    /// <summary>The data archive's table of contents is damaged.</summary>
    ArchiveInvalid,

    /// <summary>A file the game needs is missing from the data archive.</summary>
    ArchiveEntryMissing,

    /// <summary>A file in the data archive is damaged.</summary>
    ArchiveEntryUnreadable,

    /// <summary>The checked game could not be prepared (copied or extracted) for play.</summary>
    BadSize,
}
