/*
 * An IScreenImages with no pictures: every TryLoad returns false and a default frame.
 */
using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

public sealed class NoScreenImages : IScreenImages
{
	public bool TryLoad(string fileName, out ArtFrame image)
	{
		image = default(ArtFrame);
		return false;
	}
}
