/*
 * Modal dialog that edits one integer together with a confidence value. The caller sets Value and
 * Confidence, shows the dialog, and reads them back once it returns true. Both properties read and
 * write the named controls directly, so they work only after InitializeComponent has run in the
 * constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace System.Windows.Controls.Dialogs
{
    public partial class EditNumberDialog
    {
        private string _dialogTitle;

        public ObservableCollection<RangeItems> CustomCollection { get; set; } = new ObservableCollection<RangeItems>();
        /// <summary>
        /// On read the control's value is converted to int, so a value beyond the int range makes
        /// Convert.ToInt32 throw; on write the value is widened to long first.
        /// </summary>
        public int Value { get { return Convert.ToInt32(tbValue.Value); } set { tbValue.Value = Convert.ToInt64(value); } }
        public double Confidence { get { return confidenceRangeSlider.Value; } set { confidenceRangeSlider.Value = value; } }

        public EditNumberDialog(string dialogTitle = "Edit number")
        {
            _dialogTitle = dialogTitle;
            InitializeComponent();
            Loaded += EditNumberDialog_Loaded;
            KeyDown += EntityRenameDialog_KeyDown;
            DataContext = this;
        }

        private void EditNumberDialog_Loaded(object sender, RoutedEventArgs e)
        {
            Title = _dialogTitle;
            dialogTitleLabel.Content = _dialogTitle;
        }

        private void EntityRenameDialog_KeyDown( object sender, KeyEventArgs e )
        {
            // Escape cancels: setting DialogResult to false closes a dialog shown with ShowDialog.
            if (e.Key.Equals(Key.Escape))
                DialogResult = false;
        }

        private void bOk_Click( object sender, RoutedEventArgs e )
        {
            // An empty text box leaves the dialog open; only a non-empty entry closes it with
            // true.
            if (tbValue.Text.Length > 0)
            {
                DialogResult = true;
            }
        }

        private void Window_Loaded( object sender, RoutedEventArgs e )
        {
            tbValue.Focus();
        }

        private void tbValue_TextChanged( object sender, TextChangedEventArgs e )
        {

        }

        private void tbValue_ValueChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            
        }
    }
}
