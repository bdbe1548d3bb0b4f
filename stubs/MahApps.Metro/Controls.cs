// Stand-in for the MahApps.Metro controls the apps' XAML uses, which no package registry serves:
// a toggle switch and a progress ring built on plain WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>An on/off switch with a header; Toggled is raised whenever IsOn changes.</summary>
    public class ToggleSwitch : ContentControl
    {
        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ToggleSwitch)d).OnIsOnChanged()));

        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(ToggleSwitch),
            new PropertyMetadata(null, (d, e) => ((ToggleSwitch)d)._toggle.Content = e.NewValue));

        /// <summary>
        /// The switch is drawn as a CheckBox whose content is the header, not as MahApps' sliding
        /// switch with the header above it.
        /// </summary>
        private readonly ToggleButton _toggle = new CheckBox();

        public ToggleSwitch()
        {
            _toggle.Checked += (o, e) => IsOn = true;
            _toggle.Unchecked += (o, e) => IsOn = false;
            Content = _toggle;
        }

        public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

        public event RoutedEventHandler Toggled;

        private void OnIsOnChanged()
        {
            _toggle.IsChecked = IsOn;
            Toggled?.Invoke(this, new RoutedEventArgs());
        }
    }

    /// <summary>A busy indicator, shown while IsActive.</summary>
    public class ProgressRing : ContentControl
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(true, (d, e) => ((ProgressRing)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Hidden));

        /// <summary>
        /// An indeterminate bar stands in for the MahApps spinning ring.
        /// </summary>
        public ProgressRing() => Content = new ProgressBar { IsIndeterminate = true, MinHeight = 4 };

        public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
    }
}
