/*
 * Sync provider whose root is the Dropbox folder, read from host.db under %APPDATA%. The second
 * line of that file is Base64-decoded as UTF-8 into a path, which is accepted only if the
 * directory exists. TryGetSyncRoot and InitSyncRoot repeat the same lookup: TryGetSyncRoot reports
 * the result and swallows errors, while InitSyncRoot stores the path and logs errors. ShareFolder
 * drives the Windows Shell through COM to invoke a sharing context-menu verb on a folder under the
 * root.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ZALVIRIO;
using ZALVIRIO.Sync;
using ZALVIRIO.Sync.Providers;
using Shell32;

namespace ZALVIRIO.Sync.Providers.Files
{
    public class DropboxFileSyncProvider : BaseFileSyncProvider
    {
        public DropboxFileSyncProvider() : base()
        {
        }

        public static bool TryGetSyncRoot(out string syncRoot)
        {
            syncRoot = String.Empty;
            try
            {
                string HostDbFilePath = System.Environment.ExpandEnvironmentVariables(@"%APPDATA%\Dropbox\host.db");
                if (File.Exists(HostDbFilePath))
                {
                    string[] lines = File.ReadAllLines(HostDbFilePath);
                    // At least two lines are required, because only the second line is used.
                    if (lines.Length > 1)
                    {
                        // Text that is not Base64 throws a FormatException, which is caught, so
                        // the method returns false.
                        string folderPath = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1]));
                        if (Directory.Exists(folderPath))
                        {
                            syncRoot = folderPath;
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        protected override void InitSyncRoot()
        {
            try
            {
                string HostDbFilePath = System.Environment.ExpandEnvironmentVariables(@"%APPDATA%\Dropbox\host.db");
                if (File.Exists(HostDbFilePath))
                {
                    string[] lines = File.ReadAllLines(HostDbFilePath);
                    if (lines.Length > 1)
                    {
                        string folderPath = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1]));
                        if (Directory.Exists(folderPath))
                        {
                            // If host.db is missing or the path does not exist, SyncRoot keeps the
                            // empty value set by the base class.
                            SyncRoot = folderPath;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                ZALVIRIO.Log.Exception(e);
                // Null is treated like empty by IsSyncFolder and GetFullModelPath, because both
                // use IsNullOrEmpty.
                SyncRoot = null;
            }
        }

        public override void ShareFolder(string fullPath)
        {
            if (IsSyncFolder(fullPath))
            {
                try
                {
                    // Creates the shell COM object from its fixed CLSID and casts it to
                    // IShellDispatch to browse folders.
                    IShellDispatch sd = (IShellDispatch)Activator.CreateInstance(
                        Marshal.GetTypeFromCLSID(
                            new Guid("13709620-C279-11CE-A49E-444553540000")));

                    // The shell opens the parent directory and looks up the last path segment as
                    // an item, so that item's context-menu verbs can be listed.
                    Folder dir = sd.NameSpace(Path.GetDirectoryName(fullPath));
                    FolderItem file = dir.ParseName(Path.GetFileName(fullPath));
                    foreach (FolderItemVerb verb in file.Verbs())
                    {
                        // Removes accelerator ampersands and lowercases the verb name before
                        // comparing it with two fixed verb names. Only the first match is invoked.
                        string verbName = verb.Name.Replace("&", String.Empty).ToLower();
                        if (verbName == "share this folder..." || verbName == "îáùèé äîñòóï ê ïàïêå...")
                        {
                            ZALVIRIO.Log.Verbose("verbName=\"{0}\"", verbName);
                            verb.DoIt();
                            break;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Shell and COM failures are logged, not thrown to the caller.
                    ZALVIRIO.Log.Exception(e);
                }
            }
        }
    }
}
