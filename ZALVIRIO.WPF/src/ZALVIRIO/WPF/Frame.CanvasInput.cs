/*
 * Drives the frame's spatial canvas: it switches between the canvas and list views with
 * storyboards, shows and hides the tree pane, and wires up the zoomable canvas, its shadow layer
 * and its links layer as they load. It also handles mouse press, drag and release on canvas items.
 * When the main canvas loads, it subscribes to the canvas's Offset, Scale and IsBusy changes.
 * Those handlers copy offset and scale onto the shadow and links layers so all three stay aligned.
 * A drag starts with InputMoveBegin, which records the starting positions of the selected
 * entities. On mouse-up, InputMoveEnd looks at what lies under the pointer and drops the selection
 * into a list or a graph view, links it to another item, or just saves the new positions; the
 * recorded start positions let the first three put items back first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZALVIRIO.Collections.Generic;
using ZALVIRIO.Core;
using ZALVIRIO.Telemetry;
using ZALVIRIO.Semantic.Core;
using Syncfusion.Windows.Controls.Navigation;

namespace ZALVIRIO.WPF
{
    public partial class Frame : UserControl, IFrame, INotifyPropertyChanged
    {
        #region Collapsing And Expanding StoryBoards

        /// <summary>
        /// Unchecks the list toggle, plays the list collapse storyboard and swaps visibility to
        /// show the canvas. It then plays the spatial expand storyboard and checks the spatial
        /// toggle, so the two toggles end in opposite states. Unlike SwitchToStructuredView, it
        /// leaves the tree pane as it is.
        /// </summary>
        private void SwitchToSpatialView()
        {
            toggleButtonListView.IsChecked = false;

            BeginStoryboard((Storyboard)Resources["collapseListViewStoryBoard"]);
            cvListView.Visibility = Visibility.Collapsed;
            cvCanvas.Visibility = Visibility.Visible;
            BeginStoryboard((Storyboard)Resources["expandSpatialViewStoryBoard"]);

            toggleButtonSpatialView.IsChecked = true;
        }

        /// <summary>
        /// Mirror of SwitchToSpatialView for the list view. It also calls ShowTreeViewPane, so
        /// entering the structured view always ends with the pane shown and its toggle checked.
        /// </summary>
        private void SwitchToStructuredView()
        {
            toggleButtonSpatialView.IsChecked = false;

            BeginStoryboard((Storyboard)Resources["collapseSpatialViewStoryBoard"]);
            cvCanvas.Visibility = Visibility.Collapsed;
            cvListView.Visibility = Visibility.Visible;
            BeginStoryboard((Storyboard)Resources["expandListViewStoryBoard"]);

            toggleButtonListView.IsChecked = true;
            ShowTreeViewPane();
        }

        /// <summary>
        /// Whatever its name, this handler switches to the structured list view, which also opens
        /// the tree pane.
        /// </summary>
        private void toggleButtonTreeView_Click(object sender, RoutedEventArgs e)
        {
            SwitchToStructuredView();
        }

        /// <summary>
        /// Runs from the toggle's Click, after the button has flipped its own IsChecked, so the
        /// pane follows the new button state. It reads IsChecked.Value, so the toggle must stay
        /// two-state and never be null.
        /// </summary>
        private void ToggleTreeViewPaneVisibility()
        {
            bool isTreeViewPaneIsToBeVisible = (btnToggleTreeViewPaneVisibility.IsChecked.Value);
            if (isTreeViewPaneIsToBeVisible)
            {
                ShowTreeViewPane();
            }
            else
            {
                HideTreeViewPane();
            }
        }

        /// <summary>
        /// Acts only while _isTreeViewPaneVisible is true, so repeated calls do not replay the
        /// collapse storyboard. Setting IsChecked from code does not raise Click, so this does not
        /// re-enter ToggleTreeViewPaneVisibility.
        /// </summary>
        public void HideTreeViewPane()
        {
            if (_isTreeViewPaneVisible)
            {
                btnToggleTreeViewPaneVisibility.IsChecked = false;
                BeginStoryboard((Storyboard)Resources["collapseTreeViewBarStoryBoard"]);
                _isTreeViewPaneVisible = false;
            }
        }

        /// <summary>
        /// Syncs the toggle and the flag separately. The toggle is checked only if it is not
        /// already checked, and the expand storyboard plays only when the flag says the pane is
        /// hidden. The flag is set to true in every case.
        /// </summary>
        public void ShowTreeViewPane()
        {
            if (btnToggleTreeViewPaneVisibility.IsChecked.Value == false)
                btnToggleTreeViewPaneVisibility.IsChecked = true;
            if (_isTreeViewPaneVisible == false)
                BeginStoryboard((Storyboard)Resources["expandTreeViewBarStoryBoard"]);
            _isTreeViewPaneVisible = true;
        }

        private void btnToggleTreeViewPaneVisibility_Click(object sender, RoutedEventArgs e)
        {
            ToggleTreeViewPaneVisibility();
        }

        #endregion

        #region Events

        /// <summary>
        /// True until ZoomableCanvas_Loaded has captured the main canvas; mouse-down handling
        /// returns early while it holds.
        /// </summary>
        private bool NotCanvas()
        {
            return CanvasControl == null;
        }

        #endregion

        #region Canvas & Shadow

        /// <summary>
        /// Loaded can fire more than once for the same element, so the null check limits the
        /// subscriptions below to the first load and prevents duplicate handlers.
        /// </summary>
        private void ZoomableCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            if (CanvasControl == null)
            {
                CanvasControl = (ZoomableCanvas)sender;

                // Touch frames come from the static Touch.FrameReported event, which is
                // application-wide rather than tied to this canvas.
                Touch.FrameReported += new TouchFrameEventHandler(Touch_FrameReported);

                // AddValueChanged attaches a change callback for one dependency property on this
                // one canvas instance. Offset, Scale and IsBusy are each forwarded to a handler
                // below.
                var offsetPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ZoomableCanvas.OffsetProperty, typeof(ZoomableCanvas));

                offsetPropertyDescriptor.AddValueChanged(CanvasControl, OnCanvasOffsetChanged);

                var scalePropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ZoomableCanvas.ScaleProperty, typeof(ZoomableCanvas));
                scalePropertyDescriptor.AddValueChanged(CanvasControl, OnCanvasScaleChanged);

                var isBusyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ZoomableCanvas.IsBusyProperty, typeof(ZoomableCanvas));
                isBusyPropertyDescriptor.AddValueChanged(CanvasControl, OnCanvasIsBusyChanged);

                // Gives the list box a callback, so a drag on an item starts with InputMoveBegin
                // capturing the start positions.
                lbCanvas.InputMoveBegin = InputMoveBegin;

                FinallyLoaded();
            }
        }

        /// <summary>
        /// Same first-load capture for the shadow canvas. It needs no subscriptions of its own
        /// because the main canvas handlers push offset and scale onto it.
        /// </summary>
        private void ZoomableShadow_Loaded(object sender, RoutedEventArgs e)
        {
            if (ShadowControl == null)
            {
                ShadowControl = (ZoomableCanvas)sender;

                FinallyLoaded();
            }
        }

        /// <summary>
        /// First-load capture of the links layer. FinallyLoaded does not wait for it, so the offset
        /// and scale handlers check it for null separately.
        /// </summary>
        private void LinksCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            if (LinksCanvas == null)
            {
                LinksCanvas = (ZoomableCanvas)sender;

                FinallyLoaded();
            }
        }

        /// <summary>
        /// Runs DoFinallyLoaded exactly once, on whichever Loaded event (main canvas or shadow)
        /// arrives second. The IsFinallyLoaded flag blocks later calls, such as one from the links
        /// canvas loading afterwards.
        /// </summary>
        private void FinallyLoaded()
        {
            if (!IsFinallyLoaded && CanvasControl != null && ShadowControl != null )
            {
                IsFinallyLoaded = true;
                DoFinallyLoaded();
            }
        }

        /// <summary>
        /// Keeps the shadow and links layers panned to the main canvas's offset, then refreshes the
        /// current viewport. Nothing happens until both the shadow and a model exist, so an offset
        /// set before then is not copied until the next change.
        /// </summary>
        private void OnCanvasOffsetChanged(object? sender, EventArgs e)
        {
            if (ShadowControl != null && Model != null)
            {
                ShadowControl.Offset = CanvasControl.Offset;
                if(LinksCanvas != null)
                    LinksCanvas.Offset = CanvasControl.Offset;

                var vpCenter = CanvasControl.ActualViewbox.GetCenter();

                UpdateCurrentViewport();
            }
        }

        /// <summary>
        /// Copies the new scale to the shadow and links layers and hands it to the model as Lod, so
        /// level of detail follows zoom. For example, zooming the canvas to 2.0 sets both layer
        /// scales and Model.Lod to 2.0.
        /// </summary>
        private void OnCanvasScaleChanged(object sender, EventArgs e)
        {
            if (ShadowControl != null && Model != null)
            {
                var ratio = ShadowControl.Scale / CanvasControl.Scale;

                ShadowControl.Scale = CanvasControl.Scale;
                if(LinksCanvas != null)
                    LinksCanvas.Scale = CanvasControl.Scale;

                Model.Lod = CanvasControl.Scale;
            }
        }

        /// <summary>
        /// Schedules the update through DelayInvoke under the key "canvasIsBusy" with a half-second
        /// delay. The callback reads CanvasControl.IsBusy when it runs, so it reflects the state at
        /// that moment, not at the time of the change.
        /// </summary>
        private void OnCanvasIsBusyChanged(object? sender, EventArgs e)
        {
            Dispatcher.DelayInvoke("canvasIsBusy", () => {

                if (CanvasControl.IsBusy)
                {
                    // AppStarting is the arrow-with-busy-indicator cursor, which signals work in
                    // progress while leaving the canvas usable.
                    Cursor = Cursors.AppStarting;
                }
                else
                {
                    Cursor = Cursors.Arrow;
                }

                // Subscribers receive the same IsBusy value the cursor was set from.
                if (OnIsBusyChanged != null)
                    OnIsBusyChanged(CanvasControl.IsBusy);

            }, TimeSpan.FromSeconds(.5), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Saves the viewport centre, the whole viewbox and the scale as the user's last position,
        /// tagged with the given action kind (Command by default). It returns at once when there is
        /// no model.
        /// </summary>
        private void UpdateUserMarker(SemanticActionKinds action = SemanticActionKinds.Command)
        {
            if(Model == null) return;

            var center = CanvasControl.ActualViewbox.GetCenter();
            if (Model.TrySaveLastUserPosition(center, CanvasControl.ActualViewbox, CanvasControl.Scale, action))
            {
            }
        }


        #endregion

        /// <summary>
        /// Hides the hamburger menu before opening the rules and alerts dialog.
        /// </summary>
        private void rulesAndAlertsButton_Click(object sender, RoutedEventArgs e)
        {
            DoHamburgerMenuHide();
            // A closed window can't be shown again, so a new one takes its place.
            if (!_raasd.IsVisible) _raasd = new RulesAndAlertsSettingsDialog();
            // Show opens the dialog modeless, so the frame stays usable while it is open.
            _raasd.Show();
        }

        #region Find Visual Children

        /// <summary>
        /// Debug helper that builds a throwaway quad tree holding rect and a 100 by 100 square at
        /// point. It then queries the items that intersect rect, and rect itself is one of the two
        /// entries queried.
        /// </summary>
        private string DebugDoCheckIfItemIntersectsWithActualViewbox(Rect rect, Point point)
        {
            Rect r2 = new Rect(point.X, point.Y, 100, 100);
            PriorityQuadTree<Rect> Items = new PriorityQuadTree<Rect>();
            Items.Insert(rect, rect, 100);
            Items.Insert(r2, r2, 100);
            var list = Items.GetItemsIntersecting(rect).ToList();
            if (list.Count > 0)
                return "within";
            else return "outside";
        }
        /// <summary>
        /// Debug helper that scans the model's spatial index for the entry with a matching entity
        /// Id. It reports how far that entry's rectangle's top-left lies from the entity's current
        /// ZPos top-left, or that the entity is not in the index; a non-zero distance means the
        /// index holds an old position.
        /// </summary>
        private string DebugDoCheckIfItemIntersectsWithActualViewbox(Rect rect, Entity entity)
        {
            IPriorityQuadTree<Tuple<int, IEntity, Rect>> ins = Model.Entities.SpatialIndex;

            var finded = ins.Where(s => s.Item2.Id == entity.Id).FirstOrDefault();

            if (finded != null)
            {
                double distance = entity.ZPos.Location.Distance(finded.Item3.Location);
                return "Distance between item in index and actual item: " + distance;
            }
            else return "item NOT in index";
        }

        private void FileBackingEntity_Border_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void ZoomableCanvasItemViewTemplate_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Returns fe when it is itself a Button, otherwise its nearest Button ancestor in the
        /// visual tree, or null. Mouse down and up use it to tell whether a click landed inside a
        /// button.
        /// </summary>
        private Button FindButton(FrameworkElement fe)
        {
            if (fe == null)
                return null;
            else if (fe is Button)
                return (Button)fe;
            else
                return fe.FindVisualParent<Button>();
        }
        /// <summary>
        /// Shifts every selected Entity that is live and not a user identifactor by diff, keeping
        /// its size. For example, diff (10, -5) moves a ZPos at (100, 100) to (110, 95). Selected
        /// items that are not Entity instances are skipped.
        /// </summary>
        private void InputMove(Vector diff)
        {
            foreach (var item in lbCanvas.SelectedItems)
            {
                var selectedItem = item as Entity;
                if (selectedItem != null && selectedItem.IsLive && !selectedItem.IsUserIdentifactor())
                {
                    selectedItem.ZPos = new Rect(selectedItem.ZPos.TopLeft + diff, selectedItem.ZPos.Size);
                }
            }
        }

        #endregion

        /// <summary>
        /// Starts a drag for baseItem, the item under the pointer, by collecting the selected
        /// entities that are live and not user identifactors. If baseItem is not among them,
        /// InputMoveCancel replaces lastSelected with an empty list. The start-position map below
        /// then ends up empty, and no item can be put back later. Exceptions are logged rather than
        /// thrown.
        /// </summary>
        private void InputMoveBegin(IEntity baseItem)
        {
            lastSelected = new List<IEntity>();

            try
            {
                foreach (var item in lbCanvas.SelectedItems)
                {
                    var entity = item as IEntity;
                    if (entity != null && entity.IsLive && !entity.IsUserIdentifactor())
                    {
                        lastSelected.Add(entity);
                    }
                }

                if (!lastSelected.Contains(baseItem))
                {
                    InputMoveCancel();
                }

                RememberLastSelectedPositionsInTheBeginningOfTheMovement(lastSelected);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        /// <summary>
        /// Reuses the dictionary between drags, clearing it first. If the list held the same entity
        /// twice, Add would throw and InputMoveBegin's catch would log it, keeping the entries
        /// added before that point.
        /// </summary>
        private void RememberLastSelectedPositionsInTheBeginningOfTheMovement(List<IEntity> lastSelected)
        {
            //If something has stayed here - clear
            if (originalPositions != null)
                originalPositions.Clear();
            else originalPositions = new Dictionary<IEntity, Point>();
            //Saving original positions
            foreach (var selected in lastSelected)
            {
                // Only the top-left is kept; ReturnItemsBack restores it together with the item's
                // size at the time of restoring.
                originalPositions.Add(selected, selected.ZPos.TopLeft);
            }
        }

        /// <summary>
        /// Finishes a drag at position, given in canvas coordinates. It finds which selected item's
        /// container holds the pointer and gathers the other nearby entities whose containers
        /// overlap that item. It then picks one action in priority order: drop into a list, else
        /// drop into a graph view, else link to the first item under it unless that item is a
        /// Topic. Each of the three first moves the dragged items back to their start positions,
        /// and positions are saved afterwards.
        /// </summary>
        private void InputMoveEnd(Point position)
        {
            var t0 = DateTime.UtcNow;
            if (lbCanvas.SelectedItems.Count > 0)
            {
                IEntity visualItem = null;
                // itemUnderPointer stays a default Rect and visualItem stays null when no selected
                // container contains the point.
                Rect itemUnderPointer = GetVisualItemAndBoundaries(lbCanvas.SelectedItems, position, out visualItem);

                // Entities the model finds at the point. The dragged ones are removed next, so the
                // selection cannot be dropped onto itself.
                var intersectedInEpsilonRadius = Model.GetEntitiesAt(position, false);

                var visualChildrenWithin = GetVisualChildrenWithin(intersectedInEpsilonRadius.Except(lbCanvas.SelectedEntities).ToList(), itemUnderPointer);

                // Only selected entities that are not in Model.KnownEntities take part in the
                // actions and saves below.
                var selected = lbCanvas.SelectedEntities.Except(Model.KnownEntities).ToList();

                List<IEntity> allUnderItems = new List<IEntity>();

                bool isInsertIntoList = false;
                IEntity insertOverList = null;

                bool isInsertIntoGraph = false;
                IEntity insertOverGraph = null;

                bool isLinkEntities = false;
                IEntity toLink = null;

                // Overlaps are examined only when both lists are non-empty; otherwise all three
                // action flags stay false.
                if (visualChildrenWithin.Count > 0 && selected.Count > 0)
                {
                    // Skips hidden items, user identifactors, items still in the selection and the
                    // item under the pointer.
                    foreach (var item in visualChildrenWithin)
                    {
                        if (item.IsHidden)
                            continue;
                        if (item.IsUserIdentifactor())
                            continue;
                        if (selected.Contains(item))
                            continue;
                        if (item.Equals(visualItem))
                            continue;

                        allUnderItems.Add(item);
                    }


                    if (allUnderItems.Count > 0)
                    {
                        // Lists win over everything else: the first list under the dragged item
                        // that is not itself selected (matched by Id) becomes the target.
                        var choosenItem = allUnderItems.Where(l => l.IsList).Where(l => !selected.Any(s => s.Id == l.Id)).FirstOrDefault();
                        if (choosenItem != null)
                        {
                            insertOverList = choosenItem;
                            isInsertIntoList = true;
                        }
                        else
                        {
                            // A graph view is looked for, by its exact Kind string, only when no
                            // list qualified.
                            var choosenGraphItem = allUnderItems.Where(l => l.Kind == "DalviRia.Kinds.Views.GraphView").Where(l => !selected.Any(s => s.Id == l.Id)).FirstOrDefault();
                            if (choosenGraphItem != null)
                            {
                                insertOverGraph = choosenGraphItem;
                                isInsertIntoGraph = true;
                            }
                            else
                            {
                                // With neither a list nor a graph view, the first remaining item
                                // becomes the link target. If that item is a Topic, no action flag
                                // is set and the move is only saved.
                                toLink = allUnderItems.First();
                                if (toLink.Kind != "DalviRia.Kinds.Topic")
                                    isLinkEntities = true;
                            }
                        }
                    }

                }

                bool inserted = false;

                if (isInsertIntoList)
                {
                    // Restores the start positions first, so the dropped items' canvas positions
                    // end as they were before the drag.
                    ReturnItemsBack(selected);

                    inserted = PutEntitiesToList(selected, insertOverList);
                    if (!inserted)
                    {
                        // Returning here skips both the position saving below and the final
                        // lastSelected.Clear().
                        return;
                    }

                    lbCanvas.SelectedItems.Clear();
                }
                else if (isInsertIntoGraph)
                {
                    ReturnItemsBack(selected);

                    // PutEntitiesToGraph shows its own message on failure, so this branch only has
                    // to return.
                    inserted = PutEntitiesToGraph(selected, insertOverGraph);
                    if (!inserted)
                    {
                        return;
                    }

                    lbCanvas.SelectedItems.Clear();
                }
                else if (isLinkEntities)
                {
                    ReturnItemsBack(selected);

                    // Linking needs exactly one eligible dragged item, and LinkEntities shows a
                    // message otherwise. The selection is kept after linking.
                    LinkEntities(selected, toLink);
                }

                // Two save paths. If any dragged item is a Topic, or exactly one item is dragged,
                // each item is saved and, unless it is a Topic, its cluster index entry is updated
                // and logged one by one. Otherwise all items are saved first and the index is
                // updated once for the whole list. For example, three notes take the batch path,
                // while one note plus one Topic take the per-item path.
                if (selected.Where(s => s.Kind == "DalviRia.Kinds.Topic").Count() != 0 || selected.Count == 1)
                {
                    foreach (var item in selected)
                    {
                        Entity selectedItem = item as Entity;
                        if (selectedItem != null && selectedItem.IsLive && !selectedItem.IsUserIdentifactor())
                        {
                            // Each save is stamped with the current context's UID as the changer.
                            selectedItem.UIdChanger = CurrentModelContext.UID;
                            selectedItem.SaveChanges(SemanticActionKinds.Forward);

                            if (selectedItem.Kind != "DalviRia.Kinds.Topic")
                            {
                                Log.Info("Entity's position changed");
                                if (Model.TryUpdateVisualClustersIndex(selectedItem))
                                    Log.Info("Successfully updated In-Memory Index for '"+selectedItem.Title+"'");
                                else
                                    Log.Info("Failed to update In-Memory Index for '" + selectedItem.Title + "'");
                            }
                            else
                                this.Telemetry(SemanticActionKinds.Exit, "");
                        }
                    }
                }
                else
                {
                    foreach (var item in selected)
                    {
                        Entity selectedItem = item as Entity;
                        if (selectedItem != null && selectedItem.IsLive && !selectedItem.IsUserIdentifactor())
                        {
                            selectedItem.UIdChanger = CurrentModelContext.UID;
                            selectedItem.SaveChanges(SemanticActionKinds.Forward);
                        }
                    }
                    Model.TryUpdateVisualClustersIndex(selected);
                }
            }
            // Runs on every path that does not return early, so the next drag starts clean. It
            // relies on InputMoveBegin or InputMoveCancel having created lastSelected.
            lastSelected.Clear();
        }

        #region Links Entities

        /// <summary>
        /// Puts each live item that is not a user identifactor and has a recorded start back at
        /// that top-left, keeping its current width and height, and saves it. Items missing from
        /// originalPositions stay where they were dropped.
        /// </summary>
        private void ReturnItemsBack(List<IEntity> selected)
        {

            List<IEntity> selectedOrdered = new List<IEntity>();

            foreach (var selectedEntity in selected)
            {
                if (selectedEntity != null && selectedEntity.IsLive && !selectedEntity.IsUserIdentifactor())
                    selectedOrdered.Add(selectedEntity);
            }

            foreach (var selectedItem in selectedOrdered)
            {
                if (originalPositions.ContainsKey(selectedItem))
                {
                    var original = originalPositions[selectedItem];
                    selectedItem.ZPos = ConstructZPosFromPoint(original, selectedItem.ZPos);
                    selectedItem.SaveChanges(SemanticActionKinds.Forward);
                }
            }
        }

        /// <summary>
        /// Keeps zPos's size and replaces only its position. For example, point (5, 8) with a 200
        /// by 100 rect gives Rect(5, 8, 200, 100).
        /// </summary>
        private Rect ConstructZPosFromPoint(Point originalPosition, Rect zPos)
        {
            return new Rect(originalPosition.X, originalPosition.Y, zPos.Width, zPos.Height);
        }

        /// <summary>
        /// Filters the same way as ReturnItemsBack, then links only when exactly one item is left.
        /// Zero or several items produce a message box and no link.
        /// </summary>
        private void LinkEntities(List<IEntity> selected, IEntity itemToLinkWith)
        {
            List<IEntity> selectedOrdered = new List<IEntity>();

            foreach (var selectedEntity in selected)
            {
                if (selectedEntity != null && selectedEntity.IsLive && !selectedEntity.IsUserIdentifactor())
                    selectedOrdered.Add(selectedEntity);
            }


            if (selectedOrdered.Count == 0)
            {
                MessageBox.Show("Please choose at least one item to link with", "Callavio Universe");
            }
            else if (selectedOrdered.Count > 1)
            {
                MessageBox.Show("Sorry I can link only single items together for now", "Callavio Universe");
            }
            else
                LinkTwoItemsTogether(selectedOrdered.FirstOrDefault(), itemToLinkWith);
        }

        #endregion

        #region Operate Lists
        /// <summary>
        /// Returns false only when no list was given; otherwise it adds the items and returns true
        /// once AddEntitiesToList returns.
        /// </summary>
        private bool PutEntitiesToList(List<IEntity> selected, IEntity firstObtainedList)
        {
            if (firstObtainedList != null)
            {
                AddEntitiesToList(selected, firstObtainedList);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Delegates to the graph schema's TryAddEntities and shows a message box when that returns
        /// false, so callers only need the bool.
        /// </summary>
        private bool PutEntitiesToGraph(List<IEntity> selected, IEntity graphViewOver)
        {
            if (ZALVIRIO.Apps.Graph.Schemas.GraphViewItem.TryAddEntities(graphViewOver, selected))
                return true;
            else {

                MessageBox.Show("Sorry but I couldn't add these items to this graph view. Try again after the next update.", "Callavio Universe");

                return false;
            }
        }
        #endregion
        #region Operate Items
        /// <summary>
        /// Returns the canvas rectangle of the first selected item, in SelectedItems order, whose
        /// container contains position, and sets visualItem to that item. Items with no realized
        /// container, as happens with virtualized off-screen items, are skipped.
        /// </summary>
        private Rect GetVisualItemAndBoundaries(IList selectedItems, Point position, out IEntity visualItem)
        {
            var result = new Rect();
            visualItem = null;
            foreach (var selectedItem in selectedItems)
            {
                ListBoxItem container = lbCanvas.ItemContainerGenerator.ContainerFromItem(selectedItem) as ListBoxItem;
                if (container == null)
                    continue;
                var boundaries = GetActualBoundariesInZoomableCanvas(container, CanvasControl);
                if (boundaries.Contains(position))
                {
                    result = boundaries;
                    visualItem = selectedItem as IEntity;

                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps the candidates whose container rectangle overlaps itemUnderPointer at all, so
        /// partial overlap is enough. Candidates with no realized container are dropped.
        /// </summary>
        private List<IEntity> GetVisualChildrenWithin(List<IEntity> intersectedInEpsilonRadius, Rect itemUnderPointer)
        {
            List<IEntity> result = new List<IEntity>();
            foreach (var intersectedEntity in intersectedInEpsilonRadius)
            {
                ListBoxItem container = lbCanvas.ItemContainerGenerator.ContainerFromItem(intersectedEntity) as ListBoxItem;
                if (container == null)
                    continue;
                var boundaries = GetActualBoundariesInZoomableCanvas(container, CanvasControl);
                if (boundaries.IntersectsWith(itemUnderPointer))
                    result.Add(intersectedEntity);
            }

            return result;
        }
        /// <summary>
        /// Point variant of GetVisualChildrenWithin: it keeps the candidates whose container
        /// rectangle contains position.
        /// </summary>
        private List<IEntity> GetVisualChildren(List<IEntity> intersectedInEpsilonRadius, Point position)
        {
            List<IEntity> result = new List<IEntity>();
            foreach (var intersectedEntity in intersectedInEpsilonRadius)
            {
                ListBoxItem container = lbCanvas.ItemContainerGenerator.ContainerFromItem(intersectedEntity) as ListBoxItem;
                if (container == null)
                    continue;
                var boundaries = GetActualBoundariesInZoomableCanvas(container, CanvasControl);
                if (boundaries.Contains(position))
                    result.Add(intersectedEntity);
            }

            return result;
        }

        /// <summary>
        /// Takes the position from the container's Canvas.Left and Canvas.Top values and the size
        /// from GetActualBoundaries. Only the width and height of that second result are used.
        /// </summary>
        private Rect GetActualBoundariesInZoomableCanvas(ListBoxItem container, ZoomableCanvas canvasControl)
        {
            var actualBoundaries = (container as FrameworkElement).GetActualBoundaries();

            Rect realBoundaries = new Rect(Canvas.GetLeft(container).GetValueOrDefault(), Canvas.GetTop(container).GetValueOrDefault(), actualBoundaries.Width, actualBoundaries.Height);
            return realBoundaries;
        }

        #endregion      

        /// <summary>
        /// Clears the old list before replacing it with a new empty one, so code still holding the
        /// old list also sees it emptied.
        /// </summary>
        private void InputMoveCancel()
        {
            if (lastSelected != null)
                lastSelected.Clear();
            lastSelected = new List<IEntity>();
        }

        #region DoMouseMove

        /// <summary>
        /// Preview handler for mouse down. It bails out when touches are over the scroll pane, when
        /// the press is inside a CheckBox, when mouse input is off, or before the canvas has
        /// loaded. Otherwise it closes open panes and menus, and decides whether the press is on an
        /// entity or on empty canvas. It then handles a double click on an entity, double and
        /// triple clicks on the canvas, and a right-button hold.
        /// </summary>
        private void DoPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (scrollByPane.AreAnyTouchesOver)
                return;

                FrameworkElement fe = sender as FrameworkElement;
            // A press inside a CheckBox is left entirely to the check box.
            CheckBox ckb = fe.TryFindParent<CheckBox>();

            if (ckb != null)
            {
                return;
            }

            // GetMessageExtraInfo returns extra data attached to the current input message; only
            // its upper 24 bits are compared below.
            uint extraInfo = GetMessageExtraInfo();

            // would we do this for just touch? there doesn't seem to be a way to tell, though
            bool isStylusAndTouch = (extraInfo & 0xFFFFFF00) == 0xFF515700;

            // Touch-originated presses are only recorded as telemetry here and then continue to
            // the UseMouse check.
            if (isStylusAndTouch)
            {
                this.Telemetry(OperationKind.Touch, "");
            }

            if (!UseMouse)
                return;

            // Both drag modes are reset before the canvas check, so a mode from an earlier press
            // does not carry into mouse up.
            isMouseMoveCanvas = false;
            isMouseMoveObject = false;

            if (NotCanvas())
            {
                return;
            }

            var newMouseClickTime = DateTime.Now;

            Point Source = e.GetPosition(lbCanvas);

            bool isTool = e.OriginalSource is System.Windows.Controls.Primitives.Thumb; //tools : resizing and rotating
            FrameworkElement fe2 = ((RoutedEventArgs)e).OriginalSource as FrameworkElement;
            MouseDownOriginalSource = fe2;
            Button originalSourceButton = FindButton(fe2);
            bool wasOriginalSourceAButton = originalSourceButton != null;
            // An element tagged "Can't Touch This", a radial menu press and an entity being
            // resized all set isTagTopicLink. That flag keeps the press out of the click handling
            // below and marks it handled.
            bool isTagTopicLink = fe2 != null ? (fe2.Tag as string) == "Can't Touch This" : false;

            bool isRadialMenuClicked = e.OriginalSource is Syncfusion.Windows.Controls.Navigation.SfRadialMenu || e.OriginalSource is Syncfusion.Windows.Controls.Navigation.SfRadialMenuItem;

            if (isRadialMenuClicked)
            {
                isTagTopicLink = true;
            }

            // A click on the radial menu leaves it open; any other press hides it.
            if (MenuVisible && !isRadialMenuClicked)
            {
                DoMenuHide(sender, e);
            }

            HideSettingsPane();
            HideHamburgerPane();

            // The apps pane is closed only while its add icon is visible.
            if (appsPaneButton.IsChecked.GetValueOrDefault() && appsPaneButtonAddIcon.Visibility == Visibility.Visible)
                HideAppsPane(false);

            HideUserAccountPane();

            object itemAt = fe2 != null ? fe2.DataContext : null;
            IEntity entity = itemAt as IEntity ;

            // An element whose DataContext is an IEntity counts as an item press; anything else
            // counts as a press on empty canvas.
            isMouseMoveCanvas = entity == null;
            isMouseMoveObject = entity != null;

            if (isMouseMoveObject)
                if (entity.IsBeingResized)
                    isTagTopicLink = true;

            if(!isTool && !wasOriginalSourceAButton && !isTagTopicLink && ((Source.X < lbCanvas.ActualWidth || Source.X > 0 || Source.Y < lbCanvas.ActualHeight) || Source.Y > 0))
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    // OnHidePanes is raised unless the event's Source is this Frame itself.
                    if(e.Source.GetType() != typeof(Frame))
                    {
                        if(OnHidePanes != null)
                            OnHidePanes();
                    }

                    if (isMouseMoveObject)
                    {
                        // Detects a double click by hand: a second press on the same entity within
                        // 0.75 seconds of the last one. For example, presses at 0.0 s and 0.5 s
                        // open the item with DoDoubleClick, while presses at 0.0 s and 0.9 s are
                        // two plain clicks. entity is then set to null, so lastClicked clears and
                        // a third quick press is not another double click.
                        if (lastClicked == entity && (newMouseClickTime - LastClickTime).TotalSeconds < 0.75)
                        {
                            Dispatcher.DelayInvoke("clickHold", null, 1, DispatcherPriority.Normal);
                            //disable mouse-event-crazy mode
                            isMouseMoveCanvas = false;
                            isMouseMoveObject = false;
                            // do double click
                            lbCanvas.LastClickWasTooLongAgo = false;
                            DoDoubleClick(entity);
                            entity = null;

                        }
                        else
                        {
                            lbCanvas.LastClickWasTooLongAgo = true;
                        }
                    }

                    // Clicking on the canvas actions

                    // Use triple click to create new notes
                    if (isMouseMoveCanvas)
                    {
                        // Canvas presses use WPF's ClickCount instead: two clicks zoom in and
                        // three create a sticky note. A triple click therefore also zooms in on
                        // its second press.
                        lbCanvas.Focus();
                        if (e.ClickCount == 3)
                        {
                            DoCreateStickyNote();
                        }
                        else if (e.ClickCount == 2)
                        {
                            DoZoomInWithMouseDoubleClick();
                        }
                    }
                        
                }
                else if (e.ChangedButton == MouseButton.Right)
                {
                    // Focus moves to the canvas only for a right press on empty canvas.
                    if (entity == null)
                        lbCanvas.Focus();
                    
                    //Cancel hold if this is RTB
                    if (sender.GetType() != typeof(RichTextBox))
                        DoMouseHold(Source, entity);
                }
            }
            else {
                // Marking the press handled stops its normal routing. For buttons,
                // DoPreviewMouseUp invokes the button through its automation peer when press and
                // release land on the same element.
                e.Handled = true;
            }

            // Recorded on every press that gets this far, including right clicks; after a double
            // click, entity is null here.
            lastMoved = entity;
            lastClicked = entity;
            LastClickTime = newMouseClickTime;
            FirstMousePosition = Source;
            LastMousePosition = Source;
        }

        #endregion

        #region DoMouseUp

        /// <summary>
        /// On left release it invokes a button when press and release hit the same element inside a
        /// button, and it clears the canvas-drag mode. For an item drag, it ends the move at the
        /// pointer position in canvas coordinates.
        /// </summary>
        private void DoPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!UseMouse)
                return;

            FrameworkElement fe = ((RoutedEventArgs)e).OriginalSource as FrameworkElement;
            Button mouseDownButton = FindButton(MouseDownOriginalSource);
            Button mouseUpButton = FindButton(fe);
            bool wasMouseUpAButton = mouseUpButton != null;

            if (e.ChangedButton == MouseButton.Left)
            {
                // The comparison is by element, so pressing on a button's text and releasing on
                // its border does not invoke it.
                if (MouseDownOriginalSource == fe && wasMouseUpAButton)
                {
                    ButtonAutomationPeer peer = new ButtonAutomationPeer(mouseUpButton);
                    if (peer.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoker)
                        invoker.Invoke();
                }

                if (isMouseMoveCanvas == true)
                {
                    isMouseMoveCanvas = false;
                }
                if (isMouseMoveObject == true)
                {
                    Point p = e.GetPosition(CanvasControl);
                    isMouseMoveObject = false;
                    // isMouseMoveObject is already cleared here, so it stays off even if
                    // InputMoveEnd returns early.
                    InputMoveEnd(p);
                }
            }
        }

        #endregion
    }
}
