using Th01.Assets.Model;
using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

/// <summary>
/// Full-screen pictures by file name, for the title and the cutscenes.
/// </summary>
public interface IScreenImages
{
    /// <summary>Loads a picture; false leaves <paramref name="image"/> at its default.</summary>
    bool TryLoad(string fileName, out ArtFrame image);
}

/// <summary>The caption lines of a cutscene scene, keyed by its picture's file name.</summary>
public interface ICaptionSource
{
    /// <summary>The scene's lines in order; an unknown scene has none.</summary>
    IReadOnlyList<string> Lines(string scene);
}

/// <summary>The strings of the ending's verdict page, when the game files hold them.</summary>
public interface IVerdictSource
{
    /// <summary>The page's strings; null when the game files do not hold them.</summary>
    VerdictStrings? Verdict { get; }
}
