using Th01.Core.Graphics;
using Th01.Core.Sim;

namespace Th01.Platform.MonoGame;

/// <summary>
/// Everything one game run needs from a presentation host.
/// </summary>
/// <param name="Session">The run's gameplay session.</param>
/// <param name="Art">The presentation host's loaded art.</param>
public sealed record GameStart(IGameSession Session, IGameArt Art);
