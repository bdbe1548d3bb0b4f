/*
 * Drives a notification badge on a toggle button: a text block shows a count or an asterisk over a
 * talk bubble that turns red while something is pending. SetCounter maps a number to the badge and
 * stores it in Count. IncreaseCounter and DecreaseCounter step from that stored value through
 * SetCounter. Notify sets the same badge from text without touching Count, and clicks on the inner
 * toggle are re-raised as Click.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// Interaction logic for NotificationButton.xaml
    /// </summary>
    public partial class NotificationButton : UserControl
    {
        public delegate void ClickEventHandler(object sender, RoutedEventArgs e);
        public event ClickEventHandler? Click;
        public NotificationButton()
        {
            InitializeComponent();
            _bc = new BrushConverter();
            // Parsed once here and reused every time the badge returns to its idle state.
            _normalBackground = (SolidColorBrush)_bc.ConvertFromString("#FF4C4C4C")!;

            _firedBackground = Brushes.Red;
        }

        private BrushConverter _bc;
        private SolidColorBrush _normalBackground;
        private SolidColorBrush _firedBackground;

        public bool IsChecked
        {
            get
            {
                return toggleButton.IsChecked.GetValueOrDefault();
            }
            set
            {
                toggleButton.IsChecked = value;
            }
        }

        public int Count { get; internal set; }

        public void SetCounter(int count)
        {
            if (count == 0)
            {
                this.tbNotificationsCount.Visibility = Visibility.Hidden;
                this._talkBubble.Fill = _normalBackground;
            }
            else if (count > 0 && count < 10)
            {
                this.tbNotificationsCount.Visibility = Visibility.Visible;
                this._talkBubble.Fill = _firedBackground;
                this.tbNotificationsCount.Text = count.ToString();
            }
            else if (count >= 10)
            {
                // Counts of 10 or more show a fixed label, so 12 is shown as "9+".
                this.tbNotificationsCount.Visibility = Visibility.Visible;
                this._talkBubble.Fill = _firedBackground;
                this.tbNotificationsCount.Text = "9+";
            }

            // A negative count matches none of the branches above, so the badge keeps its previous
            // look while Count still takes the new value.
            this.Count = count;
        }

        public void IncreaseCounter()
        {
            this.SetCounter(this.Count + 1);
        }

        public void DecreaseCounter()
        {
            this.SetCounter(this.Count - 1);
        }

        public void Notify(string text)
        {
            if (text.Length > 0)
            {
                this.tbNotificationsCount.Visibility = Visibility.Visible;
                // Count is left unchanged, so a later IncreaseCounter resumes from the last number
                // set and not from this marker.
                this.tbNotificationsCount.Text = "*";
                this._talkBubble.Fill = _firedBackground;
            }
            else
            {
                this.tbNotificationsCount.Visibility = Visibility.Hidden;
                this._talkBubble.Fill = _normalBackground;
            }
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (Click != null)
            {
                // Passes this control as sender rather than the inner toggle.
                this.Click(this, e);
            }
        }
    }
}
