/*
 * Modal dialog that asks for a name. The caller sets Kind and optionally Value, shows the dialog,
 * and reads Value, which is the text box contents, once it returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace System.Windows.Controls.Dialogs
{
    /// <summary>
    /// Interaction logic for EntityRenameDialog.xaml
    /// </summary>
    public partial class EntityRenameDialog
    {
        public string Value { get { return tbValue.Text; } set { tbValue.Text = value; } }
        /// <summary>
        /// Write-only: it sets the prompt label, so a Kind of "Folder" shows "Name this folder". A
        /// null value throws when it is lowercased.
        /// </summary>
        public string Kind { set { nameThisLabel.Content = "Name this " + value.ToLowerInvariant(); } }

        public EntityRenameDialog()
        {
            InitializeComponent();
            KeyDown += EntityRenameDialog_KeyDown;
            DataContext = this;
        }

        private void EntityRenameDialog_KeyDown( object sender, KeyEventArgs e )
        {
            if (e.Key.Equals(Key.Escape))
                DialogResult = false;
        }

        private void bOk_Click( object sender, RoutedEventArgs e )
        {
            // OK with an empty box leaves the dialog open, so a result of true comes only with a
            // non-empty name.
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
    }
}
