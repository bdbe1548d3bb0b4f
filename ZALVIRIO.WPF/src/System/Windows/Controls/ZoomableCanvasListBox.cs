/*
 * Extends ListBox so that every item container is a ZoomableCanvasListBoxItem, and routes clicks
 * from items, entities and clusters into selection changes. A click either keeps an existing
 * selection or replaces it with the clicked item, or with a topic cluster's item plus its member
 * items, and then may raise InputMoveBegin. A press on the list box itself clears the selection,
 * sends "LostFocus" to each selected entity and resets SupressSelection. While SupressSelection is
 * true, NotifyEntityClicked ignores clicks until the next clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALVIRIO.Core;

namespace System.Windows.Controls
{
    public class ZoomableCanvasListBox : ListBox
    {
        /// <summary>
        /// Raised with the clicked entity: from item clicks only when LastClickWasTooLongAgo is
        /// true, and from cluster clicks whenever a matching visual cluster is found.
        /// </summary>
        internal Action<IEntity> InputMoveBegin;

        public Model Model
        {
            get;
            set;
        }

        public bool SupressSelection
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true when any selected entity has the given Id; with nothing selected it returns
        /// false.
        /// </summary>
        public bool Selected(string entityId)
        {
            if (SelectedEntities!=null)
            if (SelectedEntities.Count>0)
            {
                var entity = SelectedEntities.Where(i=>i.Id==entityId).FirstOrDefault();

                    if (entity != null)
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a new list on every read, keeping only the SelectedItems that implement IEntity,
        /// so callers can change it without touching the selection.
        /// </summary>
        public List<IEntity> SelectedEntities
        {
            get
            {
                List<IEntity> entities = new List<IEntity>();
                foreach (var item in SelectedItems)
                {
                    if (item is IEntity entity)
                    {
                        entities.Add(entity);
                    }
                }
                return entities;
            }
        }

        public bool LastClickWasTooLongAgo
        {
            get;
            internal set;
        }

        /// <summary>
        /// The base handler is not called, so a left press clears the selection instead of running
        /// the default ListBox selection.
        /// </summary>
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            NotifySelectionClear();
        }

        internal void NotifyListItemClickedEx(ZoomableCanvasListBoxItem item, System.Windows.Input.MouseButton mouseButton)
        {
            var entity = item.GetEntity();
            if (entity != null)
            {
                // Clicking an already selected entity keeps the whole current selection, so a
                // multi-selection stays intact.
                if (SelectedEntities.Contains(entity))
                {
                   
                }
                else
                {
                    SelectedItems.Clear();
                    item.IsSelected = true;
                }

                if(LastClickWasTooLongAgo)
                    if(InputMoveBegin!=null)
                        InputMoveBegin(entity);
            }
        }

        internal void NotifyEntityClicked(IEntity entity, System.Windows.Input.MouseButton mouseButton)
        {
            if (SupressSelection)
                return;

            // When no container exists for the entity the cast yields null and the click is
            // ignored.
            ZoomableCanvasListBoxItem item = ItemContainerGenerator.ContainerFromItem(entity) as ZoomableCanvasListBoxItem;

            if (item != null)
            {
                NotifyListItemClickedEx(item, mouseButton);
            }
        }

        /// <summary>
        /// Selects the cluster's item plus the containers of every entity in the visual cluster
        /// whose Topic.Id equals the cluster entity's Id; an already selected cluster returns at
        /// once.
        /// </summary>
        void ClusterClick(IEntity clusterEntity)
        {
            if (SelectedEntities.Contains(clusterEntity))
                return;

            SelectedItems.Clear();
            ZoomableCanvasListBoxItem item = ItemContainerGenerator.ContainerFromItem(clusterEntity) as ZoomableCanvasListBoxItem;

            if (item != null)
            {
                item.IsSelected = true;

                 var vc = Model.VisualClusters.Where(vc => vc.Topic.Id == clusterEntity.Id).FirstOrDefault();

                if (vc != null)
                {
                    foreach (var e in vc.Entities)
                    {
                        var dpo = ItemContainerGenerator.ContainerFromItem(e);
                        ZoomableCanvasListBoxItem cli = dpo as ZoomableCanvasListBoxItem;
                        if (cli != null)
                            cli.IsSelected = true;
                    }

                    if (InputMoveBegin != null)
                        InputMoveBegin(clusterEntity);
                }
            }
        }

        internal void NotifyClusterItemClicked(IEntity clusterEntity, System.Windows.Input.MouseButton mouseButton)
        {
            if (clusterEntity != null)
            {
                // Only entities of this kind are handled as clusters; any other kind is ignored.
                if (clusterEntity.Kind == "DalviRia.Kinds.Topic")
                {
                    ClusterClick(clusterEntity);
                }
            }
        }

        internal void NotifySelectionClear()
        {
            // Changed is sent before the clear because SelectedEntities is read from
            // SelectedItems.
            foreach (var item in SelectedEntities)
            {
                item.Changed("LostFocus");
            }

            SelectedItems.Clear();
            if (SupressSelection)
                SupressSelection = false;
        }

        /// <summary>
        /// The casts in the click handlers rely on every generated container being this type.
        /// </summary>
        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            return new ZoomableCanvasListBoxItem();
        }
    }
}
