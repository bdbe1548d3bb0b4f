/*
 * Builds the main canvas control in stages, later starts its heavier services, and sends stop
 * signals to them at shutdown. The parameterless constructor creates the XAML tree and hooks frame
 * rendering. It then sets up commands, the platform layer, dialogs and notifications, writing each
 * stage's duration to the debug output. The settings-and-telemetry constructor chains to it and
 * then stores the configuration. DoFinallyLoaded reads that configuration to start the thumbnail
 * provider, system information model, search indexer and panes, then raises OnFinallyLoaded.
 * FinishLoading binds the UI and menus, and the Done* helpers send stop signals to the model's
 * services. _timeFormCreated and _timeFormCreationDone carry the timing points between the
 * constructors and DoFinallyLoaded.
 */
using Microsoft.ApplicationInsights;
using QuikGraph;
using Syncfusion.Windows.Controls.Navigation;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Dialogs;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ZALVIRIO.Collections.ObjectModel;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Telemetry;
using System.Windows.Ink;


namespace ZALVIRIO.WPF
{
    /// <summary>
    /// Interaction logic for Frame.xaml
    /// </summary>
    public partial class Frame : UserControl, IFrame
    {
        /// <summary>
        /// Set to DoEntityRename by InitializeDialogs during construction; it is a public field, so
        /// a caller may replace it afterwards.
        /// </summary>
        public Action<IEntity> OnEntityRename = null;
        RulesAndAlertsSettingsDialog _raasd = new RulesAndAlertsSettingsDialog();

        public Action<Model, IEntity, Point> OnAddWebPage = null;
        public Action OnDoFind = null;
        public Action OnHidePanes = null;
        public Action<string> OnNavigateToSpace = null;
        public Action<bool> OnIsBusyChanged = null;

        IEntity lastClicked = null;
        IEntity lastMoved = null;
        List<IEntity> lastSelected = new List<IEntity>();

        bool IsResizeOperationInProgress = false;

        /// <summary>
        /// Starting at DateTime.MinValue makes any elapsed time measured against it huge until a
        /// real click time is stored.
        /// </summary>
        DateTime LastClickTime = DateTime.MinValue;
        FrameworkElement MouseDownOriginalSource = null;
        bool isMouseMoveCanvas = false;
        bool isMouseMoveObject = false;
        bool UseMouse = true;

        DateTime LastTouchTime = DateTime.MinValue;
        bool isTouchMoveCanvas = false;
        bool isTouchMoveObject = false;
        int numTouchPoints = 0;
        double TouchZoomDist = 0;
        double TouchZoomScale = 0;
        TouchPoint Primary = null;
        int TouchZoomLastFrame = 0;

        DateTimeToHumanizedTimeConverter _dateTimeToHumanizedTimeConverter = new DateTimeToHumanizedTimeConverter();
        ItemTitleToFirstLetterUpperCaseConverter _itemTitleToFirstLetterUpperCaseConverter = new ItemTitleToFirstLetterUpperCaseConverter();

        double _scaleTo = 1;
        Point _offsetTo = new Point();
        public Action OnAnimationEnded = null;

        bool zoomOut = false;
        double zoomOut_Scale = 0;
        Point zoomOut_Offset = new Point();

        public Action<IEntity> OnEntityDoubleClick = null;

        public IEntity MenuEntity = null;
        public Point MenuPos = new Point();
        public bool MenuVisible = false;
        IEntity _selectedSpace = null;
        public List<IEntity> MenuSelection = new List<IEntity>();

        bool _appBoundSourceSpaceViewPaneVisible = false;
        bool _appsPaneVisible = false;
        ResourceDictionary zuTheme = new ResourceDictionary();

        bool _calendarPaneVisible = false;
        bool _emailsPaneVisible = false;
        bool _graphsPaneVisible = false;

        public Action<string> OnNewSpaceDetected = null;

        ListBoxItem touchedListViewItem = null;
        private bool _isMinimapScrolling = false;

        public ObservableCollection<ZALVIRIO.Core.Notification> Notifications = new ObservableCollection<ZALVIRIO.Core.Notification>();

        public Action<string, string, string, string> OnNotificationAdded = null;
        System.Action<int> RefreshAutoUpdateProgress = null;
        Squirrel.UpdateInfo availableUpdate = null;
        bool isUpdateExeAvailable = false;
        bool IsCheckOrUpdateInProgress = false;

        bool _userAccountPaneVisible = false;
        bool _hamburgerPaneVisible = false;

        public double ZoomMin = 0.01;
        public double ZoomMax = 10;

        public int MaxSearchResults = 50;

        public ZoomableCanvas CanvasControl = null;
        public ZoomableCanvas ShadowControl = null;

        public int TouchMinFrames = 2;
        public int TouchHoldDiff = 10;
        public double TouchHoldMaxTime = 1.000;
        public double TouchDoubleClickMaxTime = 0.750;
        public double TouchDisableMouseTime = 1.000;
        public bool LogEntityChanges = false;

        public int EntityDefaultWidth = 100;
        public Action OnSelectionChanged = null;

        public IEntity SelectedItem = null;

        DrawingAttributes _inkDA = new DrawingAttributes();
        List<Point> _selectionShapePoints = new List<Point>();
        Point _selectedItemsCenterPoint = new Point();
        bool _settingsPaneVisible = false;
        private TelemetryClient _telemetryManager = null;
        OperationKind lastInput = OperationKind.Undefined;
        IEntity CenteredVisualCluster = null;
        private double _zoomCoefficient = 1.04;
        public Action OnFinallyLoaded = null;

        /// <summary>
        /// Counts every rendering callback since the last ResetFPS; UpdateFPS increments it.
        /// </summary>
        int _frameCounter = 0;
        /// <summary>
        /// Value of _frameCounter at the end of the previous one-second window, so the difference
        /// is the frame count for the current window.
        /// </summary>
        int _frameCounterLast = 0;
        /// <summary>
        /// Runs from the first rendered frame and feeds the long-run average FPS_All.
        /// </summary>
        Stopwatch _frameStopwatch = new Stopwatch();
        /// <summary>
        /// Restarted after each window of at least one second and feeds the recent rate FPS.
        /// </summary>
        Stopwatch _frameStopwatch2 = new Stopwatch();

        public double FPS = 0;
        public double FPS_All = 0;

        List<ListEditor> OpenLists = new List<ListEditor>();

        bool IsFinallyLoaded = false;


        public Frame()
        {
            // Created only when not already set, so an existing collection is kept rather than
            // replaced.
            if(SelectedAppSources == null) {
                InitSelectedAppSources();
            }

            Self = this;

            // Start point for the per-stage debug timings and for the total boot time that
            // DoFinallyLoaded stores in SIM.BootTime.
            _timeFormCreated = DateTime.UtcNow;
            System.Diagnostics.Debug.WriteLine("Form created at: " + _timeFormCreated.ToString());

            // FPS
            CompositionTarget.Rendering += UpdateFPS;

            //InitializeComponent happens before Load event and constructor.
            //might also happen after them, but in our case, it has to be before
            ConfigurationSettings = null;
            // ConnectLayout and every later step refer to named XAML elements, so they can only
            // run after InitializeComponent has created them.
            InitializeComponent();
            ConnectLayout();

            // Each stage measures from the end of the previous one, so the printed values are
            // per-stage durations, not running totals.
            TimeSpan SpanSoFar;

            DateTime Step1Done = DateTime.UtcNow;
            SpanSoFar = Step1Done - _timeFormCreated;
            System.Diagnostics.Debug.WriteLine("Form components created in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

            InitCommands();

            DateTime Step2Done = DateTime.UtcNow;
            SpanSoFar = Step2Done - Step1Done;
            System.Diagnostics.Debug.WriteLine("Commands initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

            PlatformWpf.Init(this);

            DateTime Step3Done = DateTime.UtcNow;
            SpanSoFar = Step3Done - Step2Done;
            System.Diagnostics.Debug.WriteLine("Platform initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

            DateTime Step4Done = DateTime.UtcNow;
            SpanSoFar = Step4Done - Step3Done;
            System.Diagnostics.Debug.WriteLine("Web Page Analysis Provider initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

            InitializeDialogs();

            DateTime Step5Done = DateTime.UtcNow;
            SpanSoFar = Step5Done - Step4Done;
            System.Diagnostics.Debug.WriteLine("Dialogs initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

            InitNotifications();
            // Marks the end of base construction; the second constructor measures from here and
            // then moves the mark forward for DoFinallyLoaded.
            _timeFormCreationDone = DateTime.UtcNow;
            SpanSoFar = _timeFormCreationDone - Step5Done;
            System.Diagnostics.Debug.WriteLine("Notifications initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");
        }

        /// <summary>
        /// Creates the provider, initializes it from the settings and then registers it with
        /// ThumbnailProviderFactory. DoneThumbnailProvider later checks that registration through
        /// ThumbnailProviderFactory.Instance. The settings are null when the frame was built only
        /// with the parameterless constructor, because that constructor resets
        /// ConfigurationSettings.
        /// </summary>
        void InitializeThumbnailProvider(IConfigurationSettings settings)
        {
            var thumbnailProvider = new ThumbnailProvider();
            thumbnailProvider.Initialize(settings);

            ThumbnailProviderFactory.Initialize(thumbnailProvider);
        }

        /// <summary>
        /// Chaining to this() runs the whole base setup first, including the reset of
        /// ConfigurationSettings to null, and only then stores the given settings. RootFolder is
        /// assigned only when settings are supplied. Any exception is logged and not rethrown, so
        /// the frame is still constructed.
        /// </summary>
        public Frame(IConfigurationSettings configurationSettings, TelemetryClient tc)
            : this()
        {
            ConfigurationSettings = configurationSettings;

            // Telemetry
            _telemetryManager = tc;

            try
            {
                if (ConfigurationSettings != null)
                {
                    RootFolder = ConfigurationSettings.MetaspaceFolder;

                    DateTime Step1Done = DateTime.UtcNow;
                    var SpanSoFar = Step1Done - _timeFormCreationDone;
                    System.Diagnostics.Debug.WriteLine("Telemetry initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");
                    // Moving the mark here makes DoFinallyLoaded's first span start after this
                    // constructor rather than after the base one.
                    _timeFormCreationDone = DateTime.UtcNow;
                }
            }
            catch (Exception ex) { ZALVIRIO.Log.Exception(ex); }
        }

        /// <summary>
        /// Zeroes both counters and stops and resets both stopwatches. On the next rendering
        /// callback _frameCounter is 0 again, so UpdateFPS restarts the stopwatches and measurement
        /// begins afresh.
        /// </summary>
        public void ResetFPS()
        {
            FPS = 0;
            FPS_All = 0;
            _frameCounter = 0;
            _frameCounterLast = 0;
            _frameStopwatch.Reset();
            _frameStopwatch2.Reset();
        }

        /// <summary>
        /// Runs on every WPF rendering pass. The first call sees _frameCounter at 0 because of the
        /// post-increment, so it starts both stopwatches. FPS_All is frames divided by total time,
        /// guarded by time &gt; 0 to avoid dividing by zero on that first call. FPS is updated once
        /// per window of at least a second. Example: 120 frames at 1.0 s give FPS 120; if the count
        /// reaches 250 when time2 is 1.02 s, FPS becomes (250 − 120) / 1.02 ≈ 127.5.
        /// </summary>
        private void UpdateFPS(object sender, EventArgs e)
        {
            // With _useRendering set, the minimap is redrawn on each rendering pass, so its
            // refresh rate follows the display's frame rate.
            if(_useRendering) DrawMinimap();
            if (_frameCounter++ == 0)
            {
                _frameStopwatch.Start();
                _frameStopwatch2.Start();
            }

            double time = _frameStopwatch.Elapsed.TotalSeconds;
            double time2 = _frameStopwatch2.Elapsed.TotalSeconds;

            if (time > 0)
            {
                this.FPS_All = _frameCounter / time;
            }

            if(time2 >= 1)
            {
                this.FPS = (_frameCounter - _frameCounterLast) / time2;
                _frameCounterLast = _frameCounter;
                _frameStopwatch2.Restart();
            }
        }

        /// <summary>
        /// Assigns only the rename callback; the rules-and-alerts dialog in _raasd is already
        /// created by its field initializer.
        /// </summary>
        void InitializeDialogs()
        {
            OnEntityRename = new Action<IEntity>(DoEntityRename);
        }

        /// <summary>
        /// Runs the second loading phase inside a ZALVIRIO.Log scope, which is disposed on both the
        /// early return and the normal end. The order matters: the thumbnail provider and system
        /// information model start before the search indexer, the apps and graphs panes, and the
        /// configuration-driven visibility. When SIM is still null, none of those later steps run
        /// and OnFinallyLoaded is not raised.
        /// </summary>
        private void DoFinallyLoaded()
        {
            using (new ZALVIRIO.Log())
            {
                TimeSpan SpanSoFar;

                DateTime Step0Done = DateTime.UtcNow;
                SpanSoFar = Step0Done - _timeFormCreationDone;
                System.Diagnostics.Debug.WriteLine("Form finally loaded in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                InitNavigationBar();
                InitEntityDetailsPane();

                DateTime Step1Done = DateTime.UtcNow;
                SpanSoFar = Step1Done - Step0Done;
                System.Diagnostics.Debug.WriteLine("Unified Lists and Search pane initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                InitMinimap();

                DateTime Step2Done = DateTime.UtcNow;
                SpanSoFar = Step2Done - Step1Done;
                System.Diagnostics.Debug.WriteLine("Minimap initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                InitializeLassoSelection();

                DateTime Step4Done = DateTime.UtcNow;
                SpanSoFar = Step4Done - Step2Done;
                System.Diagnostics.Debug.WriteLine("Lasso Selection initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                InitializeThumbnailProvider(ConfigurationSettings);

                DateTime Step7Done = DateTime.UtcNow;
                SpanSoFar = Step7Done - Step4Done;
                System.Diagnostics.Debug.WriteLine("Thumbnail Cache initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                InitializeSystemInformationModel(ConfigurationSettings);
                // A start that ends in a data migration exits before the model is made.
                if (SIM == null) return;

                DateTime Step9Done = DateTime.UtcNow;
                SpanSoFar = Step9Done - Step7Done;
                System.Diagnostics.Debug.WriteLine("System Information Model initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                // The indexer is started only after the model exists, because the early return
                // above skips it otherwise.
                InitFullTextSearchIndexer();

                DateTime Step11Done = DateTime.UtcNow;
                SpanSoFar = Step11Done - Step9Done;
                System.Diagnostics.Debug.WriteLine("Full-Text Search Indexer initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                applicationsPanel.Visibility = Visibility.Visible;
                InitAppsPane();
                InitWelcomeScreen();

                DateTime Step14Done = DateTime.UtcNow;
                SpanSoFar = Step14Done - Step11Done;
                System.Diagnostics.Debug.WriteLine("Apps Pane initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                InitGraphsPane();

                UpdateMinimapVisibility();

                DateTime Step17Done = DateTime.UtcNow;
                SpanSoFar = Step17Done - Step14Done;
                System.Diagnostics.Debug.WriteLine("Minimap visibility updated in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                Version versionInfo = Assembly.GetEntryAssembly().GetName().Version;
                productVersionTextBlock.Text = "Version " + versionInfo.Major.ToString() + "." + versionInfo.Minor.ToString() + "." + versionInfo.Revision.ToString();

                //VERSION UI:
                if (!ConfigurationSettings.ShowRulesAlerts)
                    rulesAndAlertsButton.Visibility = Visibility.Collapsed;

                // Settings only collapse the rules-and-alerts and people buttons here, never show
                // them, while openProjectHeartBeatApp is set explicitly in both cases.
                if (!ConfigurationSettings.ShowPeople)
                {
                    peopleButton.Visibility = Visibility.Collapsed;
                }

                if (!ConfigurationSettings.ShowViewsPane)
                {
                    openProjectHeartBeatApp.Visibility = Visibility.Collapsed;
                }
                else
                {
                    openProjectHeartBeatApp.Visibility = Visibility.Visible;
                }

                DateTime Step20Done = DateTime.UtcNow;
                SpanSoFar = Step20Done - Step17Done;
                System.Diagnostics.Debug.WriteLine("UI layout initialized from Configuration Settings in: " + SpanSoFar.TotalSeconds.ToString() + " sec");


                // Total span from the start of the parameterless constructor to this point,
                // including any wait between construction and this call; stored in seconds as
                // SIM.BootTime.
                DateTime StepDone = DateTime.UtcNow;
                SpanSoFar = StepDone - _timeFormCreated;
                System.Diagnostics.Debug.WriteLine("Finally loaded in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

                double boot_time = SpanSoFar.TotalSeconds;

                if(this.SIM != null)
                {
                    this.SIM.BootTime = boot_time;
                }

                // Raised last, after the model, indexer, panes and version text are ready.
                if (OnFinallyLoaded != null) OnFinallyLoaded();
            }
        }   
        
        /// <summary>
        /// Links the details panel to this frame and its parent window and marks it as used in the
        /// spatial view. It subscribes LbCanvas_SelectionChanged so that selection changes on the
        /// canvas list reach the frame's handler.
        /// </summary>
        void InitEntityDetailsPane()
        {
            entityDetailsPanel.Frame = this;
            entityDetailsPanel.ParentWindow = this.ParentWindow;
            entityDetailsPanel.ParentViewKind = InformationViewKinds.SpatialView;

            //Entity details
            lbCanvas.SelectionChanged += LbCanvas_SelectionChanged;
        }

        /// <summary>
        /// Binds the UI to the current model before the quick preview, search and menus that
        /// follow. It then gives the canvas keyboard focus, points the search pane at DoSearch and
        /// adjusts the menus.
        /// </summary>
        public void FinishLoading()
        {
            BindUIToCurrentModel();

            DateTime Step15Done = DateTime.UtcNow;
            DateTime Step16Done = DateTime.UtcNow;
            var SpanSoFar = Step16Done - Step15Done;
            System.Diagnostics.Debug.WriteLine("Welcome Screen initialized in: " + SpanSoFar.TotalSeconds.ToString() + " sec");

            InitializeQuickPreview();
            lbCanvas.Focus();
            // Plain assignment, so it replaces any OnSearch handler set earlier.
            searchPane.OnSearch = DoSearch;

            // The menu switch depends on the radial menu items having been captured by their
            // Loaded handlers; if they have not loaded yet, InitMenus changes nothing.
            InitMenus();
        }

        /// <summary>
        /// Stores the radial menu item that raised Loaded, or null if the sender is not an
        /// SfRadialMenuItem; InitMenus reads this field.
        /// </summary>
        public void emptySpaceInMenuSpace_Loaded(object sender, RoutedEventArgs e)
        {
            emptySpaceInMenuSpace = sender as SfRadialMenuItem;
        }

        /// <summary>
        /// Same capture pattern for the second radial item used by InitMenus.
        /// </summary>
        public void energyNetworkSystemMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            energyNetworkSystemMenuItem = sender as SfRadialMenuItem;
        }

        /// <summary>
        /// The switch applies only when an app with the listed id is registered and both menu items
        /// have been captured; otherwise the visibility set in XAML stays as it is.
        /// </summary>
        void InitMenus()
        {
            // Switch menus if EnergyApp is present:
            if(ZALVIRIO.Core.Apps.AppManager.Instance.Apps.Any(a => a.Id == Guid.Parse("79FF6A8D-C619-4D66-B167-8347F9E5E1DA")))
            {
                if (energyNetworkSystemMenuItem == null) return;
                if (emptySpaceInMenuSpace == null) return;
                emptySpaceInMenuSpace.Visibility = Visibility.Collapsed;
                energyNetworkSystemMenuItem.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Telemetry is sent only when results are shown. With results, the relevance tab replaces
        /// the activity tab and is selected. Without results, the activity tab returns, the
        /// relevance tab is hidden and the date tab is selected, not the activity tab.
        /// </summary>
        private void DoSearch(bool searchResultsShown, string query)
        {
            if (searchResultsShown) this.Telemetry(OperationKind.Search, query);

            if (searchResultsShown)
            {
                scrollByActivityTabItem.Visibility = Visibility.Collapsed;
                scrollByRelevanceTabItem.Visibility = Visibility.Visible;
                scrollByRelevanceTabItem.IsSelected = true;
            }
            else
            {
                scrollByActivityTabItem.Visibility = Visibility.Visible;
                scrollByRelevanceTabItem.Visibility = Visibility.Collapsed;
                scrollByDateTabItem.IsSelected = true;
            }
        }
        
        /// <summary>
        /// Each Done* helper forwards a stop request to the model and logs that the signal was
        /// sent; it does not wait for the service to finish.
        /// </summary>
        private void DoneInformationProcessors()
        {
            SIM.ShutdownInformationProcessors();
            ZALVIRIO.Log.Info("Information Processors: Stop signal sent.");
        }

        private void DoneApps()
        {
            SIM.ShutdownApps();
            ZALVIRIO.Log.Info("Apps: Stop signal sent.");
        }

        /// <summary>
        /// Only logs when no provider is registered; when one exists, nothing is done here.
        /// </summary>
        private void DoneThumbnailProvider()
        {
            if (ThumbnailProviderFactory.Instance == null){
                ZALVIRIO.Log.Info("Entity Thumbnail Cache: Instance is unavailable.");
            }
        }

        private void DoneScheduledTasks()
        {
            _SIM.StopScheduledTasksExecution();
            ZALVIRIO.Log.Info("Scheduled Tasks: Stop signal sent.");
        }

        private void DoneSearch()
        {
            _SIM.StopFullTextSearchIndexer();
            ZALVIRIO.Log.Info("Full-Text Search Indexer: Stop signal sent.");
        }

        /// <summary>
        /// Passes the same sender and arguments to DoClosed, so it can be attached directly as an
        /// event handler.
        /// </summary>
        public void Close(object sender, EventArgs e)
        {
            DoClosed(sender, e);
        }

        /// <summary>
        /// Marking the event handled suppresses WPF's default boundary feedback, which moves the
        /// hosting window when a manipulation goes past the canvas edge.
        /// </summary>
        void lbCanvas_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            //Prevent MainWindow from resizing, when the mouse is near the window border
            //https://stackoverflow.com/questions/36823587/preventing-resizing-window-when-mouse-move-to-edge-of-window
            // hack to prevent window from detecting mouse move at window's edge
            e.Handled = true;
        }

        /// <summary>
        /// The full drag arguments go to DoDrop, which reads the dropped data and position.
        /// </summary>
        void lbCanvas_Drop(object sender, DragEventArgs e)
        {
            DoDrop(e);
        }

        /// <summary>
        /// Hides the minimap, shows the button that brings it back and turns off the
        /// navigation-pane toggle so both controls agree. It then saves ShowMinimap = false so the
        /// choice persists.
        /// </summary>
        private void ToggleViewFinderButton_Click(object sender, RoutedEventArgs e)
        {
            ShowViewFinder.Visibility = Visibility.Visible;
            minimapPaneArea.Visibility = Visibility.Hidden;
            ConfigurationSettings.ShowMinimap = false;
            showMinimapInNavPane.IsOn = false;

            ConfigurationManager.TrySaveSettings(ConfigurationSettings);
        }

        /// <summary>
        /// Reverse of ToggleViewFinderButton_Click. The setting is saved before the restore button
        /// is hidden, so the saved state matches even though the button changes last.
        /// </summary>
        private void ShowViewFinder_Click(object sender, RoutedEventArgs e)
        {
            minimapPaneArea.Visibility = Visibility.Visible;
            ConfigurationSettings.ShowMinimap = true;
            showMinimapInNavPane.IsOn = true;

            ConfigurationManager.TrySaveSettings(ConfigurationSettings);

            ShowViewFinder.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The _notificationsPaneVisible flag, not the pane's actual visibility, decides which way
        /// the click acts. Other code that shows or hides the pane must update the flag, or the
        /// next click will do the same thing again.
        /// </summary>
        private void buttonNotifications_Click(object sender, RoutedEventArgs e)
        {
            if(!_notificationsPaneVisible)
            {
                ShowNotificationsPane();
                _notificationsPaneVisible = true;
            } else
            {
                HideNotificationsPane();
                _notificationsPaneVisible = false;
            }
        }
    }
}
