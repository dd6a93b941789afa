/*
 * Two static lookup tables keyed by integer id: seven display names for ids 0–6, and string arrays
 * per id.
 */
using System.Collections.Generic;

namespace CCNetcodeRuntime
{

internal static partial class EnhancerArt
{
    /// <summary>
    /// Ids 0 to 6 are contiguous, so id 4 gives "Bomb Rack"; any other id throws
    /// KeyNotFoundException when indexed.
    /// </summary>
    internal static readonly Dictionary<int,string> Icons = new Dictionary<int,string>{{0,"Rapid"},{1,"Full Auto"},{2,"Spread"},{3,"Third Eye"},{4,"Bomb Rack"},{5,"Boost"},{6,"Magnet"}};
    /// <summary>
    /// Starts with no entries, so the indexer throws KeyNotFoundException for any id not added
    /// elsewhere.
    /// </summary>
    internal static readonly Dictionary<int,string[]> Texts = new Dictionary<int,string[]>{};
}
}
