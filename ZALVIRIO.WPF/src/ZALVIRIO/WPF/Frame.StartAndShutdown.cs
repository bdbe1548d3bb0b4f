/*
 * Handles lasso selection on an ink overlay, the settings pane, placing file entities on the
 * canvas, start-up of the system information model with storage choice and optional migration,
 * ordered shutdown with exit codes, binding the UI to the root or current model, editing custom
 * kinds, and telemetry forwarding. At start-up, InitializeSystemInformationModel picks a storage
 * provider and may end the process for migration. If it continues, it builds `_SIM`, wires its UI
 * callbacks, loads the models and subscribes to changes. Shutdown tears the subsystems down in a
 * fixed order, saves window geometry unless the exit is fatal or for an update, and passes an exit
 * code to the application. `_SIM`, `Model`, `_migrationInProgress` and `_settingsPaneVisible` are
 * state shared across these methods.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using System.Runtime.InteropServices;
using System.Windows.Media.Effects;

using System.Windows.Media;

using System.ComponentModel;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Telemetry;
using ZALVIRIO.Core.Configuration;
using System.Windows.Controls.Dialogs;
using ZALVIRIO.Configuration.Settings;
using System.Windows.Shapes;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Semantic.Text;
using ZALVIRIO.Storage;
using ZALVIRIO.Storage.Migration;
using System.Windows.Data;
using System.Windows.Markup;
using System.Diagnostics;
using ZALVIRIO.Semantic.Core;
using System.Windows.Media.Animation;
using ZALVIRIO.Core;


namespace ZALVIRIO.WPF
{
    public partial class Frame : UserControl, IFrame, INotifyPropertyChanged
    {
        #region Selection


        /// <summary>
        /// Enters lasso mode by showing the ink overlay in Ink editing mode, so the next stroke
        /// drawn is collected as a lasso. inkCanvas_StrokeCollected turns the mode off again once
        /// that stroke arrives.
        /// </summary>
        private void SwitchOnLassoSelectionMode() 
        {
           
            // The menu is closed before the overlay appears.
            DoMenuHide(null, null);

            inkCanvas.EditingMode = InkCanvasEditingMode.Ink;

            inkCanvas.Visibility = Visibility.Visible;

        }

        /// <summary>
        /// Turns a finished lasso stroke into a selection. The stylus points are moved into
        /// CanvasControl coordinates, closed into a polygon and turned into a path geometry. Each
        /// canvas item whose bounding box overlaps that shape in any way is then added to
        /// lbCanvas.SelectedItems.
        /// </summary>
        private void inkCanvas_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        {
            // Clearing the current selection first means a lasso replaces the old selection rather
            // than adding to it.
            this.SelectedItem = null;

            lbCanvas.SelectedItems.Clear();

            System.Windows.Ink.Stroke stroke = e.Stroke;
            var points = stroke.StylusPoints.ToList();
            List<Point> lassoPoints = new List<Point>();
            foreach (var point in points)
            {
                var _point = point.ToPoint();

                // Points are translated into CanvasControl space so they can be compared with each
                // entity's ZPos, which is in canvas coordinates.
                _point = inkCanvas.TranslatePoint(_point, CanvasControl);
                lassoPoints.Add(_point);
            }
            _selectionShapePoints.Clear();
            _selectionShapePoints.AddRange(lassoPoints);

            Polygon newSelectionShape = new Polygon();
            foreach (Point p in _selectionShapePoints)
            {
                newSelectionShape.Points.Add(p);
            }

            // Repeating the first point closes the ring. A 3-point stroke gives 4 polygon points
            // and is skipped by the check below, while a 4-point stroke gives 5 points and is
            // processed.
            newSelectionShape.Points.Add(_selectionShapePoints[0]);

            // Strokes too short to enclose an area skip the hit test but still reach the cleanup
            // after this block.
            if (newSelectionShape.Points.Count > 4)
            {


                try
                {
                    PathGeometry geometry = null;

                    Point point1 = newSelectionShape.Points.First();
                    PathSegmentCollection lineSegments = new PathSegmentCollection();

                    // Except is a set difference: it drops the start point and its closing copy,
                    // and yields each remaining point only once. IsClosed below draws the edge
                    // back to the start.
                    var pointsExceptCorners = newSelectionShape.Points.Except(new List<Point>() { point1 });
                    foreach (Point p in pointsExceptCorners) { lineSegments.Add(new LineSegment(p, true)); }

                    PathFigure pathFigure = new PathFigure();
                    pathFigure.Segments = lineSegments;
                    pathFigure.StartPoint = point1;
                    pathFigure.IsClosed = true;

                    PathFigureCollection figureCollection = new PathFigureCollection();
                    figureCollection.Add(pathFigure);

                    PathGeometry pathGeometry = new PathGeometry();
                    pathGeometry.Figures = figureCollection;
                    // The flattened geometry provides both the Bounds used for the centre point
                    // and the fill used for the containment tests.
                    geometry = pathGeometry.GetFlattenedPathGeometry();
                    ////
                    //// Take bounds of new selection path
                    ////
                    var boundsInGeometry = geometry.Bounds;


                    Dictionary<IEntity, Rect> entities = new Dictionary<IEntity, Rect>();


                    // Each child is treated as a ListBoxItem whose DataContext is an IEntity. The
                    // box uses the entity's ZPos origin with the item's rendered size. A repeated
                    // entity makes Add throw, which ends up in the catch below.
                    foreach (object o in CanvasControl.Children)
                    {
                        IEntity entity = (o as ListBoxItem).DataContext as IEntity;

                        double width = (o as ListBoxItem).ActualWidth;
                        double height = (o as ListBoxItem).ActualHeight;

                        Rect boundsOfItem = new Rect(entity.ZPos.X, entity.ZPos.Y, width, height);


                        entities.Add(entity, boundsOfItem);
                    }
                    lbCanvas.SupressSelection = false;
                    // Every overlap relation except no contact selects the item: partial
                    // intersection, the lasso fully containing the box, or the box fully
                    // containing the lasso.
                    foreach (KeyValuePair<IEntity, Rect> kvp in entities)
                    {
                        Point boundsPoint = new Point(kvp.Key.ZPos.X, kvp.Key.ZPos.Y);

                        Point boundsInGeometryCoordinates = inkCanvas.TranslatePoint(boundsPoint, inkCanvas);


                        Point boundsFar = new Point(boundsInGeometryCoordinates.X + kvp.Value.Width, boundsInGeometryCoordinates.Y + kvp.Value.Height);

                        Rect _rect = new Rect(boundsInGeometryCoordinates, boundsFar);


                        RectangleGeometry allowableGeometry = new RectangleGeometry(_rect);

                        ////
                        //// Test area against the bounding box of the item being selected
                        ////


                        if (geometry.FillContainsWithDetail(allowableGeometry) == IntersectionDetail.Intersects
                            | geometry.FillContainsWithDetail(allowableGeometry) == IntersectionDetail.FullyContains
                            | geometry.FillContainsWithDetail(allowableGeometry) == IntersectionDetail.FullyInside)
                            lbCanvas.SelectedItems.Add(kvp.Key);

                    }
                    // The stored point is the centre of the lasso's bounds, not of the selected
                    // items' boxes.
                    var center = boundsInGeometry.GetCenter();
                    _selectedItemsCenterPoint = new Point(center.X, center.Y);
                }
                catch (Exception ex)
                {
                    // A failure is only logged; items added before the exception stay selected,
                    // and the ink is still cleared below.
                    Log.Exception(ex);
                }



            }
            // Runs whether or not a selection was made, so the next lasso starts on an empty ink
            // canvas.
            inkCanvas.Strokes.Clear();
            SwitchOffLassoSelectionMode();


        }

        /// <summary>
        /// Copies the list box's single SelectedItem into SelectedItem and the status message. A
        /// null selection is ignored. When shell-hosted, a Space-kind selection still updates
        /// SelectedItem and the message but does not raise OnSelectionChanged.
        /// </summary>
        private void DoSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
      

            ZALVIRIO.Core.IEntity selected = ((Selector) lbCanvas).SelectedItem as ZALVIRIO.Core.IEntity;

            if (selected != null)
            {

                bool processSelectionChange = true;
                if (IsShellHosted)
                {
                    if (selected.Kind == "DalviRia.Kinds.Space")
                    {
                        processSelectionChange = false;
                    }
                }

                SelectedItem = ((Selector)lbCanvas).SelectedItem as ZALVIRIO.Core.IEntity;

                if (SelectedItem != null)
                {
                        
                    // The message shows the title in quotes, and MessageEntity keeps a reference
                    // to the entity itself.
                    Model.Message = String.Format("Selected: \"{0}\"", SelectedItem.Title);
                    Model.MessageEntity = SelectedItem;
                }
                if (processSelectionChange)
                {
                    if (OnSelectionChanged != null)
                        OnSelectionChanged();
                }

            }


        }

        /// <summary>
        /// The hamburger menu is closed before the settings pane is toggled.
        /// </summary>
        private void settingsButtonClicked(object sender, RoutedEventArgs e)
        {
            DoHamburgerMenuHide();
            ToggleSettingsPaneVisibility();
            
        }

        /// <summary>
        /// Toggles on the `_settingsPaneVisible` flag. Before showing, the account and source-space
        /// panes and any popups are closed. The apps pane is hidden only when its button is checked
        /// and its add icon is visible.
        /// </summary>
        private void ToggleSettingsPaneVisibility()
        {
            if (!_settingsPaneVisible)
            {
                HideUserAccountPane();
                HideAppBoundSourceSpaceViewPane();

                if (appsPaneButton.IsChecked.GetValueOrDefault() && appsPaneButtonAddIcon.Visibility == Visibility.Visible)
                    HideAppsPane(false);

                HidePopups();

                ShowSettingsPane();
            }
            else
            {


                HideSettingsPane();

            }
        }

        /// <summary>
        /// Setting ItemsSource to null first forces the accounts list to re-read
        /// AppManager.Instance.Accounts even when the collection instance is the same. ReadSettings
        /// fills the pane as it expands.
        /// </summary>
        private void ShowSettingsPane()
        {
            accountsListView.ItemsSource = null;
            accountsListView.ItemsSource = AppManager.Instance.Accounts;

            BeginStoryboard((Storyboard)Resources["expandSettingsPaneStoryBoard"]);

            settingsButton.IsChecked = true;

            ReadSettings();

            _settingsPaneVisible = true;

            settingsPaneDropShadow.Opacity = 1;
        }

        /// <summary>
        /// The flag guard keeps a repeated hide from replaying the collapse animation or saving
        /// twice. The sub-menus are reset so the next open starts on settingsMenu, and SaveSettings
        /// writes the pane's values on every real hide.
        /// </summary>
        private void HideSettingsPane()
        {
            if (_settingsPaneVisible)
            {
                BeginStoryboard((Storyboard)Resources["collapseSettingsPaneStoryBoard"]);
                settingsMenu.Visibility = Visibility.Visible;

                accountsMenu.Visibility = Visibility.Hidden;
                optionsMenu.Visibility = Visibility.Hidden;
                aboutMenu.Visibility = Visibility.Hidden;
                settingsButton.IsChecked = false;

                _settingsPaneVisible = false;

                settingsPaneDropShadow.Opacity = 0;

                SaveSettings();
            }
        }


        /// <summary>
        /// Walks the visual tree upward starting with current itself, so a node already of type T
        /// is returned unchanged. Returns null once the root's parent is reached without a match.
        /// </summary>
        private static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }


        #endregion


        /// <summary>
        /// Returns the top-left corner that centres a box of the given size in the visible viewbox.
        /// With viewbox X=100, Y=50, W=800, H=600 and a 200x200 entity, the result is (100+400-100,
        /// 50+300-100) = (400, 250).
        /// </summary>
        public Point GetCurrentCanvasCenter(double entityWidth , double entityHeight )
        {
            var newPosition = new Point(CanvasControl.ActualViewbox.X + (CanvasControl.ActualViewbox.Width / 2) - entityWidth / 2,
                                        CanvasControl.ActualViewbox.Y + (CanvasControl.ActualViewbox.Height / 2) - entityHeight / 2);


            return newPosition;
        }


        /// <summary>
        /// Same as the three-argument overload with detectUID set to true.
        /// </summary>
        public void SaveEntityForFile(string fileName, Point position)
        {
            SaveEntityForFile(fileName, position, true);
        }

        /// <summary>
        /// Creates a File-kind entity for fileName at position. Its title is the file name without
        /// extension, its box is a square of EntityDefaultWidth, and birth and change are set to
        /// the current UTC time with death at DateTime.MaxValue. It gets a new GUID id and Model's
        /// UID as owner, then is added to Model.
        /// </summary>
        [Obsolete]
        public void SaveEntityForFile(string fileName, Point position, bool detectUID )
        {
            var path = fileName;

            // With detectUID, the Uri is nested under the model's short UID string, e.g.
            // "report.pdf" becomes "<short UID>\report.pdf"; otherwise fileName is used as is.
            if (detectUID)
                path = System.IO.Path.Combine (Semantic.EntityRefExtensions.IdToShortString(Model.UID), fileName);
            

            int width = EntityDefaultWidth;
            int height = width;
          
            double x = position.X;
            double y = position.Y;

   
            var now = DateTime.UtcNow;

            IEntity newEntity = new ZALVIRIO.Core.Entity()
            {
                TLBirth = now,
                TLDeath = DateTime.MaxValue,
                UIdOwner = Model.UID,

                Id = Guid.NewGuid().ToString(),
                TLChange = now,
                Title = System.IO.Path.GetFileNameWithoutExtension( fileName) ,
                Uri = path,
                ZPos = new Rect(x, y, EntityDefaultWidth, height),
                ZLod = 0,
                Kind = "DalviRia.Kinds.File"

            };

            // InitProps is called before the entity is handed to Model.Add.
            newEntity.InitProps();

            Model.Add(newEntity);

        }

        /// <summary>
        /// Places the new file entity so that its default-size square is centred in the current
        /// view.
        /// </summary>
        public void SaveEntityForFile(string fileName)
        {
            int width = EntityDefaultWidth;
            int height = width;

            var pos = GetCurrentCanvasCenter(width, height);

            SaveEntityForFile(fileName, pos , true);
        }

        #region Window editing

        public Window ParentWindow { get; set; }

        public void DoShutdown(object sender, RoutedEventArgs e)
        {
            Shutdown(ExitCode_UserInitiated);
        }


        /// <summary>
        /// Exit codes handed to Application.Current.Shutdown. Shutdown branches on 10 and 20, and
        /// InitializeSystemInformationModel uses 200 and 201 when ending start-up for migration.
        /// </summary>
        const int ExitCode_UserInitiated = 0;
        const int ExitCode_AppUpdate = 10;
        const int ExitCode_FatalError = 20;
        const int ExitCode_MigrateFromFolderStorage = 200;
        const int ExitCode_FailedMigrateFromFolderStorage = 201;
        /// <summary>
        /// Ignored while the migration dialog is open. Otherwise it records telemetry and a Close
        /// marker, ends the subsystems, finishes and releases Model, then shuts the storage
        /// contexts and thumbnail provider before exiting.
        /// </summary>
        private void Shutdown(int errorCode)
        {
            if (_migrationInProgress) return;

            this.Telemetry(OperationKind.AppShutdown);
            int modelItemsCount = 0;

  
            UpdateUserMarker(SemanticActionKinds.Close);

            DoneNotifications();

            DoneSearch();

            DoneScheduledTasks();

            DoneInformationProcessors();

            DoneApps();

            if (Model != null)
            {
                modelItemsCount = Model.Entities.Count;


                Model.Done();
                Model = null;
            }

            // Storage contexts are shut down after Model.Done has run and Model has been cleared.
            DoneStorage();
            DoneThumbnailProvider();

            // An update exit cleans browser cookies through the parent window and skips saving
            // geometry. A fatal exit saves nothing. Every other code stores the window's position,
            // size and state in the settings.
            if (errorCode == ExitCode_AppUpdate)
            {
                (ParentWindow as dynamic).CleanInternetCookies();

            }
            else if (errorCode != ExitCode_FatalError)
            {

                var window = ParentWindow;

                ConfigurationSettings.MainWindowTop = window.Top;
                ConfigurationSettings.MainWindowLeft = window.Left;
                ConfigurationSettings.MainWindowHeight = window.ActualHeight;
                ConfigurationSettings.MainWindowWidth = window.ActualWidth;
                ConfigurationSettings.MainWindowState = window.WindowState;

                ZALVIRIO.Configuration.Settings.ConfigurationManager.TrySaveSettings(ConfigurationSettings);
            }

                // The exit code given to Shutdown becomes the process exit code.
                Application.Current.Shutdown(errorCode);
        }

        private void DoneStorage()
        {
            SIM.ShutdownStorageContexts();
        }

        public void DoClosed(object sender, EventArgs e)
        {

        }
        #endregion



        #region Start System Information Model

        /// <summary>
        /// Plain accessor over `_SIM`; InitializeSystemInformationModel writes the field directly
        /// rather than through this setter.
        /// </summary>
        public SystemInformationModel SIM {
            get
            {
                return _SIM;
            }
            set
            {
                _SIM = value;
            }

        
        }




        /// <summary>
        /// Builds and loads the system information model. An empty or inaccessible metaspace folder
        /// throws NotSupportedException. An empty provider name or "FolderStorageProvider" selects
        /// legacy folder storage and may run a migration that ends the process. Any other name uses
        /// NextStorageProvider. The rest of the loading happens only when a root model
        /// configuration exists.
        /// </summary>
        public void InitializeSystemInformationModel(IConfigurationSettings configurationSettings)
        {
            SystemInformationModelConfiguration configuration = new SystemInformationModelConfiguration();
            configuration.RootModelConfiguration = new RootModelConfiguration();


            if (configurationSettings.MetaspaceFolder.Length == 0)
                throw new NotSupportedException("Non-file-based Metaspace is not supported, yet.");

            if (System.IO.Directory.Exists(configurationSettings.MetaspaceFolder))
            {

                // The provider name is compared case-sensitively; an empty or null name also means
                // legacy folder storage.
                if (string.IsNullOrEmpty(configurationSettings.StorageProvider) ||
                      configurationSettings.StorageProvider == "FolderStorageProvider")
                {
                    _legacyStorageMode = true;
                    (ParentWindow as dynamic).LegacyStorageModeEnabled = true;
                    configuration.RootModelConfiguration.StorageProvider =
                        new FolderStorageProvider(configurationSettings.MetaspaceFolder);

                    MigrationProvider migrationProvider = new MigrationProvider();
                    var upgradeSources = migrationProvider.IdentifySources(ConfigurationSettings.UserId);

                    // Migration is offered only when at least one source is owned by the user: the
                    // metaspace or a space. App spaces alone leave folder storage running.
                    int numberOfUserOwnedSources = upgradeSources.Count(a => a.Item2 == ModelKind.MetaSpace || a.Item2 == ModelKind.Space);
                    if (numberOfUserOwnedSources > 0)
                    {
                        // While this flag is set, Shutdown returns at once, so closing during the
                        // dialog cannot run the normal teardown.
                        _migrationInProgress = true;
                        var dialog = new MoveDataDialog(migrationProvider, upgradeSources);

                        // On success the provider name is switched and saved, so a later start
                        // reads the new provider, and the process exits with code 200.
                        if (dialog.ShowDialog().GetValueOrDefault())
                        {
                            ConfigurationSettings.StorageProvider = "NextStorageProvider";
                            ZALVIRIO.Configuration.Settings.ConfigurationManager.TrySaveSettings(ConfigurationSettings);

                            Application.Current.Shutdown(ExitCode_MigrateFromFolderStorage);
                            return;
                        }
                        else
                        {
                            // A false result that was not a cancel counts as failure and exits
                            // with 201. A cancel clears the flag and start-up continues on folder
                            // storage.
                            if (!dialog.MigrationCancelled)
                            {
                                Log.Error("Migration failed");
                                Application.Current.Shutdown(ExitCode_FailedMigrateFromFolderStorage);
                                return;
                            }

                        }
                        _migrationInProgress = false;
                    }


                }
                else
                {
                    configuration.RootModelConfiguration.StorageProvider =
                        new NextStorageProvider(configurationSettings.MetaspaceFolder);

                    var np = configuration.RootModelConfiguration.StorageProvider as NextStorageProvider;

                    // Both provider options are read from the concrete ConfigurationSettings type.
                    np.UseTerminalLogging = (ConfigurationSettings as ZALVIRIO.Configuration.Settings.ConfigurationSettings).OutputRedisLogToTerminal;
                    
                    np.NumberOfPingTriesDuringStartup = (ConfigurationSettings as ZALVIRIO.Configuration.Settings.ConfigurationSettings).NumberOfRedisPingTriesDuringStartup;
                 
                }
                
            }
            else
                throw new NotSupportedException("Something wrong with Metaspace folder: it is not accessible.");

            configuration.RootModelConfiguration.UID = configurationSettings.UserId;
            configuration.ConfigurationSettings = configurationSettings;

            configuration.Dispatcher = Dispatcher;

            // The model gets this control as both Owner and Frame.
            _SIM = new SystemInformationModel(configuration);
            _SIM.Owner = this;
            _SIM.Frame = this;

            (ParentWindow as dynamic).StartSplashWindow(_SIM);

            var rootModelConfig = _SIM.GetRootModelConfig();

            // With no root model configuration the model is constructed but nothing is loaded, no
            // callbacks are wired and no change handler is attached.
            if (rootModelConfig != null)
            {

                
                // Loading order: core init, app-space models, app manager, SAL subsystem, ontology
                // graph, then the custom ontology from the settings.
                _SIM.Init();


                _SIM.LoadAppSpaceModels();

                _SIM.InitializeAppManager();

                _SIM.InitSALSubsystem();

                _SIM.InitOntologyGraph();

                _SIM.InitCustomOntology(configurationSettings);




                // These delegates let the model open frame-owned views and dialogs without
                // referring to the frame's methods directly.
                _SIM.ShowEntitySemanticProperties = ShowEntitySemanticProperties;

                _SIM.ShowEntityInGraphView = ShowEntityInGraphView;

                _SIM.ShowEntitiesInGraphView = ShowEntitiesInGraphView;

                _SIM.ShowOntologyEditorForGivenKind = ShowOntologyEditorForGivenKind;

                _SIM.ShowDefaultZoomableSpaceWindow = ShowDefaultZoomableSpaceWindow;


                _SIM.CleanDefaultOntologyWindow = CleanDefaultOntologyWindow;

                _SIM.ShowEntityInZoomableSpace = DoNavigateToEntity;

                _SIM.ShowEditDescriptionForEntity = DoShowEditDescriptionForEntity;
                _SIM.ShowEditKeyDateForEntity = DoShowEditKeyDateForEntity;


                // The log compares the number of configured child models with `_SIM.Models.Count`
                // after loading, e.g. "Completed loading 12 of 14 available models in 3.2 secs".
                int total = rootModelConfig.ModelsConfigurations.Count;
                Log.Message(Log.Level.Debug, "Total # of child models: " + total.ToString());
                var start = DateTime.UtcNow;
                _SIM.LoadChildProjectSpaceModels();

                var end = DateTime.UtcNow;
                var duration = end - start;

                int loaded = _SIM.Models.Count;

                Log.Message(Log.Level.Debug, "Completed loading " + loaded.ToString() + " of " + total.ToString() + " available models in " + duration.TotalSeconds.ToString() + " secs");

                _SIM.SetLastChangedModelAsCurrent();

                // The handler is attached after all loading, so events raised while models load do
                // not reach it.
                _SIM.OnProjectSpaceChanged += new OnProjectSpaceChangedEventHandler(_SIM_OnProjectSpaceChanged);
            }


        }

        /// <summary>
        /// Opens a modal dialog prefilled with the description; only an OK result writes the new
        /// value and saves it with UpdateDescription.
        /// </summary>
        private void DoShowEditDescriptionForEntity(IEntity entity, Window ownerWindow)
        {
            EditDescriptionDialog dialog = new EditDescriptionDialog("Edit description");
            dialog.Value = entity.Description;
            dialog.Owner = ownerWindow;
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                entity.Description = dialog.Value;
                entity.SaveChanges(SemanticActionKinds.UpdateDescription);
            }
        }

        /// <summary>
        /// Same pattern for the Created date, saved with UpdateKeyDateInformation.
        /// </summary>
        private void DoShowEditKeyDateForEntity(IEntity entity, Window ownerWindow)
        {
            EditKeyDateDialog dialog = new EditKeyDateDialog("Edit date");
            dialog.Value = entity.Created;
            dialog.Owner = ownerWindow;
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                entity.Created = dialog.Value;
                entity.SaveChanges(SemanticActionKinds.UpdateKeyDateInformation);
            }
        }

        /// <summary>
        /// Publishes every live entity of each loaded model to the semantic pipeline under the
        /// kinds classification path, naming the model as the source.
        /// </summary>
        internal void InitializeKindSemanticProcessing()
        {
            _SIM.UpdateCurrentLoadingPhase("Waiting for Semantic Pipeline...");
            foreach (IModel loadedModel in _SIM.Models)
            {
                var entities = loadedModel.Entities.Where(e => e.IsLive);
                foreach (ZALVIRIO.Core.IEntity entity in entities)
                    _SIM.SemanticPipelineProcessor.Publish(entity, "/Classifications/Kinds/", "System Information Model");

            }
        }

        /// <summary>
        /// Only additions and removals refresh the unified list and search pane, and the refresh is
        /// marshalled onto the UI thread.
        /// </summary>
        void _SIM_OnProjectSpaceChanged(object sender, EntityEventArgs e)
        {

            if (e.Action == EntityAction.Add || e.Action == EntityAction.Remove)
            {
                Platform.InvokeInUI(new Action(() =>
                {
                    UpdateUnifiedListAndSearchPaneUserInterface();
                }));
            }

        }



        #endregion



        /// <summary>
        /// A missing current model shows an error and takes the fatal exit, which skips saving
        /// window geometry. With no current model configuration the UI navigates to the metaspace;
        /// otherwise it navigates to the current model's space entity.
        /// </summary>
        public void BindUIToCurrentModel()
        {
            using (new Log())
            {
                if (_SIM.CurrentModel == null)
                {
                    MessageBox.Show("Fatal error: Current Model not set", "Callavio Universe");
                    Shutdown(ExitCode_FatalError);
                    return;
                }

                if (_SIM.CurrentModelConfiguration == null)
                {
                    BeginNavigateToMetaspace();
                }
                else
                {
                    // The store path is logged only for folder-based providers.
                    if (_SIM.CurrentModelConfiguration.StorageProvider.IsFolderBased)
                    Log.Verbose("Binding to the current model: " + _SIM.CurrentModelConfiguration.StorageProvider.StorePath);

                    DoNavigateToSpace(_SIM.CurrentModel.SpaceEntity);
                }

            }


        }


        /// <summary>
        /// Makes the root model the frame's Model, records its Id as current in `_SIM`, then
        /// applies it to the UI. Nothing happens when there is no root model.
        /// </summary>
        public void BindUIToRootModel()
        {
            using (new Log())
            {
                if (_SIM.RootModel != null)
                {
                    Log.Verbose("Binding to the Root model: " + _SIM.RootModel.BaseFolder);

                    Model = _SIM.RootModel as Model;
                    _SIM.UpdateCurrentModel(Model.Id);

                    ModelApply();
                }
            }

        }

        public void UpdateCurrentModel( string newModelId)
        {
            using (new Log())
            {
                // Opened lists are cleared before the model switch so they do not carry over from
                // the previous model.
                ClearOpenedLists();

              
                _SIM.UpdateCurrentModel( newModelId);
            }
        }

        /// <summary>
        /// For a non-root model the title comes from the live Space entity in the root model whose
        /// Id matches Model.Id, with a placeholder when none is found. The root model gets a fixed
        /// title.
        /// </summary>
        private void UpdateCurrentModelTitle()
        {
            using (new Log())
            {
                if (Model != _SIM.RootModel)
                {
                    var thisModelAsSpaceEntity = _SIM.RootModel.Entities.Where(e => e.Kind == "DalviRia.Kinds.Space")
                                                                .Where(e => e.IsLive)
                                                                .Where(e => e.Id == Model.Id)
                                                                .FirstOrDefault();
                    var title = (thisModelAsSpaceEntity != null) ? thisModelAsSpaceEntity.Title : "? Unknown ?";

                    Model.Title = title;
                }
                else
                {
                    Model.Title = "Callavio Universe";
                }
            }

        }


        /// <summary>
        /// Does nothing when SelectedEntities is null. Otherwise SelectedIndex -1 also clears the
        /// list box's own selection.
        /// </summary>
        public void ClearEntitySelection()
        {
            if (SelectedEntities != null)
            {

                SelectedEntities.Clear();
                (lbCanvas as Selector).SelectedIndex = -1;
                SelectedItem = null;
            }
        }

        /// <summary>
        /// Opens the kind editor only for custom ontology kinds; built-in or app kinds are refused
        /// with a message. On OK a single old/new definition pair updates the ontology graph, and
        /// the custom ontologies are saved, with a message if saving fails.
        /// </summary>
        public void DoKindOpen(string targetKindFQN)
        {
            Kind kind;
            if (SystemInformationModel.Instance.TryGetKind(targetKindFQN, out kind))
            {
                if (!kind.IsCustomOntologyType)
                {
                    MessageBox.Show("Sorry but I can't allow you editing built-in or app-enabled Kinds" , "Callavio Universe");
                    return;
                }

                AddNewOrEditKindDialog dialog = new AddNewOrEditKindDialog(kind);
                bool? dialogResult = dialog.ShowDialog();
                if (dialogResult.Value)
                {
                    List<Tuple<AppEntityKindDefinition, AppEntityKindDefinition>> updatePairs = new List<Tuple<AppEntityKindDefinition, AppEntityKindDefinition>>();
                    updatePairs.Add(new Tuple<AppEntityKindDefinition, AppEntityKindDefinition>(kind.ToAppEntityKindDefinition(), dialog.Kind.ToAppEntityKindDefinition()));

                    SystemInformationModel.Instance.OntologyGraph.UpdateKinds(updatePairs);

                    var success = SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies();
                    if (success)
                    {
                        System.Collections.Generic.TreeNode<Kind> node = SystemInformationModel.Instance.OntologyGraph.KindsIndex[dialog.Kind];
                    }
                    else
                    {
                        MessageBox.Show("Sorry but I was unable to save your custom kind" , "Callavio Universe");
                    }
                }
            }



        }

        #region Telemetry

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Telemetry(Exception exception)
        {
            // With no telemetry manager every overload returns silently.
            if (_telemetryManager == null)
                return;

            _telemetryManager.TrackException(exception);
        }

        /// <summary>
        /// Suppresses back-to-back repeats of MouseMove, KeyUp and KeyDown using lastInput.
        /// MouseMove, MouseMove, KeyDown, MouseMove sends three events. Other kinds leave lastInput
        /// alone, so MouseMove, AppShutdown, MouseMove sends only the first two.
        /// </summary>
        public void Telemetry(OperationKind kind, string text = "")
        {

            if (_telemetryManager == null)
                return;

            if (kind == OperationKind.MouseMove)
            {
                if (kind != lastInput)
                    lastInput = OperationKind.MouseMove;
                else
                    return;
            }

            if (kind == OperationKind.KeyUp)
            {
                if (kind != lastInput)
                    lastInput = OperationKind.KeyUp;
                else
                    return;
            }


            if (kind == OperationKind.KeyDown)
            {
                if (kind != lastInput)
                    lastInput = OperationKind.KeyDown;
                else
                    return;
            }



            Telemetry(kind.ToString(), text);
           
        }

        public void Telemetry(SemanticActionKinds kind, string text = "")
        {
            if (_telemetryManager == null)
                return;

                Telemetry(kind.ToString(), text);
        }

        /// <summary>
        /// Sends "Kind: text". With the default text this is "AppShutdown: ". This helper does not
        /// check for a null manager; the public overloads do that first.
        /// </summary>
        void Telemetry(string operationKind, string text = "")
        {
            _telemetryManager.TrackEvent(operationKind + ": " + text);
        }
        #endregion

    }
}
