/*
 * Code-behind for a WPF pane that browses ontology kinds, either as a filtered tree or as a flat
 * list of search hits, and lets the user drag selected kinds out as entity references. Loading the
 * pane fills the tree from the app's kind store. Typing and searching swaps the tree for a list
 * filtered on the search text, and clearing the text brings the tree back. Preview-mouse-down
 * handlers record a drag start point that the mouse-move handlers later compare against, and a
 * shared flag stops a second drag from starting while an asynchronous one is still running.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ZALVIRIO.Apps.OntologyApp.Schemas;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.WPF.Data;
using Binding = System.Windows.Data.Binding;
using DataFormats = ZALVIRIO.WPF.Data.DataFormats;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace ZALVIRIO.Apps.OntologyApp
{
    public partial class AppPane : AppPaneBase
    {
        #region Fields

        /// <summary>
        /// Position of the last preview mouse-down, relative to whichever control received it. The
        /// matching MouseMove handler measures the drag distance from here, so the list and the
        /// tree each overwrite it with coordinates in their own space.
        /// </summary>
        private Point itemMouseDragStartPoint = new Point();
        /// <summary>
        /// Set only in the account constructor, from the base class's Account.App. Most handlers
        /// dereference it, so the parameterless constructor leaves a pane whose store-backed
        /// features cannot run.
        /// </summary>
        private readonly OntologyMelneVex OntologyApp;
        private ZALVIRIO.Configuration.Settings.IAppAccount appAccount;
        private bool _OntologyAppPaneVisible = false;
        /// <summary>
        /// Set just before a drag's awaits begin and cleared in a finally block. While it is true,
        /// further MouseMove events return early instead of starting a second drag.
        /// </summary>
        private bool _dragInProgress = false;
        /// <summary>
        /// Created lazily on the first ShowKindsTree call and reused after that. Double-click edit
        /// handlers refresh it so that changes to kinds show up in the tree.
        /// </summary>
        private ICollectionView? treeCollectionView;

        #endregion Fields

        #region Methods

        [DllImport("user32.dll")]
        private static extern uint GetMessageExtraInfo();

        #endregion Methods

        #region Event Handlers

        #region Drag & Drop users

        private void foundOntologyAppEntitiesListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The extra-info value is masked and compared below. When the 0x80 bit is set, the
            // handler marks the event handled and stops, so no drag start point is recorded for
            // that input.
            var info = GetMessageExtraInfo();
            var isPen = (info & 0xFFFFFF00) == 0xFF515700;
            var isTouchEvent = (info & 0x80) == 0x80;

            if (isTouchEvent)
            {
                // Right now I don't want to allow Drag and drop with touch, since this is causign issues with Horizontal scrollbar touch manipulation
                e.Handled = true;
                return;
            }

            var originalSource = e.OriginalSource as UIElement;

            var lbi = originalSource.TryFindParent<ListViewItem>();
            if (lbi == null) return;

            // Handling the event when the press lands on an already-selected item keeps the
            // ListView from processing the click as a new selection. An existing multi-selection
            // therefore stays intact for the MouseMove handler to drag.
            if (lbi.IsSelected)
            {
                e.Handled = true;
            }

            var OntologyAppEntitiesListView = foundOntologyAppEntitiesListView;

            itemMouseDragStartPoint = e.GetPosition(OntologyAppEntitiesListView);

            if (e.ClickCount == 2)
            {
                // Maps the clicked container back to its data item. The message box appears only
                // when that item is a KindEntity.
                object item = OntologyAppEntitiesListView.ItemContainerGenerator.ItemFromContainer(lbi);
                var OntologyAppEntity = item as KindEntity;
                if (OntologyAppEntity == null) return;

                MessageBox.Show("Can't open this item yet. Please come back after the next updates.", "Ontology");


                e.Handled = true;
            }
        }

        private void allOntologyAppEntitiesTreeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var info = GetMessageExtraInfo();
            var isPen = (info & 0xFFFFFF00) == 0xFF515700;
            var isTouchEvent = (info & 0x80) == 0x80;

            if (isTouchEvent)
            {
                // Right now I don't want to allow Drag and drop with touch, since this is causign issues with Horizontal scrollbar touch manipulation
                e.Handled = true;
                return;
            }

            var originalSource = e.OriginalSource as UIElement;

            if (originalSource == null) return;

            // Exact type comparisons, so subclasses of Border or Path still pass through. A press
            // on one of these elements leaves the selection and the drag start point untouched.
            if (originalSource.GetType() == typeof(Border)) return;

            if (originalSource.GetType() == typeof(Path)) return;

            var lbi = originalSource.TryFindParent<TreeViewItem>();

            if (lbi == null) return;

            // Same as in the list handler: a press on an already-selected node is consumed so the
            // selection survives into a drag.
            if (lbi.IsSelected)
            {
                e.Handled = true;
            }

            var entitiesTreeView = allOntologyAppEntitiesTreeView;

            itemMouseDragStartPoint = e.GetPosition(entitiesTreeView);

            if (e.ClickCount == 2)
            {
                // Uses the tree's current SelectedItem, not the clicked container. The edit is
                // driven by the node's ShortName, and the view refresh afterwards re-evaluates the
                // tree's items.
                var firstSelectedOntologyAppEntity = entitiesTreeView.SelectedItem as TreeNode<ZALVIRIO.Semantic.Ontology.Kind>;
                if (firstSelectedOntologyAppEntity is null) return;

                string firstOntologyAppEntityKindName = firstSelectedOntologyAppEntity!.Value.ShortName;

                ZALVIRIO.Core.SystemInformationModel.Instance.KindEdit(firstOntologyAppEntityKindName);
                treeCollectionView.Refresh();


                e.Handled = true;
            }
        }

        #endregion Drag & Drop users
        /// <summary>
        /// Double-click on a list item opens the kind editor for the list's selected node and then
        /// refreshes the tree view, not the list.
        /// </summary>
        private void OntologyAppListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // Only TreeNode items qualify; any other selected item type ends the handler
                // without action.
                var firstSelectedOntologyAppEntity = this.foundOntologyAppEntitiesListView.SelectedItem as TreeNode<ZALVIRIO.Semantic.Ontology.Kind>;
                if (firstSelectedOntologyAppEntity is null) return;

                string firstOntologyAppEntityKindName = firstSelectedOntologyAppEntity!.Value.ShortName;

                ZALVIRIO.Core.SystemInformationModel.Instance.KindEdit(firstOntologyAppEntityKindName);
                treeCollectionView.Refresh();

                e.Handled = true;
            }
        }

        private async void foundOntologyAppEntitiesListView_MouseMove(object sender, MouseEventArgs e)
        {
            var originalSource = e.OriginalSource as UIElement;

            var lbi = originalSource.TryFindParent<ListViewItem>();

            if (lbi == null)
            {
                return;
            }

            var info = GetMessageExtraInfo();
            var isPen = (info & 0xFFFFFF00) == 0xFF515700;
            var isTouchEvent = (info & 0x80) == 0x80;
            if (isTouchEvent)
            {
                // Right now I don't want to allow Drag and drop with touch, since this is causign issues with Horizontal scrollbar touch manipulation
                e.Handled = true;
                return;
            }

            var OntologyAppEntitiesListView = foundOntologyAppEntitiesListView;

            Point mousePos = e.GetPosition(OntologyAppEntitiesListView);

            // With nothing selected there is nothing to drag, so the move is consumed and ignored.
            if (OntologyAppEntitiesListView.SelectedItems.Count == 0)
            {
                e.Handled = true;
                return;
            }

            // Drag threshold example: a start at (10,10) and a mouse at (15,10) give diff.X = -5.
            // With a system minimum horizontal distance of 4, |−5| > 4 and a drag starts; a move
            // to (12,11) stays below both minimums and does nothing.
            Vector diff = this.itemMouseDragStartPoint - mousePos;

            Point p2 = new Point(itemMouseDragStartPoint.X + 100, itemMouseDragStartPoint.Y);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // This is an async void handler, so MouseMove can fire again while the awaits
                    // below are pending. This check, together with the flag set next, keeps one
                    // drag at a time.
                    if (_dragInProgress) return;
                    var item = originalSource.TryFindParent<ListViewItem>();
                    if (item == null) return;

                    _dragInProgress = true;
                    try
                    {
                    var entities = new List<ZALVIRIO.Semantic.EntityRef>();

                    // The selection is copied with ToList before the loop, because awaiting inside
                    // the loop yields to the UI, where the live SelectedItems collection could
                    // change.
                    foreach (var item_ in OntologyAppEntitiesListView.SelectedItems.Cast<object>().ToList())
                    {
                        var OntologyAppEntity = item_ as TreeNode<ZALVIRIO.Semantic.Ontology.Kind>;
                        if (OntologyAppEntity is null) continue;



                        // Each selected kind is resolved to an entity, one at a time. Kinds whose
                        // result has a null second item are left out, so the dragged list can be
                        // shorter than the selection, or empty.
                        var iResult = await OntologyApp.Store.GetOrCreateEntityFromOntologyAppEntity(OntologyAppEntity);
                        if (iResult.Item2 != null)
                        {
                            entities.Add(iResult.Item2.ToEntityRef());
                        }
                    }


                    // Packs the collected references into a container tagged as a mouse-initiated
                    // add and offers it under the custom data format. DoDragDrop blocks until the
                    // drop completes or is cancelled.
                    UnifiedListSearchToZoomableSpaceDragDropContainer container = new UnifiedListSearchToZoomableSpaceDragDropContainer();

                    container.Action = DataAction.Add;
                    container.InputType = InputType.Mouse;
                    container.EntityReferences = entities;

                    // data object
                    DataObject dragData = new DataObject(DataFormats.UnifiedListSearchToZoomableSpaceDragDropContainer, container);

                    // drag set data
                    DragDrop.DoDragDrop(OntologyAppEntitiesListView, dragData, DragDropEffects.Move);

                    // Runs only after DoDragDrop returns, so the selection is cleared once the
                    // drag ends whether or not a drop target accepted it.
                    OntologyAppEntitiesListView.SelectedItems.Clear();
                    }
                    finally
                    {
                        _dragInProgress = false;
                    }
                }
            }
        }

        private async void allOntologyAppEntitiesTreeView_MouseMove(object sender, MouseEventArgs e)
        {
            // Unlike the list handler, this exits immediately when the left button is up, before
            // any parent lookup or touch check.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var originalSource = e.OriginalSource as UIElement;

            var lbi = originalSource.TryFindParent<TreeViewItem>();

            if (lbi == null)
            {
                return;
            }

            var info = GetMessageExtraInfo();
            var isPen = (info & 0xFFFFFF00) == 0xFF515700;
            var isTouchEvent = (info & 0x80) == 0x80;
            if (isTouchEvent)
            {
                // Right now I don't want to allow Drag and drop with touch, since this is causign issues with Horizontal scrollbar touch manipulation
                e.Handled = true;
                return;
            }

            var entitiesTreeView = allOntologyAppEntitiesTreeView;

            Point mousePos = e.GetPosition(entitiesTreeView);

            if (entitiesTreeView.SelectedItem == null)
            {
                e.Handled = true;
                return;
            }

            Vector diff = this.itemMouseDragStartPoint - mousePos;

            Point p2 = new Point(itemMouseDragStartPoint.X + 100, itemMouseDragStartPoint.Y);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (_dragInProgress) return;
                    var item = originalSource.TryFindParent<TreeViewItem>();
                    if (item == null) return;

                    _dragInProgress = true;
                    try
                    {
                    var entities = new List<ZALVIRIO.Semantic.EntityRef>();

                    // Tree drags carry only the single SelectedItem. If that item is not a
                    // TreeNode, the return still passes through the finally block, so the
                    // in-progress flag is reset.
                    var item_ = entitiesTreeView.SelectedItem;
                    var onlyFirstSelectedOntologyAppEntity = item_ as TreeNode<ZALVIRIO.Semantic.Ontology.Kind>;
                    if (onlyFirstSelectedOntologyAppEntity is null) return;

                    var iResult = await OntologyApp.Store.GetOrCreateEntityFromOntologyAppEntity(onlyFirstSelectedOntologyAppEntity);
                    if (iResult.Item2 != null)
                    {
                        entities.Add(iResult.Item2.ToEntityRef());
                    }



                    UnifiedListSearchToZoomableSpaceDragDropContainer container = new UnifiedListSearchToZoomableSpaceDragDropContainer();

                    container.Action = DataAction.Add;
                    container.InputType = InputType.Mouse;
                    container.EntityReferences = entities;


                    // data object
                    DataObject dragData = new DataObject(DataFormats.UnifiedListSearchToZoomableSpaceDragDropContainer, container);

                    // drag set data
                    DragDrop.DoDragDrop(entitiesTreeView, dragData, DragDropEffects.Move);
                    }
                    finally
                    {
                        _dragInProgress = false;
                    }
                }
            }
        }

        #endregion Event Handlers

        #region Constructors

        /// <summary>
        /// Parameterless constructor: only builds the XAML tree; it neither sets OntologyApp nor
        /// hooks Loaded.
        /// </summary>
        public AppPane()
        {
            this.InitializeComponent();
        }
        public AppPane(ZALVIRIO.Configuration.Settings.IAppAccount appAccount) : base(appAccount)
        {
            this.appAccount = appAccount;
            // Assigned before InitializeComponent, so the store is available to any handler fired
            // while the XAML loads. The Loaded subscription defers filling the tree until the pane
            // is in the visual tree.
            this.OntologyApp = this.Account.App as OntologyMelneVex;
            this.Loaded += OntologyAppPane_Loaded;
            this.InitializeComponent();


        }

        private void OntologyAppPane_Loaded(object sender, RoutedEventArgs e)
        {
            SetUpOrSwitchToTreeKindsView();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Reloads kinds with RefreshKinds(true), refreshes the shared view, assigns the visibility
        /// filter on every node reachable from each top-level item, and binds the tree to the view.
        /// </summary>
        private void ShowKindsTree()
        {	
            this.OntologyApp.Store.RefreshKinds(true);

            if (treeCollectionView == null)
            {
                treeCollectionView = new CollectionViewSource() { Source = this.OntologyApp.Store.Kinds }.View;
            }
            treeCollectionView.Refresh();

            // The view enumerates only the top-level kinds; SetFilterToChildrenNodes then walks
            // down from each one. No filter is set on the view itself, so top-level kinds are all
            // listed.
            foreach (var o in (System.Collections.IEnumerable)treeCollectionView)
            {
                if(o is null) continue;
                var kind = o as TreeNode<ZALVIRIO.Semantic.Ontology.Kind>; 
                    if(kind is not null)
                    {
                    SetFilterToChildrenNodes(kind);
                }
            }

            this.allOntologyAppEntitiesTreeView.ItemsSource = treeCollectionView;
            this.allOntologyAppEntitiesTreeView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Depth-first recursion through Nodes, giving every node at every level the same
        /// ShouldShow predicate.
        /// </summary>
        private void SetFilterToChildrenNodes(TreeNode<ZALVIRIO.Semantic.Ontology.Kind> treeNode)
        {
            treeNode.Filter = o => ShouldShow(o);
            foreach (var nodeth in treeNode.Nodes)
            {
                SetFilterToChildrenNodes(nodeth);
            }
        }

        private void HideSearchResults()
        {
            foundOntologyAppEntitiesListView.Visibility = Visibility.Collapsed;
            // Clearing ItemsSource drops the list's reference to the last search view, which
            // ShowSearchResults rebuilds on each search anyway.
            foundOntologyAppEntitiesListView.ItemsSource = null;
        }

        /// <summary>
        /// Order matters only visually: the search list is hidden before the tree is rebuilt and
        /// shown.
        /// </summary>
        private void SetUpOrSwitchToTreeKindsView()
        {
            HideSearchResults();
            ShowKindsTree();
        }

        /// <summary>
        /// Search filter: case-insensitive substring match on short name, both display names and
        /// full-text aliases, checked in that order and stopping at the first hit. Example: the
        /// text "Per" becomes "per", so a kind with ShortName "Person" matches at the first test.
        /// </summary>
        public bool ContainsSearchQueryTerms(object de)
        {
            var entry = de as TreeNode<ZALVIRIO.Semantic.Ontology.Kind>;
            string searchFor = searchForEntityAutoSuggestBox.Text!.ToLowerInvariant();
            var kind = entry.Value;
            if (kind.ShortName.ToLowerInvariant().Contains(searchFor))
                return true;
            if (kind.DisplayNameSingular.ToLowerInvariant().Contains(searchFor))
                return true;
            if (kind.DisplayNamePlural.ToLowerInvariant().Contains(searchFor))
                return true;
            if (kind.FullTextAliases.ToLowerInvariant().Contains(searchFor))
                return true;
            return false;
        }

        /// <summary>
        /// Tree filter: a kind is hidden when flagged hidden, when it is a data-organizational
        /// type, or when its ShortName equals the single literal checked below.
        /// </summary>
        public bool ShouldShow(object kn)
        {
            var node = kn as TreeNode<ZALVIRIO.Semantic.Ontology.Kind>;
            var kind = node.Value;
            if (kind.IsHidden) return false;
            if (kind.IsDataOrganizationalType) return false;
            if (kind.ShortName == "DalviRia.Kinds.AbstractKind") return false;
            return true;
        }

        private void HideKindsTree()
        {
            this.allOntologyAppEntitiesTreeView.Visibility= Visibility.Collapsed;
        }

        /// <summary>
        /// Unlike the tree, search builds a fresh view on every call over Store.Kinds, after
        /// RefreshKinds(false), with ContainsSearchQueryTerms as the view's own filter.
        /// </summary>
        private void ShowSearchResults()
        {
            this.OntologyApp.Store.RefreshKinds(false);

            ICollectionView collectionView = new CollectionViewSource() { Source =  this.OntologyApp.Store.Kinds }.View;
            collectionView.Filter = o => ContainsSearchQueryTerms(o);
            collectionView.Refresh();
            this.foundOntologyAppEntitiesListView.ItemsSource = collectionView;
            foundOntologyAppEntitiesListView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reports the flag set by ShowPane and HidePane. The flag changes as soon as the
        /// storyboard starts, not when the animation finishes.
        /// </summary>
        public override bool IsPaneVisible 
        {
            get
            {
                return _OntologyAppPaneVisible;
            }
        }

        public override void ShowPane()
        {
            this.BeginStoryboard((Storyboard)Resources["expandOntologyAppPaneStoryBoard"]);
            _OntologyAppPaneVisible = true;
        }
        public override void HidePane()
        {
            // Marshals to the UI thread because starting a storyboard and reading Resources must
            // happen there; ShowPane does the same work directly and so assumes it is already
            // called on the UI thread.
            Platform.InvokeInUI(()=>
            {
                this.BeginStoryboard((Storyboard)Resources["collapseOntologyAppStoryBoard"]);
                _OntologyAppPaneVisible = false;
            });
        }

        #endregion Methods
        private void OntologyAppListViewItem_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MessageBox.Show("This feature is not yet implemented", "Ontology App");
        }

        #region TouchEvent Handlers

        private void OntologyAppListViewItem_TouchDown(object sender, TouchEventArgs e)
        {
        }

        private void OntologyAppListViewItem_TouchUp(object sender, TouchEventArgs e)
        {
        }

        private void OntologyAppListViewItem_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion TouchEvent Handlers
        /// <summary>
        /// Collapses the back-button area and restores the default title; it does not change which
        /// view is showing.
        /// </summary>
        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            backButtonArea.Visibility = Visibility.Collapsed;
            this.appPaneTitleTextBlock.Text = "Ontology";
        }
        private void showSettingsDialog_Click(object sender, RoutedEventArgs e)
        {
            OntologyApp.ShowSettingsDialog();
        }

        private void searchForEntityAutoSuggestBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit to the search text clears the host frame's entity selection. Only an empty
            // box switches back to the tree; non-empty text waits for an explicit search.
            this.OntologyApp.CallavioHost.Frame.ClearEntitySelection();
            if (searchForEntityAutoSuggestBox.Text.Length == 0)
            {
                SetUpOrSwitchToTreeKindsView();
            }
        }



        private void searchForEntityAutoSuggestBox_Search(object sender, RoutedEventArgs e)
        {
            // An empty search request is ignored, so the tree stays visible.
            if (searchForEntityAutoSuggestBox.Text.Length > 0)
            {
                HideKindsTree();
                ShowSearchResults();
            }
        }

        /// <summary>
        /// Clears the box and relies on the TextChanged handler reacting to the empty text to
        /// restore the kinds tree.
        /// </summary>
        private void ShowAllKinds_Click(object sender, RoutedEventArgs e)
        {
            searchForEntityAutoSuggestBox.Text = string.Empty;
        }
    }
}
