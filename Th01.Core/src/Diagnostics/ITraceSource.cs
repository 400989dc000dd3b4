using System.Collections.Generic;

namespace Th01.Core.Diagnostics;

/// <summary>
/// IReadOnlyDictionary does not promise an enumeration order, so implementations must keep it
/// themselves.
/// </summary>
public interface ITraceSource
{
    /// <summary>Key order is the original trace order.</summary>
    IReadOnlyDictionary<string, long> TraceValues();
}
