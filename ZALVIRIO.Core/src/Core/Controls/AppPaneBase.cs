using System.Windows.Controls;
using ZALVIRIO.Configuration.Settings;

namespace ZALVIRIO.Core.Apps
{
    /// <summary>The pane an app shows in the main view for one of its accounts.</summary>
    public class AppPaneBase : UserControl
    {
        public AppPaneBase()
        {
        }

        public AppPaneBase(IAppAccount account) => Account = account;

        public IAppAccount Account { get; set; }

        public virtual bool IsPaneVisible => IsVisible;

        /// <summary>Readies the pane for its account once the host has placed it.</summary>
        public virtual void Initialize()
        {
        }

        public virtual void ShowPane() => Visibility = System.Windows.Visibility.Visible;

        public virtual void HidePane() => Visibility = System.Windows.Visibility.Collapsed;

        public virtual void Dispose()
        {
        }
    }
}

namespace ZALVIRIO.WPF.Controls
{
    using System.Windows;
    using System.Windows.Input;

    /// <summary>A text box that raises Search when Enter is pressed in it.</summary>
    public class SearchTextBox : TextBox
    {
        public static readonly RoutedEvent SearchEvent = EventManager.RegisterRoutedEvent(nameof(Search), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchTextBox));

        public event RoutedEventHandler Search
        {
            add => AddHandler(SearchEvent, value);
            remove => RemoveHandler(SearchEvent, value);
        }

        public bool HasText => !string.IsNullOrEmpty(Text);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
                RaiseEvent(new RoutedEventArgs(SearchEvent, this));
        }
    }
}
