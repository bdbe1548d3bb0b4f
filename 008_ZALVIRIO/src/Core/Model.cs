using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Semantic.Spatial.Collections;
using System.Windows;
using Newtonsoft.Json;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Semantic.Spatial.Indexing;
using ZALVIRIO.Storage;

namespace ZALVIRIO.Core
{
    /// <summary>
    /// A space: its entities, indexed by id and by place, loaded from and saved to its storage provider
    /// through its storage context.
    /// </summary>
    public class Model : BasePropertyChanged, IModel
    {
        private string _title;

        public Model(ISystemInformationModel sim, ModelConfiguration configuration, ModelKind modelKind)
        {
            SIM = sim;
            ModelKind = modelKind;
            Configuration = configuration;
            if (configuration?.StorageProvider != null)
                StorageContext = new StorageContext(configuration.StorageProvider, this);
            VisualClustersIndexer = new VisualClustersIndexer(new VisualClustersIndexerConfiguration
            {
                Model = this,
                UID = CurrentModelContext.UID,
                MetaspaceEpsilon = 400,
                ProjectSpaceEpsilon = 300,
                MidEpsilon = 450,
                BigEpsilon = 600
            });
        }

        public string Id { get; set; }
        public string Title { get => _title; set => SetProperty(value, ref _title); }
        public EntityRef UID { get; set; }
        public ModelKind ModelKind { get; set; }
        public ModelConfiguration Configuration { get; }
        public IStorageContext StorageContext { get; internal set; }
        public ISystemInformationModel SIM { get; }
        public IEntity SpaceEntity { get; set; }
        public DateTime DTLastSave { get; set; }

        public bool IsRoot => ModelKind == ModelKind.MetaSpace;
        public bool IsAppSpace => ModelKind == ModelKind.AppSpace;
        public string BaseFolder => Configuration?.StorageProvider?.StorePath;

        public SpatialRangeObservableCollection<IEntity> Entities { get; } = new SpatialRangeObservableCollection<IEntity>();
        public Dictionary<string, IEntity> LookupIdEntity { get; } = new Dictionary<string, IEntity>();
        public List<IEntityList> Lists { get; } = new List<IEntityList>();
        IEnumerable<IEntityList> IModel.Lists => Lists;
        public List<IAppSourceBoundList> AppSourceBoundLists { get; } = new List<IAppSourceBoundList>();
        IEnumerable<IAppSourceBoundList> IModel.AppSourceBoundLists => AppSourceBoundLists;

        public VisualClustersIndexer VisualClustersIndexer { get; }
        public ObservableCollection<VisualCluster> VisualClusters => VisualClustersIndexer.VisualClusters;

        public event Action<IEntity, EventArgs> OnEntityAddedToVisualCluster;
        public event Action<IEntity, EventArgs> OnEntityRemovedFromVisualCluster;

        /// <summary>Reads the model's records from its storage, then its visual clusters from what was read.</summary>
        public bool Load()
        {
            bool loaded = StorageContext?.Load() ?? false;
            VisualClustersIndexer.TryReadIndex();
            return loaded;
        }

        /// <summary>
        /// Adds the entity to the model, unless it is there already, and saves it. A new file entity is
        /// published on "/Incoming/Files/Generic/", where the processors take it up.
        /// </summary>
        public void Add(IEntity entity)
        {
            bool added = AddToCollections(entity);
            entity.SaveChanges(SemanticActionKinds.Create);
            if (added && entity.Kind == "DalviRia.Kinds.File")
                SIM?.SemanticPipelineProcessor?.Publish(entity, "/Incoming/Files/Generic/", "Model");
        }

        /// <summary>Relates the target to the source: the target receives the reference.</summary>
        public bool AddRelatedEntity(IEntity source, IEntity target, string relation, string userId, bool isDirected, bool isPredicted, double confidence)
            => target.AddRelatedEntity(source, relation, userId, isDirected, isPredicted, confidence);

        internal bool AddToCollections(IEntity entity)
        {
            if (entity == null || string.IsNullOrEmpty(entity.Id) || LookupIdEntity.ContainsKey(entity.Id))
                return false;
            entity.ModelContext = this;
            entity.Index = Entities.Count;
            LookupIdEntity.Add(entity.Id, entity);
            Entities.Add(entity);
            if (entity.IsList)
            {
                var list = new EntityList { ListEntity = entity };
                list.Entities.AddRange(Entities.Where(e => e.HoldingListId == entity.Id));
                Lists.Add(list);
            }
            if (entity.IsPartOfList)
                Lists.FirstOrDefault(l => l.ListEntity.Id == entity.HoldingListId)?.Entities.Add(entity);
            if (entity.IsAppSourceBoundList)
            {
                var list = new AppSourceBoundList { ListEntity = entity };
                list.Entities.AddRange(Entities.Where(e => e.HoldingAppSourceBoundListId == entity.Id));
                AppSourceBoundLists.Add(list);
            }
            if (entity.IsPartOfAppSourceBoundList)
                AppSourceBoundLists.FirstOrDefault(l => l.ListEntity.Id == entity.HoldingAppSourceBoundListId)?.Entities.Add(entity);
            return true;
        }

        /// <summary>
        /// A file entity that links to the file (its path taken relative to the app's root folder when one is given),
        /// owned by the account's app, put in the list when asked to, and saved when asked to. With skipIfLinked, a
        /// live entity that already links the file is returned instead.
        /// </summary>
        public IEntity AddEntityLinkToFile(string path, string title, string appRootFolder, IAppAccount account, Rect position, System.Windows.Threading.Dispatcher dispatcher,
            IEntity list, bool isToBeIncludedIntoList, bool isNotInSpace, bool save, bool skipIfLinked = false)
        {
            string uri = !string.IsNullOrEmpty(appRootFolder) && path.StartsWith(appRootFolder, StringComparison.OrdinalIgnoreCase) ? path.Substring(appRootFolder.Length).TrimStart('\\', '/') : path;
            if (skipIfLinked)
            {
                var linked = Entities.FirstOrDefault(e => e.IsLive && e.Kind == "DalviRia.Kinds.File" && e.Uri == uri);
                if (linked != null)
                    return linked;
            }
            var entity = new Entity(Guid.NewGuid().ToString(), title, DateTime.UtcNow, position, "DalviRia.Kinds.File")
            {
                Uri = uri,
                AppId = account?.AccountId,
                IsNotInSpace = isNotInSpace
            };
            entity.InitProps();
            if (!string.IsNullOrEmpty(appRootFolder))
                entity.Props.AppRootFolder = appRootFolder;
            if (list != null && isToBeIncludedIntoList)
            {
                if (list.IsAppSourceBoundList)
                    entity.HoldingAppSourceBoundListId = list.Id;
                else
                    entity.HoldingListId = list.Id;
            }
            if (save)
                Add(entity);
            else
                AddToCollections(entity);
            return entity;
        }

        public bool TryAddEntityToAppSourceBoundList(IEntity list, IEntity entity, bool save = false)
            => TryAddEntitiesToAppSourceBoundList(list, new List<IEntity> { entity }, save);

        /// <summary>Puts the entities in the app-source-bound list (a list entity of the model), saving them when asked to.</summary>
        public bool TryAddEntitiesToAppSourceBoundList(IEntity list, List<IEntity> entities, bool save)
        {
            var boundList = AppSourceBoundLists.FirstOrDefault(l => l.ListEntity.Id == list?.Id);
            if (boundList == null)
                return false;
            foreach (var entity in entities.Where(e => e != null))
            {
                entity.HoldingAppSourceBoundListId = list.Id;
                if (!boundList.Entities.Contains(entity))
                    boundList.Entities.Add(entity);
                if (save)
                    entity.SaveChanges(SemanticActionKinds.UpdateRelationships);
            }
            return true;
        }

        /// <summary>Puts the entities in the list (a list entity of the model) and saves them.</summary>
        public bool TryAddEntitiesToList(IEntity list, List<IEntity> entities)
        {
            var entityList = Lists.FirstOrDefault(l => l.ListEntity.Id == list?.Id);
            if (entityList == null)
                return false;
            foreach (var entity in entities.Where(e => e != null))
            {
                entity.HoldingListId = list.Id;
                if (!entityList.Entities.Contains(entity))
                    entityList.Entities.Add(entity);
                entity.SaveChanges(SemanticActionKinds.UpdateRelationships);
            }
            return true;
        }

        public IEntity GetEntityById(string id) => id != null && LookupIdEntity.TryGetValue(id, out var entity) ? entity : null;

        public bool ContainsEntityWithId(string id) => GetEntityById(id) != null;

        /// <summary>Whether a live entity of the model links to that Uri, whatever the case.</summary>
        public bool ContainsKeyInLookupUriEntity(string uri) => Entities.Any(e => e.IsLive && string.Equals(e.Uri, uri, StringComparison.OrdinalIgnoreCase));

        public bool TryGetValue(string id, out IEntity entity)
        {
            entity = GetEntityById(id);
            return entity != null;
        }

        public bool TryResolve(string id, out IEntity entity) => TryGetValue(id, out entity);

        public void NotifyEntityAddedToVisualCluster(IEntity entity, VisualCluster visualCluster) => OnEntityAddedToVisualCluster?.Invoke(entity, EventArgs.Empty);

        public void NotifyEntityRemovedFromVisualCluster(IEntity entity, VisualCluster visualCluster) => OnEntityRemovedFromVisualCluster?.Invoke(entity, EventArgs.Empty);

        /// <summary>
        /// Takes a stored version of an entity into the model: a new entity is added, a known one takes the
        /// stored values unless it has changed since. True when the model changed.
        /// </summary>
        public bool LoadEntityJson(string entityJson, bool enableNotifications)
        {
            var loaded = JsonConvert.DeserializeObject<Entity>(entityJson);
            if (loaded?.Id == null)
                return false;
            if (LookupIdEntity.TryGetValue(loaded.Id, out var known))
            {
                if (known.TLChange >= loaded.TLChange)
                    return false;
                JsonConvert.PopulateObject(entityJson, known, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                if (enableNotifications)
                    known.Changed(nameof(IEntity.ZPos));
                return true;
            }
            return AddToCollections(loaded);
        }

        /// <summary>A stored version of an entity, read apart from the model.</summary>
        public IEntity LoadEntityJson(string entityJson)
        {
            var entity = JsonConvert.DeserializeObject<Entity>(entityJson);
            if (entity != null)
                entity.ModelContext = this;
            return entity;
        }

        /// <summary>Has the storage write out what it holds; the entities themselves are saved as they change.</summary>
        public void Save(bool force) => StorageContext?.StorageProvider?.Save();

        public void Save(IEntity entity, SemanticActionKinds semanticAction, bool force)
        {
            StorageContext?.SaveEntity(entity, semanticAction, force);
            DTLastSave = DateTime.UtcNow;
            // The indexer saves what it found with these two actions; those saves need no new indexing.
            if ((semanticAction & (SemanticActionKinds.TextExtractionPipelineCompleted | SemanticActionKinds.TextExtractionPipelineFailed)) == 0)
                (SIM as SystemInformationModel)?.FullTextSearchIndexer?.TryUpdateIndex(entity);
        }
    }
}
