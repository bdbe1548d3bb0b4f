using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Semantic.Spatial.Collections;
using Newtonsoft.Json;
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
            return true;
        }

        public IEntity GetEntityById(string id) => id != null && LookupIdEntity.TryGetValue(id, out var entity) ? entity : null;

        public bool ContainsEntityWithId(string id) => GetEntityById(id) != null;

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
