using System;
using System.Collections.Generic;
using System.Windows;
using ZALVIRIO.Collections.Generic;
using ZALVIRIO.Core;

namespace ZALVIRIO.Semantic.Spatial.Collections
{
    /// <summary>A collection of entities indexed by their place, which a zoomable canvas queries for what is in view.</summary>
    public interface ISpatialRangeObservableCollection<T> : ZALVIRIO.Semantic.Collections.ISpatialItemsSource
    {
        double Scale { get; set; }
        IPriorityQuadTree<Tuple<int, IEntity, Rect>> SpatialIndex { get; set; }
        List<IEntity> GetEntitiesWithinViewbox(Rect bounds);
        List<int> GetEntitiesIndicesWithinViewbox(Rect bounds);
    }
}
