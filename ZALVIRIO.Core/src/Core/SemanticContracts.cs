using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Configuration;
using ZALVIRIO.Semantic.Text.Indexing;

namespace ZALVIRIO.Core
{
    /// <summary>A visual cluster: entities placed close together, under a topic entity that names them.</summary>
    public class VisualCluster
    {
        public IEntity Topic { get; set; }
        public ObservableCollection<IEntity> Entities { get; } = new ObservableCollection<IEntity>();
        /// <summary>Whether the cluster is one the program keeps (such as Unsorted) even when it is empty.</summary>
        public bool IsKnown { get; set; }

        public void Add(IEntity entity)
        {
            if (!Entities.Contains(entity))
                Entities.Add(entity);
        }
    }
}

namespace ZALVIRIO.Semantic.Collections
{
    /// <summary>Items with places, which a zoomable canvas asks for what lies in view.</summary>
    public interface ISpatialItemsSource
    {
        Rect Extent { get; }
        IEnumerable<int> Query(Rect bounds);
        event EventHandler ExtentChanged;
        event EventHandler QueryInvalidated;
    }
}

namespace ZALVIRIO.Semantic.Core.Indexing
{
    public interface IIndexer
    {
        bool IsInitialized { get; }
        bool TryUpdateIndex(IEntity entity);
    }

    public interface IFullTextSearchIndexer : IIndexer, INotifyPropertyChanged
    {
        int JobsInProgressCount { get; }
        int TotalIndexedEntitiesCount { get; }
        bool IsRunning { get; }
        bool IndexExists { get; }
        List<SearchResult> Search(string query);
        List<SearchResult> Search(string originalSearchQuery, int maxResults);
        bool TryUpdateIndex(IEntity entity, bool stepByStep);
        bool TryUpdateIndex(IEntity entity, IndexingField fieldToIndex);
        bool TryAddToIndex(IEntity entity);
        bool TryRemove(IEntity entity);
        bool TryGetDocument(IEntity entity, out Lucene.Net.Documents.Document document);
    }

    public interface IVisualClustersIndexer : IIndexer
    {
        ObservableCollection<VisualCluster> VisualClusters { get; }
        double Epsilon { get; }
        bool TryReadIndex();
        bool TryUpdateIndex(List<IEntity> entities);
        bool TryGetVisualCluster(IEntity entity, out VisualCluster oldCluster);
        bool TryGetVisualClusterPositionForTopEntity(IEntity entity, double topicEntityWidth, double topicEntityHeight, double TopicToEntityDistance, out Rect position);
        List<IEntity> GetNearestEntities(IEntity entity);
        double GetEpsilon(IEntity entity1, IEntity entity2);
        void CleanupAfterEntityWasUnpinned(IEntity unpinnedEntity);
        void CleanupAfterEntityWasDeleted(IEntity deletedEntity);
        void CleanupAfterVisualClusterWasDeleted(IEntity visualClusterEntity);
        void RemoveEntityFromVisualClusterIfAny(IEntity deletedEntity);
    }

    /// <summary>Where the local indexes are kept: the Indexers folder under the program's root folder.</summary>
    public class LocalIndexerConfiguration : LocalConfiguration
    {
        public string LocalIndexersFolder => Directory.CreateDirectory(Path.Combine(ConfigurationManager.RootFolderPath, "Indexers")).FullName;
    }
}

namespace ZALVIRIO.Semantic.Text.Indexing
{
    public interface IFullTextIndexingJob
    {
        IEntity Entity { get; set; }
        void Start();
        void Stop();
    }


    /// <summary>What an indexing job indexes. InitialIndexing is first, so a job whose kind is never set does nothing on stop.</summary>
    public enum IndexingFieldKind { InitialIndexing, FullText, SingleValueFieldProperty, ListFieldProperty, EntityRemoval }

    public enum IndexingOperationKind { InitialIndexing, PartialIndexing, Removal }

    public enum IndexingResult { Succeed, Failed, FieldNotSupported, EntityNotIndexed, IndexingKindNotSpecified }
}
