/*
 * Shows a stored graph view of entities in a GraphX area and writes the user's layout back to it.
 * The constructor opens a GraphViewItem for the entity. On load, its stored positions and
 * relationships become vertices and edges, which are laid out automatically on first load or
 * placed at their stored points otherwise. Selecting a vertex records its start position in
 * SelectedVertex, OriginalZIndex and _originalPositions. Releasing it either saves the drag or,
 * when it is dropped near another live vertex, snaps it back and opens a link dialog.
 * InternalItemsIndex and InternalRelationsIndex mirror what is on screen and feed removal, refresh
 * and the pass that adds or removes screen-only "IsPartOfVisualCluster" edges, while a filters
 * pane counts edges per relation and toggles their visibility.
 */
using GraphX.Common.Enums;
using ZALVIRIO.Apps.Graph.Graphs;
using ZALVIRIO.Apps.Graph.Schemas;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using GraphX.Common.Interfaces;
using GraphX.Controls;
using GraphX.Controls.Models;
using GraphX.Logic.Algorithms.LayoutAlgorithms;
using GraphX.Logic.Algorithms.OverlapRemoval;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuikGraph;
using ZALVIRIO.Apps.Graph.Controls;
using Point = System.Windows.Point;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Interop;
using ZALVIRIO.WPF;
using System.Windows.Controls.Dialogs;
using Window = System.Windows.Window;
using Orientation = System.Windows.Controls.Orientation;
using ZALVIRIO.Apps.Graph.Logic;
using System.Windows.Media.Animation;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Syncfusion.Windows.Controls.Navigation;

namespace ZALVIRIO.Apps.Graph.Windows
{
    /// <summary>
    /// Interaction logic for GraphWindow.xaml
    /// </summary>
    public partial class GraphWindow : Window
    {
#region Constructor
        /// <summary>
        /// Start position of the vertex being dragged, keyed by its entity. Each write clears it
        /// first, so it holds at most one entry. It stays null until the first vertex selection
        /// creates it.
        /// </summary>
        private Dictionary<IEntity, GraphX.Measure.Point> _originalPositions = null;
        /// <summary>
        /// Set by auto-layout when cluster edges were on before the layout, so
        /// Gg_Area_GenerateGraphFinished can turn them back on once the new layout is done.
        /// </summary>
        private bool showClusters = false;
        /// <summary>
        /// Raised with a one-element list holding the entity of the vertex just selected.
        /// </summary>
        internal event EventHandler<List<IEntity>> SelectionChanged;
        internal SystemInformationModel SIM => SystemInformationModel.Instance;

        CallavioGraph graph = null;
        /// <summary>
        /// Factor applied once per zoom button press. Zoom in multiplies by it and zoom out
        /// divides, so 1.0 goes to 1.04 and back to 1.0.
        /// </summary>
        private double _zoomCoefficient = 1.04;
        private bool _toolbarExpanded = false;

        /// <summary>
        /// Tracks whether the hamburger pane is expanded. Its storyboards only start when this
        /// state has to change.
        /// </summary>
        private bool _hamburgerPaneVisible;

        private Button backButton = null;

        /// <summary>
        /// Vertices currently shown, each with a point. On the initial load the point is the stored
        /// position, which PreloadGraph uses. Vertices added later get (0,0).
        /// </summary>
        private Dictionary<DataVertex, Point> InternalItemsIndex = new Dictionary<DataVertex, Point>();
        /// <summary>
        /// Resolved relationships as (source entity, relationship reference, target entity), kept
        /// only when both ends are shown vertices.
        /// </summary>
        private List<Tuple<IEntity, EntityRef, IEntity>> InternalRelationsIndex = new List<Tuple<IEntity, EntityRef, IEntity>>();

        /// <summary>
        /// VertexControl recorded at selection as the one being dragged. It is cleared after a
        /// left-button release on a vertex has been handled.
        /// </summary>
        public VertexControl SelectedVertex { get; set; } = null;
        /// <summary>
        /// Z-index the dragged vertex had before it was raised to 1000. ReturnItemBack restores it.
        /// </summary>
        public int OriginalZIndex { get; set; } = 0;

        private BrushConverter bc = new BrushConverter();

        /// <summary>
        /// Without an entity no Item is opened, so the Loaded handler closes this window straight
        /// away.
        /// </summary>
        public GraphWindow()
        {
            InitializeComponent();
            Loaded += GraphWindow_Loaded;
        }

        /// <summary>
        /// Opens the data layer before the window loads. If that fails, Item stays null and the
        /// Loaded handler closes the window.
        /// </summary>
        public GraphWindow(IEntity entity) : this()
        {
            PrepareDataLayer(entity);
        }

        /// <summary>
        /// The order of these steps matters. The details pane, event wiring and label toggles all
        /// read Item. Cluster edges are added last because they look up controls in
        /// gg_Area.VertexList, which VisualizeDataFromFile fills.
        /// </summary>
        private void GraphWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Item == null || GraphViewEntity == null)
            {
                Close();
                return;
            }

            Title = GraphViewEntity.Title + " - Graph View - Callavio Universe";
            // Clearing Owner detaches this window from any owner, so WPF no longer minimizes or
            // closes it together with that owner.
            Owner = null;

            // A stored Minimized state is restored as Normal with the stored bounds. Width and
            // height are applied only when larger than MinWidth and MinHeight, so zero stored
            // sizes keep the size set in XAML.
            switch (Item.WindowState)
            {
                case WindowState.Normal:
                case WindowState.Minimized:
                    WindowState = WindowState.Normal;
                    Left = Item.WindowLeft;
                    Top = Item.WindowTop;
                    if (Item.WindowWidth > MinWidth) Width = Item.WindowWidth;
                    if (Item.WindowHeight > MinHeight) Height = Item.WindowHeight;
                    break;

                case WindowState.Maximized:
                    WindowState = WindowState.Maximized;
                    break;
            }

            PrepareEntityDetailsPane();
            PrepareGraphControls();
            VisualizeDataFromFile();
            IdentifyAndShowTempRelationshipBetweenItemsFromSameClusters();
        }
#endregion

#region Graph Events

        /// <summary>
        /// Subscribes the area and zoom-control handlers. It is called once from the Loaded
        /// handler; a second call would subscribe every handler again.
        /// </summary>
        private void PrepareGraphControls()
        {
            gg_Area.EdgeDoubleClick += Gg_Area_EdgeDoubleClick;
            gg_Area.EdgeSelected += Gg_Area_EdgeSelected;
            gg_zoomctrl.PreviewMouseUp += gg_zoomctrl_PreviewMouseUp;
            gg_Area.VertexDoubleClick += Gg_Area_VertexDoubleClick;
            gg_Area.VertexMouseMove += GgAreaOnVertexMouseMove;
            gg_Area.VertexSelected += Gg_Area_VertexSelected;
            gg_Area.VertexMouseEnter += Gg_Area_VertexMouseEnter;
            gg_Area.VertexMouseLeave += Gg_Area_VertexMouseLeave;
            gg_Area.VertexMouseUp += Gg_Area_VertexMouseUp;
            gg_Area.GenerateGraphFinished += Gg_Area_GenerateGraphFinished;

            gg_Area.VertexLabelFactory = new DefaultVertexlabelFactory();

            // Setting IsChecked in code only updates how the toggle buttons look. It does not
            // raise Click, so the Item flags are not flipped back.
            if (Item.ShowVerticesLabels) buttonShowVerticesLabels.IsChecked = true;
            if (Item.ShowEdgesLabels) buttonShowEdgesLabels.IsChecked = true;
            if (Item.ShowRelationshipBetweenItemsFromSameClusters) buttonShowRelationsBetweenItemsFromSameClusters.IsChecked = true;
        }

        private void GgAreaOnVertexMouseMove(object sender, VertexMovedEventArgs args)
        {
        }
#endregion


#region Interface

        /// <summary>
        /// PreviewMouseUp tunnels, so any release inside the zoom control first closes the panes
        /// and the context menu. A release on empty canvas also clears the details panel.
        /// </summary>
        private void gg_zoomctrl_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            HideHamburgerPane();
            CollapseToolbar();
            if (MenuEntity.Visibility == Visibility.Visible)
            {
                DoMenuHide();
            }

            if (gg_Area.GetVertexControlAt(e.GetPosition(gg_Area)) == null)
            {
                entityDetailsPanel.DataContext = null;
            }
        }

        /// <summary>
        /// A right-button release opens the context menu on the vertex. A left-button release
        /// either saves a plain drag or, when the dragged vertex lands near another live vertex,
        /// snaps it back and offers to link the two entities.
        /// </summary>
        private void Gg_Area_VertexMouseUp(object sender, VertexSelectedEventArgs args)
        {
            DoMenuHide();

            if (args.MouseArgs.ChangedButton == MouseButton.Right)
            {
                Point position = args.MouseArgs.GetPosition(layoutRoot);
                // Centres the menu on the pointer. With the pointer at (300,200) and a 100x60
                // menu, the margin is left 250 and top 170.
                MenuEntity.Margin = new Thickness(position.X - MenuEntity.Width / 2, position.Y - MenuEntity.Height / 2, 0, 0);
                MenuEntity.Visibility = Visibility.Visible;
                // The menu handlers read the vertex from Tag. DoMenuHide clears Tag, so they read
                // it before hiding the menu.
                MenuEntity.Tag = args.VertexControl;
                MenuEntity.IsOpen = true;

                return;
            }

            var vert = args.VertexControl.GetDataVertex<DataVertex>();
            var control = args.VertexControl;

            // No vertex was recorded at selection, so there is no drop target to test. Only the
            // new positions are saved.
            if (SelectedVertex == null || SelectedVertex?.Vertex == null)
            {
                //here we are dragging a vertex, and changing its position;
                //so let's update it in the Item;
                //also, first, let's make sure Item is not viewed as "freshly loaded";
                Item.FirstLoad = false;
                SaveChanges();
            }
            else
            {
                if ((SelectedVertex.Vertex as DataVertex)?.Entity.SystemWideUniqueId != vert?.Entity.SystemWideUniqueId)
                {
                    //here we are dragging a vertex, but are releasing it on top of another vertex;
                    //let's then join these two vertices;

                    control = SelectedVertex;
                    vert = control.Vertex as DataVertex;
                }

                var entity = vert.Entity;

                // The dragged vertex's measured size, together with its centre, defines how far
                // away another vertex may be and still count as a drop target.
                var sizes = gg_Area.GetVertexSizesAndPositions(out var positions);
                GraphX.Measure.Size itemUnderPointSize = sizes[vert];
                Point itemUnderPointPoint = control.GetCenterPosition();
                Rect controlRect = new Rect(itemUnderPointPoint.X - (itemUnderPointSize.Width / 2), itemUnderPointPoint.Y - (itemUnderPointSize.Height / 2), itemUnderPointSize.Width, itemUnderPointSize.Height);

                // Drop targets are processed, live vertices of other entities whose position lies
                // within one vertex width of the dragged centre. With a width of 40 and a centre
                // at (100,100), a vertex at (120,130) is 36 away and qualifies. The first one in
                // the area's order is used.
                var items = positions
                    .Where(v => v.Key.SkipProcessing == ProcessingOptionEnum.None)
                    .Where(v => v.Key.Entity.IsLive)
                    .Where(v => v.Key.Entity.SystemWideUniqueId != entity.SystemWideUniqueId)
                    .Where(v => MathExtensions.Distance(itemUnderPointPoint, new Point(v.Value.X, v.Value.Y)) <= itemUnderPointSize.Width)
                    .ToList();

                if (items.Count > 0)
                {
                    var item = items.First();
                    // The dragged vertex goes back to its start position before the dialog opens,
                    // so it ends up there whether the link is made or cancelled.
                    ReturnItemBack(control);
                    
                    LinkEntities(entity, item.Key.Entity);
                }

                // Clearing the record lets the next selection capture a fresh start position.
                // SaveChanges then stores positions that already include the snap-back.
                _originalPositions?.Clear();
                SelectedVertex = null;
                Item.FirstLoad = false;
                SaveChanges();
            }
        }

        /// <summary>
        /// Shows a modal dialog in which the user picks the relation; cancelling does nothing. If
        /// AddRelatedEntity returns false, an error box is shown. The graph area is not changed
        /// here.
        /// </summary>
        private void LinkEntities(IEntity sourceEntity, IEntity targetEntity)
        {
            var d = new LinkWithOtherEntityDialog();
            d.Owner = this;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            d.SourceEntity = sourceEntity;
            d.TargetEntity = targetEntity;
            if (d.ShowDialog() == true)
            {
                if (!d.SourceEntity.AddRelatedEntity(d.TargetEntity, d.Relation))
                {
                    MessageBox.Show($@"Sorry but I couldn't link these items with each other. Try again.", "Callavio Universe", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Acts only when the control's entity is the one recorded at selection. It moves the
        /// control back, restores its z-index, resets OriginalZIndex to 0 and empties the record.
        /// </summary>
        private void ReturnItemBack(VertexControl control)
        {
            var entity = (control.Vertex as DataVertex).Entity;
            if (_originalPositions.ContainsKey(entity))
            {
                var pos = _originalPositions[entity];
                control.SetPosition(pos.X, pos.Y, true);
                Panel.SetZIndex(control, OriginalZIndex);
                OriginalZIndex = 0;
                _originalPositions.Clear();
            }
        }

        private void Gg_Area_VertexMouseLeave(object sender, VertexSelectedEventArgs args)
        {
        }

        private void Gg_Area_VertexMouseEnter(object sender, VertexSelectedEventArgs args)
        {
        }

        /// <summary>
        /// Publishes the selection and binds the details panel to it. A start position is recorded
        /// only when no record is held, so a record left over from an earlier selection is kept
        /// rather than overwritten.
        /// </summary>
        private void Gg_Area_VertexSelected(object sender, VertexSelectedEventArgs args)
        {
            DoMenuHide();

            var entity = args.VertexControl.GetDataVertex<DataVertex>().Entity;
            var list = new List<IEntity>();
            list.Add(entity);

            SelectionChanged?.Invoke(this, list);

            entityDetailsPanel.DataContext = list;

            if (_originalPositions != null &&
                _originalPositions.Count > 0)
            {
                return;
            }
            else
            {
                //remember last position just in the beginning of the movement of the selected vertex;
                RememberLastSelectedPositionInTheBeginningOfTheMovement(args.VertexControl);
            }
        }

        /// <summary>
        /// Reuses or creates the record dictionary. The vertex is raised to z-index 1000 so it
        /// draws above the others while it is dragged.
        /// </summary>
        private void RememberLastSelectedPositionInTheBeginningOfTheMovement(VertexControl selectedVertexControl)
        {
            if (_originalPositions != null) _originalPositions.Clear();
            else _originalPositions = new Dictionary<IEntity, GraphX.Measure.Point>();

            var oldPos = new GraphX.Measure.Point(GraphAreaBase.GetX(selectedVertexControl), GraphAreaBase.GetY(selectedVertexControl));
            var dataVertex = (selectedVertexControl.Vertex as DataVertex);
            var entity = dataVertex.Entity;

            SelectedVertex = selectedVertexControl;
            OriginalZIndex = Panel.GetZIndex(selectedVertexControl);
            Panel.SetZIndex(SelectedVertex, 1000);
            _originalPositions.Add(entity, oldPos);
        }

        /// <summary>
        /// Opens the entity through SIM. Marking the mouse event handled stops further handling of
        /// this double click.
        /// </summary>
        private void Gg_Area_VertexDoubleClick(object sender, VertexSelectedEventArgs args)
        {
            DoMenuHide();

            var entity = args.VertexControl.GetDataVertex<DataVertex>().Entity;

            if (entity == null) return;

            SIM.EntityOpen(entity);
            args.MouseArgs.Handled = true;
        }

        private void Gg_Area_EdgeSelected(object sender, EdgeSelectedEventArgs args)
        {
            DoMenuHide();
        }

        private void Gg_Area_EdgeDoubleClick(object sender, EdgeSelectedEventArgs args)
        {
        }

#endregion


#region Signals

        /// <summary>
        /// Resolves each related reference and silently skips any that cannot be resolved. The list
        /// goes to Item.TryAddEntities; this method draws nothing itself, and the area gains
        /// vertices through Item_EntitiesAdded.
        /// </summary>
        private void ShowRelatedEntities_Click(object sender, RoutedEventArgs e)
        {
            VertexControl vc = MenuEntity.Tag as VertexControl;
            DoMenuHide();
            var c = new List<IEntity>();
            var callavio = vc.GetDataVertex<DataVertex>();
            foreach (EntityRef relatedEntity in callavio.Entity.Related)
            {
                IEntity re = null;
                if (SIM.TryResolve(relatedEntity, out re))
                {
                    c.Add(re);
                }
            }

            Item.TryAddEntities(c);
        }

        /// <summary>
        /// Removes the vertex and its edges from the area. It then drops the entity from both
        /// internal indices and from Item's stored positions and relationships, saves, and
        /// recomputes cluster edges so none point at the removed vertex.
        /// </summary>
        private void RemoveEntity_Click(object sender, RoutedEventArgs e)
        {
            VertexControl vc = MenuEntity.Tag as VertexControl;
            DoMenuHide();

            if (vc == null)
            {
                MessageBox.Show($@"Sorry but I couldn't remove this item. Try again.", "Callavio Universe");
                return;
            }

            var callavio = vc.Vertex as DataVertex;

            gg_Area.RemoveVertexAndEdges(callavio);
            var entity = callavio.Entity;
            bool wasInInternalIndex = false;
            if (InternalItemsIndex.ContainsKey(callavio))
            {
                InternalItemsIndex.Remove(callavio);
                wasInInternalIndex = true;
            }

            int relationshipsRemoved = 0;
            //re-iterate all edges
            bool relationshipsRemovedFlag = false;
            // Matches on both entity Id and model Id, so an entity with the same Id in another
            // model is kept. Relationships are removed whichever end the entity is on.
            var relToRemoveFromInternalDictionary = InternalRelationsIndex.Where(r => (r.Item1.Id == entity.Id && r.Item1.ModelContext.Id == entity.ModelContext.Id)
                                                                                   || (r.Item3.Id == entity.Id && r.Item3.ModelContext.Id == entity.ModelContext.Id)).ToList();
            foreach (var r in relToRemoveFromInternalDictionary)
            {
                InternalRelationsIndex.Remove(r);
                relationshipsRemoved++;
            }
            if (relationshipsRemoved > 0) relationshipsRemovedFlag = true;

            bool removedFromItemEntitiesPositions = false;
            // Only the first stored position that matches the entity is removed.
            var tup = Item.EntitiesPositions.FirstOrDefault(t => t.Item1.EntityId == entity.Id && t.Item1.ModelId == entity.ModelContext.Id);
            if (tup != null)
            {
                Item.EntitiesPositions.Remove(tup);
                removedFromItemEntitiesPositions = true;
            }

            bool removedFromItemEntitiesRelationshipsFlag = false;
            var entRelToRemove = Item.EntitiesRelationships.Where(t => (t.Item1.EntityId == entity.Id && t.Item1.ModelId == entity.ModelContext.Id)
                                                                    || (t.Item3.EntityId == entity.Id && t.Item3.ModelId == entity.ModelContext.Id)).ToList();
            int relationshipsRemovedFromItem = 0;
            foreach (var r in entRelToRemove)
            {
                Item.EntitiesRelationships.Remove(r);
                relationshipsRemovedFromItem++;
            }

            if (relationshipsRemovedFromItem > 0)
            {
                removedFromItemEntitiesRelationshipsFlag = true;
            }

            SaveChanges();
            IdentifyAndShowTempRelationshipBetweenItemsFromSameClusters();

            if (wasInInternalIndex && relationshipsRemovedFlag &&
                                      removedFromItemEntitiesPositions &&
                                      removedFromItemEntitiesRelationshipsFlag) return;
        }

        /// <summary>
        /// Collapses the toolbar, closes the context menu and clears its Tag. The hamburger button
        /// passes true; otherwise a visible pane would be hidden here and then shown again by the
        /// toggle that follows.
        /// </summary>
        private void DoMenuHide(bool skipHamburgerPane = false)
        {
            CollapseToolbar();

            if (!skipHamburgerPane) HideHamburgerPane();
            MenuEntity.IsOpen = false;
            MenuEntity.Visibility = Visibility.Hidden;
            MenuEntity.Tag = null;
        }

        #endregion

        /// <summary>
        /// Flips the flag and saves Item directly, which does not capture vertex positions the way
        /// the window's SaveChanges does. The area's labels then follow the new flag.
        /// </summary>
        private void buttonShowVerticesLabels_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide();
            if (Item.ShowVerticesLabels) Item.ShowVerticesLabels = false;
            else Item.ShowVerticesLabels = true;
            Item.SaveChanges();
            gg_Area.ShowAllVerticesLabels(Item.ShowVerticesLabels);
        }

        private void buttonShowEdgesLabels_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide();
            if (Item.ShowEdgesLabels) Item.ShowEdgesLabels = false;
            else Item.ShowEdgesLabels = true;
            Item.SaveChanges();
            gg_Area.ShowAllEdgesLabels(Item.ShowEdgesLabels);
        }

        /// <summary>
        /// By the time Click runs, the toggle button's IsChecked already holds the new state. The
        /// cluster pass then adds or removes the edges to match.
        /// </summary>
        private void buttonShowRelationsBetweenItemsFromSameClusters_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide();

            if (buttonShowRelationsBetweenItemsFromSameClusters.IsChecked.GetValueOrDefault())
            {
                Item.ShowRelationshipBetweenItemsFromSameClusters = true;
            }
            else
            {
                Item.ShowRelationshipBetweenItemsFromSameClusters = false;
            }

            SaveChanges();
            IdentifyAndShowTempRelationshipBetweenItemsFromSameClusters();
        }

        private void showCommandNames_Click(object sender, RoutedEventArgs e)
        {
            ToggleToolbarHeight();
        }

        #region toolbar

        private void ToggleToolbarHeight()
        {
            if (!_toolbarExpanded)
            {
                ExpandToolbar();
            }
            else
            {
                CollapseToolbar();
            }
        }

        /// <summary>
        /// Starts the collapse storyboard only when the toolbar is expanded. ExpandToolbar has no
        /// such check.
        /// </summary>
        internal void CollapseToolbar()
        {
            if (_toolbarExpanded)
            {
                this.BeginStoryboard((Storyboard)this.Resources["collapseToolbarStoryBoard"]);
                _toolbarExpanded = false;
            }
        }

        private void ExpandToolbar()
        {
            this.BeginStoryboard((Storyboard)this.Resources["expandToolbarStoryBoard"]);
            _toolbarExpanded = true;
        }

        #endregion

        #region autogenerate
        /// <summary>
        /// Cluster edges are switched off before the layout. When they were on, showClusters makes
        /// Gg_Area_GenerateGraphFinished restore them after the asynchronous layout finishes.
        /// </summary>
        private void btnAutoLayoutGraph_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide();

            showClusters = false;
            if (Item.ShowRelationshipBetweenItemsFromSameClusters)
            {
                showClusters = true;
                Item.ShowRelationshipBetweenItemsFromSameClusters = false;
                IdentifyAndShowTempRelationshipBetweenItemsFromSameClusters(); //to remove edges so that they don't overlap the arrows after applying layout;
            }
            
            Item.FirstLoad = true; //make sure we flag Item as "firstly loaded" so items are loaded with autogeneration
            AutogenerateAndShowGraph(graph);
        }

        #endregion

        #region refresh
        /// <summary>
        /// Sends the entity of every shown vertex to Item.RefreshRelationships.
        /// </summary>
        private void btnRefreshGraph_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide();

            var relationships = new List<IEntity>();

            foreach (var kv in InternalItemsIndex)
            {
                var entity = kv.Key.Entity;
                relationships.Add(entity);
            }

            Item.RefreshRelationships(relationships);
        }

        #endregion

        #region zoom
        private void btnCenterScreen_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide();
            // Re-centres the graph content in the view without changing the zoom factor.
            gg_zoomctrl.CenterContent();
        }

        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide();
            gg_zoomctrl.Zoom *= _zoomCoefficient;
        }

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide();
            gg_zoomctrl.Zoom /= _zoomCoefficient;
        }
        #endregion

        #region graph visualization
        /// <summary>
        /// Builds a new graph, rebuilds both internal indices from Item and renders the graph. Zoom
        /// and pan are then restored; a stored zoom of 0 is treated as unset and leaves the
        /// control's zoom as it is.
        /// </summary>
        private void VisualizeDataFromFile()
        {
            //load vertices and edges from Item
            graph = new CallavioGraph();

            List<DataEdge> edges;
            // Passing the fields as out arguments makes the method's first lines replace them.
            // Inside this call, InternalItemsIndex and addedInternalItemsIndex are therefore the
            // same new dictionary, and likewise for the relations index.
            PrepareInternalIndicesWithVerticesAndEdges(Item.EntitiesPositions, Item.EntitiesRelationships, out InternalItemsIndex, out InternalRelationsIndex, out edges);

            AutogenerateAndShowGraph(graph);
            
            if (Item.Zoom != 0) gg_zoomctrl.Zoom = Item.Zoom;
            gg_zoomctrl.TranslateX = Item.TranslateX;
            gg_zoomctrl.TranslateY = Item.TranslateY;
        }

        /// <summary>
        /// Running vertex ID counter shared by the initial load and later additions. It is
        /// incremented only when a vertex is kept, so IDs keep increasing across calls.
        /// </summary>
        private int i = 0;

        /// <summary>
        /// Works in three passes. Stored positions are resolved into new vertices, skipping
        /// unresolvable, non-live and already-present entities. Relationships whose two ends are
        /// known vertices are kept. DataEdges are built for the kept relationships whose two ends
        /// are in the graph, and those edges are added to it.
        /// </summary>
        private void PrepareInternalIndicesWithVerticesAndEdges(List<Tuple<EntityRef, Point>> entitiesPositions, 
                                                                List<Tuple<EntityRef, EntityRef, EntityRef>> entitiesRelationships,
                                                                out Dictionary<DataVertex, Point> addedInternalItemsIndex,
                                                                out List<Tuple<IEntity, EntityRef, IEntity>> addedInternalRelationsIndex,
                                                                out List<DataEdge> edges)
        {
            addedInternalItemsIndex = new Dictionary<DataVertex, Point>();
            addedInternalRelationsIndex = new List<Tuple<IEntity, EntityRef, IEntity>>();
            edges = new List<DataEdge>();

            foreach (Tuple<EntityRef, Point> tup in entitiesPositions)
            {
                IEntity entity = null;
                if (SIM.TryResolve(tup.Item1, out entity))
                {
                    if (!entity.IsLive)
                    {
                        continue;
                    }

                    var dv = new DataVertex()
                    {
                        ID = i,
                        Entity = entity,
                    };
                    // Both checks test a newly built DataVertex, so they find a match only through
                    // DataVertex's own Equals and GetHashCode.
                    if (InternalItemsIndex.ContainsKey(dv)) continue;
                    if (addedInternalItemsIndex.ContainsKey(dv)) continue;

                    addedInternalItemsIndex.Add(dv, tup.Item2);
                    i++;
                    graph.AddVertex(dv);
                }
            }

            foreach (Tuple<EntityRef, EntityRef, EntityRef> ep in entitiesRelationships)
            {
                // Relationships whose reference is not live are skipped.
                if (!ep.Item2.IsLive()) continue;

                //find vertices associated with these edges
                DataVertex vertSource = InternalItemsIndex.Keys.FirstOrDefault(k => k.Entity.Id == ep.Item1.EntityId && k.Entity.ModelContext.Id == ep.Item1.ModelId);
                if (vertSource == null)
                {
                    vertSource = addedInternalItemsIndex.Keys.FirstOrDefault(k => k.Entity.Id == ep.Item1.EntityId && k.Entity.ModelContext.Id == ep.Item1.ModelId);
                    if (vertSource == null)
                    {
                        continue;
                    }
                }

                DataVertex vertTarget = InternalItemsIndex.Keys.FirstOrDefault(k => k.Entity.Id == ep.Item3.EntityId && k.Entity.ModelContext.Id == ep.Item3.ModelId);
                if (vertTarget == null)
                {
                    vertTarget = addedInternalItemsIndex.Keys.FirstOrDefault(k => k.Entity.Id == ep.Item3.EntityId && k.Entity.ModelContext.Id == ep.Item3.ModelId);
                    if (vertTarget == null)
                    {
                        continue;
                    }
                }

                //recreate internal relationship index (add stuff from here)
                addedInternalRelationsIndex.Add(new Tuple<IEntity, EntityRef, IEntity>(vertSource.Entity, ep.Item2, vertTarget.Entity));
            }

            //prepare edges
            foreach (Tuple<IEntity, EntityRef, IEntity> rel in addedInternalRelationsIndex)
            {
                // Finds the ends by entity reference among the vertices of the window's current
                // graph.
                DataVertex vertSource = graph.Vertices.FirstOrDefault(f => f.Entity == rel.Item1);
                if (vertSource == null)
                {
                    continue;
                }

                DataVertex vertTarget = graph.Vertices.FirstOrDefault(f => f.Entity == rel.Item3);
                if (vertTarget == null)
                {
                    continue;
                }

                DataEdge edge = null;
                // Outbound keeps the stored order; any other direction reverses the edge, so the
                // arrow follows the relationship. A stored (A, ref, B) with a non-outbound
                // direction becomes an edge B→A.
                if (rel.Item2.Direction == RelationDirection.Outbound) edge = new DataEdge(vertSource, vertTarget, rel.Item2.Confidence) { Relationship = rel.Item2 };
                else edge = new DataEdge(vertTarget, vertSource, rel.Item2.Confidence) { Relationship = rel.Item2 };
                edges.Add(edge);
                graph.AddEdge(edge);
            }
        }

        /// <summary>
        /// Handles entities added to Item while the window is open. New vertices and relations are
        /// appended to the internal indices, with (0,0) as the point, and then placed on the area.
        /// </summary>
        private void Item_EntitiesAdded(object sender, EntitiesAddedEventArgs e)
        {
            Dictionary<DataVertex, Point> addedInternalItemsIndex;
            List<Tuple<IEntity, EntityRef, IEntity>> addedInternalRelationsIndex;
            List<DataEdge> edges;

            PrepareInternalIndicesWithVerticesAndEdges(e.AddedEntitiesPositions, e.AddedEntitiesRelationships, out addedInternalItemsIndex, out addedInternalRelationsIndex, out edges);

            //fill internal dictionaries
            foreach (KeyValuePair<DataVertex, Point> kv in addedInternalItemsIndex)
            {
                // The preparation step already skipped vertices present in InternalItemsIndex, so
                // Add does not meet an existing key here.
                InternalItemsIndex.Add(kv.Key, new Point(0, 0));
            }

            foreach (var kv in addedInternalRelationsIndex)
            {
                InternalRelationsIndex.Add(kv);
            }

            //add vertices
            AddVerticesAndEdgesToGraphArea(addedInternalItemsIndex, addedInternalRelationsIndex, edges);
        }

        /// <summary>
        /// Each new vertex gets its own VertexControl placed at (0,0). Edge ends are matched to
        /// controls by entity Id and model Id, so an edge attaches to whichever control shows that
        /// entity; edges with an end that has no control are skipped.
        /// </summary>
        private void AddVerticesAndEdgesToGraphArea(Dictionary<DataVertex, Point> addedInternalItemsIndex,
                                                    List<Tuple<IEntity, EntityRef, IEntity>> addedInternalRelationsIndex,
                                                    List<DataEdge> edges)
        {
            foreach (KeyValuePair<DataVertex, Point> kv in addedInternalItemsIndex)
            {
                // Constructing the control does not guarantee that the area registered it, so the
                // lookup below checks VertexList before positioning the control.
                gg_Area.AddVertex(kv.Key, new VertexControl(kv.Key, true, true), Item.ShowVerticesLabels);

                if (gg_Area.VertexList.ContainsKey(kv.Key))
                {
                    var vc = gg_Area.VertexList[kv.Key];
                    vc.SetPosition(new Point(0, 0), true);
                }
                else
                {
                    MessageBox.Show("failed to identify VertexControl associated with this item's vertex: \"" + kv.Key.Entity.Title + "\"");
                }
            }

            foreach (DataEdge edge in edges)
            {
                //find vertices associated with these edges
                var keysSource = gg_Area.VertexList.Where(v => v.Key.Entity.Id == edge.Source.Entity.Id && v.Key.Entity.ModelContext.Id == edge.Source.Entity.ModelContext.Id).ToList();
                if (keysSource.Count == 0)
                {
                    continue;
                }

                var vertSource = keysSource.First().Value;

                var keysTarget = gg_Area.VertexList.Where(v => v.Key.Entity.Id == edge.Target.Entity.Id && v.Key.Entity.ModelContext.Id == edge.Target.Entity.ModelContext.Id).ToList();
                if (keysTarget.Count == 0)
                {
                    continue;
                }

                var vertTarget = keysTarget.First().Value;

                gg_Area.AddEdge(edge, new EdgeControl(vertSource, vertTarget, edge, true), Item.ShowEdgesLabels);
            }
        }

        /// <summary>
        /// With the option off, every cluster edge is removed from the area. With it on, each live
        /// shown entity is joined to every other live shown member of its model's visual cluster,
        /// skipping pairs already joined in either direction. For a cluster {A,B,C}, visiting A
        /// adds A-B and A-C, B adds B-C, and C adds none. These edges are never written to Item.
        /// </summary>
        private void IdentifyAndShowTempRelationshipBetweenItemsFromSameClusters()
        {
            if (!Item.ShowRelationshipBetweenItemsFromSameClusters)
            {
                //remove cluster relationship edges from screen;
                var clusterRelEdges = gg_Area.EdgesList.Where(e => e.Key.Relationship.Relation == "IsPartOfVisualCluster").ToList();
                foreach (KeyValuePair<DataEdge, EdgeControl> edge in clusterRelEdges)
                {
                    gg_Area.RemoveEdge(edge.Key, true);
                }
                return;
            }

            //add cluster relationship edges to screen;
            foreach (KeyValuePair<DataVertex, Point> kv in InternalItemsIndex)
            {
                if (!kv.Key.Entity.IsLive) continue;

                var entity = kv.Key.Entity;
                IModel model = entity.ModelContext;

                var vc = gg_Area.VertexList.Where(v => v.Key.Entity == entity).ToList();
                if (vc.Count == 0) continue;

                var control = vc.First().Value;

                List<IEntity> excluded = new List<IEntity>();
                excluded.Add(entity);

                VisualCluster vcEnclosingFromSource;
                if (model.TryGetVisualCluster(entity, out vcEnclosingFromSource))
                {
                    var visualClusterEntities = vcEnclosingFromSource.Entities.Except(excluded);
                    foreach (IEntity inVc in visualClusterEntities)
                    {
                        if (!inVc.IsLive) continue;

                        var kvInInternalIndex = InternalItemsIndex.Where(k => k.Key.Entity == inVc).ToList();
                        if (kvInInternalIndex.Count == 0) continue;

                        var dvInVc = kvInInternalIndex.First().Key;
                        if (!InternalItemsIndex.ContainsKey(dvInVc)) continue;

                        dvInVc = InternalItemsIndex.Where(k => k.Key.Equals(dvInVc)).ToList().FirstOrDefault().Key;
                        if (!gg_Area.VertexList.ContainsKey(dvInVc)) continue;
                        
                        var control2 = gg_Area.VertexList[dvInVc];
                        if (gg_Area.EdgesList.Any(e => e.Key.Relationship.Relation == "IsPartOfVisualCluster"
                                                       && ((e.Key.Source.Entity == entity && e.Key.Target.Entity == inVc) ||
                                                           (e.Key.Target.Entity == entity && e.Key.Source.Entity == inVc)))) continue;

                        var dataEdge = new DataEdge(kv.Key, dvInVc, 1)
                        {
                            Relationship = new EntityRef()
                            {
                                Confidence = 1.00,
                                State = EntityFragmentState.Predicted,
                                Relation = "IsPartOfVisualCluster"
                            }
                        };
                        // Cluster edges are added with labels off, whatever the edge label
                        // setting.
                        gg_Area.AddEdge(dataEdge, new EdgeControl(control, control2, dataEdge, true), false);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new logic core on each call: KK layout capped at 100 iterations, FSA overlap
        /// removal with 50-unit gaps, bundled edge routing, and asynchronous computation.
        /// </summary>
        private void AutogenerateAndShowGraph(CallavioGraph graph)
        {
            CallavioGXLogicCore gLogic = new CallavioGXLogicCore();
            gLogic.DefaultLayoutAlgorithm = LayoutAlgorithmTypeEnum.KK;
            gLogic.DefaultLayoutAlgorithmParams = gLogic.AlgorithmFactory.CreateLayoutParameters(LayoutAlgorithmTypeEnum.KK);
            ((KKLayoutParameters)gLogic.DefaultLayoutAlgorithmParams).MaxIterations = 100; //setting to 100 to make it more responsive
            gLogic.DefaultOverlapRemovalAlgorithm = OverlapRemovalAlgorithmTypeEnum.FSA;
            gLogic.DefaultOverlapRemovalAlgorithmParams = gLogic.AlgorithmFactory.CreateOverlapRemovalParameters(OverlapRemovalAlgorithmTypeEnum.FSA);
            ((OverlapRemovalParameters)gLogic.DefaultOverlapRemovalAlgorithmParams).HorizontalGap = 50;
            ((OverlapRemovalParameters)gLogic.DefaultOverlapRemovalAlgorithmParams).VerticalGap = 50;
            gLogic.DefaultEdgeRoutingAlgorithm = EdgeRoutingAlgorithmTypeEnum.Bundling;
            gLogic.AsyncAlgorithmCompute = true;

            gg_Area.LogicCore = gLogic;
            gg_Area.LogicCore.Graph = graph;

            gg_Area.SetVerticesMathShape(VertexShape.Circle);
            gg_Area.ShowAllVerticesLabels(Item.ShowVerticesLabels);
            gg_Area.ShowAllEdgesLabels(Item.ShowEdgesLabels);

            // On first load the layout is computed; any exception from it is swallowed, leaving
            // the area as it is. The histogram then comes from Gg_Area_GenerateGraphFinished.
            // Otherwise stored positions are used and the histogram is built at once.
            if (Item.FirstLoad)
            {
                try
                {
                    gg_Area.GenerateGraph(true, true);
                }
                catch (Exception)
                {

                }
            }
            else
            {
                gg_Area.PreloadGraph(InternalItemsIndex, true, true);
                UpdateFiltersHistogram();
            }
        }

        /// <summary>
        /// Counts edges per relation name, leaving out cluster edges. It resets the all-relations
        /// box to checked and adds one row per relation, largest count first. Six edges, four of
        /// "x" and two of "y", give rows x:4 and y:2 under a total of 6.
        /// </summary>
        private void UpdateFiltersHistogram()
        {
            relationsListStackPanel.Children.Clear();
            int numberOfAllRelations = 0;
            Dictionary<string, int> rels = new Dictionary<string, int>();

            foreach (var kv in gg_Area.EdgesList)
            {
                if (kv.Key.Relationship.Relation == "IsPartOfVisualCluster")
                {
                    continue;
                }

                numberOfAllRelations++;
                var rel = kv.Key.Relationship.Relation;
                if (rels.ContainsKey(rel)) rels[rel]++;
                else rels.Add(rel, 1);
            }

            allRelationsCheckBox.IsChecked = true;
            allRelationsCountTextBlock.Text = numberOfAllRelations.ToString();
            foreach (var kv in rels.OrderByDescending(r => r.Value).ToList())
            {
                AddRelationSection(kv.Key, kv.Value, numberOfAllRelations);
            }
        }

        /// <summary>
        /// Builds one checkbox row whose DataContext carries the relation name for
        /// RelationCheckBox_Clicked. A zero count adds no row.
        /// </summary>
        private void AddRelationSection(string rel, int number, int allRelationsNumber)
        {
            if (number == 0) return;

            var cb = new CheckBox();
            cb.IsChecked = true;
            cb.FontSize = 14;
            cb.Margin = new Thickness(20, 0, 20, 12);
            cb.Click += RelationCheckBox_Clicked;
            cb.DataContext = rel;

            var rowGrid = new Grid();
            rowGrid.VerticalAlignment = VerticalAlignment.Top;
            rowGrid.Width = 335;
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) }); //rel
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(40) }); //number
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100) }); //histogram bar

            TextBlock t = new TextBlock();
            t.Text = SystemInformationModel.Instance.GetRelationshipDisplayName(rel).UppercaseFirst();
            Grid.SetColumn(t, 0);
            rowGrid.Children.Add(t);

            TextBlock tNumber = new TextBlock();
            tNumber.FontSize = 14;
            tNumber.Text = number.ToString();
            tNumber.FontWeight = FontWeights.Bold;
            tNumber.HorizontalAlignment = HorizontalAlignment.Right;
            tNumber.VerticalAlignment = VerticalAlignment.Top;
            tNumber.Foreground = (SolidColorBrush)bc.ConvertFromString("#FF1666B1");
            Grid.SetColumn(tNumber, 2);
            rowGrid.Children.Add(tNumber);

            Rectangle histogramRectangle = new Rectangle();
            histogramRectangle.VerticalAlignment = VerticalAlignment.Top;
            histogramRectangle.HorizontalAlignment = HorizontalAlignment.Left;
            // Scales the bar to the 100-unit column: 3 of 12 relations gives 25. Because number is
            // part of allRelationsNumber, the divisor is never 0 when number is above 0.
            histogramRectangle.Width = (100.0 / allRelationsNumber) * number; //100 = outer of 100 unit denotes allRelationsNumber
            histogramRectangle.Height = 14;
            histogramRectangle.Margin = new Thickness(0, 3, 0, 0);
            histogramRectangle.Fill = (SolidColorBrush)bc.ConvertFromString("#FF66AEE7");
            Grid.SetColumn(histogramRectangle, 4);
            rowGrid.Children.Add(histogramRectangle);

            cb.Content = rowGrid;

            relationsListStackPanel.Children.Add(cb);
        }

        /// <summary>
        /// Runs after an automatic layout completes. It restores cluster edges if auto-layout hid
        /// them and rebuilds the relation counts from the new edges.
        /// </summary>
        private void Gg_Area_GenerateGraphFinished(object sender, EventArgs e)
        {
            if (showClusters)
            {
                Item.ShowRelationshipBetweenItemsFromSameClusters = true;
                IdentifyAndShowTempRelationshipBetweenItemsFromSameClusters();
            }

            UpdateFiltersHistogram();
        }

        #endregion

        #region EntityPane
        private void PrepareEntityDetailsPane()
        {
            entityDetailsPanel.ParentViewKind = InformationViewKinds.GraphView;
            entityDetailsPanel.ParentWindow = this;
        }

#endregion

#region Filters pane controls
        /// <summary>
        /// Starts as true, so the first click on the filters button hides the pane.
        /// </summary>
        private bool _filtersPaneVisible = true;

        private void buttonShowFiltersPane_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide();
            ToggleFiltersPaneVisibility();
        }

        private void ToggleFiltersPaneVisibility()
        {
            if (!_filtersPaneVisible)
            {
                HideSettingsPane();
                ShowFiltersPane();
            }
            else
            {
                HideFiltersPane();
            }
        }

        public void DoFiltersPaneHide()
        {
            HideFiltersPane();
        }

        internal void HideFiltersPane()
        {
            if (_filtersPaneVisible)
            {
                this.BeginStoryboard((Storyboard)this.Resources["collapseFiltersPaneStoryBoard"]);
                _filtersPaneVisible = false;
            }
        }

        private void ShowFiltersPane()
        {
            this.BeginStoryboard((Storyboard)this.Resources["expandFiltersPaneStoryBoard"]);
            _filtersPaneVisible = true;
        }

        private void filtersTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

        #endregion

        #region Hamburger
        private void hamburgerButton_Click(object sender, RoutedEventArgs e)
        {
            DoMenuHide(true);
            ToggleHamburgerPaneVisibility();
        }

        private void ToggleHamburgerPaneVisibility()
        {
            if (!_hamburgerPaneVisible)
            {
                HideSettingsPane();
                ShowHamburgerPane();
            }
            else
            {
                HideHamburgerPane();
            }
        }

        public void DoHamburgerMenuHide()
        {
            HideHamburgerPane();
        }

        internal void HideHamburgerPane()
        {
            if (_hamburgerPaneVisible)
            {
                this.BeginStoryboard((Storyboard)this.Resources["collapseHamburgerPaneStoryBoard"]);
                _hamburgerPaneVisible = false;
            }
        }

        private void ShowHamburgerPane()
        {
            this.BeginStoryboard((Storyboard)this.Resources["expandHamburgerPaneStoryBoard"]);
            _hamburgerPaneVisible = true;
        }
        #endregion

        private void HideSettingsPane()
        {

        }

        private void settingsButtonClicked(object sender, RoutedEventArgs e)
        {
            DoMenuHide();
            MessageBox.Show("Not Yet Implemented", "Callavio Universe");
        }

        public Model CurrentModelContext { get; internal set; }
        public IEntity GraphViewEntity { get; set; }
        public GraphViewItem Item { get; private set; }

        /// <summary>
        /// Requires entity.Uri; the window closes itself on load if this method leaves Item null.
        /// </summary>
        private void PrepareDataLayer(IEntity entity)
        {
            // Without a Uri no graph view is opened, so Item stays null and the Loaded handler
            // closes the window.
            if (!String.IsNullOrEmpty(entity.Uri))
            {
                try
                {
                    // Item and GraphViewEntity are assigned only after Open succeeds, so a failed
                    // open leaves Item null and the Loaded handler closes the window.
                    GraphViewItem i = GraphViewItem.Open(entity);

                    GraphViewEntity = entity;
                    Item = i;

                    // Registers this window under its entity; closeButton_Click removes the entry.
                    GraphViewItem.OpenGraphViews.Add(entity, this);

                    Item.EntitiesAdded += Item_EntitiesAdded;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    MessageBox.Show("Sorry, but I couldn't open this Graph View. The file might have been corrupted.", "Callavio Universe");
                }
            }
            else
            {
                MessageBox.Show("Sorry, but I couldn't create new Graph View. Please try again after future updates.", "Callavio Universe");
            }
        }

        /// <summary>
        /// Copies every vertex position, the pan, the zoom and the window placement into Item, then
        /// saves Item. Everything before the await runs on the caller, so Item holds the new values
        /// when the call returns even though the save may still be running.
        /// </summary>
        public async void SaveChanges()
        {
            var positions = gg_Area.GetVertexPositions();
            foreach (var pos in positions)
            {
                Item.ReplacePosition(pos.Key.Entity, pos.Value);
            }

            Item.TranslateX = gg_zoomctrl.TranslateX;
            Item.TranslateY = gg_zoomctrl.TranslateY;
            Item.Zoom = gg_zoomctrl.Zoom;

            // As on load, Minimized is stored as Normal with the current bounds. Maximized stores
            // only the state.
            switch (WindowState)
            {
                case WindowState.Normal:
                case WindowState.Minimized:
                    Item.WindowState = WindowState.Normal;
                    Item.WindowLeft = Left;
                    Item.WindowTop = Top;
                    Item.WindowWidth = Width;
                    Item.WindowHeight = Height;
                    break;

                case WindowState.Maximized:
                    Item.WindowState = WindowState.Maximized;
                    break;
            }
            
            await Item.SaveChanges();
        }

        /// <summary>
        /// Reads the all-relations box; an indeterminate state counts as unchecked.
        /// </summary>
        internal bool ShowAllRelations => allRelationsCheckBox.IsChecked.GetValueOrDefault();

        /// <summary>
        /// Sets every relation checkbox to the master box's new state and shows or hides all
        /// non-cluster edges. Setting IsChecked in code does not raise Click, so the per-relation
        /// handler does not run; cluster edges are left alone.
        /// </summary>
        private void allRelationsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (ShowAllRelations)
            {
                foreach (CheckBox check in relationsListStackPanel.Children.OfType<CheckBox>().ToList())
                {
                    check.IsChecked = true;
                }
            }
            else
            {
                foreach (CheckBox check in relationsListStackPanel.Children.OfType<CheckBox>().ToList())
                {
                    check.IsChecked = false;
                }
            }

            foreach (var kv in gg_Area.EdgesList.Where(d => d.Key.Relationship.Relation != "IsPartOfVisualCluster"))
            {
                if (ShowAllRelations)
                {
                    kv.Value.Visibility = Visibility.Visible;
                }
                else
                {
                    kv.Value.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Shows or hides the edges of one relation. Checking it also checks the master box when
        /// every other relation is checked; unchecking always clears the master box.
        /// </summary>
        private void RelationCheckBox_Clicked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb == null) return;

            var rel = cb.DataContext as string;
            if (String.IsNullOrEmpty(rel)) return;

            var value = cb.IsChecked.GetValueOrDefault();
            if (value)
            {
                if (AllAvailableRelationsAreShownExcept(rel))
                {
                    allRelationsCheckBox.IsChecked = true;
                }

                foreach (var kv in gg_Area.EdgesList.Where(d => d.Key.Relationship.Relation == rel))
                {
                    kv.Value.Visibility = Visibility.Visible;
                }
            }
            else
            {
                allRelationsCheckBox.IsChecked = false;
                foreach (var kv in gg_Area.EdgesList.Where(d => d.Key.Relationship.Relation == rel))
                {
                    kv.Value.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Compares relation names ignoring case and skips the clicked one and rows without a
        /// relation. Returns true as soon as no other row is unchecked, including when there are no
        /// rows.
        /// </summary>
        private bool AllAvailableRelationsAreShownExcept(string rel)
        {
            foreach (CheckBox check in relationsListStackPanel.Children.OfType<CheckBox>().ToList())
            {
                var currentRelation = check.DataContext as string;
                if (String.IsNullOrEmpty(currentRelation)) continue;

                if (currentRelation.ToLowerInvariant() == rel.ToLowerInvariant()) continue;

                var value = check.IsChecked.GetValueOrDefault();
                if (!value) return false;
            }

            return true;
        }

        /// <summary>
        /// Saves, removes this window from the open-views registry, then closes.
        /// </summary>
        private void closeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveChanges();
            if (GraphViewItem.OpenGraphViews.ContainsKey(GraphViewEntity))
            {
                GraphViewItem.OpenGraphViews.Remove(GraphViewEntity);
            }
            
            Close();
        }

        private void minimizeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void maximizeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Keeps a reference to the back button once it has loaded.
        /// </summary>
        private void backButton_Loaded(object sender, RoutedEventArgs e)
        {
            backButton = sender as Button;
        }
    }
}
