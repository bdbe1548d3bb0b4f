/*
 * Lets the user define a new custom property, or edit an existing AppPropertyDefinition, by
 * setting its short name, singular display name, property type, measurement unit and target kinds.
 * Callers set ExistingProperty (or pass it to the constructor), DesiredTargetEntityKind and
 * DesiredPropertyType before the window loads, because the Loaded handler reads them to filter the
 * candidate kinds and lock fields. Each editable target-kind row is backed by a Guid in
 * ItemsForTargetKinds. Choosing a kind in a row's combo box replaces that row's DataContext with
 * the Kind, and the OK handler collects those Kinds. Text and selection handlers share
 * CommonValidation to enable OK, and OK writes the outcome to Property and sets DialogResult.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using ZALVIRIO;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Semantic.Text;
using ZALVIRIO.Core.Apps;

namespace System.Windows.Controls.Dialogs
{
    /// <summary>
    /// Interaction logic for AddNewOrEditPropertyDialog.xaml
    /// </summary>
    public partial class AddNewOrEditPropertyDialog : Window
    {
        /// <summary>
        /// Holds the MeasurementUnits value last picked in the helper combo box, and DropDownClosed
        /// maps it to a property type.
        /// </summary>
        private MeasurementUnits selectedPropertyType;
        /// <summary>
        /// Pairs every MeasurementUnits value with the text GetDescription returns for it, in
        /// Enum.GetValues order, so the helper combo box can show a readable label while keeping
        /// the enum value in Item1.
        /// </summary>
        public List<Tuple<MeasurementUnits, string>> GetFriendlyMeasurementUnitsDescriptions()
        {
            List<Tuple<MeasurementUnits, string>> returnList = new List<Tuple<MeasurementUnits, string>>();
            foreach (MeasurementUnits v in Enum.GetValues(typeof(MeasurementUnits)))
            {
                returnList.Add(new Tuple<MeasurementUnits, string>(v, ((Enum)v).GetDescription()));
            }
            return returnList;
        }

        /// <summary>
        /// Candidate kinds, filled once in the Loaded handler and shared as ItemsSource by every
        /// target-kind row's combo box.
        /// </summary>
        private ObservableCollection<Kind> Kinds = new ObservableCollection<Kind>();
        /// <summary>
        /// Kinds already attached to the property, or the desired target kind, and shown in
        /// existingTargetKindsListView when editing.
        /// </summary>
        public ObservableCollection<Kind> TargetKinds = new ObservableCollection<Kind>();
        /// <summary>
        /// One Guid per editable target-kind row. The Guid values are read only to find each row's
        /// container in bOk_Click; each NewGuid gives the list one more distinct item and so one
        /// more row.
        /// </summary>
        public ObservableCollection<Guid> ItemsForTargetKinds = new ObservableCollection<Guid>();
        public AddNewOrEditPropertyDialog(AppPropertyDefinition propertyToEdit = null)
        {
            ItemsForTargetKinds = new ObservableCollection<Guid>();
            this.InitializeComponent();
            // Lists and fields are filled on Loaded rather than here, so ExistingProperty,
            // DesiredTargetEntityKind and DesiredPropertyType set after construction but before
            // the window is shown still take effect.
            this.Loaded += AddNewOrEditPropertyDialog_Loaded;
            if (propertyToEdit != null)
            {
                this.ExistingProperty = propertyToEdit;
            }
        }

        private void AddNewOrEditPropertyDialog_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (var kindPlusHierarchyNode in ZALVIRIO.Core.SystemInformationModel.Instance.OntologyGraph.KindsIndex)
            {
                var kind = kindPlusHierarchyNode.Key;
                if (kind.IsHidden)
                {
                    continue;
                }

                // Hidden kinds and data-organizational kinds are never offered as targets.
                if (kind.IsDataOrganizationalType)
                {
                    continue;
                }

                // When a desired target kind is given, Kinds keeps only kinds whose ShortName
                // equals it, so every row's combo box offers just that kind.
                if (!string.IsNullOrEmpty(DesiredTargetEntityKind))
                {
                    if (kind.ShortName != DesiredTargetEntityKind)
                    {
                        continue;
                    }
                }
                Kinds.Add(kind);
            }

            targetKindsListView.ItemsSource = ItemsForTargetKinds;

            propertyTypeComboBox.ItemsSource = Enum.GetValues(typeof(PropertyTypesEnum)).Cast<PropertyTypesEnum>();

            // With a desired target kind, the property type is fixed to DesiredPropertyType and
            // the combo box is disabled. That also stops the measurement-unit helper from changing
            // it.
            if (!string.IsNullOrEmpty(DesiredTargetEntityKind))
            {
                propertyTypeComboBox.SelectedItem = this.DesiredPropertyType;
                propertyTypeComboBox.IsEnabled = false;
                if (Kinds.Any(k => k.ShortName == this.DesiredTargetEntityKind))
                {
                    TargetKinds.Add(Kinds.First(k => k.ShortName == this.DesiredTargetEntityKind));
                }
            }

            // Edit mode locks the short name and property type; the OK handler never writes those
            // two back for an existing property.
            if (ExistingProperty != null)
            {
                this.labelWindowTitle.Content = "Edit Property";
                this.bOk.Content = "Save";
                this.tbShortName.IsEnabled = false;
                this.tbShortName.Text = ExistingProperty.PropertyKind;

                this.propertyTypeComboBox.IsEnabled = false;
                this.tbMeasurementUnit.Text = ExistingProperty.MeasurementUnit;

                // A stored target kind is shown only if its short name is among the filtered
                // Kinds. For example, a hidden kind stays on the property but is not listed.
                foreach (var targetKind in ExistingProperty.TargetKinds)
                {
                    if (Kinds.Any(k => k.ShortName == targetKind))
                    {
                        TargetKinds.Add(Kinds.First(k => k.ShortName == targetKind));
                    }
                }

                this.existingTargetKindsListView.ItemsSource = TargetKinds;

                this.propertyTypeComboBox.SelectedItem = ExistingProperty.PropertyType;
                this.tbSingularDisplayName.Text = ExistingProperty.PropertyKindDisplayNameSingular;
            }
            else
            {
                // A new property starts with one empty row, which also meets CommonValidation's
                // requirement of at least one row. An edited property starts with none, and rows
                // come only from bAddKind_Click.
                ItemsForTargetKinds.Add(Guid.NewGuid());
            }

            // Index 0 selects the first MeasurementUnits value in Enum.GetValues order.
            this.measurementUnitsHelperComboBox.ItemsSource = GetFriendlyMeasurementUnitsDescriptions();
            this.measurementUnitsHelperComboBox.SelectedIndex = 0;
        }

        public AppPropertyDefinition ExistingProperty { get; set; }

        public AppPropertyDefinition Property { get; set; }

        public PropertyTypesEnum DesiredPropertyType { get; set; }

        public string DesiredTargetEntityKind { get; set; }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            List<Kind> targetKindsFromTheDialog = new List<Kind>();
            var currentItems = this.targetKindsListView.ItemContainerGenerator;
            // Walks every row of the target-kind list and reads the Kind that
            // targetKindComboBox_SelectionChanged stored as the row container's DataContext. Rows
            // without a generated container are skipped.
            for (int index = 0; index < (this.targetKindsListView.Items as System.Windows.Data.CollectionView).Count; index++)
            {
                object item = this.targetKindsListView.Items[index];
                DependencyObject container = this.targetKindsListView.ItemContainerGenerator.ContainerFromItem(item);
                var currentListViewItem = container as ListViewItem;
                if (currentListViewItem == null)
                    continue;

                // DataContext is still the Guid until a Kind has been selected in that row, so the
                // cast can give null, and such rows are skipped.
                var itemCbo = currentListViewItem.DataContext as Kind;
                if (itemCbo != null)
                    targetKindsFromTheDialog.Add(itemCbo);
            }

            if (ExistingProperty == null)
            {
                // The cast needs a selected property type, and the shown code enables OK only
                // through CommonValidation, which checks for one. Distinct collapses rows that
                // picked the same kind: rows A, A, B give target kinds A, B.
                Property = new AppPropertyDefinition(Guid.Empty.ToString(), tbSingularDisplayName.Text, targetKindsFromTheDialog.Select(k => k.ShortName).Distinct().ToList(), (PropertyTypesEnum)propertyTypeComboBox.SelectedItem, false);

                Property.PropertyKind = tbShortName.Text;
                Property.IsCustomOntologyType = true;
                Property.MeasurementUnit = tbMeasurementUnit.Text;
            }
            else
            {
                Property = ExistingProperty;
                Property.PropertyKindDisplayNameSingular = tbSingularDisplayName.Text;
                Property.MeasurementUnit = tbMeasurementUnit.Text;

                // Update target kinds and avoid duplication
                List<string> targetKinds = Property.TargetKinds;
                targetKinds.AddRange(targetKindsFromTheDialog.Select(k => k.ShortName).Distinct());
                List<string> distinctTargetKinds = targetKinds.Distinct().ToList();
                if (distinctTargetKinds.Count > 0) Property.TargetKinds = distinctTargetKinds;
            }

            // For a window opened with ShowDialog, setting DialogResult closes it and makes
            // ShowDialog return true, after which the caller reads Property.
            this.DialogResult = true;
        }

        private void tbSingularDisplayName_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = tbSingularDisplayName;
            TextBlock tbw = tbSingularWelcomeText;
            // Passing true makes clearing the display name disable OK.
            ValidateInput(tb, tbw, true);
        }

        /// <summary>
        /// When skipValidation is false, as the measurement unit uses, clearing a field only shows
        /// its placeholder. OK stays enabled if an earlier check had enabled it.
        /// </summary>
        private void ValidateInput(TextBox tb, TextBlock tbw, bool skipValidation = false)
        {
            if (tb.Text.Length == 0)
            {
                tbw.Visibility = Visibility.Visible;
                if (skipValidation)
                    bOk.IsEnabled = false;
            }
            else
            {
                tbw.Visibility = Visibility.Hidden;
                CommonValidation();
            }
        }

        /// <summary>
        /// Enables OK once the short name and display name are non-empty and a property type is
        /// selected. A new property also needs at least one target-kind row; the count is of rows,
        /// not of chosen kinds. This method never disables OK.
        /// </summary>
        private void CommonValidation()
        {
            if (tbShortName.Text.Length > 0 &&
                tbSingularDisplayName.Text.Length > 0 &&
                (propertyTypeComboBox.SelectedIndex != -1))
            {
                if (ExistingProperty == null)
                {
                    if (ItemsForTargetKinds.Count > 0)
                        bOk.IsEnabled = true;
                }
                else
                    bOk.IsEnabled = true;
            }
        }

        private void tbShortName_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = tbShortName;
            TextBlock tbw = tbShortWelcomeText;
            // Same as the display name: clearing the short name disables OK.
            ValidateInput(tb, tbw, true);
        }

        /// <summary>
        /// Re-running validation on selection changes lets OK turn on when a type is picked after
        /// both text fields are already filled.
        /// </summary>
        private void parentKindComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CommonValidation();
        }

        private void propertyTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CommonValidation();
        }

        private void tbMeasurementUnit_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateInput(tbMeasurementUnit, tbMeasurementUnitWelcomeText);
        }

        private void measurementUnitsHelperComboBox_Selected(object sender, RoutedEventArgs e)
        {
            if (this.measurementUnitsHelperComboBox.SelectedIndex != -1)
            {
                Tuple<MeasurementUnits, string> selectedItem = this.measurementUnitsHelperComboBox.SelectedItem as Tuple<MeasurementUnits, string>;
                if (selectedItem != null)
                    this.selectedPropertyType = selectedItem.Item1;
            }
        }

        /// <summary>
        /// Recording the unit on DropDownClosed catches the pick even if the Selected event did not
        /// fire. The property type is changed only while its combo box is enabled, that is, for a
        /// new property with no desired target kind.
        /// </summary>
        private void measurementUnitsHelperComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (this.measurementUnitsHelperComboBox.SelectedIndex != -1)
            {
                Tuple<MeasurementUnits, string> selectedItem = this.measurementUnitsHelperComboBox.SelectedItem as Tuple<MeasurementUnits, string>;

                if (selectedItem != null) this.selectedPropertyType = selectedItem.Item1;
                if (!this.propertyTypeComboBox.IsEnabled)
                    return;
                // Text becomes text; Number, ZIPCode and PhoneNumber become numerical; Date
                // becomes Date; Time becomes time; the physical quantities and Currency become
                // number. Any unit not listed leaves the selection as it is. Setting SelectedItem
                // raises propertyTypeComboBox_SelectionChanged and so re-runs validation.
                switch (selectedPropertyType)
                {
                    case MeasurementUnits.Text:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.text;
                        break;

                    case MeasurementUnits.Number:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.numerical;
                        break;

                    case MeasurementUnits.Date:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.Date;
                        break;

                    case MeasurementUnits.Currency:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Volume:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Length:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Weight:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Temperature:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Energy:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Area:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Speed:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Time:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.time;
                        break;

                    case MeasurementUnits.Power:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Data:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Pressure:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.Angle:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.number;
                        break;

                    case MeasurementUnits.ZIPCode:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.numerical;
                        break;

                    case MeasurementUnits.PhoneNumber:
                        this.propertyTypeComboBox.SelectedItem = PropertyTypesEnum.numerical;
                        break;
                }
            }
        }

        private void bAddKind_Click(object sender, RoutedEventArgs e)
        {
            // Each new Guid adds one row whose combo box is filled by targetKindComboBox_Loaded.
            ItemsForTargetKinds.Add(Guid.NewGuid());
        }

        private void targetKindComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox currentComboBox = sender as ComboBox;
            if (currentComboBox == null)
                return;

            // Selecting index 0 makes each new row default to the first candidate kind and raises
            // SelectionChanged, which stores that kind on the row.
            currentComboBox.ItemsSource = Kinds;
            currentComboBox.SelectedIndex = 0;
        }

        private void targetKindComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox kindsComboBox = sender as ComboBox;
            if (kindsComboBox != null)
            {
                Kind selectedKind = kindsComboBox.SelectedItem as Kind;
                if (selectedKind != null)
                {
                    // The selected Kind replaces the row's Guid as the DataContext of both the
                    // combo box and its enclosing ListViewItem. bOk_Click reads the ListViewItem's
                    // DataContext, so a row counts only after this has run.
                    kindsComboBox.DataContext = selectedKind;

                    ListViewItem parentItem = FindVisualParent<ListViewItem>(kindsComboBox);
                    if (parentItem != null)
                    {
                        parentItem.DataContext = selectedKind;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree below referenceElement for the first
        /// FrameworkElement whose runtime type is exactly T (subclasses do not match), writing each
        /// visited child to debug output. It returns null when nothing matches.
        /// </summary>
        private static T GetFrameworkElementByName<T>(FrameworkElement referenceElement) where T : FrameworkElement
        {
            FrameworkElement child = null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(referenceElement); i++)
            {
                child = VisualTreeHelper.GetChild(referenceElement, i) as FrameworkElement;
                System.Diagnostics.Debug.WriteLine(child);
                if (child != null && child.GetType() == typeof(T))
                {
                    break;
                }
                else if (child != null)
                {
                    child = GetFrameworkElementByName<T>(child);
                    if (child != null && child.GetType() == typeof(T))
                    {
                        break;
                    }
                }
            }
            return child as T;
        }

        /// <summary>
        /// Climbs the visual tree from the given object and returns the nearest ancestor that is a
        /// T, including subclasses of T, or null once the root is passed.
        /// </summary>
        private static T FindVisualParent<T>(
            DependencyObject dependencyObject)
            where T : DependencyObject
        {
            // Gets the visual parent 
            var parentObject = VisualTreeHelper.GetParent(dependencyObject);
            // Returns the default value if there is no parent
            if (parentObject == null) return default(T);
            // Checks if the found element is the same
            // type of the searched element
            T potentialParent = parentObject as T;
            // If it is not, try to find it again at a higher level.
            return potentialParent ??
                   FindVisualParent<T>(parentObject);
        }
    }
}
