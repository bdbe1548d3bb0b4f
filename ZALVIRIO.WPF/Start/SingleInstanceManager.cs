/*
 * Starts the WPF application as a single Windows instance by running it inside the Visual Basic
 * application framework's startup hook. On first launch, OnStartup opens a timestamped trace log
 * and writes process details to it. It then applies the configured app mode, builds and runs the
 * WPF application and main window, and blocks until shutdown. A second launch is routed by the
 * framework to OnStartupNextInstance, which brings the running application forward. Settings and
 * the static TelemetryClient must be set before startup; the exit handler relaunches through a
 * delayed shell command for certain exit codes, and the crash handler writes a log and ends the
 * process.
 */
using Microsoft.ApplicationInsights;
using Microsoft.VisualBasic.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using ZALVIRIO.Configuration.Settings;

namespace ZALVIRIO.WPF
{
    /// <summary>
    /// Extends WindowsFormsApplicationBase:
    ///  - WindowsFormsApplicationBase is the class in the .NET framework 
    ///		that provides VB-application specific functionality, 
    ///		such as startup, shutdown and single instance, application.
    /// </summary>
    public class SingleInstanceManager : WindowsFormsApplicationBase
    {
        /// <summary>
        /// Created in OnStartup and reused by OnStartupNextInstance to bring the running window
        /// forward.
        /// </summary>
        private SingleInstanceApplication app;
        /// <summary>
        /// Arguments of the launch being handled; each forwarded second launch replaces them.
        /// </summary>
        private ReadOnlyCollection<string> _commandLine;

        public SingleInstanceManager()
        {
            // With this set, the framework runs OnStartup only in the first process; later
            // launches hand their command line to OnStartupNextInstance in that process and then
            // end.
            IsSingleInstance = true;
        }

        /// <summary>
        /// Must be assigned before Run, since OnStartup, the exit handler and the crash handler all
        /// call it without a null check.
        /// </summary>
        public static TelemetryClient TelemetryClient { get; internal set; }

        public static bool IsElevated
        {
            // True only when the current token holds the Administrator role; under UAC a filtered
            // administrator token reports false until elevated.
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        public ZALVIRIO.Configuration.Settings.IConfigurationSettings Settings { get; set; }

        /// <summary>
        /// Runs the whole WPF application inside the framework's startup hook and returns false so
        /// the base class does not go on to its own Windows Forms run loop.
        /// </summary>
        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs eventArgs)
        {
            _commandLine = eventArgs.CommandLine;

            // Skipped under a debugger so exceptions break there instead of reaching the crash
            // handler.
            if (!Debugger.IsAttached)
            {
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            }

            String timemask = "yyyyMMddHHmmss";
            DateTime dat = DateTime.UtcNow;
            // The format names each log by its startup second in UTC as fourteen digits, year
            // through second run together.
            String logname = String.Format("DalviRia.{0:" + timemask + "}.log", dat);
            // This also creates the Callavio folder that Fatal.log is written to.
            DirectoryInfo di =
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Callavio", "Logs"));
            string fullpath = Path.Combine(di.FullName, logname);

            // open the file stream 
            FileStream stream = new FileStream(fullpath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            TextWriterTraceListener listener = new TextWriterTraceListener(stream);
            // Every Trace call from here on also goes to this file until Trace.Close at the end of
            // startup.
            Trace.Listeners.Add(listener);

            // Flushes after each write so the log keeps its contents through a crash or the Kill
            // in the exit handler.
            Trace.AutoFlush = true;
            string osversion = Environment.OSVersion.VersionString;
            int processid = Process.GetCurrentProcess().Id;
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string x64 = "X64";
            // A 64-bit process is labelled X64 and a 32-bit one X86, with a note when the 32-bit
            // process runs on a 64-bit OS.
            if (!Environment.Is64BitProcess)
            {
                x64 = "X86";
                if (Environment.Is64BitOperatingSystem)
                {
                    x64 = "X86 running on X64 Operating System";
                }
            }

            string priority = "normal";
            int basepriority = Process.GetCurrentProcess().BasePriority;
            // Turns the priority class into the words written in the start banner; any value not
            // listed falls back to normal.
            switch (Process.GetCurrentProcess().PriorityClass)
            {
                case ProcessPriorityClass.AboveNormal:
                    priority = "above normal";
                    break;
                case ProcessPriorityClass.BelowNormal:
                    priority = "below normal";
                    break;
                case ProcessPriorityClass.High:
                    priority = "high";
                    break;
                case ProcessPriorityClass.Idle:
                    priority = "idle";
                    break;
                case ProcessPriorityClass.Normal:
                    priority = "normal";
                    break;
                case ProcessPriorityClass.RealTime:
                    priority = "real-time";
                    break;
                default:
                    priority = "normal";
                    break;
            }
            // log some basic information about our app before we start it
            Trace.WriteLine("");
            Trace.WriteLine("DalviRia " + version + " (" + x64 + ")");
            Trace.WriteLine("		Copyright (c) " + " 2011-2013 Jordan Sample");
            Trace.WriteLine("		Copyright (c) " + " 2013-2022 DalviRia, Inc.");
            Trace.WriteLine("		Beta 3 Version on " + osversion);
            Trace.WriteLine("(c) DalviRia, Inc.");
            Trace.WriteLine("All rights reserved.");
            Trace.WriteLine("");
            Trace.WriteLine("Application process ID: " + processid.ToString());
            Trace.WriteLine("DalviRia is starting at " + priority + " priority base (=" + basepriority.ToString() + "). This is an informational message only. No user action is required.");
            Trace.WriteLine("");
            if (IsElevated)
                Trace.WriteLine("Running elevated (as administrator)");
            else
                Trace.WriteLine("Running non-elevated (as normal user)");
            Trace.WriteLine("");


            using (ZALVIRIO.Log log = new ZALVIRIO.Log("EntryPoint.Main()"))
            {
                // Without Settings the process ends with exit code 102 before any window is made.
                if (Settings == null)
                {
                    ZALVIRIO.Log.Error("Settings object was null, exiting");
                    Environment.Exit(102);
                }

                bool launch = false;

                // The match is exact and case-sensitive on a whole argument, so -Launch or
                // --launch are not recognised.
                if (_commandLine.Count > 0)
                {
                    if (_commandLine.Contains("-launch"))
                        launch = true;
                }

                // Flight, RNF, ForceOffline and CME switch the shared network status to offline;
                // Normal, Developer and any unlisted mode leave it unchanged.
                switch (Settings.AppMode)
                {
                    case AppMode.Normal:
                        {
                            break;
                        }
                    case AppMode.Flight:
                        {
                            NetworkStatus.IsOfflineModeEnabled = true;
                            break;
                        }
                    case AppMode.RNF:
                        {
                            NetworkStatus.IsOfflineModeEnabled = true;
                            break;
                        }
                    case AppMode.ForceOffline:
                        {
                            NetworkStatus.IsOfflineModeEnabled = true;
                            break;
                        }
                    case AppMode.CME:
                        {
                            NetworkStatus.IsOfflineModeEnabled = true;
                            break;
                        }
                    case AppMode.Developer:
                        {
                            break;
                        }
                }
                ZALVIRIO.Log.Info("Running in the App Mode: " + Settings.AppMode.ToString());
                TelemetryClient.TrackEvent("App Mode: " + Settings.AppMode.ToString());

                // The WPF Application is created inside the startup hook, so it runs on the same
                // thread as the framework's startup.
                app = new SingleInstanceApplication();
                app.Exit += app_Exit;
                app.ConfigurationSettings = Settings;
                app.MainWindow = new MainWindow(Settings, TelemetryClient);

                if (app.MainWindow == null)
                {
                    ZALVIRIO.Log.Error("Main Window is null, exiting");
                    Environment.Exit(103);
                }

                // Shown fully transparent, so the window exists before the dispatcher loop starts
                // but cannot be seen yet.
                app.MainWindow.Opacity = 0;

                app.MainWindow.Show();

                ZALVIRIO.Log.Message(ZALVIRIO.Log.Level.INFO, "preparing to run our window");
                // Blocks until the WPF application shuts down; the lines after it run only on a
                // normal exit, since the relaunch codes kill the process inside app_Exit first.
                app.Run();

                Dictionary<string, string> properties = new Dictionary<string, string>();

                TelemetryClient.TrackEvent("Application closed");
                // Sends buffered telemetry before the process ends.
                TelemetryClient.Flush();

                Trace.WriteLine("");
                Trace.WriteLine("DalviRia is terminating in response to a 'stop' request from user. This is an informational message only. No user action is required.");
                Trace.WriteLine("DalviRia was stopped due to application shutdown. Process ID = \"" + Process.GetCurrentProcess().Id.ToString() + "\". This is an informational message only; no user action is required.");

                // Closes every trace listener, including the log file stream opened above.
                Trace.Close();
            }
            return false;
        }

        /// <summary>
        /// Exit codes 10, 30 and 200 each start a hidden cmd.exe and kill this process; any other
        /// code lets shutdown return through app.Run normally.
        /// </summary>
        void app_Exit(object sender, ExitEventArgs e)
        {
            if (e.ApplicationExitCode == 10)
            {
                TelemetryClient.TrackEvent("Application is relaunching; user signed out.");
                TelemetryClient.Flush();
                ProcessStartInfo Info = new ProcessStartInfo();
                // Two pings make cmd wait about one second before starting the entry assembly
                // again, so the Kill below can end this instance first.
                Info.Arguments = "/C ping 127.0.0.1 -n 2 && \"" + Assembly.GetEntryAssembly().Location + "\"";
                Info.WindowStyle = ProcessWindowStyle.Hidden;
                Info.CreateNoWindow = true;
                Info.FileName = "cmd.exe";
                Process.Start(Info);
                // Kill skips the rest of shutdown, including the telemetry and trace lines after
                // app.Run.
                Process.GetCurrentProcess().Kill();
            }
            else if (e.ApplicationExitCode == 30)
            {
                TelemetryClient.TrackEvent("Application is relaunching; user updated the app.");
                TelemetryClient.Flush();

                ProcessStartInfo Info = new ProcessStartInfo();
                // Path.Combine leaves %LOCALAPPDATA% as text; cmd.exe expands it when it parses
                // the command line.
                string updateExe = Path.Combine(@"%LOCALAPPDATA%", "Callavio", "update.exe");
                string processStart = " --processStart DalviRia.exe";
                // Unlike code 10, this starts the updater with a process-start flag rather than
                // the entry assembly.
                Info.Arguments = "/C ping 127.0.0.1 -n 2 && \"" + updateExe + "\"" + processStart;
                Info.WindowStyle = ProcessWindowStyle.Hidden;
                Info.CreateNoWindow = true;
                Info.FileName = "cmd.exe";
                Process.Start(Info);

                Process.GetCurrentProcess().Kill();
            }
            else if (e.ApplicationExitCode == 200)
            {
                TelemetryClient.TrackEvent("Application is relaunching; user migrated data from legacy format to new one, based on the compound files.");
                TelemetryClient.Flush();

                ProcessStartInfo Info = new ProcessStartInfo();
                // Same delayed relaunch through the updater as code 30.
                string updateExe = Path.Combine(@"%LOCALAPPDATA%", "Callavio", "update.exe");
                string processStart = " --processStart DalviRia.exe";
                Info.Arguments = "/C ping 127.0.0.1 -n 2 && \"" + updateExe + "\"" + processStart;
                Info.WindowStyle = ProcessWindowStyle.Hidden;
                Info.CreateNoWindow = true;
                Info.FileName = "cmd.exe";
                Process.Start(Info);

                Process.GetCurrentProcess().Kill();
            }
        }

        private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            // Default text used when the thrown object is not an Exception.
            string message = string.Format("Exception [{0}]", ex);

            if (ex != null)
            {
                SEHException seh = ex as SEHException;
                // SEHException messages also carry the native error code.
                if (seh != null)
                {
                    message = string.Format("Structured Exception Handled Error, Error Code: {0}\n{1}", seh.ErrorCode, seh);
                }
                else
                    message = string.Format("Exception [{0}]: {1}\n{2}", ex.GetType(), ex.Message, ex);
            }

            string crashlog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Callavio", "Fatal.log");
            // Each crash appends a block of local date and time, then the message, then a blank
            // line separating it from the next crash.
            File.AppendAllText(crashlog, DateTime.UtcNow.ToLocalTime().ToLongDateString() + ", " + DateTime.UtcNow.ToLocalTime().ToString(), Encoding.UTF8);
            File.AppendAllText(crashlog, Environment.NewLine, Encoding.UTF8);
            File.AppendAllText(crashlog, message, Encoding.UTF8);
            File.AppendAllText(crashlog, Environment.NewLine, Encoding.UTF8);
            File.AppendAllText(crashlog, Environment.NewLine, Encoding.UTF8);

            MessageBox.Show("Fatal error:\n" + ex.Message + "\n\nSee \"Fatal.log\" located at \"" + crashlog + "\" for details.\n\nCallavio Universe will now close.", "DalviRia");

            TelemetryClient.TrackException(ex);
            TelemetryClient.TrackEvent("Crash");
            TelemetryClient.Flush();

            // Ends with code 104 before the runtime's own unhandled-exception termination.
            Environment.Exit(104);
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            // The base call raises the StartupNextInstance event before the running application is
            // activated.
            base.OnStartupNextInstance(eventArgs);

            _commandLine = eventArgs.CommandLine;

            // Brings the running application forward instead of opening a second window.
            app.Activate();
        }

        /// <summary>
        /// Starts the entry assembly again with the runas verb, which asks UAC for elevation, and
        /// waits for that process to end.
        /// </summary>
        static void RunElevated(string[] args)
        {
            string arguments = string.Empty;
            // Only the first argument is passed on; with no arguments the elevated copy gets
            // -setup.
            if (args.Length != 0)
            {
                arguments = args.FirstOrDefault();
            }
            else
            {
                arguments = @"-setup";
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, arguments) { Verb = "runas" };
            Process p = new Process() { EnableRaisingEvents = true, StartInfo = startInfo };
            p.Start();
            p.WaitForExit();

        }

    }
}
