// Stand-in for the Hardcodet taskbar notification icon, which is not served here: the notification area icon
// and its balloon tips are those of Windows Forms.
using System;
using System.Windows;
using System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public class TaskbarIcon : IDisposable
    {
        private readonly NotifyIcon _icon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = true };

        public TaskbarIcon()
        {
            _icon.BalloonTipClicked += (s, e) => TrayBalloonTipClicked?.Invoke(this, new RoutedEventArgs());
            _icon.BalloonTipClosed += (s, e) => TrayBalloonTipClosed?.Invoke(this, new RoutedEventArgs());
        }

        public object Tag { get; set; }

        public event RoutedEventHandler TrayBalloonTipClicked;
        public event RoutedEventHandler TrayBalloonTipClosed;

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            var icon = symbol == BalloonIcon.Error ? ToolTipIcon.Error : symbol == BalloonIcon.Warning ? ToolTipIcon.Warning : symbol == BalloonIcon.Info ? ToolTipIcon.Info : ToolTipIcon.None;
            _icon.ShowBalloonTip(5000, title, message, icon);
        }

        public void Dispose() => _icon.Dispose();
    }
}
