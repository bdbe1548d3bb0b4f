// Stand-in for Syncfusion's shared WPF editors, which no package registry serves: number and date-time boxes
// built on the plain WPF text box, with the members this program uses.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]

namespace Syncfusion.Windows.Shared
{
    /// <summary>A text box for a value of type T that parses what is typed; ValueChanged is raised when the value changes.</summary>
    public abstract class ValueTextBox<T> : TextBox where T : struct
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(T?), typeof(ValueTextBox<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueTextBox<T>)d).OnValueChanged(e)));

        private bool _updating;

        public T? Value { get => (T?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public event PropertyChangedCallback ValueChanged;

        protected abstract bool TryParse(string text, out T value);
        protected abstract string Format(T value);

        private void OnValueChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!_updating)
            {
                _updating = true;
                Text = Value.HasValue ? Format(Value.Value) : string.Empty;
                _updating = false;
            }
            ValueChanged?.Invoke(this, e);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_updating)
                return;
            _updating = true;
            Value = TryParse(Text, out T value) ? value : (T?)null;
            _updating = false;
        }
    }

    public class IntegerTextBox : ValueTextBox<long>
    {
        protected override bool TryParse(string text, out long value) => long.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        protected override string Format(long value) => value.ToString(CultureInfo.CurrentCulture);
    }

    public class DoubleTextBox : ValueTextBox<double>
    {
        protected override bool TryParse(string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        protected override string Format(double value) => value.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>A text box for a date and time.</summary>
    public class DateTimeEdit : ValueTextBox<DateTime>
    {
        public DateTime? DateTime { get => Value; set => Value = value; }
        protected override bool TryParse(string text, out DateTime value) => System.DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value);
        protected override string Format(DateTime value) => value.ToString("g", CultureInfo.CurrentCulture);
    }
}
