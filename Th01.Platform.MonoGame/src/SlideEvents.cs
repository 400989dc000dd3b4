/*
 * Declares immutable records, each a SlideStep kind holding only its values, plus a SlideEffects
 * pair of flags with one preset; code that consumes these steps gives the values meaning.
 */
using Th01.Audio;
using Th01.Platform;

namespace Th01.Platform.MonoGame;

public sealed record SetTone(int Tone) : SlideStep
{
}

public sealed record Scroll(int Y) : SlideStep
{
}

public sealed record StrobeTone(int Tone, int SoftTone) : SlideStep
{
}

public sealed record StrobePic(int Quarter, int SoftQuarter) : SlideStep
{
}

public sealed record SlideEffects(bool Shake, bool SoftFlashes)
{
    /// <summary>
    /// Preset with Shake on and SoftFlashes off.
    /// </summary>
    public static readonly SlideEffects Original = new(true, false);
}

public sealed record Wait(int Ticks) : SlideStep
{
}

public sealed record Caption(string Scene, int First, int Count, int Y) : SlideStep
{
}

/// <summary>
/// Has no fields, so all instances compare equal under record equality.
/// </summary>
public sealed record ClearCaption : SlideStep
{
}

public sealed record PutText(int X, int Y, string Text) : SlideStep
{
}
