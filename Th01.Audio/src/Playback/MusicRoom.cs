/*
 * Steps a wrapping cursor through the music room list and reads a display title from MDT data.
 */
namespace Th01.Audio.Playback;

/// <summary>
/// 音楽室。BgmTracks.MusicRoomの順で曲を出す。
/// </summary>
public sealed class MusicRoom
{
    public int Index { get; private set; }
    public int Count => BgmTracks.MusicRoom.Count;

    public string Track => BgmTracks.MusicRoom[Index];
    public string Number => Index.ToString("00");

    public void Next() => Index = (Index + 1) % Count;
    /// <summary>
    /// Adding Count first keeps the remainder non-negative, so Previous from 0 wraps to the last
    /// track.
    /// </summary>
    public void Previous() => Index = (Index + Count - 1) % Count;

    /// <summary>
    /// The title is the text before the first '$' and the first line break. Undecodable text, or an
    /// InvalidDataException from parsing, gives an empty string.
    /// </summary>
    public static string ReadTitle(byte[] mdt)
    {
        try
        {
            var span = Th01.Assets.Formats.MdtFile.Parse(mdt).Text.Span;
            int dollar = span.IndexOf((byte)'$');
            if (dollar >= 0) span = span[..dollar];
            int end = span.IndexOfAny((byte)'\r', (byte)'\n');
            if (end >= 0) span = span[..end];
            return Th01.Assets.Text.TextCodec.TryDecode(span, out string title)
                ? title.Trim(' ', '\u3000', '\0') : "";
        }
        catch (InvalidDataException) { return ""; }
    }
}
