namespace Th01.Assets;

/// <summary>
/// Where the game's files are read from: a folder, an extracted disk image or memory.
/// Names are the game's own file names and ignore case.
/// </summary>
public interface IAssetSource
{
    /// <summary>Whether a file of that name is there.</summary>
    bool Exists(string name);

    /// <summary>The file's size in bytes, or null when it is not there.</summary>
    long? GetSize(string name);

    /// <summary>Opens the file for reading; the caller disposes the stream.</summary>
    /// <exception cref="FileNotFoundException">No file of that name is there.</exception>
    Stream Open(string name);
}
