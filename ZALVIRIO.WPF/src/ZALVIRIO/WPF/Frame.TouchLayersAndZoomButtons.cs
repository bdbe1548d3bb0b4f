/*
 * Handles pointer input on the zoomable canvas and wires a loaded model into the view. Mouse,
 * wheel and touch handlers share state fields: the move flags, last and first positions,
 * lastMoved/lastClicked and the pinch snapshot. A touch-down decides whether later moves pan the
 * canvas or drag an entity, Touch_FrameReported tracks finger count and pinch zoom, and every
 * route ends in SetScaleAndOffset or InputMove. ModelApply checks the required parts and restores
 * the last view position, then EndModelApply binds the lists, subscribes to model events and
 * builds the sorted, grouped side-list views. Smaller handlers cover the layers popup, zoom
 * buttons, notification registration and entity change callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows.Shapes;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Telemetry;
using ZULog = ZALVIRIO.Log;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TouchEventArgs=System.Windows.Input.TouchEventArgs;
namespace ZALVIRIO.WPF {
    public partial class Frame : UserControl,IFrame {
        /// <summary>
        /// Either pans the canvas or drags the entity picked at press time, depending on
        /// isMouseMoveCanvas and isMouseMoveObject. It returns early while touch has turned the
        /// mouse off, over the scroll pane, inside a check box, when the window is inactive or
        /// while selection is suppressed.
        /// </summary>
        void DoPreviewMouseMove(object sender,MouseEventArgs e) {
            if(!UseMouse) return;
            if(scrollByPane.AreAnyTouchesOver) return;
            var fe=sender as FrameworkElement;
            var cb=fe.TryFindParent<CheckBox>();if(cb!=null) return;
            if(!ParentWindow.IsActive) return; 
            if(lbCanvas.SupressSelection) return; 
            var isThumb=e.OriginalSource is Thumb;
            var u=e.OriginalSource as FrameworkElement;
            // Stored before the null check, so a source that is not a FrameworkElement leaves null
            // here.
            MouseDownOriginalSource=u;
            if(u==null) return;
            var p5=FindButton(u);var isButton=p5!=null;
            var isGrid=e.OriginalSource is Grid;
            var isRect=e.OriginalSource is Rectangle;
            var isBorder=e.OriginalSource is Border;
            // Elements tagged with this string opt out of dragging; an entity being resized or
            // taking stylus input is treated the same way.
            var isDataContextNoMove=u?.Tag as string=="Can't Touch This";
            if(isMouseMoveObject) if(lastMoved is not null) {
                if(lastMoved.IsBeingResized) isDataContextNoMove=true;
                if(lastMoved.IsStylusInputInProgress) isDataContextNoMove=true;
            }
            if(isDataContextNoMove) return;
            // Thumbs, grids, rectangles and borders leave the event unhandled so it keeps routing
            // to them; any other source consumes it.
            if(!isThumb&&!isGrid&&!isRect&&!isBorder) e.Handled=true;
            if(NotCanvas()) return;
            var p=e.GetPosition(lbCanvas);
            if(isMouseMoveCanvas) {
                // The offset moves opposite to the pointer in screen pixels: dragging right by 30
                // px lowers Offset.X by 30, so the content follows the pointer.
                var offset=CanvasControl.Offset-(p-LastMousePosition);
                SetScaleAndOffset(CanvasControl.Scale,offset);
            }
            if(isMouseMoveObject&&lastMoved!=null) {
                var v=(p-LastMousePosition);
                // Converts the screen delta to canvas units: 20 px at scale 2 moves the entity 10
                // units. At scale 0 the raw delta is used.
                if(CanvasControl.Scale!=0) v/=CanvasControl.Scale;
                InputMove(v);
            } else lastMoved=null;
            // Updated on every event, so each move applies only the step since the previous one.
            LastMousePosition=p;
        }
        /// <summary>
        /// Wheel zoom that keeps the canvas point under the cursor in place.
        /// </summary>
        protected void DoPreviewMouseWheel(object sender,MouseWheelEventArgs e) {
            if(NotCanvas()) return;
            DoMenuHide(sender,e);
            // A 120-unit notch scales by 2^(1/3), about 1.26, so three notches double the scale; a
            // negative Delta shrinks by the same factor.
            var a1=Math.Pow(2,e.Delta/3.0/120.0);
            var scale=CanvasControl.Scale*a1;
            var offsetr=(Vector)e.GetPosition(lbCanvas);
            // New offset = (offset + cursor)·factor − cursor. With offset (0,0), cursor (100,50)
            // and factor 2 this gives (100,50), so the content under the cursor stays there.
            Point offset=(Point)((Vector)(CanvasControl.Offset+offsetr)*a1-offsetr);
                SetScaleAndOffset(scale,offset);
            this.Telemetry(OperationKind.ZoomBegin);e.Handled=true;
        }
        /// <summary>
        /// Euclidean distance, used to measure the spacing between two fingers.
        /// </summary>
        public static double Distance(Point p,Point q) {
            var dx=p.X-q.X;
            var dy=p.Y-q.Y;
            var dist=Math.Sqrt(dx*dx+dy*dy);
            return dist;
        }
        /// <summary>
        /// Linear interpolation: amount 0 gives p1, 1 gives p2, and 0.5 gives the midpoint used as
        /// the pinch centre.
        /// </summary>
        public static Point Lerp(Point p1,Point p2,double amount) {
            var x=(1-amount)*p1.X+amount*p2.X;
            var y=(1-amount)*p1.Y+amount*p2.Y;
            return new(x,y);
        }
        /// <summary>
        /// Runs on every reported touch frame. It records the finger count and primary point that
        /// the other touch handlers read, selects on a single finger down, and drives two-finger
        /// pinch zoom.
        /// </summary>
        void Touch_FrameReported(object sender,TouchFrameEventArgs e) {
            if(Model==null) return;
            var points=e.GetTouchPoints(lbCanvas);
            numTouchPoints=points.Count;
            Primary=e.GetPrimaryTouchPoint(lbCanvas);
            if(numTouchPoints>0) {
                var panelPoint=e.GetPrimaryTouchPoint(entityDetailsPanel);
                // A touch inside the expanded details panel is left to that panel; it neither
                // disables the mouse nor selects.
                if(entityDetailsPanel.IsExpanded&&panelPoint!=null&&new Rect(entityDetailsPanel.RenderSize).Contains(panelPoint.Position)) {
                    return;
                }
                // Any touch turns mouse handling off. The delayed callback turns it back on
                // TouchDisableMouseTime seconds later, and each touch frame schedules it again
                // under the "enableMouse" key.
                UseMouse=false;
                this.Telemetry(OperationKind.TouchBegin);
                Dispatcher.DelayInvoke("enableMouse",()=> {
                    Dispatcher.DelayInvoke("enableMouse",null,1,DispatcherPriority.Normal);
                    UseMouse=true;
                    this.Telemetry(OperationKind.TouchEnd);
                },TimeSpan.FromSeconds(TouchDisableMouseTime));
            }
            // With the welcome screen hidden, a single finger down picks the first visible entity
            // at that canvas point that is not part of a list. The topic kind goes to the cluster
            // click notification, any other kind to the list item click, and an empty spot clears
            // the selection.
            if(numTouchPoints==1&&points[0].Action==TouchAction.Down) {
                if(welcomeScreen.Visibility==Visibility.Collapsed) {
                    var p2=e.GetTouchPoints(CanvasControl);
                    var p=p2.FirstOrDefault().Position;
                    var p3=Model.GetEntitiesAt(p).Where(en => !en.IsHidden).Where(en => !en.IsPartOfList).ToList();
                    if(p3.Count>0) {
                        var d=lbCanvas.ItemContainerGenerator.ContainerFromItem(p3.FirstOrDefault());
                        if(d!=null) {
                            var itemCon=d as ZoomableCanvasListBoxItem;
                            if(itemCon!=null) {
                                if(p3.FirstOrDefault().Kind!="DalviRia.Kinds.Topic") lbCanvas.NotifyListItemClickedEx(itemCon,MouseButton.Left); else lbCanvas.NotifyClusterItemClicked(p3.FirstOrDefault(),MouseButton.Left);
                            }
                        }
                    }else lbCanvas.NotifySelectionClear();
                }
            }
            // Once two or more fingers are down, single-finger pan and drag stop.
            if(numTouchPoints>1) {
                isTouchMoveCanvas=false;
                isTouchMoveObject=false;
                if(numTouchPoints==2){
                    var t1=points[0];
                    var t2=points[1];
                    // A new finger down snapshots the distance, scale, midpoint and offset. Later
                    // frames are measured against this snapshot, not the previous frame, so frames
                    // skipped by the throttle lose nothing.
                    if(t1.Action==TouchAction.Down||t2.Action==TouchAction.Down) {
                        TouchZoomDist=Distance(t1.Position,t2.Position);
                        TouchZoomScale=CanvasControl.Scale;
                        TouchZoomCenter=Lerp(t1.Position,t2.Position,0.5);
                        TouchZoomOffset=CanvasControl.Offset;
                    } else if(t1.Action==TouchAction.Up||t2.Action==TouchAction.Up) {
                        TouchZoomDist=0;
                    } else {
                        if(TouchZoomDist>0) {
                            var zoomDist=Distance(t1.Position,t2.Position);
                            // Ratio to the start spacing: fingers moving from 100 to 150 px apart
                            // give 1.5, so the scale becomes 1.5 times the start scale.
                            var zoom=zoomDist/TouchZoomDist;
                            var cscale=CanvasControl.Scale;
                            var tz=Lerp(t1.Position,t2.Position,0.5);
                            var tmove=TouchZoomCenter-tz;
                            var offset=TouchZoomOffset+tmove;
                            cscale=TouchZoomScale*zoom;
                            // Combines the drift of the midpoint (a pan) with scaling around the
                            // start midpoint, the same formula as the wheel zoom.
                            offset=(Point)(((Vector)(TouchZoomOffset+tmove)+(Vector)TouchZoomCenter)*zoom-(Vector)TouchZoomCenter);
                            // Throttle: after an update, _frameCounter must pass a value
                            // TouchMinFrames ahead before the next update is applied.
                            if(_frameCounter>TouchZoomLastFrame) {
                                TouchZoomLastFrame=_frameCounter+TouchMinFrames;
                                    SetScaleAndOffset(cscale,offset);
                                this.Telemetry(OperationKind.TouchZoom);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Decides what the following moves do: a source whose DataContext is an Entity starts a
        /// drag, anything else starts a pan. It also closes the side panes, detects a double tap on
        /// the same entity and schedules click-hold.
        /// </summary>
        void DoTouchDown(object sender,TouchEventArgs e) {
            if(MenuVisible) return;
            lbCanvas.Focus();
            if(scrollByPane.AreAnyTouchesOver) return;
            if(entityDetailsPanel.AreAnyTouchesOver) return;
            var fe=sender as FrameworkElement;
            var cb=fe.TryFindParent<CheckBox>();if(cb!=null) return;
            isTouchMoveCanvas=false;
            isTouchMoveObject=false;
            // Nothing starts while the canvas is not active or several fingers are down; the flags
            // were already reset above.
            if(NotCanvas()||numTouchPoints>1) {
                return;
            }
            var touchTime=DateTime.Now;
            var touchPosition=e.GetTouchPoint(lbCanvas).Position;
            var u=e.OriginalSource is Thumb;
            var originalSource=e.OriginalSource as FrameworkElement;
            var originalData=originalSource?.DataContext;
            var isDataContextNoMove=originalSource?.Tag as string=="Can't Touch This";
            var isBorder=e.OriginalSource is Border;
            var item=originalData as Entity;
            // The bound data of the touched element alone picks the mode.
            isTouchMoveCanvas=item==null;
            isTouchMoveObject=item!=null;
            if(isTouchMoveObject) if(item.IsBeingResized) isDataContextNoMove=true;
            if(MenuVisible) {
                DoMenuHide(sender,e);
            }
            {
                HideSettingsPane();
                HideHamburgerPane();
                if(appsPaneButton.IsChecked==true&&appsPaneButtonAddIcon.Visibility==Visibility.Visible) HideAppsPane(false);
                HideUserAccountPane();
            }
            // Thumbs and elements that opted out leave the event unhandled.
            if(!u&&!isDataContextNoMove) e.Handled=true;
            var isIdentifierButton=
            (touchPosition.X<lbCanvas.ActualWidth||touchPosition.X>
             0||touchPosition.Y<lbCanvas.ActualHeight)||touchPosition.Y>0;
            if(!u&&!isDataContextNoMove&&isIdentifierButton) {
                if(e.Source.GetType()!=typeof(Frame)) {
                    OnHidePanes?.Invoke();
                }
                bool isClickHold=true;
                // Pan snapshot; DoTouchMove computes each offset from it and FirstTouchPosition.
                if(isTouchMoveCanvas) TouchPanOffset=CanvasControl.Offset;
                if(isTouchMoveObject) {
                    // Double tap: a second touch on the same entity within TouchDoubleClickMaxTime
                    // seconds opens it through DoDoubleClick and clears the move flags and the
                    // pending hold. item becomes null, so lastMoved and lastClicked end up null
                    // and a third tap starts fresh.
                    if((lastClicked==item)&&(touchTime-LastTouchTime).TotalSeconds<TouchDoubleClickMaxTime) {
                        Dispatcher.DelayInvoke("clickHold",null,1,DispatcherPriority.Normal);
                        isTouchMoveCanvas=false;isTouchMoveObject=false;isClickHold=false;
                        DoDoubleClick(item);
                        item=null;
                    } else
                        InputMoveBegin(item);
                }
                if(isClickHold&&!MenuVisible) {
                    // The flags are captured now so the hold callback can tell whether the gesture
                    // changed mode in the meantime.
                    var iscanv=isTouchMoveCanvas;var isobj=isTouchMoveObject;
                    Dispatcher.DelayInvoke("clickHold",()=> {
                        Dispatcher.DelayInvoke("clickHold",null,1,DispatcherPriority.Normal);
                        var finger=Primary;
                        // Without a primary touch point the difference starts at twice the
                        // threshold, so the hold test fails.
                        var diff=new Vector(TouchHoldDiff*2,TouchHoldDiff*2);
                        if(finger!=null) {
                            diff=(FirstTouchPosition-finger.Position);
                            diff=new(Math.Abs(diff.X),Math.Abs(diff.Y));
                        }
                        // The hold fires only if, after TouchHoldMaxTime seconds, one finger
                        // remains, the mode is unchanged and the primary point has moved less than
                        // TouchHoldDiff on each axis. With a threshold of 10, a drift of (4,12)
                        // cancels it.
                        if(numTouchPoints==1&&iscanv==isTouchMoveCanvas&&isobj==isTouchMoveObject&&diff.X<TouchHoldDiff&&
                        diff.Y<TouchHoldDiff) {
                            isTouchMoveCanvas=false;isTouchMoveObject=false;
                            DoMouseHold(touchPosition,item);
                        }
                    },TimeSpan.FromSeconds(TouchHoldMaxTime));
                } else {
                    Dispatcher.DelayInvoke("clickHold",null,1,DispatcherPriority.Normal);
                }
            } else e.Handled=true;
            // Recorded on every down that gets this far, including a pan, where item is null.
            lastMoved=item;
            lastClicked=item;
            LastTouchTime=touchTime;
            FirstTouchPosition=touchPosition;
            LastTouchPosition=touchPosition;
        }
        /// <summary>
        /// Ends the gesture: the pending hold is dropped, a pan stops, and a drag finishes through
        /// InputMoveEnd at the lift point in CanvasControl coordinates.
        /// </summary>
        void DoTouchUp(object sender,TouchEventArgs e) {
            Dispatcher.DelayInvoke("clickHold",null,1,DispatcherPriority.Normal);
            if(isTouchMoveCanvas) {
                isTouchMoveCanvas=false;
            }
            if(isTouchMoveObject) {
                var touchPosition=e.GetTouchPoint(CanvasControl).Position;
                isTouchMoveObject=false;
                InputMoveEnd(touchPosition);
            }
            e.Handled=true;
        }
        /// <summary>
        /// Applies the mode chosen by DoTouchDown. Once past the scroll-pane and check-box checks,
        /// the event is marked handled even when it returns early.
        /// </summary>
        void DoTouchMove(object sender,TouchEventArgs e) {
            if(scrollByPane.AreAnyTouchesOver) return;
            var fe=sender as FrameworkElement;
            var cb=fe.TryFindParent<CheckBox>();if(cb!=null) return;
            e.Handled=true;
            // A second finger aborts pan and drag and leaves pinch zoom to Touch_FrameReported;
            // the flags stay off until the next down.
            if(NotCanvas()||numTouchPoints>1) {
                isTouchMoveCanvas=false;
                isTouchMoveObject=false;
                return;
            }
            if(!ParentWindow.IsActive) return; 
            if(lbCanvas.SupressSelection) return; 
            var originalSource=e.OriginalSource as FrameworkElement;
            var isDataContextNoMove=originalSource?.Tag as string=="Can't Touch This";
            if(originalSource==null) { isDataContextNoMove=true; } else {
                if(originalSource.GetType()==typeof(System.Windows.Documents.FlowDocument)) isDataContextNoMove=true;
                else if(originalSource.GetType()==typeof(System.Windows.Documents.Paragraph)) isDataContextNoMove=true;
                else if(originalSource.GetType()==typeof(System.Windows.Documents.Run)) isDataContextNoMove=true;
            }
            if(isTouchMoveObject) if(lastMoved is not null) {
                if(lastMoved.IsBeingResized) isDataContextNoMove=true;
                if(lastMoved.IsStylusInputInProgress) isDataContextNoMove=true;
            }
            if(isDataContextNoMove) return;
            var point=e.GetTouchPoint(lbCanvas).Position;
            if(isTouchMoveCanvas) {
                // Pan is absolute: offset = snapshot − total movement since the first touch.
                // Moving 40 px right gives TouchPanOffset.X − 40, whatever frames the throttle
                // skipped.
                var delta=(point-FirstTouchPosition);
                var offset=TouchPanOffset-delta ;
                // Same frame throttle as the pinch zoom.
                if(_frameCounter>TouchZoomLastFrame) {
                    TouchZoomLastFrame=_frameCounter+TouchMinFrames;
                    SetScaleAndOffset(CanvasControl.Scale,offset);
                }
            }
            // The drag is incremental from the previous touch event and scaled to canvas units.
            // Entities for which IsUserIdentifactor returns true are not dragged, and lastMoved is
            // cleared for them.
            if(isTouchMoveObject&&lastMoved!=null&&!lastMoved.IsUserIdentifactor()) {
                var v=(point-LastTouchPosition);
                if(CanvasControl.Scale!=0) v/=CanvasControl.Scale;
                InputMove(v);
            } else lastMoved=null;
            e.Handled=true;
            LastTouchPosition=point;
        }
        void DoManipulationStarting(object sender,ManipulationStartingEventArgs e) {
            e.ManipulationContainer=null;
            e.Handled=true;
        }
        /// <summary>
        /// The popup state follows the toggle button.
        /// </summary>
        void btnShowLayers_Click(object sender,RoutedEventArgs e) {
            if(btnShowLayers.IsChecked==true) {
                layersPopup.IsOpen=true;
            } else {
                layersPopup.IsOpen=false;
            }
        }
        private void layersPopup_Closed(object sender,EventArgs e) {
            // Unchecks the toggle whenever the popup closes, so the toggle and popup stay in step
            // and the next click opens it again.
            btnShowLayers.IsChecked=false;
        }
        private void visualClustersLayerRadioButton_Click(object sender,RoutedEventArgs e) {
            layersPopup.IsOpen=false;
            HideGraphLayer();
        }
        private void HideGraphLayer() {
        }
        private void graphLayerRadioButton_Click(object sender,RoutedEventArgs e) {
            layersPopup.IsOpen=false;
            ShowGraphLayer();
            RefreshGraphLayer();
        }
        private void ShowGraphLayer() {
        }
        void RefreshGraphLayer() {
        }
        /// <summary>
        /// Raised by EndModelApply after the lists are bound.
        /// </summary>
        internal event EventHandler ModelChanged;
        /// <summary>
        /// Hides both the project and cluster names, while ShowCurrentProjectName restores only the
        /// project name.
        /// </summary>
        void HideCurrentProjectName() {
            breadcrumbBarCurrentProjectName.Visibility=Visibility.Collapsed;
            breadcrumbBarCurrentVisualClusterName.Visibility=Visibility.Collapsed;
        }
        void ShowCurrentProjectName() {
            breadcrumbBarCurrentProjectName.Visibility=Visibility.Visible;
        }
        void ClearOpenedLists() {
        }
        /// <summary>
        /// Returns true at the first missing piece and logs which one; returns false only when all
        /// four are present.
        /// </summary>
        bool CheckNulls() {
            if(Model==null) {
                ZULog.Error("Model is null!");
                return true;
            }
            if(CanvasControl==null) {
                ZULog.Error("CanvasControl is null!");
                return true;
            }
            if(lbCanvas==null) {
                ZULog.Error("lbCanvas is null!");
                return true;
            }
            if(lbShadow==null) {
                ZULog.Error("lbShadow is null!");
                return true;
            }
            return false;
        }
        /// <summary>
        /// Runs inside a log scope and stops if CheckNulls finds a missing part. It resets Lod to
        /// 1.0 and sets up the search pane only when not shell hosted.
        /// </summary>
        void ModelApply() {
            using(new ZULog()) {
                if(CheckNulls()) return;
                Model.Lod=1.0;
                if(!IsShellHosted) {
                    searchPane.InitializeSearchPane(this,_SIM,this,MaxSearchResults);
                }
                // The view goes to the last user position when one is stored; a new space opens where
                // the canvas stands.
                if(Model.TryGetLastUserPosition(out var p,out var s,out var rrr)) {
                    p=NavigateToPositionWithScale(p,s);
                   var c=CanvasControl.ActualViewbox.GetCenter();
                    ZULog.Info("New position is: {0},{1}",c.X,c.Y);
                    // After navigating, the centre of the actual viewbox is saved as the last
                    // position, which can differ from the stored point once
                    // NavigateToPositionWithScale has adjusted it.
                    Model.TrySaveLastUserPosition(c,CanvasControl.ActualViewbox,CanvasControl.Scale,SemanticActionKinds.NavigateToPosition);
                }
                HiddenSpaceWaitLoad.Visibility=Visibility.Collapsed;
                EndModelApply(false);
            }
        }
        /// <summary>
        /// Binds the canvas and link lists to the model, and the shadow list only when UseClusters
        /// is on. ModelChanged is raised once the sources are set.
        /// </summary>
        void EndModelApply(bool showAllProjects=false) {
                DataContext=this;
                lbShadow.ItemsSource=UseClusters?Model.Entities:null;
                lbLinks.ItemsSource=Model.Relationships;
                lbCanvas.ItemsSource=Model.Entities;
                lbCanvas.Model=Model;
                ModelChanged?.Invoke(this,new EventArgs());

            // Model events get handlers added, while EntityChanged and OnNotify are assigned
            // outright.
            Model.OnEntityAdded+=OnEntityAdded;
            Model.OnEntityDeleted+=OnEntityDeleted;
            Model.OnEntityPositionChanged+=OnEntityPositionChanged;
            Model.OnEntityAddedToVisualCluster+=Model_OnEntityAddedToVisualCluster;
            Model.OnEntityRemovedFromVisualCluster+=Model_OnEntityRemovedFromVisualCluster;
            Model.OnVisualClusterCreated+=Model_OnVisualClusterCreated;
            Model.OnVisualClusterDeleted+=Model_OnVisualClusterDeleted;
            Model.EntityChanged=DoEntityChanged;
            Model.OnNotify=DoNotify;
            DrawMinimap();
            UpdateCurrentViewport();

            // Builds two separate views over the same Entities, both filtered by
            // FilterByEverything. One sorts by Title A–Z grouped by first letter, the other by
            // LastModified newest first grouped by humanized time. Sorting and grouping are each
            // added only when the view supports live shaping, which re-places items when those
            // properties change.
            _orderedByNameEntitiesView=new CollectionViewSource{Source=Model.Entities}.View;
            _orderedByNameEntitiesView.Filter=FilterByEverything;
            var byNameShaping=(ICollectionViewLiveShaping)_orderedByNameEntitiesView;
            if(byNameShaping.CanChangeLiveSorting) {
                byNameShaping.LiveSortingProperties.Add("Title");
                _orderedByNameEntitiesView.SortDescriptions.Add(new SortDescription("Title",ListSortDirection.Ascending));
                byNameShaping.IsLiveSorting=true;
            }
            if(byNameShaping.CanChangeLiveGrouping) {
                _orderedByNameEntitiesView.GroupDescriptions.Add(new PropertyGroupDescription("Title",_itemTitleToFirstLetterUpperCaseConverter));
                byNameShaping.LiveGroupingProperties.Add("Title");
                byNameShaping.IsLiveGrouping=true;
            }
            _orderedByLastModifiedEntitiesView=new CollectionViewSource{Source=Model.Entities}.View;
            _orderedByLastModifiedEntitiesView.Filter=FilterByEverything;
            var byDateShaping=(ICollectionViewLiveShaping)_orderedByLastModifiedEntitiesView;
            if(byDateShaping.CanChangeLiveSorting) {
                byDateShaping.LiveSortingProperties.Add("LastModified");
                _orderedByLastModifiedEntitiesView.SortDescriptions.Add(new SortDescription("LastModified",ListSortDirection.Descending));
                byDateShaping.IsLiveSorting=true;
            }
            if(byDateShaping.CanChangeLiveGrouping) {
                _orderedByLastModifiedEntitiesView.GroupDescriptions.Add(new PropertyGroupDescription("LastModified",_dateTimeToHumanizedTimeConverter));
                byDateShaping.LiveGroupingProperties.Add("LastModified");
                byDateShaping.IsLiveGrouping=true;
            }
            scrollByNameListBox.ItemsSource=_orderedByNameEntitiesView;
            scrollByDateListBox.ItemsSource=_orderedByLastModifiedEntitiesView;
            UpdateUnifiedListAndSearchPaneUserInterface();
            HideCurrentVisualClusterName();

            if(!Debugger.IsAttached) {
                var k=Resources.Values.OfType<KindConverter>().ToList().First();
            }
        }
        void HideCurrentVisualClusterName() {
            breadcrumbBarCurrentVisualClusterName.Visibility=Visibility.Collapsed;
        }
        void Model_OnVisualClusterDeleted(object sender,EventArgs e) {
            this.Telemetry(SemanticActionKinds.RemoveCluster);
        }
        void Model_OnVisualClusterCreated(object sender,EventArgs e) {
            this.Telemetry(SemanticActionKinds.CreateCluster);
        }
        void Model_OnEntityRemovedFromVisualCluster(IEntity entity,EventArgs e) {
            this.Telemetry(SemanticActionKinds.RemoveFromCluster);
        }
        void Model_OnEntityAddedToVisualCluster(IEntity entity,EventArgs e) {
            this.Telemetry(SemanticActionKinds.AddToCluster);
        }
        /// <summary>
        /// At the root the logo fits the whole content; anywhere else it navigates to the
        /// metaspace.
        /// </summary>
        void buttonLogo_Click(object sender,RoutedEventArgs e) {
            if(Model.IsRoot) {
                DoFit(sender,e);
            } else {
                BeginNavigateToMetaspace();
            }
        }
        void btnZoomIn_Click(object sender,RoutedEventArgs e) {
            DoZoomIn(sender,e);
        }
        void btnZoomOut_Click(object sender,RoutedEventArgs e) {
            DoZoomOut(sender,e);
        }
        /// <summary>
        /// Home and centre-screen buttons both call DoGoToCenterOfSpace.
        /// </summary>
        void buttonHome_Click(object sender,RoutedEventArgs e) {
                DoGoToCenterOfSpace(sender,e);
        }
        void btnCenterScreen_Click(object sender,RoutedEventArgs e) {
            DoGoToCenterOfSpace(sender,e);
        }
        void InitNotificationsPlatform() {

        }
        /// <summary>
        /// Does nothing unless the hub connection is Connected. It sends "RegisterClient2" with the
        /// lowercased app id, app user id, component version, configured UID entity id and user id.
        /// Failures are logged and sent to telemetry without being rethrown.
        /// </summary>
        async Task RegisterApp(ZALVIRIO.Plugins.ICallavioApp appBase,string appuserid,Microsoft.AspNet.SignalR.Client.IHubProxy _callavioNotificationsHubProxy)
        {
            if(_callavioNotificationsHubConnection.State==Microsoft.AspNet.SignalR.Client.ConnectionState.Connected) {
                try {
                    var version=_telemetryManager.Context.Component.Version;
                    await _callavioNotificationsHubProxy.Invoke("RegisterClient2",appBase.Id.ToString().ToLowerInvariant(),appuserid,version,ConfigurationSettings.UID.EntityId,ConfigurationSettings.UserId);
                    this.Telemetry(OperationKind.CallavioNotifyRegister,appBase.Title);
                } catch(Exception e) {
                    ZULog.Exception("Failed to register MelneVex client in Notifications Platform (SignalR): " ,e);
                    this.Telemetry(OperationKind.CallavioNotifyRegisterFailed,appBase.Title);
                    this.Telemetry(e);
                }
            }

        }
        /// <summary>
        /// Reads ProductVersion from the version resource of the file at assembly.Location.
        /// </summary>
        public string GetInformationalVersion(Assembly assembly) {
            return FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
        }
        /// <summary>
        /// A fixed 100 by 100 square with its top-left at position: (10,20) gives (10,20,100,100).
        /// </summary>
        public Rect GetEntityRect(Point position) {
            var aw=100;
            var width=aw;
            var height=aw;
            var left=position.X;
            var top=position.Y;
            return new Rect(left,top,width,height);
        }
        /// <summary>
        /// The same entities that DoTouchMove refuses to drag.
        /// </summary>
        public bool CanMoveEntity(IEntity entity) { return !entity.IsUserIdentifactor(); }
        /// <summary>
        /// Model.FireChanged is off while this runs and is turned back on in finally, including
        /// after the early return when lbCanvas is null.
        /// </summary>
        public void DoEntityChanged(IEntity entity,string property) {
            Model.FireChanged=false;
            try {
                if(entity!=null) {
                    if(LogEntityChanges) ZULog.Verbose("Changed: {0} {1}",entity.Id,property);
                    // A selection change is passed to the canvas as a left click, and
                    // IsBeingResized is copied to IsResizeOperationInProgress.
                    if(property=="IsSelected") {
                        if(lbCanvas==null) return;
                        lbCanvas.NotifyEntityClicked(entity,MouseButton.Left);
                    }
                    if(property=="IsBeingResized") {
                        IsResizeOperationInProgress=entity.IsBeingResized;
                    }
                }
            } finally {
                Model.FireChanged=true;
            }
        }
    }
}
