using System;
using System.Buffers.Binary;
using System.Linq;
using Th01.Assets.Formats;
using Th01.Assets.Text;

namespace Th01.Audio.Mdrv;

/// <summary>A decoded music file: its tracks, FM voices, tempo map, text and SSG envelope presets.</summary>
public sealed class MdrvSong
{
    /// <summary>Every decoded track; tracks with id 16 are skipped.</summary>
    public System.Collections.Generic.IReadOnlyList<DecodedTrack> Tracks { get; }

    /// <summary>The FM voice table in table order. Element index = FM voice id.</summary>
    public System.Collections.Generic.IReadOnlyList<FmVoice> Voices { get; }

    /// <summary>
    /// The tempo map shared by every track: the tempo changes of the first track that has any.
    /// Empty when no track carries a tempo change.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TempoChange> Tempos { get; }

    /// <summary>The text stored in the file, with line breaks turned into spaces and trimmed.</summary>
    public string Comment { get; }

    /// <summary>The SSG envelope presets appended after the data, in order.</summary>
    public System.Collections.Generic.IReadOnlyList<SsgEnvelopePreset> SsgPresets { get; }

    private MdrvSong(
        System.Collections.Generic.List<DecodedTrack> tracks,
        System.Collections.Generic.List<FmVoice> voices,
        System.Collections.Generic.List<TempoChange> tempos,
        string comment,
        System.Collections.Generic.List<SsgEnvelopePreset> presets)
    {
        Tracks = tracks;
        Voices = voices;
        Tempos = tempos;
        Comment = comment;
        SsgPresets = presets;
    }

    /// <summary>Decides the engine of a track from its driver id: 64-65 are SSG, 66 is Drum, the rest Fm.</summary>
    public static ChannelKind KindOf(int trackId) => trackId switch
    {
        64 or 65 => ChannelKind.Ssg,
        66 => ChannelKind.Drum,
        _ => ChannelKind.Fm,
    };

    /// <summary>Decodes a whole file: every track through <see cref="TrackDecoder.Decode"/> and the voice table.</summary>
    public static MdrvSong Load(byte[] mdt)
    {
        MdtFile file = MdtFile.Parse(mdt);
        var tracks = new System.Collections.Generic.List<DecodedTrack>();
        foreach (MdrvTrack t in file.Tracks)
        {
            // Id 16 gets no entry, so after it the indices into Tracks no longer match the file's
            // track order.
            if (t.Id == MdtFile.EndMarkerId)
            {
                continue;
            }

            tracks.Add(TrackDecoder.Decode(mdt, t.Offset, t.Length, t.Id, KindOf(t.Id)));
        }

        var voices = new System.Collections.Generic.List<FmVoice>();
        for (int i = 0; i < file.VoiceCount; i++)
        {
            // Voice i sits at VoiceTableOffset + i * 32, so voice 3 starts 96 bytes in. A table
            // that runs past the end of the array throws here.
            voices.Add(FmVoice.Parse(mdt.AsSpan(file.VoiceTableOffset + i * FmVoice.Size, FmVoice.Size)));
        }

        // Only the first track in Tracks order that has a tempo change supplies the map. Every
        // other track's changes are dropped, and the map's ticks count from that one track's
        // start.
        System.Collections.Generic.IReadOnlyList<TempoChange> firstTempo = tracks
            .Select(static t => t.Tempos)
            .FirstOrDefault(static t => t.Count > 0);
        // A list is always stored, never null. When it is empty, every tick converts at
        // DefaultTempo.
        System.Collections.Generic.List<TempoChange> tempos = firstTempo is null
            ? new System.Collections.Generic.List<TempoChange>() : firstTempo.ToList();

        // Text the codec cannot decode falls back to Latin-1.
        string comment = (TextCodec.TryDecode(file.Text.Span, out string? jis)
            ? jis
            : System.Text.Encoding.Latin1.GetString(file.Text.Span)).Replace('\r', ' ').Replace('\n', ' ').Trim();

        System.Collections.Generic.List<SsgEnvelopePreset> presets = [];
        System.ReadOnlySpan<byte> trailer = file.Trailer.Span;
        // The trailer is cut into whole presets. A remainder shorter than one preset is dropped,
        // and an empty trailer gives none.
        for (int i = 0; i + SsgEnvelopePreset.Size <= trailer.Length; i += SsgEnvelopePreset.Size)
        {
            presets.Add(SsgEnvelopePreset.Parse(trailer.Slice(i, SsgEnvelopePreset.Size)));
        }

        return new MdrvSong(tracks, voices, tempos, comment, presets);
    }

    /// <summary>The length of the longest track in ticks, 0 when there are no tracks.</summary>
    public int TotalTicks => Tracks.Count == 0 ? 0 : Tracks.Max(static t => t.TotalTicks);

    /// <summary>The time an engine tick falls on, following <see cref="Tempos"/> (<see cref="TempoMap.ToSeconds"/>).</summary>
    public double TickToSeconds(int tick) => TempoMap.ToSeconds(Tempos, tick);
}
