/*
 * Turns a held-buttons mask into press events for the low 16 bits. A button fires on its first
 * held tick, then again after the delay at each interval, and its counter resets on release.
 */
using Th01.Core.Input;

namespace Th01.Platform.MonoGame;

public sealed class ButtonRepeater
{
	private readonly int _delay;

	private readonly int _interval;

	private readonly int[] _held = new int[16];

	public ButtonRepeater(int delayTicks = 20, int intervalTicks = 4)
	{
		if (delayTicks < 1)
		{
			throw new ArgumentOutOfRangeException("delayTicks");
		}
		if (intervalTicks < 1)
		{
			throw new ArgumentOutOfRangeException("intervalTicks");
		}
		_delay = delayTicks;
		_interval = intervalTicks;
	}

	public GameButtons Update(GameButtons held)
	{
		GameButtons pressed = GameButtons.None;
		for (int i = 0; i < _held.Length; i++)
		{
			if (((uint)held & (ushort)(1 << i)) == 0)
			{
				_held[i] = 0;
				continue;
			}
			int count = _held[i]++;
			// Counts are Update calls: with 20 and 4, counts 0, 20, 24, 28 and so on fire.
			if (count == 0 || (count >= _delay && (count - _delay) % _interval == 0))
			{
				pressed |= (GameButtons)(1 << i);
			}
		}
		return pressed;
	}
}
