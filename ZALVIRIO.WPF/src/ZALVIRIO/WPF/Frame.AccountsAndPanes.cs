/*
 * Builds the account buttons and app panes in this partial Frame, toggles the calendar, emails and
 * graphs side panes, creates and opens graph views, and handles the entity list boxes in the
 * scroll-by-date and scroll-by-name tabs. Each account gets a toggle button whose DataContext and
 * Tag tie it back to the account. That account's pane is created only on first use and then kept
 * in appPanes, where it is hidden or shown. Side panes run named storyboards from Resources, and
 * bool flags record which way each was last moved. Mouse and touch handlers record a drag start
 * point, open an entity on double-click, and drag the selected entities out as entity references.
 */
using System;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Controls.Primitives;
using System.IO;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using System.Linq;
using System.Collections.Generic;
using ZALVIRIO.Configuration.Settings;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Exception = System.Exception;
using static ZALVIRIO.Log;
using Rect = System.Windows.Rect;
using Path = System.Windows.Shapes.Path;
using System.Windows.Controls.Dialogs;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic;
using ZALVIRIO.Telemetry;
using ZALVIRIO.WPF.Data;
using ZALVIRIO.Apps.Graph.Windows;
using ZALVIRIO.Apps.Graph.Schemas;
using System.Windows.Controls.Panels;

namespace ZALVIRIO.WPF
{
    /// <summary>
    /// A user interface Frame for DalviRia desktop version.
    /// </summary>
    public partial class Frame : UserControl, INotifyPropertyChanged, IFrame
    {
        #region Code
        #region Accounts
        /// <summary>
        /// Exits early when appButtonsStackPanel already holds a toggle button whose Tag string
        /// equals the account id, so calling this again for the same account adds nothing. The pane
        /// itself is not created here; appButton_Click creates it on first use.
        /// </summary>
        private void AddAppPaneAndAppButton(IAppAccount account)
        {
            ToggleButton existingButton = Enumerable.FirstOrDefault(Enumerable.Where(Enumerable.OfType<ToggleButton>(appButtonsStackPanel.Children), t => t.Tag.ToString() == account.AccountId.ToString()));
            if (existingButton != null)
            {
                // this app's pane and pane button are already added, return...
                return;
            }

            // WPF elements belong to the thread that creates them, so the button is built and
            // added inside Platform.InvokeInUI, while the duplicate check above runs on the
            // calling thread.
            Platform.InvokeInUI(() =>
            {
                // create app button
                IAppButtonInfo appButtonInfo = account.App.AppButtonInfo;

                // Apps without AppButtonInfo get no button. Because no tagged button then exists,
                // a later call for the same account checks again.
                if (appButtonInfo != null)
                {
                    ToggleButton appButton = new ToggleButton();
                    appButton.ToolTip = appButtonInfo.Tooltip;
                    appButton.Height = 50;
                    appButton.Width = 236;
                    appButton.Background = new SolidColorBrush(Colors.Transparent);
                    appButton.BorderBrush = new SolidColorBrush(Colors.Transparent);
                    appButton.VerticalAlignment = VerticalAlignment.Top;
                    appButton.HorizontalContentAlignment = HorizontalAlignment.Left;
                    appButton.IsChecked = false;
                    appButton.Style = windowBarLeftToggleButtonStyle;
                    // appButton_Click reads this DataContext back and casts it to AppAccount, so
                    // an account of any other IAppAccount type produces a button whose click does
                    // nothing beyond hiding the hamburger menu.
                    appButton.DataContext = account;

                    appButton.Click += appButton_Click;
                    // The Tag string is the key that the duplicate check at the top compares
                    // against, so both sides must keep using AccountId.ToString().
                    appButton.Tag = account.AccountId.ToString();

                    StackPanel stackPanel = new StackPanel();
                    stackPanel.Orientation = Orientation.Horizontal;

                    Grid grid = new Grid();
                    // The 50-wide icon cell plus the 186-wide text block gives the 236 width set
                    // on the button.
                    grid.Width = 50;
                    grid.Height = 50;
                    Path pathWhite = new Path();
                    // The icon is bound with the geometry string as the binding Source, so the
                    // binding's default conversion turns the path-markup string into the Path's
                    // Geometry.
                    Binding binding = new Binding { Source = appButtonInfo.IconPathGeomeryString };
                    BindingOperations.SetBinding(pathWhite, Path.DataProperty, binding);
                    pathWhite.Fill = new SolidColorBrush((Color) ColorConverter.ConvertFromString("White"));
                    pathWhite.Stretch = Stretch.Uniform;
                    pathWhite.Width = 20;
                    pathWhite.Height = 20;

                    TextBlock appButtonText = new TextBlock();
                    appButtonText.FontSize = 14;
                    appButtonText.VerticalAlignment = VerticalAlignment.Center;
                    appButtonText.Width = 186;
                    appButtonText.Foreground = Brushes.White;
                    // The label follows the account's AccountTitle property through a binding
                    // instead of copying the title once.
                    Binding binding2 = new Binding("AccountTitle") { Source = account };
                    appButtonText.SetBinding(TextBlock.TextProperty, binding2);

                    grid.Children.Add(pathWhite);
                    stackPanel.Children.Add(grid);
                    stackPanel.Children.Add(appButtonText);
                    appButton.Content = stackPanel;

                    appButton.UpdateLayout();

                    appButtonsStackPanel.Children.Add(appButton);
                }
            });
        }

        /// <summary>
        /// Hides the hamburger menu, finds or creates the clicked account's pane, and hides every
        /// other account's visible pane and any open side pane or popup. It then toggles the
        /// clicked pane, so a second click on the same button hides it again.
        /// </summary>
        private void appButton_Click(object sender, RoutedEventArgs e)
        {
            DoHamburgerMenuHide();

            ToggleButton appButton = sender as ToggleButton;

            if (appButton.DataContext != null)
            {
                AppAccount account = appButton.DataContext as AppAccount;

                if (account == null)
                    return;

                // Panes are matched to accounts by AccountId. Once created, a pane stays in
                // appPanes and is only hidden and shown after that.
                AppPaneBase appPane = Enumerable.FirstOrDefault(Enumerable.Where(Enumerable.ToList(Enumerable.OfType<AppPaneBase>(appPanes.Children)), p => p.Account.AccountId == account.AccountId));

                if (appPane == null)
                {
                    // The app supplies the pane. It is initialized and given the account as
                    // DataContext before it is added. When the app returns null, the handler exits
                    // before anything else is hidden.
                    appPane = account.App.GetAppPane(account);
                    if (appPane != null)
                    {
                        appPane.Initialize();
                        appPane.DataContext = account;

                        appPanes.Children.Add(appPane);
                    }
                    else return;
                }

                // hide the other App's panes
                List<IAppAccount> otherAppsAccounts = Enumerable.ToList(Enumerable.Where(AppManager.Instance.Accounts, a => a.AccountId != account.AccountId));
                // Other accounts' panes are found by matching appPanes children against
                // AppManager.Instance.Accounts minus the clicked account. A pane whose account is
                // not in that list is not touched here.
                var otherAppsPanes = Enumerable.ToList(Enumerable.Where(Enumerable.ToList(Enumerable.OfType<AppPaneBase>(appPanes.Children)), p => Enumerable.Any(otherAppsAccounts, a => a.AccountId == p.Account.AccountId)));

                foreach (AppPaneBase p in otherAppsPanes)
                {
                    if (p != null)
                    {
                        if (p.IsPaneVisible)
                        {
                            HideAppPane(p);
                        }
                    }
                }

                // Each side pane is hidden only when its flag says it is visible, so its collapse
                // storyboard is not started a second time.
                if (_appsPaneVisible) HideAppsPane(false);

                if (_userAccountPaneVisible) HideUserAccountPane();
                if (_settingsPaneVisible) HideSettingsPane();
                if (_appBoundSourceSpaceViewPaneVisible) HideAppBoundSourceSpaceViewPane();
                HidePopups();

                // Toggle step: a visible pane is hidden, otherwise it is shown, after all other
                // panes have been dealt with above.
                if (appPane.IsPaneVisible) HideAppPane(appPane);
                else
                {
                    ShowAppPane(appPane);
                }
            }
        }

        /// <summary>
        /// Opens the modal AccountSettingsDialog for the AppAccount bound to the clicked grid and
        /// passes _SIM along. Senders that are not grids, or grids without an AppAccount
        /// DataContext, are ignored.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Grid grid = sender as Grid;
            if (grid == null)
                return;

            AppAccount account = grid.DataContext as AppAccount;
            if (account == null)
                return;

            AccountSettingsDialog dialog = new AccountSettingsDialog(account, _SIM);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Closes the accounts menu and the settings pane before the modal dialog opens. Only a
        /// DialogResult of true adds an account for the chosen app and refreshes the welcome-screen
        /// account list; cancelling or closing the dialog changes nothing.
        /// </summary>
        private void buttonAddAccount_Click(object sender, RoutedEventArgs e)
        {
            AddAccountDialog aad = new AddAccountDialog();

            BackFromAccountsMenu();
            HideSettingsPane();

            aad.ShowDialog();

            if (aad.DialogResult == true)
            {
                ICallavioApp app = aad.App;
                AppManager.Instance.AddAccount(app);
                UpdatedWelcomeScreenAccountsListView();
            }
        }

        /// <summary>
        /// Unlike appButton_Click, this always shows the account's pane and never toggles it, and
        /// it hides only the apps pane, not other accounts' panes. The apps pane is hidden before
        /// the pane lookup, so it stays hidden even when GetAppPane returns null.
        /// </summary>
        private void accountItemLayoutRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var grid = sender as Grid;
            if (grid == null)
                return;

            AppAccount account = grid.DataContext as AppAccount;
            if (account == null)
                return;

            HideAppsPane(true);

            AppPaneBase appPane = Enumerable.FirstOrDefault(Enumerable.Where(Enumerable.ToList(Enumerable.OfType<AppPaneBase>(appPanes.Children)), p => p.Account.AccountId == account.AccountId));
            if (appPane == null)
            {
                appPane = account.App.GetAppPane(account);
                if (appPane != null)
                {
                    appPane.Initialize();
                    appPane.DataContext = account;

                    appPanes.Children.Add(appPane);
                }
                else return;
            }

            DoHamburgerMenuHide();
            ShowAppPane(appPane);
        }
        #endregion

        #region Panes
        #region Calendar Pane
        private void calendarStoresButton_Click(object sender, RoutedEventArgs e)
        {
            // toggle the visibility of the pane...
            ToggleCalendarPaneVisibility();
        }
        /// <summary>
        /// The toggle decides from _calendarPaneVisible, not from the animation's state. The flag
        /// flips as soon as the storyboard begins, so a quick second click reverses the pane
        /// mid-animation.
        /// </summary>
        private void ToggleCalendarPaneVisibility()
        {
            if (!_calendarPaneVisible)
            {
                ShowCalendarPane();
            }
            else
            {
                HideCalendarPane();
            }
        }
        /// <summary>
        /// Both storyboard keys must be defined in this control's Resources; the flag is set right
        /// after the storyboard starts.
        /// </summary>
        public void ShowCalendarPane()
        {
            this.BeginStoryboard((Storyboard)Resources["expandCalendarPaneStoryBoard"]);
            _calendarPaneVisible = true;
        }
        public void HideCalendarPane()
        {
            this.BeginStoryboard((Storyboard)Resources["collapseCalendarPaneStoryBoard"]);
            _calendarPaneVisible = false;
        }
        #endregion
        #region Emails Pane
        private void emailStoresButton_Click(object sender, RoutedEventArgs e)
        {
            // toggle the visibility of the pane...
            ToggleEmailsPaneVisibility();
        }
        /// <summary>
        /// Same flag-driven toggle as the calendar pane, using _emailsPaneVisible and the emails
        /// storyboards.
        /// </summary>
        private void ToggleEmailsPaneVisibility()
        {
            if (!_emailsPaneVisible)
            {
                ShowEmailsPane();
            }
            else
            {
                HideEmailsByPane();
            }
        }
        public void ShowEmailsPane()
        {
            this.BeginStoryboard((Storyboard)Resources["expandEmailsPaneStoryBoard"]);
            _emailsPaneVisible = true;
        }
        public void HideEmailsByPane()
        {
            this.BeginStoryboard((Storyboard)Resources["collapseEmailsPaneStoryBoard"]);
            _emailsPaneVisible = false;
        }
        #endregion
        #region Graphs Pane
        private void toggleGraphsPaneVisibilityToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleGraphsPaneVisibility();
        }
        /// <summary>
        /// Same flag-driven toggle, using _graphsPaneVisible and the graphs storyboards.
        /// </summary>
        private void ToggleGraphsPaneVisibility()
        {
            if (!_graphsPaneVisible)
            {
                ShowGraphsPane();
            }
            else
            {
                HideGraphsPane();
            }
        }
        public void ShowGraphsPane()
        {
            this.BeginStoryboard((Storyboard)Resources["expandGraphsPaneStoryBoard"]);
            _graphsPaneVisible = true;
        }
        public void HideGraphsPane()
        {
            this.BeginStoryboard((Storyboard)Resources["collapseGraphsPaneStoryBoard"]);
            _graphsPaneVisible = false;
        }


        /// <summary>
        /// Gives graphsPane a back-reference to this Frame and registers the graph view kind with
        /// AppManager, which routes opening of such entities to DoOpenGraphView.
        /// </summary>
        internal void InitGraphsPane()
        {
            graphsPane.Frame = this;
            RegisterGraphViewKind();
        }

        /// <summary>
        /// The Kind string here must match the Kind that DoAddNewGraphView stamps on new entities;
        /// otherwise those entities are not routed to DoOpenGraphView. The default thumbnail is
        /// loaded through a pack URI from this assembly's Images resources.
        /// </summary>
        private void RegisterGraphViewKind()
        {
            AppEntityKindDefinition kind = new AppEntityKindDefinition();
            kind.AppId = Guid.Empty;
            kind.AppTitle = "DalviRia";
            kind.DisplayNamePlural = "graph views";
            kind.DisplayNameSingular = "graph view";
            kind.FullTextAliases = "Graph View Views";
            kind.Kind = "DalviRia.Kinds.Views.GraphView";
            kind.ParentKind = "DalviRia.Kinds.Views.View";
            kind.DefaultThumbnail = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.WPF;component/Images/GraphView.png"));

            AppManager.Instance.RegisterKind(DoOpenGraphView, kind);
        }

        /// <summary>
        /// When GraphViewItem.OpenGraphViews already maps the entity to a non-null window, that
        /// window is restored if minimized, activated, and reused. A missing or null entry leads to
        /// a new GraphWindow owned by the main window, so it stays in front of it and minimizes
        /// with it.
        /// </summary>
        public void DoOpenGraphView(IEntity entity)
        {
            if (GraphViewItem.OpenGraphViews.ContainsKey(entity))
            {
                GraphWindow wnd = GraphViewItem.OpenGraphViews[entity];
                if (wnd != null)
                {
                    if (wnd.WindowState == WindowState.Minimized) wnd.WindowState = WindowState.Normal;
                    wnd.Activate();
                    return;
                }
            }

            GraphWindow wnd1 = new GraphWindow(entity);
            wnd1.Owner = Application.Current.MainWindow;
            wnd1.Show();
            wnd1.Focus();
        }


        /// <summary>
        /// Wraps a single entity in a list so it goes through the same path as a multi-entity graph
        /// view.
        /// </summary>
        internal void ShowEntityInGraphView(IEntity entity)
        {
            List<IEntity> entities = new List<IEntity>();
            entities.Add(entity);

            ShowEntitiesInGraphView(entities);
        }

        /// <summary>
        /// Creates an unpinned graph view at (0,0) in Model, names it after the items, saves it,
        /// and then fills it. With three entities the title becomes "Graph View for 3 items"; an
        /// empty list gives "Graph View for 0 items". When TryAddEntities fails, a message is shown
        /// and nothing is opened, but the saved entity remains.
        /// </summary>
        internal void ShowEntitiesInGraphView(List<IEntity> entities)
        {
            IEntity ent = DoAddNewGraphView(Model, new Point(0, 0), false);

            if (entities.Count == 1) ent.Title = "Graph View for " + entities.First().Title;
            else ent.Title = "Graph View for " + entities.Count + " items";

            ent.SaveChanges(SemanticActionKinds.SurfaceAdd);

            if (!GraphViewItem.TryAddEntities(ent, entities))
            {
                MessageBox.Show("Sorry but I couldn't create new Graph View for these items. Try again.", "DalviRia");
            }
            else DoOpenGraphView(ent);
        }



        /// <summary>
        /// Uses the Frame's own Model for callers that have no model of their own.
        /// </summary>
        public void DoAddNewGraphView(Point position, bool pinned)
        {
            DoAddNewGraphView(Model, position, pinned);
        }
        /// <summary>
        /// MenuPos is taken in lbCanvas coordinates and translated into CanvasControl coordinates.
        /// The menu is closed before the view is added, and pinned is true, so the new view is
        /// placed in the space.
        /// </summary>
        private void DoSpaceAddGraphView(object sender, RoutedEventArgs e)
        {
            var pos = new Point(MenuPos.X, MenuPos.Y);
            var pos1 = lbCanvas.TranslatePoint(pos, CanvasControl);

            DoMenuHide(sender, e);

            DoAddNewGraphView(Model, pos1, true);
        }

        /// <summary>
        /// Creates a 100 by 100 graph-view entity centred on position. For (300,200) the corner is
        /// (300-50, 200-50) = (250,150), so ZPos is (250,150,100,100). A missing model.BaseFolder
        /// is logged and thrown before anything is created. The GraphViews subfolder is created
        /// when missing. The .gview path gets its own fresh Guid, separate from the entity id, and
        /// only the path is computed here; nothing is written to it. IsNotInSpace is the inverse of
        /// pinned. The entity is added to the model through the UI thread, then telemetry records
        /// the creation.
        /// </summary>
        public IEntity DoAddNewGraphView(Model model, Point position, bool pinned)
        {
            Guid id = Guid.NewGuid();
            int width = 100;
            int height = width;
            Point pt = new Point(position.X - width / 2, position.Y - height / 2);

            var baseFolder = model.BaseFolder;
            if (!Directory.Exists(baseFolder))
            {
                var ee = new Exception("Base Folder the given ZU.Core.IEntity wasn't provided or no longer exists.");
                ZALVIRIO.Log.Exception(ee);
                throw ee;
            }

            var graphViewsFolder = System.IO.Path.Combine(baseFolder, "GraphViews");
            if (!Directory.Exists(graphViewsFolder))
                Directory.CreateDirectory(graphViewsFolder);

            var uri = System.IO.Path.Combine(graphViewsFolder, Guid.NewGuid().ToString() + ".gview");

            var x = (double)pt.X;
            var y = (double)pt.Y;

            DateTime t = DateTime.UtcNow;
            IEntity ent = new ZALVIRIO.Core.Entity
            {
                TLBirth = t,
                LastModified = t,
                TLDeath = DateTime.MaxValue,
                UIdOwner = Model.UID,
                Id = id.ToString(),
                IsNotInSpace = !pinned,
                TLChange = t,
                Title = "New Graph",
                Uri = uri,
                ZPos = new Rect(x, y, width, height),
                ZLod = 0,
                Kind = "DalviRia.Kinds.Views.GraphView",
            };

            // Runs InitProps on the new entity before it is added to the model.
            ent.InitProps();

            Platform.InvokeInUI(() =>
            {
                model.Add(ent);
            });

            this.Telemetry(OperationKind.New, "DalviRia.Kinds.Views.GraphView");

            return ent;
        }

        private void showAllEntitiesRadioButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void showEntitiesNotOnSurfaceRadioButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void showEntitiesOnSurfaceRadioButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Pen input is swallowed. Presses inside a CheckBox in an item pass straight through so
        /// the checkbox works. A press on an already selected item is marked handled so the ListBox
        /// keeps a multi-item selection for dragging. The press point relative to the active tab's
        /// list box becomes the drag origin that the MouseMove handler measures from, and a
        /// double-click opens the item when it is an Entity.
        /// </summary>
        private void listViewEntityView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The current window message's extra info is tested with bit masks; when the pen test
            // matches, the event is consumed and nothing else runs.
            uint extra = GetMessageExtraInfo();
            bool isTouch = ((extra & 0xFFFFFF00) == 0xFF515700);
            bool isPen = ((extra & 0x80) == 0x80);

            if (isPen)
            {
                e.Handled = true;

                return;
            }

            var originalSource = e.OriginalSource as UIElement;
            var checkBox = originalSource.TryFindParent<CheckBox>();

            if (checkBox != null)
            {
                return;
            }

            var lbi = originalSource.TryFindParent<ListBoxItem>();
            if (lbi == null) return;

            if (lbi.IsSelected)
            {
                e.Handled = true;
            }

            ListBox lb = null;

            if (scrollByDateTabItem.IsSelected)
            {
                itemMouseDragStartPoint = e.GetPosition(scrollByDateListBox);
                lb = scrollByDateListBox;
            }
            else if (scrollByNameTabItem.IsSelected)
            {
                itemMouseDragStartPoint = e.GetPosition(scrollByNameListBox);
                lb = scrollByNameListBox;
            }

            if (e.ClickCount == 2)
            {
                // The data item is recovered from its container in the active list box. Items that
                // are not Entity are ignored.
                object obj = lb.ItemContainerGenerator.ItemFromContainer(lbi);
                var entity = obj as Entity;
                if (entity == null) return;

                DoEntityOpen(entity);

                e.Handled = true;
                return;
            }
        }
        /// <summary>
        /// Left-button release is passed to DoEntityActionInListView.
        /// </summary>
        private void listViewEntity_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DoEntityActionInListView(sender, e);
        }
        /// <summary>
        /// Begins a drag of all selected entities once the left button is held and the pointer has
        /// moved past the system drag distance from the point recorded on press. If the threshold
        /// is 4, a move from (10,10) to (10,16) gives |diff.Y| = 6 and starts the drag. Presses
        /// inside checkboxes or outside items, pen input, and moves with nothing selected are
        /// ignored.
        /// </summary>
        private void scrollByListBoxEntityView_MouseMove(object sender, MouseEventArgs e)
        {
            var originalSource = e.OriginalSource as UIElement;
            var lbi = originalSource.TryFindParent<ListBoxItem>();
            if (lbi == null)
            {
                return;
            }

            var checkBox = originalSource.TryFindParent<CheckBox>();

            if (checkBox != null)
            {
                return;
            }

            uint extra = GetMessageExtraInfo();

            bool isTouch = ((extra & 0xFFFFFF00) == 0xFF515700);
            bool isPen = ((extra & 0x80) == 0x80);

            if (isPen)
            {
                e.Handled = true;
                return;
            }

            Point mousePos = new Point();

            ListBox lb = null;

            if (scrollByDateTabItem.IsSelected)
            {
                mousePos = e.GetPosition(scrollByDateListBox);
                lb = scrollByDateListBox;
            }
            else if (scrollByNameTabItem.IsSelected)
            {
                mousePos = e.GetPosition(scrollByNameListBox);
                lb = scrollByNameListBox;
            }


            // With no selection there is nothing to drag, so the move is consumed.
            if (lb.SelectedItems.Count == 0)
            {
                e.Handled = true;
                return;
            }

            Vector
                diff = itemMouseDragStartPoint - mousePos;

            Point ghostDelta = new Point(itemMouseDragStartPoint.X + 100, itemMouseDragStartPoint.Y);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance
                    ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    var draggedItem = originalSource.TryFindParent<ListBoxItem>();
                    if (draggedItem == null)
                        return;

                    // Builds references for every selected item, not just the one under the
                    // pointer. A Topic entity is replaced by the members of its VisualCluster,
                    // deduplicated by entity id plus model id, and a Topic without a cluster is
                    // skipped. Other entities are added directly, without a duplicate check.
                    List<EntityRef> entityRefs = new List<EntityRef>();

                    foreach (object o in lb.SelectedItems)
                    {
                        Entity entity = o as Entity;
                        if (entity == null) continue; // not showing anything - definitely not showing Topics...

                        if (entity.Kind == "DalviRia.Kinds.Topic") // if Topic entity...
                        {
                            VisualCluster visualCluster = Enumerable.FirstOrDefault(Enumerable.Where(entity.ModelContext.VisualClusters, en => en.Topic.Id == entity.Id));
                            if (visualCluster == null)
                            {
                                continue;    // never show searched for Topics whose VisualClusters are not available
                            }

                            foreach (IEntity en in visualCluster.Entities)
                            {
                                bool isAlreadyAdded = Enumerable.Any(entityRefs, er => er.EntityId == en.Id && er.ModelId == en.ModelContext.Id);
                                if (isAlreadyAdded)
                                {
                                    continue;
                                }

                                entityRefs.Add(en.ToEntityRef());
                            }
                        }
                        else entityRefs.Add(entity.ToEntityRef());
                    }

                    // The references are wrapped in a drag container marked as a mouse-driven Add
                    // and carried under the custom data format. DoDragDrop blocks until the drop
                    // ends, and the selection is then cleared.
                    var dragContainer = new UnifiedListSearchToZoomableSpaceDragDropContainer();
                    dragContainer.Action = DataAction.Add;
                    dragContainer.InputType = InputType.Mouse;
                    dragContainer.EntityReferences = entityRefs;

                    var dataObject = new DataObject(ZALVIRIO.WPF.Data.DataFormats.UnifiedListSearchToZoomableSpaceDragDropContainer, dragContainer);
                    DragDrop.DoDragDrop(lb, dataObject, DragDropEffects.Move);

                    lb.SelectedItems.Clear();
                }
            }
        }

        /// <summary>
        /// Touch counterpart of the press handling: touches inside a checkbox pass through, and a
        /// touch on an already selected item is marked handled so the selection is kept.
        /// </summary>
        private void listViewEntity_TouchDown(object sender, TouchEventArgs e)
        {
            var originalSource = e.OriginalSource as UIElement;
            var checkBox = originalSource.TryFindParent<CheckBox>();
            if (checkBox != null)
            {
                return;
            }

            var lbi = originalSource.TryFindParent<ListBoxItem>();
            if (lbi == null) return;

            if (lbi.IsSelected)
            {
                e.Handled = true;
            }

            ListBox lb = null;

            if (scrollByDateTabItem.IsSelected)
            {
                lb = scrollByDateListBox;
            }
            else if (scrollByNameTabItem.IsSelected)
            {
                lb = scrollByNameListBox;
            }
        }

        /// <summary>
        /// Clears touchedListViewItem and chooses the list kind from the selected tab, ByName by
        /// default. It then hands the touch release to the DoEntityActionInListView overload that
        /// takes that kind.
        /// </summary>
        private void listViewEntity_TouchUp(object sender, TouchEventArgs e)
        {
            touchedListViewItem = null;

            ScrollByListKinds scrollByListKind = ScrollByListKinds.ByName;

            if (scrollByNameTabItem != null && scrollByDateListBox != null)
            {
                if (scrollByNameTabItem.IsSelected) scrollByListKind = ScrollByListKinds.ByName;
                else if (scrollByDateTabItem.IsSelected) scrollByListKind = ScrollByListKinds.ByDate;

                DoEntityActionInListView(sender, e, scrollByListKind);
            }
        }

        /// <summary>
        /// Records the touch drag origin relative to whichever tab's list box is selected.
        /// </summary>
        private void listViewEntityView_TouchDown(object sender, TouchEventArgs e)
        {
            if (scrollByDateTabItem.IsSelected)
            {
                itemTouchDragStartPoint = e.GetTouchPoint(scrollByDateListBox).Position;
            }
            else if (scrollByNameTabItem.IsSelected)
            {
                itemTouchDragStartPoint = e.GetTouchPoint(scrollByNameListBox).Position;
            }
        }

        #endregion
        #endregion
        #endregion
    }
}
