/*
 * A combo box that opens its drop-down when Enter is pressed while closed, and marks the key
 * handled there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace System.Windows.Controls {

    public partial class TouchComboBox : ComboBox {

        public TouchComboBox() {
            InitializeComponent();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            if (e.Key == Key.Enter && !IsDropDownOpen) {
                e.Handled = true;
                IsDropDownOpen = true;
            }

            base.OnPreviewKeyDown(e);
        }
    }
}
