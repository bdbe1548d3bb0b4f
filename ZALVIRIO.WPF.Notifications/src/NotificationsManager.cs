/*
 * Shows tray balloon notifications and reports back when the user clicks or closes one. The
 * constructor creates one tray icon and subscribes to its balloon click and close events. Showing
 * a notification stores its dataContext string in the icon's Tag. The two handlers read that Tag
 * back and raise NotificationAction with it as the notification id. Because there is only one Tag,
 * showing a new balloon replaces the id that later events report.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;

namespace ZALVIRIO.WPF.Notifications
{
    public class NotificationsManager
    {
        /// <summary>
        /// Created once in the constructor and reused for every balloon. Its Tag holds the
        /// dataContext of the most recently shown balloon.
        /// </summary>
        TaskbarIcon _taskbarIcon;

        /// <summary>
        /// notificationId is the dataContext string given to ShowNotification, or empty if no
        /// balloon has set the Tag yet.
        /// </summary>
        public delegate void NotificationActionEventHandler(object sender, string notificationId, NotificationActions action);

        public event NotificationActionEventHandler NotificationAction;

        private string APP_ID = "";

        public NotificationsManager(string appId)
        {
            APP_ID = appId;
            _taskbarIcon = new TaskbarIcon();
            _taskbarIcon.TrayBalloonTipClicked += _taskbarIcon_TrayBalloonTipClicked;
            _taskbarIcon.TrayBalloonTipClosed += _taskbarIcon_TrayBalloonTipClosed;
        }

        /// <summary>
        /// Raises Dismissed only when a subscriber exists. It reads the current Tag, so the id
        /// belongs to the last balloon shown.
        /// </summary>
        private void _taskbarIcon_TrayBalloonTipClosed(object sender, RoutedEventArgs e)
        {
            if (NotificationAction != null)
            {
                var notificationId = string.Empty;
                if (_taskbarIcon.Tag != null)
                    notificationId = _taskbarIcon.Tag.ToString();

                NotificationAction.Invoke(this, notificationId, NotificationActions.Dismissed);
            }
        }

        /// <summary>
        /// Same id lookup as the close handler, but it reports Activated. The null-conditional
        /// invoke does nothing when there is no subscriber.
        /// </summary>
        private void _taskbarIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            var notificationId = string.Empty;
            if (_taskbarIcon.Tag != null)
                notificationId = _taskbarIcon.Tag.ToString();

            NotificationAction?.Invoke(this, notificationId, NotificationActions.Activated);
        }

        public void ShowNotification(string header, string line1, string line2, string dataContext)
        {
            InternalShowNotification(header, line1, line2, dataContext, NotificationKind.Baloon);
        }

        public void ShowNotification(string header, string line1, string line2, string dataContext, NotificationKind kind)
        {
            InternalShowNotification(header, line1, line2, dataContext, NotificationKind.Baloon);
        }

        private void InternalShowNotification(string header, string line1, string line2, string dataContext, NotificationKind kind)
        {
            ShowBalloonNotification(header, line1, line2, dataContext);
        }

        private void ShowBalloonNotification(string header, string line1, string line2, string dataContext)
        {
            // The two lines are joined by a newline, so "Saved" and "3 files" become "Saved\n3
            // files".
            var fact = new StringBuilder();
            fact.Append(line1);
            fact.Append("\n");
            fact.Append(line2);

            string factMulti = fact.ToString();

            var imageBallon = BalloonIcon.Info;

            // The Tag is set before the balloon is shown so that the click and close handlers can
            // read this balloon's id.
            _taskbarIcon.Tag = dataContext;
            _taskbarIcon.ShowBalloonTip(header, factMulti, imageBallon);
        }

    }

    /// <summary>
    ///     Enumerates the actions a notificaton can perform.
    /// </summary>
    public enum NotificationActions
    {
        /// <summary>
        ///     The notification has been dismissed by the user.
        /// </summary>
        Dismissed,

        /// <summary>
        ///     The notification has failed.
        /// </summary>
        Failed,

        /// <summary>
        ///     The notification has been activated.
        /// </summary>
        Activated,
    }

    public enum NotificationKind
    {
        Baloon, Toast
    }
}
