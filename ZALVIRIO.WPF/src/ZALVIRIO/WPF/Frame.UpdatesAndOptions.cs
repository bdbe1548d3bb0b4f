/*
 * Drives the in-app update flow, the options pane, the account and hamburger side panes, and lasso
 * selection for a partial Frame window. CheckForUpdates asks a Squirrel UpdateManager for pending
 * releases, lists them with release-notes links, and keeps the result in availableUpdate.
 * UpdateNow then downloads and applies that stored result, so it has to follow a check that found
 * releases. Both paths record their outcome in ConfigurationSettings and save it through
 * ConfigurationManager. The options pane fills its controls from ConfigurationSettings when opened
 * and writes them back and saves when closed, and pane visibility is tracked in boolean fields
 * that the toggle methods read before animating.
 */
using GraphX.Controls;
using GraphX.Controls.Models;
using Microsoft.Win32;
using Squirrel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using QuikGraph;
using Syncfusion.Windows.Tools.Controls;
using System.Windows.Controls.Dialogs;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Core.Update;
using ZALVIRIO.Configuration.Settings;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xaml.Schema;
using ZALVIRIO.Configuration;

namespace ZALVIRIO.WPF
{
	public partial class Frame : IFrame
	{
        /// <summary>
        /// Downloads and applies the update stored in availableUpdate, which only CheckForUpdates
        /// sets, and only when it finds releases; if it is null, reading ReleasesToApply throws
        /// inside the try and the failure branch runs. On success the settings record
        /// UpdateInstalled, the button text becomes a restart prompt and AppUpdateStatus moves to
        /// AppUpdated. Being async void, callers cannot await it, so IsCheckOrUpdateInProgress is
        /// what tells other code that work is running.
        /// </summary>
        private async void UpdateNow()
		{
			if(NetworkStatus.IsAvailable)
			{
                string curAppPath = ConfigurationSettings.CallavioInstallRoot;
                // The update root is the parent of the install root, so an install root of
                // C:\Apps\Example yields C:\Apps. A trailing separator changes this:
                // C:\Apps\Example\ yields C:\Apps\Example.
                var rootPath = Path.GetDirectoryName(curAppPath);
                var bitsSource = ConfigurationSettings.SetupUrl;

                try
                {
                    // The manager is disposed when the block exits, on success and on exception,
                    // so each call builds its own instance from SetupUrl.
                    using (var mgr = new UpdateManager(bitsSource, string.Empty, rootPath))
                    {
                        // The button stays hidden while the work runs and is shown again on every
                        // exit from the try, including the failure branch.
                        checkForUpdatesButton.Visibility = Visibility.Hidden;
                        IsCheckOrUpdateInProgress = true;

                        autoUpdateStatusProgressBar.Visibility = Visibility.Visible;
                        autoUpdateStatusTextBlock.Text = "Downloading updates...";
                        // RefreshAutoUpdateProgress receives download progress. The bar is then
                        // reset to 0 so the apply phase does not start from the download's last
                        // value.
                        await mgr.DownloadReleases(availableUpdate.ReleasesToApply, RefreshAutoUpdateProgress);

                        autoUpdateStatusProgressBar.Visibility = Visibility.Hidden;
                        autoUpdateStatusProgressBar.Value = 0;

                        autoUpdateStatusProgressBar.Visibility = Visibility.Visible;
                        // An indeterminate bar animates without using Value, so the apply phase
                        // shows activity whatever progress numbers the callback reports.
                        autoUpdateStatusProgressBar.IsIndeterminate = true;
                        autoUpdateStatusTextBlock.Text = "Applying updates...";
                        var progress = await mgr.ApplyReleases(availableUpdate, RefreshAutoUpdateProgress);

                        autoUpdateStatusProgressBar.Visibility = Visibility.Hidden;
                        autoUpdateStatusTextBlock.Text = "Restart DalviRia to finish installing latest update.";
                        checkForUpdatesButton.Content = "Restart app";

                        ConfigurationSettings.LastTimeUpdateChecked = DateTime.UtcNow;
                        ConfigurationSettings.LastUpdateCheckResult = UpdateCheckStates.UpdateInstalled;
                        ConfigurationSettings.LastUpdateCheckErrorMessage = "";
                        ConfigurationManager.TrySaveSettings(ConfigurationSettings);

                        AppUpdateStatus = Core.Update.AppUpdateStatus.AppUpdated;
						IsCheckOrUpdateInProgress = false;

                        // The listed releases are removed because they have now been applied; the
                        // next check rebuilds the list.
                        availableUpdatesStackPanel.Children.Clear();

                        checkForUpdatesButton.Visibility = Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from download or apply lands here. The failure is saved with a
                    // generic message pointing to the log, the status is set back to AppUpToDate,
                    // and the release list is cleared.
                    ConfigurationSettings.LastTimeUpdateChecked = DateTime.UtcNow;
                    ConfigurationSettings.LastUpdateCheckResult = UpdateCheckStates.UpdateFailed;
                    ConfigurationSettings.LastUpdateCheckErrorMessage = "See log for details. ";
                    ConfigurationManager.TrySaveSettings(ConfigurationSettings);

                    Log.Exception(ex);
                    AppUpdateStatus = Core.Update.AppUpdateStatus.AppUpToDate;
                    IsCheckOrUpdateInProgress = false;
                    availableUpdatesStackPanel.Children.Clear();
                    checkForUpdatesButton.Visibility = Visibility.Visible;
                }
            }
            else
			{
                // Without a network the stored result is UpdateFailed, but unlike the exception
                // path LastTimeUpdateChecked keeps its previous value.
                ConfigurationSettings.LastUpdateCheckResult = UpdateCheckStates.UpdateFailed;
                ConfigurationSettings.LastUpdateCheckErrorMessage = "Internet connection is not available. ";
                ConfigurationManager.TrySaveSettings(ConfigurationSettings);

                AppUpdateStatus = Core.Update.AppUpdateStatus.AppUpToDate;
                IsCheckOrUpdateInProgress = false;
                checkForUpdatesButton.Content = "Check for updates";

                availableUpdatesStackPanel.Children.Clear();
                checkForUpdatesButton.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Queries the update feed and renders one line per pending release into
        /// availableUpdatesStackPanel. Three outcomes are stored. A null result means UpToDate. A
        /// result with zero ReleasesToApply is stored as UpdateInstalled and clears
        /// availableUpdate. One or more releases store UpdatesAvailable, keep the result in
        /// availableUpdate for UpdateNow, and relabel the button. Each branch after the early
        /// return sets AppUpdateStatus and then calls RefreshAutoUpdateStatus.
        /// </summary>
        private async void CheckForUpdates()
		{
			// When isUpdateExeAvailable is false, no check happens. A browser process is started
			// on the setup download address, and the method returns without changing any stored
			// state.
			if(!isUpdateExeAvailable)
			{
				ProcessStartInfo Info = new ProcessStartInfo();
				Info.Arguments = "https://downloads.example/Releases/Setup.exe";
				Info.FileName = "iexplore.exe";
				Process.Start(Info);
				return;
			}

			// The list is cleared before the network check, so an offline attempt or a failed
			// check also leaves it empty.
			availableUpdatesStackPanel.Children.Clear();
            if (NetworkStatus.IsAvailable)
			{
                string curAppPath = ConfigurationSettings.CallavioInstallRoot;
                var rootPath = Path.GetDirectoryName(curAppPath);
				string updateExePath = Path.Combine(rootPath, "Update.exe");
				var bitsSource = ConfigurationSettings.SetupUrl;

				try
				{
					using (var mgr = new UpdateManager(bitsSource, string.Empty, rootPath))
					{
						checkForUpdatesButton.Visibility = Visibility.Hidden;
						IsCheckOrUpdateInProgress = true;

						autoUpdateStatusProgressBar.Visibility = Visibility.Visible;
						// The 0 to 100 range matches the percentage values that Squirrel passes to
						// the progress callback.
						autoUpdateStatusProgressBar.Minimum = 0;
						autoUpdateStatusProgressBar.Maximum = 100;
						autoUpdateStatusTextBlock.Text = "Checking for updates...";

						// Passing false leaves delta packages allowed, so the releases found may
						// include deltas as well as full packages.
						var updateInfo = await mgr.CheckForUpdate(false, RefreshAutoUpdateProgress);
						autoUpdateStatusProgressBar.Visibility = Visibility.Hidden;

						var exe = Path.Combine(ConfigurationSettings.CallavioInstallRoot, "Binaries", "DalviRia.exe");
						var curVer = mgr.CurrentlyInstalledVersion(exe);

						IsCheckOrUpdateInProgress = false;
						checkForUpdatesButton.Visibility = Visibility.Visible;

						if (updateInfo == null)
						{
							ConfigurationSettings.LastTimeUpdateChecked = DateTime.UtcNow;
							ConfigurationSettings.LastUpdateCheckResult = UpdateCheckStates.UpToDate;
							checkForUpdatesButton.Content = "Check for updates";
							ConfigurationSettings.LastUpdateCheckErrorMessage = string.Empty;
							ConfigurationManager.TrySaveSettings(ConfigurationSettings);

							AppUpdateStatus = Core.Update.AppUpdateStatus.AppUpToDate;
							RefreshAutoUpdateStatus();
						}
						else
						{
							// Each entry in ReleasesToApply becomes one line in the panel below.
							var toUpd = updateInfo.ReleasesToApply.Count;
							if (toUpd > 0)
							{
                                ConfigurationSettings.LastTimeUpdateChecked = DateTime.UtcNow;
                                ConfigurationSettings.LastUpdateCheckResult = UpdateCheckStates.UpdatesAvailable;
                                ConfigurationSettings.LastUpdateCheckErrorMessage = string.Empty;
                                ConfigurationManager.TrySaveSettings(ConfigurationSettings);                    

                                foreach (var rel in updateInfo.ReleasesToApply)
								{
                                    TextBlock txt = new TextBlock();
                                    Run run1 = new Run("• DalviRia Build "
                                        + rel.Version.Version.Major.ToString() + "."
                                        + rel.Version.Version.Minor.ToString() + "."
                                        + rel.Version.Version.Build.ToString() + " ");
                                    txt.Inlines.Clear();
                                    txt.Inlines.Add(run1);

                                    // A new ReleaseDetails is created in each iteration and
                                    // captured by the Click closure, so each Details link opens
                                    // the notes for its own release rather than the last one in
                                    // the loop.
                                    ReleaseDetails rd = new ReleaseDetails();
                                    rd.Version = rel.Version.Version;
                                    rd.SizeInMB = rel.Filesize.BytesToString();
                                    // This default text is used in three cases: before the fetch,
                                    // when the fetch returns null or empty, and when the fetch
                                    // throws.
                                    string notes = "Install this update to resolve issues in DalviRia Insider Preview.";
                                    
                                    try
                                    {
                                        Log.Info("Trying to obtain release notes for build \"" + rel.Version.ToString() + "\" from \"" + bitsSource + "\"");
                                        // Notes are read from the same feed address as the
                                        // releases. A failure is caught per release, logged and
                                        // sent to Telemetry, and the check goes on to the next
                                        // release.
                                        notes = rel.GetReleaseNotes(bitsSource);
                                        if (string.IsNullOrEmpty(notes))
                                            notes = "Install this update to resolve issues in DalviRia Insider Preview.";
                                        else
                                            notes = ParseReleaseNotes(notes);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Exception("Error occured while trying to obtain release notes", e);
                                        this.Telemetry(e);
                                        notes = "Install this update to resolve issues in DalviRia Insider Preview.";
                                    }

                                    rd.ReleaseNotes = notes;
                                    Run run2 = new Run("Details");
                                    Hyperlink hyperlink = new Hyperlink(run2);
                                    // Show opens the dialog without blocking, so several
                                    // release-notes windows can be open at once, each bound to its
                                    // own ReleaseDetails.
                                    hyperlink.Click += (o, e) =>
                                    {
                                        ReleaseNotesDialog dlg = new ReleaseNotesDialog();
                                        dlg.DataContext = rd;
                                        dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                                        dlg.Show();
                                    };

                                    txt.Inlines.Add(hyperlink);
                                    txt.Margin = new Thickness(0, 10, 0, 10);
                                    availableUpdatesStackPanel.Children.Add(txt);
                                }
                                // The relabeled button and the stored availableUpdate together
                                // move the flow to the install step, since UpdateNow reads
                                // availableUpdate.
                                checkForUpdatesButton.Content = "Update now";
                                AppUpdateStatus = Core.Update.AppUpdateStatus.UpdateAvailable_Silent;
								availableUpdate = updateInfo;
                                RefreshAutoUpdateStatus();
                            }
							else
							{
								// An empty release list is recorded as UpdateInstalled rather than
								// UpToDate. availableUpdate is cleared, so a later UpdateNow takes
								// its failure path instead of applying an older result.
								ConfigurationSettings.LastTimeUpdateChecked = DateTime.UtcNow;
								ConfigurationSettings.LastUpdateCheckResult = UpdateCheckStates.UpdateInstalled;
								checkForUpdatesButton.Content = "Check for updates";
								ConfigurationSettings.LastUpdateCheckErrorMessage = string.Empty;
								ConfigurationManager.TrySaveSettings(ConfigurationSettings);                    

                                availableUpdate = null;
								AppUpdateStatus = Core.Update.AppUpdateStatus.AppUpToDate;
								RefreshAutoUpdateStatus();
							}
						}
						IsCheckOrUpdateInProgress = false;
					}
				}
				catch (Exception e)
				{
                    // Errors from the check itself are saved as Error, logged, sent through
                    // Telemetry, and the button returns to its check label. Failures while
                    // fetching release notes never reach this handler.
                    ConfigurationSettings.LastTimeUpdateChecked = DateTime.UtcNow;
                    ConfigurationSettings.LastUpdateCheckResult = UpdateCheckStates.Error;
                    ConfigurationSettings.LastUpdateCheckErrorMessage = "Unknown error occured. ";
                    checkForUpdatesButton.Content = "Check for updates";
                    Log.Exception("Unknown error occured while checking for updates.",e);
                    this.Telemetry(e);
                    AppUpdateStatus = Core.Update.AppUpdateStatus.AppUpToDate;
					ConfigurationManager.TrySaveSettings(ConfigurationSettings);                    
                    IsCheckOrUpdateInProgress = false;
                    RefreshAutoUpdateStatus();
                }
			}
			else
			{
				// An offline check stores Error with a connection message. Unlike the offline
				// branch of UpdateNow, it does stamp LastTimeUpdateChecked.
				ConfigurationSettings.LastTimeUpdateChecked = DateTime.UtcNow;
				ConfigurationSettings.LastUpdateCheckResult = UpdateCheckStates.Error;
				ConfigurationSettings.LastUpdateCheckErrorMessage = "Internet connection is not available. ";
				checkForUpdatesButton.Content = "Check for updates";
                AppUpdateStatus = Core.Update.AppUpdateStatus.AppUpToDate;
				ConfigurationManager.TrySaveSettings(ConfigurationSettings);                    
                RefreshAutoUpdateStatus();
            }
		}
		/// <summary>
		/// Strips the CDATA wrapper and paragraph tags from feed notes with four ordinal
		/// replacements in sequence. Take an input made of the CDATA start, a newline,
		/// &lt;p&gt;Fixes&lt;/p&gt;, two newlines and ]]&gt;. It loses the CDATA start, then
		/// ]]&gt;, then the newline plus &lt;p&gt;, then &lt;/p&gt; plus two newlines, leaving
		/// Fixes. A &lt;/p&gt; not followed by exactly two newlines, or a &lt;p&gt; with no newline
		/// before it, stays in the text.
		/// </summary>
		private string ParseReleaseNotes(string notes)
		{
			string s1 = notes.Replace("<![CDATA[", string.Empty);
			string s2 = s1.Replace("]]>", string.Empty);
			string s3 = s2.Replace("\n<p>", string.Empty);
			string s4 = s3.Replace("</p>\n\n", string.Empty);
			return s4;
		}
        private void optionsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowApplicationOptionsMenuPane();
        }

        /// <summary>
        /// Swaps the settings pane for the options pane and fills its controls from
        /// ConfigurationSettings. BackFromOptionsMenu is the matching exit that writes them back.
        /// </summary>
        private void ShowApplicationOptionsMenuPane()
        {
            optionsMenu.Visibility = Visibility.Visible;
            settingsMenu.Visibility = Visibility.Hidden;

            ReadSettings();
        }
        /// <summary>
        /// Copies each stored setting into its control, and SaveSettings reads the same controls
        /// back, so a setting added here needs a matching line there. The index status text is
        /// refreshed too, because it is shown on this pane.
        /// </summary>
        private void ReadSettings()
        {
            showPDFThumbnailsToggleButton.IsOn = ConfigurationSettings.ShowPDFThumbnails;
            showImageTitlesToggleButton.IsOn = ConfigurationSettings.ShowImageTitles;
            showCurrentLocationInBreadcrumbBar.IsOn = ConfigurationSettings.ShowCurrentVisualClusterNameInBreadcrumbBar;
            showMinimapInNavPane.IsOn = ConfigurationSettings.ShowMinimap;
            SpiralVisualizationWidthTextBlock.Text = ConfigurationSettings.SpiralVisualizationWidth.ToString();
            UpdateSearchCountStatus();

            useSemanticProcessing.IsOn = ConfigurationSettings.UseSemanticProcessing;

            saveChangesHistory.IsOn = ConfigurationSettings.SaveChangesHistory;

            showTerminal.IsOn = ConfigurationSettings.LoadTerminal;

            supportSavingFiles.IsOn = ConfigurationSettings.SupportSavingFiles;

            showRulesAndAlerts.IsOn = ConfigurationSettings.ShowRulesAlerts;
            showViewsPane.IsOn = ConfigurationSettings.ShowViewsPane;
        }
        /// <summary>
        /// Builds the index status from two counters where -1 is a sentinel. A JobsInProgressCount
        /// above 0 reports the jobs left, -1 reports the service as not running, and any other
        /// value, including 0, reports indexing as complete. A TotalIndexedEntitiesCount of -1
        /// shows no items, 1 uses the singular, and anything else is printed as a number. Example:
        /// 250 indexed and 3 jobs gives 250 items indexed. Indexing in progress, 3 indexing jobs
        /// left.
        /// </summary>
        private void UpdateSearchCountStatus()
        {
            string suffix = "Indexing is complete.";
            if (SIM.FullTextSearchIndexer.JobsInProgressCount > 0)
                suffix = String.Format("Indexing in progress, {0} indexing jobs left.",
                    SIM.FullTextSearchIndexer.JobsInProgressCount);
            else if (SIM.FullTextSearchIndexer.JobsInProgressCount == -1)
                suffix = "Full-Text Search Indexing Service is not running.";
            if (SIM.FullTextSearchIndexer.TotalIndexedEntitiesCount == -1)
                indexingResultsStatusTextBlock.Text = "No items indexed. " + suffix;
            else if (SIM.FullTextSearchIndexer.TotalIndexedEntitiesCount == 1)
            {
                indexingResultsStatusTextBlock.Text = "1 item indexed. " + suffix;
            }
            else
                indexingResultsStatusTextBlock.Text = SIM.FullTextSearchIndexer.TotalIndexedEntitiesCount + " items indexed. " + suffix;
        }
        /// <summary>
        /// Asks for confirmation before starting a full-text index rebuild. With a debugger
        /// attached a plain MessageBox is used; otherwise a TaskDialog with Yes and No buttons is
        /// shown. In both cases only Yes starts TryBuildFullTextSearchIndex, while No, Cancel or
        /// closing the dialog does nothing.
        /// </summary>
        private void buttonRebuildIndex_Click(object sender, RoutedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                if (MessageBox.Show("Rebuilding the index might take a long time to complete. Some views and search results might be incomplete until rebuilding is finished.", "Rebuild full-text index?", MessageBoxButton.YesNoCancel) == MessageBoxResult.Yes)
                {
                    SIM.TryBuildFullTextSearchIndex();
                }
            }
            else
            {
                TaskDialog dlg = new TaskDialog();
                dlg.Text = "Rebuilding the index might take a long time to complete. Some views and search results might be incomplete until rebuilding is finished";
                dlg.InstructionText = "Full-Text Index";
                dlg.Caption = "Rebuild full-text index?";
                dlg.Icon = TaskDialogStandardIcon.Information;
                dlg.Cancelable = true;
                dlg.ExpansionMode = TaskDialogExpandedDetailsLocation.ExpandFooter;
                dlg.StandardButtons = TaskDialogStandardButtons.Yes | TaskDialogStandardButtons.No;
                if (dlg.Show() == TaskDialogResult.Yes)
                {
                    SIM.TryBuildFullTextSearchIndex();
                }

            }
        }

        private void buttonRebuildThumbnailsIndex_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Subscribes the status refresh to indexer property changes, and skips without error when
        /// SIM or its indexer is null. Each call adds another subscription, so calling it twice
        /// would run the refresh twice per change.
        /// </summary>
        private void InitFullTextSearchIndexer()
        {
            if (SIM != null)
            {
                if (SIM.FullTextSearchIndexer != null)
                    SIM.FullTextSearchIndexer.PropertyChanged += FullTextSearchIndexer_PropertyChanged;
            }
        }

        /// <summary>
        /// The refresh writes to a TextBlock, which has to happen on the window's dispatcher
        /// thread. BeginInvoke queues it there without blocking whichever thread raised the event.
        /// </summary>
        private void FullTextSearchIndexer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(UpdateSearchCountStatus));
        }

        private void backButtonFromOptionsMenu_Click(object sender, RoutedEventArgs e)
        {
            BackFromOptionsMenu();
        }
        /// <summary>
        /// Leaving the options pane is the step that writes the controls back to
        /// ConfigurationSettings and saves them.
        /// </summary>
        private void BackFromOptionsMenu()
        {
            optionsMenu.Visibility = Visibility.Hidden;
            settingsMenu.Visibility = Visibility.Visible;

            SaveSettings();
        }
        /// <summary>
        /// Writes every options control back to ConfigurationSettings, applies the visibility
        /// settings to the window at once, and then saves. ShowPeople is applied to peopleButton
        /// but is not edited on this pane, so its stored value is used as it is. A failed save
        /// shows an error box, and the in-memory values stay changed.
        /// </summary>
        private void SaveSettings()
        {
            ConfigurationSettings.ShowPDFThumbnails = showPDFThumbnailsToggleButton.IsOn;
            ConfigurationSettings.ShowCurrentVisualClusterNameInBreadcrumbBar = showCurrentLocationInBreadcrumbBar.IsOn;
            ConfigurationSettings.ShowMinimap = showMinimapInNavPane.IsOn;
            ConfigurationSettings.ShowImageTitles = showImageTitlesToggleButton.IsOn;
            // Typed and pasted input for this box is filtered by the PreviewTextInput and paste
            // handlers below, which only let through text that double.TryParse accepts.
            ConfigurationSettings.SpiralVisualizationWidth = (SpiralVisualizationWidthTextBlock.Text).As<double>();

            // The minimap setting is applied right after it is stored, because
            // UpdateMinimapVisibility reads ConfigurationSettings rather than the toggle.
            UpdateMinimapVisibility();

            ConfigurationSettings.UseSemanticProcessing = useSemanticProcessing.IsOn;

            ConfigurationSettings.SaveChangesHistory = saveChangesHistory.IsOn;

            ConfigurationSettings.LoadTerminal = showTerminal.IsOn;

            ConfigurationSettings.SupportSavingFiles = supportSavingFiles.IsOn;

            ConfigurationSettings.ShowRulesAlerts = showRulesAndAlerts.IsOn;
            ConfigurationSettings.ShowViewsPane = showViewsPane.IsOn;

            if (!ConfigurationSettings.ShowRulesAlerts)
                rulesAndAlertsButton.Visibility = Visibility.Hidden;
            else
                rulesAndAlertsButton.Visibility = Visibility.Visible;


            if (!ConfigurationSettings.ShowPeople)
            {
                peopleButton.Visibility = Visibility.Hidden;
            }
            else
                peopleButton.Visibility = Visibility.Visible;

            if (!ConfigurationSettings.ShowViewsPane)
            {
                openProjectHeartBeatApp.Visibility = Visibility.Hidden;
            }
            else
            {
                openProjectHeartBeatApp.Visibility = Visibility.Visible;
            }

            if (ConfigurationSettings != null)
            {
                if (!ConfigurationManager.TrySaveSettings(ConfigurationSettings))
                    NotifySettingsSavingFailure();
            }
        }

        private void SpiralVisualizationWidthTextBlock_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Validates a typed character by appending it to the end of the current text, not at the
        /// caret, and parsing the result. Setting Handled to true stops the character from reaching
        /// the box. Example: 12 plus 5 gives 125, which parses and is accepted, while 12 plus a
        /// gives 12a and is blocked.
        /// </summary>
        private void SpiralVisualizationWidthTextBlock_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            StringBuilder stringBuilder = new StringBuilder(SpiralVisualizationWidthTextBlock.Text); // where you get the existing string
            stringBuilder.Append(e.Text); // where "e" is the argument you get from PreviewTextInput that gives you the new character. 
            string txt = stringBuilder.ToString();
            if (IsTextAllowed(txt))
                e.Handled = false;
            else
                e.Handled = true;
        }

        /// <summary>
        /// double.TryParse, using the current culture and its default Float and AllowThousands
        /// styles, decides what counts as a number, so an exponent form such as 1e3 is accepted.
        /// The parsed value itself is discarded.
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            bool result = false;
            double d = 0.0;
            result = double.TryParse(text, out d);
            return result;
        }
        /// <summary>
        /// A paste is checked on the pasted text alone, not combined with the existing text.
        /// Anything that is not string data is refused outright by cancelling the paste command.
        /// </summary>
        private void SpiralVisualizationWidthTextBlock_PastingHandler(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (!IsTextAllowed(text)) e.CancelCommand();
            }
            else e.CancelCommand();
        }
        [System.Obsolete]
        private void SpiralVisualizationWidthTextBlock_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }
        /// <summary>
        /// The separator and the minimap area are toggled together, so both are hidden or both are
        /// visible.
        /// </summary>
        private void UpdateMinimapVisibility()
        {
            if (!ConfigurationSettings.ShowMinimap)
            {
                minimapAreaSeparator.Visibility = Visibility.Hidden;
                minimapPaneArea.Visibility = Visibility.Hidden;
            }
            else
            {
                minimapAreaSeparator.Visibility = Visibility.Visible;
                minimapPaneArea.Visibility = Visibility.Visible;
            }
        }
        private void NotifySettingsSavingFailure()
        {
            MessageBox.Show("DalviRia failed to save settings.", "DalviRia", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// The hamburger pane is closed first, so the two side panes are not open at the same time.
        /// </summary>
        private void userAccountButtonClicked(object sender, RoutedEventArgs e)
        {
            DoHamburgerMenuHide();
            ToggleUserAccountPaneVisibility();
        }
        
        /// <summary>
        /// Opening the account pane first closes the app panes, the settings pane, the source view
        /// pane and any popups. A second toggle only collapses the account pane and leaves the
        /// others as they are.
        /// </summary>
        private void ToggleUserAccountPaneVisibility()
        {
            if (!_userAccountPaneVisible)
            {
                HideAppPanes();
                HideSettingsPane();
                HideAppBoundSourceSpaceViewPane();
                HidePopups();
                ShowUserAccountPane();
            }
            else
            {
                HideUserAccountPane();
            }

        }
        /// <summary>
        /// The flag guard keeps the collapse storyboard from replaying when the pane is already
        /// collapsed, so callers may call this whatever the current state.
        /// </summary>
        private void HideUserAccountPane()
        {
            if (_userAccountPaneVisible)
            {
                BeginStoryboard((Storyboard)Resources["collapseUserAccountPaneStoryBoard"]);
                userAccountButton.IsChecked = false;
                _userAccountPaneVisible = false;
            }
        }

        /// <summary>
        /// Unlike the hide method, this one has no guard, so callers check _userAccountPaneVisible
        /// before calling it.
        /// </summary>
        private void ShowUserAccountPane()
        {
            BeginStoryboard((Storyboard)Resources["expandUserAccountPaneStoryBoard"]);
            userAccountButton.IsChecked = true;
            _userAccountPaneVisible = true;
        }
        /// <summary>
        /// Signs out by deleting the main settings file and each app's settings file, then shutting
        /// down. Only a Yes answer proceeds. App settings paths are collected first, with one
        /// awaited lookup per app, and only lookups that return true in Item1 contribute a path. If
        /// the main file cannot be deleted, the method reports it and returns before any app file
        /// is touched. After that, each app file failure is logged and the loop continues.
        /// </summary>
        public async void buttonSignOutFromDalviRia_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                "Upon signing out from \"DalviRia\", all of your DalviRia-related data will be " +
                "deleted, including project spaces and all DalviRia-specific metadata like location of " +
                "your work files in the zoomable space. Your data from external sources like Dropbox won't " +
                "be affected.\n\nDo you really want to sign out from \"DalviRia\"?",
                "DalviRia",
                MessageBoxButton.YesNoCancel) == MessageBoxResult.Yes)
            {
                var settingsFilesToDelete = new List<string>();
                foreach (var app in AppManager.Instance.Apps)
                {
                    // App ids are lowercased with the invariant culture, so the lookup key does
                    // not depend on the machine's culture settings.
                    var appSettings = await ConfigurationManager.TryGetAppSettings(app.Id.ToString().ToLowerInvariant());
                    if (appSettings.Item1)
                    {
                        settingsFilesToDelete.Add(appSettings.Item2.SettingsFilePath);
                    }
                }
                try
                {
                    // File.Delete does not throw for a missing file, so this step fails only on
                    // errors such as a lock or denied access; the message shown describes any such
                    // failure as a lock.
                    File.Delete(ConfigurationSettings.SettingsFilePath);
                }
                catch (Exception ex)
                {
                    var errMsg = "Failed to sign out: settings file is locked by another process:\n\"" + ConfigurationSettings.SettingsFilePath + "\"";
                    Log.Exception(errMsg, ex);
                    MessageBox.Show(errMsg, "DalviRia");
                    return;
                }
                foreach (var fileToDelete in settingsFilesToDelete)
                {
                    try
                    {
                        // A missing app file is logged as an error rather than treated as a
                        // failure, and the remaining files are still processed.
                        if (File.Exists(fileToDelete))
                        {
                            File.Delete(fileToDelete);
                            Log.Info("App settings file deleted: \"{0}\"", fileToDelete);
                        }
                        else
                        {
                            Log.Error("App settings file was not deleted because it doesn't exist: \"{0}\"", fileToDelete);
                        }
                    }
                    catch (Exception ex)
                    {
                        var errMsg = "Failed to delete app settings file: \"" + fileToDelete + "\", reason: \"" + ex.Message + "\"";
                        Log.Exception(errMsg, ex);
                    }
                }
                Shutdown(10);
            }
        }
        /// <summary>
        /// Shows fresh account data only when the network is up and ConfigurationManager reports
        /// online; every other combination falls back to values cached in ConfigurationSettings.
        /// The notifications platform is started only on the fresh path.
        /// </summary>
        public void InitCurrentUserAccount()
        {
            if (NetworkStatus.IsAvailable)
            {
                if (!ConfigurationManager.IsOnline)
                {
                    UpdateCurrentUserInfoUsingCachedValues();
                }
                else
                {
                    UpdateCurrentUserInfoUsingFreshValues();
                    InitNotificationsPlatform();
                }
            }
            else
            {
                UpdateCurrentUserInfoUsingCachedValues();
            }
        }
        /// <summary>
        /// Reads the display name from the shell user profile and shows the online indicator. On
        /// first run it also creates or updates the current user's contact in SIM from the stored
        /// UID and UserId.
        /// </summary>
        private void UpdateCurrentUserInfoUsingFreshValues()
        {
            currentUserAccountTitleTextBlock.Text = ShellUserProfileHelper.GetUserDisplayName();
            currentUserAccountTitle.Text = ShellUserProfileHelper.GetUserDisplayName();
            userAccountButton.ToolTip = ShellUserProfileHelper.GetUserDisplayName();

            signInButtonOnlineColor.Visibility = Visibility.Visible;
            if (ConfigurationManager.IsFirstRun)
            {
                SIM.CreateOrUpdateContactForCurrentUser(ConfigurationSettings.UID, ConfigurationSettings.UserId, ShellUserProfileHelper.GetUserDisplayName());
            }
            accountIdTextBlock.Text = ConfigurationSettings.UserId;
        }

        /// <summary>
        /// The cached path hides the online indicator, which sets it apart from the fresh path in
        /// the UI.
        /// </summary>
        private void UpdateCurrentUserInfoUsingCachedValues()
        {
             currentUserAccountTitleTextBlock.Text = ConfigurationSettings.UserTitle;
             currentUserAccountTitle.Text = ConfigurationSettings.UserTitle;
             userAccountButton.ToolTip = ConfigurationSettings.UserTitle;
             signInButtonOnlineColor.Visibility = Visibility.Hidden;
             accountIdTextBlock.Text = ConfigurationSettings.UserId;
        }
        private void hamburgerButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleHamburgerPaneVisibility();
        }
        /// <summary>
        /// Mirrors the account pane toggle: opening the hamburger pane first closes the account
        /// pane, the source view pane, popups and the settings pane, and a second toggle only
        /// collapses it.
        /// </summary>
        private void ToggleHamburgerPaneVisibility()
        {
            if (!_hamburgerPaneVisible)
            {
                HideUserAccountPane();
                HideAppBoundSourceSpaceViewPane();
                HidePopups();
                HideSettingsPane();
                ShowHamburgerPane();
            }
            else
            {
                HideHamburgerPane();
            }
        }
        public void DoHamburgerMenuHide()
        {
            HideHamburgerPane();
        }
        /// <summary>
        /// Guarded by _hamburgerPaneVisible, so the collapse animation only runs when the pane is
        /// open.
        /// </summary>
        internal void HideHamburgerPane()
        {
            if (_hamburgerPaneVisible)
            {
                BeginStoryboard((Storyboard)Resources["collapseHamburgerPaneStoryBoard"]);
                _hamburgerPaneVisible = false;
            }
        }

        private void ShowHamburgerPane()
        {
            BeginStoryboard((Storyboard)Resources["expandHamburgerPaneStoryBoard"]);
            _hamburgerPaneVisible = true;
        }


        /// <summary>
        /// Exposes CurrentModel under the interface name; both accessors pass the value straight
        /// through without checks.
        /// </summary>
        public ZALVIRIO.Core.Model Model
        {
            get { return CurrentModel; }
            set { CurrentModel = value; }
        }

        /// <summary>
        /// This has to be assigned before the options, account or update methods here run, because
        /// most of them read it directly.
        /// </summary>
        public IConfigurationSettings ConfigurationSettings { get; internal set; }

        public IEntity UserMarker { get; set; }
        /// <summary>
        /// Forwards lbCanvas selection changes to SelectionChanged subscribers, passing the
        /// canvas's SelectedEntities in place of the WPF event args. With no subscribers, nothing
        /// is raised.
        /// </summary>
        private void LbCanvas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectionChanged != null)
            {
                SelectionChanged(sender, lbCanvas.SelectedEntities);
            }

        }
        /// <summary>
        /// This and the next two properties read lbCanvas on each access instead of keeping their
        /// own state.
        /// </summary>
        public IList SelectedItems
        {
            get
            {
                return lbCanvas.SelectedItems;
            }
        }
        public int SelectedIndex
        {
            get
            {
                return lbCanvas.SelectedIndex;
            }
        }

        public List<IEntity> SelectedEntities
        {
            get
            {
                return lbCanvas.SelectedEntities;
            }
        }
        /// <summary>
        /// Prepares lasso selection. Ink strokes use 1 by 1 fitted curves in the given color, each
        /// collected stroke goes to inkCanvas_StrokeCollected, and the list uses Extended mode so
        /// more than one entity can be selected. Lasso mode starts switched off, and each call
        /// subscribes the stroke handler again.
        /// </summary>
        public void InitializeLassoSelection()
        {
            _inkDA.FitToCurve = true;
            _inkDA.Height = 1;
            _inkDA.Width = 1;
            _inkDA.Color = (Color)ColorConverter.ConvertFromString("#FF009DFF");
            inkCanvas.DefaultDrawingAttributes = _inkDA;
            inkCanvas.StrokeCollected += inkCanvas_StrokeCollected;

            lbCanvas.SelectionMode = System.Windows.Controls.SelectionMode.Extended;

            SwitchOffLassoSelectionMode();
        }
        /// <summary>
        /// With editing set to None and the ink canvas hidden, the ink canvas does not take input,
        /// and keyboard focus goes back to lbCanvas.
        /// </summary>
        private void SwitchOffLassoSelectionMode()
        {
            inkCanvas.EditingMode = InkCanvasEditingMode.None;
            inkCanvas.Visibility = Visibility.Hidden;
            lbCanvas.Focus();
        }
    }
}
