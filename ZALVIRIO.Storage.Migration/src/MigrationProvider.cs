/*
 * Finds stores under the configured root folder and copies each one's records from a folder-based
 * store into a NextStorageProvider opened on the same path. IdentifySources builds one tuple per
 * store, holding its name, kind, old provider and new provider. TryMigrate takes one such tuple,
 * exports every record from the old store and imports them into the new one. Both providers are
 * handed this instance during the copy, and results are raised through ReportProgress as
 * MigrationProgressChanged events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Storage.Migration;

namespace ZALVIRIO.Storage.Migration
{
    public class MigrationProvider : IMigrationProvider
    {
        public delegate void MigrationProgressChangedEventHanlder(object sender, MigrationProcessEventArgs e);
        /// <summary>
        /// Handlers raised from TryMigrate run on the task's thread-pool thread, not the caller's
        /// thread.
        /// </summary>
        public event MigrationProvider.MigrationProgressChangedEventHanlder MigrationProgressChanged;
        #region Constructor

        public MigrationProvider()
        {
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Tuples come back in a fixed order: the metaspace first, then the AppSpaces subfolders,
        /// then the Spaces subfolders. If none of these exist, the list is empty.
        /// </summary>
        public List<Tuple<string,ModelKind,IStorageProvider,IStorageProvider>> IdentifySources(String userId)
        {
            var result = new List<Tuple<string,ModelKind,IStorageProvider, IStorageProvider>>();
            // if metaspace is created
            var rootStoragePath = ConfigurationManager.RootFolderPath;
            // metaspace
            var metaspacePath = Path.Combine(rootStoragePath, "Metaspace");
            // Existence is judged by the folder provider alone. The NextStorageProvider is built
            // on the same path even when it is then discarded.
            IStorageProvider metaspaceStorage = new FolderStorageProvider(metaspacePath);
            var nextMetaspaceStorage = new NextStorageProvider(metaspacePath);
            //  first identify the metaspace
            if (metaspaceStorage.Exists)
            {
                result.Add(new("All Projects", ModelKind.MetaSpace, metaspaceStorage, nextMetaspaceStorage));
            }
            // appspaces folder
            var appspacesFolder = Path.Combine(rootStoragePath, "AppSpaces");
            if (Directory.Exists(appspacesFolder))
            {
                // Only direct subfolders are scanned, and each one counts as a separate space
                // named after its folder.
                var spaces = Directory.GetDirectories(appspacesFolder, "*", SearchOption.TopDirectoryOnly);
                foreach (var space in spaces)
                {
                    var info = new DirectoryInfo(space);
                    IStorageProvider sp = new FolderStorageProvider(space);
                    // Folders that the provider does not report as existing are skipped without
                    // any event.
                    if (sp.Exists)
                    {
                        result.Add(new(info.Name, ModelKind.AppSpace, sp, new NextStorageProvider(space)));
                    }
                }
            }
            // check spaces folder
            var spacesFolder = Path.Combine(rootStoragePath, "Spaces");
            if (Directory.Exists(spacesFolder))
            {
                var spaces = Directory.GetDirectories(spacesFolder, "*", SearchOption.TopDirectoryOnly);
                foreach (var space in spaces)
                {
                    var info = new DirectoryInfo(space);
                    IStorageProvider sp = new FolderStorageProvider(space);
                    if (sp.Exists)
                    {
                        result.Add(new (info.Name, ModelKind.Space, sp, new NextStorageProvider(space)));
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Returns false without starting if either provider is null. Otherwise it returns true
        /// once both phases have succeeded, and false if either phase fails. Failures are also
        /// reported as events with a nonzero error code.
        /// </summary>
        public async Task<bool> TryMigrate(Tuple<string,ModelKind,IStorageProvider, IStorageProvider> migrationData)
        {
            // Item3 is the export source and Item4 the import destination, as built by
            // IdentifySources.
            var source = migrationData.Item3;
            var dest = migrationData.Item4;
            
            if (source is null)
                return false;
            if (dest is null)
                return false;

            // The blocking export and import run on the thread pool, and awaiting the task yields
            // the lambda's bool.
            return await Task.Run(() =>
            {
                var success = false;
                // The exported records are passed straight into the import, unfiltered.
                var exportedData = source.GetAllStorageRecords(this, migrationData.Item1, migrationData.Item2, out success);
                if (!success)
                {
                    // An export failure is reported against the source with progress 0 and stops
                    // before the destination is touched.
                    ReportProgress(0, MigrationPhase.ExportingData, source, migrationData.Item1, migrationData.Item2, 201);
                    return false;
                }
                // Each successful phase emits one event with progress 100 and error code 0, so a
                // full run produces two events.
                ReportProgress(100, MigrationPhase.ExportingData, source, migrationData.Item1, migrationData.Item2, 0);
                var migrationSuccess = false;
                
                dest.ImportStorageRecords(exportedData, this, migrationData.Item1, migrationData.Item2, out migrationSuccess);
                if (!migrationSuccess)
                {
                    // An import failure is reported against the destination rather than the
                    // source, using its own error code.
                    ReportProgress(0, MigrationPhase.ImportingData, dest, migrationData.Item1, migrationData.Item2, 210);
                    return false;
                }
                ReportProgress(100, MigrationPhase.ImportingData, dest, migrationData.Item1, migrationData.Item2, 0);
                return true;
            });
        }

        public void ReportProgress(int progress, MigrationPhase phase, IStorageProvider provider, string spaceName, ModelKind spaceKind, int errorCode)
        {
            // With no subscribers, nothing is raised and the report is dropped.
            if (MigrationProgressChanged != null)
            {
                MigrationProgressChanged(this, new MigrationProcessEventArgs(progress, phase, provider, spaceName, spaceKind, errorCode));
            }
        }
        #endregion Public Methods

    }
}
