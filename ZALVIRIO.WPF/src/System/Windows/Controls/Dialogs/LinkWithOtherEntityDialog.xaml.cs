/*
 * Lets the user pick a relationship kind that links a source entity to a target entity.
 * SourceEntity and TargetEntity must be set before the dialog loads. On load both are shown with
 * their titles and thumbnails, and the combo box is filled with each ontology relationship whose
 * allowed kind pairs accept the source kind first and the target kind second. Swapping direction
 * or adding a new custom relationship refills the list. OK stores the chosen definition's Relation
 * and sets DialogResult.
 */
using System.Collections.Generic;
using System.Linq;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.WPF;
using System.Windows.Input;
using System.Windows.Interop;

namespace System.Windows.Controls.Dialogs {
    /// <summary>
    /// Interaction logic for LinkWithOtherEntityDialog.xaml
    /// </summary>
    public partial class LinkWithOtherEntityDialog : Window
    {

        /// <summary>
        /// Used by the drag handlers so that a press on the custom title area acts as a caption
        /// press.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [System.Runtime.InteropServices.DllImport("user32.dll")]

        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [System.Runtime.InteropServices.DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();

        public string Relation { get; internal set; }
        private WindowInteropHelper _winHelper;
        /// <summary>
        /// Closes without setting DialogResult, so ShowDialog returns false.
        /// </summary>
        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Starts a system drag of the window; it does nothing while _winHelper is null.
        /// </summary>
        private void windowIconAndTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_winHelper != null)
            {
                IntPtr handle = _winHelper.Handle;
                    IntPtr handle2 = _winHelper.Handle;

                    // Workaround for draging the window
                    ReleaseCapture();
                    SendMessage(handle2, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        private void windowIconAndTitle_TouchDown(object sender, TouchEventArgs e)
        {
            if (_winHelper != null)
            {
                IntPtr handle = _winHelper.Handle;
                    IntPtr handle2 = _winHelper.Handle;

                    this.ReleaseAllTouchCaptures();

                    // Workaround for draging the window
                    SendMessage(handle2, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }


        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void maximizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Loaded is hooked before InitializeComponent; the handler does the real setup once the
        /// entities have been assigned.
        /// </summary>
        public LinkWithOtherEntityDialog()

        {
            

            this.Loaded += LinkWithOtherEntityDialog_Loaded;

               
                InitializeComponent();
        }


        private void LinkWithOtherEntityDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // If either entity is missing, the user is told and the labels and relationship list
            // stay unfilled.
            if (SourceEntity == null || TargetEntity == null || (TargetEntity == null && SourceEntity == null))
            {
                   MessageBox.Show("Source and target items not specified", "DalviRia");
                    return;
            }

            BindToEntities();
            LoadRelations();
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. Relationships with no pairs are skipped. A
        /// relationship is added at most once, on the first pair (Item1 for the source kind, Item2
        /// for the target kind) where both kinds are the same as, or a child of, the listed kinds.
        /// Because the test is ordered, swapping the entities can change the list.
        /// </summary>
        private void LoadRelations()
        {

            relationshipKindComboBox.Items.Clear();

            var table = OntologyGraph.Instance.RelationshipsIndex;
            var all = table.Values.ToList();

            foreach (var rel in all) {

                var comb = rel.AllowedParticipatingKinds;
                
                if (comb.Count == 0)
                    continue;
                
                
                foreach (var c in comb){
                    
                    string val = c.Item1;
                    string val1 = c.Item2;


                    if (SystemInformationModel.Instance.IsKindSameOrChildOf(SourceEntity.Kind, val) && 
                        SystemInformationModel.Instance.IsKindSameOrChildOf(TargetEntity.Kind, val1)) {
                        {
                            relationshipKindComboBox.Items.Add(rel);
                            break;
                        }
                    }
                }
            }

            // With no match, a placeholder definition is shown and both the combo and OK are
            // disabled, so bOk_Click can't read the placeholder.
            if (relationshipKindComboBox.Items.Count == 0) {

                    relationshipKindComboBox.Items.Add(new AppRelationshipDefinition { Description = "No available relationships"});
                relationshipKindComboBox.IsEnabled = false;
                bOk.IsEnabled = false;
            }
            else
            {
                relationshipKindComboBox.IsEnabled = true;
                if (LastCreatedRelationship == null)
                    relationshipKindComboBox.SelectedIndex = 0;
                else {
                    // If the last created relationship isn't in the list, IndexOf gives -1 and
                    // nothing is selected; OK then ends in the catch branch of bOk_Click.
                    int index = relationshipKindComboBox.Items.IndexOf(LastCreatedRelationship);
                    relationshipKindComboBox.SelectedIndex = index;
                }
                bOk.IsEnabled = true;
            }
        }

        private void BindToEntities() {

            majorText.Text = SourceEntity.Title;
            majorText2.Text = TargetEntity.Title;

            thumbnail.Source = ThumbnailProviderFactory.Instance.GetThumbnail(SourceEntity, true, false);
            thumbnail2.Source = ThumbnailProviderFactory.Instance.GetThumbnail(TargetEntity, true, false);
          }

        public IEntity SourceEntity { get; internal set; }
        public IEntity TargetEntity { get; internal set; }

        public AppRelationshipDefinition LastCreatedRelationship { get; private set; }

        /// <summary>
        /// A null or non-definition selection makes the Relation read throw, which is caught and
        /// sets DialogResult to false. Setting DialogResult also closes a dialog shown with
        /// ShowDialog.
        /// </summary>
        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            var o = relationshipKindComboBox.SelectedItem;


            try 
            { 
                var relationDefinition = o as AppRelationshipDefinition;
                Relation = relationDefinition.Relation;

                this.DialogResult = true;
            }
            catch
            {
                this.DialogResult = false;
            }
        }


        /// <summary>
        /// Swaps source and target, then redraws and refills, since the kind matching depends on
        /// direction.
        /// </summary>
        private void changeDirectionButton_Click(object sender, RoutedEventArgs e) {
            var temp = this.SourceEntity;
            var temp2 = this.TargetEntity;
            
            this.SourceEntity = temp2;
            this.TargetEntity= temp;
            
            BindToEntities();
            LoadRelations();
        }

        /// <summary>
        /// The new definition is passed to RegisterRelationships before the save is attempted. Only
        /// a successful save records it as LastCreatedRelationship and reloads the list, so that
        /// LoadRelations can try to select it.
        /// </summary>
        private void addRelationshipButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddNewOrEditRelationshipDialog(SourceEntity.Kind, TargetEntity.Kind);

            if (dialog.ShowDialog() == true)
            {
                var relationships = new List<AppRelationshipDefinition>();

                relationships.Add(dialog.Relationship);

                SystemInformationModel.Instance.OntologyGraph.RegisterRelationships(relationships);

                if (SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies())
                {
                    this.LastCreatedRelationship = dialog.Relationship;
                    LoadRelations();
                }
                else
                {
                    MessageBox.Show("Sorry but I was unable to save your custom relationship", "DalviRia");
                }
            }
        }


    }
}
