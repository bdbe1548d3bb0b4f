/*
 * Modal dialog that edits a date and time plus a confidence value. Value and Confidence read and
 * write the picker and slider directly, and the caller reads them after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace System.Windows.Controls.Dialogs
{
    public partial class EditTimeDialog
    {
        private string _dialogTitle;

        public ObservableCollection<RangeItems> CustomCollection { get; set; } = new ObservableCollection<RangeItems>();
        public double Confidence { get { return confidenceRangeSlider.Value; } set { confidenceRangeSlider.Value = value; } }
        public DateTime Value { get { return createdTimePicker.Value.Value; } set { createdTimePicker.Value = value; } }

        public EditTimeDialog(string dialogTitle = "Edit time")
        {
            _dialogTitle = dialogTitle;
            InitializeComponent();
            DataContext = this;
        }

        private void bOk_Click( object sender, RoutedEventArgs e )
        {
            // OK closes with true whatever the picker holds; there is no non-empty test here.
            DialogResult = true;
        }

        /// <summary>
        /// The stored title is applied once the window has loaded, then focus goes to the picker so
        /// the user can type at once.
        /// </summary>
        private void Window_Loaded( object sender, RoutedEventArgs e )
        {
            Title = _dialogTitle;
            editDateDialogTitleLabel.Content = _dialogTitle;

            createdTimePicker.Focus();
        }

        private void tbValue_TextChanged( object sender, TextChangedEventArgs e )
        {
            
        }
    }
}
