/*
 * Keeps the state of one graph view and saves it as indented JSON in the file that the view
 * entity's Uri names. Open reads that file, or starts empty when it is missing. The static
 * TryAddEntities hands new items to the copy owned by an open window; when no window is open, it
 * loads the file, adds the items and writes it back. Adding places the new entities at the origin,
 * records relationships from the given entities to items already in the view, and raises
 * EntitiesAdded with only what is new. The closing empty subclasses fix the GraphX and QuikGraph
 * type arguments to DataVertex and DataEdge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GraphX.Common.Models;
using GraphX.Controls;
using GraphX.Logic.Models;
using Newtonsoft.Json;
using QuikGraph;
using ZALVIRIO.Apps.Graph.Graphs;
using ZALVIRIO.Apps.Graph.Schemas;
using ZALVIRIO.Apps.Graph.Windows;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;

namespace ZALVIRIO.Apps.Graph.Schemas
{
    /// <summary>An edge of the graph view: a relationship between two items.</summary>
    public class DataEdge : EdgeBase<DataVertex>
    {
        public DataEdge(DataVertex source, DataVertex target, double weight = 1) : base(source, target, weight)
        {
        }

        public EntityRef Relationship { get; set; }

        /// <summary>
        /// Uses the model's display name when a model instance exists, and falls back to the raw
        /// relation name when there is none or it gives no name.
        /// </summary>
        public override string ToString() => SystemInformationModel.Instance?.GetRelationshipDisplayName(Relationship?.Relation) ?? Relationship?.Relation;
    }

    public class EntitiesAddedEventArgs : EventArgs
    {
        public List<Tuple<EntityRef, Point>> AddedEntitiesPositions { get; set; } = new List<Tuple<EntityRef, Point>>();
        public List<Tuple<EntityRef, EntityRef, EntityRef>> AddedEntitiesRelationships { get; set; } = new List<Tuple<EntityRef, EntityRef, EntityRef>>();
    }

    /// <summary>
    /// A graph view: the items it shows with their places, the relationships between them (source, relationship,
    /// target) and how its window was left. It is kept as JSON in the file the graph view entity's Uri names.
    /// </summary>
    public class GraphViewItem
    {
        /// <summary>
        /// This map is static, so all graph views share it, keyed by their entity; JsonIgnore keeps
        /// it out of the saved file.
        /// </summary>
        [JsonIgnore]
        public static Dictionary<IEntity, GraphWindow> OpenGraphViews { get; } = new Dictionary<IEntity, GraphWindow>();

        /// <summary>
        /// Only Open sets this path, and JsonIgnore keeps it out of the JSON.
        /// </summary>
        [JsonIgnore]
        public string FilePath { get; private set; }

        public WindowState WindowState { get; set; }
        public double WindowLeft { get; set; }
        public double WindowTop { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public double Zoom { get; set; }
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
        public bool ShowVerticesLabels { get; set; } = true;
        public bool ShowEdgesLabels { get; set; }
        public bool ShowRelationshipBetweenItemsFromSameClusters { get; set; }
        public bool FirstLoad { get; set; } = true;
        /// <summary>
        /// Each pair is an entity reference with its place on the graph.
        /// </summary>
        public List<Tuple<EntityRef, Point>> EntitiesPositions { get; set; } = new List<Tuple<EntityRef, Point>>();
        /// <summary>
        /// Each triple is the source reference, the relationship entry and the target reference.
        /// </summary>
        public List<Tuple<EntityRef, EntityRef, EntityRef>> EntitiesRelationships { get; set; } = new List<Tuple<EntityRef, EntityRef, EntityRef>>();

        public event EventHandler<EntitiesAddedEventArgs> EntitiesAdded;

        /// <summary>The graph view kept in the entity's file; a new one when the file is not there yet.</summary>
        public static GraphViewItem Open(IEntity entity)
        {
            // A missing file gives a fresh item with default values, and properties absent from
            // the JSON keep their initial values.
            var item = File.Exists(entity.Uri) ? JsonConvert.DeserializeObject<GraphViewItem>(File.ReadAllText(entity.Uri)) : new GraphViewItem();
            item.FilePath = entity.Uri;
            return item;
        }

        /// <summary>Adds the entities to the graph view, through its window when it is open.</summary>
        public static bool TryAddEntities(IEntity graphView, List<IEntity> entities)
        {
            try
            {
                // When a window is open, the change goes to that window's item and is not saved
                // here.
                if (OpenGraphViews.TryGetValue(graphView, out var window))
                    return window.Item.TryAddEntities(entities);
                var item = Open(graphView);
                // The file is saved only after the add succeeds. A write that takes longer than 30
                // seconds returns false, and a failed write throws inside Wait, which the catch
                // turns into false.
                return item.TryAddEntities(entities) && item.SaveChanges().Wait(TimeSpan.FromSeconds(30));
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Two items are the same when both the entity id and the model id match; an entity with no
        /// ModelContext matches references whose ModelId is null.
        /// </summary>
        private static bool Same(EntityRef r, IEntity e) => r.EntityId == e.Id && r.ModelId == e.ModelContext?.Id;

        /// <summary>Adds the entities that are not in the view yet, with the relationships they have with the view's items.</summary>
        public bool TryAddEntities(List<IEntity> entities)
        {
            var added = new EntitiesAddedEventArgs();
            // Where is lazy, so a duplicate within entities is seen as already placed once its
            // first copy has been added, and it is skipped.
            foreach (var entity in entities.Where(e => e != null && !EntitiesPositions.Any(p => Same(p.Item1, e))))
            {
                // A new item sits at (0, 0) until ReplacePosition stores a real place.
                var position = Tuple.Create(entity.ToEntityRef(), new Point(0, 0));
                EntitiesPositions.Add(position);
                added.AddedEntitiesPositions.Add(position);
            }
            // This runs after every position is added, so relationships between two new items are
            // found. Only the given entities' own Related lists are searched, with the entities as
            // sources.
            added.AddedEntitiesRelationships = AddRelationships(entities);
            EntitiesAdded?.Invoke(this, added);
            return true;
        }

        /// <summary>Adds the relationships of the given items that are new since the view last looked.</summary>
        public void RefreshRelationships(List<IEntity> entities)
        {
            var added = new EntitiesAddedEventArgs { AddedEntitiesRelationships = AddRelationships(entities) };
            if (added.AddedEntitiesRelationships.Count > 0)
                EntitiesAdded?.Invoke(this, added);
        }

        private List<Tuple<EntityRef, EntityRef, EntityRef>> AddRelationships(List<IEntity> entities)
        {
            var added = new List<Tuple<EntityRef, EntityRef, EntityRef>>();
            var sim = SystemInformationModel.Instance;
            foreach (var source in entities.Where(e => e != null))
                foreach (var relation in source.Related.Where(r => r.IsLive() && !string.IsNullOrEmpty(r.Relation)).ToList())
                {
                    // A relation with no ModelId is taken to be in the source's model.
                    var target = new EntityRef { EntityId = relation.EntityId, ModelId = relation.ModelId ?? source.ModelContext?.Id };
                    // The target must already be in the view. For example, A with Related "knows"
                    // → B adds (A, knows, B) only when B is placed.
                    if (!EntitiesPositions.Any(p => p.Item1.EntityId == target.EntityId && p.Item1.ModelId == target.ModelId))
                        continue;
                    // A row that has the same source, relation name and target already counts as
                    // present, so a second call for the same A, knows, B adds nothing.
                    if (EntitiesRelationships.Any(r => Same(r.Item1, source) && r.Item2.Relation == relation.Relation && r.Item3.EntityId == target.EntityId && r.Item3.ModelId == target.ModelId))
                        continue;
                    var row = Tuple.Create(source.ToEntityRef(), relation, target);
                    EntitiesRelationships.Add(row);
                    added.Add(row);
                }
            return added;
        }

        public void ReplacePosition(IEntity entity, Point position)
        {
            // An entity that is not in the view is ignored; the tuple is replaced because tuples
            // cannot be changed.
            int index = EntitiesPositions.FindIndex(p => Same(p.Item1, entity));
            if (index >= 0)
                EntitiesPositions[index] = Tuple.Create(EntitiesPositions[index].Item1, position);
        }

        public Task SaveChanges()
        {
            // The object is serialized on the calling thread, so the write uses a snapshot;
            // changes made after this point are not in it.
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            return Task.Run(() => File.WriteAllText(FilePath, json));
        }
    }
}

namespace ZALVIRIO.Apps.Graph.Graphs
{
    /// <summary>
    /// Fixes the vertex and edge types, so the GraphX logic and area below work on the same graph
    /// type.
    /// </summary>
    public class CallavioGraph : BidirectionalGraph<DataVertex, DataEdge>
    {
    }
}

namespace ZALVIRIO.Apps.Graph.Logic
{
    public class CallavioGXLogicCore : GXLogicCore<DataVertex, DataEdge, CallavioGraph>
    {
    }
}

namespace ZALVIRIO.Apps.Graph.Controls
{
    public class CallavioGraphArea : GraphArea<DataVertex, DataEdge, CallavioGraph>
    {
    }
}

namespace ZALVIRIO.Apps.Graph
{
    public static class MathExtensions
    {
        public static double Distance(Point from, Point to) => from.Distance(to);

        public static string UppercaseFirst(this string text) => string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text.Substring(1);
    }
}
