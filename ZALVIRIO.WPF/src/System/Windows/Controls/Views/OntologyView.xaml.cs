/*
 * Browses an ontology graph held by a SystemInformationModel: a tree of kinds, property
 * definitions and relationship definitions, each shown in its own grid that one of the three Show
 * methods reveals. Setting the DataContext to a kind id string selects that kind through
 * SetCurrentKind, which rebuilds the parent, sibling and child links and re-filters a shared view
 * of all entities; any DataContext change also reloads the property and relationship lists. SIM
 * and ParentWindow must be assigned first, because those paths use them unchecked. The edit
 * handlers open a dialog and push its result into the graph of SystemInformationModel.Instance,
 * then refresh the view only if saving the custom ontologies succeeds.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Controls.Dialogs;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.WPF;

namespace System.Windows.Controls.Views
{
    public partial class OntologyView : UserControl
    {
        private SystemInformationModel sim;
        /// <summary>
        /// Source of the OntologyGraph and AllEntities that feed every list here; it must be set
        /// before the DataContext first changes.
        /// </summary>
        internal SystemInformationModel SIM { get { return sim; } set { sim = value; } }
        
        /// <summary>
        /// Built on the first SetCurrentKind call and reused afterwards, so it stays bound to the
        /// AllEntities collection that SIM held at that moment.
        /// </summary>
        public ICollectionView AllEntitiesView { get; private set; }
        
        /// <summary>
        /// Node shown in the kind panel, and the kind the entity filter and the edit button work
        /// from; it stays null until a kind id is resolved.
        /// </summary>
        private TreeNode<Kind> currentKind;

        /// <summary>
        /// Owning window; the Show methods hide its hamburger pane and a kind edit asks it to
        /// reload the graph.
        /// </summary>
        public System.Windows.OntologyWindow ParentWindow { get; internal set; }

        public OntologyView()
        {
            InitializeComponent();

            // DataContext drives kind selection, so the handler is attached once here for the life
            // of the control.
            DataContextChanged += OntologyView_DataContextChanged;
            Loaded += OntologyView_Loaded;
        }
        
        /// <summary>
        /// Each Show method sets all three grids, so exactly one is visible whatever was shown
        /// before; only this one also reveals the kind editor, section headers and rules.
        /// </summary>
        public void ShowAllItems()
        {
            ParentWindow.HideHamburgerPane();

            itemsViewGrid.Visibility = Visibility.Visible;
            propertiesViewGrid.Visibility = Visibility.Collapsed;
            relationshipsViewGrid.Visibility = Visibility.Collapsed;

            editKindDockPanel.Visibility = Visibility.Visible;
            ontologySections.Visibility = Visibility.Visible;

            hRule_Copy.Visibility = Visibility.Visible;
            hRuleShadow.Visibility = Visibility.Visible;

            currentScopeTextBlock.Text = "Kinds";
        }

        public void ShowProperties()
        {
            ParentWindow.HideHamburgerPane();

            propertiesViewGrid.Visibility = Visibility.Visible;
            itemsViewGrid.Visibility = Visibility.Collapsed;
            relationshipsViewGrid.Visibility = Visibility.Collapsed;

            editKindDockPanel.Visibility = Visibility.Collapsed;
            ontologySections.Visibility = Visibility.Collapsed;

            hRule_Copy.Visibility = Visibility.Collapsed;
            hRuleShadow.Visibility = Visibility.Collapsed;

            currentScopeTextBlock.Text = "Properties";
        }

        public void ShowRelationships()
        {
            ParentWindow.HideHamburgerPane();

            propertiesViewGrid.Visibility = Visibility.Collapsed;
            itemsViewGrid.Visibility = Visibility.Collapsed;
            relationshipsViewGrid.Visibility = Visibility.Visible;

            editKindDockPanel.Visibility = Visibility.Collapsed;
            ontologySections.Visibility = Visibility.Collapsed;

            hRule_Copy.Visibility = Visibility.Collapsed;
            hRuleShadow.Visibility = Visibility.Collapsed;

            currentScopeTextBlock.Text = "Relationships";
        }

        private void OntologyView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a string DataContext is read as a kind id; any other value skips kind selection
            // but still reloads both definition lists below.
            if (DataContext != null && DataContext.GetType() == typeof(string))
            {
                string currentKindId = DataContext.ToString();
                TreeNode<Kind> kindNode = null;

                // An unknown id shows an error and leaves the previously selected kind on screen.
                if (SIM.OntologyGraph.TryGetKindNode(currentKindId, out kindNode))
                {
                    SetCurrentKind(kindNode);
                }
                else
                {
                    MessageBox.Show("Given kind is unknown", "Ontology View", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            RefreshProperties();
            RefreshRelationships();
        }
        
        public void RefreshRelationships()
        {
            // Relationship lists are split by the custom flag and by comparing AppId with
            // Guid.Empty's string form, and system relationships are left out of all three. For
            // example, a custom relationship whose AppId is not that string matches none of the
            // three filters.
            builtInRelationsListBox.ItemsSource = SIM.OntologyGraph.RelationshipsIndex
               .Where(k => k.Value.IsSystem == false && k.Value.IsCustomOntologyType == false && k.Value.AppId == Guid.Empty.ToString())
               .ToList();

            customRelationsListBox.ItemsSource = SIM.OntologyGraph.RelationshipsIndex
                .Where(k => k.Value.IsSystem == false && k.Value.IsCustomOntologyType == true && k.Value.AppId == Guid.Empty.ToString())
                .ToList();

            appDefinedRelationsListBox.ItemsSource = SIM.OntologyGraph.RelationshipsIndex
               .Where(k => k.Value.IsSystem == false && k.Value.IsCustomOntologyType == false && k.Value.AppId != Guid.Empty.ToString())
               .ToList();
        }

        public void RefreshProperties()
        {
            // Unlike the relationship filters, the custom list ignores AppId and the app-defined
            // list ignores the custom flag, so a custom property with an app id appears in both
            // lists. Hidden properties are excluded everywhere.
            allOtherPropertiesListBox.ItemsSource = SIM.OntologyGraph.PropertiesIndex
               .Where(k => k.Value.IsHidden == false && k.Value.IsCustomOntologyType == false && k.Value.AppId == Guid.Empty.ToString())
               .ToList<KeyValuePair<string, AppPropertyDefinition>>();

            customPropertiesListBox.ItemsSource = SIM.OntologyGraph.PropertiesIndex
                .Where(k => k.Value.IsHidden == false && k.Value.IsCustomOntologyType == true)
                .ToList<KeyValuePair<string, AppPropertyDefinition>>();

            appDefinedPropertiesListBox.ItemsSource = SIM.OntologyGraph.PropertiesIndex
               .Where(k => k.Value.IsHidden == false && k.Value.AppId != Guid.Empty.ToString())
               .ToList<KeyValuePair<string, AppPropertyDefinition>>();
        }
        
        private void OntologyView_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #region Kind Controls
        /// <summary>
        /// Fills the kind panel in a fixed order: labels and provider, then parent, sibling and
        /// child links, then the entity list, which must come last because its filter reads
        /// currentKind.
        /// </summary>
        private void SetCurrentKind(TreeNode<Kind> kindNode)
        {
            currentKind = kindNode;

            this.currentKindTextBlock.Text = kindNode.Value.DisplayNameSingular;
            this.currentKindTextBlock.Custom = kindNode;

            this.currentKindDisplayName.Text = kindNode.Value.DisplayNameSingular;

            if (kindNode.Value.IsBuiltIn)
                this.currentKindProvider.Text = "Built-In";
            else
                this.currentKindProvider.Text = kindNode.Value.Provider.Title;



            // Overrides the provider text set just above. Only user-defined kinds get the edit
            // button; built-in or provider kinds show the icon instead.
            if (kindNode.Value.IsCustomOntologyType)
            {
                currentKindProvider.Text = "User-defined";
                editKindButton.Visibility = Visibility.Visible;
                currentKindIcon.Visibility = Visibility.Hidden;
            }
            else
            {
                editKindButton.Visibility = Visibility.Hidden;
                currentKindIcon.Visibility = Visibility.Visible;
            }

            // Only TextBlockEx children are removed, so other children of the panel stay. The list
            // is copied first because removing from Children while enumerating it would throw.
            var labels = parentsStackPanel.Children.OfType<TextBlockEx>().ToList();
            foreach (var label in labels)
            {
                this.parentsStackPanel.Children.Remove(label);
            }
            // Ancestors are collected through the Parent selector, and the order GetAncestors
            // returns is reversed before the links are laid out.
            List<TreeNode<Kind>> ancestors = kindNode.GetAncestors(x => x.Parent).ToList();
            ancestors.Reverse();
            foreach (var ancestor in ancestors)
            {
                // A node with no parent gets a plain label; every other ancestor gets a "> "
                // prefix, so a root "Thing" shows as "Thing" and a kind under it, "Person", as ">
                // Person".
                bool hasParent = true;
                if (ancestor.Parent == null) hasParent = false;
                var textBlock = AddPropertySectionValue(ancestor, true, hasParent);
                this.parentsStackPanel.Children.Add(textBlock);
            }

            var siblingTextBlocks = siblingsStackPanel.Children.OfType<TextBlockEx>().ToList();
            foreach (var textBlock in siblingTextBlocks)
            {
                this.siblingsStackPanel.Children.Remove(textBlock);
            }

            if (kindNode.Siblings != null)
            {
                var siblings = kindNode.Siblings;

                foreach (TreeNode<Kind> sib in siblings)
                {
                    // Siblings can contain the selected kind itself, which is skipped by comparing
                    // node values.
                    if (sib.Value == kindNode.Value) continue;

                    var textBlock = AddPropertySectionValue(sib, false);
                    this.siblingsStackPanel.Children.Add(textBlock);
                }
            }

            var childTextBlocks = childrenStackPanel.Children.OfType<TextBlockEx>().ToList();
            foreach (var textBlock in childTextBlocks)
            {
                this.childrenStackPanel.Children.Remove(textBlock);
            }

            if (kindNode.Nodes != null)
            {
                var children = kindNode.Nodes;

                foreach (TreeNode<Kind> child in children)
                {
                    var textBlock = AddPropertySectionValue(child, false);
                    this.childrenStackPanel.Children.Add(textBlock);
                }
            }

            // The filter delegate reads currentKind when Refresh runs, so one view serves every
            // later selection.
            if (AllEntitiesView == null)
            {
                var view = new CollectionViewSource { Source = SIM.AllEntities }.View;
                view.Filter = FilterByCurrentKind;
                AllEntitiesView = view;
            }

            this.allItemsListView.ItemsSource = AllEntitiesView;
            // Refresh re-runs FilterByCurrentKind over every entity for the newly set kind.
            AllEntitiesView.Refresh();

            // Update displaying
            if (AllEntitiesView as CollectionView != null)
            {
                string text = "items";

                // The count is taken after filtering, so 1 match gives "Displaying 1 item" and 3
                // matches give "Displaying 3 items".
                if ((AllEntitiesView as CollectionView).Count == 1) text = "item";

                this.displayingTitleTextBlock.Text = "Displaying " + (AllEntitiesView as CollectionView).Count + " " + text;
            }            
        }

        /// <summary>
        /// Accepts only live IEntity objects whose kind resolves in the graph to currentKind or a
        /// descendant of it. With Person selected, an entity of a kind nested under Person passes,
        /// and an entity whose kind id is not in the graph is rejected.
        /// </summary>
        private bool FilterByCurrentKind(object obj)
        {
            if (obj == null) return false;

            IEntity entity = obj as IEntity;
            if (entity == null) return false;
            if (entity.IsLive == false) return false;

            TreeNode<Kind> testingKindNode = null;
            if (SIM.OntologyGraph.TryGetKindNode(entity.Kind, out testingKindNode))
            {
                if (testingKindNode.Equals(currentKind)) return true;
                if (currentKind.IsAncestorOf(testingKindNode)) return true;
            }

            return false;
        }

        /// <summary>
        /// Builds one clickable kind label for the parent, sibling and child panels; clicking it
        /// calls SetCurrentKind on that node, so users move through the tree from label to label.
        /// </summary>
        private TextBlockEx AddPropertySectionValue(TreeNode<Kind> node, bool isParent, bool hasParent = false)
        {
            TextBlockEx kindTextBlock = new TextBlockEx();

            if (hasParent)
                kindTextBlock.Text = "> " + node.Value.DisplayNameSingular;
            else
                kindTextBlock.Text = node.Value.DisplayNameSingular;

            kindTextBlock.FontSize = 14;
            kindTextBlock.Foreground = (Media.Brush)new BrushConverter().ConvertFrom("#CC4C4C4C");
            kindTextBlock.Hyperlink = (Media.Brush)new BrushConverter().ConvertFrom("#FF5B96D3");

            kindTextBlock.Custom = node;
            kindTextBlock.Cursor = Cursors.Hand;
            kindTextBlock.Hyperlink = this.currentKindTextBlock.Hyperlink;
            // The lambda captures node, so each label reselects its own kind even though the
            // panels are rebuilt by that call.
            kindTextBlock.Clicked += (object o, EventArgs e) => { if (o != null) { SetCurrentKind(node); } };

            // Parent links get a 5-unit right margin and the other links 12.
            if (isParent)
                kindTextBlock.Margin = new Thickness(0, 0, 5, 5);
            else
                kindTextBlock.Margin = new Thickness(0, 0, 12, 5);

            return kindTextBlock;
        }
        #endregion        

        #region EntitySemanticPropertiesDialog

        /// <summary>
        /// A touch on a TextBlock is marked handled so it does not open the dialog; any other
        /// sender goes to ShowItemProperties.
        /// </summary>
        private void ontologyViewListViewItem_TouchUp(object sender, TouchEventArgs e)
        {
            TextBlock txtBlock = sender as TextBlock;
            if (txtBlock != null)
            {
                e.Handled = true;
            }
            else
                ShowItemProperties(sender);
        }

        /// <summary>
        /// Show entity semantic property dialog.
        /// </summary>
        private void ShowItemProperties(object sender)
        {
            // Acts only when the sender is a Grid whose DataContext is an IEntity, and returns
            // quietly otherwise. Without a ParentWindow it throws instead of opening the dialog.
            Grid grid = sender as Grid;
            if (grid == null) return;
            IEntity entity = grid.DataContext as IEntity;
            if (entity == null) return;
            if (ParentWindow == null) throw new Exception("Ontology View is disconnected from its parent ZALVIRIO.WPF.Frame");
            SIM.ShowEntitySemanticProperties(entity, ParentWindow);
        }

        /// <summary>
        /// Mirrors the touch handler for mouse clicks; a TextBlock sender must have a non-null Tag,
        /// because ToString is called on it directly.
        /// </summary>
        private void ontologyViewListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TextBlock text = sender as TextBlock;
            if (text != null)
            {
                string tag = text.Tag.ToString();
                if (tag == "EntitySemanticPropertiesKindTextBlock")
                    MessageBox.Show("Event bubbled from Entity Semantic Properties Dialog");
                e.Handled = true;
            }
            else
                ShowItemProperties(sender);
        }
        #endregion

        /// <summary>
        /// The button is visible only for user-defined kinds. The old and new definitions are sent
        /// as one pair to UpdateKinds. After a successful save the window reloads the graph, and
        /// the edited kind's node is then looked up in KindsIndex with the dialog's Kind as key and
        /// reselected.
        /// </summary>
        private void editKindButton_Click(object sender, RoutedEventArgs e)
        {
            var addNewOrEditKindDialog = new AddNewOrEditKindDialog(currentKind.Value);
            // ShowDialog returns a nullable bool; only an explicit true applies the edit.
            if (addNewOrEditKindDialog.ShowDialog().Value == true)
            {
                // updated kinds
                var UpdatedKinds = new List<Tuple<AppEntityKindDefinition, AppEntityKindDefinition>>();
                UpdatedKinds.Add(new Tuple<AppEntityKindDefinition, AppEntityKindDefinition>(currentKind.Value.ToAppEntityKindDefinition(), addNewOrEditKindDialog.Kind.ToAppEntityKindDefinition()));

                SystemInformationModel.Instance.OntologyGraph.UpdateKinds(UpdatedKinds);
                if (SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies())
                {
                    ParentWindow.LoadOrUpdateOntologyGraph();

                    var updatedKind = SystemInformationModel.Instance.OntologyGraph.KindsIndex[addNewOrEditKindDialog.Kind];
                    SetCurrentKind(updatedKind);
                }
                else
                {
                    MessageBox.Show("Sorry but I was unable to save your custom kind", "Callavio Universe");
                }
            }
        }

        private void customRelationListBoxItemLayoutRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Each custom property row is a StackPanel whose DataContext is one key/value entry from
        /// PropertiesIndex. The edited definition goes through RegisterProperties and a save, and
        /// the lists are reloaded only when saving succeeds.
        /// </summary>
        private void CustomPropertiesListBoxItemLayoutRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender == null) return;
            var grid = sender as Controls.StackPanel;
            if (grid == null) return;

            var dataContext = grid.DataContext;

            // Any exception in here is swallowed, whether from the cast, the dialog or the save,
            // so a failure leaves the lists unchanged and shows no message.
            try
            {
                var customProp = (KeyValuePair<string, AppPropertyDefinition>)dataContext;
                var addNewOrEditPropertyDialog = new AddNewOrEditPropertyDialog(customProp.Value);

                if (addNewOrEditPropertyDialog.ShowDialog().Value == true)
                {
                    // add new properties
                    var newProperties = new List<AppPropertyDefinition>();
                    newProperties.Add(addNewOrEditPropertyDialog.Property);

                    SystemInformationModel.Instance.OntologyGraph.RegisterProperties(newProperties);

                    if (SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies())
                    {
                        this.RefreshProperties();
                    }
                    else
                    {
                        MessageBox.Show("Failed to save your custom property");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void appDefinedRelationListBoxItem_Edit_Button_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Works like the custom property handler, except the sender is the row's button and its
        /// DataContext is an entry from RelationshipsIndex.
        /// </summary>
        private void customRelationListBoxItem_Edit_Button_Click(object sender, RoutedEventArgs e)
        {

            if (sender == null) return;
            var button = sender as Wpf.Ui.Controls.Button;
            if (button == null) return;

            var dataContext = button.DataContext;

            try
            {
                var @relationship = (KeyValuePair<string, AppRelationshipDefinition>)dataContext;
                var addNewOrEditRelationshipDialog = new AddNewOrEditRelationshipDialog(relationship.Value);

                if (addNewOrEditRelationshipDialog.ShowDialog().Value == true)
                {
                    // add new relationship
                    var newRelationships = new List<AppRelationshipDefinition>();
                    newRelationships.Add(addNewOrEditRelationshipDialog.Relationship);

                    // The edited relationship goes through RegisterRelationships and is then
                    // saved. The relationship lists are reloaded only on success, and exceptions
                    // are swallowed by the catch below.
                    SystemInformationModel.Instance.OntologyGraph.RegisterRelationships(newRelationships);

                    if (SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies())
                    {
                        this.RefreshRelationships();
                    }
                    else
                    {
                        MessageBox.Show("Sorry but I was unable to save your custom relationship", "Callavio Universe");
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
