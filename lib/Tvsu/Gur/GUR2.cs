using Tvsu.Beans;

namespace Tvsu.Gur
{
    /// <summary>
    /// Holds the pool of updates against which coreq and child ids are resolved.
    /// </summary>
    public class GUR2
    {
        /// <summary>The candidate pool (set by the search and by the callers).</summary>
        public static Update[] CandidateUpdates { get; set; }
    }
}
