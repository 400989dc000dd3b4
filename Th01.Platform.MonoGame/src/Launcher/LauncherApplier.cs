using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// Applies the player's launcher choices to the running window and the graphics
/// device, once per settings revision.
/// </summary>
public sealed class LauncherApplier
{
    private readonly ILauncherSurface _surface;
    private int _revision;
    private int _windowScale;

    public LauncherApplier(ILauncherSurface surface)
    {
        _surface = surface;
        // -1 makes the first Apply run for any revision other than -1.
        _revision = -1;
        // -1 makes the first windowed Apply set the client size.
        _windowScale = -1;
    }

    /// <summary>
    /// Pushes a settings snapshot. Returns <c>false</c> when the revision
    /// is unchanged (nothing to do), <c>true</c> once the snapshot is applied.
    /// </summary>
    /// <remarks>
    /// Only the fields the running device and window understand: window size,
    /// fullscreen, scaling mode, filter, audio levels, numpad, fonts and
    /// missing-art recording.
    /// <paramref name="gameFolder"/> is handed on to the font configuration.
    /// </remarks>
    public bool Apply(LauncherSettings s, int revision, string gameFolder)
    {
        if (revision == _revision)
        {
            return false;
        }
        _revision = revision;

        // Device transition.
        if (_surface.IsFullscreen != s.Fullscreen)
        {
            // Fullscreen is changed first, so the same revision that leaves fullscreen can also
            // resize the window below.
            _surface.SetFullscreen(s.Fullscreen);
        }
        // Whole multiples of the 640x400 game surface.
        if (!_surface.IsFullscreen && _windowScale != s.WindowScale)
        {
            // WindowScale is zero-based: 0 gives 640x400 and 1 gives 1280x800. A change made in
            // fullscreen waits for the first windowed revision.
            _windowScale = s.WindowScale;
            _surface.SetWindowClientSize(Framebuffer.Width * (s.WindowScale + 1), Framebuffer.Height * (s.WindowScale + 1));
        }

        // These are pushed on every new revision, whether or not they changed.
        _surface.SetIntegerScale(s.IntegerScale);
        _surface.SetFilter(s.Filter);
        _surface.SetVolumes(s.MusicLevel, s.EffectsLevel);
        _surface.SetNumpad(s.Numpad);
        _surface.ConfigureFonts(s.FontRomPath, s.PreferFontRom, gameFolder);
        _surface.SetRecordMissingArt(s.RecordMissingArt);
        return true;
    }
}
