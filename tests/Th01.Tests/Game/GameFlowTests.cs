/*
 * Drives a GameFlow end to end by ticking it with scripted button states, over a synthetic data
 * folder and a user folder that live under one temp folder per test, which Dispose deletes. Flow
 * builds the flow from those files, the settings path and a score store, and Sink builds a sound
 * sink over the same folder so tests can read the current track and whether mixed output is
 * non-zero. The helpers chain: ToMenu runs the logo and the title's intro and then presses shot,
 * and Play holds shot until the session is Playing. Each test then checks screens, saved settings,
 * score files or rendered pixels.
 */
using System.Diagnostics;
using Th01.Assets;
using Th01.Assets.Text;
using Th01.Audio.Playback;
using Th01.Core.Game;
using Th01.Core.Graphics;
using Th01.Core.Input;
using Th01.Platform.MonoGame;
using Th01.Tests.Audio;
using Th01.Tests.Synthetic;

namespace Th01.Tests.Game;

/// <summary>
/// The game flow built as the program builds it, over a synthetic data folder and a temp user
/// folder, fed scripted input.
/// </summary>
public sealed class GameFlowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp root, and because
    /// _data and _user both sit under it, Dispose removes everything.
    /// </summary>
    private readonly string _temp = SyntheticData.TempFolder();
    private readonly string _data;
    private readonly string _user;

    public GameFlowTests()
    {
        var files = SyntheticData.DataFiles();
        // This is the only picture drawn in colour 3, the colour that the cutscene test expects at
        // the screen centre.
        files["ENDB_A.GRP"] = SyntheticData.Grp(color: 3);
        // Every song is one looping FM note; the effect bank has one SSG effect, the shot's.
        byte[] song = SyntheticMdrv.Mdt([(0, [0x30, 48, 0x8B])], [SyntheticMdrv.LoudVoice()], []);
        // The same song is filed under the music room's track and stage 0's track, the two names
        // that the tests assert as CurrentTrack.
        files["ZIPANGU.MDT"] = song;
        files["ST0.MDT"] = song;
        files["ZIGOKU.MDE"] = SyntheticMdrv.Mde([[[0x88, 0, 0x30, 20, 0xFF]]], [15, 0, 2, 10, 0, 1]);
        _data = SyntheticData.WriteFolder(Path.Combine(_temp, "data"), files);
        // The folder is not created here; the game-over test expects the score file to appear in
        // it after saving.
        _user = Path.Combine(_temp, "user");
    }

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    /// <summary>
    /// Settings sit at the temp root, outside the data folder, so a test can reload them from disk
    /// to prove that a save reached the file.
    /// </summary>
    private string SettingsPath => Path.Combine(_temp, GameSettings.FileName);

    /// <summary>
    /// Each call loads settings from disk again, so a later Flow sees what an earlier one saved.
    /// The stage or cutscene argument lets a test start in a stage or a cutscene instead of at the
    /// logo, and the one sink goes to both the stage provider and the flow.
    /// </summary>
    private GameFlow Flow(int? stage = null, int? cutscene = null, MdrvSoundSink? sound = null)
    {
        var assets = new FolderAssetSource(_data);
        var font = JapaneseFont.CreateDefault();
        return new GameFlow(new AssetStageProvider(assets, font, sound: sound), new AssetScreenImages(assets), font,
            GameSettings.Load(SettingsPath, _data), s => s.Save(SettingsPath), stage, 0,
            new FileScoreStore(_user, _data), cutscene, sound, titleTexts: TitleTextLoader.Load(assets));
    }

    /// <summary>The sink the program builds: it reads the data folder's files, names ignoring case.</summary>
    private MdrvSoundSink Sink()
    {
        var assets = new FolderAssetSource(_data);
        // The loader returns null for a missing name and otherwise reads the whole file into an
        // array, so the stream is closed before the array is returned.
        return new MdrvSoundSink(name =>
        {
            if (!assets.Exists(name)) return null;
            using var stream = assets.Open(name);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        });
    }

    /// <summary>Mixes until the output sounds, as the audio output pulls it every frame.</summary>
    private static bool Sounds(MdrvSoundSink sink)
    {
        // The buffer holds a tenth of a second of interleaved samples; for example, a 44100 Hz
        // stereo mixer needs 4410 × 2 = 8820 shorts.
        var chunk = new short[AudioMixer.SampleRate / 10 * AudioMixer.Channels];
        var clock = Stopwatch.StartNew();
        // The loop mixes and polls the way the output pulls audio: the first non-zero sample
        // counts as sound, and 20 seconds of wall time without one counts as silence.
        while (clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            sink.Mixer.Mix(chunk);
            if (chunk.Any(s => s != 0)) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    private static void Run(GameFlow f, int ticks, GameButtons held = GameButtons.None)
    {
        for (int i = 0; i < ticks; i++) f.Tick(held);
    }

    /// <summary>
    /// A press is one tick with the button down followed by one tick with nothing held, so
    /// back-to-back calls register as separate presses rather than one held button.
    /// </summary>
    private static void Press(GameFlow f, GameButtons b)
    {
        f.Tick(b);
        f.Tick(GameButtons.None);
    }

    /// <summary>Holds shot through the stage's entrance until play runs.</summary>
    private static GameSession Play(GameFlow f)
    {
        // Shot is held, not pressed, for at most 500 ticks; the null-conditional covers the ticks
        // before a session exists.
        for (int i = 0; i < 500 && f.Game?.Phase != SessionPhase.Playing; i++) f.Tick(GameButtons.Shot);
        Assert.Equal(SessionPhase.Playing, f.Game!.Phase);
        return f.Game;
    }

    /// <summary>Logo, the title's intro, HIT KEY: the main menu is open on its first row.</summary>
    private static GameFlow ToMenu(GameFlow f)
    {
        // After exactly LogoTicks ticks the flow must be on the title, and FirstHitKeyTick more
        // ticks reach the point where HIT KEY accepts a press.
        Run(f, GameFlow.LogoTicks);
        Assert.Equal(Screen.Title, f.Screen);
        Run(f, TitleScene.FirstHitKeyTick);
        Press(f, GameButtons.Shot);
        return f;
    }

    [Fact]
    public void Logo_leads_to_the_title_whose_start_runs_stage_one()
    {
        var f = ToMenu(Flow());
        Press(f, GameButtons.Ok);
        Assert.Equal(Screen.InGame, f.Screen);
        Assert.Equal(0, Play(f).World.StageId);
    }

    [Fact]
    public void Title_option_menu_changes_the_rank_and_saves_it()
    {
        var f = ToMenu(Flow());
        // Two Down presses reach the option row, and Ok opens the option menu; Right then steps
        // the rank on the row that is focused when the menu opens, ending at Hard, and Cancel
        // leaves the menu.
        Press(f, GameButtons.Down);
        Press(f, GameButtons.Down);
        Press(f, GameButtons.Ok);
        Press(f, GameButtons.Right);
        Press(f, GameButtons.Cancel);
        Assert.Equal(Rank.Hard, f.Settings.Rank);
        // Reloading from disk shows that the change was saved, not merely held in memory.
        Assert.Equal(Rank.Hard, GameSettings.Load(SettingsPath).Rank);
    }

    [Fact]
    public void The_music_room_plays_the_chosen_track()
    {
        using var sink = Sink();
        var f = ToMenu(Flow(sound: sink));
        // Main menu: option; option menu: the music room on its fourth row.
        Press(f, GameButtons.Down);
        Press(f, GameButtons.Down);
        Press(f, GameButtons.Ok);
        for (int i = 0; i < 3; i++) Press(f, GameButtons.Down);
        Press(f, GameButtons.Ok);
        Press(f, GameButtons.Right);
        Press(f, GameButtons.Ok);
        // The flow asks for the lower-case extension while the file on disk is ZIPANGU.MDT, and
        // the sink finds the file because it matches names regardless of case.
        Assert.Equal("ZIPANGU.mdt", sink.CurrentTrack);
        Assert.True(Sounds(sink));
    }

    [Fact]
    public void A_stage_plays_its_music_and_its_effects()
    {
        using var sink = Sink();
        var f = Flow(stage: 0, sound: sink);
        Play(f);
        Assert.Equal("ST0.MDT", sink.CurrentTrack);
        Assert.True(Sounds(sink));

        // With the music silenced, what still sounds is the shots' effect.
        sink.Mixer.MusicLevel = 0;
        // One second is mixed with the music at zero before the shots, so that whatever Sounds
        // hears afterwards comes from effects triggered after the mute.
        sink.Mixer.Mix(new short[AudioMixer.SampleRate * AudioMixer.Channels]);
        // Alternating Shot and None gives ten separate shot presses.
        for (int i = 0; i < 20; i++) f.Tick(i % 2 == 0 ? GameButtons.Shot : GameButtons.None);
        Assert.True(Sounds(sink));
    }

    [Fact]
    public void A_started_stage_shows_the_rank_s_best_score_as_its_high_score()
    {
        // This store is built without the data folder but uses the same user folder as the flow's
        // store, so the score seeded here is the one the stage reads.
        var store = new FileScoreStore(_user);
        var table = store.Load(Rank.Normal);
        table.Entries[0].Score = 123456;
        store.Save(Rank.Normal, table);
        Assert.Equal(123456u, Play(Flow(stage: 0)).World.HudHiScore);
    }

    [Fact]
    public void Game_over_ends_in_name_entry_and_a_saved_ranking()
    {
        var f = Flow(stage: 0);
        var w = Play(f).World;
        w.Score = 5000;
        w.RemLives = 0;
        // The hit flag is set again before every tick, for up to ten ticks, until the screen
        // leaves InGame; with no lives left, the hit ends the game.
        for (int i = 0; i < 10 && f.Screen == Screen.InGame; i++)
        {
            w.PlayerIsHit = true;
            f.Tick(GameButtons.None);
        }
        Assert.Equal(Screen.GameOver, f.Screen);
        // Down then Ok picks the game-over screen's second choice, which leads to name entry.
        Press(f, GameButtons.Down);
        Press(f, GameButtons.Ok);
        Assert.Equal(Screen.NameEntry, f.Screen);
        Press(f, GameButtons.Ok);
        Press(f, GameButtons.Cancel);
        Assert.Equal(Screen.Ranking, f.Screen);
        // A Normal-rank ranking is saved as REYHINO.DAT in the user folder, and the top entry's
        // first name cell decodes to 'A'.
        Assert.True(File.Exists(Path.Combine(_user, "REYHINO.DAT")));
        var top = new FileScoreStore(_user).Load(Rank.Normal).Entries[0];
        Assert.Equal(5000, top.Score);
        Assert.Equal('A', ScoreConvert.DecodeNameCell(top.Name[0]));
    }

    [Fact]
    public void Boss_slides_cutscene_shows_its_pictures_and_returns_to_the_title()
    {
        var f = Flow(cutscene: 2);
        // After 200 ticks a picture is shown: colour 3 at the centre and colour 0 at (10, 10), so
        // the picture does not cover the whole screen.
        Run(f, 200);
        var fb = new Framebuffer();
        f.Render(fb);
        Assert.Equal(Screen.Cutscene, f.Screen);
        Assert.Equal(3, fb.GetPixel(320, 200));
        Assert.Equal(0, fb.GetPixel(10, 10));
        // The count carries on from the 200 ticks already run. The cap of 5000 makes a stuck
        // cutscene fail instead of hang, and a total above 900 shows that the pictures were held
        // rather than skipped.
        int ticks = 200;
        while (f.Screen == Screen.Cutscene && ticks < 5000)
        {
            f.Tick(GameButtons.None);
            ticks++;
        }
        Assert.Equal(Screen.Title, f.Screen);
        Assert.True(ticks > 900, $"ended after {ticks} ticks");
    }
}
