using Th01.Assets;
using Th01.Audio.Playback;
using Th01.Core.Graphics;
using Th01.Core.Input;
using Th01.Platform.MonoGame;
using Th01.Platform.MonoGame.Launcher;

internal class Program
{
	internal static void SaveGameSettings(GameSettings s)
	{
		try
		{
			// Save failures only go to stderr, so the game keeps running.
			s.Save(null);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			Console.Error.WriteLine("Could not save settings.local.json: " + ex.Message);
		}
	}

	private sealed class LaunchContext
	{
		public LauncherGameHost host;

		public string fixedData;

		public LauncherSettings live;

		public int? stage;

		public int? cutscene;

		public string userDir;

		public int route;

		public IFontSource font;

		public MissingArtLog missingArt;

		public MdrvSoundSink sound;

		public LauncherFonts fonts;

		public IUserPrompt prompt;

		internal string DataFolder()
		{
			// The host's data path wins. The fixed folder is used when there is no host or the
			// host has no path.
			return host?.DataPath ?? this.fixedData;
		}

		internal byte[] ReadDataFile(string name)
		{
			string text = DataFolder();
			if (text == null || !File.Exists(Path.Combine(text, name)))
			{
				return null;
			}
			return File.ReadAllBytes(Path.Combine(text, name));
		}

		internal GameFlow CreateFlow()
		{
			LauncherSettings launcherSettings = this.live ?? new LauncherSettings();
			// Passes true only when neither a stage nor a cutscene was chosen on launch.
			FlowOptions flowOptions = launcherSettings.ToFlowOptions(!this.stage.HasValue && !this.cutscene.HasValue);
			string text = DataFolder();
			// No usable data folder means no flow is built. The message below calls this the test
			// pattern.
			if (text == null)
			{
				return null;
			}
			if (!Directory.Exists(text))
			{
				Console.Error.WriteLine("The configured game data folder does not exist: " + text + ". Showing the test pattern only.");
				return null;
			}
			FolderAssetSource folderAssetSource = new FolderAssetSource(text);
			GameSettings settings = GameSettings.Load(null, text);
			FileScoreStore scores = new FileScoreStore(this.userDir, text);
			// stage is zero-based, so stage 0 prints as "stage 1". Route 0 is Makai and any other
			// value is Jigoku.
			string message = this.stage.HasValue
				? "Starting stage " + (this.stage.Value + 1) + ", route " + ((this.route == 0) ? "Makai" : "Jigoku") + "."
				: "Starting at the logo and title screen.";
			Console.WriteLine(message);
			return new GameFlow(new AssetStageProvider(folderAssetSource, this.font, this.missingArt, this.sound, flowOptions.Visuals), new AssetScreenImages(folderAssetSource), this.font, settings, SaveGameSettings, this.stage, this.route, scores, this.cutscene, this.sound, flowOptions.ShowWarning, Th01.Assets.Text.TitleTextLoader.Load(folderAssetSource, "OP.EXE"), flowOptions.ScreenShake, flowOptions.TitleLines, flowOptions.Slides);
		}

		internal FontRomState FontState()
		{
			return fonts.State;
		}

		internal int ReportCrash(Exception e)
		{
			// Each crash overwrites the previous log in the user folder.
			string text = Path.Combine(userDir, "crash.local.log");
			string text2 = e.GetType().Name + ": " + e.Message + Environment.NewLine + e;
			try
			{
				// Write failures are ignored so the player still sees the error below.
				Directory.CreateDirectory(userDir);
				File.WriteAllText(text, text2);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			// The driver hint is added only when no suitable graphics device was found.
			string text3 = ((e is Microsoft.Xna.Framework.Graphics.NoSuitableGraphicsDeviceException) ? "\nNo suitable OpenGL device was found. Update the graphics driver; OpenGL 3.0+ is required." : "");
			Console.Error.WriteLine("Th01 stopped because of an error: " + e.Message + text3);
			prompt.ShowError("The game stopped because of an error:\n" + e.Message + text3 + "\n\nDetails were written to:\n" + text);
			// Always returns 1.
			return 1;
		}
	}

	private sealed class LauncherSettingsSaver
	{
		public string settingsPath;

		internal void Save(LauncherSettings ls)
		{
			try
			{
				// Save failures are reported on stderr and not rethrown.
				ls.Save(settingsPath);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				Console.Error.WriteLine("Could not save launcher.json: " + ex.Message);
			}
		}
	}

}
