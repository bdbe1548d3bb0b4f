/*
 * Lets the user choose a kind to create from the ontology's creatable kinds, or define and save a
 * new kind first. The list is rebuilt from KindsIndex on load and after each successful save, and
 * the newly saved kind is then preselected. OK is enabled only while an item is selected, and OK
 * stores that item in SelectedKind.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Semantic.Ontology;

namespace System.Windows.Controls.Dialogs
{
    public partial class CreateNewKindDialog : Window
    {
        public Kind SelectedKind { get; private set; }
        public Kind LastCreatedKind { get; private set; }
        private System.Collections.ObjectModel.ObservableCollection<Kind> Kinds = new System.Collections.ObjectModel.ObservableCollection<Kind>();

        public CreateNewKindDialog()
        {
            Loaded += CreateNewKindDialog_Loaded;
            InitializeComponent();
        }

        private void CreateNewKindDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The SelectionChanged handler is attached after the first load, so it does not run
            // while the list is first filled.
            LoadOrRefreshAllKindsList();

            CreatableKindsListView.SelectionChanged += CreatableKindsListView_SelectionChanged;
        }

        private void LoadOrRefreshAllKindsList ()
        {
            Kinds.Clear();

            // Loads all createable kinds from ontology
            foreach (KeyValuePair<Kind, TreeNode<Kind>> knownKind in SystemInformationModel.Instance.OntologyGraph.KindsIndex)
            {
                var kind = knownKind.Key;

                if (kind.IsHidden)
                    continue;

                // Besides hidden and data-organizational kinds, abstract kinds and the one kind
                // matched by ShortName below are excluded.
                if (kind.IsAbstract)
                    continue;

                if (kind.IsDataOrganizationalType)
                    continue;

                if (kind.ShortName == "DalviRia.Kinds.AbstractKind")
                    continue;

                Kinds.Add(kind);
            }

            CreatableKindsListView.ItemsSource = Kinds;

            // Selects the last created kind if any
            if (LastCreatedKind != null)
            {
                // If the new kind is excluded by the filters, IndexOf gives -1 and the list ends
                // up with no selection.
                var newKindIndex = Kinds.IndexOf(LastCreatedKind);
                CreatableKindsListView.SelectedIndex = newKindIndex;
                CreatableKindsListView.ScrollIntoView(CreatableKindsListView.SelectedItem);
            }
        }

        private void CreatableKindsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CreatableKindsListView.SelectedIndex != -1)
                bOk.IsEnabled = true;
            else
                bOk.IsEnabled = false;
        }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, OK closes the dialog with false.
            if (CreatableKindsListView.SelectedIndex == -1)
                DialogResult = false;
            else
            {
                SelectedKind = CreatableKindsListView.SelectedItem as Kind;
                DialogResult = true;
            }     
        }

        private void bDefineNewKind_Click(object sender, RoutedEventArgs e)
        {
            AddNewOrEditKindDialog ankd = new AddNewOrEditKindDialog(null);
            if ((bool)ankd.ShowDialog())
            {
                // Saves the new kind here
                var newKinds = new List<AppEntityKindDefinition>();
                newKinds.Add(ankd.Kind.ToAppEntityKindDefinition());

                // The kind is registered in the ontology graph before the save is tried; only a
                // successful save marks it as LastCreatedKind and refreshes the list.
                SystemInformationModel.Instance.OntologyGraph.RegisterKinds(newKinds);

                if (SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies())
                {
                    LastCreatedKind = ankd.Kind;
                    LoadOrRefreshAllKindsList();
                }
                else
                {
                    MessageBox.Show("Sorry but I was unable to save your custom kind", "DalviRia");
                }
                

            }
        }
    }
}
