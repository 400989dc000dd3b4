using Th01.Assets;
using Th01.Assets.Formats;
using Th01.Assets.Model;
using Th01.Assets.Text;
using Th01.Core.Audio;
using Th01.Core.Game;
using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

/// <summary>
/// One step of an intro-slide script: load a picture, show it, make it current, show
/// everything loaded, clear the picture, or fade the tone.
/// </summary>
public abstract record SlideStep;

/// <summary>Begin loading the picture in <paramref name="File"/>.</summary>
public sealed record LoadPics(string File) : SlideStep;

/// <summary>Show the pending picture at quarter <paramref name="Quarter"/>, held for <paramref name="Hold"/>.</summary>
public sealed record ShowPic(int Quarter, int Hold) : SlideStep;

/// <summary>Make the loaded picture current at quarter <paramref name="Quarter"/>.</summary>
public sealed record SetPic(int Quarter) : SlideStep;

/// <summary>Show every loaded picture in full.</summary>
public sealed record ShowFull : SlideStep;

/// <summary>Clear the current picture.</summary>
public sealed record ClearPic : SlideStep;

/// <summary>Fade the tone to <paramref name="Target"/> over <paramref name="Ticks"/>.</summary>
public sealed record ToneTo(int Target, int Ticks) : SlideStep;
