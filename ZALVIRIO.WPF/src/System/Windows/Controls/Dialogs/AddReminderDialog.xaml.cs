/*
 * Dialog that edits a date and a time through two picker controls, exposed as Date and Time, and
 * closes with DialogResult true on OK.
 */
using System.Windows;
using System;
using Syncfusion.Windows.Controls.Input;

namespace System.Windows.Controls.Dialogs
{
    public partial class AddReminderDialog : Window
    {
        /// <summary>
        /// Reads the picker's nullable Value, so the getter throws when no value is set.
        /// </summary>
        public DateTime Date
        {
            get { return createdDatePicker.Value.Value; }
            set { createdDatePicker.Value = value; }
        }
        public DateTime Time
        {
            get { return datePicker.Value.Value; }
            set { datePicker.Value = value; }
        }
        public AddReminderDialog()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            datePicker.Focus();
        }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
