/*
 * Lets the user edit the automatic entity extraction settings that live in the app's settings
 * dictionary. When the window loads, each key that is present is copied into a toggle or the
 * slider. The master toggle then decides whether the other controls are enabled. On OK, every
 * control value is written back into the dictionary and saved asynchronously, and the processor
 * state is refreshed. The dialog closes with a true result only if the save succeeds; otherwise it
 * shows a message and stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZALVIRIO.Apps.DeepPavlov;

namespace ZALVIRIO.Apps.DeepPavlov
{
    /// <summary>
    /// Interaction logic for EntityAnalysisSettingsDialog.xaml
    /// </summary>
    public partial class EntityAnalysisSettingsDialog : Window
    {
        /// <summary>
        /// Stays null unless the app-taking constructor runs, and every handler reads and writes
        /// settings through it.
        /// </summary>
        DeepPavlovEntityExtractionMelneVex DeepPavlovApp = null;

        /// <summary>
        /// Neither sets the app nor subscribes to Loaded, so the controls keep their XAML defaults.
        /// </summary>
        public EntityAnalysisSettingsDialog()
        {
            InitializeComponent();
        }

        public EntityAnalysisSettingsDialog(DeepPavlovEntityExtractionMelneVex app)
        {
            this.DeepPavlovApp = app;

            // Subscribing to Loaded fills the controls only after the window has loaded, by which
            // point InitializeComponent has created them.
            this.Loaded += EntityAnalysisSettingsDialog_Loaded;

            InitializeComponent();
        }

        private void EntityAnalysisSettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // If there are no accounts, loading stops with an exception and no control is filled.
            if (this.DeepPavlovApp.Accounts == null || this.DeepPavlovApp.Accounts.Count == 0)
            {
                throw new Exception("No account is available");
            }

            // Each key is read only when present, and a missing key leaves the XAML default in
            // place. The stored value must be a bool, because the cast throws on any other type.
            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.EnableAutomaticEntityExtraction))
            {
                this.enableCallavioProcessor.IsOn = (bool)this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.EnableAutomaticEntityExtraction];
            }

            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.ExtractionConfidence))
            {
                // This value must be stored as a double. The label is updated here as well because
                // it is set directly, without relying on the change handler.
                this.automaticExtractionConfidenceSlider.Value = (double)this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.ExtractionConfidence];
                // The format keeps at most four decimals, so 0.123456 shows as 0.1235 and 0.5
                // shows as 0.5.
                this.automaticExtractionConfidenceTb.Text = "Extraction confidence: " + $"{this.automaticExtractionConfidenceSlider.Value:0.####}";
            }

            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.ExtractPeople))
                this.extractPeopleToggleSwitch.IsOn = (bool)this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.ExtractPeople];
            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.ExtractOrgs))
                this.extractOrgsToggleSwitch.IsOn = (bool)this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.ExtractOrgs];
            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.ExtractPlaces))
                this.extractPlacesToggleSwitch.IsOn = (bool)this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.ExtractPlaces];

            // Brings the dependent controls in line with the loaded master toggle.
            this.UpdateEnabledOrDisabledStateOfSettings();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window that was shown with ShowDialog and returns
            // false to the caller.
            DialogResult = false;
        }

        private async void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // Each value is updated if its key exists and added if not. The dictionary is changed
            // before saving, so after a failed save the new values remain in memory.
            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.EnableAutomaticEntityExtraction))
                this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.EnableAutomaticEntityExtraction] = this.enableCallavioProcessor.IsOn;
            else
                this.DeepPavlovApp._settings.Settings.Add(DeepPavlovConstants.Settings.EnableAutomaticEntityExtraction, this.enableCallavioProcessor.IsOn);

            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.ExtractionConfidence))
                this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.ExtractionConfidence] = this.automaticExtractionConfidenceSlider.Value;
            else
                this.DeepPavlovApp._settings.Settings.Add(DeepPavlovConstants.Settings.ExtractionConfidence, this.automaticExtractionConfidenceSlider.Value);

            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.ExtractPeople))
                this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.ExtractPeople] = this.extractPeopleToggleSwitch.IsOn;
            else
                this.DeepPavlovApp._settings.Settings.Add(DeepPavlovConstants.Settings.ExtractPeople, this.extractPeopleToggleSwitch.IsOn);

            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.ExtractOrgs))
                this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.ExtractOrgs] = this.extractOrgsToggleSwitch.IsOn;
            else
                this.DeepPavlovApp._settings.Settings.Add(DeepPavlovConstants.Settings.ExtractOrgs, this.extractOrgsToggleSwitch.IsOn);

            if (this.DeepPavlovApp._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.ExtractPlaces))
                this.DeepPavlovApp._settings.Settings[DeepPavlovConstants.Settings.ExtractPlaces] = this.extractPlacesToggleSwitch.IsOn;
            else
                this.DeepPavlovApp._settings.Settings.Add(DeepPavlovConstants.Settings.ExtractPlaces, this.extractPlacesToggleSwitch.IsOn);

            // ChangeProcessorState runs after the save has finished, whatever its result.
            var success = await this.DeepPavlovApp.SaveSettings();
            this.DeepPavlovApp.ChangeProcessorState();

            if (success == true)
            { // all went well, exit the dialog
                DialogResult = true;
                this.Close();
            }
            else
            {
                // After a failed save the dialog stays open, so the user can retry or close it.
                MessageBox.Show("Failed to save new settings", "DeepPavlov");
            }
        }

        private void automaticExtractionConfidenceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Uses the same format as loading, which keeps the label identical however the value
            // was set.
            this.automaticExtractionConfidenceTb.Text = "Extraction confidence: " + $"{this.automaticExtractionConfidenceSlider.Value:0.####}";
        }

        private void UpdateEnabledOrDisabledStateOfSettings()
        {
            // Only the enabled state changes. The dependent values are kept and are still saved on
            // OK even while their controls are disabled.
            if (this.enableCallavioProcessor.IsOn)
            {
                this.extractOrgsToggleSwitch.IsEnabled = true;
                this.extractPeopleToggleSwitch.IsEnabled = true;
                this.extractPlacesToggleSwitch.IsEnabled = true;
                this.automaticExtractionConfidenceSlider.IsEnabled = true;
            }
            else if (!this.enableCallavioProcessor.IsOn)
            {
                this.extractOrgsToggleSwitch.IsEnabled = false;
                this.extractPeopleToggleSwitch.IsEnabled = false;
                this.extractPlacesToggleSwitch.IsEnabled = false;
                this.automaticExtractionConfidenceSlider.IsEnabled = false;
            }
        }

        private void enableCallavioProcessor_IsOnChanged(object sender, EventArgs e)
        {
            // Keeps the dependent controls enabled or disabled in step with every flip of the
            // master toggle.
            this.UpdateEnabledOrDisabledStateOfSettings();
        }
    }
}
