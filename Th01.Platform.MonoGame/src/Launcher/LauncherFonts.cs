namespace Th01.Platform.MonoGame.Launcher;

using Th01.Assets.Config;
using Th01.Assets.Text;
using Th01.Core.Graphics;

/// <summary>The picker's font source: a font ROM through <see cref="FontRomBridge"/> when one is
/// found and preferred, otherwise the free font, with the outcome reported back so the dialog can
/// show it.</summary>
public sealed class LauncherFonts(IFontSource free) : IFontSource
{
    private IFontSource _free = free;
    private IFontSource _active = free;

    /// <summary>What the last <see cref="Configure"/> came to.</summary>
    public FontRomState State { get; private set; }

    /// <summary>The file the ROM was read from, when one was found.</summary>
    public string? RomPath { get; private set; }

    public bool TryGetGlyph(int codePoint, out Glyph glyph) => _active.TryGetGlyph(codePoint, out glyph);

    /// <summary>(Re)establish the font source. Candidates, in order: the file the user picked;
    /// whatever <see cref="FontRomConfig.Resolve"/> finds; then <c>FONT.ROM</c> in the game folder.
    /// A missing file falls through to the next candidate; the search stops at the first file that
    /// loads, or at the user's pick when it exists but does not load. When no ROM loads, the free
    /// font stays.</summary>
    /// <param name="preferRom">Whether to draw from the ROM at all; when false the free font is
    /// used even if a ROM loads.</param>
    /// <param name="gameFolder">The game's folder, when known, for the last candidate only.</param>
    public void Configure(string? userPath, bool preferRom, string? gameFolder)
    {
        this.State = FontRomState.NotFound;
        this.RomPath = null;
        PcFontRom? rom = null;
        // True only while the first candidate, the user's pick, is being examined.
        bool chosen = true;

        foreach (string? candidate in Candidates(userPath, gameFolder))
        {
            // A user pick that exists but fails to load stops the search. Its Unsupported state is
            // reported instead of being hidden by a later candidate.
            bool wasChosen = chosen;
            chosen = false;
            // A null or missing candidate changes nothing. State and RomPath keep describing the
            // last file actually tried.
            if (candidate == null || !File.Exists(candidate))
            {
                continue;
            }

            rom = TryLoad(candidate, out FontRomState state);
            this.State = state;
            this.RomPath = candidate;
            if (rom != null || wasChosen)
            {
                break;
            }
        }

        // State can read Found while the free font is active, when preferRom is false.
        this._active = preferRom && rom != null ? new FontRomBridge(rom, this._free) : this._free;
    }

    /// <summary>The user's pick, the configured ROM, then the game's own copy.</summary>
    private static IEnumerable<string?> Candidates(string? picked, string? gameFolder)
    {
        yield return picked;
        string? configured = null;
        // A yield return cannot sit in a try block that has a catch, so the resolved path is
        // stored first. An IOException counts as no configured ROM.
        try
        {
            configured = FontRomConfig.Resolve();
        }
        catch (IOException)
        {
        }

        yield return configured;
        if (gameFolder != null) { yield return Path.Combine(gameFolder, "FONT.ROM"); }
    }

    /// <summary>Load <paramref name="path"/> as an emulator font image; <c>null</c> with
    /// <see cref="FontRomState.Unsupported"/> when it is not one or cannot be read.</summary>
    private static PcFontRom? TryLoad(string path, out FontRomState state)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Checked before construction, so a file that is not an emulator image reports
            // Unsupported instead of failing later.
            if (!PcFontRom.LooksLikeEmulatorImage(bytes))
            {
                state = FontRomState.Unsupported;
                return null;
            }

            state = FontRomState.Found;
            return new PcFontRom(bytes, FontRomLayout.EmulatorImage);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            state = FontRomState.Unsupported;
            return null;
        }
    }
}
