using Th01.Assets.Text;
using Th01.Platform.MonoGame.Launcher;
using Th01.Tests.Synthetic;

namespace Th01.Tests.Launcher;

/// <summary>FONT.ROM in the game folder as the font, the way the Font tab configures it.</summary>
public sealed class FontRomTests : IDisposable
{
    private readonly string _temp = SyntheticData.TempFolder();

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public void A_font_rom_in_the_game_folder_draws_the_text_and_a_wrong_file_leaves_the_free_font()
    {
        // An emulator font image whose 'A' is a full block and whose あ (JIS row 4, column 2)
        // has only its top row set.
        var rom = new byte[PcFontRom.EmulatorImageSize];
        Array.Fill(rom, (byte)0xFF, FontRomLayout.EmulatorImage.AnkOffset + 'A' * 16, 16);
        int kana = FontRomLayout.EmulatorImage.KanjiOffset + 3 * FontRomLayout.EmulatorImage.RowStride
            + 1 * FontRomLayout.EmulatorImage.CellStride;
        rom[kana] = rom[kana + 16] = 0xFF;
        File.WriteAllBytes(Path.Combine(_temp, "FONT.ROM"), rom);
        var free = JapaneseFont.CreateDefault();
        var fonts = new LauncherFonts(free);

        fonts.Configure(null, preferRom: true, _temp);
        Assert.Equal(FontRomState.Found, fonts.State);
        Assert.True(fonts.TryGetGlyph('A', out var a));
        Assert.All(a.Rows.ToArray(), row => Assert.Equal(0xFF, row));
        Assert.True(fonts.TryGetGlyph('あ', out var hiragana));
        Assert.Equal(16, hiragana.Width);
        Assert.Equal([0xFF, 0xFF, 0, 0], hiragana.Rows.ToArray()[..4]);

        File.WriteAllBytes(Path.Combine(_temp, "FONT.ROM"), new byte[100]);
        fonts.Configure(null, preferRom: true, _temp);
        Assert.Equal(FontRomState.Unsupported, fonts.State);
        free.TryGetGlyph('A', out var spleen);
        Assert.True(fonts.TryGetGlyph('A', out a));
        Assert.Equal(spleen.Rows.ToArray(), a.Rows.ToArray());
    }
}
