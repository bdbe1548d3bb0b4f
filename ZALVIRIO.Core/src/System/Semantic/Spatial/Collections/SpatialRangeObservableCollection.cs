using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using ZALVIRIO.Collections.Generic;
using ZALVIRIO.Collections.ObjectModel;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Spatial.Collections;

namespace System.Semantic.Spatial.Collections
{
    /// <summary>
    /// Represents an observable collection that provides range updates and supports spatial indexing
    /// </summary>
    public class SpatialRangeObservableCollection<T> : RangeObservableCollection<T>, ISpatialRangeObservableCollection<T>
    {
        private Rect _extent;
        private IPriorityQuadTree<Tuple<int, IEntity, Rect>> _tree;

        /// <summary>
        /// Gets the extent.
        /// </summary>
        /// <value>The extent.</value>
        public Rect Extent
        {
            get
            {
                // The extent is built from the tree only while it is still the zero rect. After
                // that the cached value is returned, and adds or removes never change it.
                if (_extent == new Rect(0, 0, 0, 0))
                {
                    var ext = Rect.Empty;
                    foreach (var e in _tree)
                        ext.Union(e.Item3);
                    if (!ext.IsEmpty) _extent = ext;
                }
                return _extent;
            }
        }

        /// <summary>
        /// Returns the Index stored with each live, renderable entity that falls in bounds.
        /// </summary>
        public IEnumerable<int> Query(Rect bounds)
        {
            var res = GetEntitiesIndicesWithinViewbox(bounds);
            return res.Select(i => i);
        }

        public List<IEntity> GetEntitiesWithinViewbox(Rect bounds)
        {
            var entities = new List<IEntity>();

            // Items wholly inside bounds are merged into the intersecting ones, skipping any whose
            // entity reference is already there, so each entity is listed once.
            var qr = _tree.GetItemsInside(bounds).ToList();
            var qi = _tree.GetItemsIntersecting(bounds).ToList();
            foreach (var item in qr)
            {
                var found = qi.Where(i => i.Item2 == item.Item2).FirstOrDefault();
                if (found == null)
                    qi.Add(item);
            }

            // Only entities that are both live and renderable, and shown in the space, are returned.
            foreach (var item in qi)
                if (item.Item2.IsLive)
                    if (item.Item2.IsRenderable && item.Item2.IsShownInSpace())
                        entities.Add(item.Item2);

            return entities;
        }

        public List<int> GetEntitiesIndicesWithinViewbox(Rect bounds)
        {
            var indices = new List<int>();

            var qr = _tree.GetItemsInside(bounds).ToList();
            var qi = _tree.GetItemsIntersecting(bounds).ToList();
            foreach (var item in qr)
            {
                var found = qi.Where(i => i.Item2 == item.Item2).FirstOrDefault();
                if (found == null)
                    qi.Add(item);
            }

            foreach (var item in qi)
                if (item.Item2.IsLive)
                    if (item.Item2.IsRenderable && item.Item2.IsShownInSpace())
                        indices.Add(item.Item1);

            return indices;
        }

        public double Scale { get; set; }

        #region

        public event EventHandler ExtentChanged;

        public event EventHandler QueryInvalidated;

        /// <summary>Tells the canvas that what its query answers may have changed: an entity was shown, hidden or moved.</summary>
        public void NotifyQueryInvalidated() => QueryInvalidated?.Invoke(this, EventArgs.Empty);

        #endregion


        public IPriorityQuadTree<Tuple<int, IEntity, Rect>> SpatialIndex
        {
            get { return _tree; }
            set { _tree = value; }
        }

        public SpatialRangeObservableCollection()
        {
            _tree = new PriorityQuadTree<Tuple<int, IEntity, Rect>>();
            // The collection listens to its own changes to keep the tree in step. Add, Remove,
            // Replace and Reset update the tree; Move leaves it as is.
            CollectionChanged += SpatialRangeObservableCollection_CollectionChanged;
        }

        /// <summary>
        /// Puts the entity at its place in the tree: any entry with the same Id is removed first, so each Id
        /// keeps at most one entry, and an entity without a place gets none.
        /// </summary>
        public void Reindex(IEntity entity)
        {
            foreach (var inList in _tree.Where(t => t.Item2.Id == entity.Id).ToList())
                _tree.Remove(inList);
            // ZPos serves as the item's bounds, and every entity gets the same priority of 100.
            if (entity.IsRenderable)
                _tree.Insert(new Tuple<int, IEntity, Rect>(entity.Index, entity, entity.ZPos), entity.ZPos, 100d);
        }

        private void SpatialRangeObservableCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // AddRange raises a single Reset, so the tree is rebuilt from the whole collection.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var inTree in _tree.ToList()) _tree.Remove(inTree);
                foreach (var entity in this.OfType<IEntity>().Where(e1 => e1.IsRenderable))
                    _tree.Insert(new Tuple<int, IEntity, Rect>(entity.Index, entity, entity.ZPos), entity.ZPos, 100d);
            }
            if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (var stale in _tree.Where(t => e.OldItems.Contains(t.Item2)).ToList()) _tree.Remove(stale);
            }
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                var items = e.NewItems.OfType<IEntity>().Where(e1 => e1.IsRenderable).ToList();
                foreach (var entity in items)
                    Reindex(entity);
            }
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Only concrete Entity items are taken out here, while adds accept any IEntity.
                var items = e.OldItems.OfType<Entity>().Where(e1 => e1.IsRenderable).ToList();
                foreach (var entity in items)
                {
                    var inList = _tree.Where(t => t.Item2.Id == entity.Id).FirstOrDefault();
                    if (inList != null) _tree.Remove(inList);
                }
            }
        }
    }
}
