/*
 * Keeps entities as JSON strings under keys in a Redis instance rooted at a folder. Load checks
 * the folder, opens the instance, sorts every key into three lists by prefix and exact length, and
 * registers them with the storage context before calling the context's InitIndex. Entities are
 * then read by key on demand. SaveEntity serializes and normalizes an entity and writes it when
 * its key is absent or force is set. GetAllStorageRecords and ImportStorageRecords exchange
 * key/JSON pairs; import sets a flag after which key loading and SaveEntity do nothing.
 */
using Newtonsoft.Json;
using StackExchange.Redis;
using StackExchange.Redis.KeyspaceIsolation;
using ZALVIRIO.Constants;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Storage.Migration;
using ZALVIRIO.Storage.Redis;

namespace ZALVIRIO.Storage;

public class NextStorageProvider : IStorageProvider
{
    private readonly string _baseFolder;
    /// <summary>
    /// Null until PrepareDbEnvironment runs from Load or GetAllStorageRecords; the key and record
    /// readers dereference it without a null check, so one of those must run first.
    /// </summary>
    private RedisInstance _instance;

    public NextStorageProvider(string spaceFolder)
    {
        _baseFolder = spaceFolder;
    }

    public IStorageContext Context { get; set; }
    public bool IsFolderBased => true;
    public string? StorePath => _baseFolder;

    public void Purge(IEntity entity, string dataFile)
    {
    }

    /// <summary>
    /// Together with the next two lists, filled only by LoadKeysFromStore, which clears all three
    /// before each reload.
    /// </summary>
    private readonly List<string> _appSourceBoundListEntityStorageRecords = new();
    private readonly List<string> _listEntityStorageRecords = new();
    private readonly List<string> _entityStorageRecords = new();

    private void PrepareDbEnvironment()
    {
        _instance = RedisEnvironmentManagement.CreateRedisInstance(StorePath!, UseTerminalLogging,
            UseTerminalLogging, NumberOfPingTriesDuringStartup);
    }

    public bool Exists => Directory.Exists(StorePath);

    internal bool IsSaveRequired { get; set; }
    public int NumberOfPingTriesDuringStartup { get; set; }

    /// <summary>
    /// Only the lengths of these templates are used, with each '?' counting as one character. The
    /// alist template is one character longer than the list template, and the list template is five
    /// longer than the plain one, so the three lengths differ.
    /// </summary>
    private int ALELength = "e.alist.???.????????-????-????-????-????????????.???????,???????,??????,??????.????????????????????.jsn".Length;
    private int LELength = "e.list.???.????????-????-????-????-????????????.???????,???????,??????,??????.????????????????????.jsn".Length;
    private int ELength = "e.???.????????-????-????-????-????????????.???????,???????,??????,??????.????????????????????.jsn".Length;

    /// <summary>
    /// Fills the three lists afresh from the store's keys; false when the keys can't be read.
    /// </summary>
    private bool LoadKeysFromStore(
        ICollection<string> appSourceBoundListEntityStorageRecords,
        List<string> listEntityStorageRecords, List<string> entityStorageRecords)
    {
        if (appSourceBoundListEntityStorageRecords == null)
            throw new ArgumentNullException(nameof(appSourceBoundListEntityStorageRecords));
        if (listEntityStorageRecords == null) throw new ArgumentNullException(nameof(listEntityStorageRecords));
        if (entityStorageRecords == null) throw new ArgumentNullException(nameof(entityStorageRecords));

        // During a migration session the lists are neither cleared nor refilled and keep whatever
        // an earlier call put in them.
        if (IsMigrationSession) return true;

        appSourceBoundListEntityStorageRecords.Clear();
        listEntityStorageRecords.Clear();
        entityStorageRecords.Clear();

        try
        {
            // All keys are read before any are classified, so a read failure leaves all three
            // lists empty and returns false.
            var k = _instance.GetAllKeys();

            foreach (RedisKey key in k)
            {
                string keyString = key.ToString();

                // The order of these tests matters: every list key also contains "e.", so the list
                // kinds must be tested first. Contains matches the prefix anywhere in the key, and
                // a key whose length fits no template goes into no list.
                if (keyString.Contains("e.alist") && keyString.Length.Equals(ALELength))
                {
                    appSourceBoundListEntityStorageRecords.Add(keyString);
                }
                else if (keyString.Contains("e.list") && keyString.Length.Equals(LELength))
                {
                    listEntityStorageRecords.Add(keyString);
                }
                else if (keyString.Contains("e.") && keyString.Length.Equals(ELength))
                {
                    entityStorageRecords.Add(keyString);
                }
            }
        }
        catch (Exception ex)
        {
            ZALVIRIO.Log.Exception(ex);
            return false;
        }

        return true;
    }

    private bool StorageRecordExists(string storageKey, EntityRef uid)
    {
        bool result;

        try
        {
            // An exception counts as "not found", which makes SaveEntity try to write.
            result = _instance.KeyExists(storageKey);
        }
        catch (Exception ex)
        {
            ZALVIRIO.Log.Exception(ex);
            result = false;
        }

        return result;
    }

    public void Close()
    {
        // The null-conditional call lets Close run even if Load never opened an instance.
        _instance?.Shutdown();
    }

    /// <summary>
    /// The empty default is overwritten by the out value that TryGetStorageRecord gives back.
    /// </summary>
    private bool TryLoadEntityJsonFromDb(string storageKey, out string sJson)
    {
        sJson = string.Empty;
        return _instance.TryGetStorageRecord(storageKey, out sJson);
    }

    private async Task<bool> InternalSaveStorageRecord(string recordName, string sJson)
    {
        bool result = false;
        try
        {
            // TryCreateStorageRecord is false when the key is taken, and then nothing is written.
            result = _instance.TryCreateStorageRecord(recordName, sJson);
        }
        catch (Exception ex)
        {
            ZALVIRIO.Log.Exception(ex);
        }

        return result;
    }

    /// <summary>
    /// InternalSaveStorageRecord contains no await, so its task is already complete and the write
    /// and log line finish before this method returns. The caller learns nothing of the outcome;
    /// only the log records it.
    /// </summary>
    private async void Save(string sJson, string recordKeyToCheck, EntityRef UID, string actionName, string entityKind,
        IEntity entity)
    {
        if (string.IsNullOrEmpty(sJson))
        {
            ZALVIRIO.Log.Debug("[Save Failed, JSON data empty] \"" + actionName + "\" for " + entityKind + " \"" + entity.Title + "\" fn={0}", recordKeyToCheck);
            return;
        }

        bool succeeded = await InternalSaveStorageRecord(recordKeyToCheck, sJson);

        if (succeeded)
        {
            ZALVIRIO.Log.Debug("[Save] \"" + actionName + "\" for " + entityKind + " \"" + entity.Title + "\" fn={0}", recordKeyToCheck);
        }
        else
        {
            ZALVIRIO.Log.Debug("[Save Failed] \"" + actionName + "\" for " + entityKind + " \"" + entity.Title + "\" fn={0}", recordKeyToCheck);
        }
    }

    public void Save()
    {
        
    }

    public bool Purge(string storageKey)
    {
        return false;
    }

    /// <summary>
    /// The order of steps is fixed: check the folder, open the instance, read and classify keys,
    /// hand the keys to the context, then call InitIndex.
    /// </summary>
    public bool Load()
    {
        // Load needs the base folder to exist.
        if (!Directory.Exists(this._baseFolder))
        {
            Log.Warning("Path not found: [{0}]", _baseFolder);
            return false;
        }

        // Opens a new instance on every call and replaces the field.
        PrepareDbEnvironment();

        if (!LoadKeysFromStore(
            _appSourceBoundListEntityStorageRecords, _listEntityStorageRecords, _entityStorageRecords))
            return false;

        Log.Verbose("lists={0}", _appSourceBoundListEntityStorageRecords.Count);
        Log.Verbose("lists={0}", _listEntityStorageRecords.Count);
        Log.Verbose("other entities={0}", _entityStorageRecords.Count);
        
         // Keys go to the context by kind: app-source lists first, then model lists, then plain
         // entities.
         BuildOctree(_appSourceBoundListEntityStorageRecords, _listEntityStorageRecords, _entityStorageRecords);

        Context.InitIndex();

        Log.Verbose("entities={0}", Context.Model.Entities.Count);

        return true;
    }

    private void BuildOctree(List<string> appSourceBoundListEntityStorageRecords,
        List<string> listEntityStorageRecords,
        List<string> entityStorageRecords)
    {
        foreach (string key in appSourceBoundListEntityStorageRecords)
        {
            Context.AddStorageRecordKeyToIndex(key, StorageRecordKinds.AppSourceList);
        }
        
        foreach (string key in listEntityStorageRecords)
        {
            Context.AddStorageRecordKeyToIndex(key, StorageRecordKinds.ModelList);
        }

        foreach (string key in entityStorageRecords)
        {
            Context.AddStorageRecordKeyToIndex(key, StorageRecordKinds.ModelEntity);
        }
    }

    public void LoadEntitiesByKeys(List<string> entitiesStorageKeys)
    {
        foreach (string item in entitiesStorageKeys)
        {
            try
            {
                
                var id = StorageHelper.GetIdFromStorageRecordKey(item)!;
                IEntity existingEntity = null;
                // A key is skipped only when the entity already in the model changed later than
                // the date encoded in the key. For example, a model entity changed at 10:05 with a
                // key dated 10:00 is skipped, while a key dated 10:05 is loaded again.
                if (Context.Model.TryGetValue(id, out existingEntity))
                {
                    if (existingEntity.TLChange >
                        StorageHelper.GetChangeDateFromStorageRecordKey(item))
                    {
                        continue;
                    }
                }

                LoadAndAddEntityFromStorageRecordKey(item, false);
            }
            catch (Exception ex)
            {
                // A failing key is logged and the loop goes on with the next one.
                ZALVIRIO.Log.Debug("[Load] fn={0}", item);
                Log.Exception(ex);
            }
        }
    }

    /// <summary>
    /// Returns false when the key can't be read, when AddEntity reports false, or when an exception
    /// is thrown.
    /// </summary>
    private bool LoadAndAddEntityFromStorageRecordKey(string recordKey, bool enableNotifications)
    {
        bool succeeded = false;

        try
        {
            string json = string.Empty;

            if (TryLoadEntityJsonFromDb(recordKey, out json))
            {
                succeeded = Context.AddEntity(json, enableNotifications);
            }
        }
        catch (Exception ex)
        {
            ZALVIRIO.Log.Exception("Storage Record: "+recordKey, ex);
        }

        return succeeded;
    }


    /// <summary>
    /// Returns null when the record can't be read or parsing throws.
    /// </summary>
    public IEntity LoadEntityByKey(string storageKey)
    {
        IEntity entity = null;

        try
        {
            string json = string.Empty;

            if (TryLoadEntityJsonFromDb(storageKey, out json))
            {
                entity = Context.LoadEntity(json);
            }
        }
        catch (Exception ex)
        {
            ZALVIRIO.Log.Exception("Storage Record: "+storageKey, ex);
        }

        return entity;
    }

    public string LoadEntityByKeyAsJson(string storageKey)
    {
        string json = string.Empty;

        // Has no try/catch, unlike LoadEntityByKey, so store errors reach the caller.
        TryLoadEntityJsonFromDb(storageKey, out json);

        return json;
    }


    public bool IsMigrationSession { get; private set; }
    public bool UseTerminalLogging { get; set; }

    public List<Tuple<string, string>> GetAllStorageRecords(IMigrationProvider migrationProv,
        string spaceName, ModelKind spaceKind, out bool succeeded)
    {
        succeeded = false;

        // Opens a fresh instance and reloads the key lists. If the keys can't be read, the method
        // returns an empty list with succeeded still false.
        PrepareDbEnvironment();

        if (!LoadKeysFromStore(_appSourceBoundListEntityStorageRecords, _listEntityStorageRecords, _entityStorageRecords))
            return new List<Tuple<string, string>>();

        // A copy, so the AddRange calls below leave the app-source list as it is.
        var list1 = new List<string>(_appSourceBoundListEntityStorageRecords);

        list1.AddRange(_listEntityStorageRecords);
        list1.AddRange(_entityStorageRecords);

        var records = new List<Tuple<string, string>>();

        int count = 0;
        int total = _appSourceBoundListEntityStorageRecords.Count + _listEntityStorageRecords.Count +
                    _entityStorageRecords.Count;
        int percent = 0;

        // Records come out in this order: app-source lists, then model lists, then entities. A key
        // whose JSON can't be read is left out, and succeeded is still set to true.
        foreach (string item in list1)
        {
            string json = string.Empty;

            count++;
            decimal percentage = (new decimal(100) / total) * count;
            percent = Convert.ToInt32(percentage);
            if (TryLoadEntityJsonFromDb(item, out json))
            {
                records.Add(new Tuple<string, string>(item, json));
            }
        }

        succeeded = true;

        return records;
    }


    public void ImportStorageRecords(List<Tuple<string, string>> storageRecords, IMigrationProvider migrationProv,
        string spaceName, ModelKind spaceKind, out bool succeeded)
    {
        // The flag is set before any input check, so even a null or empty import turns off
        // SaveEntity and key reloading on this provider.
        IsMigrationSession = true;
        succeeded = false;

        if (storageRecords == null)
        {
            migrationProv.ReportProgress(0, MigrationPhase.Export, this, spaceName, spaceKind, 211);
        }
        else if (storageRecords.Count == 0)
        {
            // An empty list reports full progress but leaves succeeded false.
            migrationProv.ReportProgress(100, MigrationPhase.Export, this, spaceName, spaceKind, 0);
        }
        else
        {
            int count = 0;
            int percent = 0;
            // This local shadows the field, so the instance opened here is separate from the one used
            // by Load and is shut down before returning, also when the import fails.
            RedisInstance _instance = null;
            try
            {
                // Logging is turned off in both positions, and 100 is passed where Load passes
                // NumberOfPingTriesDuringStartup.
                _instance = RedisEnvironmentManagement.CreateRedisInstance(StorePath!, false, false,
                    100);

                foreach (var record in storageRecords)
                {
                    count++;
                    // For example, with 3 records the progress is 33.33, 66.67 and 100, which
                    // Convert.ToInt32 rounds to 33, 67 and 100.
                    decimal percentage = (new decimal(100) / storageRecords.Count) * count;
                    percent = Convert.ToInt32(percentage);

                    // This runs outside the inner try, so a record with invalid JSON reaches the
                    // outer catch and ends the whole import with succeeded false.
                    string json = JsonFormatAsOneLine(record.Item2);

                    try
                    {
                        if (_instance.TryCreateStorageRecord(record.Item1, json))
                        {
                            migrationProv.ReportProgress(percent, MigrationPhase.Export, this, spaceName, spaceKind, 0);
                        }
                        else
                        {
                            // A refused write stops the import at once, leaving succeeded false
                            // and the records written so far in place.
                            migrationProv.ReportProgress(percent, MigrationPhase.Export, this, spaceName, spaceKind, 210);
                            _instance.Shutdown();
                            return;
                        }
                    }
                    catch (Exception recordEx)
                    {
                        // A store exception on one record is logged with its key and JSON, and the
                        // loop moves on to the next record.
                        Log.Error("Error happened while trying to migrate record {0}, containing {1}", record.Item1, record.Item2);
                        Log.Info("\n");
                        Log.Exception(recordEx);
                    }
                }

                succeeded = true;
                _instance.Shutdown();
            }
            catch (Exception ex)
            {
                _instance?.Shutdown();
                Log.Exception(ex);
                succeeded = false;
            }
        }
    }

    /// <summary>
    /// Unlike NormalizeJsonString, this keeps the property order and only strips whitespace and
    /// indentation.
    /// </summary>
    private static string JsonFormatAsOneLine(string json)
    {
        object? obj = JsonConvert.DeserializeObject(json);

        return JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None);
    }

    public void UpdateUIdForEntity(IEntity entity, EntityRef uid)
    {
        
    }

    public void SaveEntity(IEntity entity, SemanticActionKinds semanticAction, bool force)
    {
        if (IsMigrationSession) return;

        string semanticKind = Kinds.GetKindDisplayNameSingular(entity.Kind);

        string semanticActionDesc = "";
        semanticActionDesc = semanticAction.GetDescription();
        string semanticActionV = string.Empty;

        // For example, an entity changed today at 14:30 gives "<description> at 14:30"; an entity
        // changed on any other day gives "<description> on" followed by its short date.
        if (entity.TLChange.ToLocalTime().Date == DateTime.Today.ToLocalTime().Date)
        {
            semanticActionV = semanticActionDesc + " at " + entity.TLChange.ToShortTimeString();
        }
        else
        {
            semanticActionV = semanticActionDesc + " on " + entity.TLChange.ToShortDateString();
        }

        // The action is set before serializing, so the JSON is produced after this change.
        entity.SemanticAction = semanticAction;

        try
        {
            string sJson = JsonConvert.SerializeObject(entity);

            // Normalizing sorts properties and writes one line, so equal entities give identical
            // strings.
            sJson = JsonUtility.NormalizeJsonString(sJson, Newtonsoft.Json.Formatting.None);

            string storageKeyWithoutUID = StorageHelper.GetEntityStorageRecordKeyWithoutUID(entity)!; 

            bool saveRequired = false;

            // A write is attempted when the key is missing or when force is set.
            if (!StorageRecordExists(storageKeyWithoutUID, Context.Model.UID)) saveRequired = true;

            if (force) saveRequired = true;

            if (saveRequired)
            {
                Save(sJson, storageKeyWithoutUID, Context.Model.UID, semanticActionV, semanticKind, entity);

                var dbType = StorageRecordKinds.ModelEntity;

                if (entity.IsAppSourceBoundList) dbType = StorageRecordKinds.AppSourceList;
                // This test runs after the app-source test, so an entity with both flags is
                // indexed as ModelList.
                if (entity.IsList) dbType = StorageRecordKinds.ModelList;

                Context.AddStorageRecordKeyToIndex(storageKeyWithoutUID, dbType);

                int l = storageKeyWithoutUID.Length;

                switch (dbType)
                {
                    case StorageRecordKinds.AppSourceList:
                        ZALVIRIO.Log.Info("Length: " + l);
                        break;
                    case StorageRecordKinds.ModelList:
                        ZALVIRIO.Log.Info("Length: " + l);
                        break;
                    case StorageRecordKinds.ModelEntity:
                        ZALVIRIO.Log.Info("Length: " + l);
                        break;
                }


                // Publishing happens only on the write path, after the key has been added to the
                // index.
                Context.Model.SIM.SemanticPipelineProcessor.Publish(entity, "/ActivityHistory/SemanticActionEntries/", "Redis Storage Provider");
            }
            else
            {
                Log.Info("Failed to save \"" + semanticActionV + "\" for " + semanticKind + " \"" + entity.Title + "\"" +
                         ", because save wasn't required.");
            }
        }
        catch (Exception ex)
        {
            // Errors from serializing, key building, indexing or publishing are logged and not
            // rethrown.
            string message = "Exception in: SaveEntity()" + ", exception message: " +
                             ex.Message;
            Log.Exception(message, ex);
            
        }
    }
}
