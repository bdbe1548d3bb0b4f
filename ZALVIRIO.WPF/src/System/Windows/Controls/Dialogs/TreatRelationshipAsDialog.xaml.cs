/*
 * Sets up a dialog window from its XAML markup, but its OK, define-new-relationship and load
 * handlers have empty bodies, so the window sets no DialogResult itself.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace System.Windows.Controls.Dialogs
{
	/// <summary>
	/// Interaction logic for TreatRelationshipAsDialog.xaml
	/// </summary>
	public partial class TreatRelationshipAsDialog : Window
	{
		public TreatRelationshipAsDialog()
		{
			this.InitializeComponent();
		}

        private void bOk_Click(object sender, RoutedEventArgs e)
        {

        }

        private void bDefineNewRelationship_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
