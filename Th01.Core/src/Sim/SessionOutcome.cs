namespace Th01.Core.Sim;

/// <summary>
/// Terminal result of a simulation run. <see cref="Running"/> means the run
/// stopped before a lose or clear.
/// </summary>
public enum SessionOutcome
{
    /// <summary>
    /// Zero is Running, so a default-initialised outcome reads as a run with no lose or clear.
    /// </summary>
    Running = 0,
    GameOver = 1,
    Cleared = 2,
}
