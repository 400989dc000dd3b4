using System.Diagnostics;
using Th01.Assets;
using Th01.Assets.Text;
using Th01.Audio.Playback;
using Th01.Core.Input;
using Th01.Platform.MonoGame;
using Th01.Tests.Audio;
using Th01.Tests.Synthetic;

namespace Th01.Tests.Game;

/// <summary>
/// Music and effects through the game flow as the program joins them: an MdrvSoundSink reading
/// the data folder, its mixer giving the PCM the speakers get.
/// </summary>
public sealed class GameSoundTests : IDisposable
{
    private readonly string _temp = SyntheticData.TempFolder();
    private readonly FolderAssetSource _assets;
    private readonly MdrvSoundSink _sink;

    public GameSoundTests()
    {
        var files = SyntheticData.DataFiles();
        // Every song is one looping FM note; the effect bank has one SSG effect, the shot's.
        byte[] song = SyntheticMdrv.Mdt([(0, [0x30, 48, 0x8B])], [SyntheticMdrv.LoudVoice()], []);
        files["ZIPANGU.MDT"] = song;
        files["ST0.MDT"] = song;
        files["ZIGOKU.MDE"] = SyntheticMdrv.Mde([[[0x88, 0, 0x30, 20, 0xFF]]], [15, 0, 2, 10, 0, 1]);
        _assets = new FolderAssetSource(SyntheticData.WriteFolder(Path.Combine(_temp, "data"), files));
        _sink = new MdrvSoundSink(Read);
    }

    public void Dispose()
    {
        _sink.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    private byte[]? Read(string name)
    {
        if (!_assets.Exists(name)) return null;
        using var stream = _assets.Open(name);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private GameFlow Flow(int? stage = null)
    {
        var font = JapaneseFont.CreateDefault();
        var settingsPath = Path.Combine(_temp, GameSettings.FileName);
        return new GameFlow(new AssetStageProvider(_assets, font, sound: _sink), new AssetScreenImages(_assets), font,
            GameSettings.Load(settingsPath, _assets.Root), s => s.Save(settingsPath), stage, 0,
            new FileScoreStore(Path.Combine(_temp, "user"), _assets.Root), null, _sink,
            titleTexts: TitleTextLoader.Load(_assets));
    }

    private static void Press(GameFlow f, GameButtons b)
    {
        f.Tick(b);
        f.Tick(GameButtons.None);
    }

    /// <summary>Mixes until the output sounds, as the audio output pulls it every frame.</summary>
    private bool Sounds()
    {
        var chunk = new short[AudioMixer.SampleRate / 10 * AudioMixer.Channels];
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            _sink.Mixer.Mix(chunk);
            if (chunk.Any(s => s != 0)) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    [Fact]
    public void The_music_room_plays_the_chosen_track()
    {
        var f = Flow();
        for (int i = 0; i < GameFlow.LogoTicks + TitleScene.FirstHitKeyTick; i++) f.Tick(GameButtons.None);
        Press(f, GameButtons.Shot);
        // Main menu: option; option menu: the music room on its fourth row.
        Press(f, GameButtons.Down);
        Press(f, GameButtons.Down);
        Press(f, GameButtons.Ok);
        for (int i = 0; i < 3; i++) Press(f, GameButtons.Down);
        Press(f, GameButtons.Ok);
        Press(f, GameButtons.Right);
        Press(f, GameButtons.Ok);
        Assert.Equal("ZIPANGU.mdt", _sink.CurrentTrack);
        Assert.True(Sounds());
    }

    [Fact]
    public void A_stage_plays_its_music_and_its_effects()
    {
        var f = Flow(stage: 0);
        for (int i = 0; i < 500 && f.Game?.Phase != Th01.Core.Game.SessionPhase.Playing; i++) f.Tick(GameButtons.Shot);
        Assert.Equal("ST0.MDT", _sink.CurrentTrack);
        Assert.True(Sounds());

        // With the music silenced, what still sounds is the shots' effect.
        _sink.Mixer.MusicLevel = 0;
        _sink.Mixer.Mix(new short[AudioMixer.SampleRate * AudioMixer.Channels]);
        for (int i = 0; i < 20; i++) f.Tick(i % 2 == 0 ? GameButtons.Shot : GameButtons.None);
        Assert.True(Sounds());
    }
}
