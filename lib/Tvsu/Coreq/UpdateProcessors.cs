using System;
using System.Collections.Generic;
using Tvsu.Beans;
using Tvsu.Gur;

namespace Tvsu.Coreq
{
    /// <summary>
    /// A step that takes a list of updates and returns it processed.
    /// </summary>
    public abstract class AbstractUpdateProcessor
    {
        /// <summary>Processes the updates.</summary>
        public abstract Update[] ProcessUpdates(Update[] updates);
    }

    /// <summary>
    /// Puts updates in install order: every coreq that is in the list comes before the updates
    /// that need it; otherwise the given order is kept.
    /// </summary>
    public class OrderOfInstallProcessor : AbstractUpdateProcessor
    {
        /// <summary>The updates in a valid install order.</summary>
        public override Update[] ProcessUpdates(Update[] updates)
        {
            List<Update> ordered = new List<Update>();
            HashSet<Update> visiting = new HashSet<Update>();
            foreach (Update u in updates)
            {
                Visit(u, updates, ordered, visiting);
            }
            return ordered.ToArray();
        }

        private static void Visit(Update u, Update[] updates, List<Update> ordered, HashSet<Update> visiting)
        {
            if (ordered.Contains(u) || !visiting.Add(u))
            {
                return;
            }
            u.LoadUpdateDetector();
            foreach (Update coreq in u.Detector.CoreqUpdates ?? new Update[0])
            {
                Update inList = Array.Find(updates, x => string.Equals(x.Id, coreq.Id, StringComparison.OrdinalIgnoreCase));
                if (inList != null)
                {
                    Visit(inList, updates, ordered, visiting);
                }
            }
            ordered.Add(u);
        }
    }

    /// <summary>
    /// Loads the coreqs and children of the updates (e.g. the deferred ones read from the
    /// DataBase), resolved against the updates themselves and GUR2.CandidateUpdates.
    /// </summary>
    public class LoadCoreqsProcessor : AbstractUpdateProcessor
    {
        /// <summary>The same updates, each with a loaded Detector.</summary>
        public override Update[] ProcessUpdates(Update[] updates)
        {
            List<Update> pool = new List<Update>(updates);
            foreach (Update c in GUR2.CandidateUpdates ?? new Update[0])
            {
                if (!pool.Exists(p => string.Equals(p.Id, c.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    pool.Add(c);
                }
            }
            Update[] saved = GUR2.CandidateUpdates;
            GUR2.CandidateUpdates = pool.ToArray();
            try
            {
                foreach (Update u in updates)
                {
                    u.LoadUpdateCoreqs();
                }
            }
            finally
            {
                GUR2.CandidateUpdates = saved;
            }
            return updates;
        }
    }
}
