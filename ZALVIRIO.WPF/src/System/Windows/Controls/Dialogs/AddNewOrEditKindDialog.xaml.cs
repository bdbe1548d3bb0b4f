/*
 * Creates a new ontology Kind, or prepares a replacement for an existing one, through a WPF dialog
 * whose parent-kind list is built from the ontology index when the window loads. In edit mode the
 * short name and parent are locked and the other fields are filled in from ExistingKind. Each text
 * change runs ValidateInput, which shows a hint for an empty field and enables OK only once all
 * four text fields are filled and a parent is selected. OK builds a fresh Kind into the Kind
 * property, and the thumbnail button copies the chosen image into the configured thumbnails
 * folder.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using ZALVIRIO.Core;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Semantic.Spatial;
using ZALVIRIO.Semantic.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System;

namespace System.Windows.Controls.Dialogs
{
    /// <summary>
    /// Interaction logic for AddNewOrEditKindDialog.xaml
    /// </summary>
    public partial class AddNewOrEditKindDialog : Window
    {
        /// <summary>
        /// Items source for the parent combo box; filled in the Loaded handler and, in edit mode,
        /// possibly extended with the saved parent.
        /// </summary>
        private ObservableCollection<Kind> Kinds = new ObservableCollection<Kind>();

        public AddNewOrEditKindDialog(Kind kindToEdit = null)
        {
            InitializeComponent();

            // The list is built on Loaded rather than here, so ExistingKind or Kind set through
            // their properties after construction still take effect as long as they are set before
            // the window is shown.
            this.Loaded += AddNewOrEditKindDialog_Loaded;

            if(kindToEdit != null)
            {
                this.ExistingKind = kindToEdit; 
            }
        }

        private void AddNewOrEditKindDialog_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (KeyValuePair<Kind, TreeNode<Kind>> kind in SystemInformationModel.Instance.OntologyGraph.KindsIndex)
            {
                Kind k = kind.Key;

                if (k.IsHidden)
                    continue;
                // Kind is only non-null here if a caller assigned it before load, because
                // bOk_Click is what normally sets it.
                if (Kind != null && k.ShortName == Kind.ShortName)
                    continue;
                if (k.IsDataOrganizationalType)
                    continue;

                Kinds.Add(k);
            }

            parentKindComboBox.ItemsSource = Kinds;
            parentKindComboBox.SelectedIndex = 0;

            if (ExistingKind != null)
            {
                labelWindowTitle.Content = "Edit Kind";
                bOk.Content = "Save";

                // The short name cannot be changed while editing, and the OK handler still creates
                // a new Kind object instead of modifying ExistingKind.
                tbShortName.IsEnabled = false;
                tbShortName.Text = ExistingKind.ShortName;

                parentKindComboBox.IsEnabled = false;
                // The saved parent is restored only when the edited kind itself is in the list.
                // Otherwise the selection stays at index 0. If the parent is not listed, it is added
                // from the ontology; the first entry is used only when it cannot be found there.
                if (Kinds.Any(k => k.ShortName == ExistingKind.ShortName))
                {
                    Kind existingKindParent = Kinds.FirstOrDefault(k => k.ShortName == ExistingKind.KindParent);
                    if (existingKindParent == null)
                    {
                        existingKindParent = SystemInformationModel.Instance.OntologyGraph.KindsIndex
                            .Where(p => p.Key.ShortName == ExistingKind.KindParent).Select(p => p.Key).FirstOrDefault();
                        if (existingKindParent != null)
                            Kinds.Add(existingKindParent);
                        else
                            existingKindParent = Kinds[0];
                    }
                    // Selects whichever object was found in the list or just appended to it, so
                    // IndexOf always matches an item the combo box holds.
                    parentKindComboBox.SelectedIndex = Kinds.IndexOf(existingKindParent);
                }

                tbSingularDisplayName.Text = ExistingKind.DisplayNameSingular;
                tbPluralDisplayName.Text = ExistingKind.DisplayNamePlural;
                tbFTAliases.Text = ExistingKind.FullTextAliases;

                // A thumbnail path whose file no longer exists is dropped: DefaultThumbnailUri
                // stays null, and the saved Kind gets a null ThumbnailUri unless a new image is
                // chosen.
                if (File.Exists(ExistingKind.ThumbnailUri))
                {
                    imgDefaultThumbnailUri.Source = new BitmapImage(new Uri(ExistingKind.ThumbnailUri));
                    DefaultThumbnailUri = ExistingKind.ThumbnailUri;
                }
            }
        }

        public Kind ExistingKind { get; set; }
        public Kind Kind { get; set; }
        public string DefaultThumbnailUri { get; private set; }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            // The parent is stored only by its short name, and the remaining constructor arguments
            // are fixed to false, false, a Point shape, false and a null app for every custom
            // Kind.
            Kind = new Kind(tbShortName.Text, tbSingularDisplayName.Text, tbPluralDisplayName.Text,
                tbFTAliases.Text, (parentKindComboBox.SelectedItem as Kind).ShortName,
                false, false, ZoomableSpaceTemplateShapes.Point, false, (ICallavioApp)null);

            Kind.IsCustomOntologyType = true;
            Kind.ThumbnailUri = DefaultThumbnailUri;
            // Setting DialogResult closes the window and makes ShowDialog return true, so the
            // caller reads the Kind property afterwards.
            this.DialogResult = true;
        }

        private void tbSingularDisplayName_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = tbSingularDisplayName;
            TextBlock tbHostTextBox = tbSingularWelcomeText;

            ValidateInput(tb, tbHostTextBox);
        }

        private void ValidateInput(TextBox tb, TextBlock tbw)
        {
            // An empty field always disables OK, but a non-empty one only enables it when every
            // other field is also filled; for example, typing a short name while the plural name
            // is empty keeps OK disabled.
            if (tb.Text.Length == 0)
            {
                tbw.Visibility = Visibility.Visible;
                bOk.IsEnabled = false;
            }
            else
            {
                tbw.Visibility = Visibility.Hidden;
                if (tbFTAliases.Text.Length > 0 &&
                tbPluralDisplayName.Text.Length > 0 &&
                tbShortName.Text.Length > 0 &&
                tbSingularDisplayName.Text.Length > 0 &&
                parentKindComboBox.SelectedIndex != -1)
                    bOk.IsEnabled = true;
            }
        }

        private void tbPluralDisplayName_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = tbPluralDisplayName;
            TextBlock tbHostTextBox = tbPluralWelcomeText;

            ValidateInput(tb, tbHostTextBox);
        }

        private void tbShortName_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = tbShortName;
            TextBlock tbHostTextBox = tbShortWelcomeText;

            ValidateInput(tb, tbHostTextBox);
        }

        private void tbFTAliases_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = tbFTAliases;
            TextBlock tbHostTextBox = tbFTWelcomeText;

            ValidateInput(tb, tbHostTextBox);
        }

        private void parentKindComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change can only enable OK, never disable it, because the text handlers
            // already disable it whenever a field is emptied.
            if (tbFTAliases.Text.Length > 0 &&
                tbPluralDisplayName.Text.Length > 0 &&
                tbShortName.Text.Length > 0 &&
                tbSingularDisplayName.Text.Length > 0 &&
                parentKindComboBox.SelectedIndex != -1)
                bOk.IsEnabled = true;
        }

        private void bChooseThumbnail_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog ofd = new CommonOpenFileDialog("Choose a default thumbnail image for this Kind");
            ofd.AllowNonFileSystemItems = false;
            ofd.Multiselect = false;
            ofd.Filters.Add(new CommonFileDialogFilter("PNG Image", "*.png"));
            // The JPEG filter takes two comma-separated extensions, so both .jpg and .jpeg files
            // are offered.
            ofd.Filters.Add(new CommonFileDialogFilter("JPEG Image", "*.jpg,*.jpeg"));

            CommonFileDialogResult res = ofd.ShowDialog(this);

            if (res == CommonFileDialogResult.Ok)
            {
                // The file is checked again after the dialog closes, because it may have become
                // unreadable or been removed in the meantime.
                if (!File.Exists(ofd.FileName))
                {
                    MessageBox.Show("Sorry but the selected file is unaccessible or no longer exists. Try again.", "DalviRia");
                    return;
                }

                string filename = ofd.FileName;
                string ext = Path.GetExtension(filename);
                string thumbsFolder = (SystemInformationModel.Instance.ConfigurationSettings as ConfigurationSettings).OntologiesThumbsFolder;

                try
                {
                    // A new GUID file name keeps the source extension and makes a clash with an
                    // existing file unlikely, since File.Copy without overwrite would throw on
                    // one.
                    string fnm = Path.Combine(thumbsFolder, Guid.NewGuid().ToString() + ext);

                    File.Copy(filename, fnm);

                    // The path is recorded only after the copy succeeds, so a failed copy leaves
                    // the earlier thumbnail path in place.
                    DefaultThumbnailUri = fnm;

                    imgDefaultThumbnailUri.Source = new BitmapImage(new Uri(fnm));
                }
                catch
                {
                    MessageBox.Show("Failed to save default thumbnail for this Kind", "DalviRia");
                }
            }
        }
    }
}
