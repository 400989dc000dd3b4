/*
 * Separate left and right float planes that synthesizers accumulate into; Add mixes rather than
 * overwrites.
 */
namespace Th01.Audio.Synth;

/// <summary>Write target for the oscillators: two <c>float[]</c> planes.</summary>
public sealed class StereoBuffer
{
    public readonly float[] Left, Right;
    public StereoBuffer(int frames) { Left = new float[frames]; Right = new float[frames]; }
    public int Frames => Left.Length;
    public void Add(int frame, float l, float r)
    {
        // The unsigned compare rejects negative and past-end frames in one test, so sound running
        // past the end is dropped.
        if ((uint)frame >= (uint)Left.Length) return;
        Left[frame] += l; Right[frame] += r;
    }
}
