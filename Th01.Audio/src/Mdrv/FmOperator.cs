/*
 * Holds six packed operator bytes and unpacks their bit fields with masks and shifts. For example,
 * DetuneMultiple 0x35 gives Multiple 5 and Detune 3.
 */
namespace Th01.Audio.Mdrv;

/// <summary>
/// YM2151 の 1 オペレータ分のパラメータ。
/// </summary>
public readonly record struct FmOperator(
    int DetuneMultiple,
    int TotalLevel,
    int KeyScaleAttack,
    int AmDecay,
    int SustainRate,
    int SustainReleaseLevel)
{
    public int Multiple => DetuneMultiple & 0x0F;
    public int Detune => (DetuneMultiple >> 4) & 0x07;
    public int Attack => KeyScaleAttack & 0x1F;
    public int Decay => AmDecay & 0x1F;
    public int Sustain => SustainRate & 0x1F;
    public int SustainLevel => SustainReleaseLevel >> 4;
    public int Release => SustainReleaseLevel & 0x0F;
}
