/*
 * Stores each entity as its own normalized JSON file under a base folder and rebuilds the
 * in-memory model from those files. Load gathers file paths in three wildcard groups and hands
 * each path to the storage context's index, then calls InitIndex. Entities are read later by key,
 * and a key is the file path. SaveEntity writes a new file per change and registers its key;
 * unless change history is kept, GarbageCollect then deletes the entity's older files. A file
 * watcher reloads entity files changed by others and skips the path last written here through
 * WatcherIgnoreFile. GetAllStorageRecords and ImportStorageRecords copy all records out of and
 * into a folder for migration, reporting progress and error codes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using ZALVIRIO.Core;
using ZALVIRIO.Storage.Migration;

namespace ZALVIRIO.Storage
{
    /// <summary>
    /// The constructor does not set Context, yet Load, SaveEntity, GetEntityFileName and
    /// GarbageCollect all dereference it, so callers must assign it before using these members.
    /// </summary>
    public class FolderStorageProvider : BasePropertyChanged, IStorageProvider
    {
        /// <summary>
        /// Static, so one switch turns watcher debug logging on or off for every instance.
        /// </summary>
        static public bool LogWatcher = false;
        /// <summary>
        /// Load and Exists search recursively below this folder, while ImportStorageRecords writes
        /// files directly into it.
        /// </summary>
        string BaseFolder = string.Empty;
        // ----------------------
        #region File Operations

        public void Purge(IEntity entity, string dataFile)
        {
            // With an empty name, GetFileName yields an empty string whose length 0 matches
            // neither template, so this call deletes nothing; only the data file below is removed.
            GarbageCollect(string.Empty, entity);
            if (!string.IsNullOrEmpty(dataFile))
            {
                if (System.IO.File.Exists(dataFile))
                {
                    try
                    {
                        System.IO.File.Delete(dataFile);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is logged and swallowed, so it does not throw out of
                        // Purge.
                        Log.Exception(ex);
                    }
                }
            }
        }
        /// <summary>
        /// Deletes every other file of the same entity in the folder of fileName and keeps only
        /// fileName itself; it acts only when the name has exactly the template's length and change
        /// history is off.
        /// </summary>
        public void GarbageCollect(string fileName, IEntity entity)
        {
            string cfn = System.IO.Path.GetFileName(fileName);
            bool inclDateTime = false;
            string search = string.Empty;
            if (entity.IsList)
            {
                // Only the length of the name is compared with the template, not its characters;
                // any other length leaves search empty, and nothing is deleted.
                if (cfn.Length == "e.list.???.????????-????-????-????-????????????.???????,???????,??????,??????.????????????????????.jsn".Length)
                {
                    // Matches all files of this entity id in the same folder, whatever fills the
                    // wildcard parts.
                    search = string.Format("e.list.???.{0}.*.jsn", entity.Id);
                    inclDateTime = true;
                }
            }
            else
            {
                if (cfn.Length == "e.???.????????-????-????-????-????????????.???????,???????,??????,??????.????????????????????.jsn".Length)
                {
                    search = string.Format("e.???.{0}.*.jsn", entity.Id);
                    inclDateTime = true;
                }
            }
            // Keeping history overrides the length check, so no old file is removed while
            // SaveChangesHistory is set.
            if (Context.Model.SIM.ConfigurationSettings.SaveChangesHistory) inclDateTime = false;
            if (inclDateTime)
            {
                // only remove when we have a date/time
                string cfolder = System.IO.Path.GetDirectoryName(fileName);
                // Searches only the file's own folder, not its subfolders.
                string[] filesToGC = System.IO.Directory.GetFiles(cfolder, search);
                // Both sides are lower-cased so the kept file is recognized whatever the letter
                // case of the path GetFiles returns.
                string match = fileName.ToLower();
                foreach (string file in filesToGC)
                {
                    string check = file.ToLower();
                    if (check != match)
                    {
                        // Delete errors are not caught here and propagate to the caller; in
                        // SaveEntity they reach its catch block after the new file has already
                        // been written.
                        System.IO.File.Delete(file);
                    }
                }
            }
        }

        #endregion File Operations

        // ----------------------
        #region Constructors

        public ModelKind ModelKind { get; internal set; }
        public IStorageContext Context { get; set; }
        public FolderStorageProvider(string folderPath)
        {
            BaseFolder = folderPath;
        }
        #endregion Constructors

        // ----------------------
        #region StorageProvider implementation
        // ----------------------
        Dictionary<string, List<int>> LookupRecordIndexEntity = new Dictionary<string, List<int>>();
        // ----------------------
        public bool IsFolderBased
        {
            // Always true, and the setter ignores assignments.
            get { return true; }
            set { }
        }
        // ----------------------
        public string StorePath
        {
            get
            {
                return BaseFolder;
            }
        }

        // ----------------------
        public bool Exists
        {
            get
            {
                // Requires both the folder and at least one .jsn file anywhere below it; an empty
                // folder counts as not existing.
                if (!System.IO.Directory.Exists(BaseFolder)) return false;
                var files = System.IO.Directory.GetFiles(BaseFolder, "*.jsn", System.IO.SearchOption.AllDirectories);
                int count = files.Count();
                if (count < 1) return false;
                return true;
            }
        }
        // ----------------------
        public void Save()
        {
            // no need for saves to single file
        }
        // ----------------------
        public void Close()
        {
            // no need for saves to single file
        }

        // ----------------------

        protected FileSystemWatcher Watcher = null;
        protected string WatcherIgnoreFile = string.Empty;

        // ----------------------
        public bool Load()
        {
            bool success = false;
            // A missing folder returns false before Context is touched; otherwise the method
            // returns true even when no files were found.
            if (!System.IO.Directory.Exists(BaseFolder))
            {
                Log.Warning("Path not found: [{0}]", BaseFolder);
                return success;
            }
            // Only file paths are passed on here, not file contents.
            LoadAllStorageRecordKeys(out var appSourceBoundListEntityFileNames, out var listEntityFileNames, out var entityFileNames);
            BuildOctree(appSourceBoundListEntityFileNames, listEntityFileNames, entityFileNames);

            // InitIndex runs after all three groups have been added, so it sees the complete set
            // of keys.
            Context.InitIndex();
            // ----------
            Log.Verbose("entities={0}", Context.Model.Entities.Count);
            return true;
        }

        /// <summary>
        /// Collects record paths in three groups by wildcard pattern, searching all subdirectories;
        /// each group is sorted so its keys come out in a stable order.
        /// </summary>
        private void LoadAllStorageRecordKeys(out List<string> appSourceBoundListEntityFileNames, out List<string> listEntityFileNames, out List<string> entityFileNames)
        {
            appSourceBoundListEntityFileNames = new List<string>(System.IO.Directory.GetFiles(BaseFolder, "e.alist.???.????????-????-????-????-????????????.???????,???????,??????,??????.????????????????????.jsn", System.IO.SearchOption.AllDirectories));
            Log.Verbose("app source bound lists={0}", appSourceBoundListEntityFileNames.Count);
            appSourceBoundListEntityFileNames.Sort();
            listEntityFileNames = new List<string>(System.IO.Directory.GetFiles(BaseFolder, "e.list.???.????????-????-????-????-????????????.???????,???????,??????,??????.????????????????????.jsn", System.IO.SearchOption.AllDirectories));
            Log.Verbose("lists={0}", listEntityFileNames.Count);
            listEntityFileNames.Sort();
            entityFileNames = new List<string>(System.IO.Directory.GetFiles(BaseFolder, "e.???.????????-????-????-????-????????????.???????,???????,??????,??????.????????????????????.jsn", System.IO.SearchOption.AllDirectories));
            Log.Verbose("other entities={0}", entityFileNames.Count);
            entityFileNames.Sort();
        }

        /// <summary>
        /// Adds the groups in a fixed order (app-source-bound lists, then lists, then plain
        /// entities), tagging each with its StorageRecordKinds value.
        /// </summary>
        private void BuildOctree(List<string> appSourceBoundListEntityFileNames, List<string> listEntityFileNames, List<string> entityFileNames)
        {
            foreach (string fn in appSourceBoundListEntityFileNames)
            {
                Context.AddStorageRecordKeyToIndex(fn, StorageRecordKinds.AppSourceBoundList);
            }
            foreach (string fn in listEntityFileNames)
            {
                Context.AddStorageRecordKeyToIndex(fn, StorageRecordKinds.List);
            }
            foreach (string fn in entityFileNames)
            {
                Context.AddStorageRecordKeyToIndex(fn, StorageRecordKinds.Entity);
            }
        }

        /// <summary>
        /// Parses the id and change date from each key, so a file is skipped without being read
        /// when the model already holds a newer version.
        /// </summary>
        public void LoadEntitiesByKeys(List<string> entitiesStorageKeys)
        {
            foreach (string key in entitiesStorageKeys)
            {
                try
                {
                    string id = ZALVIRIO.Constants.StorageHelper.GetIdFromStorageRecordKey(key);
                    ZALVIRIO.Core.IEntity e = null;
                    if (Context.Model.TryGetValue(id, out e))
                    {
                        // Skips only when the loaded entity is strictly newer. Model TLChange
                        // 10:05 against key date 10:00 skips; 10:00 against 10:00 reloads and
                        // re-adds the file.
                        if (e.TLChange > ZALVIRIO.Constants.StorageHelper.GetChangeDateFromStorageRecordKey(key))
                        {
                            continue;
                        }
                    }
                    // Notifications stay off for this bulk load; the watcher path passes true
                    // instead.
                    LoadAndAddEntityFromStorageRecordKey(key, false);
                }
                catch (Exception ex)
                {
                    // A failure for one key is logged, and the loop goes on with the next key.
                    Log.Debug("[Load] fn={0}", key);
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Returns false when the file can't be read; otherwise it returns whatever
        /// Context.AddEntity reports.
        /// </summary>
        public bool LoadAndAddEntityFromStorageRecordKey(string recordKey, bool enableNotifications)
        {
            bool success = false;
            try
            {
                string record = System.IO.File.ReadAllText(recordKey);
                success = Context.AddEntity(record, enableNotifications);
            }
            catch (Exception exc)
            {
                Log.Exception("File: " + recordKey, exc);
            }
            return success;
        }
        /// <summary>
        /// Unlike LoadAndAddEntityFromStorageRecordKey, this builds the entity through
        /// Context.LoadEntity and hands it back rather than adding it; an unreadable file yields
        /// null.
        /// </summary>
        public IEntity LoadEntityByKey(string recordKey)
        {
            string record = String.Empty;
            if(TryLoadStorageRecordByKey(recordKey, out record))
            {
                return Context.LoadEntity(record);
            }
            return null;
        }
        /// <summary>
        /// On a failed read, record stays empty and the exception is logged rather than thrown.
        /// </summary>
        internal bool TryLoadStorageRecordByKey(string recordKey, out string record)
        {
            record = String.Empty;
            try
            {
                record = System.IO.File.ReadAllText(recordKey);
                return true;
            }
            catch (Exception exc)
            {
                Log.Exception("File: " + recordKey, exc);
            }
            return false;
        }

        /// <summary>
        /// Reads every record file into (file name, content) pairs in the same group order as Load.
        /// The first unreadable file stops the loop and reports code 202, and the pairs gathered so
        /// far are returned with succeeded false.
        /// </summary>
        public List<Tuple<string, string>> GetAllStorageRecords(IMigrationProvider migrationProv, string spaceName, ModelKind spaceKind, out bool succeeded)
        {
            succeeded = false;
            LoadAllStorageRecordKeys(out var appSourceBoundListEntityFileNames, out var listEntityFileNames, out var entityFileNames);
            // storageRecordKeys is the app-source-bound list itself, so the other two groups are
            // appended to that same list.
            List<string> storageRecordKeys = appSourceBoundListEntityFileNames;
            storageRecordKeys.AddRange(listEntityFileNames);
            storageRecordKeys.AddRange(entityFileNames);
            List<Tuple<string, string>> records = new List<Tuple<string, string>>();
            int count = 0;
            int total = storageRecordKeys.Count;
            int progress = 0;
            foreach (string recordKey in storageRecordKeys)
            {
                var info = new FileInfo(recordKey);
                string fileName = info.Name;
                var d = System.IO.Directory.GetParent(recordKey);
                count++;
                // Gives the percentage after this record: 3 records give 33.33, 66.67 and 100.
                // Convert.ToInt32 rounds to the nearest integer with halves to even, so 12.5
                // becomes 12. With no records the loop body never runs, so total 0 is never a
                // divisor.
                decimal remaining = 100m / total * count;
                progress = Convert.ToInt32(remaining);
                // The id is the bare file name without its folder, which ImportStorageRecords
                // reuses as the target name.
                string id = fileName;
                string record = string.Empty;
                if (TryLoadStorageRecordByKey(recordKey, out record))
                {
                    records.Add(new Tuple<string, string>(id, record));
                    migrationProv.ReportProgress(progress, MigrationPhase.CreateMigrationDiff, this, spaceName, spaceKind);
                }
                else
                {
                    migrationProv.ReportProgress(progress, MigrationPhase.CreateMigrationDiff, this, spaceName, spaceKind, 202);
                    return records;
                }
            }
            succeeded = true;
            return records;
        }

        /// <summary>
        /// Writes each record (name, JSON) as a file of that name in the base folder, reporting progress; the
        /// first record that can't be written stops the import with code 210.
        /// </summary>
        public void ImportStorageRecords(List<Tuple<string, string>> storageRecords, IMigrationProvider migrationProv, string spaceName, ModelKind spaceKind, out bool succeeded)
        {
            succeeded = false;
            if (storageRecords == null)
            {
                migrationProv.ReportProgress(0, MigrationPhase.ImportingData, this, spaceName, spaceKind, 211);
                return;
            }
            // Creating an existing folder does nothing, and GetFileName strips any folder part, so
            // every record lands directly in the base folder.
            System.IO.Directory.CreateDirectory(BaseFolder);
            int count = 0;
            foreach (var record in storageRecords)
            {
                // count is incremented before the division, so the first of 4 records reports 25
                // and the last reports 100.
                int progress = Convert.ToInt32(100m / storageRecords.Count * ++count);
                try
                {
                    // NormalizeJsonString throws for content that isn't a JSON object, and that
                    // lands in the catch below just like a write error.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(BaseFolder, System.IO.Path.GetFileName(record.Item1)), JsonUtility.NormalizeJsonString(record.Item2), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Log.Exception("Record: " + record.Item1, ex);
                    migrationProv.ReportProgress(progress, MigrationPhase.ImportingData, this, spaceName, spaceKind, 210);
                    return;
                }
                migrationProv.ReportProgress(progress, MigrationPhase.ImportingData, this, spaceName, spaceKind);
            }
            succeeded = true;
        }

        public void UpdateUIdForEntity(ZALVIRIO.Core.IEntity entity, ZALVIRIO.Semantic.EntityRef uid)
        {
            
        }

        // ----------------------
        public string GetEntityFileName(IEntity entity)
        {
            // The name comes from StorageHelper using the model's UID and the entity; SaveEntity
            // writes only when this path does not exist yet.
            var entityRef = Context.Model.UID;
            string fn = ZALVIRIO.Constants.StorageHelper.GetEntityStorageRecordKey(entity, entityRef);
            string p = System.IO.Path.Combine(BaseFolder, fn);
            return p;
        }
        // ----------------------
        public void SaveEntity(IEntity entity, ZALVIRIO.Semantic.Core.SemanticActionKinds semanticAction, bool force)
        {
            // kind and logText feed only the log messages.
            string kind = ZALVIRIO.Constants.Kinds.GetKindDisplayNameSingular(entity.Kind);
            string typeOfSave = "";
            typeOfSave = semanticAction.GetDescription();

            string logText = string.Empty;
            // The same calendar day gives a time, as in "<action> at 14:30", and any other day
            // gives a date; both sides are converted to local time before taking the date.
            if (entity.TLChange.ToLocalTime().Date == System.DateTime.Today.ToLocalTime().Date)
            {
                logText = $"{typeOfSave}" + " at " + $"{entity.TLChange.ToShortTimeString()}";
            }
            else
            {
                logText = $"{typeOfSave}" + " on " + $"{entity.TLChange.ToShortDateString()}";
            }
            // The action is stored on the entity before it is serialized.
            entity.SemanticAction = semanticAction;
            try
            {
                // Serialize
                string json = JsonConvert.SerializeObject(entity);
                // Normalizing sorts the properties and indents the text, so the same entity state
                // always produces the same file text.
                json = JsonUtility.NormalizeJsonString(json);
                // Save
                string fn = GetEntityFileName(entity);
                // A save is needed when no file has this path yet or when force is set.
                bool saveNeeded = false;
                if (!System.IO.File.Exists(fn))
                {
                    saveNeeded = true;
                }
                if (force) saveNeeded = true;
                if (saveNeeded)
                {
                    string ffn = GetEntityFileName(entity);
                    // force alone never overwrites: if the file already exists, nothing is written
                    // and only an info line is logged.
                    if (!System.IO.File.Exists(ffn))
                    {
                        // --- create folder if needed
                        string xfolder = System.IO.Path.GetDirectoryName(ffn);
                        if (!System.IO.Directory.Exists(xfolder))
                        {
                            System.IO.Directory.CreateDirectory(xfolder);
                        }
                        // Set before writing so the watcher event raised by this write is
                        // recognized and skipped; only this one path is remembered.
                        WatcherIgnoreFile = ffn;
                        Log.Debug("[Save] \"" + logText + "\" for " + kind + " \"" + entity.Title + "\"" + " fn={0}", ffn);
                        System.IO.File.WriteAllText(ffn, json, Encoding.UTF8);

                        // List takes precedence over AppSourceBoundList when both flags are set,
                        // because it is checked last.
                        var key = StorageRecordKinds.Entity;
                        if (entity.IsAppSourceBoundList) key = StorageRecordKinds.AppSourceBoundList;
                        if (entity.IsList) key = StorageRecordKinds.List;
                        Context.AddStorageRecordKeyToIndex(ffn, key);

                        // update ActivityHistory
                        Context.Model.SIM.SemanticPipelineProcessor.Publish(entity, "/ActivityHistory/SemanticActionEntries/", "File-based Storage Provider");
                    }
                    else
                    {
                        Log.Info($"Failed to save \"" + logText + "\" for " + kind + " \"" + entity.Title + "\", as this filename" + " was already used for another storage record for this file: fn={0}", ffn);
                    }
                    // After a normal save the entity's older files are removed, even when the
                    // write above was skipped; a forced save keeps them.
                    if (!force) 
                    {
                        if (!Context.Model.SIM.ConfigurationSettings.SaveChangesHistory) GarbageCollect(ffn, entity);
                    }
                }
                else
                {
                    // Reached when a file with this name already exists and force is false.
                    Log.Info($"Failed to save \"" + logText + "\" for " + kind + " \"" + entity.Title + "\"" + ", because save wasn't required.", Array.Empty<object>());
                }
            }
            catch (Exception ex)
            {
                // Any failure in serializing, writing, indexing, publishing or cleanup is logged
                // here and not rethrown.
                string message = "Exception in: SaveEntity(), exception message: " + ex.Message;
                Log.Exception(message, ex);
            }
        }

        #endregion StorageProvider implementation
        // ----------------------
        // ----------------------
        #region Watcher
        // ----------------------
        public void InitWatcher()
        {
            // Watching starts only for a non-empty, existing base folder; otherwise Watcher stays
            // null.
            if (!string.IsNullOrEmpty(BaseFolder))
            {
                if (System.IO.Directory.Exists(BaseFolder))
                {
                    // The filter is the same pattern used for the plain entity group in
                    // LoadAllStorageRecordKeys.
                    Watcher = new FileSystemWatcher(BaseFolder, "e.???.????????-????-????-????-????????????.???????,???????,??????,??????.????????????????????.jsn");
                    Watcher.IncludeSubdirectories = true;
                    // FileName reports creations and renames, while LastWrite reports content
                    // changes.
                    Watcher.NotifyFilter = NotifyFilters.FileName
                         | NotifyFilters.LastWrite;
                    // Add event handlers.
                    Watcher.Changed += OnWatcherChanged;
                    // Creation and change share one handler and both reload the file; renames go
                    // to a handler that only logs.
                    Watcher.Created += OnWatcherChanged;
                    Watcher.Renamed += OnWatcherRenamed;
                    // Begin watching.
                    Watcher.EnableRaisingEvents = true;
                }
            }

        }
        // ----------------------
        // Define the event handlers.
        public void OnWatcherChanged(object sender, FileSystemEventArgs ea)
        {
            if (LogWatcher) Log.Debug("[Watcher] {0} [{1}]", ea.ChangeType, ea.FullPath);
            // ---
            string wfn = WatcherIgnoreFile.ToLower();
            string cfn = ea.FullPath.ToLower();
            if (wfn == cfn)
            {
                // ignored
                if (LogWatcher) Log.Debug("[Watcher] Ignored");
                return;
            }
            if (LogWatcher) Log.Debug("[Watcher] Update");
            // Loading is marshalled to the UI thread with notifications on and uses the
            // lower-cased path as the key; the result is not checked.
            ZALVIRIO.Platform.InvokeInUI(() => {
                bool loaded = LoadAndAddEntityFromStorageRecordKey(cfn, true);
            });
        }
        // ----------------------
        public void OnWatcherRenamed(object sender, RenamedEventArgs ea)
        {
            if (LogWatcher) Log.Debug("[Watcher] Renamed to [{1}]", ea.ChangeType, ea.FullPath);
        }
        // ----------------------
        public void DoneWatcher()
        {
            // Turns events off and drops the reference; when no watcher exists, only the ignore
            // path is cleared.
            if (Watcher != null)
            {
                Watcher.EnableRaisingEvents = false;
                Watcher = null;
            }
            // Once this is cleared, a later InitWatcher reacts to every matching file until the
            // next save sets it again.
            WatcherIgnoreFile = string.Empty;
        }
        #endregion Watcher
        // ----------------------

    }
}
