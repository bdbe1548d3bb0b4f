/*
 * Base sync agent identified by a random Guid set at construction. Equality and hashing both use
 * only AgentId.
 */
using System;

namespace ZALVIRIO.Sync
{
    public class SyncAgent : IComparable, ISyncAgent
    {
        public Guid AgentId { get; internal set; }

        public SyncAgent()
        {
            AgentId = Guid.NewGuid();
        }

        public SyncAgentKind AgentKind { get; set; }

        /// <summary>
        /// Does nothing and returns null. Subclasses override it to do the work.
        /// </summary>
        public virtual object Synchronize()
        {
            return null;
        }

        public override int GetHashCode()
        {
            return AgentId.GetHashCode();
        }

        /// <summary>
        /// This gives equality, not an order. It returns 0 for the same AgentId, 1 for any other
        /// agent, and -1 for null or a non-SyncAgent.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj != null)
            {
                SyncAgent sa = obj as SyncAgent;
                if (sa != null && AgentId != null && sa.AgentId != null)
                {
                    return (AgentId == sa.AgentId) ? 0 : 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Two agents are equal only when their AgentId values match, which is consistent with
        /// GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                SyncAgent sa = obj as SyncAgent;
                if (sa != null && AgentId != null && sa.AgentId != null)
                {
                    if (AgentId == sa.AgentId) return true;
                }
            }
            return false;
        }
    }
}
