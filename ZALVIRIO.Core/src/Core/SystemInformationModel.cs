using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Semantic.Processors;
using ZALVIRIO.Semantic.Text.Indexing;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Storage;

namespace ZALVIRIO.Core
{
    /// <summary>What the system information model is started with.</summary>
    public class SystemInformationModelConfiguration
    {
        public RootModelConfiguration RootModelConfiguration { get; set; }
        public IConfigurationSettings ConfigurationSettings { get; set; }
        public Dispatcher Dispatcher { get; set; }
    }

    /// <summary>
    /// The root of all the program knows: the settings, the models (the metaspace of all spaces, the spaces and
    /// the app spaces), the folders it keeps, the app registry and the plug-in host.
    /// </summary>
    public class SystemInformationModel : BasePropertyChanged, ISystemInformationModel
    {
        public const string SpaceKind = "DalviRia.Kinds.Space";
        public const string AppSpaceKind = "DalviRia.Kinds.AppSpace";

        public static SystemInformationModel Instance { get; private set; }

        public SystemInformationModel(SystemInformationModelConfiguration configuration)
        {
            Configuration = configuration;
            ConfigurationSettings = configuration.ConfigurationSettings;
            Dispatcher = configuration.Dispatcher;
            CurrentModelContext.UID = ConfigurationSettings?.UID;
            foreach (var folder in new[] { PluginsFolderPath, ThirdPartyPluginsFolderPath, PluginsSettingsFolder })
                Directory.CreateDirectory(folder);
            Instance = this;
        }

        public SystemInformationModelConfiguration Configuration { get; }
        public IConfigurationSettings ConfigurationSettings { get; }
        public Dispatcher Dispatcher { get; }

        /// <summary>The view that owns the model; its dispatcher is the UI's.</summary>
        public DispatcherObject Owner { get; set; }
        public ZALVIRIO.WPF.IFrame Frame { get; set; }

        /// <summary>Values plug-ins share for the session.</summary>
        public Dictionary<string, object> Session { get; } = new Dictionary<string, object>();
        public object HostDataContext => this;
        internal CallavioHost Host { get; private set; }

        /// <summary>The program's own plug-ins, beside the program.</summary>
        public string PluginsFolderPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
        public string ThirdPartyPluginsFolderPath => Path.Combine(ConfigurationManager.RootFolderPath, "Plugins");
        public string PluginsSettingsFolder => Path.Combine(ConfigurationManager.RootFolderPath, "PluginsSettings");

        /// <summary>The spaces and the app spaces; the root model is not one of them.</summary>
        public List<IModel> Models { get; } = new List<IModel>();
        IEnumerable<IModel> ISystemInformationModel.Models => Models;
        public IModel RootModel { get; private set; }
        private IEnumerable<IModel> ModelsAndRoot => RootModel == null ? Models : Models.Prepend(RootModel);

        private IModel _currentModel;
        /// <summary>The model the user is in; apps hear of a change through SystemPropertyChanged.</summary>
        public IModel CurrentModel
        {
            get => _currentModel;
            set
            {
                _currentModel = value;
                SystemPropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurrentModel)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler SystemPropertyChanged;

        /// <summary>A space was added to the models, or taken away.</summary>
        public event OnProjectSpaceChangedEventHandler OnProjectSpaceChanged;

        private readonly List<ZALVIRIO.Core.Scheduling.ScheduledTask> _scheduledTasks = new List<ZALVIRIO.Core.Scheduling.ScheduledTask>();

        public ZALVIRIO.Core.Scheduling.TaskSchedulerFactory GetTaskSchedulerFactory() => new ZALVIRIO.Core.Scheduling.TaskSchedulerFactory();

        /// <summary>Starts the task on the UI dispatcher; it runs until the scheduled tasks are stopped.</summary>
        public void AddScheduledTask(ZALVIRIO.Core.Scheduling.ScheduledTask task)
        {
            _scheduledTasks.Add(task);
            task.Start(Dispatcher);
        }

        public void StopScheduledTasksExecution() => _scheduledTasks.ForEach(t => t.Stop());

        public RootModelConfiguration GetRootModelConfig() => Configuration.RootModelConfiguration;

        public SemanticPipelineProcessor SemanticPipelineProcessor { get; private set; }
        ISemanticPipelineProcessor ISystemInformationModel.SemanticPipelineProcessor => SemanticPipelineProcessor;
        public FullTextSearchIndexer FullTextSearchIndexer { get; private set; }
        public OntologyGraph OntologyGraph { get; private set; }
        public List<AppEntityKindDefinition> AppEntityKindDefinitions => AppManager.Instance?.AppEntityKindDefinitions ?? new List<AppEntityKindDefinition>();

        /// <summary>
        /// Starts the semantic pipeline and the full-text indexer, then creates and loads the root model, the
        /// metaspace that holds the spaces.
        /// </summary>
        public void Init()
        {
            SemanticPipelineProcessor = new SemanticPipelineProcessor(Dispatcher, this);
            FullTextSearchIndexer = new FullTextSearchIndexer(new FullTextSearchIndexerConfiguration());
            FullTextSearchIndexer.Start();

            var root = new Model(this, Configuration.RootModelConfiguration, ModelKind.MetaSpace)
            {
                Id = Guid.Empty.ToString(),
                Title = "All Projects",
                UID = ConfigurationSettings?.UID
            };
            RootModel = CurrentModel = root;
            root.Load();
        }

        public void LoadAppSpaceModels() => LoadSpaceModels(AppSpaceKind);

        /// <summary>Loads the spaces of the root model, then tells the apps that all spaces are there.</summary>
        public void LoadChildProjectSpaceModels()
        {
            LoadSpaceModels(SpaceKind);
            OnAllProjectSpacesLoaded?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler OnAllProjectSpacesLoaded;

        private void LoadSpaceModels(string kind)
        {
            foreach (var spaceEntity in RootModel.Entities.Where(e => e.Kind == kind && e.IsLive).ToList())
                if (!Models.Any(m => m.Id == spaceEntity.Id))
                    CreateAndLoadNewModel(spaceEntity);
        }

        public void InitializeAppManager() => new AppManager().Init(this, ConfigurationSettings);

        /// <summary>Starts the plug-in host, which loads the kernel, app and processor plug-ins.</summary>
        public void InitSALSubsystem() => Host = new CallavioHost(ConfigurationSettings.AppMode, Frame);

        /// <summary>A new entity of a space: an entity of the root model that stands for the space and names its folder.</summary>
        public IEntity CreateSpaceEntity(string title, string source, ModelKind modelKind, string accountId)
        {
            var entity = new Entity(Guid.NewGuid().ToString(), title, DateTime.UtcNow, Rect.Empty, modelKind == ModelKind.Space ? SpaceKind : AppSpaceKind)
            {
                Uri = source,
                AppId = accountId
            };
            entity.InitProps();
            entity.Props.ModelKind = modelKind.ToString();
            entity.Props.SpaceFolder = Path.IsPathRooted(source ?? string.Empty)
                ? source
                : ConfigurationManager.GetValidSpacePath(Directory.CreateDirectory(Path.Combine(ConfigurationManager.RootFolderPath, "AppSpaces")).FullName, title);
            return entity;
        }

        /// <summary>Creates the model of a space entity, with a store of the root model's kind in the space's folder, and loads it.</summary>
        public IModel CreateAndLoadNewModel(IEntity spaceEntity)
        {
            string folder = spaceEntity.GetProp("SpaceFolder", spaceEntity.Uri);
            var modelKind = (ModelKind)Enum.Parse(typeof(ModelKind), spaceEntity.GetProp("ModelKind", spaceEntity.Kind == SpaceKind ? nameof(ModelKind.Space) : nameof(ModelKind.AppSpace)));
            Directory.CreateDirectory(folder);
            var provider = (IStorageProvider)Activator.CreateInstance(Configuration.RootModelConfiguration.StorageProvider.GetType(), folder);
            var configuration = new ModelConfiguration { StorageProvider = provider };
            Configuration.RootModelConfiguration.ModelsConfigurations.Add(configuration);
            var model = new Model(this, configuration, modelKind)
            {
                Id = spaceEntity.Id,
                Title = spaceEntity.Title,
                UID = ConfigurationSettings?.UID,
                SpaceEntity = spaceEntity
            };
            Models.Add(model);
            OnProjectSpaceChanged?.Invoke(this, new EntityEventArgs { Entity = spaceEntity, Action = EntityAction.Add });
            model.Load();
            return model;
        }

        /// <summary>A new entity of the model, owned by the current user; it is saved when it is added or changed.</summary>
        public IEntity CreateEntity(IModel model)
        {
            var entity = new Entity(Guid.NewGuid().ToString(), DateTime.UtcNow, Rect.Empty, null);
            (model as Model)?.AddToCollections(entity);
            return entity;
        }

        /// <summary>The current user's entity in the root model, or one that stands for the user when there is none yet.</summary>
        public IEntity GetCurrentUserEntity()
            => RootModel?.GetEntityById(CurrentModelContext.UID?.EntityId)
            ?? new Entity { Id = CurrentModelContext.UID?.EntityId ?? Guid.Empty.ToString(), Kind = "DalviRia.Kinds.UserIdentificator", Title = ConfigurationSettings?.UserTitle };

        /// <summary>Whether the linked entity holds a live reference of that relation and state to the entity.</summary>
        public bool ContainsLinkToEntity(IEntity entity, string relation, IEntity linkedEntity, string userId, EntityFragmentState state)
            => linkedEntity.Related.Any(r => r.EntityId == entity.Id && r.Relation == relation && r.State == state && r.IsLive());

        public bool TryResolve(EntityRef entityRef, out IEntity entity) => TryResolve(entityRef?.EntityId, entityRef?.ModelId, out entity);

        /// <summary>Whether a file is one of the user's own: not hidden or a system file, nor a temporary or shell file.</summary>
        public bool FileShouldBeProcessed(string path)
        {
            string name = Path.GetFileName(path ?? string.Empty);
            if (name.Length == 0 || name.StartsWith("~$") || name.StartsWith(".")
                || new[] { ".tmp", ".temp", ".lnk", ".partial", ".crdownload" }.Contains(Path.GetExtension(name).ToLowerInvariant())
                || new[] { "desktop.ini", "thumbs.db" }.Contains(name.ToLowerInvariant()))
                return false;
            return !File.Exists(path) || (File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System)) == 0;
        }

        public bool TryResolve(string entityId, string modelId, out IEntity entity)
        {
            entity = ModelsAndRoot.FirstOrDefault(m => m.Id == modelId)?.GetEntityById(entityId);
            return entity != null;
        }

        public string GetValidSpacePath(string folder, string title) => ConfigurationManager.GetValidSpacePath(folder, title);

        /// <summary>Builds the ontology: the built-in kinds, then the kinds, relationships and properties the apps registered.</summary>
        public void InitOntologyGraph()
        {
            OntologyGraph = new OntologyGraph();
            OntologyGraph.RegisterKinds(AppEntityKindDefinitions.ToList());
            OntologyGraph.RegisterRelationships(AppManager.Instance?.RelationshipDefinitions);
            OntologyGraph.RegisterProperties(AppManager.Instance?.PropertyDefinitions);
        }

        /// <summary>Adds the user's own kinds, relationships and properties, kept in the Ontologies folder, to the ontology.</summary>
        public void InitCustomOntology(IConfigurationSettings settings)
        {
            string folder = Directory.CreateDirectory(Path.Combine(ConfigurationManager.RootFolderPath, "Ontologies")).FullName;
            CustomOntologyStorageContext.Load(Path.Combine(folder, "CustomKinds.json"), Path.Combine(folder, "CustomRelationships.json"), Path.Combine(folder, "CustomProperties.json"));
        }

        // The main view sets these; they open its windows. (A delegate of its own keeps this class loadable where WPF is not.)
        public delegate void EntityWindowAction(IEntity entity, System.Windows.Window owner);
        /// <summary>Opens the ontology editor at a kind.</summary>
        public Action<string> ShowOntologyEditorForGivenKind { get; set; }
        public EntityWindowAction ShowEntitySemanticProperties { get; set; }
        public EntityWindowAction ShowEditDescriptionForEntity { get; set; }
        public EntityWindowAction ShowEditKeyDateForEntity { get; set; }
        public Action<IEntity> ShowEntityInGraphView { get; set; }
        public Action<List<IEntity>> ShowEntitiesInGraphView { get; set; }
        public Action<IEntity> ShowEntityInZoomableSpace { get; set; }
        public Action ShowDefaultZoomableSpaceWindow { get; set; }
        public Action CleanDefaultOntologyWindow { get; set; }

        /// <summary>The entities of all loaded models.</summary>
        public List<IEntity> AllEntities => ModelsAndRoot.SelectMany(m => m.Entities).ToList();

        /// <summary>The kind's name for people: that of the ontology, which holds the user's own kinds too, else the built-in or app one.</summary>
        public string GetEntityKindDiplayName(string kind)
            => TryGetKind(kind, out var found) && !string.IsNullOrEmpty(found.DisplayNameSingular) ? found.DisplayNameSingular : ZALVIRIO.Constants.Kinds.GetKindDisplayNameSingular(kind);

        /// <summary>The relationship's name for people, as seen from its source or, with fromTarget, from its target.</summary>
        public string GetRelationshipDisplayName(EntityRef relationship, bool fromTarget) => GetRelationshipDisplayName(relationship?.Relation, fromTarget);

        public string GetRelationshipDisplayName(string relation, bool fromTarget = false)
        {
            if (relation != null && OntologyGraph != null && OntologyGraph.RelationshipsIndex.TryGetValue(relation, out var definition))
            {
                var name = fromTarget ? definition.DescriptionFrom : definition.Description;
                if (!string.IsNullOrEmpty(name))
                    return name;
            }
            return relation;
        }

        /// <summary>The entities the full-text index finds for the query, best first, with their scores.</summary>
        public SortedDictionary<IEntity, double> Search(string query, int maxResults)
        {
            var scores = new Dictionary<IEntity, double>();
            foreach (var result in FullTextSearchIndexer?.Search(query, maxResults) ?? new List<SearchResult>())
                if (TryResolve(result.EntityId, result.ModelId, out var entity) && !scores.ContainsKey(entity))
                    scores.Add(entity, result.Score);
            var byScore = Comparer<IEntity>.Create((a, b) => a == b ? 0 : scores[b] != scores[a] ? scores[b].CompareTo(scores[a])
                : string.CompareOrdinal(a.ModelContext?.Id + "/" + a.Id, b.ModelContext?.Id + "/" + b.Id));
            var results = new SortedDictionary<IEntity, double>(byScore);
            foreach (var pair in scores)
                results.Add(pair.Key, pair.Value);
            return results;
        }

        public void KindEdit(string kind) => ShowOntologyEditorForGivenKind?.Invoke(kind);

        public bool TryGetKind(string kind, out Kind result)
        {
            result = OntologyGraph != null && OntologyGraph.TryGetKindNode(kind, out var node) ? node.Value : null;
            return result != null;
        }

        public bool IsKindSameOrChildOf(string kind, string ancestorKind) => OntologyGraph?.IsKindSameOrChildOf(kind, ancestorKind) ?? kind == ancestorKind;

        /// <summary>Queues every live entity of every model for the full-text index.</summary>
        public bool TryBuildFullTextSearchIndex()
        {
            if (FullTextSearchIndexer == null)
                return false;
            foreach (var entity in ModelsAndRoot.SelectMany(m => m.Entities).Where(e => e.IsLive).ToList())
                FullTextSearchIndexer.TryUpdateIndex(entity);
            return true;
        }

        public void StopFullTextSearchIndexer() => FullTextSearchIndexer?.Stop();

        public void ShutdownInformationProcessors() => SemanticPipelineProcessor?.Shutdown();

        /// <summary>Closes every model's storage.</summary>
        public void ShutdownStorageContexts()
        {
            foreach (var model in ModelsAndRoot.OfType<Model>())
                model.StorageContext?.Close();
        }

        /// <summary>Tells every app to stop.</summary>
        public void ShutdownApps() => AppManager.Instance?.Shutdown();

        /// <summary>How long the program took to start, in seconds.</summary>
        public double BootTime { get; set; }

        /// <summary>What the program is doing while it starts.</summary>
        public event EventHandler<CurrentLoadingPhaseChangedEventArgs> CurrentLoadingPhaseChanged;

        public void UpdateCurrentLoadingPhase(string phase)
            => CurrentLoadingPhaseChanged?.Invoke(this, new CurrentLoadingPhaseChangedEventArgs { CurrentLoadingPhaseText = phase });

        /// <summary>The configuration of the current space: its storage; none while the metaspace is current.</summary>
        public ModelConfiguration CurrentModelConfiguration => CurrentModel is Model { IsRoot: false } model ? model.Configuration : null;

        public void UpdateCurrentModel(string modelId) => CurrentModel = ModelsAndRoot.FirstOrDefault(m => m.Id == modelId) ?? CurrentModel;

        /// <summary>Makes the space saved most recently the current model.</summary>
        public void SetLastChangedModelAsCurrent()
            => CurrentModel = Models.Where(m => !m.IsAppSpace).OrderByDescending(m => m.DTLastSave).FirstOrDefault() ?? CurrentModel;

        /// <summary>The entity in the root model that stands for the space with the given id.</summary>
        public IEntity GetEntityOfSpace(string modelId) => Models.FirstOrDefault(m => m.Id == modelId)?.SpaceEntity ?? RootModel?.GetEntityById(modelId);

        /// <summary>The title of the user the reference names, or the user's id when the user is not known here.</summary>
        public string GetUserEntityTitle(EntityRef userRef)
            => (TryResolve(userRef?.EntityId, RootModel?.Id, out var user) ? user.Title : null) ?? userRef?.EntityId ?? string.Empty;

        /// <summary>The current user's contact in the root model, made or brought up to date.</summary>
        public IEntity CreateOrUpdateContactForCurrentUser(EntityRef uid, string userId, string userName)
        {
            if (RootModel == null || uid?.EntityId == null)
                return null;
            var contact = RootModel.GetEntityById(uid.EntityId);
            if (contact == null)
            {
                contact = new Entity(uid.EntityId, userName ?? userId, DateTime.UtcNow, Rect.Empty, "DalviRia.Kinds.UserIdentificator") { Uri = userId, IsNotInSpace = true, UIdOwner = uid, UIdChanger = uid };
                RootModel.Add(contact);
            }
            else if (!string.IsNullOrEmpty(userName) && contact.Title != userName)
            {
                contact.Title = userName;
                contact.SaveChanges(SemanticActionKinds.Update);
            }
            return contact;
        }

        /// <summary>Opens the entity with the app or program its kind is opened with.</summary>
        public void EntityOpen(IEntity entity) => AppManager.Instance?.OpenEntity(entity);

        /// <summary>The entities that hold a live reference to the entity, with that reference; with subMembersOf, to the entities its list holds too.</summary>
        public List<Tuple<IEntity, EntityRef>> GetReferencingEntitiesWithRelationships(IEntity entity, bool subMembersOf)
        {
            var targets = new List<IEntity> { entity };
            if (subMembersOf)
                targets.AddRange(ModelsAndRoot.SelectMany(m => m.Entities).Where(e => e.HoldingListId == entity.Id || e.HoldingAppSourceBoundListId == entity.Id));
            return ModelsAndRoot.SelectMany(m => m.Entities).Where(e => e.IsLive)
                .SelectMany(e => e.Related.Where(r => r.IsLive() && targets.Any(t => t.Id == r.EntityId && (r.ModelId == null || r.ModelId == t.ModelContext?.Id)))
                .Select(r => Tuple.Create(e, r))).ToList();
        }

        /// <summary>The entities the entity holds a live reference to, with that reference.</summary>
        public List<Tuple<IEntity, EntityRef>> GetReferencedEntitiesWithRelationships(IEntity entity)
            => entity.Related.Where(r => r.IsLive()).Select(r => TryResolve(r.EntityId, r.ModelId ?? entity.ModelContext?.Id, out var target) ? Tuple.Create(target, r) : null)
                .Where(t => t != null).ToList();

        /// <summary>Ends the link between the two entities, from both ends: the reference and the one of the same relation back.</summary>
        public bool RemoveLink(IEntity source, IEntity target, EntityRef relation, bool persist)
        {
            if (source == null || target == null || relation == null)
                return false;
            bool removed = EndReferences(source, r => r.EntityId == target.Id && r.Relation == relation.Relation)
                         | EndReferences(target, r => r.EntityId == source.Id && r.Relation == relation.Relation);
            if (removed && persist)
            {
                source.SaveChanges(SemanticActionKinds.UpdateRelationships);
                target.SaveChanges(SemanticActionKinds.UpdateRelationships);
            }
            return removed;
        }

        /// <summary>Ends every link of the entity: its own references and the references others hold to it.</summary>
        public bool RemoveAllLinks(IEntity entity, bool persist)
        {
            if (entity == null)
                return false;
            bool removed = EndReferences(entity, r => true);
            foreach (var other in ModelsAndRoot.SelectMany(m => m.Entities).Where(e => e != entity).ToList())
                if (EndReferences(other, r => r.EntityId == entity.Id))
                {
                    removed = true;
                    if (persist) other.SaveChanges(SemanticActionKinds.UpdateRelationships);
                }
            if (removed && persist)
                entity.SaveChanges(SemanticActionKinds.UpdateRelationships);
            return removed;
        }

        private static bool EndReferences(IEntity entity, Func<EntityRef, bool> which)
        {
            var live = entity.Related.Where(r => r.IsLive() && which(r)).ToList();
            live.ForEach(r => r.TLDeath = DateTime.UtcNow);
            return live.Count > 0;
        }

        /// <summary>Removes from every model the entities whose life has ended, and saves the models.</summary>
        public void PerformCleanup()
        {
            foreach (var model in ModelsAndRoot.OfType<Model>())
            {
                foreach (var dead in model.Entities.Where(e => !e.IsLive).ToList())
                {
                    model.Entities.Remove(dead);
                    model.LookupIdEntity.Remove(dead.Id);
                }
                // An entity's index is its place in the collection, which the canvas asks for by that index.
                for (int i = 0; i < model.Entities.Count; i++)
                    if (model.Entities[i].Index != i)
                    {
                        model.Entities[i].Index = i;
                        model.Entities.Reindex(model.Entities[i]);
                    }
                model.Save(true);
            }
        }
    }

    public enum EntityAction { Add, Remove }

    public class EntityEventArgs : EventArgs
    {
        public IEntity Entity { get; set; }
        public EntityAction Action { get; set; }
    }

    public delegate void OnProjectSpaceChangedEventHandler(object sender, EntityEventArgs e);
}
