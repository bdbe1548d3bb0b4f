/*
 * Zooms and pans the Frame's canvas, runs its radial context menus and shows or hides its
 * apps-related side panes. SetScaleAndOffset applies a scale and offset at once and updates the
 * breadcrumb with the visual cluster nearest the viewport centre. The two animated variants store
 * their targets in _scaleTo and _offsetTo, run a storyboard, then write those values and invoke
 * the shared OnAnimationEnded callback. The menu loaded handlers capture the four SfRadialMenu
 * instances; DoMenuShow chooses one through a two-character tag kept on MenuPopup.Tag, and
 * DoMenuHide reads that tag back to close the same menu. The pane methods keep the
 * _appsPaneVisible and _appBoundSourceSpaceViewPaneVisible flags in step with their storyboards
 * and toggle buttons, and InitAppsPane builds app panes from the accounts and then follows account
 * add and remove events.
 */
namespace ZALVIRIO.WPF {
    using Syncfusion.Windows.Controls.Navigation;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Semantic.Spatial.Collections;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using ZALVIRIO.Configuration.Settings;
    using ZALVIRIO.Core;
    using ZALVIRIO.Core.Apps;
    using ZALVIRIO.Plugins;
    using ZALVIRIO.Telemetry;

    public partial class Frame {
        public void SetScaleAndOffset(double scale, Point offset) {
            // A scale outside [ZoomMin, ZoomMax] returns at once, leaving the canvas, the entity
            // collection and the breadcrumb unchanged.
            if (scale < ZoomMin || scale > ZoomMax) return;
            if (ConfigurationSettings.ShowCurrentVisualClusterNameInBreadcrumbBar && Model != null) {
                Rect currentViewBox = CanvasControl.ActualViewbox;
                // Candidates are entities of kind "DalviRia.Kinds.Topic" that are not hidden and
                // whose ZPos rectangle overlaps the current viewbox.
                List<IEntity> intersectingVisualClusters = Model.Entities.Where(e => e.Kind == "DalviRia.Kinds.Topic").Where(e => !e.IsHidden).Where(e => e.ZPos.IntersectsWith(currentViewBox)).ToList();
                List<IEntity> intersectingVisualClustersWithDistanceToViewBoxCenter = new List<IEntity>();
                foreach (IEntity intersectingVisualCluster in intersectingVisualClusters) {
                    // The distance is written into each entity's own Distance property, so it is
                    // shared state that every call overwrites, and the OrderBy below sorts on it.
                    intersectingVisualCluster.Distance = intersectingVisualCluster.ZPos.GetCenter().Distance(currentViewBox.GetCenter());
                    intersectingVisualClustersWithDistanceToViewBoxCenter.Add(intersectingVisualCluster);
                }
                List<IEntity> sortedIntersectingVisualClustersWithDistanceToViewBoxCenter = intersectingVisualClustersWithDistanceToViewBoxCenter.OrderBy(e1 => e1.Distance).ToList();
                // With no overlapping topic this is null, and the else branch hides the cluster
                // name and shows the empty placeholder instead.
                IEntity entity = sortedIntersectingVisualClustersWithDistanceToViewBoxCenter.FirstOrDefault();
                if (entity != null) {
                    CenteredVisualCluster = entity;
                    visualClusterTitleTextBlock.Text = CenteredVisualCluster.Title;
                    showEmptyRectAfterProjectName.Visibility = Visibility.Collapsed;
                    breadcrumbBarCurrentVisualClusterName.Visibility = Visibility.Visible;
                }
                else {
                    breadcrumbBarCurrentVisualClusterName.Visibility = Visibility.Collapsed;
                    showEmptyRectAfterProjectName.Visibility = Visibility.Visible;
                }
            }
            else if (breadcrumbBarCurrentVisualClusterName.Visibility == Visibility.Visible)
                breadcrumbBarCurrentVisualClusterName.Visibility = Visibility.Collapsed;
            // The new scale goes to the entity collection only when it is a
            // SpatialRangeObservableCollection; other collection types are left alone.
            if (Model != null && Model.Entities is SpatialRangeObservableCollection<IEntity> collection) {
                collection.Scale = scale;
            }
            CanvasControl.Offset = offset;
            CanvasControl.Scale = scale;
            HideShadowCanvasIfZoomedOut(scale);
            _useRendering = true;
        }

        private void HideShadowCanvasIfZoomedOut(double scale) {
        }

        /// <summary>
        /// Unlike SetScaleAndOffset, this has no range check and does not update the breadcrumb.
        /// Both animations start from the canvas's current values and share the same duration in
        /// seconds. Storing _scaleTo and _offsetTo first matters because
        /// ScaleAndOffsetAnimationCompleted writes them back as the final values.
        /// </summary>
        public void SetScaleAndOffsetAndAnimate(double scale, Point offset, double secs) {
            _scaleTo = scale;
            _offsetTo = offset;
            DoubleAnimation scaleAnimation = new DoubleAnimation {
                From = CanvasControl.Scale,
                To = scale,
                Duration = TimeSpan.FromSeconds(secs)
            };
            Storyboard.SetTarget(scaleAnimation, CanvasControl);
            Storyboard.SetTargetProperty(scaleAnimation, new PropertyPath(ZoomableCanvas.ScaleProperty));

            PointAnimation offsetAnimation = new PointAnimation {
                From = CanvasControl.Offset,
                To = offset,
                Duration = TimeSpan.FromSeconds(secs)
            };
            Storyboard.SetTarget(offsetAnimation, CanvasControl);
            Storyboard.SetTargetProperty(offsetAnimation, new PropertyPath(ZoomableCanvas.OffsetProperty));

            Storyboard sb = new Storyboard();
            sb.Children.Add(offsetAnimation);
            sb.Children.Add(scaleAnimation);
            sb.Completed += ScaleAndOffsetAnimationCompleted;
            sb.Begin();
            HideShadowCanvasIfZoomedOut(scale);
        }

        /// <summary>
        /// Builds the same storyboard as SetScaleAndOffsetAndAnimate but completes through
        /// ScaleAndOffsetAnimationBeforeNavigatingToSpaceCompleted. Both handlers end by invoking
        /// OnAnimationEnded, so a navigation step can be chained through that callback.
        /// </summary>
        public void SetScaleAndOffsetBeforeNavigatingToNewSpace(double scale, Point offset, double secs) {
            _scaleTo = scale;
            _offsetTo = offset;
            DoubleAnimation scaleAnimation = new DoubleAnimation {
                From = CanvasControl.Scale,
                To = scale,
                Duration = TimeSpan.FromSeconds(secs)
            };
            Storyboard.SetTarget(scaleAnimation, CanvasControl);
            Storyboard.SetTargetProperty(scaleAnimation, new PropertyPath(ZoomableCanvas.ScaleProperty));

            PointAnimation offsetAnimation = new PointAnimation {
                From = CanvasControl.Offset,
                To = offset,
                Duration = TimeSpan.FromSeconds(secs)
            };
            Storyboard.SetTarget(offsetAnimation, CanvasControl);
            Storyboard.SetTargetProperty(offsetAnimation, new PropertyPath(ZoomableCanvas.OffsetProperty));

            Storyboard sb = new Storyboard();
            sb.Children.Add(offsetAnimation);
            sb.Children.Add(scaleAnimation);
            sb.Completed += ScaleAndOffsetAnimationBeforeNavigatingToSpaceCompleted;
            sb.Begin();
            HideShadowCanvasIfZoomedOut(scale);
        }

        void ScaleAndOffsetAnimationBeforeNavigatingToSpaceCompleted(object sender, EventArgs e) {
            ZALVIRIO.Log.Debug("Animation completed");
            // Passing null removes the animation from the property. Without it, the storyboard's
            // held end value would keep masking the local value assigned on the next line. The
            // same applies to the offset.
            CanvasControl.BeginAnimation(ZoomableCanvas.ScaleProperty, null);
            CanvasControl.Scale = _scaleTo;
            CanvasControl.BeginAnimation(ZoomableCanvas.OffsetProperty, null);
            CanvasControl.Offset = _offsetTo;
            // OnAnimationEnded is a single shared slot; a callback may clear itself, as the one
            // set by ZoomInOut does.
            if (OnAnimationEnded is not null) {
                ZALVIRIO.Log.Debug("OnAnimationEnded");
                OnAnimationEnded();
            }
        }

        /// <summary>
        /// The current scale and offset are saved first so zoomOut_Activated can return to them
        /// later. The target scale fits three entity widths across the viewbox. For example, a
        /// viewbox 1200 wide and an entity 100 wide give 1200 / 300 = 4. With box centre (200,150),
        /// a viewbox of 1200x800 and old scale 1, the new offset is (200*4 - 600, 150*4 - 400) =
        /// (200, 200).
        /// </summary>
        public void ZoomInOut(IEntity entity) {
            zoomOut_Scale = CanvasControl.Scale;
            zoomOut_Offset = CanvasControl.Offset;
            Point boxCenter = entity.ZPos.GetCenter();
            Rect vbox = CanvasControl.ActualViewbox;
            double oldScale = CanvasControl.Scale;
            double desiredScale = vbox.Width / (entity.ZPos.Width * 3);

            Point newOffset = new Point(
                boxCenter.X * desiredScale - vbox.Width * oldScale / 2,
                boxCenter.Y * desiredScale - vbox.Height * oldScale / 2);

            // One-shot callback: it clears OnAnimationEnded, marks a pending zoom-out and
            // subscribes to application activation, so the next activation zooms back.
            // Application.Current is checked because it can be null when no WPF Application object
            // exists.
            OnAnimationEnded = () => {
                OnAnimationEnded = null;
                zoomOut = true;
                if (Application.Current != null) {
                    Application.Current.Activated += zoomOut_Activated;
                }
            };
            SetScaleAndOffsetAndAnimate(desiredScale, newOffset, 0.25);
        }

        /// <summary>
        /// Unsubscribes before animating, so the zoom-out runs once per ZoomInOut. Activate also
        /// calls this directly with null arguments when a zoom-out is pending.
        /// </summary>
        private void zoomOut_Activated(object sender, EventArgs e) {
            zoomOut = false;
            if (Application.Current != null) {
                Application.Current.Activated -= zoomOut_Activated;
            }
            SetScaleAndOffsetAndAnimate(zoomOut_Scale, zoomOut_Offset, 0.25);
        }

        void ScaleAndOffsetAnimationCompleted(object sender, EventArgs e) {
            ZALVIRIO.Log.Debug("Animation completed");
            CanvasControl.BeginAnimation(ZoomableCanvas.ScaleProperty, null);
            CanvasControl.Scale = _scaleTo;
            CanvasControl.BeginAnimation(ZoomableCanvas.OffsetProperty, null);
            CanvasControl.Offset = _offsetTo;
            if (OnAnimationEnded is not null) {
                ZALVIRIO.Log.Debug("OnAnimationEnded");
                OnAnimationEnded();
            }
        }

        /// <summary>
        /// An item not already selected becomes SelectedItem. OnSelectionChanged is raised except
        /// for Space entities in shell-hosted mode. The double click goes to OnEntityDoubleClick
        /// when a handler exists, except for a shell-hosted Space, which like the no-handler case
        /// falls back to DoEntityOpen. For example, a shell-hosted Space double-click always ends
        /// in DoEntityOpen(this, null).
        /// </summary>
        public void DoDoubleClick(IEntity item) {
            if (SelectedItem != item) {
                SelectedItem = item;
                var skip = false;
                if (IsShellHosted && item.Kind == "DalviRia.Kinds.Space") {
                    skip = true;
                }
                if (!skip) OnSelectionChanged?.Invoke();
            }
            if (OnEntityDoubleClick != null) {
                var skip = false;
                if (IsShellHosted && item.Kind == "DalviRia.Kinds.Space") {
                    skip = true;
                }
                if (!skip) {
                    OnEntityDoubleClick(item);
                }
                else {
                    DoEntityOpen(this, null);
                }
            }
            else {
                DoEntityOpen(this, null);
            }
        }

        /// <summary>
        /// Each of the four Loaded handlers stores its sender as one menu field and hooks Closed
        /// and Opened. DoMenuShow and DoMenuHide use these fields, so the matching menu must have
        /// loaded before it is opened. A sender that is not an SfRadialMenu makes the cast throw.
        /// </summary>
        public void MenuSpaceLoaded(object sender, RoutedEventArgs e) {
            menu_MenuSpace = (SfRadialMenu)sender;
            menu_MenuSpace.Closed +=
                menu_RadialMenu_Closed;
            menu_MenuSpace.Opened += Menu_RadialMenu_Opened;
        }

        public void MenuEntityLoaded(object sender, RoutedEventArgs e) {
            menu_MenuEntity = (SfRadialMenu)sender;
            menu_MenuEntity.Closed +=
                menu_RadialMenu_Closed;
            menu_MenuEntity.Opened += Menu_RadialMenu_Opened;
        }

        public void MenuRootSpaceLoaded(object sender, RoutedEventArgs e) {
            menu_MenuRootSpace = (SfRadialMenu)sender;
            menu_MenuRootSpace.Closed +=
                menu_RadialMenu_Closed;
            menu_MenuRootSpace.Opened += Menu_RadialMenu_Opened;
            ShowOrHideAddEmptyProjectContextMenuItem();
        }

        private void ShowOrHideAddEmptyProjectContextMenuItem() {
            if (menu_MenuRootSpace == null) return;
        }

        public void MenuRootEntityLoaded(object sender, RoutedEventArgs e) {
            menu_MenuRootEntity = (SfRadialMenu)sender;
            menu_MenuRootEntity.Closed +=
                menu_RadialMenu_Closed;
            menu_MenuRootEntity.Opened += Menu_RadialMenu_Opened;
        }

        private void Menu_RadialMenu_Opened(object sender, RoutedEventArgs e) {
        }

        private void menu_RadialMenu_Closed(object sender, RoutedEventArgs e) {
            // Closing any radial menu by its own means routes through DoMenuHide, so the popup and
            // flags are reset the same way as an explicit hide.
            DoMenuHide(sender, e);
        }

        public void DoMouseHold(Point position, IEntity entity) {
            DoMenuShow(ref position, entity);
        }

        private void DoMenuShow(ref Point position, IEntity entity) {
            // && binds tighter than ||, so this returns when there is no Model, or when the entity
            // is a "DalviRia.Kinds.UserIdentificator". A resize in progress also blocks the menu.
            if (Model == null || entity != null && entity.Kind == "DalviRia.Kinds.UserIdentificator") return;
            if (IsResizeOperationInProgress) return;
            // the MenuSelection is rebuilt from the canvas selection, since it can be empty while entities are selected
            try {
                MenuSelection = new List<IEntity>();
                // When the entity under the pointer is not already selected, it is clicked with
                // the right button, as a cluster for topics and as an entity otherwise, so the
                // canvas selection moves to it before being copied.
                if (lbCanvas.SelectedEntities.Where(e => e.Id == entity.Id).Count() == 0) {
                    if (entity.Kind == "DalviRia.Kinds.Topic") lbCanvas.NotifyClusterItemClicked(entity, MouseButton.Right);
                    else lbCanvas.NotifyEntityClicked(entity, MouseButton.Right);
                }
                foreach (IEntity item in lbCanvas.SelectedEntities) {
                    MenuSelection.Add(item);
                }
                Log.Verbose("MenuSelection.Count={0}", MenuSelection.Count);
            }
            catch (Exception e) {
                // Failures here are logged, not rethrown, so the menu still opens with whatever
                // MenuSelection holds.
                Log.Exception(e);
            }
            MenuPos = position;
            var popup = MenuPopup;
            MenuEntity = entity;
            var tg = string.Empty;
            // The first character is "r" for the root model and "n" otherwise; the second is "0"
            // with no entity and "1" with one. For example, right-clicking empty canvas in the
            // root model gives "r0" and opens menu_MenuRootSpace.
            tg = (Model.IsRoot ? "r" : "n") + (entity == null ? "0" : "1");
            // A Space whose Uri is not a rooted path gets tag "d1" and is remembered in
            // _selectedSpace. Empty canvas with a sync root folder gets "d0". Neither tag matches
            // a case in the switch below, so no radial menu is opened for them, though the popup
            // still becomes visible.
            if (entity != null && entity.Kind == "DalviRia.Kinds.Space") {
                if (!Path.IsPathRooted(entity.Uri)) {
                    tg = "d1";
                    _selectedSpace = entity;
                }
            }
            else if (entity == null && !string.IsNullOrEmpty(Model.GetSyncRootFolder())) {
                tg = "d0";
            }
            // Centres the popup on the pointer using its current actual size. For example,
            // position (400,300) with a 200x200 popup puts its top-left at (300,200).
            var w = popup.ActualWidth;
            var h = popup.ActualHeight;
            popup.SetValue(Canvas.LeftProperty, position.X - w / 2);
            popup.SetValue(Canvas.TopProperty, position.Y - h / 2);
            // The tag is stored on the popup so DoMenuHide can close the same menu later.
            popup.Tag = tg;
            switch (tg) {
                case "n0":
                    menu_MenuSpace.IsOpen = true;
                    break;
                case "n1":
                    menu_MenuEntity.IsOpen = true;
                    break;
                case "r0":
                    ShowOrHideAddEmptyProjectContextMenuItem();
                    menu_MenuRootSpace.IsOpen = true;
                    break;
                case "r1":
                    menu_MenuRootEntity.IsOpen = true;
                    break;
            }
            if (lastMoved != null) lastMoved = null;
            // MenuSelection was copied before this clear, so menu commands still see the selected
            // entities. Canvas selection is then suppressed, and stylus, mouse and touch captures
            // are released so pointer input is no longer routed to the element that held the
            // capture.
            lbCanvas.NotifySelectionClear();
            lbCanvas.Focus();
            lbCanvas.SupressSelection = true;
            Stylus.Capture(null);
            Mouse.Capture(null);
            ReleaseAllTouchCaptures();
            popup.Visibility = Visibility.Visible;
            MenuVisible = true;
        }

        public void DoMenuHide(object sender, RoutedEventArgs e) {
            // Selection is re-enabled before the MenuVisible guard, so even a call while no menu
            // is showing restores canvas selection.
            lbCanvas.SupressSelection = false;
            if (!MenuVisible) return;
            // Clear empties the old list instance before it is replaced, so any other holder of
            // that list sees it empty.
            if (MenuSelection != null) MenuSelection.Clear();
            MenuSelection = new List<IEntity>();
            var popup = MenuPopup;
            // Tags "d0" and "d1" match no case, so for them only the popup is hidden.
            var tg = popup.Tag.ToString();
            switch (tg) {
                case "n0":
                    menu_MenuSpace.IsOpen = false;
                    break;
                case "n1":
                    menu_MenuEntity.IsOpen = false;
                    break;
                case "r0":
                    menu_MenuRootSpace.IsOpen = false;
                    break;
                case "r1":
                    menu_MenuRootEntity.IsOpen = false;
                    break;
            }
            popup.Visibility = Visibility.Hidden;
            MenuEntity = null;
            MenuVisible = false;
            // The four mouse and touch move flags are cleared so no drag state carries over past
            // the menu.
            isMouseMoveObject = false;
            isMouseMoveCanvas = false;
            isTouchMoveObject = false;
            isTouchMoveCanvas = false;
            lbCanvas.SupressSelection = false;
        }

        public void Activate() {
            // A zoom-out still pending from ZoomInOut is replayed at once instead of waiting for
            // application activation.
            if (zoomOut) {
                zoomOut_Activated(null, null);
            }
            if (ParentWindow != null) {
                // On each window activation the canvas takes focus and all pointer captures are
                // released.
                ParentWindow.Activated += (o, e) => {
                    lbCanvas.Focus();
                    Mouse.Capture(null);
                    Stylus.Capture(null);
                    ReleaseAllTouchCaptures();
                };
            }
        }

        private void appBoundSourceSpaceViewPaneButtonClicked(object sender, RoutedEventArgs e) {
            ToggleAppBoundSourceSpaceViewPaneVisibility();
        }

        /// <summary>
        /// Opening this pane first hides the app panes, settings pane and user account pane, so it
        /// appears alone. Closing it also hides popups. The _appBoundSourceSpaceViewPaneVisible
        /// flag decides which branch runs.
        /// </summary>
        private void ToggleAppBoundSourceSpaceViewPaneVisibility() {
            if (!_appBoundSourceSpaceViewPaneVisible) {
                HideAppPanes();
                HideSettingsPane();
                HideUserAccountPane();
                ShowAppBoundSourceSpaceViewPane();
            }
            else {
                HideAppBoundSourceSpaceViewPane();
                HidePopups();
            }
        }

        private void HideAppBoundSourceSpaceViewPane() {
            // Guarded by the flag, so the collapse storyboard runs only when the pane is open.
            // ShowAppBoundSourceSpaceViewPane has no such guard.
            if (_appBoundSourceSpaceViewPaneVisible) {
                BeginStoryboard((Storyboard)Resources["collapseAppBoundSourceSpaceViewPaneStoryBoard"]);
                appBoundSourceSpaceViewPaneButton.IsChecked = false;
                _appBoundSourceSpaceViewPaneVisible = false;
            }
        }

        private void ShowAppBoundSourceSpaceViewPane() {
            BeginStoryboard((Storyboard)Resources["expandAppBoundSourceSpaceViewPaneStoryBoard"]);
            appBoundSourceSpaceViewPaneButton.IsChecked = true;
            _appBoundSourceSpaceViewPaneVisible = true;
        }

        private void appsPaneButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            ToggleAppsPaneVisibility();
        }

        private void appsPaneButton_Click(object sender, RoutedEventArgs e) {
            // Unlike the mouse-down handler, a click also closes the hamburger menu before
            // toggling.
            DoHamburgerMenuHide();
            ToggleAppsPaneVisibility();
        }

        private void ToggleAppsPaneVisibility() {
            if (!_appsPaneVisible) {
                HidePopups();
                // While the back icon is showing, a toggle from the hidden state does not expand
                // the pane. HideAppsPane(true) swaps the icon back to "add" and hides any open app
                // pane instead.
                if (appsPaneButtonBackIcon.Visibility == Visibility.Visible) HideAppsPane(true);
                else {
                    HideAppPanes();
                    ShowAppsPane();
                }
            }
            else {
                HideAppsPane();
            }
        }

        private void HideAppPanes() {
            List<AppPaneBase> appPanesList = appPanes.Children.OfType<AppPaneBase>().ToList();
            foreach (AppPaneBase appPane in appPanesList) {
                if (appPane is not null) {
                    if (appPane.IsPaneVisible) {
                        HideAppPane(appPane);
                    }
                }
            }
        }

        /// <summary>
        /// The toggle button is paired with the pane by reference equality of their DataContext
        /// objects; only the first match is unchecked.
        /// </summary>
        private void HideAppPane(AppPaneBase appPane) {
            appPane.HidePane();
            ToggleButton appButton = appButtonsStackPanel.Children.OfType<ToggleButton>().Where(a => a.DataContext == appPane.DataContext).FirstOrDefault();
            if (appButton != null) {
                appButton.IsChecked = false;
            }
        }

        private void ShowAppPane(AppPaneBase currentAppPane) {
            currentAppPane.ShowPane();
            // The pane is shown in any model, but its toggle button is checked only in the root
            // model.
            if (!Model.IsRoot) return;
            ToggleButton appButton = appButtonsStackPanel.Children.OfType<ToggleButton>().Where(a => a.DataContext == currentAppPane.DataContext).FirstOrDefault();
            if (appButton != null) {
                appButton.IsChecked = true;
            }
        }

        public void ShowAppsPane() {
            BeginStoryboard((Storyboard)Resources["expandAppsPaneStoryBoard"]);
            appsPaneButton.IsChecked = true;
            _appsPaneVisible = true;
            appsPaneDropShadow.Opacity = 1;
        }

        public void HideAppsPane(bool switchAddWithBack = false) {
            // With switchAddWithBack, a visible back icon restores the add icon and hides the app
            // panes without running the collapse storyboard. Otherwise the pane collapses and the
            // back icon replaces the add icon. Every path clears _appsPaneVisible and the drop
            // shadow.
            if (switchAddWithBack) {
                if (appsPaneButtonBackIcon.Visibility == Visibility.Visible) {
                    appsPaneButtonAddIcon.Visibility = Visibility.Visible;
                    appsPaneButtonBackIcon.Visibility = Visibility.Collapsed;
                    appsPaneButton.IsChecked = false;
                    HideAppPanes();
                }
                else {
                    BeginStoryboard((Storyboard)Resources["collapseAppsPaneStoryBoard"]);
                    appsPaneButtonAddIcon.Visibility = Visibility.Collapsed;
                    appsPaneButtonBackIcon.Visibility = Visibility.Visible;
                }
            }
            else {
                BeginStoryboard((Storyboard)Resources["collapseAppsPaneStoryBoard"]);
                appsPaneButton.IsChecked = false;
            }
            _appsPaneVisible = false;
            appsPaneDropShadow.Opacity = 0;
        }

        private void InitAppsPane() {
            // Loads the theme dictionary and takes two toggle button styles from it; the as casts
            // leave a style null if its key is missing or holds another type.
            appsListView.ItemsSource = AppManager.Instance.Accounts;
            zuTheme.Source = new Uri("pack://application:,,,/ZALVIRIO.WPF;component/Styles/ZUTheme.xaml", UriKind.RelativeOrAbsolute);
            windowBarLeftToggleButtonStyle = zuTheme["WindowBarLeftToggleButtonStyle"] as Style;
            windowBarLeftAppSourceToggleButtonStyle = zuTheme["WindowBarLeftToggleButtonAppSourceStyle"] as Style;
            Log.Info("{0} apps found, preparing to load their accounts...", AppManager.Instance.Apps.Count);
            foreach (ICallavioApp app in AppManager.Instance.Apps) {
                // The Added handler is attached before the account checks, so apps with a null or
                // empty account list still react to accounts added later. On add, a pane and
                // button are created only for import-capable apps. On removal, pane and button are
                // removed regardless of that flag.
                app.Added += new AppAccountAddedEventHandler((a, e) => {
                    if (e.IsAdded) {
                        if (app.IsDataImportSupported) AddAppPaneAndAppButton(e.Account);
                        this.Telemetry(OperationKind.ADD_ACCOUNT, "");
                        appsListView.ItemsSource = AppManager.Instance.Accounts;
                    }
                    else {
                        appsListView.ItemsSource = AppManager.Instance.Accounts;
                        RemoveAppPaneAndAppButton(e.Account);
                        this.Telemetry(OperationKind.REMOVE_ACCOUNT, "");
                    }
                });
                if (app.Accounts == null) {
                    Log.Warn("App \"{0}\" doesn't have accounts property set", app.Title);
                    continue;
                }
                if (app.Accounts.Count == 0) {
                    Log.Info("App \"{0}\" doesn't have any accounts, yet", app.Title);
                    continue;
                }
                foreach (IAppAccount account in app.Accounts) {
                    Log.Info("Loading account \"{0}\" of App \"{1}\"...", account.AccountTitle, app.Title);
                    // The import check uses the account's own App property rather than the
                    // enclosing loop's app.
                    if (account.App.IsDataImportSupported) AddAppPaneAndAppButton(account);
                }
            }
        }

        private void RemoveAppPaneAndAppButton(IAppAccount account) {
            // The pane is matched by AccountId and hidden before removal if visible. The button is
            // matched by its DataContext being this exact account object. A missing pane or button
            // is skipped without error.
            AppPaneBase appPaneBase = appPanes.Children.OfType<AppPaneBase>().ToList().Where(p => p.Account.AccountId == account.AccountId).FirstOrDefault();
            if (appPaneBase != null) {
                if (appPaneBase.IsPaneVisible) appPaneBase.HidePane(); 
                appPanes.Children.Remove(appPaneBase);
            }
            ToggleButton appButton = appButtonsStackPanel.Children.OfType<ToggleButton>().Where(a => a.DataContext == account).FirstOrDefault();
            if (appButton != null) {
                appButtonsStackPanel.Children.Remove(appButton);
            }
        }
    }
}
