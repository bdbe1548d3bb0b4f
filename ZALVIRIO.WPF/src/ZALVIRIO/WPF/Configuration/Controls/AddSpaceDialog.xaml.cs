/*
 * Modal dialog that asks for a space name; the caller checks DialogResult, then reads SpaceName
 * and UseDropbox, which are set only when OK is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZALVIRIO.WPF.Configuration.Controls {
    public partial class AddSpaceDialog : Window {
        #region Variables

        private bool _isDropboxAvailable = false;

        #endregion Variables

        #region Constructor

        /// <summary>
        /// The flag is stored before InitializeComponent and read in Window_Loaded to decide
        /// whether the storage-location panel is shown.
        /// </summary>
        public AddSpaceDialog(bool isDropboxAvailable) {
            this._isDropboxAvailable = isDropboxAvailable;
            InitializeComponent();
        }

        #endregion Constructor

        #region Properties

        public string SpaceName { get; internal set; }

        public bool UseDropbox { get; internal set; }

        #endregion Properties

        #region Event Wire Ups

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            if (this._isDropboxAvailable) {
                this.spStorageLocation.Visibility = System.Windows.Visibility.Visible;
            }
            this.tbSpaceName.Focus();
        }

        /// <summary>
        /// Hidden, rather than Collapsed, keeps the placeholder's layout space, so the surrounding
        /// controls do not shift when the prompt disappears.
        /// </summary>
        private void tbSpaceName_TextChanged(object sender, TextChangedEventArgs e) {
            if (this.tbSpaceName.Text.Length > 0) {
                if (this.tbSpaceWelcomeText.Visibility == System.Windows.Visibility.Visible) this.tbSpaceWelcomeText.Visibility = System.Windows.Visibility.Hidden;
            } else if (this.tbSpaceName.Text.Length == 0) this.tbSpaceWelcomeText.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// The name is trimmed first, so an all-whitespace entry yields DialogResult false;
        /// UseDropbox is set to false whatever the storage panel shows.
        /// </summary>
        private void bOk_Click(object sender, RoutedEventArgs e) {
            this.SpaceName = this.tbSpaceName.Text.Trim();
            this.UseDropbox = false;

            if (this.SpaceName.Length > 0) this.DialogResult = true;
            else this.DialogResult = false;
        }

        #endregion Event Wire Ups

    }
}
