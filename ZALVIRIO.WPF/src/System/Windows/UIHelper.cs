/*
 * Binding helpers: a lookup of a visual parent, and a one-way converter built from a delegate, in
 * which a value of the wrong type becomes the input type's default.
 */
using System.Globalization;
using System.Windows.Data;

namespace System.Windows
{
    public static class UIHelper
    {
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject => child.TryFindParent<T>();
    }

    /// <summary>Which size of a graph vertex a converter gives.</summary>
    public enum VertexSizeKind { Width, Radius, CenterPosition }

    /// <summary>A one-way converter made from a function.</summary>
    public class ValueConverter<TIn, TOut> : IValueConverter
    {
        private readonly Func<TIn, TOut> _convert;

        public ValueConverter(Func<TIn, TOut> convert) { _convert = convert; }

        /// <summary>
        /// A value that is not a TIn, null included, reaches the function as default(TIn); for an
        /// int input that is 0.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => _convert(value is TIn v ? v : default);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
