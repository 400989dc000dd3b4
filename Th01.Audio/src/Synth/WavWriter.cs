/*
 * Builds in memory a PCM WAV file with a 44-byte header for 16-bit interleaved stereo samples.
 */
namespace Th01.Audio.Synth;

public static class WavWriter
{
    public static byte[] ToBytes(short[] interleavedStereo, int sampleRate = NoteSynth.SampleRate)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        int dataSize = interleavedStereo.Length * sizeof(short);
        bw.Write("RIFF"u8);
        // The RIFF size counts everything after this field: the remaining 36 header bytes plus the
        // samples.
        bw.Write(36 + dataSize);
        bw.Write("WAVE"u8);
        bw.Write("fmt "u8);
        bw.Write(16);
        bw.Write((short)1); bw.Write((short)2);
        // Byte rate and block align assume two channels of two bytes each.
        bw.Write(sampleRate); bw.Write(sampleRate * 4);
        bw.Write((short)4); bw.Write((short)16);
        bw.Write("data"u8);
        bw.Write(dataSize);
        foreach (var s in interleavedStereo) bw.Write(s);
        bw.Flush();
        return ms.ToArray();
    }

    public static void Save(string path, short[] interleavedStereo) =>
        File.WriteAllBytes(path, ToBytes(interleavedStereo));
}
