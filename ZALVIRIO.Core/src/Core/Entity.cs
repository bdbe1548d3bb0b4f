using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Semantic.Spatial;

namespace ZALVIRIO.Core
{
    /// <summary>
    /// A thing in a space: a file, a folder, a web page, a note, a person… with its place, its properties and
    /// its relations. Saving it writes a new version through its model's storage.
    /// </summary>
    public class Entity : BasePropertyChanged, IEntity, ITimelined
    {
        private string _title;
        private string _kind;
        private string _uri;
        private Rect _zPos;
        private bool _isLive = true;

        public Entity()
        {
        }

        public Entity(string id, DateTime created, Rect position, string kind)
        {
            Id = id;
            TLBirth = TLChange = LastModified = created;
            ZPos = position;
            Kind = kind;
            UIdOwner = UIdChanger = CurrentModelContext.UID;
        }

        public Entity(string id, string title, DateTime created, Rect position, string kind) : this(id, created, position, kind)
        {
            Title = title;
        }

        public string Id { get; set; }
        public string Title { get => _title; set => SetProperty(value, ref _title); }
        public string Kind { get => _kind; set => SetProperty(value, ref _kind); }
        public string Uri { get => _uri; set => SetProperty(value, ref _uri); }
        public string AppId { get; set; }
        public Rect ZPos { get => _zPos; set => SetProperty(value, ref _zPos); }
        public double ZLod { get; set; }
        public bool IsLive { get => _isLive; set => SetProperty(value, ref _isLive); }
        public bool IsList { get; set; }
        public bool IsAppSourceBoundList { get; set; }
        public ZoomableSpaceTemplateShapes Shape { get; set; }
        public SemanticActionKinds SemanticAction { get; set; }

        public DateTime TLBirth { get; set; } = DateTime.UtcNow;
        public DateTime TLDeath { get; set; } = DateTime.MaxValue;
        public DateTime TLChange { get; set; } = DateTime.UtcNow;
        public DateTime LastModified { get; set; } = DateTime.UtcNow;
        public EntityRef UIdOwner { get; set; }
        public EntityRef UIdChanger { get; set; }

        public string ClusterId { get; set; }
        public string FullText { get; set; }
        public string Checksum { get; set; }
        public string HoldingListId { get; set; }
        public bool IsHidden { get; set; }
        public bool IsNotInSpace { get; set; }
        public bool TopStatus { get; set; }
        public bool IsFTIndexingRequired { get; set; }
        public bool IsLinkedItemNoLongerAvailable { get; set; }
        public LinkedItemNetworkOperationStatus LinkedItemNetworkOperationStatus { get; set; }
        public bool UnreadStatus { get; set; }
        public string HoldingAppSourceBoundListId { get; set; }
        /// <summary>For a space's entity: the ids of its default app-source-bound lists, by app.</summary>
        public Dictionary<string, string> DefaultAppSourceBoundListsIds { get; set; }

        /// <summary>Whether the entity has changes its user has not seen; not stored.</summary>
        [JsonIgnore]
        public bool IsChanged { get; set; }

        /// <summary>Whether an app-source-bound list holds the entity; setting it false takes it out of that list.</summary>
        [JsonIgnore]
        public bool IsPartOfAppSourceBoundList
        {
            get => !string.IsNullOrEmpty(HoldingAppSourceBoundListId);
            set { if (!value) HoldingAppSourceBoundListId = null; }
        }

        [JsonIgnore]
        public DateTime Created { get => TLBirth; set => TLBirth = value; }
        private string _description;
        public string Description { get => _description; set => SetProperty(value, ref _description); }
        public int ZIndex { get; set; }
        public bool IsKnown { get; set; }
        public bool IsTaggedAsImportant { get; set; }
        [JsonIgnore]
        public bool IsCluster => Kind == "DalviRia.Kinds.Topic";
        private bool _showInSpace = true;
        /// <summary>Whether the canvas shows the entity under the filters of the moment; not stored.</summary>
        [JsonIgnore]
        public bool ShowInSpace { get => _showInSpace; set => SetProperty(value, ref _showInSpace); }
        [JsonIgnore]
        public bool IsBeingResized { get; set; }
        [JsonIgnore]
        public bool IsStylusInputInProgress { get; set; }
        private bool _isSearchResult, _isActivityHighlighted;
        /// <summary>Whether the search found the entity, and whether it is one the user is at work on; not stored.</summary>
        [JsonIgnore]
        public bool IsSearchResult { get => _isSearchResult; set => SetProperty(value, ref _isSearchResult); }
        [JsonIgnore]
        public bool IsActivityHighlighted { get => _isActivityHighlighted; set => SetProperty(value, ref _isActivityHighlighted); }
        /// <summary>What the view attaches to the entity; not stored.</summary>
        [JsonIgnore]
        public object Tag { get; set; }

        /// <summary>Tells the views that all of the entity may have changed.</summary>
        public void Refresh() => Changed(string.Empty);

        /// <summary>The entity's id with its model's: unique across all spaces.</summary>
        [JsonIgnore]
        public string SystemWideUniqueId => Id + "+" + ModelContext?.Id;
        public string ThumbnailUri { get; set; }
        public int RedCount { get; set; }
        public int YellowCount { get; set; }
        public int UnreadEmailCount { get; set; }
        public int UnreadDocumentsCount { get; set; }

        public IList<Property> Properties { get; set; } = new List<Property>();
        public List<EntityRef> Related { get; set; } = new List<EntityRef>();
        public dynamic Props { get; set; }

        /// <summary>The entity's place in its model's entity collection.</summary>
        [JsonIgnore]
        public int Index { get; set; }

        [JsonIgnore]
        public IModel ModelContext { get; set; }

        /// <summary>The file behind the entity: its Uri, taken relative to the model's folder unless it is rooted.</summary>
        [JsonIgnore]
        public string FullPath
        {
            get
            {
                if (string.IsNullOrEmpty(Uri))
                    return string.Empty;
                if (Path.IsPathRooted(Uri) || ModelContext?.BaseFolder == null)
                    return Uri;
                return Path.Combine(ModelContext.BaseFolder, Uri);
            }
        }

        /// <summary>How far the entity is from the one the visual clusters indexer measures from.</summary>
        [JsonIgnore]
        public double Distance { get; set; }

        /// <summary>The list entity that holds this one.</summary>
        [JsonIgnore]
        public IEntity HoldingList => ModelContext?.GetEntityById(HoldingListId);

        [JsonIgnore]
        public bool IsPartOfList
        {
            get => !string.IsNullOrEmpty(HoldingListId);
            set { if (!value) HoldingListId = null; }
        }

        /// <summary>Whether the entity may join a visual cluster: topics name clusters and don't join them, and an app's kind may say no.</summary>
        [JsonIgnore]
        public bool CanBePartOfVisualCluster
            => Kind != "DalviRia.Kinds.Topic"
            && (ZALVIRIO.Core.Apps.AppManager.Instance?.AppEntityKindDefinitions?.FirstOrDefault(d => d.Kind == Kind)?.CanBePartOfVisualCluster ?? true);

        [JsonIgnore]
        public bool IsFullTextIndexable => IsLive && !IsHidden;

        /// <summary>Whether a file or a saved web page stands behind the entity.</summary>
        [JsonIgnore]
        public bool IsFileBacked => Kind == "DalviRia.Kinds.File" || Kind == "DalviRia.Kinds.WebPage" || !string.IsNullOrEmpty(FullPath) && File.Exists(FullPath);

        /// <summary>What the thumbnail provider calls when the entity's thumbnail must be made again.</summary>
        [JsonIgnore]
        public Action<IEntity, bool> NotifyThumbnailToUpdate { get; set; }

        // The thumbnails (ImageSources) are held weakly and typed object, so entities load where WPF does not run.
        private WeakReference _thumbnail;
        private WeakReference _largeThumbnail;

        /// <summary>The entity's thumbnail, made by the thumbnail provider when first asked for or after it was cleared.</summary>
        [JsonIgnore]
        public object Thumbnail => GetThumbnail(ref _thumbnail, false);

        [JsonIgnore]
        public object LargeThumbnail => GetThumbnail(ref _largeThumbnail, true);

        private object GetThumbnail(ref WeakReference cache, bool large)
        {
            object thumbnail = cache?.Target;
            if (thumbnail == null && ZALVIRIO.WPF.ThumbnailProviderFactory.Instance != null)
            {
                thumbnail = ZALVIRIO.WPF.ThumbnailProviderFactory.Instance.GetThumbnail(this, large);
                cache = new WeakReference(thumbnail);
            }
            return thumbnail;
        }

        public void ClearNormalThumbnail()
        {
            _thumbnail = null;
            Changed(nameof(Thumbnail));
        }

        public void ClearLargeThumbnail()
        {
            _largeThumbnail = null;
            Changed(nameof(LargeThumbnail));
        }

        /// <summary>Whether the entity has a place of its own on the canvas.</summary>
        [JsonIgnore]
        public bool IsRenderable => !ZPos.IsEmpty && ZPos.Width > 0 && ZPos.Height > 0;

        public IEntity InitProps()
        {
            Props ??= new JObject();
            return this;
        }

        /// <summary>The named value of Props converted to T, or the default when there is none.</summary>
        public T GetProp<T>(string name, T defaultValue)
        {
            if (Props is JObject props && props.TryGetValue(name, out JToken value) && value.Type != JTokenType.Null)
                return value.ToObject<T>();
            return defaultValue;
        }

        public void AddTo(IModel model) => model.Add(this);

        /// <summary>Ends the entity's life and saves that.</summary>
        public void Delete()
        {
            TLDeath = DateTime.UtcNow;
            IsLive = false;
            SaveChanges(SemanticActionKinds.Update);
        }

        /// <summary>Takes the entity off the canvas (out of its visual cluster, if it had one) and saves that.</summary>
        public void Unpin()
        {
            IsNotInSpace = true;
            if (!string.IsNullOrEmpty(ClusterId))
                (ModelContext as Model)?.VisualClustersIndexer.CleanupAfterEntityWasUnpinned(this);
            SaveChanges(SemanticActionKinds.Update);
        }

        /// <summary>
        /// Relates the entity to the target: a reference to the target, with the relation, how sure it is and who
        /// made it; false when the entity already has a live one of that relation to the target.
        /// </summary>
        public bool AddRelatedEntity(IEntity target, string relation, string agentId = null, bool isDirected = false, bool isPredicted = false, double confidence = 1.0)
        {
            if (target == null || Related.Any(r => r.EntityId == target.Id && r.Relation == relation && r.IsLive()))
                return false;
            var agent = string.IsNullOrEmpty(agentId) ? CurrentModelContext.UID : new EntityRef { EntityId = agentId };
            Related.Add(new EntityRef
            {
                EntityId = target.Id,
                ModelId = target.ModelContext?.Id,
                Relation = relation,
                Direction = isDirected ? RelationDirection.To : RelationDirection.NoDirection,
                State = isPredicted ? EntityFragmentState.Predicted : EntityFragmentState.Connected,
                Confidence = confidence,
                UIdOwner = agent,
                UIdChanger = agent,
                AgentIdChanger = agent?.EntityId
            });
            return true;
        }

        /// <summary>Stamps the change and writes a new version through the model's storage.</summary>
        public void SaveChanges(SemanticActionKinds semanticAction)
        {
            TLChange = LastModified = DateTime.UtcNow;
            SemanticAction = semanticAction;
            if (CurrentModelContext.UID != null)
                UIdChanger = CurrentModelContext.UID;
            (ModelContext as Model)?.Save(this, semanticAction, false);
        }
    }

    public static class UserEntityExtensions
    {
        /// <summary>Whether the entity stands for a user account.</summary>
        public static bool IsUserIdentifactor(this IEntity entity) => entity?.Kind == "DalviRia.Kinds.UserIdentificator";

        /// <summary>Whether the entity stands for the user of this program.</summary>
        public static bool IsCurrentUser(this IEntity entity) => entity.IsUserIdentifactor() && entity.Id == CurrentModelContext.UID?.EntityId;

        /// <summary>Whether the canvas shows the entity where it stands: it is pinned, not hidden or filtered out, and no list holds it.</summary>
        public static bool IsShownInSpace(this IEntity entity) => !entity.IsNotInSpace && !entity.IsHidden && entity.ShowInSpace && !entity.IsPartOfList;
    }
}
