namespace Th01.Tests.Audio;

/// <summary>Writes small MDT and MDE files in the layouts MdtFile and MdeFile read.</summary>
public static class SyntheticMdrv
{
    /// <summary>An FM voice of algorithm 7 whose four operators sound at full level while the key is held.</summary>
    public static byte[] LoudVoice()
    {
        var voice = new byte[32];
        voice[4] = 7;
        for (int op = 0; op < 4; op++)
        {
            voice[6 + op] = 1;      // multiple 1
            voice[14 + op] = 31;    // fastest attack
            voice[26 + op] = 0x0F;  // sustain level 0, release 15
        }

        return voice;
    }

    /// <summary>An MDT: the header and track table, the tracks one after another, the voices, then the trailer.</summary>
    public static byte[] Mdt((int Id, byte[] Bytes)[] tracks, byte[][] voices, byte[] trailer)
    {
        var file = new List<byte>(new byte[64]);
        for (int i = 0; i < tracks.Length; i++)
        {
            Word(file, 4 + i * 4, tracks[i].Id);
            Word(file, 6 + i * 4, file.Count);
            file.AddRange(tracks[i].Bytes);
        }

        // The end marker's own track is empty and runs up to the voice table.
        Word(file, 4 + tracks.Length * 4, 0x10);
        Word(file, 6 + tracks.Length * 4, file.Count);
        Word(file, 58, file.Count);
        foreach (byte[] voice in voices)
        {
            file.AddRange(voice);
        }

        Word(file, 60, file.Count);
        file.AddRange(trailer);
        return [.. file];
    }

    /// <summary>An MDE: every effect as its part pointer words and parts, then the trailer.</summary>
    public static byte[] Mde(byte[][][] effects, byte[] trailer)
    {
        var file = new List<byte>(new byte[0x10 + effects.Length * 4]);
        Word(file, 2, effects.Length);
        for (int e = 0; e < effects.Length; e++)
        {
            byte[][] parts = effects[e];
            Word(file, 0x10 + e * 4, parts.Length);
            Word(file, 0x12 + e * 4, file.Count);
            int pointers = file.Count;
            file.AddRange(new byte[parts.Length * 2]);
            for (int p = 0; p < parts.Length; p++)
            {
                Word(file, pointers + p * 2, file.Count);
                file.AddRange(parts[p]);
            }
        }

        Word(file, 4, file.Count);
        file.AddRange(trailer);
        return [.. file];
    }

    private static void Word(List<byte> file, int at, int value)
    {
        file[at] = (byte)value;
        file[at + 1] = (byte)(value >> 8);
    }
}
