using System;
using System.Buffers.Binary;
using Th01.Assets.Formats;

namespace Th01.Audio.Mdrv;

/// <summary>One sound effect: its 1 to 4 tracks, played together under one SE id.</summary>
/// <param name="Index">The zero based effect number; SE id <c>Index + 1</c> plays it.</param>
/// <param name="Parts">The decoded tracks in their file order.</param>
/// <param name="Presets">The envelope presets shared by every effect of the bank (<see cref="SsgEnvelopePreset"/>).</param>
public sealed record SoundEffect(
    int Index,
    System.Collections.Generic.IReadOnlyList<DecodedTrack> Parts,
    System.Collections.Generic.IReadOnlyList<SsgEnvelopePreset> Presets);

/// <summary>
/// The sound effect bank: every effect's tracks decoded as SSG through <see cref="TrackDecoder"/>, with
/// the envelope presets shared by all of them.
/// </summary>
public sealed class SoundEffectBank
{
    /// <summary>The effects in file order.</summary>
    public System.Collections.Generic.IReadOnlyList<SoundEffect> Effects { get; }

    private SoundEffectBank(System.Collections.Generic.List<SoundEffect> effects) => Effects = effects;

    /// <summary>Decodes a bank: every track through <see cref="TrackDecoder.Decode"/>, the presets once, shared.</summary>
    public static SoundEffectBank Load(byte[] mde)
    {
        MdeFile file = MdeFile.Parse(mde);

        // This is parsed once, and every SoundEffect holds this same list instance.
        var presets = new System.Collections.Generic.List<SsgEnvelopePreset>();
        System.ReadOnlySpan<byte> trailer = file.Trailer.Span;
        for (int i = 0; i + SsgEnvelopePreset.Size <= trailer.Length; i += SsgEnvelopePreset.Size)
        {
            presets.Add(SsgEnvelopePreset.Parse(trailer.Slice(i, SsgEnvelopePreset.Size)));
        }

        var effects = new System.Collections.Generic.List<SoundEffect>();
        for (int f = 0; f < file.Effects.Count; f++)
        {
            MdrvTrack e = file.Effects[f];
            // The low byte of the kind is the part count, clamped to 1 to 4.
            int count = System.Math.Clamp(file.Kinds[f] & 0xFF, 1, 4);
            var parts = new System.Collections.Generic.List<DecodedTrack>();
            for (int p = 0; p < count; p++)
            {
                // Pointer word p sits at e.Offset + 2p and holds an absolute offset into the file.
                int slot = e.Offset + (p * 2);
                // A pointer word past the end of the file ends this effect's parts early, so the
                // list may hold fewer than count parts, or none.
                if (slot + 2 > mde.Length)
                {
                    break;
                }

                // Each part starts at a pointer word and runs to the end of the effect; pointers outside
                // the effect's data after the pointer words are skipped.
                int start = BinaryPrimitives.ReadUInt16LittleEndian(mde.AsSpan(slot));
                int effectEnd = e.Offset + e.Length;
                // The pointer words take count * 2 bytes at the effect's start. With Offset 0x100,
                // Length 0x40 and count 2, the words sit at 0x100 and 0x102, and starts from 0x104
                // to 0x13F are accepted.
                if (start >= e.Offset + (count * 2) && start < effectEnd)
                {
                    // Each part is handed the bytes up to the end of the effect, which include any
                    // later part's bytes. Track id f * 4 + p is unique per part: effect 2, part 1
                    // gets 9.
                    parts.Add(TrackDecoder.Decode(mde, start, effectEnd - start, (f * 4) + p, ChannelKind.Ssg));
                }
            }

            // Index is the file position f, so ForSeId(f + 1) returns this effect even when it has
            // no parts.
            effects.Add(new SoundEffect(f, parts, presets));
        }

        return new SoundEffectBank(effects);
    }

    /// <summary>The effect an SE id (counted from 1) plays, or <c>null</c> when the id is outside the bank.</summary>
    public SoundEffect? ForSeId(int id) => id >= 1 && id <= Effects.Count ? Effects[id - 1] : null;
}

/// <summary>The effects of the bank, named by what plays them.</summary>
public static class SoundEffectCatalog
{
    /// <summary>The file name of the effect bank.</summary>
    public const string BankFile = "ZIGOKU.MDE";

    /// <summary>The number of effects the bank carries, in file order.</summary>
    public const int EffectCount = 17;

    /// <summary>Effects the core plays, by SE id, with what raises them.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<int, string> UsedByCore =
        new System.Collections.Generic.Dictionary<int, string>
        {
            [1] = "player shot launched (Shots)",
            [2] = "stage object cleared: cards / point items spawn (StageObjects)",
            [3] = "boss hit by the orb (SinGyoku, Mima)",
            [4] = "route menu confirm (GameSession)",
            [5] = "life lost / boss phase change (GameSession, SinGyoku, Mima)",
            [6] = "missile launch / pellet volley (Mima)",
            [7] = "pellet from a corner / pillar fire / missile explode (Mima, Missiles)",
            [8] = "boss charge, bomb kuji-in (SinGyoku, Mima, Bomb)",
            [9] = "bomb pulse (Bomb)",
            [11] = "player special move / flip kick (Player)",
            [12] = "pillar circle appears (Mima)",
            [15] = "item picked up / extra life (Items, GameSession)",
            [16] = "player shot hits (Shots)",
            [17] = "stage timer ran out: pellets speed up (StageTimer)",
        };

    /// <summary>Effects with no core call site, named by what they are and what raises them.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<int, string> NotUsedByCore =
        new System.Collections.Generic.Dictionary<int, string>
        {
            [10] = "Sariel only (b20m.cpp)",
            [13] = "no call site in the original",
            [14] = "one per title character in the stage entrance, 6 times, 8 ticks apart (entrance.hpp), when the stage is the first of a scene or a boss stage",
        };
}
