/*
 * Lets the user define a new custom relationship between kinds, or extend an existing one, by
 * giving it a name, a description for each direction, and from/to kind pairs. Each pair is a Guid
 * added to both KindsFromListView and KindsToListView, so the rows in the two lists match by
 * identity. When each row's templated ComboBox loads, it is filled from the shared Kinds
 * collection. On load, the ontology's visible, non-organizational kinds fill Kinds. In edit mode
 * the existing pairs are shown and the short name is locked; otherwise one pair row is added. OK
 * walks the pairs list, finds each row's ComboBoxes through the item containers, and writes the
 * selected ShortNames into Relationship.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Semantic.Ontology;

namespace System.Windows.Controls.Dialogs
{
    public partial class AddNewOrEditRelationshipDialog : Window
    {
        /// <summary>
        /// Set by the edit constructor, or created in bOk_Click for a new relationship; callers
        /// read it after the dialog returns true.
        /// </summary>
        public AppRelationshipDefinition Relationship { get; private set; }

        /// <summary>
        /// True only when both kinds passed to the parameterized constructor are non-empty; then
        /// each loading ComboBox preselects those kinds instead of the first item.
        /// </summary>
        public bool ReplacePredefinedPair { get; private set; } = false;
        
        /// <summary>
        /// Lets ValidateInput enable OK without any new pair row, since an edited relationship
        /// already has its pairs.
        /// </summary>
        public bool EditMode { get; private set; } = false;


        private string _kindTo;
        private string _kindFrom;
        
        /// <summary>
        /// Shared ItemsSource of every kind ComboBox in both ListViews; filled once in the Loaded
        /// handler.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Kind> Kinds = new System.Collections.ObjectModel.ObservableCollection<Kind>();
        /// <summary>
        /// Every pair Guid in creation order; bOk_Click iterates this list rather than the ListView
        /// items.
        /// </summary>
        private List<Guid> pairs = new List<Guid>();


        /// <summary>
        /// A null definition throws before InitializeComponent runs. Loaded is hooked here, and the
        /// handler later sees the stored Relationship.
        /// </summary>
        public AddNewOrEditRelationshipDialog(AppRelationshipDefinition reldef)
        {
            Loaded += AddNewOrEditRelationshipDialog_Loaded;
            if (reldef == null) throw new Exception("An AppRelationshipDefinition should be provided");
            Relationship = reldef;
            EditMode = true;
            InitializeComponent();
        }

        /// <summary>
        /// Both arguments must be non-null, since their Length is read.
        /// </summary>
        public AddNewOrEditRelationshipDialog(string kindFrom = "", string kindTo = "")
        {
            Loaded += AddNewOrEditRelationshipDialog_Loaded;
            _kindFrom = kindFrom;
            _kindTo = kindTo;

            if (kindFrom.Length > 0 && kindTo.Length > 0)
            {
                ReplacePredefinedPair = true;
            }

            if (Relationship == null) EditMode = false;

            InitializeComponent();
        }

        /// <summary>
        /// Runs once the window and its named controls exist.
        /// </summary>
        private void AddNewOrEditRelationshipDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Loads all createable kinds in the ontology
            foreach (KeyValuePair<Kind, TreeNode<Kind>> knownKind in SystemInformationModel.Instance.OntologyGraph.KindsIndex)
            {
                var kind = knownKind.Key;

                // Hidden and data-organizational kinds are left out; unlike CreateNewKindDialog,
                // abstract kinds stay selectable here.
                if (kind.IsHidden)
                    continue;

                if (kind.IsDataOrganizationalType)
                    continue;

                Kinds.Add(kind);
            }

            // The AppRelationshipDefinition provided, if edit mode is enabled
            if (Relationship != null)
            {
                // The short name identifies the existing relationship, so it cannot be changed.
                tbShortName.IsEnabled = false;
                PreloadedKindPairsListView.Visibility = System.Windows.Visibility.Visible;
                PreloadedKindPairsListView.ItemsSource = Relationship.AllowedParticipatingKinds;
                tbShortName.Text = Relationship.Relation;
                tbFromDisplayName.Text = Relationship.DescriptionFrom;
                tbToDisplayName.Text = Relationship.Description;
                // Returning here skips AddNewKindsPair, so in edit mode pairs stays empty until
                // the user clicks add; the existing pairs appear only in
                // PreloadedKindPairsListView.
                return;
            }
            else
            {
                // Adds a single pair of kinds so that the User can import one at the beginning
                AddNewKindsPair();
            }
        }

        /// <summary>
        /// Runs for each ComboBox in the row template as it loads, including rows added later by
        /// bAddKindTo_Click.
        /// </summary>
        private void ListViewKindComboBoxItem_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (cb == null)
                return;

            cb.ItemsSource = Kinds;
            
            if (!ReplacePredefinedPair)
            {
                cb.SelectedIndex = 0;
            } 
            else
            {
                // Both ListViews use the same template, so the parent ListView's name tells
                // whether this ComboBox is on the from side or the to side.
                ListView lv = GetListViewFromChild(cb);

                if (lv != null)
                {
                    string existingKind = string.Empty;

                    if (lv.Name == KindsFromListView.Name)
                    {
                        existingKind = _kindFrom;
                    }else if(lv.Name == KindsToListView.Name)
                    {
                        existingKind = _kindTo;
                    }

                    if(existingKind.Length > 0)
                    {
                        // Matches by ShortName. If _kindFrom is "A" and that kind sits at index 3,
                        // index 3 is selected; with no match SelectedIndex stays -1 and the
                        // fallback below picks the first kind.
                        var ek = Kinds.FirstOrDefault(k => k.ShortName == existingKind);
                        if(ek != null)
                            cb.SelectedIndex = Kinds.IndexOf(ek);
                    }
                }

                if (cb.SelectedIndex == -1)
                    cb.SelectedIndex = 0; // Selects a default value to start
            }

        }
        /// <summary>
        /// Recursively walks up the visual tree and returns the nearest ListView ancestor, or null
        /// when the root is reached.
        /// </summary>
        private ListView GetListViewFromChild (DependencyObject obj)
        {
            if (obj == null) return null;

            DependencyObject parent = VisualTreeHelper.GetParent(obj);

            if (parent == null) return null;

            if (parent is ListView)
                return parent as ListView;
            else
                return GetListViewFromChild(parent);
            
        }


        private void bAddKindTo_Click(object sender, RoutedEventArgs e)
        {
            AddNewKindsPair();
        }

        /// <summary>
        /// Row N in each list belongs to the same pair because the same Guid goes into both
        /// ListViews; it is also recorded in pairs for bOk_Click.
        /// </summary>
        private Guid AddNewKindsPair ()
        {
            // Adds a pair of item Ids, used to link Kind names in comboboxes in the two ListViews
            var pairId = Guid.NewGuid();
            KindsFromListView.Items.Add(pairId);
            KindsToListView.Items.Add(pairId);
            pairs.Add(pairId);
            return pairId;
        }


        /// <summary>
        /// Setting DialogResult closes the window.
        /// </summary>
        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            // Build a new Relationship or edit one
            if(Relationship == null)
            {
                Relationship = new AppRelationshipDefinition();
                Relationship.DescriptionFrom = tbFromDisplayName.Text;
                Relationship.Description = tbToDisplayName.Text;
                Relationship.Relation = tbShortName.Text;
                Relationship.IsSystem = false;
                Relationship.IsCustomOntologyType = true;
                Relationship.AppId = Guid.Empty.ToString();
                Relationship.AllowedParticipatingKinds = new List<Tuple<string, string>>();

                foreach (var pairId in pairs)
                {
                    // Find the combobox with the selected kind

                    Guid fromId = KindsFromListView.Items.OfType<Guid>().FirstOrDefault(c => c == pairId);
                    Guid toId = KindsToListView.Items.OfType<Guid>().FirstOrDefault(c => c == pairId);

                    // A row with no generated container, or no ComboBox in it, is skipped without
                    // error.
                    var comboBoxFrom = GetComboboxFromItem(KindsFromListView, fromId);
                    var comboBoxTo = GetComboboxFromItem(KindsToListView, toId);

                    if (comboBoxFrom == null || comboBoxTo == null)
                        continue;

                    string from = ((comboBoxFrom.SelectedItem as Kind).ShortName);
                    string to = ((comboBoxTo.SelectedItem as Kind).ShortName);

                    Relationship.AllowedParticipatingKinds.Add(new Tuple<string, string>(from, to));
                }
            }
            else
            {
                // The Relation name is kept, only the two descriptions are overwritten, and new
                // pairs are appended to the existing list.
                Relationship.DescriptionFrom = tbFromDisplayName.Text;
                Relationship.Description = tbToDisplayName.Text;

                foreach (var pairId in pairs)
                {
                    // Find the combobox with the selected kind

                    Guid fromId = KindsFromListView.Items.OfType<Guid>().FirstOrDefault(c => c == pairId);
                    Guid toId = KindsToListView.Items.OfType<Guid>().FirstOrDefault(c => c == pairId);

                    var comboBoxFrom = GetComboboxFromItem(KindsFromListView, fromId);
                    var comboBoxTo = GetComboboxFromItem(KindsToListView, toId);

                    if (comboBoxFrom == null || comboBoxTo == null)
                        continue;

                    string from = ((comboBoxFrom.SelectedItem as Kind).ShortName);
                    string to = ((comboBoxTo.SelectedItem as Kind).ShortName);

                    var kindPair = new Tuple<string, string>(from, to);

                    // Tuple compares its components by value, so a pair already in the list, such
                    // as ("A", "B"), is not added a second time.
                    if (!Relationship.AllowedParticipatingKinds.Contains(kindPair))
                    {
                        Relationship.AllowedParticipatingKinds.Add(new Tuple<string, string>(from, to));
                    }
                }
            }
     

            DialogResult = true;
        }

        /// <summary>
        /// Maps a pair Guid to the ComboBox in its row. It goes from the item container to its
        /// first ContentPresenter, then to the element named in that presenter's template, and
        /// returns null when any step is missing.
        /// </summary>
        private ComboBox GetComboboxFromItem (ListView listView, Guid item)
        {
            ItemContainerGenerator listboxItemsGenerator = listView.ItemContainerGenerator;
            
            // item is our selected item
            ListViewItem listviewItem =   listboxItemsGenerator.ContainerFromItem(item) as ListViewItem;
            
            if (listviewItem == null) return null;
            
            // this get the datatemplate of the listviewitem
            ContentPresenter listviewItemContent = FindVisualChild<ContentPresenter>(listviewItem);
            
            if (listviewItemContent == null) return null;
            
            DataTemplate dt = listviewItemContent.ContentTemplate;
            
            if (dt == null) return null;
            
            // this part will get you the control, in your case a combobox
            ComboBox comboBox =  (ComboBox) dt.FindName("ListViewKindComboBoxItem", listviewItemContent);

            return comboBox;
        }

        private void tbShortName_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = tbShortName;
            var tbw = tbShortWelcomeText;

            ValidateInput(tb, tbw);
        }

        private void tbFromDisplayName_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = tbFromDisplayName;
            var tbw = tbFromWelcomeText;

            ValidateInput(tb, tbw);
        }

        private void tbToDisplayName_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = tbToDisplayName;
            var tbw = tbToWelcomeText;

            ValidateInput(tb, tbw);
        }

        /// <summary>
        /// An empty box shows its hint and disables OK. A filled box hides its hint. OK is enabled
        /// only when all three boxes have text and the dialog is either in edit mode or has at
        /// least one pair; a filled box never disables OK.
        /// </summary>
        private void ValidateInput(TextBox tb, TextBlock tbw)
        {
            if (tb.Text.Length == 0)
            {
                tbw.Visibility = System.Windows.Visibility.Visible;
                // disable button ok
                bOk.IsEnabled = false;
            }
            else
            {
                // Hidden keeps the hint's layout space, unlike Collapsed.
                tbw.Visibility = System.Windows.Visibility.Hidden;

                if (tbShortName.Text.Length > 0 &&
                        tbFromDisplayName.Text.Length > 0 &&
                        tbToDisplayName.Text.Length > 0)

                    if(EditMode)
                        bOk.IsEnabled = true;
                    else
                    {
                        if(pairs.Count > 0)
                            bOk.IsEnabled = true;
                    }
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first descendant of type childItem, or
        /// null when there is none.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

    }
}
