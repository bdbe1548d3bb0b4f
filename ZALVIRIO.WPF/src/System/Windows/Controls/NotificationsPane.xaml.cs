/*
 * Shows a collection of notifications in a list box, newest first, and forwards each selected
 * notification to the frame supplied with the data source, which acts on the tap.
 */
using System.Collections.ObjectModel;
using ZALVIRIO.Core;
using ZALVIRIO.WPF;

namespace System.Windows.Controls
{
    /// <summary>
    /// Interaction logic for NotificationsPane.xaml
    /// </summary>
    public partial class NotificationsPane : UserControl
    {
        private ZALVIRIO.WPF.Frame? _frame;
        public ZALVIRIO.WPF.Frame? Frame
        {
            get => _frame;
            set => _frame = value;
        }

        public NotificationsPane()
        {
            InitializeComponent();
        }

        public void SetDataSource(ObservableCollection<Notification> source, ZALVIRIO.WPF.Frame? frame)
        {
            this._frame = frame;
            this.notificationsListBox.ItemsSource = source;
            this.notificationsListBox.DataContext = source;
            // Sorts the list box's view by each item's Time property in descending order, leaving
            // the source collection's own order unchanged.
            this.notificationsListBox.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Time", System.ComponentModel.ListSortDirection.Descending));
        }

        private void notificationsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, so nothing is forwarded then.
            if (this.notificationsListBox.SelectedIndex != -1)
            {
                Notification? notification = this.notificationsListBox.SelectedItem as Notification;

                if (_frame != null)
                {
                    _frame.DoTapOnNotification(sender, notification);
                }
            }
        }
    }
}
