/*
 * Starts the program: it parses the command line and loads launcher settings. It then finds the
 * game data, either once through GameLocator for a direct start or through the launcher host, and
 * builds Th01Game with fonts, audio and logs. LaunchContext carries the shared state; the game
 * calls its factory to build a GameFlow, which first makes sure the sound sink matches the current
 * data folder. Exceptions thrown in Main, and a Fatal left on the game after Run, go to
 * ReportCrash, which writes crash.local.log and returns exit code 1.
 */
using Th01.Assets;
using Th01.Audio.Playback;
using Th01.Core.Graphics;
using Th01.Core.Input;
using Th01.Platform.MonoGame;
using Th01.Platform.MonoGame.Launcher;

internal class Program
{
	/// <summary>
	/// Starts the launcher, or with --stage or --cutscene the game directly. Every local file
	/// (launcher.json, settings, input bindings, scores, crash and missing-art logs) lives in the
	/// working directory, where the classes' own defaults put them.
	/// </summary>
	private static int Main(string[] args)
	{
		// Built before the try so ReportCrash has userDir and a prompt even when option parsing
		// throws.
		LaunchContext ctx = new LaunchContext { userDir = Directory.GetCurrentDirectory(), prompt = new ConsolePrompt(), mixer = new AudioMixer() };
		try
		{
			string dataArg = null, gameArg = null;
			bool select = false;
			// Value options take the next argument; a missing one throws IndexOutOfRangeException
			// and a non-number a FormatException, both caught below and reported as a crash.
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--data-path": dataArg = args[++i]; break;
					case "--game": gameArg = args[++i]; break;
					case "--select": select = true; break;
					case "--stage": ctx.stage = int.Parse(args[++i]); break;
					case "--route": ctx.route = int.Parse(args[++i]); break;
					case "--cutscene": ctx.cutscene = int.Parse(args[++i]); break;
					default: throw new ArgumentException("Unknown option " + args[i] + ". Options: --data-path DIR, --game FILE, --select, --stage N, --route 0|1, --cutscene N.");
				}
			}
			string settingsPath = Path.Combine(ctx.userDir, LauncherSettings.FileName);
			ctx.live = LauncherSettings.Load(settingsPath);
			LauncherSettingsSaver saver = new LauncherSettingsSaver { settingsPath = settingsPath };
			// A direct start asks the locator once and never shows the launcher.
			bool direct = ctx.stage.HasValue || ctx.cutscene.HasValue;
			GameChoice choice = null;
			if (direct)
			{
				// In direct mode host stays null, so DataFolder falls back to this path, and
				// choice stays null.
				ctx.fixedData = new GameLocator(ctx.userDir, ctx.prompt).Resolve(dataArg, gameArg, select);
			}
			else
			{
				ctx.host = new LauncherGameHost(ctx.userDir, ctx.prompt);
				choice = ctx.host.Startup(dataArg, gameArg);
			}
			ctx.fonts = new LauncherFonts(Th01.Assets.Text.JapaneseFont.CreateDefault());
			ctx.font = ctx.fonts;
			ctx.missingArt = new MissingArtLog();
			LauncherModel model = new LauncherModel(ctx.live, LauncherGameInfo.None, LauncherModel.AssemblyVersion(), saver.Save);
			model.ApplyChoice(choice);
			LauncherServices services = new LauncherServices(ctx.userDir, ctx.missingArt, ctx.prompt, ctx.FontState, ctx);
			using MonoGameAudioOutput output = new MonoGameAudioOutput(ctx.mixer);
			using Th01Game game = new Th01Game(() => { ctx.Sound(); return ctx.CreateFlow(); })
			{
				// The factory above calls Sound before CreateFlow because CreateFlow passes
				// ctx.sound on without building it.
				ShowLauncher = !direct,
				Launcher = model,
				Mixer = ctx.mixer,
				Fonts = ctx.fonts,
				LauncherFont = ctx.fonts,
				GameFolder = ctx.DataFolder,
				LauncherSvc = services,
				GameChooser = ctx.host,
				OpenChooserAtStart = select,
				ScreenshotDirectory = ctx.userDir,
				AudioOutput = output,
				MissingArt = ctx.missingArt,
				MissingArtPath = Path.Combine(ctx.userDir, MissingArtLog.FileName),
			};
			game.Run();
			// A Fatal set during Run still ends as a crash report and exit code 1; otherwise the
			// exit code is 0.
			return game.Fatal == null ? 0 : ctx.ReportCrash(game.Fatal);
		}
		catch (Exception e)
		{
			return ctx.ReportCrash(e);
		}
	}

	/// <summary>The plainest prompt: paths are typed on the console, errors go to stderr.</summary>
	private sealed class ConsolePrompt : IUserPrompt
	{
		public string PickGameFile() => Ask("Path of the game folder or .hdi image (empty for none): ");

		public string PickFontRom() => Ask("Path of FONT.ROM (empty for none): ");

		public void ShowError(string message) => Console.Error.WriteLine(message);

		private static string Ask(string question)
		{
			Console.Write(question);
			string line = Console.ReadLine()?.Trim();
			// Blank input, or null from ReadLine at end of input, becomes null, meaning none was
			// given.
			return string.IsNullOrEmpty(line) ? null : line;
		}
	}

	internal static void SaveGameSettings(GameSettings s)
	{
		// Save errors from IO or permissions are only written to stderr, so the game keeps
		// running.
		try
		{
			s.Save(null);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			Console.Error.WriteLine("Could not save settings.local.json: " + ex.Message);
		}
	}

	private sealed class LaunchContext : Th01.Core.Audio.ISoundSink
	{
		public LauncherGameHost host;

		/// <summary>
		/// Data folder from the locator in direct mode, read only when host or its DataPath is
		/// null.
		/// </summary>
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

		public AudioMixer mixer;

		/// <summary>
		/// Folder the current sink was built for, compared in Sound to detect a change.
		/// </summary>
		public string soundFolder;

		/// <summary>
		/// The sink for the folder the game runs now. It reads its effect bank when built, so a
		/// folder picked in the launcher gets a new one, on the same mixer the output pulls from.
		/// </summary>
		internal MdrvSoundSink Sound()
		{
			string folder = DataFolder();
			// A new sink is built when none exists or the folder string changed; switching from
			// folder A to B disposes A's sink before B's is made.
			if (sound == null || folder != soundFolder)
			{
				sound?.Dispose();
				soundFolder = folder;
				sound = new MdrvSoundSink(ReadDataFile, mixer: mixer);
				// Playback failures reported by the sink are written to stderr with the file name.
				sound.Failed += (file, e) => Console.Error.WriteLine("Could not play " + file + ": " + e.Message);
			}
			return sound;
		}

		// The launcher's effects preview plays on whatever sink the current folder has.
		public void PlayBgm(string trackFileName) => Sound().PlayBgm(trackFileName);

		public void StopBgm() => Sound().StopBgm();

		public void FadeOutBgm() => Sound().FadeOutBgm();

		public void PlaySe(int effectId) => Sound().PlaySe(effectId);

		internal string DataFolder()
		{
			return host?.DataPath ?? this.fixedData;
		}

		internal byte[] ReadDataFile(string name)
		{
			string folder = DataFolder();
			// Names resolve ignoring case, as FolderAssetSource reads the game's other files.
			if (folder == null || !Directory.Exists(folder) || !new FolderAssetSource(folder).Exists(name))
			{
				// Null for no folder, a missing folder or a missing file; errors while reading
				// still propagate.
				return null;
			}
			using Stream stream = new FolderAssetSource(folder).Open(name);
			using MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			return copy.ToArray();
		}

		internal GameFlow CreateFlow()
		{
			LauncherSettings launcherSettings = this.live ?? new LauncherSettings();
			// True is passed only for a normal start, with neither --stage nor --cutscene given.
			FlowOptions flowOptions = launcherSettings.ToFlowOptions(!this.stage.HasValue && !this.cutscene.HasValue);
			string folder = DataFolder();
			if (folder == null)
			{
				// Without a folder no flow is built and null is returned.
				return null;
			}
			if (!Directory.Exists(folder))
			{
				Console.Error.WriteLine("The configured game data folder does not exist: " + folder + ". Showing the test pattern only.");
				return null;
			}
			FolderAssetSource folderAssetSource = new FolderAssetSource(folder);
			GameSettings settings = GameSettings.Load(null, folder);
			FileScoreStore scores = new FileScoreStore(this.userDir, folder);
			// Stages are zero-based here: --stage 0 prints stage 1; route 0 is Makai and any other
			// value Jigoku.
			string message = this.stage.HasValue
				? "Starting stage " + (this.stage.Value + 1) + ", route " + ((this.route == 0) ? "Makai" : "Jigoku") + "."
				: "Starting at the logo and title screen.";
			Console.WriteLine(message);
			// The screen images, stage assets and OP.EXE title text all read from this one folder
			// source.
			return new GameFlow(new AssetStageProvider(folderAssetSource, this.font, this.missingArt, this.sound, flowOptions.Visuals), new AssetScreenImages(folderAssetSource), this.font, settings, SaveGameSettings, this.stage, this.route, scores, this.cutscene, this.sound, flowOptions.ShowWarning, Th01.Assets.Text.TitleTextLoader.Load(folderAssetSource, "OP.EXE"), flowOptions.ScreenShake, flowOptions.TitleLines, flowOptions.Slides);
		}

		internal FontRomState FontState()
		{
			return fonts.State;
		}

		internal int ReportCrash(Exception e)
		{
			// The log always goes to the working directory, overwriting the previous crash report.
			string logPath = Path.Combine(userDir, "crash.local.log");
			string report = e.GetType().Name + ": " + e.Message + Environment.NewLine + e;
			// IO and permission errors while writing the log are ignored so the message below
			// still reaches the user.
			try
			{
				Directory.CreateDirectory(userDir);
				File.WriteAllText(logPath, report);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			// The driver hint is added only when MonoGame found no suitable graphics device.
			string driverHint = ((e is Microsoft.Xna.Framework.Graphics.NoSuitableGraphicsDeviceException) ? "\nNo suitable OpenGL device was found. Update the graphics driver; OpenGL 3.0+ is required." : "");
			Console.Error.WriteLine("Th01 stopped because of an error: " + e.Message + driverHint);
			prompt.ShowError("The game stopped because of an error:\n" + e.Message + driverHint + "\n\nDetails were written to:\n" + logPath);
			return 1;
		}
	}

	private sealed class LauncherSettingsSaver
	{
		public string settingsPath;

		/// <summary>
		/// Used as the launcher model's save callback; IO and permission errors are only reported
		/// on stderr.
		/// </summary>
		internal void Save(LauncherSettings ls)
		{
			try
			{
				ls.Save(settingsPath);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				Console.Error.WriteLine("Could not save launcher.json: " + ex.Message);
			}
		}
	}

}
