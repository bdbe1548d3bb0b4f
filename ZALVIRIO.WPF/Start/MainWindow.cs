using Microsoft.ApplicationInsights;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.WPF.Notifications;

namespace ZALVIRIO.WPF
{
    /// <summary>The program's window: it hosts the Frame, shows its notifications in the tray and a splash while it starts.</summary>
    public class MainWindow : Window
    {
        private readonly Frame _frame;
        private readonly NotificationsManager _notifications = new NotificationsManager("DalviRia");
        private Window _splash;
        private bool _shuttingDown;

        public MainWindow(IConfigurationSettings settings, TelemetryClient telemetryClient)
        {
            Title = "DalviRia";
            Width = settings.MainWindowWidth > 0 ? settings.MainWindowWidth : 1280;
            Height = settings.MainWindowHeight > 0 ? settings.MainWindowHeight : 800;
            if (settings.MainWindowWidth > 0)
            {
                Left = settings.MainWindowLeft;
                Top = settings.MainWindowTop;
            }
            else
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowState = settings.MainWindowState;

            _frame = new Frame(settings, telemetryClient) { ParentWindow = this };
            _frame.OnFinallyLoaded = () =>
            {
                _frame.FinishLoading();
                _frame.InitCurrentUserAccount();
                _splash?.Close();
                Opacity = 1;
                _frame.Activate();
            };
            _frame.OnNotificationAdded = _notifications.ShowNotification;
            _notifications.NotificationAction += (s, id, action) =>
            {
                if (action == NotificationActions.Activated)
                    _frame.DoTapOnNotification(this, _frame.Notifications.FirstOrDefault(n => n.Data == id));
            };
            // Closing ends the program through the Frame's shutdown (apps, stores, window placement), which closes
            // the window again once this close is over; a close made by that shutdown itself can't be held back.
            Closing += (s, e) =>
            {
                if (_shuttingDown)
                    return;
                _shuttingDown = e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsVisible)
                        _frame.DoShutdown(this, null);
                }));
            };
            Content = _frame;
        }

        /// <summary>Whether the spaces are kept in the legacy folder store; the Frame tells.</summary>
        public bool LegacyStorageModeEnabled { get; set; }

        /// <summary>Shows what the program is doing while it starts, until the Frame has loaded.</summary>
        public void StartSplashWindow(SystemInformationModel sim)
        {
            var phase = new TextBlock { Text = "Starting…", Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _splash = new Window { Width = 360, Height = 120, WindowStyle = WindowStyle.None, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = phase, Topmost = true };
            sim.CurrentLoadingPhaseChanged += (s, e) => Dispatcher.BeginInvoke(new Action(() => phase.Text = e.CurrentLoadingPhaseText));
            _splash.Show();
        }

        /// <summary>Deletes the cookies of the user's web sessions, on sign-out.</summary>
        public void CleanInternetCookies()
        {
            var cookies = Environment.GetFolderPath(Environment.SpecialFolder.Cookies);
            if (!Directory.Exists(cookies))
                return;
            foreach (var file in Directory.GetFiles(cookies))
            {
                try { File.Delete(file); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Log.Exception(e); }
            }
        }
    }
}
