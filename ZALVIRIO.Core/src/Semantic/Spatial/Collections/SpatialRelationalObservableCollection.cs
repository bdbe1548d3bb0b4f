/*
 * Serves the relations between a model's entities as spatial items for a view. Query asks the
 * model's spatial entity collection for entities within the bounds and follows each entity's
 * related references that stay in the same model. Every relation not yet known gets an integer key
 * in _index and a rect in a priority quadtree, both under that same key. Query then returns the
 * keys of live relations whose rects lie inside or cross the bounds, and a caller resolves those
 * keys through the indexer. Extent unions the stored rects, and most IList members do nothing.
 */
using System.Collections;
using System.Semantic.Spatial.Collections;
using System.Windows;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Collections;
using ZALVIRIO.Semantic.Spatial.Collections;

namespace ZALVIRIO.Semantic.Spatial.Collections
{
    public class SpatialRelationalObservableCollection<T> : ISpatialItemsSource, IList
        where T : RelationData
    {
        private SpatialRangeObservableCollection<IEntity> _entities;
        /// <summary>
        /// Each tuple carries the relation's key, its data and its rect, so a spatial hit yields
        /// the key that Query returns and the indexer resolves.
        /// </summary>
        private PriorityQuadTree<Tuple<int, RelationData, Rect>> _tree = new PriorityQuadTree<Tuple<int, RelationData, Rect>>();
        private Model _modelContext;
        /// <summary>
        /// Maps each key from idx to the relation that Query added under it; nothing here removes
        /// entries.
        /// </summary>
        private Dictionary<int, RelationData> _index = new System.Collections.Generic.Dictionary<int, RelationData>();

        public SpatialRelationalObservableCollection(Model model)
        {
            _modelContext = model;

            // Query and Exists read the model's entities through this field, which is null when
            // Entities is not a SpatialRangeObservableCollection.
            _entities = ((object)_modelContext.Entities) as SpatialRangeObservableCollection<IEntity>;
        }

        #region ISpatialItemsSource Members

        /// <summary>
        /// Occurs when the collection has changed and the total extent of the items
        /// may also have changed to a new value.
        /// </summary>
        public event System.EventHandler ExtentChanged;

        /// <summary>
        /// Returns the maximum extent of all items as a geographic rectangle.
        /// </summary>
        public Rect Extent
        {
            get
            {
                // The extent is rebuilt from the tree on each read, so later inserts widen it;
                // an empty tree gives the all-zero rect.
                var extent = Rect.Empty;
                foreach (var tuple in _tree)
                {
                    // Rect.Union mutates the local in place, so the extent grows
                    // without reassignment.
                    extent.Union(tuple.Item3);
                }

                return extent.IsEmpty ? new Rect() : extent;
            }
        }

        /// <summary>
        /// Occurs when the collection has changed and the result of the
        /// last query is invalid.
        /// </summary>
        public event System.EventHandler QueryInvalidated;

        /// <summary>
        /// Notifies subscribers to the QueryInvalidated event that a new query needs to be executed.
        /// </summary>
        public void NotifyQueryInvalidated()
        {
            if (QueryInvalidated != null)
                QueryInvalidated(this, new System.EventArgs());
        }

        /// <summary>
        /// Returns a set of matching items for the given query parameters.
        /// </summary>
        /// <param name="bounds">The map view bounds for which to return items.</param>
        /// <returns>The indices of the matching items.</returns>
        public System.Collections.Generic.IEnumerable<int> Query(System.Windows.Rect bounds)
        {
            // Relations are indexed lazily: only entities within the current bounds are walked, so
            // relations are added as the view reaches new areas.
            var entities = _entities.GetEntitiesWithinViewbox(bounds);
            foreach (var entity in entities)
            {
                foreach (var er in entity.Related)
                {
                    // Skips related references that point into another model.
                    if (er.ModelId.ToString().ToLowerInvariant() != _modelContext.Id) continue;

                    if (_modelContext.TryResolve(er.EntityId, out var entityResolved))
                    {
                        var id = -1;
                        // An existing relation with the same direction gets its live flag
                        // refreshed and is not added again.
                        if (Exists(entity, entityResolved, er.Direction, er.Relation, er.IsLive(), out id)) continue;

                        var to = false;
                        if (er.Direction == RelationDirection.To) to = true;

                        var relData = new RelationData()
                        {
                            Source = entity,
                            Target = entityResolved,
                            To = to,
                            RelationshipKind = er.Relation,
                            IsLive = er.IsLive(),
                        };

                        // Repeats the same-direction check directly on the index, because Exists
                        // returns false early when its preconditions fail, for example when the
                        // resolved target is not in the spatial collection.
                        if (_index.Where(r => (r.Value.Source != null) && (r.Value.Target != null))
                            .Any(r =>  r.Value.Source.Id == entity.Id && 
                                        r.Value.Target.Id == entityResolved.Id && 
                                        r.Value.RelationshipKind == er.Relation &&
                                        r.Value.To == to)) continue;

                        // Also skips a relation already stored from the other end. A relation from
                        // A to B stored with To true matches when B's reference to A arrives with
                        // To false, so each pair is kept once.
                        if (_index.Where(r => (r.Value.Source != null) && (r.Value.Target != null))
                            .Any(r => r.Value.Target.Id == entity.Id &&
                                        r.Value.Source.Id == entityResolved.Id &&
                                        r.Value.RelationshipKind == er.Relation &&
                                        r.Value.To == !to)) continue;

                        // idx is the next unused key and rises only after a successful add, so
                        // keys run 0, 1, 2 without gaps.
                        _index.Add(idx, relData);
                        _tree.Insert(new Tuple<int, RelationData, Rect>(idx, relData, relData.Rect), relData.Rect, 100);

                        idx++;
                    }
                }
            }

            // The result includes live relations in the bounds that were indexed during earlier
            // queries.
            var Items = GetEntitiesIndicesWithinViewbox(bounds);

            var iList = Items.Select(i => i);
            return iList;
        }

        /// <summary>
        /// Merges the items wholly inside the bounds with the items crossing them, dropping repeats
        /// by RelationData reference, then keeps only live relations.
        /// </summary>
        public List<int> GetEntitiesIndicesWithinViewbox(Rect bounds)
        {
            List<int> Items = new List<int>();

            var found = _tree.GetItemsInside(bounds).ToList();
            var foundIntersecting = _tree.GetItemsIntersecting(bounds).ToList();

            foreach (var item in found)
            {
                var itemFound = foundIntersecting.Where(i => i.Item2 == item.Item2).FirstOrDefault();
                if (itemFound == null) foundIntersecting.Add(item);
            }

            foreach (var item in foundIntersecting)
            {
                if (item.Item2.IsLive) Items.Add(item.Item1);
            }

            return Items;
        }

        #endregion ISpatialItemsSource Members

        int count = 0;
        int idx = 0;

        int ICollection.Count
        {
            get
            {
                return _index.Count;
            }
        }

        /// <summary>
        /// The getter reports the number of indexed relations. The setter stores its value in
        /// count, which the getter ignores, and raises ExtentChanged and QueryInvalidated so the
        /// view re-reads Extent and queries again.
        /// </summary>
        public int Count
        {
            get
            {
                return _index.Count;
            }
            set
            {
                count = value;
                ExtentChanged?.Invoke(this, EventArgs.Empty);
                QueryInvalidated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Non-generic enumeration yields nothing; items are reached through Query and the indexer.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            yield break;
        }

        /// <summary>
        /// Returns false at once when the model has no entities, when no relation is indexed, or
        /// when either entity is absent from the spatial collection. On a match of source, target,
        /// direction and relation kind, IsLive is set from isLive. id then gets the tree's key for
        /// that same RelationData reference, or stays -1.
        /// </summary>
        private bool Exists(IEntity source, IEntity target, RelationDirection direction, string relation, bool isLive, out int id)
        {
            id = -1;
            bool to = false;
            if (direction == RelationDirection.To) to = true;

            if (_modelContext.Entities.Count == 0) return false;
            if (Count == 0) return false;
            if (!_entities.Any(e => e.Id == source.Id)) return false;
            if (!_entities.Any(e => e.Id == target.Id)) return false;
           
            foreach (var relDataPair in _index)
            {
                var relData = relDataPair.Value;

                if (relData.Source == null) continue;
                if (relData.Target == null) continue;

                if (relData.Source.Id == source.Id &&
                    relData.Target.Id == target.Id &&
                   relData.To == to &&
                   relData.RelationshipKind == relation)
                {
                    relData.IsLive = isLive;

                    var tuple = _tree.Where(t => t.Item2 == relData).FirstOrDefault();
                    if (tuple != null) id = tuple.Item1;

                    return true;
                }
            }
            
            return false;
        }



        // Inherited members that are not used.
        #region Not Used

        int IList.Add(object value) { return 0; }
        bool IList.Contains(object value) { return false; }
        void IList.Clear() { }
        int IList.IndexOf(object value) { return 0; }
        void IList.Insert(int index, object value) { }

        void IList.Remove(object value) { }

        void IList.RemoveAt(int index) { }

        void ICollection.CopyTo(System.Array array, int index) { }


        bool IList.IsReadOnly
        {
            get { return true; }
        }

        bool IList.IsFixedSize
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return null; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }


        /// <summary>
        /// Returns the RelationData stored under the key, or null for an unknown key; assignments
        /// are ignored.
        /// </summary>
        public object this[int index]
        {
            get
            {
                if (_index.ContainsKey(index)) return _index[index];
                else return null;
            }
            set
            {
            }
        }

        #endregion Not Used
    }
}
