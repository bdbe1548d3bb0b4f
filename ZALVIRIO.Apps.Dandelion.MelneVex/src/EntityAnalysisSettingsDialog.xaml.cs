/*
 * Edits the entity-extraction settings held in the app's settings dictionary through a WPF dialog.
 * On load it copies any stored values into the toggle switches and the confidence slider, then
 * enables or disables the sub-options to match the master toggle. OK writes every control's value
 * back into the dictionary, awaits SaveSettings and calls ChangeProcessorState, and it closes with
 * DialogResult true only when saving succeeds. The parameterless constructor neither sets the app
 * nor subscribes to Loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZALVIRIO.Apps.Dandelion {
	/// <summary>
	/// Interaction logic for EntityAnalysisSettingsDialog.xaml
	/// </summary>	
	public partial class EntityAnalysisSettingsDialog : Window {
		/// <summary>
		/// Source of Accounts and of the _settings.Settings dictionary that the dialog reads and
		/// writes; only the second constructor assigns it.
		/// </summary>
		EntityAnalysisMelneVex dandelionApp;

		#region Constructors

		public EntityAnalysisSettingsDialog() {
			InitializeComponent();
		}

		public EntityAnalysisSettingsDialog(EntityAnalysisMelneVex app) {
			dandelionApp = app;
			// The handler runs once the window loads, by which point InitializeComponent has
			// created the named controls it fills.
			this.Loaded += EntityAnalysisSettingsDialog_Loaded;
			InitializeComponent();
		}
		#endregion

		#region Events
		private void EntityAnalysisSettingsDialog_Loaded(object sender, RoutedEventArgs e) {
			// A null or empty Accounts list throws out of the Loaded handler before any control is
			// filled.
			if (dandelionApp.Accounts == null || dandelionApp.Accounts.Count == 0) {
				throw new Exception("No account is available");
			}

			// Enable Callavio
			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.EnableAutomaticEntityExtraction)) {
				// The stored value is unboxed as bool, so a value of another type under this key
				// throws InvalidCastException; the same holds for each cast below.
				enableCallavioProcessor.IsOn = (bool)dandelionApp._settings.Settings[DandelionConstants.Settings.EnableAutomaticEntityExtraction];
			}

			// Callavio confidence
			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.ExtractionConfidence)) {
				automaticExtractionConfidenceSlider.Value = (double)dandelionApp._settings.Settings[DandelionConstants.Settings.ExtractionConfidence];
				// The format keeps up to four decimals and drops trailing zeros, for example 0.75
				// shows as "0.75" and 0.123456 as "0.1235".
				automaticExtractionConfidenceTb.Text = "Extraction confidence: " + $"{automaticExtractionConfidenceSlider.Value:0.####}";
			}

			// Extract people
			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.ExtractPeople))
				extractPeopleToggleSwitch.IsOn = (bool)dandelionApp._settings.Settings[DandelionConstants.Settings.ExtractPeople];

			// Extract orgs
			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.ExtractOrgs))
				extractOrgsToggleSwitch.IsOn = (bool)dandelionApp._settings.Settings[DandelionConstants.Settings.ExtractOrgs];

			// Enable place extraction
			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.ExtractPlaces))
				extractPlacesToggleSwitch.IsOn = (bool)dandelionApp._settings.Settings[DandelionConstants.Settings.ExtractPlaces];

			// Runs after the values are loaded so the sub-options follow the stored master setting
			// rather than the XAML default.
			UpdateEnabledOrDisabledStateOfSettings();
		}
		#endregion

		#region UI Events
		private void closeButton_Click(object sender, RoutedEventArgs e) {
			// Setting DialogResult on a window shown with ShowDialog closes it and reports false
			// to the caller.
			this.DialogResult = false;
		}

		private async void buttonOK_Click(object sender, RoutedEventArgs e) {
			// Each key is overwritten if present and added otherwise, so Add never meets a
			// duplicate key.
			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.EnableAutomaticEntityExtraction)) 
				dandelionApp._settings.Settings[DandelionConstants.Settings.EnableAutomaticEntityExtraction] = enableCallavioProcessor.IsOn;
			else dandelionApp._settings.Settings.Add(DandelionConstants.Settings.EnableAutomaticEntityExtraction, enableCallavioProcessor.IsOn);
			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.ExtractionConfidence)) 
				dandelionApp._settings.Settings[DandelionConstants.Settings.ExtractionConfidence] = automaticExtractionConfidenceSlider.Value;
			else dandelionApp._settings.Settings.Add(DandelionConstants.Settings.ExtractionConfidence, automaticExtractionConfidenceSlider.Value);

			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.ExtractPeople))
				dandelionApp._settings.Settings[DandelionConstants.Settings.ExtractPeople] = extractPeopleToggleSwitch.IsOn;
			else dandelionApp._settings.Settings.Add(DandelionConstants.Settings.ExtractPeople, extractPeopleToggleSwitch.IsOn);

			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.ExtractOrgs))
				dandelionApp._settings.Settings[DandelionConstants.Settings.ExtractOrgs] = extractOrgsToggleSwitch.IsOn;
			else dandelionApp._settings.Settings.Add(DandelionConstants.Settings.ExtractOrgs, extractOrgsToggleSwitch.IsOn);

			if (dandelionApp._settings.Settings.ContainsKey(DandelionConstants.Settings.ExtractPlaces))	
				dandelionApp._settings.Settings[DandelionConstants.Settings.ExtractPlaces] = extractPlacesToggleSwitch.IsOn;
			else dandelionApp._settings.Settings.Add(DandelionConstants.Settings.ExtractPlaces, extractPlacesToggleSwitch.IsOn);

			// ChangeProcessorState runs whether or not the save succeeded, and the dictionary
			// keeps the new values even on failure.
			var result = await dandelionApp.SaveSettings();
			
			// Update the application so the processor gets turned on/off depending if the setting is on/off.
			dandelionApp.ChangeProcessorState();
			
			if (result) {
				this.DialogResult = true;
				this.Close();
			} else {
				// On failure the dialog stays open, so the user can retry or cancel.
				MessageBox.Show("Failed to save new settings", "Dandelion");
			}
		}

		private void automaticExtractionConfidenceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			// Keeps the label in step with the slider while it is dragged, using the same format
			// as the load path.
			automaticExtractionConfidenceTb.Text = "Extraction confidence: " + $"{automaticExtractionConfidenceSlider.Value:0.####}";
		}

		/// <summary>
		/// The three extraction toggles and the confidence slider are usable only while the master
		/// toggle is on.
		/// </summary>
		private void UpdateEnabledOrDisabledStateOfSettings() {
			if (enableCallavioProcessor.IsOn) {
				extractOrgsToggleSwitch.IsEnabled = true;
				extractPeopleToggleSwitch.IsEnabled = true;
				extractPlacesToggleSwitch.IsEnabled = true;
				automaticExtractionConfidenceSlider.IsEnabled = true;
			} else if (!enableCallavioProcessor.IsOn) {
				extractOrgsToggleSwitch.IsEnabled = false;
				extractPeopleToggleSwitch.IsEnabled = false;
				extractPlacesToggleSwitch.IsEnabled = false;
				automaticExtractionConfidenceSlider.IsEnabled = false;
			}
		}

		private void enableCallavioProcessor_IsCheckedChanged(object sender, EventArgs e) {

		}

		/// <summary>
		/// Re-evaluates the sub-options each time the master toggle changes.
		/// </summary>
		private void enableCallavioProcessor_Toggled(object sender, RoutedEventArgs e) {
			UpdateEnabledOrDisabledStateOfSettings();
		}

		#endregion
	}

}
