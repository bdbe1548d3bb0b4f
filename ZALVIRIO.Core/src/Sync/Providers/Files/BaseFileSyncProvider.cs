/*
 * File sync provider with no sync root. It resolves model paths against SyncRoot, tests whether a
 * path lies under that root, and shares nothing. Subclasses supply a root by overriding
 * InitSyncRoot.
 */
using System;
using System.IO;

namespace ZALVIRIO.Sync.Providers.Files
{
    public class BaseFileSyncProvider : ISyncProvider
    {
        protected string SyncRoot = String.Empty;

        public BaseFileSyncProvider()
        {
            // Calling a virtual method here means a subclass override runs before that subclass's
            // own constructor body.
            InitSyncRoot();
        }

        protected virtual void InitSyncRoot()
        {
            SyncRoot = String.Empty;
        }

        public virtual string GetSyncRootFolder()
        {
            return SyncRoot;
        }

        /// <summary>
        /// Returns null unless the resolved path is an existing directory. Example: with SyncRoot
        /// "D:\Sync", the path "models\a" becomes "D:\Sync\models\a". A rooted path, or any path
        /// when SyncRoot is empty, is checked unchanged.
        /// </summary>
        public virtual string GetFullModelPath(string path)
        {
            string p = path;
            if (!Path.IsPathRooted(path))
            {
                if (!String.IsNullOrEmpty(SyncRoot))
                {
                    p = Path.Combine(SyncRoot, path);
                }
            }

            if (Directory.Exists(p))
            {
                return p;
            }
            else
            {
                return null;
            }
        }

        public virtual bool CanShareFolder(string fullPath)
        {
            return IsSyncFolder(fullPath);
        }

        public virtual bool IsFolderShared(string fullPath)
        {
            return false;
        }

        public virtual bool IsSyncFolder(string fullPath)
        {
            if (String.IsNullOrEmpty(fullPath) || String.IsNullOrEmpty(SyncRoot) || !Path.IsPathRooted(fullPath))
            {
                return false;
            }
            // Case-insensitive plain prefix comparison against the root.
            return fullPath.ToLower().StartsWith(SyncRoot.ToLower());
        }

        public virtual void ShareFolder(string fullPath)
        {
        }

        /// <summary>
        /// Uses the user profile folder as the root and reports whether that folder exists.
        /// </summary>
        internal static bool TryGetSyncRoot(out string syncRoot)
        {
            syncRoot = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (Directory.Exists(syncRoot)) return true;
            return false;
        }

    }
}
