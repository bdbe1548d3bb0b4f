using System;

namespace ZALVIRIO.Sync
{
    public enum SyncAgentKind { Dispatcher }

    public interface ISyncAgent
    {
        Guid AgentId { get; }
        SyncAgentKind AgentKind { get; set; }
        object Synchronize();
    }
}

namespace ZALVIRIO.Sync.Providers
{
    /// <summary>A service that keeps a folder in sync, such as a file-sync client.</summary>
    public interface ISyncProvider
    {
        string GetSyncRootFolder();
        string GetFullModelPath(string path);
        bool CanShareFolder(string fullPath);
        bool IsFolderShared(string fullPath);
        bool IsSyncFolder(string fullPath);
        void ShareFolder(string fullPath);
    }
}
