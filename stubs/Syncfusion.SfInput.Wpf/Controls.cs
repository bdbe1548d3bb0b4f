// Stand-in for Syncfusion's WPF input, navigation and tools controls, which no package registry serves: the
// controls this program's XAML and code use, on plain WPF controls (a slider, date and time pickers, a radial
// menu shown as a popup of buttons, a drop-down button with a menu).
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Controls.Input")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Controls.Navigation")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Tools.Controls")]

namespace Syncfusion.Windows.Controls.Input
{
    public class SfRangeSlider : Slider
    {
    }

    /// <summary>A date picker whose Value is the picked date.</summary>
    public class SfDatePicker : DatePicker
    {
        public DateTime? Value { get => SelectedDate; set => SelectedDate = value; }
    }

    /// <summary>A time picker: a box for a time of day, whose Value keeps the date it was given.</summary>
    public class SfTimePicker : TextBox
    {
        private DateTime? _value;

        public DateTime? Value
        {
            get => _value;
            set
            {
                _value = value;
                Text = value?.ToString("t", CultureInfo.CurrentCulture) ?? string.Empty;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out var time))
                _value = (_value ?? DateTime.Today).Date + time.TimeOfDay;
        }
    }
}

namespace Syncfusion.Windows.Controls.Navigation
{
    /// <summary>A menu around a point, shown as a popup of its items while IsOpen (its owner closes it).</summary>
    [ContentProperty(nameof(Items))]
    public class SfRadialMenu : Control
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(SfRadialMenu),
            new PropertyMetadata(false, (d, e) => ((SfRadialMenu)d).OnIsOpenChanged((bool)e.NewValue)));

        private readonly Popup _popup;
        private readonly StackPanel _panel = new StackPanel();

        public SfRadialMenu()
        {
            Items = new UIElementCollectionHost(_panel);
            _popup = new Popup { Child = new Border { Child = _panel, Background = System.Windows.Media.Brushes.White }, PlacementTarget = this, StaysOpen = true };
            _popup.Closed += (o, e) => IsOpen = false;
            // The items take the menu's data context (the commands they are bound to) through the popup.
            AddLogicalChild(_popup);
        }

        public IList Items { get; }

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

        public event RoutedEventHandler Opened;
        public event RoutedEventHandler Closed;

        private void OnIsOpenChanged(bool isOpen)
        {
            _popup.IsOpen = isOpen;
            (isOpen ? Opened : Closed)?.Invoke(this, new RoutedEventArgs());
        }
    }

    /// <summary>An item of a radial menu: a button with a header.</summary>
    public class SfRadialMenuItem : Button
    {
        public object Header { get => Content; set => Content = value; }
    }

    /// <summary>The items of a menu, kept as the children of a panel.</summary>
    internal sealed class UIElementCollectionHost : CollectionBase
    {
        private readonly Panel _panel;
        public UIElementCollectionHost(Panel panel) => _panel = panel;
        protected override void OnInsertComplete(int index, object value) => _panel.Children.Insert(index, (UIElement)value);
        protected override void OnRemoveComplete(int index, object value) => _panel.Children.Remove((UIElement)value);
        protected override void OnClearComplete() => _panel.Children.Clear();
    }
}

namespace Syncfusion.Windows.Tools.Controls
{
    /// <summary>A button with a label that opens its menu.</summary>
    [ContentProperty(nameof(DropDownItems))]
    public class DropDownButtonAdv : Button
    {
        private readonly ContextMenu _menu = new ContextMenu();

        public DropDownButtonAdv()
        {
            ContextMenu = _menu;
            Click += (o, e) => { _menu.PlacementTarget = this; _menu.IsOpen = true; };
        }

        public string Label { get => Content as string; set => Content = value; }

        public ItemCollection DropDownItems => _menu.Items;
    }

    /// <summary>A group of menu items, or of items made from ItemsSource with ItemTemplate.</summary>
    public class DropDownMenuGroup : MenuItem
    {
    }

    public class DropDownMenuItem : MenuItem
    {
    }
}
