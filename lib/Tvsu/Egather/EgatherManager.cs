using Tvsu.Sdk;

namespace Tvsu.Egather
{
    /// <summary>
    /// Keeps the gathered system properties between searches.
    /// </summary>
    public static class EgatherManager
    {
        /// <summary>The cached system properties; null until gathered.</summary>
        internal static SystemProperties Cached { get; set; }

        /// <summary>Drops the cached system properties so the next search gathers them again.</summary>
        public static void InvalidateEgather()
        {
            Cached = null;
        }
    }
}
