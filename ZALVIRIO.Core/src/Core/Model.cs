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
            VisualClusters.CollectionChanged += (s, e) =>
            {
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    OnVisualClusterCreated?.Invoke(this, EventArgs.Empty);
                else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                    OnVisualClusterDeleted?.Invoke(this, EventArgs.Empty);
            };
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
        public bool IsAppSpace => ModelKind == ModelKind.AppSpace || ModelKind == ModelKind.ZSpace;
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

        // What the main view listens to and sets.
        public event Action<IEntity, EventArgs> OnEntityAdded;
        public event Action<IEntity, EventArgs> OnEntityDeleted;
        public event Action<IEntity, EventArgs> OnEntityPositionChanged;
        public event EventHandler OnVisualClusterCreated;
        public event EventHandler OnVisualClusterDeleted;
        /// <summary>Hears of each change of an entity's property while FireChanged is set.</summary>
        public Action<IEntity, string> EntityChanged { get; set; }
        /// <summary>Hears of the changes that reach the model from its storage, made by others.</summary>
        public Action<Notification> OnNotify { get; set; }
        public bool FireChanged { get; set; } = true;
        /// <summary>The level of detail the model is shown at: the canvas' scale.</summary>
        public double Lod { get; set; } = 1.0;
        private string _message;
        /// <summary>What the view tells the user about the model, and the entity it is about.</summary>
        public string Message { get => _message; set => SetProperty(value, ref _message); }
        public IEntity MessageEntity { get; set; }
        public List<IEntity> KnownEntities => Entities.Where(e => e.IsKnown).ToList();
        private ZALVIRIO.Semantic.Spatial.Collections.SpatialRelationalObservableCollection<RelationData> _relationships;
        /// <summary>The links between the model's entities, for the canvas that draws them.</summary>
        public ZALVIRIO.Semantic.Spatial.Collections.SpatialRelationalObservableCollection<RelationData> Relationships => _relationships ??= new ZALVIRIO.Semantic.Spatial.Collections.SpatialRelationalObservableCollection<RelationData>(this);

        /// <summary>Reads the model's records from its storage, then its visual clusters from what was read.</summary>
        public bool Load()
        {
            bool loaded = StorageContext?.Load() ?? false;
            // The store stamps the time of loading; the space was last saved when its newest entity was.
            DTLastSave = Entities.Select(e => e.TLChange).DefaultIfEmpty().Max();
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
            if (added)
                OnEntityAdded?.Invoke(entity, EventArgs.Empty);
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
            entity.PropertyChanged += (s, e) =>
            {
                if (FireChanged)
                    EntityChanged?.Invoke(entity, e.PropertyName);
                // A filter shows or hides the entity without saving it.
                if (e.PropertyName == nameof(IEntity.ShowInSpace))
                    Entities.NotifyQueryInvalidated();
            };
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
            // The canvas is bound to the entities, so they change on the thread of the dispatcher that is given.
            Action add = () => { if (save) Add(entity); else AddToCollections(entity); };
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke((Delegate)add);
            else
                add();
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
                {
                    known.Changed(nameof(IEntity.ZPos));
                    Notify(known);
                }
                return true;
            }
            bool added = AddToCollections(loaded);
            if (added && enableNotifications)
                Notify(loaded);
            return added;
        }

        private void Notify(IEntity entity)
            => OnNotify?.Invoke(new Notification(entity.Title, entity.Id, BaseFolder, entity.Id, entity.SemanticAction)
            {
                UIdOwner = ((ITimelined)entity).UIdOwner?.EntityId,
                UIdChanger = entity.UIdChanger?.EntityId
            });

        /// <summary>A stored version of an entity, read apart from the model.</summary>
        public IEntity LoadEntityJson(string entityJson)
        {
            var entity = JsonConvert.DeserializeObject<Entity>(entityJson);
            if (entity != null)
                entity.ModelContext = this;
            return entity;
        }

        /// <summary>The entities whose place holds the point; with onlyLive, those that are live alone.</summary>
        public List<IEntity> GetEntitiesAt(Point point, bool onlyLive = true)
            => Entities.Where(e => (!onlyLive || e.IsLive) && e.IsRenderable && e.ZPos.Contains(point)).ToList();

        /// <summary>The folder of the sync service (Dropbox) that holds this space's folder, or none.</summary>
        public string GetSyncRootFolder()
            => ZALVIRIO.Sync.Providers.Files.DropboxFileSyncProvider.TryGetSyncRoot(out var root) && !string.IsNullOrEmpty(root)
               && (BaseFolder ?? string.Empty).StartsWith(root, StringComparison.OrdinalIgnoreCase) ? root : string.Empty;

        /// <summary>A list that an app's account fills (a linked folder, say), holding the given entities.</summary>
        public IEntity CreateAppSourceBoundList(string title, string kind, Rect position, DateTime created, List<IEntity> entities, string id, string accountId)
        {
            var list = new Entity(id, title, created, position, kind) { IsAppSourceBoundList = true, AppId = accountId, UIdOwner = UID, UIdChanger = UID };
            Add(list);
            TryAddEntitiesToAppSourceBoundList(list, entities, true);
            return list;
        }

        /// <summary>Takes the entity out of the list (or app-source-bound list) and saves it.</summary>
        public bool TryRemoveEntityFromList(IEntity list, IEntity entity)
        {
            bool removed = false;
            if (list == null || entity == null)
                return false;
            if (entity.HoldingListId == list.Id)
            {
                Lists.FirstOrDefault(l => l.ListEntity.Id == list.Id)?.Entities.Remove(entity);
                entity.HoldingListId = null;
                removed = true;
            }
            if (entity.HoldingAppSourceBoundListId == list.Id)
            {
                AppSourceBoundLists.FirstOrDefault(l => l.ListEntity.Id == list.Id)?.Entities.Remove(entity);
                entity.HoldingAppSourceBoundListId = null;
                removed = true;
            }
            if (removed)
                entity.SaveChanges(SemanticActionKinds.Update);
            return removed;
        }

        /// <summary>Puts the entity at its new place in the spatial index.</summary>
        public bool TryUpdateSpatialIndex(IEntity entity)
        {
            Entities.Reindex(entity);
            OnEntityPositionChanged?.Invoke(entity, EventArgs.Empty);
            return true;
        }

        public bool TryUpdateVisualClustersIndex(IEntity entity) => VisualClustersIndexer.TryUpdateIndex(entity);

        public bool TryUpdateVisualClustersIndex(List<IEntity> entities) => VisualClustersIndexer.TryUpdateIndex(entities);

        public bool TryGetVisualCluster(IEntity entity, out VisualCluster visualCluster) => VisualClustersIndexer.TryGetVisualCluster(entity, out visualCluster);

        private string LastUserPositionPath => string.IsNullOrEmpty(BaseFolder) ? null : System.IO.Path.Combine(BaseFolder, "LastUserPosition.json");

        private class UserPosition
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Scale { get; set; }
            public double[] Viewbox { get; set; }
        }

        /// <summary>Where the user last looked in this space: the center, the scale and the part of the space seen.</summary>
        public bool TryGetLastUserPosition(out Point center, out double scale, out Rect viewbox)
        {
            center = default; scale = 1; viewbox = Rect.Empty;
            try
            {
                if (LastUserPositionPath == null || !System.IO.File.Exists(LastUserPositionPath))
                    return false;
                var position = JsonConvert.DeserializeObject<UserPosition>(System.IO.File.ReadAllText(LastUserPositionPath));
                center = new Point(position.X, position.Y); scale = position.Scale;
                viewbox = position.Viewbox?.Length == 4 ? new Rect(position.Viewbox[0], position.Viewbox[1], position.Viewbox[2], position.Viewbox[3]) : Rect.Empty;
                return scale > 0;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public bool TrySaveLastUserPosition(Point center, Rect viewbox, double scale, SemanticActionKinds action)
        {
            try
            {
                if (LastUserPositionPath == null)
                    return false;
                System.IO.Directory.CreateDirectory(BaseFolder);
                var position = new UserPosition { X = center.X, Y = center.Y, Scale = scale, Viewbox = viewbox.IsEmpty ? null : new[] { viewbox.X, viewbox.Y, viewbox.Width, viewbox.Height } };
                System.IO.File.WriteAllText(LastUserPositionPath, JsonConvert.SerializeObject(position));
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>Marks the entity as found by the search, or not.</summary>
        public bool TrySetEntityAsSearchResult(IEntity entity, bool isSearchResult)
        {
            if (!(entity is Entity e))
                return false;
            e.IsSearchResult = isSearchResult;
            return true;
        }

        /// <summary>Marks the entity as one the user is at work on, or not.</summary>
        public bool TryHighlightEntityAsActivity(IEntity entity, bool isActivity)
        {
            if (!(entity is Entity e))
                return false;
            e.IsActivityHighlighted = isActivity;
            return true;
        }

        public void ClearSearchResultsHighlight()
        {
            foreach (var entity in Entities.OfType<Entity>().Where(e => e.IsSearchResult))
                entity.IsSearchResult = false;
        }

        /// <summary>The view is done with the model: what it holds is written out.</summary>
        public void Done() => Save(true);

        /// <summary>Has the storage write out what it holds; the entities themselves are saved as they change.</summary>
        public void Save(bool force) => StorageContext?.StorageProvider?.Save();

        public void Save(IEntity entity, SemanticActionKinds semanticAction, bool force)
        {
            StorageContext?.SaveEntity(entity, semanticAction, force);
            DTLastSave = DateTime.UtcNow;
            if (!entity.IsLive)
                OnEntityDeleted?.Invoke(entity, EventArgs.Empty);
            // A move is saved as Forward: the entity is found at its new place from then on.
            if ((semanticAction & SemanticActionKinds.Forward) != 0)
                TryUpdateSpatialIndex(entity);
            // The indexer saves what it found with these two actions; those saves need no new indexing and show
            // nothing new. Any other save may show or hide the entity (unpinned, hidden, deleted, put in a list) or a link.
            if ((semanticAction & (SemanticActionKinds.TextExtractionPipelineCompleted | SemanticActionKinds.TextExtractionPipelineFailed)) == 0)
            {
                (SIM as SystemInformationModel)?.FullTextSearchIndexer?.TryUpdateIndex(entity);
                Entities.NotifyQueryInvalidated();
                _relationships?.NotifyQueryInvalidated();
            }
        }
    }
}
