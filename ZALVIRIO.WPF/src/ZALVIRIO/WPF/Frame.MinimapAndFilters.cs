/*
 * Adds the sidebar, minimap and filter behaviour to the Frame control: touch drags from the name
 * and date lists, minimap drawing and panning, the scroll-by pane with its tabs, and the entity
 * filters. Entity events and minimap clicks set the _useRendering flag, and DrawMinimap resets it
 * after redrawing from the model, the canvas offset and scale, the canvas selection and the search
 * results. The tab handler sets _currentScrollKind, which TryGetCurrentSidebarListAndScroller uses
 * to pick a list and its ScrollViewer; InitNavigationBar must run first so those viewers are
 * found. The filter predicates and the static app-source collections decide which entities are
 * listed or shown in space, and FilterBy changes reach the window title and the FilterByChanged
 * event.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ZALVIRIO.Collections.ObjectModel;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Storage;
using ZALVIRIO.WPF.Data;
using Syncfusion.Windows.Tools.Controls;
using ZALVIRIO.Semantic;
using IEntity = ZALVIRIO.Core.IEntity;
using ZALVIRIO.Telemetry;

namespace ZALVIRIO.WPF
{
    public partial class Frame : UserControl, IFrame, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts a drag of the selected list entries once a touch has moved farther from
        /// itemTouchDragStartPoint than the system minimum drag distance on either axis.
        /// </summary>
        private void listViewEntityView_TouchMove(object sender, TouchEventArgs e)
        {
            var list = e.OriginalSource as UIElement;
            // The enclosing item is looked up, but only a CheckBox ancestor changes the flow:
            // touches on a check box return early so they are not turned into drags.
            var containerItem = list.TryFindParent<ListBoxItem>();
            var checkBox = list.TryFindParent<CheckBox>();
            if (checkBox != null)
            {
                return;
            }
            var touchDragEndPoint = new Point();
            ListBox currentList = null;
            // Only the date and name tabs take part; the touch point is measured relative to the
            // list on the selected tab, in the same coordinates as the start point.
            if(scrollByDateTabItem.IsSelected)
            {
                touchDragEndPoint = e.GetTouchPoint(scrollByDateListBox).Position;
                currentList = scrollByDateListBox;
            }
            else if (scrollByNameTabItem.IsSelected)
            {
                touchDragEndPoint = e.GetTouchPoint(scrollByNameListBox).Position;
                currentList = scrollByNameListBox;
            }
            if (currentList.SelectedItems.Count == 0)
            {
                return;
            }
            // For example, a start of (40, 200) and a current point of (45, 230) gives a
            // difference of (-5, -30), and the vertical 30 exceeds the usual minimum, so the drag
            // begins.
            var diff = itemTouchDragStartPoint - touchDragEndPoint;
            var dropPoint = new Point(itemTouchDragStartPoint.X + 100, itemMouseDragStartPoint.Y);
            if (
                Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance
               )
            {
                // A topic expands to the entities of its first matching visual cluster, and each
                // of those entities is checked against both entity id and model id so that two
                // topics sharing an entity add it once. Non-topic entities are added without that
                // check.
                var entityRefsToDrag = new List<EntityRef>();
                foreach (var entityToDrag in currentList.SelectedItems)
                {                    
                    var entity = entityToDrag as Entity;
                    if (entity == null)
                    {
                        continue;
                    }                    
                    if (entity.Kind == "DalviRia.Kinds.Topic")
                    {
                        var cluster = entity.ModelContext.VisualClusters.Where(en => en.Topic.Id == entity.Id).FirstOrDefault();
                        if (cluster == null)
                        {
                            // A topic that has no visual cluster in its model adds nothing to the
                            // drag.
                            continue;
                        }
                        foreach (var en in cluster.Entities)
                        {
                            var isAlreadyAdded = entityRefsToDrag.Any(er => er.EntityId == en.Id && er.ModelId == en.ModelContext.Id);
                            if (isAlreadyAdded)
                            {
                                continue;
                            }
                            entityRefsToDrag.Add(en.ToEntityRef());
                        }
                    }
                    else
                    {
                        entityRefsToDrag.Add(entity.ToEntityRef());
                    }
                }
                var c = new UnifiedListSearchToZoomableSpaceDragDropContainer {
                    Action = DataAction.NavigateToEntityAction,
                    InputType = System.Windows.Input.InputType.Mouse,
                    EntityReferences = entityRefsToDrag
                };
                var data = new DataObject(Data.DataFormats.UnifiedListSearchToZoomableSpaceDragDropContainer, c);                
                // DoDragDrop returns only when the drop has finished; a Move result clears the
                // list selection, while a cancelled drop or another effect leaves it in place.
                DragDropEffects de = DragDrop.DoDragDrop(currentList, data, DragDropEffects.Move);
                if (de == DragDropEffects.Move)
                {
                    currentList.SelectedItems.Clear();                    
                }
            }
        }

        /// <summary>
        /// Returns true for WPF placeholder data contexts, such as the one an item container holds
        /// after it has been disconnected from its item, so that handlers can ignore such
        /// containers. The argument must not be null.
        /// </summary>
        public bool IsSentinelObject(object dataContext)
        {
            return dataContext.GetType().FullName == "MS.Internal.NamedObject" || dataContext.ToString() == "{DisconnectedObject}";
        }

        /// <summary>
        /// Sets the two accent colours that DrawMinimap passes on, and gives the viewport box the
        /// primary screen's aspect ratio. For example, a maximized area of 1920 by 1040 with a box
        /// width of 200 gives a height of about 108.3.
        /// </summary>
        private void InitMinimap()
        {
            m_accentColor = 
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF009DFF");
            m_secondAccentColor = 
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF00CC00");
            var deviceHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            var deviceWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            viewportViewbox.Height = (deviceHeight / deviceWidth) * viewportViewbox.Width;
            viewportViewbox.UpdateLayout();
            // After this subscription, any canvas selection change sets _useRendering, which
            // DrawMinimap clears once it has drawn.
            lbCanvas.SelectionChanged += lbCanvas_SelectionChanged;
        }

        private void lbCanvas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _useRendering = true;
        }

        /// <summary>
        /// A deletion sets the redraw flag and also refreshes the unified list and search pane,
        /// because the removed entity must disappear from them. Adding or moving an entity only
        /// sets the flag.
        /// </summary>
        private void OnEntityDeleted(IEntity entity, EventArgs e)
        {
            _useRendering = true;
            UpdateUnifiedListAndSearchPaneUserInterface();
        }

        private void OnEntityPositionChanged(IEntity entity, EventArgs e)
        {
            _useRendering = true;
        }

        private void OnEntityAdded(IEntity entity, EventArgs e)
        {
            _useRendering = true;
        }

        private void UpdateCurrentViewport()
        {
        }

        /// <summary>
        /// Redraws the minimap from the live model and does nothing while Model is null, which also
        /// leaves _useRendering set.
        /// </summary>
        private void DrawMinimap()
        {
            if (Model != null)
            {
                // Entities of the user identificator kind are removed first, then hidden and
                // non-renderable ones, so the minimap shows only what the canvas can render.
                var appSpaceLookupEntities = Model.Entities.Where(i => i.Kind == "DalviRia.Kinds.UserIdentificator").ToList();
                var entities = Model.Entities.Except(appSpaceLookupEntities).Where(e => !e.IsHidden).Where(e => e.IsRenderable).ToList();
                var selectedEntities = lbCanvas.SelectedEntities;
                var matchedEntities = new List<IEntity>();
                // Search matches are highlighted only while the search pane is visible and has
                // results; otherwise an empty list is passed.
                if(searchPane.IsVisible && searchPane.LastSearchResults != null)
                    matchedEntities = searchPane.LastSearchResults;                
                var offset = CanvasControl.Offset;
                var scale = CanvasControl.Scale;
                // The minimap height follows the canvas aspect ratio at the container's minimum
                // width; for example, a 3000 by 2000 canvas with a minimum width of 240 gives 160.
                var desiredMinimapHeight = (lbCanvas.Height / lbCanvas.Width) * ViewPortContainer.MinWidth;
                // An unset canvas Width is NaN and a zero width gives NaN or infinity, so a fixed
                // height of 100 is used in those cases.
                if (double.IsNaN(desiredMinimapHeight) || double.IsInfinity(desiredMinimapHeight))
                {
                    desiredMinimapHeight = 100;
                }
                ViewPortContainer.MinHeight = desiredMinimapHeight;
               // A canvas taller than wide gets a square minimap; the width is never narrowed, as the
               // next redraw would take the height from it and shrink the minimap again.
               if (ViewPortContainer.MinHeight > ViewPortContainer.MinWidth)
               {
                   ViewPortContainer.MinHeight = ViewPortContainer.MinWidth;
               }
                // The final viewbox argument lets the minimap draw the visible part of the canvas,
                // which ImageViewport_MouseLeftButtonDown later tests with IsPointWithinViewport.
                minimapControl.Draw(entities, selectedEntities, matchedEntities, offset, scale, searchPane.IsVisible, m_accentColor, m_secondAccentColor, lbCanvas.Width, lbCanvas.Height, CanvasControl.ActualViewbox);
                minimapControl.UpdateLayout();
                // Resetting the flag here means a redraw happens again only after another event
                // sets it.
                _useRendering = false;
            }
        }

        private void ImageViewport_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void ImageViewport_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void ImageViewport_StylusEnter(object sender, StylusEventArgs e)
        {
        }

        private void ImageViewport_StylusLeave(object sender, StylusEventArgs e)
        {
        }

        /// <summary>
        /// A press inside the viewport rectangle starts a pan that MouseMove continues; a press
        /// elsewhere animates the canvas to scale 1 at the translated point. Either kind of press
        /// is logged, but not a press while a pan is already running.
        /// </summary>
        private void ImageViewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isMinimapScrolling)
            {
                var x = e.GetPosition(minimapControl).X;
                var y = e.GetPosition(minimapControl).Y;
                var pregmentedPointOnUnscaledCanvas = minimapControl.TranslateFromMinimapToZoomableCanvas(x, y);
                if (minimapControl.IsPointWithinViewport(x, y))
                {
                    // The start point is kept in unscaled canvas coordinates so that each move can
                    // be turned into a canvas delta.
                    _lastMousePositionForMinimap = pregmentedPointOnUnscaledCanvas;
                    _isMinimapScrolling = true;
                    (sender as UIElement)?.CaptureMouse();
                }
                else
                {
                    SetScaleAndOffsetAndAnimate(1, pregmentedPointOnUnscaledCanvas, 0.1);
                    _useRendering = true;
                }                
                this.Telemetry(OperationKind.InspectMinimapVisualCluster, "");
            }
        }

        /// <summary>
        /// Each move pans by the difference between the previous and current canvas points while
        /// keeping the scale unchanged.
        /// </summary>
        private void ImageViewport_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isMinimapScrolling && e.LeftButton == MouseButtonState.Pressed)
            {
                var x = e.GetPosition(minimapControl).X;
                var y = e.GetPosition(minimapControl).Y;
                var pregmentedPointOnUnscaledCanvas = minimapControl.TranslateFromMinimapToZoomableCanvas(x, y);
                // For example, a last point of (100, 50) and a current point of (110, 50) give a
                // delta of (-10, 0), so the offset X grows by 10 and the canvas moves the same way
                // the pointer dragged.
                var relativePoint = _lastMousePositionForMinimap - pregmentedPointOnUnscaledCanvas;
                Point relativeVectorPoint = relativePoint.ToPoint();
                // Storing the current point makes each move relative to the one before it, so
                // deltas do not pile up over a long drag.
                _lastMousePositionForMinimap = pregmentedPointOnUnscaledCanvas;
                var ScrolledOffsetX = relativeVectorPoint.X * CanvasControl.Scale;
                var ScrolledOffsetY = relativeVectorPoint.Y * CanvasControl.Scale;
                var offset = CanvasControl.Offset - relativeVectorPoint;
                var offsetPoint = new Point(offset.X, offset.Y);
                SetScaleAndOffset(CanvasControl.Scale, offsetPoint);
                _isMinimapScrolling = true;
                _useRendering = true;
            }
        }

        private void ImageViewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isMinimapScrolling)
            {
                // The pan ends on a left button release, which reaches the minimap through the
                // mouse capture. A move with the button up also stops panning, because of the
                // pressed check in MouseMove.
                _isMinimapScrolling = false;
                (sender as UIElement)?.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Shows the pane and plays the expand storyboard; existing search text shows its results
        /// again right away.
        /// </summary>
        public void ShowScrollByPane()
        {
            scrollByPane.Visibility = Visibility.Visible;
            BeginStoryboard((Storyboard) Resources["expandScrollByBarStoryBoard"]);
            if (searchTextBox.Text.Length > 0)
            {
                searchPane.ShowSearchResults();
            }
        }

        /// <summary>
        /// Collapsing is left to the storyboard; the search text and the model's result
        /// highlighting are cleared so that no stale matches remain when the pane is shown again.
        /// </summary>
        public void HideScrollByPane()
        {
            BeginStoryboard((Storyboard)Resources["collapseScrollByBarStoryBoard"]);
            searchTextBox.Clear();
            Model.ClearSearchResultsHighlight();
        }

        /// <summary>
        /// Must run before the sidebar is scrolled or the tab handler runs, because it sets the
        /// search pane callbacks, the pane visibility from the saved settings, the three cached
        /// ScrollViewers and the starting scroll kind.
        /// </summary>
        private void InitNavigationBar()
        {
            searchPane.OnFilterChanged = OnFilterChanged;            
            searchPane.DateTimeToHumanizedTimeConverter = _dateTimeToHumanizedTimeConverter;
            searchPane.ItemTitleToFirstLetterUpperCaseConverter = _itemTitleToFirstLetterUpperCaseConverter;
            searchPane.SearchResultsRetrieved = OnSearchResultsRetrieved;
            // A hidden query pane starts collapsed, and the storyboard's Completed handler then
            // sets it to Hidden.
            if (!ConfigurationSettings.ShowQueryPane)
            {
                scrollByPane.Visibility = Visibility.Collapsed;
                _scrollByPaneVisible = false;
                var collapseScrollByPaneVisibilityStoryboard = (Storyboard)Resources["collapseScrollByBarStoryBoard"];
                collapseScrollByPaneVisibilityStoryboard.Completed += (object e, EventArgs o) =>
                {
                    scrollByPane.Visibility = Visibility.Hidden;
                    collapseScrollByPaneVisibilityStoryboard.Completed -= (object o1, EventArgs e1) =>
                    {
                    };
                };
                BeginStoryboard(collapseScrollByPaneVisibilityStoryboard);
                _searchPaneVisible = false;
            }
            else
            {
                _scrollByPaneVisible = true;
                scrollByPane.Visibility = Visibility.Visible;
                buttonShowNavPane.IsChecked = true;
            }
            // The name and date lists expose their ScrollViewer as a template part called
            // Scroller; the cluster list's ScrollViewer is the child of its first visual child
            // Decorator, so applying the template first makes that child exist.
            _nameScrollViewer = scrollByNameListBox.Template.FindName("Scroller", scrollByNameListBox) as ScrollViewer;
            scrollByDateListBox.ApplyTemplate();
            _dateScrollViewer = scrollByDateListBox.Template.FindName("Scroller", scrollByDateListBox) as ScrollViewer;
            scrollByClusterListBox.ApplyTemplate();
            var childDecorator = System.Windows.Media.VisualTreeHelper.GetChild(scrollByClusterListBox, 0) as Decorator;
            _clusterScrollViewer = childDecorator.Child as ScrollViewer;
            _currentScrollKind = ScrollByListKinds.ByName;
        }

        /// <summary>
        /// SelectionChanged bubbles up from the lists inside the tabs, so only events whose source
        /// is a TabControl are handled as tab switches.
        /// </summary>
        private void windowSidebarRight_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {            
            if(e.Source as TabControl != null){
                if(scrollByNameTabItem != null && scrollByDateTabItem != null && scrollByActivityTabItem != null & scrollByClusterTabItem != null)
                {
                    // The relevance tab changes only the search pane's sort and keeps the previous
                    // _currentScrollKind. The activity and cluster tabs change the kind but not
                    // the search pane.
                    if (scrollByRelevanceTabItem.IsSelected)
                    {                        
                        searchPane.SetScrollKind(ScrollByListKinds.ByRelevance);
                    }
                    else if (scrollByNameTabItem.IsSelected)
                    {
                        _currentScrollKind = ScrollByListKinds.ByName;                        
                        searchPane.SetScrollKind(ScrollByListKinds.ByName);
                        // RefreshScroll runs after the tab is selected because it reads which tab
                        // is selected.
                        RefreshScroll();
                    }
                    else if (scrollByDateTabItem.IsSelected)
                    {
                        _currentScrollKind = ScrollByListKinds.ByDate;                        
                        searchPane.SetScrollKind(ScrollByListKinds.ByDate);
                        RefreshScroll();
                    }
                    else if (scrollByActivityTabItem.IsSelected)
                    {
                        _currentScrollKind = ScrollByListKinds.ByActivity;                        
                    }
                    else if (scrollByClusterTabItem.IsSelected)
                    {
                        _currentScrollKind = ScrollByListKinds.ByCluster;
                    }
                }
            }
        }

        /// <summary>
        /// Reports the item count of the list for the current scroll kind, or false with a count of
        /// 0 for the activity kind and for unknown kinds.
        /// </summary>
        private bool TryGetCurrentSidebarListItemsCount(out int count)
        {                        
            var toScroll = false;
            count = 0;
            var listBoxToScroll = new ListBox();
            var scrollerToScroll = new ScrollViewer();            
            if (TryGetCurrentSidebarListAndScroller(out listBoxToScroll, out scrollerToScroll, out toScroll))
            {
                if (listBoxToScroll != null)
                {
                    count = listBoxToScroll.Items.Count;
                    return true;
                }
            }
            return false;
        }

        private void buttonShowNavPane_Click(object sender, RoutedEventArgs e)
        {
            DoHamburgerMenuHide();
            ToggleNavPaneVisibility();
        }

        /// <summary>
        /// Closes the app and settings panes, apps pane and popups before toggling, so only the
        /// scroll-by pane changes state; the new visibility is saved to the settings at once.
        /// </summary>
        private void ToggleNavPaneVisibility()
        {
            HideAppPanes();
            HideSettingsPane();
            if (!Model.IsRoot)
            {
                // On a non-root model, the back icon means the apps pane is open in one mode and
                // is hidden with true; the add icon hides it with false, but only while its button
                // is checked.
                if (appsPaneButtonBackIcon.Visibility == Visibility.Visible)
                {
                    HideAppsPane(true);
                }
                else if (appsPaneButtonAddIcon.Visibility == Visibility.Visible)
                {
                    if (appsPaneButton.IsChecked.GetValueOrDefault())
                    {
                        HideAppsPane(false);
                    }
                }
            }            
            HidePopups();
            if (!_scrollByPaneVisible)
            {
                ShowScrollByPane();
                ConfigurationSettings.ShowQueryPane = true;
                _scrollByPaneVisible = true;
            }
            else
            {
                HideScrollByPane();
                ConfigurationSettings.ShowQueryPane = false;
                _scrollByPaneVisible = false;
            }
            ConfigurationManager.TrySaveSettings(ConfigurationSettings);
        }

        /// <summary>
        /// All five filter selectors share this handler, so changing any of them reapplies the full
        /// set of filters.
        /// </summary>
        private void showingFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetUnifiedListViewFilters();
        }

        private void showingAccountsFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetUnifiedListViewFilters();
        }

        private void showingAppSourcesFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetUnifiedListViewFilters();
        }

        private void showingKindsFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetUnifiedListViewFilters();
        }

        private void showingProjectsFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetUnifiedListViewFilters();
        }

        /// <summary>
        /// Maps _currentScrollKind to the cached list and viewer. When false is returned, the out
        /// values are new empty controls rather than null, so callers must check the result first.
        /// </summary>
        private bool TryGetCurrentSidebarListAndScroller(out ListBox listBoxToScroll, out ScrollViewer scrollerToScroll, out bool toScroll)
        {
            listBoxToScroll = new ListBox();
            scrollerToScroll = new ScrollViewer();
            toScroll = false;            
            switch (_currentScrollKind)
            {
                case ScrollByListKinds.ByName:
                    listBoxToScroll = scrollByNameListBox;
                    scrollerToScroll = _nameScrollViewer;
                    toScroll = true;
                    return true;
                case ScrollByListKinds.ByDate:
                    scrollerToScroll = _dateScrollViewer;
                    listBoxToScroll = scrollByDateListBox;
                    toScroll = true;
                    return true;
                case ScrollByListKinds.ByActivity:
                    toScroll = false;
                    return false;
                case ScrollByListKinds.ByCluster:
                    scrollerToScroll = _clusterScrollViewer;
                    listBoxToScroll = scrollByClusterListBox;
                    toScroll = true;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Both tree handlers read the cluster list's selection rather than the event arguments,
        /// and navigate to the topic only when the cluster has a topic with an id.
        /// </summary>
        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var v = scrollByClusterListBox.SelectedItem as VisualCluster;
            if (v != null && v.Topic != null && v.Topic.Id != null)
            {
                DoNavigateToEntity(v.Topic);
            }
        }

        private void treeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var v = scrollByClusterListBox.SelectedItem as VisualCluster;
            if(v != null && v.Topic != null && v.Topic.Id != null)
            {
                DoNavigateToEntity(v.Topic);                
            }            
        }

        /// <summary>
        /// Sets the sort order again for the view on the selected tab: titles ascending for names,
        /// last modified descending for dates.
        /// </summary>
        private void RefreshScroll()
        {   
            if (scrollByNameTabItem.IsSelected)
            {
                if (_orderedByNameEntitiesView != null)
                {
                    // DeferRefresh groups the clear and the add into one refresh when it is
                    // disposed, so the view is not sorted twice, and is never shown without any
                    // sort in between.
                    using (_orderedByNameEntitiesView.DeferRefresh())
                    {
                        _orderedByNameEntitiesView.SortDescriptions.Clear();            
                        _orderedByNameEntitiesView.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
                    }
                }
            }
            else if (scrollByDateTabItem.IsSelected)
            {                
                if (_orderedByLastModifiedEntitiesView != null)
                {                    
                    using (_orderedByLastModifiedEntitiesView.DeferRefresh())
                    {
                        _orderedByLastModifiedEntitiesView.SortDescriptions.Clear();            
                        _orderedByLastModifiedEntitiesView.SortDescriptions.Add(new SortDescription("LastModified", ListSortDirection.Descending));
                    }
                }
            }
        }

        /// <summary>
        /// Sets the FilterBy dependency property, which then updates the window title and raises
        /// FilterByChanged through its change callback.
        /// </summary>
        private void OnFilterChanged(EntityFilter filter)
        {
            FilterBy = filter;
        }

        /// <summary>
        /// Returns true to keep an item. Non-entities, entities that are not live, user
        /// identificator and app space entities, app-source bound lists, and people that have a
        /// non-empty SyncSource are excluded.
        /// </summary>
        public bool FilterEverything(object item)
        {
            var entity = item as IEntity;
            if (entity == null) return false;
            if (!entity.IsLive) return false;
            if (entity.Kind == "DalviRia.Kinds.UserIdentificator") return false;
            if (entity.Kind == "DalviRia.Kinds.AppSpace") return false;
            if (entity.IsAppSourceBoundList) return false;
            if (entity.Kind == "DalviRia.Kinds.People.Person")
            {
                var syncSource = entity.GetProp<string>("SyncSource", string.Empty);
                if (!string.IsNullOrEmpty(syncSource)) return false;
            }            
            return true;
        }

        public EntityFilter FilterBy
        {
            get => (EntityFilter)GetValue(FilterByProperty);
            set => SetValue(FilterByProperty, value);
        }
        public event FilterByChangedEventHandler FilterByChanged;

        /// <summary>
        /// This names the window after the filter and forwards the dependency property change to the CLR event,
        /// passing the frame as the sender.
        /// </summary>
        private static void FilterByChangedInternally(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var frame = d as Frame;
            if (frame == null) return;
            // The window title is set to the filter's name, so Frame must be in a window when the
            // filter changes.
            Window.GetWindow(frame).Title = frame.FilterBy.ToString();
            if (frame.FilterByChanged != null)
                frame.FilterByChanged(d, e);
        }

        /// <summary>
        /// Keeps only live topic entities, which stand for clusters.
        /// </summary>
        public bool FilterClusters(object item)
        {
            var entity = item as IEntity;
            if (entity == null) return false;
            if (!entity.IsLive) return false;
            if (entity.Kind == "DalviRia.Kinds.Topic") return true;
            return false;
        }

        /// <summary>
        /// Keeps live entities that are tagged as important or known, except app-source bound
        /// lists.
        /// </summary>
        public bool FilterFavorites(object item)
        {
            var entity = item as IEntity;
            if (entity == null) return false;
            if (!entity.IsLive) return false;
            if (entity.IsAppSourceBoundList) return false;
            if (entity.IsTaggedAsImportant) return true;
            if (entity.IsKnown) return true;
            return false;
        }

        public void FilterByAllEntities()
        {
            OnFilterChanged(EntityFilter.Everything);
        }

        public void FilterByClusters()
        {
            OnFilterChanged(EntityFilter.Clusters);
        }

        public void FilterByFavorites()
        {
            OnFilterChanged(EntityFilter.Favorites);
        }

        /// <summary>
        /// One click navigates to the entity and selects it; a double click opens it and marks the
        /// event handled so the first click's selection is not disturbed further. Higher click
        /// counts do nothing.
        /// </summary>
        private void DoEntityActionInListView(object sender, MouseButtonEventArgs e)
        {
            IEntity entity;
            if (TryGetEntityFromGridSender(sender, out entity))
            {                
                if (e.ClickCount == 1)
                {
                    DoNavigateToEntity(entity);
                    DoSelectEntity(entity);
                }
                else if (e.ClickCount == 2)
                {
                    DoEntityOpen(sender, e, entity, false, true);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// On touch, each tap only navigates to and selects the entity; there is no open action.
        /// </summary>
        private void DoEntityActionInListView(object sender, TouchEventArgs e, ScrollByListKinds scrollBy)
        {
            IEntity entity;
            if (TryGetEntityFromGridSender(sender, out entity))
            {
                DoNavigateToEntity(entity);
                DoSelectEntity(entity);
            }
        }

        /// <summary>
        /// Replaces the canvas selection with one entity. List members are replaced by their
        /// holding list, so the list is selected as a whole, and SelectionChanged receives the new
        /// selection.
        /// </summary>
        internal void DoSelectEntity(IEntity entity)
        {
            if (entity.IsPartOfList)
            {
                if (entity.HoldingList != null)
                {
                    entity = entity.HoldingList;
                }
            }
            lbCanvas.SelectedItems.Clear();
            lbCanvas.SelectedItems.Add(entity);
            if (SelectionChanged != null) SelectionChanged(this, lbCanvas.SelectedEntities);
        }

        /// <summary>
        /// Index 0 is all entities, 1 clusters and 2 favorites; any other index, such as -1 when
        /// nothing is selected, leaves the filter as it is.
        /// </summary>
        private void contentFiltersComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (contentFiltersComboBox.SelectedIndex == 0)
            {
                FilterByAllEntities();
            }
            else if (contentFiltersComboBox.SelectedIndex == 1)
            {
                FilterByClusters();
            }
            else if (contentFiltersComboBox.SelectedIndex == 2)
            {
                FilterByFavorites();
            }
        }

        #region AppsController

        private static bool IsDalviRiaAppSourceSelected
        {
            get 
            {
                // With no Frame instance yet, the DalviRia source counts as selected, so entities
                // without a holding list stay visible.
                if (Frame.Self == null) return true;
                return Frame.Self.dalviRiaSourceToggleButton.IsChecked.GetValueOrDefault();
            }
        }

        /// <summary>
        /// These collections are static, so they are shared by every Frame instance, and setting
        /// one replaces it for all of them.
        /// </summary>
        public static ObservableDictionary<object, string> AvailableProjects
        {
            get { return _availableProjects; }
            set { _availableProjects = value; }
        }

        public static ObservableDictionary<object, string> SelectedProjects
        {
            get { return _selectedProjects; }
            set { _selectedProjects = value; }
        }

        public static ObservableDictionary<object, string> AvailableKinds
        {
            get { return _availableKinds; }
            set { _availableKinds = value; }
        }

        public static ObservableDictionary<object, string> SelectedKinds
        {
            get { return _selectedKinds; }
            set { _selectedKinds = value; }
        }

        public static ObservableDictionary<object, string> AvailableAccounts
        {
            get { return _availableAccounts; }
            set { _availableAccounts = value; }
        }

        public static ObservableDictionary<Object, string> SelectedAccountItems
        {
            get { return _selectedAccountItems; }
            set { _selectedAccountItems = value; }
        }

        public static ObservableDictionary<object, IAppAccount> AvailableAppSources
        {
            get { return _availableAppSources; }
            set 
            {                
                _availableAppSources = value;
            }
        }

        public static IRangeObservableCollection<IAppSourceBoundList> SelectedAppSources
        {
            get { return _selectedAppSources; }
            set 
            { 
                _selectedAppSources = value;         
            }
        }
        
        public String AppSourcesFilter { get; set; }

        /// <summary>
        /// Creates a new selection collection and attaches the handler to that instance only, so
        /// replacing SelectedAppSources later drops the handler.
        /// </summary>
        private void InitSelectedAppSources()
        {
            SelectedAppSources = new RangeObservableCollection<IAppSourceBoundList>();
            SelectedAppSources.CollectionChanged += (o, e) =>
            {
                // Only additions and removals update the filters. Resets, replacements and moves
                // are ignored, and so are all changes while the model is the root.
                if (Model.IsRoot)
                    return;
                if (e.Action == NotifyCollectionChangedAction.Reset)
                    return;                
                if (e.Action == NotifyCollectionChangedAction.Replace)
                    return;
                if (e.Action == NotifyCollectionChangedAction.Move)
                    return;                
                UpdateAppSourcesFilters();
                
            };
        }

        /// <summary>
        /// Hides a cluster's topic in space when every live, non-hidden member has been filtered
        /// out by the selected app sources, and shows it otherwise. FilterBySelectedAppSources sets
        /// ShowInSpace on each member as it goes.
        /// </summary>
        private void UpdateAppSourcesFilters()
        {
            var appSourceClusters = Model.VisualClusters.Where(v => v.Topic.IsLive && !v.Topic.IsHidden).ToList();
            foreach (var cluster in appSourceClusters)
            {
                var clusterEntities = cluster.Entities.Where(en => en.IsLive && !en.IsHidden).ToList();                        
                var hiddenEntitiesCount = 0;
                foreach (var entity in clusterEntities)
                {                    
                    if (FilterBySelectedAppSources(entity)) hiddenEntitiesCount++;
                }
                // For example, a cluster with three members that are all hidden gets 3 == 3 and is
                // hidden. A cluster with no live, non-hidden members also matches, at 0 == 0, and
                // is hidden too.
                if (clusterEntities.Count == hiddenEntitiesCount)
                {
                    cluster.Topic.ShowInSpace = false;
                }
                else
                {
                    cluster.Topic.ShowInSpace = true;
                }
            }
        }

        /// <summary>
        /// Sets ShowInSpace on the entity as a side effect and returns true when the entity ends up
        /// hidden. An entity with no holding list follows the DalviRia source toggle, except
        /// clusters, which keep their current ShowInSpace value.
        /// </summary>
        private static bool FilterBySelectedAppSources(IEntity entity)
        {
            if (String.IsNullOrEmpty(entity.HoldingAppSourceBoundListId))
            {
                if (!entity.IsCluster)
                {
                    if (IsDalviRiaAppSourceSelected)
                        entity.ShowInSpace = true;
                    else
                        entity.ShowInSpace = false;
                }
            }
            else
            {
                var holdingAppSourceBoundListId = entity.HoldingAppSourceBoundListId;                
                // An entity is shown when any selected app source's list entity has the id of the
                // entity's holding list.
                if (SelectedAppSources.Where(a => a.ListEntity.Id == holdingAppSourceBoundListId).Count() > 0)
                    entity.ShowInSpace = true;
                else
                    entity.ShowInSpace = false;
            }
            if (entity.ShowInSpace) return false;
            return true;
        }

        #endregion

        /// <summary>
        /// Moves keyboard focus to the search box.
        /// </summary>
        public void DoFocusOnSearch()
        {
            searchTextBox.Focus();
        }

        /// <summary>
        /// Sets the query as the search box text, just as typing it would.
        /// </summary>
        public void Search(string searchQuery)
        {
            searchTextBox.Text = searchQuery;
        }

    }
}
