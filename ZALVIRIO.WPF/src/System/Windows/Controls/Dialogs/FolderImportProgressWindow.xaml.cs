/*
 * Shows the progress of importing every file under a folder tree, with the import running on a
 * BackgroundWorker while this window reports counts, percent, rate and the current file name.
 * PrepareForImport must run before the window loads. It wires up the worker and packs the folder,
 * entity, root folder, account, position and window into a tuple, which the Loaded handler passes
 * to RunWorkerAsync. DoWork creates one entity per file through Self and reports after each file.
 * ProgressChanged starts a 100 ms timer on the first report and refreshes the labels and the rate
 * graph. When the worker completes, the timer is stopped and the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Timer = System.Timers.Timer;
using ZALVIRIO;
using ZALVIRIO.Core;
using ZALVIRIO.WPF;
using ZALVIRIO.Configuration.Settings;
using System.Threading;

namespace System.Windows.Controls.Dialogs
{
    /// <summary>
    /// Interaction logic for FolderImportProgressWindow.xaml
    /// </summary>
    public partial class FolderImportProgressWindow : Window
    {
        /// <summary>
        /// Window message and hit-test code passed to SendMessage, so that a press on the custom
        /// title area is handled as a press on the caption and the system drags the window.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [System.Runtime.InteropServices.DllImport("user32.dll")]

        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [System.Runtime.InteropServices.DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();

        private BackgroundWorker importFilesWorker;
        /// <summary>
        /// Worker arguments, built in PrepareForImport and read back by position in
        /// importFilesWorker_DoWork: folder path, parent entity, app root folder, account,
        /// placement rect and the progress window. Item3 is the root folder and Item4 the account,
        /// which is the reverse of the order of PrepareForImport's parameters.
        /// </summary>
        private Tuple<string, IEntity, string, IAppAccount, Rect, FolderImportProgressWindow> importDataContext;
        private WindowInteropHelper _winHelper;

        /// <summary>
        /// Sets the graph maximum from TotalItemsNumber, so TotalItemsNumber must be assigned
        /// first; DoWork does both in one UI call once the file list is known.
        /// </summary>
        public void PrepareData()
        {
            this.importRateGraph.Maximum = (this.TotalItemsNumber);
        }

        public ZALVIRIO.WPF.Frame Self { get; internal set; }

        #region rate graph update 

        System.Windows.Application App { get; set; }

        private double lastValue = 0.0;
        /// <summary>
        /// Set when the window object is created, so every rate and elapsed time below is measured
        /// from construction, not from Start or from the first file.
        /// </summary>
        private DateTime startTime = DateTime.Now;

        // Kept in a field, so the timer lives as long as the window.
        private Timer _timer;

        /// <summary>
        /// Creates and starts the 100 ms refresh timer; it is called from the first progress
        /// report, guarded by IsStarted.
        /// </summary>
        public void Start()
        {
            _timer = new Timer(100.0);
            _timer.Elapsed += timer_Elapsed;
            _timer.Start();
            IsStarted = true;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread by default, so the graph
        /// update is handed to Platform.InvokeInUI. The rate is Value divided by elapsed
        /// milliseconds, times 10: Value 50 after 5000 ms gives 50 / 5000 * 10 = 0.1. Exceptions
        /// are caught and ignored, so a failing tick leaves the display as it was.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var elapsedTime = DateTime.Now - this.startTime;
                double rate = this.Value / elapsedTime.TotalMilliseconds * 10;

                ZALVIRIO.Log.Info("# complete: " + this.Value.ToString() + "; rate: " + rate.ToString() + "; elapsed time: " + elapsedTime.TotalSeconds.ToString(), new object[] { });

                Platform.InvokeInUI(() =>
                {
                    this.importRateGraph.Value = this.Value;
                    this.importRateGraph.Rate = rate;
                    this.importRateGraph.Caption = rate.ToString("N") + " items/sec";
                });
            }
            catch { }
        }

        #endregion

        #region properties
        /// <summary>
        /// Read by the timer tick as the completed count.
        /// </summary>
        public double Value { get; set; }
        public string CurrentItem
        {
            set
            {
                currentItemNameTextBlock.Text = "Name: " + value;
            }
        }
        public int RemainingItemsNumber
        {
            set
            {
               
                itemsRemainingTextBlock.Text = "Items remaining: " + value.ToString();
            }
        }
        /// <summary>
        /// Write-only. The text includes TotalItemsNumber, so that must be set before this one, as
        /// importFilesWorker_ProgressChanged does.
        /// </summary>
        public string ImportDataSource
        {
            set
            {

                importingTextBlock.Text = "Importing " + this.TotalItemsNumber.ToString() +" items from " + value +" to DalviRia";
            }
        }
        public int TotalItemsNumber { get; set; }
        public bool IsStarted { get;  internal set; }
        #endregion

        public FolderImportProgressWindow()
        {
            InitializeComponent();

            this.Loaded += FolderImportProgressWindow_Loaded;
        }

        /// <summary>
        /// Must be called before the window is shown, because the Loaded handler starts
        /// importFilesWorker, which is created here. The owner is set, and the window centered on
        /// it, only when the frame has a parent window. The frame becomes Self, which DoWork uses
        /// to create entities.
        /// </summary>
        public void PrepareForImport(ZALVIRIO.WPF.Frame frame, string fullFolderPath, IEntity ent, IAppAccount account, string appRootFolder, Rect pos, FolderImportProgressWindow importProgressWindow)
        {
            Self = frame;

            if (frame.ParentWindow != null)
            {
                this.Owner = frame.ParentWindow;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            importFilesWorker = new BackgroundWorker();
            importFilesWorker.DoWork += importFilesWorker_DoWork;
            importFilesWorker.ProgressChanged += importFilesWorker_ProgressChanged;
            importFilesWorker.RunWorkerCompleted += importFilesWorker_RunWorkerCompleted;
            importFilesWorker.WorkerReportsProgress = true;

            
            importDataContext =
            new Tuple<string, IEntity, string, IAppAccount, Rect, FolderImportProgressWindow>
            (fullFolderPath, ent, appRootFolder, account, pos, importProgressWindow);
        }

        /// <summary>
        /// Starts the import as soon as the window has loaded, using the tuple built by
        /// PrepareForImport.
        /// </summary>
        void FolderImportProgressWindow_Loaded(object sender, RoutedEventArgs e) {

            importFilesWorker.RunWorkerAsync(importDataContext);
        
        }

        /// <summary>
        /// Percent is truncated: 37 of 200 gives (int)(100 * 37.0 / 200) = 18. rate uses the same
        /// formula as the timer tick, but the caption shows actualRate, which is ten times rate: 50
        /// items after 5000 ms gives rate 0.1 and a caption value of 1. Values are computed on the
        /// calling thread and the controls are set in one InvokeInUI call; exceptions are ignored.
        /// </summary>
        public void UpdateProgress(int countProcessed, string fileTitle)
        {
            try
            {
                var elapsedTime = DateTime.Now - this.startTime;
                int percentComplete = (int)(100 * ((double)countProcessed) / this.TotalItemsNumber);
                double rate = countProcessed / elapsedTime.TotalMilliseconds * 10;
                double actualRate = rate * 10;

                Platform.InvokeInUI(() =>
                {
                    this.percentCompleteTextBlock.Text = percentComplete.ToString() + "% complete";
                    this.windowTitle.Text = percentComplete.ToString() + "% COMPLETE";
                    this.Title = percentComplete.ToString() + "% complete";
                    
                    this.importRateGraph.Value = countProcessed;

                    this.importRateGraph.Rate = rate;
                    this.importRateGraph.Caption = actualRate.ToString("N") + " items/sec";
                
                    this.currentItemNameTextBlock.Text = "Name: " + fileTitle;
                    this.timeRemainingTextBlock.Text =  "Time elapsed: " + elapsedTime.ToReadableString();

                });
            }
            catch (Exception ex) { }
        }

        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

      

        /// <summary>
        /// Closing is refused while the import runs; the window closes itself in
        /// importFilesWorker_RunWorkerCompleted.
        /// </summary>
        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Can't stop, import process in progress.");
        }

        /// <summary>
        /// Drags the window from its title area by releasing mouse capture and sending a caption
        /// press to the handle; it does nothing while _winHelper is null.
        /// </summary>
        private void windowIconAndTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_winHelper != null)
            {
                IntPtr handle = _winHelper.Handle;
                    IntPtr handle2 = _winHelper.Handle;

                    // Workaround for draging the window
                    ReleaseCapture();
                    SendMessage(handle2, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        /// <summary>
        /// Touch version of the drag: it releases touch captures instead of mouse capture, then
        /// sends the same caption press.
        /// </summary>
        private void windowIconAndTitle_TouchDown(object sender, TouchEventArgs e)
        {
            if (_winHelper != null)
            {
                IntPtr handle = _winHelper.Handle;
                    IntPtr handle2 = _winHelper.Handle;

                    this.ReleaseAllTouchCaptures();

                    // Workaround for draging the window
                    SendMessage(handle2, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        #region background worker methods

        /// <summary>
        /// Runs on the worker thread at below-normal priority. All file paths in every subdirectory
        /// are collected first, so the total is known before the first report. Each file becomes an
        /// entity through Self.AddEntityForLinkToFile. A null result marks the file as skipped, and
        /// an exception is logged while the loop goes on. Either way the counters advance and one
        /// progress report is sent, so there is one report per file.
        /// </summary>
        private void importFilesWorker_DoWork(object sender, DoWorkEventArgs e) {

            Thread.Sleep(10);

            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

            Tuple<string, IEntity, string, IAppAccount, Rect, FolderImportProgressWindow> arg = e.Argument as
            Tuple<string, IEntity, string, IAppAccount, Rect, FolderImportProgressWindow>;

            
            string fullFolderPath = arg.Item1;
            IEntity ent = arg.Item2;
            string appRootFolder = arg.Item3;
            string accountName = arg.Item4.AccountTitle;
            IAppAccount appAccount = arg.Item4;
            Rect pos = arg.Item5;
            FolderImportProgressWindow importProgressWindow = arg.Item6;

            BackgroundWorker worker = sender as BackgroundWorker;

                List<string> files = System.IO.Directory.EnumerateFiles(fullFolderPath, "*", SearchOption.AllDirectories).ToList();
                List<IEntity> importedEntities = new List<IEntity>();

                int countProcessed = 0;
                int remaining = files.Count;

            Platform.InvokeInUI(() => { importProgressWindow.TotalItemsNumber = remaining; importProgressWindow.PrepareData(); });

                foreach (var path in files)
                {
                    string fileTitle = Path.GetFileNameWithoutExtension(path);
                    string relativePath = string.Empty;
                    // A rooted path is kept whole only when there is no app root folder; otherwise
                    // it is made relative to appRootFolder.
                    if (System.IO.Path.IsPathRooted(path) && string.IsNullOrEmpty(appRootFolder))
                        relativePath = path;
                    else
                        relativePath = System.IO.PathExtensions.GetRelativePath(path, appRootFolder);

            try
            { 
                    // The account id is passed as a lowercase string.
                    IEntity entity = Self.AddEntityForLinkToFile(relativePath, fileTitle, appAccount.AccountId.ToString().ToLowerInvariant(),
                        appRootFolder, pos, ent, true);

                if (entity != null) {

                        importedEntities.Add(entity);
                   
                        // Only entities that were actually created are added to the model's list
                        // for ent.
                        Self.Model.TryAddEntityToAppSourceBoundList(ent, entity, true);
                }
                else
                {
                                fileTitle += " (skipped)";
                }
            }
            catch (Exception ex) { Log.Exception(ex); }
                    countProcessed++;
                    remaining -= 1;

                    // Item4 carries ent.Title, which ProgressChanged reads as accountTitle. The
                    // percent argument is always 0, since the handler works percent out from the
                    // counts.
                    var userState = new Tuple<int, string, int, string, string, FolderImportProgressWindow>(countProcessed, fileTitle, remaining, ent.Title, accountName, importProgressWindow);
                    worker.ReportProgress(0, userState);
                }

                e.Result = importProgressWindow;

        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that called RunWorkerAsync, which here is the
        /// UI thread running the Loaded handler.
        /// </summary>
        void importFilesWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Tuple<int, string, int, string, string, FolderImportProgressWindow> userState
                = e.UserState as Tuple<int, string, int, string, string, FolderImportProgressWindow>;

            int countProcessed = userState.Item1;
            string fileTitle = userState.Item2;
            int remaining = userState.Item3;
            string accountTitle = userState.Item4;
            string accountName = userState.Item5;
            FolderImportProgressWindow importProgressWindow = userState.Item6;

            if (!importProgressWindow.IsStarted)
                importProgressWindow.Start();

            // The total is rebuilt from the counts on every report. It is assigned before
            // ImportDataSource because that setter's text uses it.
            importProgressWindow.TotalItemsNumber = remaining + countProcessed;
            importProgressWindow.RemainingItemsNumber = remaining;
            importProgressWindow.ImportDataSource = accountTitle +  " (" + accountName +")" ;

            importProgressWindow.UpdateProgress(countProcessed, fileTitle);
        }

        /// <summary>
        /// The timer is only created on the first progress report, so it is null for a folder with
        /// no files; hence the null-conditional Stop.
        /// </summary>
        void importFilesWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _timer?.Stop();
            this.Close();
        }


        #endregion
    }
}
