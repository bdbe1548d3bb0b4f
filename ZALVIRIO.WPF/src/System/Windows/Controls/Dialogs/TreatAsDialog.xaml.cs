/*
 * Lets the user pick an ontology kind to treat an item as, or define a new kind on the spot. On
 * load it fills a shared observable collection with the kinds from the global ontology graph's
 * kind index that are not hidden, not abstract and not data-organizational, and binds the list to
 * it. It then hooks selection changes so that OK is enabled only while a kind is selected. OK
 * stores the selected kind in NewKind and closes with DialogResult true. Defining a new kind opens
 * the add/edit dialog, registers and saves the kind, and on a successful save remembers it as
 * LastCreatedKind and reloads the list with it selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace System.Windows.Controls.Dialogs
{
	/// <summary>
	/// Interaction logic for TreatAsDialog.xaml
	/// </summary>
	public partial class TreatAsDialog : Window
	{
        public ZALVIRIO.Semantic.Ontology.Kind NewKind { get; private set; }
        /// <summary>
        /// Cleared and refilled on each reload instead of replaced, so the list keeps its binding
        /// to this same instance.
        /// </summary>
        ObservableCollection<ZALVIRIO.Semantic.Ontology.Kind> Kinds = new ObservableCollection<ZALVIRIO.Semantic.Ontology.Kind>();
        public ZALVIRIO.Semantic.Ontology.Kind LastCreatedKind { get; private set; }

        public TreatAsDialog()
		{
			this.InitializeComponent();
		}

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadOrRefreshAllKinds();

            // Attached after the first fill, so only selection changes made after loading toggle
            // the OK button.
            this.TreatAsKindsListView.SelectionChanged += this.TreatAsKindsListView_SelectionChanged;
        }
        void LoadOrRefreshAllKinds()
        {
            Kinds.Clear();
            foreach (var kvp in ZALVIRIO.Core.SystemInformationModel.Instance.OntologyGraph.KindsIndex)
            {
                Kind k = kvp.Key;

                if (k.IsHidden)
                    continue;
                if (k.IsAbstract)
                    continue;
                if (k.IsDataOrganizationalType)
                    continue;

                Kinds.Add(k);
            }
            this.TreatAsKindsListView.ItemsSource = Kinds;

            // Set only after a new kind was saved; if that kind is filtered out above, IndexOf
            // returns -1, which clears the selection.
            if (LastCreatedKind != null)
            {
                var lastCreatedKindIndex = Kinds.IndexOf(LastCreatedKind);
                TreatAsKindsListView.SelectedIndex = lastCreatedKindIndex;

                this.TreatAsKindsListView.ScrollIntoView(TreatAsKindsListView.SelectedItem);
            }
        }
        private void TreatAsKindsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex -1 means nothing is selected, so OK is enabled only while some kind is
            // selected.
            if (this.TreatAsKindsListView.SelectedIndex == -1)
                bOk.IsEnabled = false;
            else
                bOk.IsEnabled = true;
        }

        private void treatAsKindListViewItem_TouchDown(object sender, TouchEventArgs e)
        {

        }

        private void treatAsKindListViewItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            // With no selection the dialog closes with false, and NewKind keeps its previous
            // value.
            if (TreatAsKindsListView.SelectedIndex == -1)
            {
                this.DialogResult = false;
            }
            else
            {
                // Items come from Kinds, so the cast yields the chosen Kind.
                NewKind = TreatAsKindsListView.SelectedItem as ZALVIRIO.Semantic.Ontology.Kind;
                this.DialogResult = true;
            }
        }

        private void bDefineNewKind_Click(object sender, RoutedEventArgs e)
        {
            var newAddEditKindDialog = new AddNewOrEditKindDialog(null);
            if (newAddEditKindDialog.ShowDialog() == true)
            {
                // Register kind
                List<AppEntityKindDefinition> newKindsList = new List<AppEntityKindDefinition>();
                newKindsList.Add(newAddEditKindDialog.Kind.ToAppEntityKindDefinition());
                
                // The kind is registered in the graph before the save is attempted, so it stays
                // registered even when saving fails.
                SystemInformationModel.Instance.OntologyGraph.RegisterKinds(newKindsList, false);
                
                // Try save it
                if(SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies())
                {
                    // Set before the reload so that LoadOrRefreshAllKinds can select and scroll to
                    // the new kind.
                    LastCreatedKind = newAddEditKindDialog.Kind;
                    LoadOrRefreshAllKinds();
                }
                else
                {
                    MessageBox.Show("Sorry but I was unable to save your custom kind", "Northwind Workspace");
                }
            }
        }
    }
}
