using Th01.Core.Graphics;
using Th01.Core.Input;

namespace Th01.Core.Sim;

/// <summary>
/// What the netcode layer needs from a game instance. Everything else about the game is
/// internal to the implementing class.
/// </summary>
public interface IGameSession
{
    /// <summary>
    /// Where this session finally stands, once it has resolved. Everything else is internal to
    /// the game; this is how the menu at the far end of a match finds out what happened in it.
    /// </summary>
    SessionOutcome Outcome => SessionOutcome.Running;

    /// <summary>Advance one tick with the merged input of both players.</summary>
    void Step(GameButtons input);

    /// <summary>
    /// Draws into a caller-owned framebuffer. FixedTimestep can report zero or several ticks per
    /// update, so this may follow any number of Step calls.
    /// </summary>
    void Render(Framebuffer target);

    /// <summary>
    /// Platform-independent digest of the full game state, for desync detection in
    /// play tests. Must not depend on endianness or runtime version.
    /// </summary>
    ulong StateHash();
}
