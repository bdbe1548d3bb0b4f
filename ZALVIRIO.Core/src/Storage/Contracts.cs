using System;
using System.Collections.Generic;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Storage.Migration;

namespace ZALVIRIO.Storage
{
    /// <summary>What a storage record holds; each role goes by the names the storage parts give it.</summary>
    public enum StorageRecordKinds
    {
        ModelEntity,
        /// <summary>
        /// Aliases share the value of the member above, so a switch case on ModelEntity also
        /// matches Entity.
        /// </summary>
        Entity = ModelEntity,
        ModelCatalog,
        /// <summary>
        /// List and ModelList are the same value as ModelCatalog and are handled wherever
        /// ModelCatalog is.
        /// </summary>
        List = ModelCatalog,
        ModelList = ModelCatalog,
        ApplicationSource,
        /// <summary>
        /// AppSourceBoundList and AppSourceList are the same value as ApplicationSource.
        /// </summary>
        AppSourceBoundList = ApplicationSource,
        AppSourceList = ApplicationSource
    }

    /// <summary>A model's index of storage records, which loads the model from its storage provider.</summary>
    public interface IStorageContext
    {
        IModel Model { get; set; }
        IStorageProvider StorageProvider { get; }
        bool Load();
        void SaveEntity(IEntity entity, SemanticActionKinds semanticAction, bool force);
        void Close();
        void InitIndex();
        /// <summary>
        /// The key is read for the id, semantic action, change time and area, and the kind decides
        /// how the record is flagged.
        /// </summary>
        void AddStorageRecordKeyToIndex(string recordKey, StorageRecordKinds recordKind);
        bool AddEntity(string entityJson, bool enableNotifications);
        IEntity LoadEntity(string entityJson);
    }

    /// <summary>Where a model's entities are stored, one record per saved version.</summary>
    public interface IStorageProvider
    {
        IStorageContext Context { get; set; }
        bool IsFolderBased { get; }
        string StorePath { get; }
        bool Exists { get; }
        bool Load();
        void Save();
        void Close();
        void SaveEntity(IEntity entity, SemanticActionKinds semanticAction, bool force);
        void Purge(IEntity entity, string dataFile);
        void LoadEntitiesByKeys(List<string> entitiesStorageKeys);
        IEntity LoadEntityByKey(string recordKey);
        void UpdateUIdForEntity(IEntity entity, EntityRef uid);
        /// <summary>
        /// Whether the export worked comes back through succeeded, apart from the returned list.
        /// </summary>
        List<Tuple<string, string>> GetAllStorageRecords(IMigrationProvider migrationProv, string spaceName, ModelKind spaceKind, out bool succeeded);
        void ImportStorageRecords(List<Tuple<string, string>> storageRecords, IMigrationProvider migrationProv, string spaceName, ModelKind spaceKind, out bool succeeded);
    }
}

namespace ZALVIRIO.Storage.Migration
{
    public enum MigrationPhase { CreateMigrationDiff, Export, ExportingData, ImportingData }

    public interface IMigrationProvider
    {
        /// <summary>
        /// errorCode stays 0 unless a caller passes one.
        /// </summary>
        void ReportProgress(int progress, MigrationPhase phase, IStorageProvider provider, string spaceName, ModelKind spaceKind, int errorCode = 0);
    }
}
