/*
 * Keeps a game's sprite sheets and one background as ArtFrame values, converting indexed images
 * when they are added. Sheets are registered directly with AddSheet or as loaders with
 * AddLazySheet. The first FrameCount or TryGetFrame for a lazy name runs its loader and stores the
 * frames. Missing sheets, failed loads, bad frame indexes and an absent background are noted in
 * the optional MissingArtLog.
 */
using Th01.Assets.Model;
using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

public sealed class GameAssetArt : IGameArt
{
	private readonly MissingArtLog _log;

	private ArtFrame? _background;

	private readonly Dictionary<string, SpriteSheet> _sheets = new Dictionary<string, SpriteSheet>(StringComparer.OrdinalIgnoreCase);

	private readonly Dictionary<string, ArtFrame[]> _frames = new Dictionary<string, ArtFrame[]>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Loaders not yet run; Resolve removes an entry before calling it, so each loader runs at most
	/// once, even if it throws.
	/// </summary>
	private readonly Dictionary<string, Func<SpriteSheet>> _lazy = new Dictionary<string, Func<SpriteSheet>>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Message of each load that threw a caught exception, used to word the missing-sheet note.
	/// </summary>
	private readonly Dictionary<string, string> _failed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

	public GameAssetArt(MissingArtLog log = null)
	{
		_log = log;
	}

	public void AddLazySheet(string name, Func<SpriteSheet> load)
	{
		_lazy[name] = load;
	}

	private ArtFrame[] Resolve(string sheet)
	{
		if (_frames.TryGetValue(sheet, out var frames))
		{
			return frames;
		}
		// A name that is neither converted nor pending, including one whose load already failed,
		// resolves to null.
		if (!_lazy.Remove(sheet, out var load))
		{
			return null;
		}
		try
		{
			AddSheet(sheet, load());
			return _frames[sheet];
		}
		catch (Exception ex) when (ex is InvalidDataException || ex is FileNotFoundException || ex is IOException)
		{
			Console.Error.WriteLine(sheet + " could not be loaded, using plain shapes instead: " + ex.Message);
			_failed[sheet] = ex.Message;
			return null;
		}
	}

	public void AddSheet(string name, SpriteSheet sheet)
	{
		_sheets[name] = sheet;
		_frames[name] = sheet.Frames.Select((IndexedImageA f) => ToFrame(f, f.Alpha)).ToArray();
	}

	public void SetBackground(IndexedImage image)
	{
		_background = ToFrame(image, null);
	}

	public int FrameCount(string sheet)
	{
		ArtFrame[] frames = Resolve(sheet);
		if (frames == null)
		{
			// An index of -1 marks the sheet as a whole rather than one frame.
			NoteSheetMissing(sheet, -1);
		}
		return frames?.Length ?? 0;
	}

	private void NoteSheetMissing(string sheet, int index)
	{
		if (!_failed.TryGetValue(sheet, out var reason))
		{
			_log?.Note(sheet, index, "sheet not registered");
		}
		else
		{
			_log?.Note(sheet, index, "sheet failed to load (" + reason + ")");
		}
	}

	public bool TryGetFrame(string sheet, int frame, out ArtFrame art)
	{
		ArtFrame[] frames = Resolve(sheet);
		// The unsigned compare also rejects negative indexes: -1 becomes 4294967295, which is
		// never below the length.
		if (frames != null && (uint)frame < (uint)frames.Length)
		{
			art = frames[frame];
			return true;
		}
		if (frames == null)
		{
			NoteSheetMissing(sheet, frame);
		}
		else
		{
			_log?.Note(sheet, frame, $"frame index outside the sheet (it has {frames.Length} frame(s))");
		}
		art = default(ArtFrame);
		return false;
	}

	public bool TryGetBackground(out ArtFrame art)
	{
		art = _background ?? default(ArtFrame);
		ArtFrame? background = _background;
		if (!background.HasValue)
		{
			_log?.Note("background", -1, "no background picture loaded for this stage");
		}
		return background.HasValue;
	}

	private static ArtFrame ToFrame(IndexedImage img, byte[] alpha)
	{
		byte[] palette = Array.Empty<byte>();
		Palette4 source = img.Palette;
		if (source != null)
		{
			// Sixteen colours, three bytes each in tuple order, so colour 2 fills bytes 6 to 8;
			// with no palette the array stays empty.
			palette = new byte[48];
			for (int i = 0; i < 16; i++)
			{
				(byte, byte, byte) rgb = source[i];
				palette[i * 3] = rgb.Item1;
				palette[i * 3 + 1] = rgb.Item2;
				palette[i * 3 + 2] = rgb.Item3;
			}
		}
		return new ArtFrame(img.Width, img.Height, img.Pixels, alpha ?? Array.Empty<byte>(), palette);
	}
}
