/*
 * Drives the zoomable canvas of Frame: fitting, zooming and centring the view, moving between
 * entities, spaces and the root metaspace, placing new entities, opening ontology windows, and the
 * first-run welcome screen and popups. Each zoom or navigation computes a new scale and offset and
 * hands them to SetScaleAndOffset (instant) or SetScaleAndOffsetAndAnimate (animated). Leaving for
 * the metaspace chains through ZoomOut, whose OnAnimationEnded callback runs
 * EndNavigateToMetaspaceSpace; ZoomIn's callback runs EndModelApply instead. Each popup is gated
 * by a flag in ConfigurationSettings, and hiding a visible popup sets its flag and saves the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Telemetry;

namespace ZALVIRIO.WPF
{
    public partial class Frame
    {
        #region Zoom and Fit

        /// <summary>
        /// Fits every entity that is non-null, renderable, live, not hidden and not a user
        /// identifier into the view with a 0.25 animation. Any exception is logged and swallowed,
        /// so a failed fit leaves the view unchanged.
        /// </summary>
        public void DoFit(object sender, RoutedEventArgs e)
        {
            try
            {
                Point newOffset = default(Point);
                double newScale = 1d;
                bool doFit = false;
                List<IEntity> visibleEntities = new List<IEntity>();
                foreach (IEntity entity in Model.Entities)
                {
                    if (entity == null || !entity.IsRenderable || !entity.IsLive || entity.IsHidden || entity.IsUserIdentifactor())
                        continue;
                    visibleEntities.Add(entity);
                }
                // doFit stays false when no entity passes the filter, so an empty space never
                // animates.
                GetNewOffsetPointForFitAllGivenEntitiesView(ref newOffset, ref newScale, ref doFit, visibleEntities);
                if (doFit) SetScaleAndOffsetAndAnimate(newScale, newOffset, 0.25);
            }
            catch (Exception ex)
            {
                ZALVIRIO.Log.Exception(ex);
            }
        }

        /// <summary>
        /// Zooms in around the viewport centre by the shared _zoomCoefficient, without animation.
        /// </summary>
        public void DoZoomIn(object sender, RoutedEventArgs e)
        {
            DoZoomIn(_zoomCoefficient);
        }

        /// <summary>
        /// Zooms by a fixed 1.5 while keeping the content under the mouse in place. Example: offset
        /// (100,50), mouse (200,100): ((100,50)+(200,100))*1.5-(200,100) = (250,125), and
        /// (250+200)/1.5 equals (100+200)/1, so the same content point stays under the cursor.
        /// </summary>
        private void DoZoomInWithMouseDoubleClick()
        {
            double zoomFactor = 1.5;
            double newScale = CanvasControl.Scale * zoomFactor;
            Vector mousePosition = (Vector)Mouse.GetPosition(lbCanvas);
            Point newOffset = (Point)((Vector)(CanvasControl.Offset + mousePosition) * zoomFactor - mousePosition);
            SetScaleAndOffsetAndAnimate(newScale, newOffset, 0.25);
        }

        /// <summary>
        /// Same fixed-point formula as the double-click zoom, but the fixed point is the viewport
        /// centre and the change is applied instantly.
        /// </summary>
        private void DoZoomIn(double zoomCoefficient)
        {
            double newScale = CanvasControl.Scale * zoomCoefficient;
            Vector center = (Vector)new Point(CanvasControl.ActualWidth / 2d, CanvasControl.ActualHeight / 2d);
            Point newOffset = (Point)((Vector)(CanvasControl.Offset + center) * zoomCoefficient - center);
            SetScaleAndOffset(newScale, newOffset);
        }

        /// <summary>
        /// Uses the reciprocal of _zoomCoefficient, so one zoom-out undoes one zoom-in about the
        /// same centre.
        /// </summary>
        public void DoZoomOut(object sender, RoutedEventArgs e)
        {
            double zoomFactor = 1d / _zoomCoefficient;
            double newScale = CanvasControl.Scale * zoomFactor;
            Vector center = (Vector)new Point(CanvasControl.ActualWidth / 2d, CanvasControl.ActualHeight / 2d);
            Point newOffset = (Point)((Vector)(CanvasControl.Offset + center) * zoomFactor - center);
            SetScaleAndOffset(newScale, newOffset);
        }

        /// <summary>
        /// Returns to scale 1 about the viewport centre, animated over 0.2. Example: Scale 2,
        /// offset (400,300), centre (300,200): factor 0.5 gives (700,500)*0.5-(300,200) = (50,50).
        /// </summary>
        public void DoZoomHundredPercent(object sender, RoutedEventArgs e)
        {
            double zoomFactor = 1d / CanvasControl.Scale;
            double newScale = 1d;
            Vector center = (Vector)new Point(CanvasControl.ActualWidth / 2d, CanvasControl.ActualHeight / 2d);
            Point newOffset = (Point)((Vector)(CanvasControl.Offset + center) * zoomFactor - center);
            SetScaleAndOffsetAndAnimate(newScale, newOffset, 0.2);
        }

        /// <summary>
        /// Does nothing while CenteredVisualCluster is null.
        /// </summary>
        public void DoGoToCentralVisualCluster(object sender, RoutedEventArgs e)
        {
            if (CenteredVisualCluster != null)
            {
                DoFitVisualCluster(CenteredVisualCluster);
            }
        }

        /// <summary>
        /// Fits the view to one visual cluster, found by matching its Topic.Id to the given
        /// entity's Id; returns quietly when no cluster matches. Unlike DoFit, members are not
        /// filtered on IsRenderable.
        /// </summary>
        private void DoFitVisualCluster(IEntity clusterEntity)
        {
            try
            {
                Point newOffset = default(Point);
                double newScale = 1d;
                bool doFit = false;
                List<IEntity> clusterEntities = new List<IEntity>();
                VisualCluster cluster = Model.VisualClusters.Where(v => v.Topic.Id == clusterEntity.Id).FirstOrDefault();
                if (cluster == null)
                    return;

                foreach (IEntity entity in cluster.Entities)
                {
                    if (entity != null && entity.IsLive && !entity.IsUserIdentifactor() && !entity.IsHidden)
                        clusterEntities.Add(entity);
                }
                // The topic entity is added after filtering, so the list is never empty and a
                // matched cluster always produces a fit.
                clusterEntities.Add(clusterEntity);
                GetNewOffsetPointForFitAllGivenEntitiesView(ref newOffset, ref newScale, ref doFit, clusterEntities);
                if (doFit) SetScaleAndOffsetAndAnimate(newScale, newOffset, 0.25);
            }
            catch (Exception ex)
            {
                ZALVIRIO.Log.Exception(ex);
            }
        }

        /// <summary>
        /// Centres the union of all visible entities at scale 1 without changing zoom to fit them.
        /// Example: bounds (0,0,400,200) with centre (200,100), viewbox 800x600 at Scale 1: offset
        /// (200-400, 100-300) = (-200,-200).
        /// </summary>
        public void DoGoToCenterOfSpace(object sender, RoutedEventArgs e)
        {
            try
            {
                List<IEntity> visibleEntities = new List<IEntity>();
                foreach (IEntity entity in Model.Entities)
                {
                    if (entity == null || !entity.IsRenderable || !entity.IsLive || entity.IsHidden || entity.IsUserIdentifactor())
                        continue;
                    visibleEntities.Add(entity);
                }

                if (visibleEntities.Count > 0)
                {
                    // The union is seeded with the first rectangle so the result covers only
                    // entity rectangles; an empty list skips all of this.
                    Rect bounds = visibleEntities[0].ZPos;
                    for (int index = 1; index < visibleEntities.Count; index++)
                    {
                        bounds = Rect.Union(bounds, visibleEntities[index].ZPos);
                    }
                    Point boundsCenter = new Point(bounds.X + bounds.Width / 2d, bounds.Y + bounds.Height / 2d);
                    double currentScale = CanvasControl.Scale;
                    double newScale = 1d;
                    Rect viewbox = CanvasControl.ActualViewbox;
                    Point newOffset = new Point(boundsCenter.X * newScale - viewbox.Width * currentScale / 2d,
                                                boundsCenter.Y * newScale - viewbox.Height * currentScale / 2d);
                    SetScaleAndOffsetAndAnimate(newScale, newOffset, 0.25);
                }
            }
            catch (Exception ex)
            {
                ZALVIRIO.Log.Exception(ex);
            }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// A one-argument call binds to this overload rather than the one with the optional
        /// parameter, and it always runs the checks.
        /// </summary>
        public void DoNavigateToEntity(IEntity entity)
        {
            DoNavigateToEntity(entity, false);
        }

        /// <summary>
        /// With passChecks false, the target is resolved through the metaspace, another space or a
        /// holding list, and the move is animated. With passChecks true, all checks are skipped and
        /// the view jumps instantly.
        /// </summary>
        public void DoNavigateToEntity(IEntity entity, bool passChecks = false)
        {
            if (entity == null)
                return;

            if (!passChecks)
            {
                // An entity of the root context needs the metaspace first; the callback retries
                // once it is bound. Execution still continues to the lookup check below.
                if (entity.ModelContext.IsRoot)
                {
                    BeginNavigateToMetaspace(() => DoNavigateToEntity(entity, false));
                }
                else if (!Model.LookupIdEntity.ContainsKey(entity.Id))
                {
                    // Entities of a Virtual model have no space to open, so their properties are
                    // shown instead.
                    if (entity.ModelContext.ModelKind == ModelKind.Virtual)
                    {
                        DoEntityShowProperties(entity, null);
                        return;
                    }
                    // Opens the space that owns the entity's context, retrying the navigation as
                    // the callback; returns if that space entity cannot be found.
                    IEntity spaceEntity = _SIM.GetEntityOfSpace(entity.ModelContext.Id);
                    if (spaceEntity == null)
                        return;
                    DoNavigateToSpace(spaceEntity, () => DoNavigateToEntity(entity));
                }

                // Returns while the entity is not in the current model, for example while a space
                // switch is still pending; the callback then performs the centring.
                if (!Model.LookupIdEntity.ContainsKey(entity.Id))
                    return;

                // A list member is centred through its holding list; a member without one is not
                // navigated to.
                if (entity.IsPartOfList)
                {
                    IEntity holdingList = entity.HoldingList;
                    if (holdingList == null)
                        return;
                    entity = holdingList;
                }
                if (entity.IsNotInSpace)
                    return;
            }

            // Centres the entity at scale 1 with the same offset formula as DoGoToCenterOfSpace.
            Point entityCenter = entity.ZPos.GetCenter();
            double currentScale = CanvasControl.Scale;
            double newScale = 1d;
            Rect viewbox = CanvasControl.ActualViewbox;
            Point newOffset = new Point(entityCenter.X * newScale - viewbox.Width * currentScale / 2d,
                                        entityCenter.Y * newScale - viewbox.Height * currentScale / 2d);
            if (passChecks)
            {
                SetScaleAndOffset(newScale, newOffset);
            }
            else
            {
                SetScaleAndOffsetAndAnimate(newScale, newOffset, 0.25);
            }
            // Telemetry records the kind of the final target, which is the holding list when one
            // replaced the entity.
            this.Telemetry(OperationKind.NavigateToEntity, entity.Kind);
        }

        /// <summary>
        /// Before switching, a non-root current space gets its user marker updated and its space
        /// entity saved. At a scale below 1.1 the switch goes through the zoom-in animation;
        /// otherwise it finishes directly.
        /// </summary>
        private void DoNavigateToSpace(IEntity item, Action action = null)
        {
            if (Model != null && !Model.IsRoot)
            {
                UpdateUserMarker(SemanticActionKinds.SpaceLeftForAnotherSpace);
                Model.SpaceEntity.SaveChanges(SemanticActionKinds.SpaceClosed);
            }
            HideAppPanes();
            if (Model != null && CanvasControl.Scale < 1.1)
            {
                DoNavigateToSpaceWithZoomInAnimation(item, action);
            }
            else
            {
                DoFinishNavigateToSpace(item, action);
            }
        }

        /// <summary>
        /// With no model the end step, including the action, runs immediately. When the root is
        /// already shown, nothing happens and the action is not invoked.
        /// </summary>
        public void BeginNavigateToMetaspace(Action action = null)
        {
            if (Model == null)
            {
                EndNavigateToMetaspaceSpace(action);
                return;
            }
            if (Model.IsRoot)
                return;

            // The canvas is made visible before it is rendered into the thumbnail.
            if (cvCanvas.Visibility == Visibility.Collapsed)
            {
                SwitchToSpatialView();
            }
            ClearOpenedLists();
            UpdateUserMarker(SemanticActionKinds.SpaceClosed);

            // Each exit writes a new PNG under a random ShortGuid name in the root model's
            // Thumbnails folder. CreateDirectory leaves an existing folder alone. The path is
            // stored on the space entity, saved, and that entity's cached thumbnail is cleared.
            string thumbnailName = new ShortGuid(Guid.NewGuid()).ToString();
            string thumbnailsFolder = Path.Combine(SIM.RootModel.BaseFolder, "Thumbnails");
            Directory.CreateDirectory(thumbnailsFolder);
            if (Directory.Exists(thumbnailsFolder))
            {
                string thumbnailPath = Path.Combine(SIM.RootModel.BaseFolder, "Thumbnails", thumbnailName + ".png");
                cvCanvas.ToPngImageOfActualSize(1d, 100, thumbnailPath);
                cvCanvas.Margin = new Thickness(0d, 0d, -40d, 0d);
                Model.SpaceEntity.ThumbnailUri = thumbnailPath;
                Model.SpaceEntity.SaveChanges(SemanticActionKinds.SpaceClosed);
                if (ThumbnailProviderFactory.Instance != null)
                    ThumbnailProviderFactory.Instance.ClearThumbnail(Model.SpaceEntity);
            }

            DoMenuHide(this, new RoutedEventArgs());
            // Either way the action is invoked by EndNavigateToMetaspaceSpace, after the zoom-out
            // animation when there is one.
            if (SIM.CurrentModel != null)
            {
                ZoomOut(true, default(Point), 1d, action);
            }
            else
            {
                EndNavigateToMetaspaceSpace(action);
            }

            // These panel changes run at once, before any zoom-out animation has finished.
            appsStackPanel.Visibility = Visibility.Visible;
            accountsStackPanel.Visibility = Visibility.Collapsed;
            accountButtonsStackPanel.Children.Clear();
        }

        /// <summary>
        /// Which apps-pane hide runs depends on the visible icon: true for the back icon, false for
        /// the add icon. The action runs last, after the UI is bound to the root model.
        /// </summary>
        private void EndNavigateToMetaspaceSpace(Action action)
        {
            if (appsPaneButtonBackIcon.Visibility == Visibility.Visible)
            {
                HideAppsPane(true);
            }
            else if (appsPaneButtonAddIcon.Visibility == Visibility.Visible)
            {
                HideAppsPane(false);
            }
            HideCurrentProjectName();
            BindUIToRootModel();
            this.Telemetry(OperationKind.NavigateToMetaspace, "");
            action?.Invoke();
        }

        /// <summary>
        /// Fills the ref values only when results is non-empty and leaves them untouched otherwise.
        /// The scale is the smaller of the canvas-to-bounds ratios, so both dimensions fit.
        /// Example: canvas 1000x600, bounds 500x400: min(2, 1.5) = 1.5, then the scaled bounds
        /// centre is offset by half the viewbox times the current scale.
        /// </summary>
        private void GetNewOffsetPointForFitAllGivenEntitiesView(ref Point newOffset, ref double newScale, ref bool doFit, List<IEntity> results)
        {
            if (results.Count > 0)
            {
                doFit = true;
                Rect bounds = results[0].ZPos;
                for (int index = 1; index < results.Count; index++)
                {
                    bounds = Rect.Union(bounds, results[index].ZPos);
                }
                Point boundsCenter = new Point(bounds.X + bounds.Width / 2d, bounds.Y + bounds.Height / 2d);
                double currentScale = CanvasControl.Scale;
                newScale = Math.Min(cvCanvas.ActualWidth / bounds.Width, cvCanvas.ActualHeight / bounds.Height);
                Rect viewbox = CanvasControl.ActualViewbox;
                newOffset = new Point(boundsCenter.X * newScale - viewbox.Width * currentScale / 2d,
                                      boundsCenter.Y * newScale - viewbox.Height * currentScale / 2d);
            }
        }

        /// <summary>
        /// zoomFactor 0 makes the product 0, so the scale is always clamped to 0.1 and the offset
        /// becomes minus the viewport centre. Example: an 800x600 viewport gives offset
        /// (-400,-300). The animation takes 0.5.
        /// </summary>
        private void ZoomOut(bool thenNavigateToMetaspace = true, Point finalPosition = default(Point), double finalScale = 1d, Action action = null)
        {
            int zoomFactor = 0;
            double newScale = CanvasControl.Scale * zoomFactor;
            if (newScale < 0.1) newScale = 0.1;
            Vector center = (Vector)new Point(CanvasControl.ActualWidth / 2d, CanvasControl.ActualHeight / 2d);
            Point newOffset = (Point)((Vector)(CanvasControl.Offset + center) * (double)zoomFactor - center);
            // The callback clears itself first, so a later animation does not run it again. It
            // then resets zoomOut and ends either in the metaspace or in a space.
            OnAnimationEnded = () =>
            {
                OnAnimationEnded = null;
                zoomOut = false;
                if (thenNavigateToMetaspace)
                {
                    EndNavigateToMetaspaceSpace(action);
                }
                else
                {
                    EndNavigateToSpace(finalPosition, finalScale);
                }
            };
            SetScaleAndOffsetAndAnimate(newScale, newOffset, 0.5);
        }

        /// <summary>
        /// Doubles the scale, with a floor of 0.1, about the point at twice the viewport size.
        /// Example: Scale 1, offset (0,0), viewport 800x600: origin (1600,1200), and
        /// (1600,1200)*2-(1600,1200) = (1600,1200). When the animation ends, EndModelApply(false)
        /// runs.
        /// </summary>
        private void ZoomIn(Point finalPosition, double scale)
        {
            int zoomFactor = 2;
            double newScale = CanvasControl.Scale * zoomFactor;
            if (newScale < 0.1) newScale = 0.1;
            Vector origin = (Vector)new Point(CanvasControl.ActualWidth * 2d, CanvasControl.ActualHeight * 2d);
            Point newOffset = (Point)((Vector)(CanvasControl.Offset + origin) * (double)zoomFactor - origin);
            OnAnimationEnded = () =>
            {
                OnAnimationEnded = null;
                EndModelApply(false);
            };
            SetScaleAndOffsetAndAnimate(newScale, newOffset, 0.5);
        }

        /// <summary>
        /// The wait overlay is collapsed before the zoom-in starts.
        /// </summary>
        private void EndNavigateToSpace(Point finalPosition, double finalScale)
        {
            HiddenSpaceWaitLoad.Visibility = Visibility.Collapsed;
            ZoomIn(finalPosition, finalScale);
        }

        /// <summary>
        /// Scale is assigned before ActualViewbox is read. The offset is (position - half viewbox)
        /// times the scale. Example: position (500,400), scale 2, viewbox 400x300: (1000-400,
        /// 800-300) = (600,500). The position is returned unchanged.
        /// </summary>
        private Point NavigateToPositionWithScale(Point lastPosition, double lastScale)
        {
            CanvasControl.Scale = lastScale;
            Rect viewbox = CanvasControl.ActualViewbox;
            double halfWidth = viewbox.Width / 2d;
            double halfHeight = viewbox.Height / 2d;
            double offsetX = lastPosition.X * lastScale - halfWidth * lastScale;
            double offsetY = lastPosition.Y * lastScale - halfHeight * lastScale;
            ZALVIRIO.Log.Info("Obtained position is: {0},{1}", lastPosition.X, lastPosition.Y);
            CanvasControl.Offset = new Point(offsetX, offsetY);
            return lastPosition;
        }

        #endregion

        #region Default Rects

        /// <summary>
        /// Returns a rectangle 100*widthModifier wide and 100 high. It is centred in the viewbox,
        /// or on the menu when the menu is visible. MenuPos is divided by the scale and added to
        /// the viewbox origin. Example: viewbox X 1000, MenuPos.X 300, Scale 2, width 100: x =
        /// 1000+150-50 = 1100.
        /// </summary>
        public Rect GetDefaultEntityRect(int widthModifier = 1)
        {
            double width = 100d * widthModifier;
            double x = CanvasControl.ActualViewbox.X + CanvasControl.ActualViewbox.Width / 2d - width / 2d;
            double y = CanvasControl.ActualViewbox.Y + CanvasControl.ActualViewbox.Height / 2d - 50d;
            if (MenuVisible)
            {
                double scale = CanvasControl.Scale;
                x = CanvasControl.ActualViewbox.X + MenuPos.X / scale - width / 2d;
                y = CanvasControl.ActualViewbox.Y + MenuPos.Y / scale - 50d;
            }
            return new Rect(x, y, width, 100d);
        }

        /// <summary>
        /// Same placement rule as GetDefaultEntityRect, with a 200-unit square base whose width is
        /// multiplied by widthModifier.
        /// </summary>
        public Rect GetDefaultSpaceEntityRect(int widthModifier = 1)
        {
            double size = 200d;
            double width = size * widthModifier;
            double height = size;
            double x = CanvasControl.ActualViewbox.X + CanvasControl.ActualViewbox.Width / 2d - width / 2d;
            double y = CanvasControl.ActualViewbox.Y + CanvasControl.ActualViewbox.Height / 2d - height / 2d;
            if (MenuVisible)
            {
                double scale = CanvasControl.Scale;
                x = CanvasControl.ActualViewbox.X + MenuPos.X / scale - width / 2d;
                y = CanvasControl.ActualViewbox.Y + MenuPos.Y / scale - height / 2d;
            }
            return new Rect(x, y, width, height);
        }

        #endregion

        #region Windows

        /// <summary>
        /// Created lazily and reused for an empty kind name. A non-empty kind gets a new window on
        /// every call.
        /// </summary>
        public OntologyWindow DefaultOntologyWindow { get; private set; }

        public void ShowOntologyEditorForGivenKind(string kindShortName)
        {
            OntologyWindow window;
            if (string.IsNullOrEmpty(kindShortName))
            {
                if (DefaultOntologyWindow == null)
                {
                    DefaultOntologyWindow = new OntologyWindow();
                }
                window = DefaultOntologyWindow;
            }
            else
            {
                window = new OntologyWindow();
            }
            window.Show();
            // The kind name becomes the window's DataContext after Show, and the window is then
            // focused.
            window.DataContext = kindShortName;
            window.Focus();
        }

        /// <summary>
        /// Drops the reference, so the next empty-kind request creates a new window.
        /// </summary>
        public void CleanDefaultOntologyWindow()
        {
            DefaultOntologyWindow = null;
        }

        internal void ShowDefaultZoomableSpaceWindow()
        {
            ParentWindow.Show();
            ParentWindow.Focus();
        }

        public void openProjectHeartBeatApp_Click(object sender, RoutedEventArgs e)
        {
        }

        private void openOntologyApp_Click(object sender, RoutedEventArgs e)
        {
            _SIM.ShowOntologyEditorForGivenKind(string.Empty);
        }

        #endregion

        #region Welcome Screen and Popups

        /// <summary>
        /// Demo, Presentation and Kiosk modes never show the welcome screen or popups. Spaces are
        /// counted as live root entities whose Kind is "DalviRia.Kinds.Space".
        /// </summary>
        private void InitWelcomeScreen()
        {
            bool showWelcomeScreen = true;
            if (ConfigurationSettings.AppMode == AppMode.Demo)
                showWelcomeScreen = false;
            else if (ConfigurationSettings.AppMode == AppMode.Presentation)
                showWelcomeScreen = false;
            else if (ConfigurationSettings.AppMode == AppMode.Kiosk)
                showWelcomeScreen = false;

            if (!showWelcomeScreen)
                return;

            int accountsCount = AppManager.Instance.Accounts.Count();
            int projectSpacesCount = SIM.RootModel.Entities.Where(p => p.IsLive).Where(p => p.Kind == "DalviRia.Kinds.Space").Count();

            // The shutdown popup shows only when no account exists. With accounts, its flag is set
            // in memory without showing the popup; it is not saved here.
            if (!ConfigurationSettings.PopupDontShutdownAppShown)
            {
                if (accountsCount == 0)
                {
                    appShutdownPopup.Visibility = Visibility.Visible;
                }
                else
                {
                    ConfigurationSettings.PopupDontShutdownAppShown = true;
                }
            }
            // Waits on the shutdown flag, so on a first run with no accounts this popup appears
            // only after the shutdown popup's got-it handler.
            if (!ConfigurationSettings.PopupTrackYourProjectsShown && ConfigurationSettings.PopupDontShutdownAppShown)
            {
                ShowPopupTrackYourProjects(projectSpacesCount);
            }
            if (!ConfigurationSettings.PopupTrackYourProjectFilesShown)
            {
                ShowPopupTrackYourProjectFiles();
            }
            // The filters popup follows the project-files popup and never appears before that flag
            // is set.
            if (!ConfigurationSettings.PopupUseFiltersShown && ConfigurationSettings.PopupTrackYourProjectFilesShown)
            {
                ShowPopupUseFilters();
            }
            if (accountsCount == 0)
            {
                welcomeScreen.Visibility = Visibility.Visible;
                accountsListView.ItemsSource = AppManager.Instance.Apps;
            }
        }

        private void buttonWelcomeScreenGetStarted_Click(object sender, RoutedEventArgs e)
        {
            welcomeScreenGetStartedStackPanel.Visibility = Visibility.Collapsed;
            welcomeScreenAccountsStackPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clearing ItemsSource first forces the list to rebind even when Accounts returns the same
        /// object. The ready button is enabled only with at least one account.
        /// </summary>
        private void UpdatedWelcomeScreenAccountsListView()
        {
            welcomeScreenAccountsListView.ItemsSource = null;
            welcomeScreenAccountsListView.ItemsSource = AppManager.Instance.Accounts;
            buttonWelcomeScreenReadyToGo.IsEnabled = AppManager.Instance.Accounts.Count() > 0;
        }

        private void buttonWelcomeScreenReadyToGo_Click(object sender, RoutedEventArgs e)
        {
            welcomeScreen.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shown only at the root, or with no model, and only when no project space exists yet.
        /// </summary>
        private void ShowPopupTrackYourProjects(int projectSpacesCount)
        {
            bool showPopup = false;
            if (Model == null || Model.IsRoot)
            {
                if (projectSpacesCount == 0) showPopup = true;
            }
            if (showPopup)
            {
                trackYourProjectsPopup.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Applies only inside a non-root space with an AppId. Shows when no live, renderable,
        /// in-space entity carries an AppId.
        /// </summary>
        private void ShowPopupUseFilters()
        {
            if (Model == null) return;
            if (!Model.IsRoot && !string.IsNullOrEmpty(Model.SpaceEntity.AppId))
            {
                int appEntitiesCount = Model.Entities
                    .Where(en => en.IsLive)
                    .Where(en => !string.IsNullOrEmpty(en.AppId))
                    .Where(en => en.IsRenderable)
                    .Where(en => !en.IsNotInSpace)
                    .Count();
                if (appEntitiesCount == 0)
                {
                    howToFilterYourProjectFilesPopup.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// A null DefaultAppSourceBoundListsIds makes the ?. comparison false, so the popup is
        /// skipped.
        /// </summary>
        private void ShowPopupTrackYourProjectFiles()
        {
            if (Model == null) return;
            if (!Model.IsRoot && Model.SpaceEntity.DefaultAppSourceBoundListsIds?.Count > 0)
            {
                int appEntitiesCount = Model.Entities
                    .Where(en => en.IsLive)
                    .Where(en => !string.IsNullOrEmpty(en.AppId))
                    .Where(en => en.IsRenderable)
                    .Where(en => !en.IsNotInSpace)
                    .Count();
                if (appEntitiesCount == 0)
                {
                    howToTrackProjectContentsPopup.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Marks and saves the flag, then recounts spaces and chains to the track-your-projects
        /// popup.
        /// </summary>
        private void buttonAppShutdownPopupGotIt_Click(object sender, RoutedEventArgs e)
        {
            appShutdownPopup.Visibility = Visibility.Collapsed;
            ConfigurationSettings.PopupDontShutdownAppShown = true;
            ZALVIRIO.Configuration.Settings.ConfigurationManager.TrySaveSettings(ConfigurationSettings);
            int projectSpacesCount = SIM.RootModel.Entities.Where(p => p.IsLive).Where(p => p.Kind == "DalviRia.Kinds.Space").Count();
            ShowPopupTrackYourProjects(projectSpacesCount);
        }

        private void buttonTrackYourProjectsPopupGotIt_Click(object sender, RoutedEventArgs e)
        {
            HidePopupTrackYourProjects();
        }

        /// <summary>
        /// The flag is set and saved only when the popup was actually visible.
        /// </summary>
        private void HidePopupTrackYourProjects()
        {
            if (trackYourProjectsPopup.Visibility == Visibility.Visible)
            {
                trackYourProjectsPopup.Visibility = Visibility.Collapsed;
                ConfigurationSettings.PopupTrackYourProjectsShown = true;
                ZALVIRIO.Configuration.Settings.ConfigurationManager.TrySaveSettings(ConfigurationSettings);
            }
        }

        private void HidePopupTrackYourProjectFiles()
        {
            if (howToTrackProjectContentsPopup.Visibility == Visibility.Visible)
            {
                howToTrackProjectContentsPopup.Visibility = Visibility.Collapsed;
                ConfigurationSettings.PopupTrackYourProjectFilesShown = true;
                ZALVIRIO.Configuration.Settings.ConfigurationManager.TrySaveSettings(ConfigurationSettings);
            }
        }

        /// <summary>
        /// Closing the project-files popup chains to the filters popup.
        /// </summary>
        private void buttonHowToTrackYourProjectFilesPopupGotIt_Click(object sender, RoutedEventArgs e)
        {
            HidePopupTrackYourProjectFiles();
            ShowPopupUseFilters();
        }

        private void buttonHowToFilterYourProjectFilesPopupGotIt_Click(object sender, RoutedEventArgs e)
        {
            HidePopupUseFilters();
        }

        private void HidePopupUseFilters()
        {
            if (howToFilterYourProjectFilesPopup.Visibility == Visibility.Visible)
            {
                howToFilterYourProjectFilesPopup.Visibility = Visibility.Collapsed;
                ConfigurationSettings.PopupUseFiltersShown = true;
                ZALVIRIO.Configuration.Settings.ConfigurationManager.TrySaveSettings(ConfigurationSettings);
            }
        }

        /// <summary>
        /// Marks as shown each of these three popups that is currently visible.
        /// </summary>
        private void HidePopups()
        {
            HidePopupTrackYourProjects();
            HidePopupTrackYourProjectFiles();
            HidePopupUseFilters();
        }

        /// <summary>
        /// Shows at most one popup: the project-files one first, and the filters one only after the
        /// files flag is set.
        /// </summary>
        private void ShowPopusForAppSourceBoundProjectSpace()
        {
            if (!ConfigurationSettings.PopupTrackYourProjectFilesShown)
            {
                ShowPopupTrackYourProjectFiles();
            }
            else if (!ConfigurationSettings.PopupUseFiltersShown)
            {
                ShowPopupUseFilters();
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Static reference to a Frame; only code in the same assembly can assign it.
        /// </summary>
        public static Frame Self { get; internal set; }
    }
}
