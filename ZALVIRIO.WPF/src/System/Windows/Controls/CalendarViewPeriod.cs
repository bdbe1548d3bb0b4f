/*
 * A calendar period is a date range with a header, kept in WPF dependency properties so Begin, End
 * and Header can take bindings, styles and change notifications. CalendarViewPeriodCollection is
 * an observable list of such periods, so bound views learn when periods are added or removed.
 * Nothing checks that Begin comes before End.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace System.Windows.Controls
{
    public class CalendarViewPeriod : DependencyObject
    {
        /// <summary>
        /// Begin and End are registered without metadata, so they read as default(DateTime), which
        /// is DateTime.MinValue, until they are set.
        /// </summary>
        public DateTime Begin
        {
            get { return (DateTime)GetValue(BeginProperty); }
            set { SetValue(BeginProperty, value); }
        }

        public DateTime End
        {
            get { return (DateTime)GetValue(EndProperty); }
            set { SetValue(EndProperty, value); }
        }

        /// <summary>
        /// Header is typed as object so it can hold text or any element, and it reads as null until
        /// set.
        /// </summary>
        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Identifies the Begin dependency property.
        /// </summary>
        public static readonly DependencyProperty BeginProperty =
            DependencyProperty.Register("Begin", typeof(DateTime), typeof(CalendarViewPeriod));

        /// <summary>
        /// Identifies the End dependency property.
        /// </summary>
        public static readonly DependencyProperty EndProperty =
            DependencyProperty.Register("End", typeof(DateTime), typeof(CalendarViewPeriod));

        /// <summary>
        /// Identifies the Header dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(CalendarViewPeriod));  
        
        
    }

    public class CalendarViewPeriodCollection : ObservableCollection<CalendarViewPeriod>
    {
        public CalendarViewPeriodCollection()
        {
        }
    }

}
