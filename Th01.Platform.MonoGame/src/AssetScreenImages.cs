/*
 * Supplies full-screen pictures by file name, plus cutscene caption lines and verdict strings for
 * the game. Pictures are read from the asset source and decoded with GrpImage. A temporary
 * GameAssetArt turns each one into an ArtFrame, which is cached by name, misses included. Captions
 * and the verdict come from a single scan of FUUIN.EXE, started by whichever of Lines or Verdict
 * runs first; LoadScenes runs only while _scenes is null.
 */
using Th01.Assets;
using Th01.Assets.Formats;
using Th01.Assets.Model;
using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

public sealed class AssetScreenImages : IScreenImages, ICaptionSource, IVerdictSource
{
	private IAssetSource _assets;

	private Dictionary<string, string[]> _scenes;

	private VerdictStrings _verdict;

	private bool _verdictRead;

	/// <summary>
	/// Keys ignore case; a null value remembers a file that was missing or unreadable, so it is not
	/// opened again.
	/// </summary>
	private readonly Dictionary<string, ArtFrame?> _cache;

	public VerdictStrings Verdict
	{
		get
		{
			// If the scan found no string references or failed, _verdict keeps its default value.
			if (!_verdictRead)
			{
				_verdictRead = true;
				if (_scenes == null)
				{
					_scenes = LoadScenes();
				}
			}
			return _verdict;
		}
	}

	public AssetScreenImages(IAssetSource assets)
	{
		_assets = assets;
		_cache = new Dictionary<string, ArtFrame?>(StringComparer.OrdinalIgnoreCase);
	}

	public bool TryLoad(string fileName, out ArtFrame image)
	{
		if (!_cache.TryGetValue(fileName, out var value))
		{
			value = null;
			if (_assets.Exists(fileName))
			{
				try
				{
					IndexedImage grpImage;
					using (Stream input = _assets.Open(fileName))
					{
						grpImage = GrpImage.Load(input);
					}
					// GameAssetArt only converts the indexed image, palette included; right after
					// SetBackground, TryGetBackground returns that frame.
					GameAssetArt gameAssetArt = new GameAssetArt();
					gameAssetArt.SetBackground(grpImage);
					gameAssetArt.TryGetBackground(out ArtFrame background);
					value = background;
				}
				catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException || ex is IOException)
				{
					Console.Error.WriteLine(fileName + " could not be read: " + ex.Message);
				}
			}
			// Stored even when null, so a failed name returns false at once on later calls.
			_cache[fileName] = value;
		}
		image = value ?? default(ArtFrame);
		return value.HasValue;
	}

	public IReadOnlyList<string> Lines(string scene)
	{
		if (_scenes == null)
		{
			_scenes = LoadScenes();
		}
		_verdictRead = true;
		if (!_scenes.TryGetValue(scene, out var value))
		{
			// An unknown scene gives an empty list, never null.
			return Array.Empty<string>();
		}
		return value;
	}

	private Dictionary<string, string[]> LoadScenes()
	{
		// Returned empty when the file is absent, the reference scan yields null or reading fails.
		Dictionary<string, string[]> dictionary = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
		if (!_assets.Exists("FUUIN.EXE"))
		{
			return dictionary;
		}
		try
		{
			byte[] exe;
			using (Stream stream = _assets.Open("FUUIN.EXE"))
			{
				MemoryStream memoryStream = new MemoryStream();
				try
				{
					stream.CopyTo(memoryStream);
					exe = memoryStream.ToArray();
				}
				finally
				{
					if (memoryStream != null)
					{
						memoryStream.Dispose();
					}
				}
			}
			var textScan = ExeText.Scan("FUUIN.EXE", exe);
			ExeStringRefs.Result result = ExeStringRefs.Scan(exe, textScan.Runs);
			if (result == null)
			{
				return dictionary;
			}
			_verdict = ExeStringRefs.Verdict(exe, result);
			foreach (CutsceneScene item in ExeStringRefs.Scenes(result.Refs))
			{
				// TryAdd keeps the first scene found for an image name, ignoring case, and drops
				// later ones.
				dictionary.TryAdd(item.Image, item.Lines.Select((TextRun line) => line.Text).ToArray());
			}
		}
		catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
		{
			Console.Error.WriteLine("FUUIN.EXE could not be read for captions: " + ex.Message);
		}
		return dictionary;
	}
}
