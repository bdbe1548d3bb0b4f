#region using

#region System
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
#endregion

#endregion Using

namespace ZALVIRIO.WPF{
    /// <summary>
    /// This is a public class I bind to for generalized boolean based view routines such as if an object is visible,
    /// very useful for  responsive user experiences.
    /// </summary>
    public class LessThanXToTrueConverter : IValueConverter
    {

        public double X { get; set;}
  
        public object Convert(object value, Type targetType,
                              object parameter,
                              System.Globalization.CultureInfo culture)
        {
            // The bound value must be a boxed double, and the test is strict: with X = 500, a
            // value of 500 gives false.
            return (double)value < X;
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
