/*
 * Declares the core model contracts: entities (IEntity) kept in models (IModel), which the system
 * information model (ISystemInformationModel) lists, creates and resolves. It also covers lifetime
 * fields, properties, user actions, lists and the main view's selection. AppSpaceEntityStore shows
 * the path through them: it looks in Models for a space, creates one under RootModel when none
 * exists, makes entities with CreateEntity and adds them to the model. CurrentModelContext.UID is
 * static state shared by every caller, and it is read as the owner of new entities and the agent
 * of new links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Semantic.Spatial.Collections;
using System.Windows;
using ZALVIRIO.Collections.ObjectModel;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Semantic.Spatial;
using ZALVIRIO.Storage;

namespace ZALVIRIO.Core
{
    public interface ITimelined
    {
        /// <summary>
        /// These members mirror the Timelined class below, which supplies their initial values.
        /// </summary>
        DateTime TLBirth { get; set; }
        DateTime TLDeath { get; set; }
        EntityRef UIdOwner { get; set; }
        EntityRef UIdChanger { get; set; }
    }

    /// <summary>Something that lives from its birth to its death and knows who owns and who last changed it.</summary>
    public class Timelined : ITimelined
    {
        /// <summary>
        /// Each new instance is stamped with the UTC time of its construction; JSON that carries
        /// TLBirth replaces that value when loaded.
        /// </summary>
        public DateTime TLBirth { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// An instance starts with DateTime.MaxValue as its death time.
        /// </summary>
        public DateTime TLDeath { get; set; } = DateTime.MaxValue;
        public EntityRef UIdOwner { get; set; }
        public EntityRef UIdChanger { get; set; }
    }

    public interface ITemporal
    {
        string Id { get; }
        DateTime LastModifiedTime { get; }
        bool IsLive { get; }
    }

    public interface IUserAction
    {
        /// <summary>
        /// A string here, while Timelined and the models identify users with EntityRef.
        /// </summary>
        string UID { get; set; }
        DateTime LastModifiedTime { get; set; }
        SemanticActionKinds SemanticAction { get; set; }
        string StorageRecordKey { get; set; }
    }

    public class UserAction : IUserAction
    {
        public string UID { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public SemanticActionKinds SemanticAction { get; set; }
        public string StorageRecordKey { get; set; }
    }

    /// <summary>A property of an entity as the ontology names it, with how sure and how weighty it is.</summary>
    public class Property
    {
        public string Id { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// CreateProperty sets both this and Weight to 1.0, the same value AddRelatedEntity takes
        /// as its default confidence.
        /// </summary>
        public double Confidence { get; set; }
        public double Weight { get; set; }
        public bool IsLive { get; set; } = true;
    }

    /// <summary>
    /// IEntityList and IAppSourceBoundList declare the same members but are separate types, so an
    /// implementation of one cannot stand in for the other.
    /// </summary>
    public interface IEntityList
    {
        IEntity ListEntity { get; set; }
        IRangeObservableCollection<IEntity> Entities { get; set; }
    }

    public interface IAppSourceBoundList
    {
        IEntity ListEntity { get; set; }
        IRangeObservableCollection<IEntity> Entities { get; set; }
    }

    public interface IEntity : INotifyPropertyChanged
    {
        string Id { get; set; }
        string Title { get; set; }
        string Kind { get; set; }
        /// <summary>
        /// AppSpaceEntityStore.GetOrCreate matches an app space's live entities by this value, so
        /// it does not make a second entity for the same Uri.
        /// </summary>
        string Uri { get; set; }
        string AppId { get; set; }
        /// <summary>
        /// Read-only; the extraction processor ignores entities whose FullPath is null or empty.
        /// </summary>
        string FullPath { get; }
        Rect ZPos { get; set; }
        int Index { get; set; }
        /// <summary>
        /// Entities with IsLive set to false are passed over by the app-space lookup and by the
        /// extraction processor.
        /// </summary>
        bool IsLive { get; set; }
        bool IsRenderable { get; }
        bool IsList { get; set; }
        bool IsAppSourceBoundList { get; set; }
        DateTime TLChange { get; set; }
        SemanticActionKinds SemanticAction { get; set; }
        ZoomableSpaceTemplateShapes Shape { get; set; }
        IModel ModelContext { get; set; }
        IList<Property> Properties { get; set; }
        List<EntityRef> Related { get; set; }
        /// <summary>
        /// Dynamic, so its members are bound at run time; GetOrCreate calls InitProps before it
        /// writes Props.Description and Props.RelatedResourcesUrls.
        /// </summary>
        dynamic Props { get; set; }
        EntityRef UIdChanger { get; set; }
        string ClusterId { get; set; }
        string FullText { get; set; }
        string Checksum { get; set; }
        string HoldingListId { get; set; }
        IEntity HoldingList { get; }
        bool IsPartOfList { get; set; }
        bool IsHidden { get; set; }
        bool IsNotInSpace { get; set; }
        bool TopStatus { get; set; }
        bool CanBePartOfVisualCluster { get; }
        bool IsFullTextIndexable { get; }
        double Distance { get; set; }
        int RedCount { get; set; }
        int YellowCount { get; set; }
        int UnreadEmailCount { get; set; }
        int UnreadDocumentsCount { get; set; }
        bool IsFTIndexingRequired { get; set; }
        LinkedItemNetworkOperationStatus LinkedItemNetworkOperationStatus { get; set; }
        bool IsChanged { get; set; }
        bool UnreadStatus { get; set; }
        string HoldingAppSourceBoundListId { get; set; }
        bool IsPartOfAppSourceBoundList { get; set; }
        DateTime Created { get; set; }
        string Description { get; set; }
        double ZLod { get; set; }
        int ZIndex { get; set; }
        bool IsKnown { get; set; }
        bool IsTaggedAsImportant { get; set; }
        bool IsCluster { get; }
        bool ShowInSpace { get; set; }
        bool IsBeingResized { get; set; }
        bool IsStylusInputInProgress { get; set; }
        object Tag { get; set; }
        void Refresh();
        Dictionary<string, string> DefaultAppSourceBoundListsIds { get; set; }
        string SystemWideUniqueId { get; }
        bool IsLinkedItemNoLongerAvailable { get; set; }
        bool IsFileBacked { get; }
        string ThumbnailUri { get; set; }
        DateTime LastModified { get; set; }
        EntityRef UIdOwner { get; set; }
        DateTime TLBirth { get; set; }
        DateTime TLDeath { get; set; }
        T GetProp<T>(string name, T defaultValue);
        void AddTo(IModel model);
        void Delete();
        void Unpin();
        /// <summary>
        /// The extraction processor saves the source with UpdateRelationships only when this call
        /// returns true.
        /// </summary>
        bool AddRelatedEntity(IEntity target, string relation, string agentId = null, bool isDirected = false, bool isPredicted = false, double confidence = 1.0);
        /// <summary>
        /// Returns an IEntity, so the call can be chained.
        /// </summary>
        IEntity InitProps();
        void SaveChanges(SemanticActionKinds semanticAction);
        void Changed(string propertyName);
    }

    public interface IModel
    {
        string Id { get; set; }
        string Title { get; set; }
        EntityRef UID { get; set; }
        string BaseFolder { get; }
        ModelKind ModelKind { get; set; }
        bool IsRoot { get; }
        bool IsAppSpace { get; }
        IEntity SpaceEntity { get; set; }
        /// <summary>
        /// The entities of this model; app-space lookups scan it from start to end.
        /// </summary>
        SpatialRangeObservableCollection<IEntity> Entities { get; }
        ISystemInformationModel SIM { get; }
        IStorageContext StorageContext { get; }
        DateTime DTLastSave { get; set; }
        IEnumerable<IEntityList> Lists { get; }
        IEnumerable<IAppSourceBoundList> AppSourceBoundLists { get; }
        IEntity AddEntityLinkToFile(string path, string title, string appRootFolder, IAppAccount account, Rect position, System.Windows.Threading.Dispatcher dispatcher, IEntity list, bool isToBeIncludedIntoList, bool isNotInSpace, bool save, bool skipIfLinked = false);
        bool TryAddEntityToAppSourceBoundList(IEntity list, IEntity entity, bool save = false);
        bool TryAddEntitiesToAppSourceBoundList(IEntity list, List<IEntity> entities, bool save);
        bool TryAddEntitiesToList(IEntity list, List<IEntity> entities);
        bool TryRemoveEntityFromList(IEntity list, IEntity entity);
        bool TryGetVisualCluster(IEntity entity, out VisualCluster visualCluster);
        ZALVIRIO.Semantic.Spatial.Indexing.VisualClustersIndexer VisualClustersIndexer { get; }
        System.Collections.ObjectModel.ObservableCollection<VisualCluster> VisualClusters { get; }
        /// <summary>
        /// GetOrCreate wraps this call in Platform.InvokeInUI rather than calling it directly.
        /// </summary>
        void Add(IEntity entity);
        void Save(bool force);
        /// <summary>
        /// The model-level form of IEntity.AddRelatedEntity; it takes the source explicitly and
        /// gives none of its flags a default.
        /// </summary>
        bool AddRelatedEntity(IEntity source, IEntity target, string relation, string userId, bool isDirected, bool isPredicted, double confidence);
        IEntity GetEntityById(string id);
        bool ContainsEntityWithId(string id);
        bool ContainsKeyInLookupUriEntity(string uri);
        void NotifyEntityAddedToVisualCluster(IEntity entity, VisualCluster visualCluster);
        void NotifyEntityRemovedFromVisualCluster(IEntity entity, VisualCluster visualCluster);
        bool TryGetValue(string id, out IEntity entity);
        /// <summary>
        /// One of two overloads: this one reports success as a bool and takes a notifications
        /// switch, while the next returns the loaded entity.
        /// </summary>
        bool LoadEntityJson(string entityJson, bool enableNotifications);
        IEntity LoadEntityJson(string entityJson);
    }

    public interface ISystemInformationModel
    {
        System.Windows.Threading.Dispatcher Dispatcher { get; }
        IConfigurationSettings ConfigurationSettings { get; }
        ZALVIRIO.Plugins.ISemanticPipelineProcessor SemanticPipelineProcessor { get; }
        /// <summary>
        /// AppSpaceEntityStore adds a newly created space entity here before it loads a model for
        /// that entity with CreateAndLoadNewModel.
        /// </summary>
        IModel RootModel { get; }
        IModel CurrentModel { get; }
        /// <summary>
        /// AppSpaceEntityStore searches these for a ZSpace model whose space entity's Uri is the
        /// app's id.
        /// </summary>
        IEnumerable<IModel> Models { get; }
        List<ZALVIRIO.Core.Apps.AppEntityKindDefinition> AppEntityKindDefinitions { get; }
        event EventHandler OnAllProjectSpacesLoaded;
        event PropertyChangedEventHandler SystemPropertyChanged;
        string GetValidSpacePath(string folder, string title);
        bool FileShouldBeProcessed(string path);
        ZALVIRIO.Core.Scheduling.TaskSchedulerFactory GetTaskSchedulerFactory();
        void AddScheduledTask(ZALVIRIO.Core.Scheduling.ScheduledTask task);
        IEntity GetCurrentUserEntity();
        IEntity CreateEntity(IModel model);
        /// <summary>
        /// AppSpaceEntityStore passes the app's id string both as the source and as the accountId.
        /// </summary>
        IEntity CreateSpaceEntity(string title, string source, ModelKind modelKind, string accountId);
        IModel CreateAndLoadNewModel(IEntity spaceEntity);
        bool TryResolve(string entityId, string modelId, out IEntity entity);
        bool ContainsLinkToEntity(IEntity entity, string relation, IEntity linkedEntity, string userId, EntityFragmentState state);
    }

    /// <summary>What a model is stored with.</summary>
    public class ModelConfiguration
    {
        /// <summary>
        /// Pairs a model with the storage provider that keeps it.
        /// </summary>
        public IStorageProvider StorageProvider { get; set; }
    }

    /// <summary>The identity of the current user, which owns and changes what is made in this session.</summary>
    public static class CurrentModelContext
    {
        /// <summary>
        /// Static and shared by all callers; GetOrCreate copies it into each new entity's UIdOwner,
        /// and the extraction processor passes UID?.EntityId, which is null while UID is unset.
        /// </summary>
        public static EntityRef UID { get; set; }
    }
}

namespace ZALVIRIO.Core.Configuration
{
    public interface IConfiguration
    {
        IModel Model { get; set; }
        EntityRef UID { get; set; }
    }
}

namespace ZALVIRIO.WPF
{
    /// <summary>What plug-ins may ask of the program's main view.</summary>
    public interface IFrame
    {
        /// <summary>
        /// The entities selected in the main view, which plug-ins reach through
        /// ICallavioHost.Frame.
        /// </summary>
        List<ZALVIRIO.Core.IEntity> SelectedEntities { get; }
        void ClearEntitySelection();
    }
}
