/*
 * Drives the launcher's model with key presses, mouse clicks and key captures, and renders it
 * through the view so that the hit map used by clicks and the canvas pixels reflect the current
 * screen. The model's save callback writes settings to a temp folder, and tests reload them from
 * disk to prove each change was written. Attached adds services and input bindings rooted in that
 * same folder, where key files and the missing-art report are read back. Separate tests cover
 * loading a FONT.ROM image and how the game host adopts a folder or an .hdi image and refuses
 * broken ones.
 */
using Microsoft.Xna.Framework.Input;
using Th01.Assets;
using Th01.Assets.Text;
using Th01.Core.Graphics;
using Th01.Core.Input;
using Th01.Platform.MonoGame;
using Th01.Platform.MonoGame.Launcher;
using Th01.Tests.Synthetic;

namespace Th01.Tests.Launcher;

/// <summary>The launcher's model and view joined as the program joins them, over a temp user folder.</summary>
public sealed class LauncherTests : IDisposable
{
    private readonly string _temp = SyntheticData.TempFolder();
    private readonly LauncherCanvas _canvas = new();
    /// <summary>
    /// Render fills this map and Click reads from it, so a click is only meaningful after the
    /// current screen has been rendered.
    /// </summary>
    private readonly LauncherHitMap _hits = new();
    /// <summary>
    /// Every glyph is the same 8-pixel box, which keeps text widths predictable for the pixel
    /// positions that the tests check.
    /// </summary>
    private readonly LauncherFonts _font = new(new BoxFont());

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    private string SettingsPath => Path.Combine(_temp, LauncherSettings.FileName);

    /// <summary>
    /// The valid flag becomes the game info's validity; an invalid game disables Play. The save
    /// callback writes to SettingsPath, so tests can reload from disk.
    /// </summary>
    private LauncherModel Model(LauncherSettings? settings = null, bool valid = true) =>
        new(settings ?? new LauncherSettings(), new LauncherGameInfo("game", valid), "1.0", s => s.Save(SettingsPath));

    private void Render(LauncherModel m) => LauncherView.Render(m, _canvas, _font, _hits);

    private static void Press(LauncherModel m, LauncherKey key, int times = 1)
    {
        for (int i = 0; i < times; i++) m.Press(key);
    }

    /// <summary>Options reached through the model, with services and bindings attached.</summary>
    private (LauncherModel, InputBindings) Attached(LauncherSettings? settings = null)
    {
        var bindings = new InputBindings();
        // The bindings are written into the temp folder before the model is attached, and the
        // tests later reload them from that folder with InputBindings.Load(_temp).
        bindings.Save(Path.Combine(_temp, InputBindings.FileName));
        var m = Model(settings);
        m.Attach(new LauncherServices(_temp, new MissingArtLog(), new Prompt()), bindings, () => new GameSettings());
        // From the home screen, Down then Select opens Options on its first tab.
        Press(m, LauncherKey.Down);
        Press(m, LauncherKey.Select);
        return (m, bindings);
    }

    [Fact]
    public void Keys_walk_home_to_options_and_every_tab_and_a_change_is_saved()
    {
        var m = Model();
        Render(m);
        Press(m, LauncherKey.Down);
        // Home's second row is Options, and selecting it only changes the screen, so the result is
        // None.
        Assert.Equal(LauncherResult.None, m.Press(LauncherKey.Select));
        Assert.Equal(LauncherScreen.Options, m.Screen);
        // TabNext visits the tabs in enum order, and each tab must render and have rows. After the
        // final TabNext the model sits on Accessibility, where Select turns ReduceAll on and saves
        // it.
        foreach (var tab in Enum.GetValues<OptionsTab>())
        {
            Assert.Equal(tab, m.Tab);
            Render(m);
            Assert.NotEmpty(m.Rows);
            Press(m, LauncherKey.TabNext);
        }
        Assert.Equal(OptionsTab.Accessibility, m.Tab);
        Press(m, LauncherKey.Select);
        Assert.True(LauncherSettings.Load(SettingsPath).ReduceAll);
        // Back returns home with Options still focused, so Up reaches Play; only that Select
        // returns LauncherResult.Play.
        Press(m, LauncherKey.Back);
        Press(m, LauncherKey.Up);
        Assert.Equal(LauncherResult.Play, m.Press(LauncherKey.Select));
    }

    [Fact]
    public void The_mouse_acts_on_the_regions_the_view_records()
    {
        var m = Model();
        Render(m);
        // The second home row, OPTIONS, starts at (152, 340) without a logo.
        m.Click(_hits.At(160, 350), right: false);
        Assert.Equal(LauncherScreen.Options, m.Screen);
        Render(m);
        m.Click(_hits.At(400, 150), right: false); // the third tab, Audio
        Assert.Equal(OptionsTab.Audio, m.Tab);
        Render(m);
        m.Click(_hits.At(612, 292), right: false); // the music bar's third cell
        // The click on the third cell sets the volume to 3 and saves it straight away.
        Assert.Equal(3, LauncherSettings.Load(SettingsPath).MusicVolume);
        // A right click with no region under it goes back to Home.
        m.Click(null, right: true);
        Assert.Equal(LauncherScreen.Home, m.Screen);
    }

    [Fact]
    public void The_language_switch_is_saved_and_every_screen_renders_in_it()
    {
        var m = Model(valid: false);
        Assert.False(m.IsEnabled(HomeItem.Play));
        Assert.Equal(HomeItem.Change, m.FocusedItem);
        // With the game invalid, focus starts on Change; one Down reaches the language row, and
        // Right switches the language to Japanese and saves it.
        Press(m, LauncherKey.Down);
        Press(m, LauncherKey.Right);
        Assert.Equal(LauncherLanguage.Japanese, LauncherSettings.Load(SettingsPath).Language);
        Render(m);
        Press(m, LauncherKey.Down);
        Press(m, LauncherKey.Select);
        Assert.Equal(LauncherScreen.About, m.Screen);
        // Rendering home and About after the switch checks that both lay out Japanese text;
        // BoxFont supplies a box for every code point, so no font file is needed.
        Render(m);
    }

    [Fact]
    public void A_key_capture_is_saved_in_input_local_json()
    {
        var (m, _) = Attached();
        // Pressing TabNext as many times as Controls' enum value walks from the first tab to
        // Controls, which relies on the tab values counting from zero in tab order.
        Press(m, LauncherKey.TabNext, (int)OptionsTab.Controls);
        Press(m, LauncherKey.Down);
        Press(m, LauncherKey.Select);
        Assert.True(m.Listening);
        Render(m);
        // The captured key ends listening, replaces Shot's keys with C alone and saves them to the
        // temp folder, and the focused row then shows the key by its name.
        m.OfferKey(Keys.C);
        Assert.False(m.Listening);
        Assert.Equal(new[] { Keys.C }, InputBindings.Load(_temp).Keyboard[GameButtons.Shot]);
        Assert.Equal("C", m.FocusedRow.Keys![0]);
    }

    [Fact]
    public void Restore_defaults_asks_first_then_resets_settings_and_keys()
    {
        var (m, bindings) = Attached(new LauncherSettings { MusicVolume = 3 });
        // Thirteen report lines: eleven show, and the twelfth place counts the other two.
        File.WriteAllLines(Path.Combine(_temp, "missing-art.local.txt"),
            Enumerable.Range(0, 13).Select(i => $"STAGE{i}.PTN frame {i}"));
        // Both the settings and the keys are moved away from their defaults, music volume 3 and
        // Shot on Q, so the reset has something to undo.
        bindings.Keyboard[GameButtons.Shot] = [Keys.Q];
        bindings.Save();
        Press(m, LauncherKey.TabNext, (int)OptionsTab.Data);
        Press(m, LauncherKey.Down);
        // The first Select only turns the restore row's button into a confirmation; the reset
        // happens on the second Select.
        Press(m, LauncherKey.Select);
        Assert.Equal(m.Text(TextId.BtnConfirm), m.FocusedRow.Button);
        Render(m);
        Press(m, LauncherKey.Select);
        Assert.Equal(10, LauncherSettings.Load(SettingsPath).MusicVolume);
        Assert.Equal(new InputBindings().Keyboard[GameButtons.Shot], InputBindings.Load(_temp).Keyboard[GameButtons.Shot]);
        // The tab after Data, on its second row, opens the missing-art report, which is read from
        // the temp folder.
        Press(m, LauncherKey.TabNext);
        Press(m, LauncherKey.Down);
        Press(m, LauncherKey.Select);
        Assert.True(m.ShowingReport);
        Render(m);
        // The count note is 8 characters of 8 px; the line it replaces would reach past them.
        int twelfth = 272 + 11 * 24 + 4;
        // x = 90 lies left of the text, and 96 + 120 + 3 = 219 falls in the sixteenth character
        // cell, well past the note's 64 px; equal pixels show that nothing was drawn there.
        Assert.Equal(_canvas.Get(90, twelfth), _canvas.Get(96 + 8 * 15 + 3, twelfth));
    }

    /// <summary>FONT.ROM in the game folder as the font, the way the Font tab configures it.</summary>
    [Fact]
    public void A_font_rom_in_the_game_folder_draws_the_text_and_a_wrong_file_leaves_the_free_font()
    {
        // An emulator font image whose 'A' is a full block and whose あ (JIS row 4, column 2)
        // has only its top row set.
        var rom = new byte[PcFontRom.EmulatorImageSize];
        // Sixteen 0xFF bytes fill the 16-byte ANK cell of code 65, which makes 'A' a full block.
        Array.Fill(rom, (byte)0xFF, FontRomLayout.EmulatorImage.AnkOffset + 'A' * 16, 16);
        // Row 4 and column 2 count from one, so the offsets use 3 and 1.
        int kana = FontRomLayout.EmulatorImage.KanjiOffset + 3 * FontRomLayout.EmulatorImage.RowStride
            + 1 * FontRomLayout.EmulatorImage.CellStride;
        // The asserts show that the loaded glyph is 16 pixels wide with two bytes per row. Setting
        // the bytes at kana and kana + 16 makes that glyph's first row read 0xFF, 0xFF and leaves
        // the next row zero.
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

        // A 100-byte file is not an accepted font image: the state becomes Unsupported and glyphs
        // come from the free font, compared here row by row with its 'A'.
        File.WriteAllBytes(Path.Combine(_temp, "FONT.ROM"), new byte[100]);
        fonts.Configure(null, preferRom: true, _temp);
        Assert.Equal(FontRomState.Unsupported, fonts.State);
        free.TryGetGlyph('A', out var spleen);
        Assert.True(fonts.TryGetGlyph('A', out a));
        Assert.Equal(spleen.Rows.ToArray(), a.Rows.ToArray());
    }

    [Fact]
    public void ChoosePath_adopts_a_folder_or_an_hdi_and_refuses_a_broken_one()
    {
        string folder = SyntheticData.WriteDataFolder(Path.Combine(_temp, "game"));
        string user = Path.Combine(_temp, "user");
        var host = new LauncherGameHost(user, new Prompt(), () => null);

        GameChoice fromFolder = host.ChoosePath(folder);
        Assert.True(fromFolder.Game!.Valid);
        GameChoice fromHdi = host.ChoosePath(SyntheticData.WriteHdi(Path.Combine(_temp, "game.hdi"), folder));
        Assert.True(fromHdi.Game!.Valid);
        // Adopting an .hdi puts its files in the user folder's data subfolder and stores that
        // path, so a new GameLocator loads the same path back.
        Assert.Equal(Path.Combine(user, "data"), host.DataPath);
        Assert.Equal(host.DataPath, new GameLocator(user, new Prompt()).LoadState().DataPath);

        var files = SyntheticData.DataFiles();
        // Without REIIDEN.EXE the folder is refused with MissingFile and no game.
        files.Remove("REIIDEN.EXE");
        GameChoice refused = host.ChoosePath(SyntheticData.WriteFolder(Path.Combine(_temp, "broken"), files));
        Assert.Null(refused.Game);
        Assert.Equal(GameProblemCode.MissingFile, refused.ErrorCode);
        string bad = Path.Combine(_temp, "bad.hdi");
        File.WriteAllBytes(bad, new byte[4096]);
        Assert.Null(host.ChoosePath(bad).Game);

        // Applying a refusal sets an error that the view must render; a later valid choice then
        // enables Play.
        var m = Model(valid: false);
        m.ApplyChoice(refused);
        Assert.NotNull(m.Error);
        Render(m);
        m.ApplyChoice(fromHdi);
        Assert.True(m.IsEnabled(HomeItem.Play));
        Render(m);
    }

    /// <summary>Every code point as an 8x16 box, so the view lays text out without a font file.</summary>
    private sealed class BoxFont : IFontSource
    {
        /// <summary>
        /// Each of the 16 rows is 0x7E, which sets the middle six of the eight pixels.
        /// </summary>
        private static readonly byte[] Rows = Enumerable.Repeat((byte)0x7E, 16).ToArray();

        public bool TryGetGlyph(int codePoint, out Glyph glyph)
        {
            glyph = new Glyph(8, Rows);
            return true;
        }
    }

    private sealed class Prompt : IUserPrompt
    {
        /// <summary>
        /// The prompt picks no file and ignores errors, so the host and the services run without a
        /// dialog.
        /// </summary>
        public string PickGameFile() => null!;
        public void ShowError(string message) { }
    }
}
