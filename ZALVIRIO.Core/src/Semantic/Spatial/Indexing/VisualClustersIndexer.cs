/*
 * Keeps an in-memory set of visual clusters in step with the entities' ClusterId values and their
 * ZPos rectangles; each cluster is a topic entity plus the entities placed near it on a 2D
 * surface. TryReadIndex rebuilds the set from the model by grouping live entities under live
 * topics, then reassigns entities that are no longer near their cluster. TryUpdateIndex handles
 * one entity or a pasted group. It uses distance tests against per-pair epsilon thresholds to
 * decide whether each entity stays put, joins a nearby cluster or gets a new topic placed above
 * it. The Cleanup methods detach entities and delete clusters left empty. Every nearness test goes
 * through GetNearestEntities, which writes each hit's Distance onto the shared entity object, so
 * callers read those values right after the call.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Configuration;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Semantic.Core.Indexing;
using ZALVIRIO.Semantic.Spatial;
using System;
using System.Threading;
using ZALVIRIO.Constants;

namespace ZALVIRIO.Semantic.Spatial.Indexing
{
    /// <summary>
    /// Configuration supplies the model, the owner UID and the epsilon thresholds, and every
    /// property here reads them again from it on each access.
    /// </summary>
    public class VisualClustersIndexer : Configurable, IIndexer, IDisposable, IVisualClustersIndexer
    {
        /// <summary>
        /// Proposes a rectangle for a cluster's next entity, but only for an empty cluster: a 100 x
        /// 100 rect centered 150 units below the topic's center. A null cluster, topic or entity
        /// list, or a cluster that already has entities, returns false with rect left as a
        /// zero-size Rect at the origin. Example: a topic centered at (400, 200) gives center (400,
        /// 350) and rect (350, 300, 100, 100).
        /// </summary>
        public static bool GetNextRect(VisualCluster visualCluster, out Rect rect)
        {
            rect = new Rect();
            if (visualCluster == null)
                return false;
            if (visualCluster.Topic == null)
                return false;
            if (visualCluster.Entities == null)
                return false;

            // Get top entity position
            Rect topicZPos = visualCluster.Topic.ZPos;
            List<Rect> entityRects = new List<Rect>();
            // get bottom entities positions
            foreach (IEntity entity in visualCluster.Entities)
            {
                // ZPos is the entity's rectangle on the surface; every distance test in this class
                // measures between the centers of these rectangles.
                entityRects.Add(entity.ZPos);
            }
            // Get desired new entity position
            if (visualCluster.Entities.Count == 0)
            {
                Point topicCenter = topicZPos.GetCenter();
                Point newRectCenter = new Point(topicCenter.X, topicCenter.Y + 150);
                rect = CreateDefaultRectFromItsCenter(newRectCenter);
                return true;
            }

            return false;
        }

        // Kept apart, so that indexing needs WPF only when a message is shown.
        private static void ShowMessage(string message) => MessageBox.Show(message);

        /// <summary>
        /// Shifts the top-left corner 50 units left and up from the given center so that the 100 x
        /// 100 rect is centered on it; center (400, 350) gives X 350, Y 300.
        /// </summary>
        public static Rect CreateDefaultRectFromItsCenter(Point newRectCenter)
        {
            double relativeX = newRectCenter.X - 50;
            double relativeY = newRectCenter.Y - 50;
            int uiWidth = 100;
            int uiHeight = 100;
            Rect returnRect = new Rect(relativeX, relativeY, (double)uiWidth, (double)uiHeight);
            return returnRect; // Size of link entity, 100 x 100
        }        
        /// <summary>
        /// Always returns false; the index is built from the model by TryReadIndex instead.
        /// </summary>
        [Obsolete]
        public bool TryBuildIndex()
        {
            return false;
        }
        /// <summary>
        /// Handles a group of entities placed together, such as a paste. If the group already
        /// shares a cluster that is still near it, nothing changes and true is returned. Otherwise
        /// the group joins the cluster of the nearest outside entity when one was resolved. If none
        /// was, a new cluster is made around the topmost member and every member is added to it.
        /// </summary>
        public bool TryUpdateIndex(List<IEntity> entities)
        {
            bool returnValue = false;
            // If even one of the entities can't be part of visual cluster, escape the method
            foreach (IEntity entity in entities)
            {
                // The whole group is checked before any state lookup, so a rejected group leaves
                // every entity unchanged and returns false.
                if (!entity.CanBePartOfVisualCluster)
                {
                    returnValue = false;
                    return returnValue;
                }
            }

            // Check visual clustering state of entities
            VisualClusteringState vcState = GetVisualClusteringState(entities, out VisualCluster nearestIdentifiedCluster);

            switch (vcState)
            {
                // Entities are part of visual clusters that are the same
                case VisualClusteringState.IsPartOfVisualCluster:
                    returnValue = true;
                    break;
                // Entities are not part of visual floatingTopics, and nearby floatingTopics (if any) are not the same
                case VisualClusteringState.IsNotPartOfVisualCluster:
                    // there is a single nearest identified cluster
                    if (nearestIdentifiedCluster != null)
                    {
                        foreach (IEntity entity in entities)
                        {
                            // Members are moved one at a time; AddEntityToVisualCluster detaches
                            // each from the cluster its ClusterId names before storing the new Id.
                            AddEntityToVisualCluster(entity, nearestIdentifiedCluster);
                        }
                        returnValue = true;
                    }
                    else
                    {
                        foreach (IEntity entity in entities)
                        {
                            // With ClusterId cleared, the later removal from old clusters goes
                            // only through the pass that scans every cluster's Entities, which
                            // drops the entity without deleting a cluster that becomes empty.
                            entity.ClusterId = string.Empty;
                            entity.SaveChanges(SemanticActionKinds.ModifiedAsUi);
                        }
                        // The member with the smallest ZPos.Y is highest on screen, since WPF's Y
                        // axis grows downward, and the new topic is placed above it.
                        IEntity topEntity = entities.MinBy(e => e.ZPos.Y);
                        VisualCluster newCluster = null;
                        if (TryCreateNewVisualCluster(topEntity, out newCluster))
                        {
                            foreach (IEntity entity in entities)
                            {
                                AddEntityToVisualCluster(entity, newCluster);
                            }
                            returnValue = true;
                        }
                    }
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Re-evaluates one entity after it is placed or moved. It returns false only when the
        /// entity cannot join clusters, and an entity that is not in space is accepted unchanged.
        /// An entity whose ClusterId still matches the cluster of its nearest neighbour keeps it.
        /// Otherwise it is detached from that cluster, together with its items if it is a list, and
        /// it then joins the nearby cluster or a newly created one.
        /// </summary>
        public bool TryUpdateIndex(IEntity entity)
        {
            bool returnValue = false;
            if (!entity.CanBePartOfVisualCluster)
                return false;
            // Entities not in space return true without touching their ClusterId or any cluster.
            if (entity.IsNotInSpace)
            {
                return true;
            }
            // Check visual clustering state of entities
            VisualClusteringState vcState = GetVisualClusteringState(entity, out VisualCluster nearestIdentifiedCluster);
            if (vcState == VisualClusteringState.NA && !entity.IsPartOfList)
            {

                return true;
            }


            // Safely remove entity froma a Known Visual Cluster if it has one in its Cluster Id and and it's no longer relevant

            if (!string.IsNullOrEmpty(entity.ClusterId))
            {
                // Get old cluster
                VisualCluster oldCluster = VisualClusters.Where(v => v.Topic.Id == entity.ClusterId).FirstOrDefault();
                // Leaving early keeps everything as is: the cluster resolved from the nearest
                // entity, via TryGetNearestVisualCluster, is the same cluster the entity already
                // names.
                if (oldCluster != null && IsEntityNearbyVisualCluster(entity, oldCluster))
                    return true;
                // From here the entity is leaving its old cluster; the Id is cleared and saved
                // first, so later lookups reach the old cluster only through oldCluster.
                entity.ClusterId = string.Empty;
                // UIdChanger records this model's UID as the source of the change before
                // SaveChanges stores it.
                entity.UIdChanger = Model.UID;
                entity.SaveChanges(SemanticActionKinds.ModifiedAsUi);
                if (oldCluster != null)
                {
                    if (entity.IsList)
                    {
                        // Finds the list record whose ListEntity is this entity, so that its items
                        // leave the old cluster along with it.
                        IEntityList listInClusterToRemove = Model.Lists.Where(l => l.ListEntity.Id == entity.Id).FirstOrDefault();
                        if (listInClusterToRemove != null)
                        {
                            foreach (IEntity listEntity in listInClusterToRemove.Entities)
                            {
                                oldCluster.Entities.Remove(listEntity);
                                Model.NotifyEntityRemovedFromVisualCluster(listEntity, oldCluster);
                            }
                        }
                    }
                    // Removal is done by hand here rather than through
                    // RemoveFromOldVisualClusters, so this method itself decides between deleting
                    // an emptied cluster and republishing a remaining one.
                    oldCluster.Entities.Remove(entity);
                    Model.NotifyEntityRemovedFromVisualCluster(entity, oldCluster);

                    if (oldCluster.Entities.Count == 0)
                    {
                        DeleteEmptyVisualCluster(oldCluster);
                    }
                    else
                    {
                        // Notifies the topic's semantic pipeline processor under the visual
                        // clusters classification path that the remaining cluster's membership
                        // changed.
                        oldCluster.Topic.ModelContext.SIM.SemanticPipelineProcessor.Publish(oldCluster.Topic,
                            "/Classifications/Kinds/VisualClusters/", "Visual Clusters Indexer");
                    }
                }
            }
            // Find nearby state
            NearbyState nearbyState = GetNearbyState(entity, out IEntity nearbyClusterTopic);
            // The entity is or becomes part of a new visual cluster if that EC is in an empty space
            if (nearbyState == NearbyState.InEmptySpace)
            {
                // A failure here is not recovered from: it shows a message box and then throws.
                if (TryCreateNewVisualCluster(entity, out VisualCluster newCluster))
                {                    
                    AddEntityToVisualCluster(entity, newCluster);
                    return true;
                }
                else
                {
                    string message = $"A pizza is a lie. Failed to create a new visual cluster for '{entity.Title}'";
                    ShowMessage(message);
                    throw new Exception(message);
                }                
            }

            // Get nearby visual cluster and add entity to it
            IEnumerable<VisualCluster> nearbyClusters = VisualClusters.Where(v => v.Topic.Id == nearbyClusterTopic.Id);
            VisualCluster nearbyCluster = nearbyClusters.FirstOrDefault();
            // A topic reported as nearby with no matching VisualCluster means the index and the
            // model disagree; this is shown and thrown, not repaired.
            if (nearbyCluster == null)
            {
                string message = $"A cake is a lie. Reported visual cluster, '{nearbyClusterTopic.Title}', doesn't exist anymore.";
                ShowMessage(message);
                throw new Exception(message);
            }            
            
            // Joining through AddEntityToVisualCluster also notifies the model and resets the
            // topic's counters.
            AddEntityToVisualCluster(entity, nearbyCluster);
            return true;
        }


        public event EventHandler VisualClusterChanged;
        /// <summary>
        /// Classifies the surroundings from the single nearest entity in range. A topic there means
        /// its own cluster is nearby. A non-topic that GetVisualClusteringState confirms as
        /// clustered points to the topic whose Id equals its ClusterId. Every other case, including
        /// a missing topic, counts as empty space. Example: hits sorted as [item at 40, topic at
        /// 70] examine only the item, so the item's cluster is chosen even though a topic is also
        /// in range.
        /// </summary>
        private NearbyState GetNearbyState(IEntity entity, out IEntity nearbyClusterTopic)
        {
            nearbyClusterTopic = null;
            List<IEntity> nearestEntities = GetNearestEntities(entity);
            if (nearestEntities.Count == 0)
                return NearbyState.InEmptySpace;

            // Find out if the nearest entity is a Topic itself
            IEntity nearestEntity = nearestEntities.FirstOrDefault();
            // Matching this Kind string is the only test for a cluster topic, here and in the
            // other lookups of this class.
            if (nearestEntity.Kind == "DalviRia.Kinds.Topic")
            {
                nearbyClusterTopic = nearestEntity;
                return NearbyState.NearbyVisualCluster;
            }

            // Checking the nearest entity's own state runs new distance searches that overwrite
            // Distance values on shared entities; nearestEntity has already been picked, so the
            // choice is not affected.
            VisualClusteringState nearbyVcState = GetVisualClusteringState(nearestEntity, out _);
            if (nearbyVcState == VisualClusteringState.IsPartOfVisualCluster)
            {
                // The topic is looked up among all model entities, not only live ones; if none has
                // this Id, the neighbourhood counts as empty space.
                nearbyClusterTopic = Model.Entities.Where(n => n.Id == nearestEntity.ClusterId).FirstOrDefault();
                if (nearbyClusterTopic == null)
                    return NearbyState.InEmptySpace;
                else
                    return NearbyState.NearbyVisualCluster;
            }
            else  // need to figure what to do on our own
                  // (it is when nearby entity is in empty space, or when its floatingTopics are not the same)
                return NearbyState.InEmptySpace;
        }

        // This method is used when determining state of multiple entities, one is a paste
        private VisualClusteringState GetVisualClusteringState(List<IEntity> entities, out VisualCluster visualCluster)
        {
            // The group counts as clustered only when every member has the same non-empty
            // ClusterId and some in-range outside entity has that same ClusterId. In every other
            // case it is not clustered. When the members share an Id that no in-range entity
            // carries, the cluster of the closest outside entity is also returned for the group to
            // join.
            visualCluster = null;
            foreach (IEntity entity in entities)
            {
                if (string.IsNullOrEmpty(entity.ClusterId))
                    return VisualClusteringState.IsNotPartOfVisualCluster;
            }

            string firstClusterId = string.Empty;
            List<string> clusterIds = new List<string>();
            // Validate pasted entities belong to the same cluster
            foreach (IEntity entity in entities)
            {
                // firstClusterId takes the first member's Id; all members have non-empty Ids by
                // now, so it is filled once and every later member is compared to it.
                if (string.IsNullOrEmpty(firstClusterId))
                    firstClusterId = entity.ClusterId;
                if (entity.ClusterId != firstClusterId)
                    return VisualClusteringState.IsNotPartOfVisualCluster;
            }

            // The search runs from every member, so an entity in range of any single member counts
            // as near the group.
            List<IEntity> nearestEntities = GetNearestEntities(entities);
            if (nearestEntities.Count == 0)
                return VisualClusteringState.IsNotPartOfVisualCluster;

            // if there's a nearest entity that is topic and its id are the same as first clusterId, it is part of visual cluster, we are done here
            IEntity topic = nearestEntities.FirstOrDefault(n => n.ClusterId == firstClusterId);
            if (topic == null) // if there is no topic, find first entity that is nearby
            {
                // The list is already sorted by Distance, so OrderBy keeps that order and First
                // takes its head.
                IEntity nearbyEntity = nearestEntities.OrderBy(n => n.Distance).First();
                // The bool result is ignored: visualCluster stays null when the closest entity has
                // no known cluster, and the caller then creates a new cluster.
                TryGetVisualCluster(nearbyEntity, out visualCluster);
                return VisualClusteringState.IsNotPartOfVisualCluster;
            }
            else
                return VisualClusteringState.IsPartOfVisualCluster;
        }               
        /// <summary>
        /// Merges per-member searches into one list of outside entities near the group. The hits
        /// for each member are filtered again, dropping list items, hidden entities and group
        /// members, and measured against that member. Each outside entity is added once, and the
        /// result is sorted by Distance.
        /// </summary>
        private List<IEntity> GetNearestEntities(List<IEntity> entities)
        {
            List<IEntity> nearestEntities = new List<IEntity>();
            List<IEntity> nearestEntitiesToCurrentstEntity;
            foreach (IEntity entity in entities)
            {
                nearestEntitiesToCurrentstEntity = GetNearestEntities(entity);

                foreach (IEntity nearestEntity in nearestEntitiesToCurrentstEntity)
                {
                    if (nearestEntity.IsPartOfList)
                        continue;
                    if (nearestEntity.IsHidden)
                        continue;
                    // Group members are skipped, so the group never counts as its own neighbour.
                    if (entities.Contains(nearestEntity))
                        continue;
                    Point otherEntityCenter = nearestEntity.ZPos.GetCenter();
                    double distance = otherEntityCenter.Distance(entity.ZPos.GetCenter());
                    double epsilon = GetEpsilon(entity, nearestEntity);

                    if (distance < epsilon)
                    {
                        // Equals decides whether this entity was already collected from an earlier
                        // member's search.
                        IEntity nearestAdded = nearestEntities.FirstOrDefault(e => e.Equals(nearestEntity));
                        if (nearestAdded != null)
                        {
                            if (nearestAdded.Distance > distance)
                                nearestAdded.Distance = distance;
                        }
                        else
                        {
                            nearestEntity.Distance = distance;
                            nearestEntities.Add(nearestEntity);
                        }
                    }
                }
            }
            nearestEntities = nearestEntities.OrderBy(r => r.Distance).ToList();
            return nearestEntities;
        }

        /// <summary>
        /// Decides whether one entity really sits in the cluster its ClusterId names. That needs a
        /// non-empty ClusterId, a place in space and a live topic with that Id. A list item takes
        /// the answer computed for its holding list entity. Any other entity needs an in-range
        /// entity that is either that topic or another entity with the same ClusterId. On success
        /// the matching cluster is also returned, except for list items, where it stays null.
        /// </summary>
        private VisualClusteringState GetVisualClusteringState(IEntity entity, out VisualCluster visualCluster)
        {
            visualCluster = null;
            // Check if Cluster Id is set
            if (string.IsNullOrEmpty(entity.ClusterId))
            {
                return VisualClusteringState.IsNotPartOfVisualCluster;
            }
            // Exit if an entity is explicitly hidden
            else if (entity.IsNotInSpace)
                return VisualClusteringState.IsNotPartOfVisualCluster;

            // Check if there is an entity with a Cluster Id as its Id
            IEnumerable<IEntity> nearbyClusters = (from t in Model.Entities
                                                   where t.Id == entity.ClusterId &&
                                                   t.IsLive &&
                                                   t.Kind == "DalviRia.Kinds.Topic"
                                                   select t);
            // Dead topics and entities of other kinds with this Id do not count, so a ClusterId
            // that points to a deleted topic reads as not clustered.
            IEntity nearbyCluster = nearbyClusters.FirstOrDefault();

            if (nearbyCluster == null)
            {
                return VisualClusteringState.IsNotPartOfVisualCluster;
            }
            bool isPartOfList = false;
            // if entity is part of list?
            if (entity.IsPartOfList)
            {
                IEntity listEntity = entity.HoldingList;
                if (listEntity != null)
                {
                    // ReferenceEquals ties the list record to this exact entity object, not just
                    // to an entity with an equal Id.
                    IEnumerable<IEntityList> lists = entity.ModelContext.Lists.Where(l => ReferenceEquals(l.ListEntity, listEntity));
                    IEntityList list = lists.FirstOrDefault();
                    if (list != null)
                    {
                        if (listEntity.IsLive)
                        {
                            if (!listEntity.IsNotInSpace)
                            {
                                // The holding list entity goes through this same method; unless it
                                // is itself a list item, it is judged by the distance branch
                                // below.
                                var answ = GetVisualClusteringState(listEntity, out _);
                                if (answ == VisualClusteringState.IsPartOfVisualCluster)
                                {
                                    isPartOfList = true;
                                }
                                else
                                    isPartOfList = false;
                            }
                            else
                            {
                                isPartOfList = false;
                            }
                        }
                        else
                        {
                            // It will be deleted, we don't care
                        }
                    }
                }
                // A list entity that is dead, not in space or without a list record leaves
                // isPartOfList false, so its items read as not clustered.
                if (isPartOfList)
                    return VisualClusteringState.IsPartOfVisualCluster;
                else
                    return VisualClusteringState.IsNotPartOfVisualCluster;
            }
            // entity is not part of a list
            else
            {
                // Check if entity has nearest entities
                List<IEntity> nearestEntities = GetNearestEntities(entity);

                // Entity has cluster Id, but no nearby entities
                // possibly because cluster is empty --> technically cluster is still associated with the entity through Cluster Id
                // but doesn't hold it actually
                if (!string.IsNullOrEmpty(entity.ClusterId) && nearestEntities.Count == 0)
                {
                    return VisualClusteringState.IsNotPartOfVisualCluster;
                }
                else if (nearestEntities.Count == 0)
                    return VisualClusteringState.IsNotPartOfVisualCluster;

                // Check if has assigned visual cluster
                List<IEntity> topics = nearestEntities.Where(t => t.Id == entity.ClusterId).ToList();

                // If has assigned visual cluster, add it to that cluster if it exists, otherwise escape
                if (topics.Count > 0)
                {
                    // An in-range topic that is the assigned one settles the answer before any
                    // sibling member is considered.
                    VisualCluster visualCluster1 = VisualClusters.Where(v => v.Topic.Id == topics.FirstOrDefault().Id).FirstOrDefault();
                    if (visualCluster1 != null)
                    {
                        visualCluster = visualCluster1;
                        return VisualClusteringState.IsPartOfVisualCluster;
                    }
                    else
                    {
                        // A topic in range with no VisualCluster in the index is treated as a
                        // corrupted index and thrown after a message box.
                        string message = $"Love is a lie. Spatial Index is corrupted; there is a topic, '{topics.FirstOrDefault().Title}', " +
                            $"that doesn't have a corresponding visual cluster.";
                        ShowMessage(message);
                        throw new Exception(message);
                    }
                }
                else if (nearestEntities.Any(n => n.ClusterId == entity.ClusterId))
                {
                    VisualCluster visualCluster1 = VisualClusters.Where(v => v.Topic.Id == entity.ClusterId).FirstOrDefault();
                    if (visualCluster1 != null)
                    {
                        visualCluster = visualCluster1;
                        return VisualClusteringState.IsPartOfVisualCluster;
                    }
                    else
                    {
                        string message = $"Love is a lie. Spatial Index is corrupted; there is a topic, " +
                            $"'{entity.ClusterId}', that doesn't have a corresponding visual cluster.";
                        ShowMessage(message);
                        throw new Exception(message);
                    }
                }
                // Entities are in range, but none is the topic or a same-cluster sibling, so the
                // entity has drifted away from its cluster.
                return VisualClusteringState.IsNotPartOfVisualCluster;
            }
        }

        /// <summary>
        /// Puts an entity, and the items of a list entity, into the given cluster. It first
        /// detaches the entity from a different previous cluster, then sets and saves ClusterId and
        /// adds the entity. Finally it notifies the model and zeroes the topic's counters. The
        /// detaching must come first, because it reads the old ClusterId to find the old cluster.
        /// </summary>
        private void AddEntityToVisualCluster(IEntity entity, VisualCluster newCluster)
        {
            // Remove entity from its old cluster if it moves to another one
            if (entity.ClusterId != newCluster.Topic.Id)
            {
                RemoveFromOldVisualClusters(entity);
            }
            entity.ClusterId = newCluster.Topic.Id;
            entity.SaveChanges(SemanticActionKinds.AddedAsUiCluster);
            // newCluster.Add skips an entity it already holds, so list items that a new cluster
            // took in are not added twice.
            newCluster.Add(entity);

            // Add list items as well
            if (entity.IsList)
            {
                IEntityList list = Model.Lists.Where(l => l.ListEntity.Id == entity.Id).FirstOrDefault();
                if (list != null)
                {
                    foreach (IEntity listItem in list.Entities)
                    {
                        // Each list item gets the cluster's topic Id and is saved with the same
                        // action kind as its list entity.
                        newCluster.Add(listItem);
                        listItem.ClusterId = newCluster.Topic.Id;
                        listItem.SaveChanges(SemanticActionKinds.AddedAsUiCluster);
                    }
                }
            }
            Model.NotifyEntityAddedToVisualCluster(entity, newCluster);
            UpdateClusterCounters(newCluster);
        }

        /// <summary>
        /// The indexer has nothing to release.
        /// </summary>
        void IDisposable.Dispose()
        { }

        private void CheckReadEntitiesHealth(List<IEntity> readEntities, List<IEntity> illEntities)
        {
            // Remove floatingTopics that are empty as this point
            RemoveEmptyVisualClusters();
            illEntities = new List<IEntity>();
            CheckIfEntitiesStillBelongToTheirClustersAndGetIllOnes(readEntities, illEntities);
        }

        /// <summary>
        /// Makes sure entities are still relevant to their Visual Clusters
        /// </summary>
        private void CheckIfEntitiesStillBelongToTheirClustersAndGetIllOnes(List<IEntity> readEntities, List<IEntity> illEntities)
        {
            // App space models skip the check and keep every ClusterId as read. For each entity
            // that GetVisualClusteringState does not confirm, ClusterId is cleared and saved, and
            // the entity is added to illEntities for later healing. If its assigned cluster holds
            // exactly one entity, that cluster is deleted first. The entity is not removed from
            // the cluster's Entities here.
            if (Model.IsAppSpace)
                return;
            foreach (IEntity entity in readEntities)
            {
                // extra precaution
                VisualClusteringState clusteringState = GetVisualClusteringState(entity, out _);
                if (clusteringState == VisualClusteringState.IsPartOfVisualCluster)
                {
                    continue;
                }
                else
                {
                    // The cluster is looked up by the ClusterId that failed the check; a null
                    // result covers Ids with no cluster left in the index.
                    VisualCluster assignedCluster = VisualClusters.Where(v => v.Topic.Id == entity.ClusterId).FirstOrDefault();
                    if (assignedCluster == null) // Doesn't belong to the cluster defined in its Cluster Id anymore, let's fix this and mark
                    {
                        entity.ClusterId = string.Empty;
                        entity.SaveChanges(SemanticActionKinds.RemovedAsUiCluster);
                        illEntities.Add(entity);
                        Log.Info($"Found 'ill' entity: \"{entity.Title}\\");
                    }
                    else
                    {
                        if (assignedCluster.Entities.Count == 1)
                        {
                            DeleteEmptyVisualCluster(assignedCluster);
                        }
                        else if (assignedCluster.Entities.Count > 1)
                        {
                        }
                        entity.ClusterId = string.Empty;
                        entity.SaveChanges(SemanticActionKinds.RemovedAsUiCluster);
                        illEntities.Add(entity);
                    }
                }
            }
        }

        /// <summary>
        /// Unpinning and deletion both come down to detaching the entity from its cluster.
        /// </summary>
        public void CleanupAfterEntityWasUnpinned(IEntity unpinnedEntity)
        {
            RemoveEntityFromVisualClusterIfAny(unpinnedEntity);
        }

        /// <summary>
        /// The cluster is found through the entity's ModelContext and deleted whether or not it
        /// still has entities, because DeleteEmptyVisualCluster does not check Count.
        /// </summary>
        public void CleanupAfterVisualClusterWasDeleted(IEntity visualClusterEntity)
        {            
            VisualCluster visualCluster = visualClusterEntity.ModelContext.VisualClusters.Where(v => v.Topic.Id == visualClusterEntity.Id).FirstOrDefault();
            if (visualCluster != null)
            {
                DeleteEmptyVisualCluster(visualCluster);
            }
        }

        public void CleanupAfterEntityWasDeleted(IEntity deletedEntity)
        {
            RemoveEntityFromVisualClusterIfAny(deletedEntity);           
        }

        /// <summary>
        /// Detaches an entity from its cluster and deletes the cluster once it is empty. It acts
        /// when the entity is confirmed in a cluster or still carries a ClusterId. The cluster
        /// comes from the state check or, failing that, from the ClusterId lookup. An entity with
        /// an empty ClusterId is left alone.
        /// </summary>
        public void RemoveEntityFromVisualClusterIfAny(IEntity deletedEntity)
        {
            VisualCluster vc = null;
            // Check if cluster Id exists, if yes, get cluster, if not, return
            VisualClusteringState clusteringState = GetVisualClusteringState(deletedEntity, out vc);
            if ((clusteringState == VisualClusteringState.IsNotPartOfVisualCluster && !string.IsNullOrEmpty(deletedEntity.ClusterId)) ||
                clusteringState == VisualClusteringState.IsPartOfVisualCluster)
            {
                if (vc == null)
                {
                    if (!TryGetVisualCluster(deletedEntity, out vc))
                        return;
                }
                if (vc == null)
                    return;
                // Remove entity
                vc.Entities.Remove(deletedEntity);
                Model.NotifyEntityRemovedFromVisualCluster(deletedEntity, vc);
                deletedEntity.ClusterId = string.Empty;
                deletedEntity.SaveChanges(SemanticActionKinds.ModifiedAsUi);

                // remove visual cluster if it becomes empty
                if (vc.Entities.Count == 0)
                {
                    DeleteEmptyVisualCluster(vc);
                }
            }
        }

        /// <summary>
        /// Deletes the topic with this model's UID as the changer, then removes the cluster from
        /// the observable VisualClusters through Platform.InvokeInUI. The cluster's Entities are
        /// not checked; callers decide when a cluster counts as empty.
        /// </summary>
        private void DeleteEmptyVisualCluster(VisualCluster vc)
        {
            IEntity topic = vc.Topic;
            topic.UIdChanger = Model.UID;
            Thread.Sleep(100);
            topic.Delete();
            Platform.InvokeInUI(() =>
            {
                VisualClusters.Remove(vc);
            });
        }

        /// <summary>
        /// Iterates over a copy because the loop removes from VisualClusters. Clusters whose
        /// IsKnown is true are kept even when they are empty.
        /// </summary>
        private void RemoveEmptyVisualClusters()
        {
            foreach (VisualCluster vc in VisualClusters.ToList())
            {
                if (vc.Entities.Count == 0 && !vc.IsKnown)
                {
                    IEntity cluterTopic = vc.Topic;
                    cluterTopic.Delete();                    
                    VisualClusters.Remove(vc);
                }
            }
        }

        /// <summary>
        /// Reassigns each given entity: in empty space it gets a new cluster, and near a cluster it
        /// joins the cluster of its nearest entity. A cluster reported nearby that cannot be
        /// resolved throws at once. Any entity in empty space that gets no cluster makes the method
        /// log the counts, show a message and throw after the loop.
        /// </summary>
        private void HealRemainingEntities(List<IEntity> remainingEntities)
        {
            List<IEntity> healedIllEntities = new List<IEntity>();
            List<IEntity> healFailedCreationIllEntities = new List<IEntity>();
            List<IEntity> healFailedAdditionIllEntities = new List<IEntity>();
            foreach (IEntity entity in remainingEntities)
            {
                IEntity topic;
                NearbyState nearbyState = GetNearbyState(entity, out topic);
                // If empty space, create new cluster
                if (nearbyState == NearbyState.InEmptySpace)
                {
                    bool successfullyCreated = TryCreateNewVisualCluster(entity, out VisualCluster newCluster);
                    if (successfullyCreated)
                    {
                        // Add entitys to newly created cluster
                        AddEntityToVisualCluster(entity, newCluster);
                        healedIllEntities.Add(entity);
                    }
                    else
                        healFailedCreationIllEntities.Add(entity);
                }
                // if nearby cluster, add to that clusters
                else if (nearbyState == NearbyState.NearbyVisualCluster)
                {
                    // TryGetNearestVisualCluster starts from the same nearest entity that
                    // GetNearbyState examined.
                    if (TryGetNearestVisualCluster(entity, out VisualCluster nearestCluster))
                    {
                        AddEntityToVisualCluster(entity, nearestCluster);
                        healedIllEntities.Add(entity);
                    }
                    else
                    {
                        string message = "Cluster is a lie. System detected a cluster nearby, but it wasn't found.";
                        ShowMessage(message);
                        throw new Exception(message);
                    }
                }
            }
            if (healFailedCreationIllEntities.Count == 0 && healFailedAdditionIllEntities.Count == 0)
            {
                Log.Info($"All ill entities are now healed and belong to visual clusters.");
            }
            else
            {
                string msg0 = $"# of entities that are in empty space for which system failed to create new clusters: {healFailedCreationIllEntities.Count}";
                string msg1 = $"# of entities that are nearby existing visual clusters for which system failed to add to those nearby clusters: {healFailedAdditionIllEntities.Count}";
                Log.Info(msg0);
                Log.Info(msg1);
                string message = $"Healthcare is a lie. One or more entities couldn't be healed for an unknown reason\n{msg0}\n{msg1}";
                ShowMessage(message);
                throw new Exception(message);
            }
        }
        private void CheckProcessedEntitiesHealth(List<IEntity> processedEntities, out List<IEntity> illEntities)
        {
            List<IEntity> healthyEntities = new List<IEntity>();
            illEntities = new List<IEntity>();
            foreach (IEntity entity in processedEntities)
            {
            }
            // What entities are actually ill? -processedEntities that are not in healthyEntities - i.e. all entities that aren't healthy.
            illEntities = processedEntities.Where(m => !healthyEntities.Any(p => p.Id == m.Id)).ToList();
            // The selected clusters have exactly one entity, and that entity's ClusterId matches
            // the topic; their topics are deleted and the clusters are dropped directly, not on
            // the UI thread.
            List<VisualCluster> empty = VisualClusters.Where(v => v.Entities.Any(e => e.ClusterId == v.Topic.Id))
                .Where(v => v.Entities.Count == 1).ToList();
            foreach (VisualCluster vc in empty)
            {
                IEntity topic = vc.Topic;
                topic.Delete();                
                VisualClusters.Remove(vc);
            }
        }

        /// <summary>
        /// Wraps the unsorted cluster, when the index holds one whose topic Id is
        /// KnownEntities.Unsorted, in a read-only collection. With no model or no such cluster the
        /// collection is empty. Each call builds a fresh collection and replaces the previous one.
        /// </summary>
        private void InitializeKnownVisualClusters()
        {
            ObservableCollection<VisualCluster> knownVisualClusters = new ObservableCollection<VisualCluster>();
            if (Model != null)
            {               
                VisualCluster unsortedVisualCluster = VisualClusters.Where(vc => vc.Topic.Id == KnownEntities.Unsorted).FirstOrDefault();
                if (unsortedVisualCluster != null)
                {
                    knownVisualClusters.Add(unsortedVisualCluster);
                }
            }
            KnownVisualClusters = new ReadOnlyObservableCollection<VisualCluster>(knownVisualClusters);
        }

        /// <summary>
        /// Only the entity whose Id is the default unsorted list is placed, into the unsorted known
        /// cluster; other entities are skipped. KnownVisualClusters must already have been set by
        /// InitializeKnownVisualClusters, and a missing unsorted cluster is shown and thrown.
        /// </summary>
        private void HealRemainingKnownEntities(List<IEntity> remainingKnownEntities)
        {
            foreach (IEntity entity in remainingKnownEntities)
            {
                if (entity.Id == KnownEntities.DefaultUnsortedList)
                {
                    VisualCluster knownVisualCluster = KnownVisualClusters.Where(i => i.Topic.Id == KnownEntities.Unsorted).FirstOrDefault();
                    if(knownVisualCluster == null)
                    {
                        string message = "Known Visual Cluster 'Unsorted' doesn't exist anymore. Exiting.";
                        ShowMessage(message);
                        throw new Exception(message);
                    }

                    AddEntityToVisualCluster(entity, knownVisualCluster);
                }
            }
        }
        #region Ctor, Config, Init
        /// <summary>
        /// Only a VisualClustersIndexerConfiguration creates VisualClusters and sets IsInitialized;
        /// any other configuration type leaves VisualClusters null and IsInitialized false.
        /// </summary>
        public VisualClustersIndexer(ZALVIRIO.Core.Configuration.IConfiguration configuration)
            : base(configuration)
        {
            if (configuration.GetType() == typeof(VisualClustersIndexerConfiguration))
            {
                if (VisualClusters == null)
                    VisualClusters = new ObservableCollection<VisualCluster>();

                this.IsInitialized = true;
            }
        }
        /// <summary>
        /// Read from the configuration on each access; null when the configuration is another type
        /// or holds no model.
        /// </summary>
        public ZALVIRIO.Core.IModel Model
        {
			get
			{
                if (this.Configuration is VisualClustersIndexerConfiguration visualClustersIndexerConfiguration)
                    if (visualClustersIndexerConfiguration.Model != null)
                        return visualClustersIndexerConfiguration.Model;
                return null;
            }
        }
        /// <summary>
        /// A new EntityRef is returned when the configured UID is empty or the configuration is
        /// another type.
        /// </summary>
        public ZALVIRIO.Semantic.EntityRef UID
        {
			get
			{
				if (this.Configuration is VisualClustersIndexerConfiguration visualClustersIndexerConfiguration)
					if (!visualClustersIndexerConfiguration.UID.IsEmpty())
						return visualClustersIndexerConfiguration.UID;
				return new EntityRef();
			}
        }
        /// <summary>
        /// Rebuilds the index from the model. Clusters are read from live topics and their members,
        /// and members no longer confirmed by distance have their ClusterId cleared and are
        /// collected. HealRemainingEntities then reassigns the collected entities, and clusters
        /// with no entities are deleted last. It throws when there is no model; otherwise it
        /// returns true, because failures inside throw.
        /// </summary>
        public bool TryReadIndex()
        {
            bool returnValue = false;
            if (Model == null)
                throw new Exception($"{nameof(VisualClustersIndexer)}.{nameof(Model)} is null.");

            List<IEntity> readEntities = new List<IEntity>();
            // Each member is added both to its cluster and to readEntities; VisualClusters is
            // appended to, not cleared first.
            ReadVisualClustersFromModel(readEntities);

            // 2. Check if there are anny "ill" entities - entities that don't belong to their clusters anymore (usually after some error like hibernation)
            List<IEntity> illEntities = new List<IEntity>();
            CheckIfEntitiesStillBelongToTheirClustersAndGetIllOnes(readEntities, illEntities);

            // 3. Check if there back to healthy  entities
            List<IEntity> healthyEntities = new List<IEntity>();
            CheckIfEntitiesStillBelongToTheirClustersAndGetIllOnes(readEntities, healthyEntities);

            foreach (IEntity rotten in healthyEntities)
            {
                if (!illEntities.Contains(rotten)) illEntities.Add(rotten);
            }

            List<IEntity> remainingEntities =
                readEntities.Where(m => m.CanBePartOfVisualCluster)
                .Where(m => m.IsLive)
                .Where(m => !illEntities.Any(p => p.Id == m.Id)).ToList();

            // 13. Heal remaining entities that are not added to visual floatingTopics because they are not in the readings
            HealRemainingEntities(illEntities);
            // Healing removes each ill entity from every cluster that still lists it, so clusters
            // left with no entities are deleted here.
            IdentifyAndRemoveEmptyVisualClusters();
            returnValue = true;
            return returnValue;
        }

        /// <summary>
        /// Deletes through DeleteEmptyVisualCluster, so the changer UID is set and the collection
        /// is changed on the UI thread; no IsKnown check is made.
        /// </summary>
        private void IdentifyAndRemoveEmptyVisualClusters()
        {
            foreach (VisualCluster vc in VisualClusters.ToList())
            {
                if (vc.Entities.Count == 0)
                {
                    Log.Info($"Found Visual Cluster with 0 entities: \"{vc.Topic.Id}\". Removing it.");
                    DeleteEmptyVisualCluster(vc);
                }
            }
        }

        /// <summary>
        /// Makes one cluster per live topic, including topics with no live members. A member is a
        /// live non-topic entity whose ClusterId equals the topic Id. Entities whose ClusterId
        /// names no live topic are not read.
        /// </summary>
        private void ReadVisualClustersFromModel(List<IEntity> readEntities)
        {
            // Get All visual floatingTopics from Model
            List<IEntity> topics = (from t in Model.Entities
                                    where t.Kind == "DalviRia.Kinds.Topic"
                                    where t.IsLive
                                    select t).ToList();
            foreach (IEntity topic in topics)
            {
                // All model entities are scanned once per topic, so reading costs the number of
                // topics times the number of entities in comparisons.
                List<IEntity> entities = (from en in Model.Entities
                                          where en.ClusterId == topic.Id
                                          where en.Kind != "DalviRia.Kinds.Topic"
                                          where en.IsLive
                                          select en).ToList();

                VisualCluster vc = new VisualCluster();
                vc.Topic = topic;
                foreach (IEntity entity in entities)
                {
                    vc.Add(entity);
                    readEntities.Add(entity);
                }
                VisualClusters.Add(vc);
            }
        }

        /// <summary>
        /// Collects the connected group around an entity: everything within radius of it, then,
        /// recursively, everything within radius of each entity found. Example: with radius 100 and
        /// A, B, C on a line at 0, 80 and 160, A finds B, B finds C, and C is returned although it
        /// is 160 from A. The caller's except list gains the start entity. The result also includes
        /// the start entity and the except entries, sorted by Distance.
        /// </summary>
        public List<IEntity> GetNearestEntitiesWithinRadius(IEntity entity, List<IEntity> allEntities, List<IEntity> except, double radius)
        {
            Log.Info($"GetNearestEntitiesWithinRadius(...) called for {entity.Title}");
            List<IEntity> retVal = new List<IEntity>();

            // Add entity to "except" entities (list of entities that we want to or
            // want to avoid processing because they are already processed)
            // if it's already not there
            if (!except.Contains(entity))
            {
                except.Add(entity);
            }


            // Exclude excepted entities
            if (entity != null)
            {
                // Except also removes duplicates within allEntities, so each candidate is measured
                // once per call.
                List<IEntity> notExceptedEntities = allEntities.Except(except).ToList();
                foreach (IEntity notExceptedEntity in notExceptedEntities)
                {
                    Point otherEntityCenter = notExceptedEntity.ZPos.GetCenter();
                    double distance = otherEntityCenter.Distance(entity.ZPos.GetCenter());

                    if (distance < radius)
                    {
                        retVal.Add(notExceptedEntity);
                        notExceptedEntity.Distance = distance;
                    }
                }
                Log.Info($"Entity '{entity.Title}': found {retVal.Count} entities nearby");
                List<IEntity> processedEntities = new List<IEntity>();
                // processedEntities starts as a copy of except, so deeper calls extend this copy
                // and the caller's list grows only by the start entity.
                processedEntities.AddRange(except);
                foreach (IEntity ret in retVal)
                {
                    if (!processedEntities.Contains(ret))
                    {
                        processedEntities.Add(ret);
                    }
                }
                if (!processedEntities.Contains(entity)) processedEntities.Add(entity);

                // If there are detected nearby entities
                if (retVal.Count > 0)
                {
                    Log.Info($"Entity '{entity.Title}': working with detected nearby entities:");
                    // Repeat whole process with nearby entities
                    foreach (IEntity nearby in retVal)
                    {
                        Log.Info($"Entity '{entity.Title}': working with '{nearby.Title}':");
                        // processedEntities is passed down as except, and what each nearby entity
                        // returns is added to it, so later nearby entities do not expand those
                        // entities again.
                        List<IEntity> nextList = GetNearestEntitiesWithinRadius(nearby, allEntities, processedEntities, radius);

                        foreach (IEntity next in nextList)
                        {
                            if (!processedEntities.Contains(next))
                            {
                                processedEntities.Add(next);
                            }
                        }
                    }
                }
                else
                {
                    Log.Info($"Entity '{entity.Title}': no previously unidentified nearby entities detected. " +
                        $"Finishing this loop.");
                }
                // Sort by distance from original entity
                retVal =
                    processedEntities
                    .OrderBy(r => r.Distance).ToList();
            }
            return retVal;
        }
        /// <summary>
        /// Returns live clusterable entities and live topics that lie within the pair's epsilon of
        /// the entity's center, nearest first, skipping the entity itself and list items. Example:
        /// with an epsilon of 200, an entity centered 150 away is returned with Distance 150 and
        /// one 250 away is not. A null entity gives an empty list.
        /// </summary>
        public List<IEntity> GetNearestEntities(IEntity entity)
        {
            List<IEntity> entities = MeaningfulEntities;
            List<IEntity> retVal = new List<IEntity>();
            if (entity != null)
            {
                foreach (IEntity other in entities)
                {
                    // ReferenceEquals skips only the same object; a different object with the same
                    // Id is still measured.
                    if (ReferenceEquals(other, entity))
                        continue;
                    if (other.IsPartOfList)
                        continue;
                    Point otherEntityCenter = other.ZPos.GetCenter();
                    double distance = otherEntityCenter.Distance(entity.ZPos.GetCenter());
                    double epsilon = GetEpsilon(entity, other);

                    if (distance < epsilon)
                    {
                        // Distance is written on the shared entity object, so it holds only until
                        // the next search that reaches this entity.
                        other.Distance = distance;
                        retVal.Add(other);
                    }
                }
                retVal = retVal.OrderBy(r => r.Distance).ToList();
            }
            return retVal;
        }
        /// <summary>
        /// Built again from Model.Entities on every access: live entities that can join clusters,
        /// followed by live topics.
        /// </summary>
        private List<IEntity> MeaningfulEntities
        {
			get
			{
                List<IEntity> retVal = (from e in Model.Entities
                                        where e.IsLive
                                        where e.CanBePartOfVisualCluster
                                        select e).ToList();
                List<IEntity> topics = (from e in Model.Entities
                                        where e.IsLive
                                        where e.Kind == "DalviRia.Kinds.Topic"
                                        select e).ToList();
                retVal.AddRange(topics);
                return retVal;
            }
        }
        /// <summary>
        /// A single threshold: the metaspace value for a root model, otherwise the project space
        /// value; NaN without a model or the expected configuration type.
        /// </summary>
        public double Epsilon
        {
			get
			{
                if (Model == null)
                    return double.NaN;
                if (this.Configuration is VisualClustersIndexerConfiguration visualClustersIndexerConfiguration)
                {
                    if (Model.IsRoot)
                        return visualClustersIndexerConfiguration.MetaspaceEpsilon;
                    return visualClustersIndexerConfiguration.ProjectSpaceEpsilon;
                }
                return double.NaN;
            }
        }
        /// <summary>
        /// Chooses the distance threshold for a pair. A root model uses the metaspace value;
        /// otherwise two TopStatus entities use BigEpsilon, two non-top entities use
        /// ProjectSpaceEpsilon, and a mixed pair uses MidEpsilon. NaN is returned without a model
        /// or the expected configuration, and since every comparison with NaN is false, searches
        /// then find nothing.
        /// </summary>
        public double GetEpsilon(IEntity entity1, IEntity entity2)
        {
            if (Model == null)
                return double.NaN;
            if (!(this.Configuration is VisualClustersIndexerConfiguration visualClustersIndexerConfiguration))
                return double.NaN;

            if (Model.IsRoot)
                return visualClustersIndexerConfiguration.MetaspaceEpsilon;
            else if(entity1.TopStatus && entity2.TopStatus)
                return visualClustersIndexerConfiguration.BigEpsilon;
            else if (!entity1.TopStatus && !entity2.TopStatus)
                return visualClustersIndexerConfiguration.ProjectSpaceEpsilon;
            else
                return visualClustersIndexerConfiguration.MidEpsilon;
        }
        #endregion
        #region Data
        /// <summary>
        /// Created by the constructor only for the expected configuration type;
        /// DeleteEmptyVisualCluster changes it on the UI thread.
        /// </summary>
        public ObservableCollection<VisualCluster> VisualClusters {
            get;
            set;
        }

        /// <summary>
        /// Null until it is assigned, which InitializeKnownVisualClusters does.
        /// </summary>
        public ReadOnlyObservableCollection<VisualCluster> KnownVisualClusters { get; internal set; }        
        //
        // Update Cluster Counters
        // This is to reset unseen link texts counters likes for added files and added links to 0
        private void UpdateClusterCounters(VisualCluster vc)
        {
            // Update Topic Entity Counters to 0
            if (vc.Topic != null)
            {
                // The reset only happens when the model still holds an entity with the topic's Id,
                // and it is applied to the entity the model returns for that Id.
                if (Model.ContainsEntityWithId(vc.Topic.Id))
                {
                    IEntity topic = Model.GetEntityById(vc.Topic.Id);
                    topic.RedCount = 0;
                    topic.YellowCount = 0;
                    topic.UnreadEmailCount = 0;
                    topic.UnreadDocumentsCount = 0;
                }
            }
        }
        public bool IsInitialized {
            get;
            set;
        }
        #endregion
        #region Console
        public bool LogResults {
            get;
            set;
        }
        enum VisualClusteringState
        {
            NA,
            IsPartOfVisualCluster,
            IsNotPartOfVisualCluster,
            IsMultiClusterMember,
            IsPartOfList,
            IsPartOfSuperMulticluster, // same as IsMultiClusterMember, but only for conflicts to be brought to the level
        }
        enum NearbyState
        {
            NA,
            NearbyVisualCluster,
            NearbyVisualClusters,
            InEmptySpace,
        }

        #endregion

        #region Update Entity Associations
        // Get Nearest Visual Cluster for a given Entity
        private bool TryGetNearestVisualCluster(IEntity entity, out VisualCluster newCluster)
        {
            // Resolves the cluster of the single nearest entity in range: the cluster it heads if
            // it is a topic, otherwise the cluster its ClusterId names. It returns false when
            // nothing is in range or that entity has no cluster in the index; the next-nearest
            // entity is not tried.
            bool returnValue = false;
            newCluster = null;
            if (Model != null && entity != null)
            {
                List<IEntity> nearestEntities = GetNearestEntities(entity);
                if (nearestEntities.Count > 0)
                {
                    IEntity nearestEntity = nearestEntities.FirstOrDefault();
                    if (TryGetVisualCluster(nearestEntity, out newCluster))
                    {
                        returnValue = true;
                    }
                }
            }
            return returnValue;
        }
        /// <summary>
        /// True only when the cluster resolved from the nearest entity equals the given one; an
        /// entity near two clusters counts only for the cluster that owns its closest neighbour.
        /// </summary>
        private bool IsEntityNearbyVisualCluster(IEntity entity, VisualCluster oldCluster)
        {
            bool returnValue = false;
            if (Model != null && entity != null && VisualClusters != null && oldCluster != null)
            {
                if (TryGetNearestVisualCluster(entity, out VisualCluster candidateCluster))
                {
                    if (candidateCluster.Equals(oldCluster))
                    {
                        returnValue = true;
                    }
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Finds a cluster in the index without any distance test. A topic maps to the cluster it
        /// heads, and any other clusterable entity maps to the cluster its ClusterId names. For
        /// unknown Ids, entities that cannot join clusters, or a missing model or index, it returns
        /// false with oldCluster null.
        /// </summary>
        public bool TryGetVisualCluster(IEntity entity, out VisualCluster oldCluster)
        {
            bool returnValue = false;
            oldCluster = null;
            if (Model != null && entity != null && VisualClusters != null)
            {
                if (entity.Kind == "DalviRia.Kinds.Topic")
                {
                    VisualCluster resultCluster = VisualClusters.FirstOrDefault(v => v.Topic.Id == entity.Id);
                    if (resultCluster != null)
                    {
                        oldCluster = resultCluster;
                        returnValue = true;
                    }
                }
                else
                {
                    if (entity.CanBePartOfVisualCluster)
                    {
                        if (!string.IsNullOrEmpty(entity.ClusterId))
                        {
                            oldCluster = VisualClusters.FirstOrDefault(v => v.Topic.Id == entity.ClusterId);
                            if (oldCluster != null)
                            {
                                returnValue = true;
                            }
                        }
                    }
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Builds a topic entity 266 wide and 76 high, placed by
        /// TryGetVisualClusterPositionForTopEntity 100 above the entity's top edge, so the topic's
        /// bottom sits 24 above the entity; the topic is not added to the model here. The title is
        /// copied from the entity, or a default is used when it is empty. The topic gets a fresh
        /// Guid Id, the configured UID as owner, timestamps set to now and a death time of
        /// DateTime.MaxValue.
        /// </summary>
        private bool TryCreateNewTopic(IEntity entity, out IEntity newTopic)
        {
            bool returnValue = false;
            newTopic = null;
            if (entity != null)
            {
                double width = 266;
                double height = 76;
                double distance = 100;
                
                if (!TryGetVisualClusterPositionForTopEntity(entity, width, height, distance, out Rect position))
                    return false;
                string newTitle = "New Visual Cluster";
                if (entity.Title.Length > 0)
                    newTitle = entity.Title;
                DateTime now = DateTime.UtcNow;
                newTopic = new Entity()
                {
                    TLBirth = now,
                    LastModified = now,
                    TLDeath = DateTime.MaxValue,
                    UIdOwner = UID,
                    Id = Guid.NewGuid().ToString(), 
                    TLChange = now,
                    Title = newTitle,
                    Uri = String.Empty,
                    ZPos = position,
                    ZLod = 0,
                    Kind = "DalviRia.Kinds.Topic",
                };
                newTopic.InitProps();
                returnValue = true;
            }
            return returnValue;
        }
        /// <summary>
        /// Creates a topic above the entity, adds it to the model and builds a cluster holding the
        /// entity and, for a list entity, its items. Each of them is detached from old clusters
        /// first and given the topic Id. The entity's own ClusterId is set but not saved here; the
        /// callers in this class then run AddEntityToVisualCluster, which saves it and notifies the
        /// model.
        /// </summary>
        private bool TryCreateNewVisualCluster(IEntity entity, out VisualCluster newCluster)
        {
            bool returnValue = false;
            newCluster = null;
            if (Model != null && entity != null)
            {
                // Remove entity from its old cluster (if any) to avoid duplicate adding to multiple floatingTopics
                RemoveFromOldVisualClusters(entity);
                // If topic doesn't exist, create it
                if (TryCreateNewTopic(entity, out IEntity topic))
                {
                    // The topic joins the model before any entity carries its Id.
                    Model.Add(topic);
                    newCluster = new VisualCluster();
                    newCluster.Topic = topic;
                    // Add to Visual Cluster
                    newCluster.Add(entity);
                    entity.ClusterId = topic.Id;
                    VisualClusters.Add(newCluster);

                    // If list is dropped, add list items as well
                    if (entity.IsList)
                    {
                        IEntityList list = entity.ModelContext.Lists.Where(l => l.ListEntity.Id == entity.Id).FirstOrDefault();
                        if (list != null)
                        {
                            foreach (IEntity listItem in list.Entities)
                            {
                                // Avoid doubles in visual cluster
                                RemoveFromOldVisualClusters(listItem);
                                listItem.ClusterId = topic.Id;
                                listItem.SaveChanges(SemanticActionKinds.AddedAsUiCluster);
                                newCluster.Add(listItem);
                            }
                        }
                    }
                    returnValue = true;
                }
            }
            return returnValue;
        }
        // Removes entity from its old floatingTopics safely
        // By safely, we mean that entity remains in its floatingTopics even if it doesn't have a Topic corresponding to its Cluster Id
        // evne if it doesn't have its Cluster Id --> entity is removed from all cluster data in that case
        private void RemoveFromOldVisualClusters(IEntity entity)
        {

            // Remove entity from its old cluster if any because entity will be added to new cluster
            if (!string.IsNullOrEmpty(entity.ClusterId))
            {
                // Runs in two passes. First, the cluster named by ClusterId loses the entity and
                // is deleted if that leaves it empty. Then every cluster that still lists the
                // entity drops it, with no deletion or notification. ClusterId itself is left as
                // it was, so callers overwrite it.
                if (TryGetVisualCluster(entity, out VisualCluster oldCluster))
                {
                    oldCluster.Entities.Remove(entity);
                    if (oldCluster.Entities.Count == 0)
                        DeleteEmptyVisualCluster(oldCluster);
                }
            }
            // Just in case old floatingTopics has already cascade deleted, still remove entity from the cluster if it "hard" thinks it's still in the cluster
            List<VisualCluster> visualClusters = VisualClusters.Where(v => v.Entities.Contains(entity)).ToList();
            if (visualClusters.Count > 0)
            {
                foreach (VisualCluster vc in visualClusters)
                    vc.Entities.Remove(entity);
            }
        }
        #endregion

        /// <summary>
        /// Gets position for the top entity, position for a topic for that entity returned as an output
        /// </summary>
        /// <param name="entity">An entity to for which we create visual cluster topic</param>
        /// <param name="topicEntityWidth">The width of the topic</param>
        /// <param name="topicEntityHeight">The height of the topic</param>
        /// <param name="TopicToEntityDistance">The distance between topic and the entity it describes</param>
        /// <param name="position">Output position for the topic</param>
        /// <returns>Indicator whether the topic for a given entity was successfully created</returns>
        public bool TryGetVisualClusterPositionForTopEntity(IEntity entity,
            double topicEntityWidth, double topicEntityHeight, double TopicToEntityDistance, out Rect position)
        {
            // Centers a rect of the given width on the center of the entity's top edge and places
            // its top the given distance above that edge; the height does not affect placement.
            // Only a null entity returns false, with Rect.Empty. Example: ZPos (400, 300, 200,
            // 100), width 266, height 76 and distance 100 give a top-edge center of (500, 300) and
            // a rect of (367, 200, 266, 76).
            bool returnValue = false;
            position = Rect.Empty;
            if (entity == null)
                return false;

            //Position example : X/Y/W/H - 487.8/-187.5/266/100
            Segment topSegment = default;
            topSegment.p = entity.ZPos.TopLeft.ToVector2();
            topSegment.q = entity.ZPos.TopRight.ToVector2();
            Point topCenter = topSegment.GetCenterAsPoint();
            //Position/size of Visual Cluster which then will be associated with Topic
            double relativeX = topCenter.X - topicEntityWidth / 2;
            double relativeY = topCenter.Y - TopicToEntityDistance;

            position = new Rect(relativeX, relativeY, topicEntityWidth, topicEntityHeight);
            returnValue = true;
            return returnValue;
        }
    }
}
