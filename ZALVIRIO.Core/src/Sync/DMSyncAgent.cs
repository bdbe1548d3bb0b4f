/*
 * Dispatcher agent that forwards Synchronize to an orchestrator object.
 */
using ZALVIRIO;
using ZALVIRIO.Sync;

namespace ZALVIRIO.Sync
{
    internal class DMSyncAgent : SyncAgent
    {
        public object Orchestrator { get; set; }

        public override object Synchronize()
        {
            // The call is bound at runtime, so any orchestrator with a parameterless Synchronize
            // method works. A missing method throws at call time.
            return ((dynamic)Orchestrator).Synchronize();
        }

        public DMSyncAgent(object SyncOrchestrator) : base()
        {
            Orchestrator = SyncOrchestrator;
            AgentKind = SyncAgentKind.Dispatcher;
        }
    }
}
