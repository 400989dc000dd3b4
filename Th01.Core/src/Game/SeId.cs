namespace Th01.Core.Game;

/// <summary>
/// Sound effect ids by name, as ISoundSink.PlaySe takes them (counted from 1 in the effect bank).
/// </summary>
public static class SeId
{
    /// <summary>An item is picked up.</summary>
    public const int Pichuun = 15;
}
