/*
 * Part of the main window class: it filters entities for the views, slides the search and
 * notifications panes in and out, turns model events into user-facing notifications, and drives
 * the settings, about, accounts and auto-update menus. The filter helpers combine the shared kind,
 * app-source, account and project selections into one accept-or-reject answer per entity.
 * InitNotifications routes model notifications into DoNotify. DoNotify writes a title and message
 * onto each Notification, drops repeats within a time window, and appends the rest to the
 * Notifications collection the pane shows. The update menu reads the last check result from
 * configuration settings and AppUpdateStatus, and the check button picks check, update or restart
 * from that status.
 */
namespace ZALVIRIO.WPF {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Windows;
    using System.Windows.Media.Animation;
    using Squirrel;
    using ZALVIRIO.Core;
    using ZALVIRIO.Core.Update;
    using ZALVIRIO.Configuration.Settings;
    using ZALVIRIO.Semantic.Core;

	public partial class Frame {
        /// <summary>
        /// Runs the entity through each active filter in turn and returns false at the first one
        /// that rejects it. If every filter passes, it returns the caller's result, which the
        /// precondition steps may have set to false. A null selection collection means that filter
        /// places no restriction. The method is static, so it reads the same shared selections for
        /// every frame. ent receives the cast Entity for the caller to reuse.
        /// </summary>
        private static bool CommonFilterChecks(object obj, bool result, out Entity ent) {
            //Preconditions
            ent = null;
            if (obj == null) { result = false; }
            if (obj.GetType() != typeof(Entity)) { result = false; }
            ent = obj as Entity;
            if (ent == null) { result = false; }
            // Entities that are themselves app-source-bound lists never pass, whatever the
            // selections.
            if (ent.IsAppSourceBoundList) { return false; }

            var entKind = ent.Kind;
            if (SelectedKinds != null) {
                // Kinds are compared as strings: the entity passes only if some selected key's
                // AsStr() equals its Kind exactly.
                if (!SelectedKinds.Any(a => a.Key.AsStr() == entKind))
                    return false;
            }

            // User identificator entities are always rejected, even when their kind is among the
            // selected kinds.
            if (ent.Kind == "DalviRia.Kinds.UserIdentificator") { return false; }

            if (SelectedAppSources != null) {
                // Spaces and topics skip the app-source filter entirely; every other kind must
                // come from a selected source.
                if ((ent.Kind != "DalviRia.Kinds.Space") &&
                    (ent.Kind != "DalviRia.Kinds.Topic")) {
                    // An entity held by a bound list passes only if one selected app source has
                    // that list's Id. An entity with no holding list belongs to the built-in
                    // source and passes only when that source is selected.
                    var appSourceId = ent.HoldingAppSourceBoundListId;
                    if (!String.IsNullOrEmpty(appSourceId)) {
                        if (SelectedAppSources.All(s => s.ListEntity.Id != appSourceId))
                            return false;
                    } else {
                        if (!IsDalviRiaAppSourceSelected) return false;
                    }
                }
            }

            if (SelectedAccountItems != null) {
                if (ent.Kind != "DalviRia.Kinds.Space") {
                    var accountId = ent.AppId;
                    // An empty or all-zero AppId marks an entity with no external account; it
                    // passes only when the "ZALVIRIO" string entry is among the selected accounts.
                    // Persons without an account always pass this filter.
                    if (string.IsNullOrEmpty(accountId) || accountId == Guid.Empty.ToString()) {
                        if (entKind != "DalviRia.Kinds.People.Person") {
                            // Among the selected accounts, only keys that are strings take part
                            // here; AppAccount keys are ignored in this branch.
                            if (SelectedAccountItems.Where(s => s.Key is string).All(s => s.Key as string != "ZALVIRIO"))
                                return false;
                        }
                    } else
                        if (SelectedAccountItems.Where(s => s.Key is AppAccount).All(s => ((AppAccount)s.Key).AccountId?.ToLowerInvariant() != accountId))
                        return false;
                }
            }

            if (SelectedProjects != null) {
                // The project filter applies only while its UI is shown; a hidden filter leaves
                // all entities through even when SelectedProjects is set.
                if (IsProjectsFilterShown) {
                    if (ent.Kind != "DalviRia.Kinds.Space") {
                        var modelId = ent.ModelContext.Id;
                        // A non-space entity passes when its ModelContext Id equals the Id of some
                        // selected Model key.
                        if (SelectedProjects.Where(s => s.Key is Model).All(s => ((Model)s.Key).Id != modelId))
                            return false;
                    } else {
                        // A space passes only when every available project is selected. For
                        // example, with 3 available and 2 selected, 2 < 3, so spaces are hidden.
                        if (SelectedProjects.Count < AvailableProjects.Count) {
                            return false;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike CommonFilterChecks, this ignores the incoming result and the user's selections.
        /// It returns true for exactly three kinds: spaces, topics and persons. ent is still handed
        /// back as the cast Entity.
        /// </summary>
        private bool CommonMetaspaceFilterChecks(object obj, bool result, out Entity ent) {
            //Preconditions
            ent = null;
            if (obj == null) { result = false; }
            if (obj.GetType() != typeof(Entity)) { result = false; }
            ent = obj as Entity;
            if (ent == null) { result = false; }

            if ((ent.Kind == "DalviRia.Kinds.Space") || (ent.Kind == "DalviRia.Kinds.Topic") || (ent.Kind == "DalviRia.Kinds.People.Person")) {
                result = true;
            } else result = false;

            return result;
        }

        /// <summary>
        /// Show and Hide below also record the pane state in _searchPaneVisible, and this toggle
        /// reads that flag.
        /// </summary>
        public void ToggleSearchPaneVisibility() {
            if (_searchPaneVisible) {
                HideSearchPane();
            } else {
                ShowSearchPane();
            }
        }

        public void ShowSearchPane() {
            // The pane animation comes from a storyboard looked up by key in the window resources;
            // a missing key would fail the cast or the call.
            BeginStoryboard((Storyboard)Resources["expandSearchBarStoryBoard"]);
            _searchPaneVisible = true;
            // Each Entity currently in the results list is marked as a search result in the model,
            // so the highlight returns when the pane reopens. Items that are not Entity are
            // skipped.
            foreach (var item in searchPane.searchResultsListBox.Items) {
                var ent = item as Entity;
                if (ent != null)
                    Model.TrySetEntityAsSearchResult(ent, true);
            }
        }


        public void HideSearchPane() {
            // Focus moves back to the frame before the collapse, then every search highlight in
            // the model is cleared at once rather than item by item.
            Focus();
            BeginStoryboard((Storyboard)Resources["collapseSearchBarStoryBoard"]);
            _searchPaneVisible = false;
            Model.ClearSearchResultsHighlight();
        }

        public void HideNotificationsPane() {
            // Mirrors ShowNotificationsPane: the collapse animation plays, then each listed Entity
            // loses its activity highlight.
            BeginStoryboard((Storyboard)Resources["collapseNotificationsBarStoryBoard"]);
            _notificationsPaneVisible = false;
            foreach (var item in notificationsPane.notificationsListBox.Items) { 
                var ent = item as Entity;
                if (ent != null)
                    Model.TryHighlightEntityAsActivity(ent, false);
            }
        }

        public void ShowNotificationsPane() {
            // Opening the pane highlights, as activity, each entity that currently appears in the
            // notifications list.
            BeginStoryboard((Storyboard)Resources["expandNotificationsBarStoryBoard"]);
            _notificationsPaneVisible = true;
            foreach (var item in notificationsPane.notificationsListBox.Items) {
                var ent = item as Entity;
                if (ent != null)
                    Model.TryHighlightEntityAsActivity(ent, true);
            }
        }

		public void ToggleNotificationsPaneVisibility() {
			if (_notificationsPaneVisible) {
				HideNotificationsPane();
			} else {
				ShowNotificationsPane();
			}
		}

        public void InitNotifications() {
            // While the frame is attached, model notifications route into DoNotify;
            // DoneNotifications detaches the handler. Before a model is bound, ModelApply does it.
            if (Model != null) Model.OnNotify = DoNotify;
            // The pane gets the same Notifications collection that DoNotify appends to, together
            // with this frame.
            notificationsPane.SetDataSource(Notifications, this);
        }

        /// <summary>
        /// The data context is either a Notification, whose Data holds the entity id and SpaceId
        /// the space URI, or a plain string taken as the entity id. Any other type leaves both
        /// empty and nothing happens.
        /// </summary>
        public void DoTapOnNotification(object sender, object dataContext) {
            var entId = Guid.Empty;
            var entIdStr = String.Empty;

            var spaceUri = String.Empty;

            var nt = dataContext as Notification;

            if (nt != null) {
                entIdStr = nt.Data;
                spaceUri = nt.SpaceId;
            } else {
                entIdStr = dataContext as string;
                if (entIdStr != null) dataContext = entIdStr;
            }

            // A notification from another space first switches the frame to that space. The space
            // is found in the root model by Uri, the current model is replaced, and the UI is
            // rebound. An unknown URI leaves the current space in place.
            if (!string.IsNullOrEmpty(spaceUri)) {
                if (Model.BaseFolder != spaceUri) {
                    var spc = _SIM.RootModel.Entities.Where(e => e.Uri ==spaceUri).FirstOrDefault();
                    if (spc != null) {
                        UpdateCurrentModel(spc.Id);
                        BindUIToCurrentModel();
                    }
                }
            }

            if (!string.IsNullOrEmpty(entIdStr)) {
                // The id is parsed as a Guid and looked up by its canonical string form. That form
                // is lowercase with hyphens, so an upper-case id in Data still matches a lowercase
                // key. Text that is not a Guid is ignored.
                if (Guid.TryParse(entIdStr, out entId)) {
                    var ent = default(IEntity);
                    if (Model.LookupIdEntity.TryGetValue(entId.ToString(), out ent)) {
                    }
                }
            }
        }

        public void DoneNotifications() {
            // Assumes a bound Model, unlike InitNotifications, which checks for null.
            Model.OnNotify = null;
        }

        /// <summary>
        /// Fills in UserName, Title and Message for the kinds it recognises, then decides whether
        /// to keep the notification. Each kind is shown only when it concerns another user. Create
        /// requires that the current user is not the owner. Read, rename and remove require that
        /// another user made the change to an item the current user owns. If the entity lookup
        /// fails, Create and Remove fall through with whatever the notification already held, while
        /// the other kinds return.
        /// </summary>
        public void DoNotify(Notification nt) {
			Log.Info($"Notify: \"{nt.Message}\" [{nt.Data}] -- {nt.Kind}");

            //Structuring
            #region title, message
            var title = string.Empty;
            var message = string.Empty;
            var subMessage = string.Empty;

            // With null Data the whole text-building step is skipped, and the locals stay empty.
            // The keep-or-drop step still runs on any Title the notification arrived with.
            if (nt.Data != null) {

                switch (nt.Kind) {
                    case SemanticActionKinds.None:
                        return;

                    case SemanticActionKinds.CallavioWareApp_InviteShare:
                        title = "You've been invited to a shared folder";
                        message = $"'{nt.Data}'";

                        nt.Title = title;
                        nt.Message = message;
                        break;

                    case SemanticActionKinds.Create:
                        IEntity ecreate;
                        if (Model.LookupIdEntity.TryGetValue(nt.EntityId, out ecreate)) {

                            var collabOneEnt = ecreate.Title;
                            var collabtotalColaborators = Model.Title;
                            var uidChanger = ((ITimelined)ecreate).UIdChanger;
                            // Items the current user owns produce no notification. A new user
                            // identificator is reported as someone joining the current model
                            // rather than as an added item.
                            if (((ITimelined)ecreate).UIdOwner != Model.UID) {
                                if (ecreate.Kind != "DalviRia.Kinds.UserIdentificator") {
                                    // The display name comes from the changer's UID. The topic
                                    // name, when the entity sits in a visual cluster, becomes the
                                    // "to ..." part of the message.
                                    var userName = SIM.GetUserEntityTitle(uidChanger);
                                    nt.UserName = userName;

                                    var topicName = string.Empty;
                                    VisualCluster vc;
                                    if (Model.TryGetVisualCluster(ecreate, out vc))
                                        topicName = vc.Topic.Title;
                                    
                                    title = $" added \"{collabOneEnt}\"";

                                    if (!string.IsNullOrEmpty(topicName)) {
                                        message = $"to \"{topicName}\"";
                                    }

                                    nt.UserName = userName;
                                    nt.Title = title;
                                    nt.Message = message;
                                } else if (ecreate.Kind == "DalviRia.Kinds.UserIdentificator") {
                                    var distLoginN = ecreate.Title;
                                    nt.UserName = distLoginN;
                                    title = $" joined";
                                    message = $"'{collabtotalColaborators}'";
                                    nt.Title = title;
                                    nt.Message = message; 
                                }
                            } else return;
                        }
                        break;

                    case SemanticActionKinds.ReadEntryByRef:
                        IEntity ereadE;
                        if (Model.LookupIdEntity.TryGetValue(nt.EntityId, out ereadE)) {
                            // Reported only when another user opened an item the current user
                            // owns.
                            if (((ITimelined)ereadE).UIdChanger != Model.UID && ((ITimelined)ereadE).UIdOwner == Model.UID) {
                                var readDocS = ereadE.Title;
                                var readBasket = Model.Title;
                                var uidChanger = ((ITimelined)ereadE).UIdChanger;

                                var senderName = SIM.GetUserEntityTitle(uidChanger);
                                var topicName = string.Empty;
                                VisualCluster vc;
                                if (Model.TryGetVisualCluster(ereadE, out vc))
									topicName = vc.Topic.Title;

                                title = $" looked at \"{readDocS}\"";

                                if (!string.IsNullOrEmpty(topicName)) {
                                    message = $"in \"{topicName}\"";
                                }

                                nt.UserName = senderName;
                                nt.Title = title;
                                nt.Message = message;
                            } else return;
                        } else return;
                        break;

                    case SemanticActionKinds.RenameEntryByRef:
                        IEntity ereadR;
                        if (Model.LookupIdEntity.TryGetValue(nt.EntityId, out ereadR)) {
                            // Same ownership rule as the read case: another user renamed something
                            // the current user owns.
                            if (((ITimelined)ereadR).UIdChanger != Model.UID && ((ITimelined)ereadR).UIdOwner == Model.UID) {
                                var renameS = ereadR.Title;
                                var renameBasket = Model.Title;
                                var uidChanger = ((ITimelined)ereadR).UIdChanger;

                                var senderName = SIM.GetUserEntityTitle(uidChanger);
                                var topicName = string.Empty;
                                VisualCluster vc;
                                if (Model.TryGetVisualCluster(ereadR, out vc))
                                    topicName = vc.Topic.Title;

                                title = $" renamed \"{renameS}\"";

                                if (!string.IsNullOrEmpty(topicName)) {
                                    message = $"in \"{topicName}\"";
                                }

                                nt.UserName = senderName;
                                nt.Title = title;
                                nt.Message = message;
                            } else return;
                        } else return;
                        break;

                    case SemanticActionKinds.RemoveEntryByRef:
                        IEntity rem;
                        if (Model.LookupIdEntity.TryGetValue(nt.EntityId, out rem)) {
                            // Removing a user identificator never produces a notification; other
                            // removals follow the same ownership rule as read and rename.
                            if (rem.Kind != "DalviRia.Kinds.UserIdentificator") {
                                if (((ITimelined)rem).UIdChanger != Model.UID && ((ITimelined)rem).UIdOwner == Model.UID) {
                                    var remL = rem.Title;
                                    var basketR = Model.Title;
                                    var uidChanger = ((ITimelined)rem).UIdChanger;

                                    var senderName0 = SIM.GetUserEntityTitle(uidChanger);
                                    var topicR = String.Empty;
                                    VisualCluster vc;
                                    if(Model.TryGetVisualCluster(rem, out vc))
										topicR = vc.Topic.Title;

                                    title = $" deleted \"{remL}\"";

                                    if (!string.IsNullOrEmpty(topicR)) {
                                        message = $"from \"{topicR}\"";
                                    }

                                    nt.UserName = senderName0;
                                    nt.Title = title;
                                    nt.Message = message;
                                } else return;
                            } else return;
                        }
                        break;

                    case SemanticActionKinds.SearchMetaSpace:
                        IEntity search;
                        if (Model.LookupIdEntity.TryGetValue(nt.EntityId, out search)) {
                            // For entering and leaving, the user name is the looked-up entity's
                            // own Title, and the message is blank. Only entities not owned by the
                            // current user are reported.
                            if (((ITimelined)search).UIdOwner != Model.UID) {
                                var searchS = search.Title;
                                var searchB = Model.Title;
                                var uidOwner = search.Title;
                                title = $" entered \"{searchB}\"";
                                message = $"";
                                nt.UserName = searchS;
                                nt.Title = title;
                                nt.Message = message;
                            } else return;
                        } else {
                            return;
                        }
                        break;

                    case SemanticActionKinds.QuitMetaSpace:
                        IEntity quit;
                        if (Model.LookupIdEntity.TryGetValue(nt.EntityId, out quit)) {
                            if (((ITimelined)quit).UIdOwner != Model.UID) {
                                var quitE = quit.Title;
                                var quitB = Model.Title;
                                var uidOwner = quit.Title;
                                title = $" left \"{quitB}\"";
                                message = $"";
                                nt.UserName = quitE;
                                nt.Title = title;
                                nt.Message = message;
                            } else return;
                        } else return;
                        break;
                }
            }
            #endregion

            #region etc.
            // Keep-or-drop step. Only notifications that have a Title are considered. A newer one
            // is dropped when an earlier notification with the same EntityId and Kind falls within
            // the window. The window is 10 minutes for entering and leaving, and 60 minutes
            // otherwise.
            bool pinned = false;
            var diff = 30;
            if (!String.IsNullOrEmpty(nt.Title)) {
                if ((nt.Kind == SemanticActionKinds.SearchMetaSpace) || (nt.Kind == SemanticActionKinds.QuitMetaSpace)) {
                    pinned = true;
                    diff = 10;
                } else {
                    pinned = true;
                    diff = 60;
                }
                if (pinned) {
					var contains = Notifications.Where(n => n.EntityId == nt.EntityId).Where(n => n.Kind == nt.Kind).OrderByDescending(n => n.Time).ToList();
					if (contains.Count > 0) {
						var last = contains.FirstOrDefault();
                        // The gap is measured against the most recent match. For example, an
                        // earlier Create 45 minutes before gives 45 <= 60, so the new one is
                        // dropped; at 61 minutes it is kept. A negative gap, where the new one is
                        // older, also counts as within the window.
                        var mindiff = (nt.Time - last.Time).TotalMinutes;
						if (mindiff <= diff) pinned = false;
					}
                }
				if (pinned) {
					// The item is appended first, then the listener is called. The listener
					// receives the local title and message, not the notification's fields, so a
					// notification kept with null Data reports only its UserName.
					Notifications.Add(nt);
					if (OnNotificationAdded != null)
						OnNotificationAdded(nt.UserName + title, message, subMessage, nt.Data);
				}
			}
            #endregion
        }

		public void productLicenseHyperlink_Click(Object sender, RoutedEventArgs e) {
			// UseShellExecute is set because, on .NET Core, Process.Start can open a URL in the
			// default browser only through the shell.
			Process.Start(new ProcessStartInfo("http://www.product.example/license.html") { UseShellExecute = true });
        }

		/// <summary>
		/// The settings, about, accounts and auto-update panels share one area. Each navigation
		/// collapses one panel and shows the other, and the back buttons reverse that.
		/// </summary>
		private void aboutMenuItem_Click(Object sender, RoutedEventArgs e) {
			settingsMenu.Visibility = Visibility.Collapsed;
			aboutMenu.Visibility = Visibility.Visible;
		}

		private void backButtonFromAboutMenu_Click(Object sender, RoutedEventArgs e) {
			aboutMenu.Visibility = Visibility.Collapsed;
			settingsMenu.Visibility = Visibility.Visible;
		}

		private void accountsMenuItem_Click(Object sender, RoutedEventArgs e) {
			settingsMenu.Visibility = Visibility.Collapsed;
			accountsMenu.Visibility = Visibility.Visible;
		}

		private void backButtonFromAccountsMenu_Click(Object sender, RoutedEventArgs e) {
			BackFromAccountsMenu();
		}

		private void backButtonFromAutoUpdateMenu_Click(Object sender, RoutedEventArgs e) {
			BackFromUpdateMenu();
		}

		private void BackFromUpdateMenu() {
			autoUpdateMenu.Visibility = Visibility.Collapsed;
			settingsMenu.Visibility = Visibility.Visible;
		}

		private void BackFromAccountsMenu() {
			accountsMenu.Visibility = Visibility.Collapsed;
			settingsMenu.Visibility = Visibility.Visible;
		}

        private void feedbackMenuItem_Click(Object sender, RoutedEventArgs e) {
			// Unlike the product license link, the feedback and icon license links also close the
			// settings pane after opening the browser.
			System.Diagnostics.Process.Start(new ProcessStartInfo("https://feedback.product.example/") { UseShellExecute = true });
			HideSettingsPane();
        }

        private void iconsLicenseHyperlink_Click(Object sender, RoutedEventArgs e) {
			System.Diagnostics.Process.Start(new ProcessStartInfo("https://icons8.com/license") { UseShellExecute = true });
			HideSettingsPane();
        }

		private void autoUpdateMenuItem_Click(Object sender, RoutedEventArgs e) {
			// The progress callback is installed only the first time, and an existing one is kept.
			// The status text is refreshed before the panel is shown.
			if (RefreshAutoUpdateProgress == null) RefreshAutoUpdateProgress = CheckAutoUpdateProgress;
			RefreshAutoUpdateStatus();
			ShowAutoUpdateMenuPane();
		}

		/// <summary>
		/// Rebuilds the status text and button from the stored result of the last check. It leaves
		/// the panel untouched while a check or update is running, or once an update is ready to
		/// install. The Update.exe check at the end runs after the switch, so its message replaces
		/// any status text set above.
		/// </summary>
		private void RefreshAutoUpdateStatus() {

			if (IsCheckOrUpdateInProgress) return;

			if (AppUpdateStatus == AppUpdateStatus.UpdateIsReadyForInstall) {
				return;
			}

            // A last-check time of DateTime.MinValue means no check was ever recorded, whatever
            // LastUpdateCheckResult holds.
            if (ConfigurationSettings.LastTimeUpdateChecked == DateTime.MinValue) {
                autoUpdateStatusTextBlock.Text = "Never checked for updates.";
            } else {
                if (availableUpdate == null) {
                    switch (ConfigurationSettings.LastUpdateCheckResult) {
                        case UpdateCheckStates.NeverChecked:
                            autoUpdateStatusTextBlock.Text = "Never checked for updates.";
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;

                        case UpdateCheckStates.Error:
						    autoUpdateStatusTextBlock.Text = "Check for update failed. " + ConfigurationSettings.LastUpdateCheckErrorMessage + "Last checked: " + ConfigurationSettings.LastTimeUpdateChecked.ToLocalTime().ToString();
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;

                        case UpdateCheckStates.NotUpToDate:
							autoUpdateStatusTextBlock.Text = "Your device is not up to date. Last checked: " + ConfigurationSettings.LastTimeUpdateChecked.ToLocalTime().ToString();
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;

                        case UpdateCheckStates.UpToDateButNewUpdateIsAvailable:
						    autoUpdateStatusTextBlock.Text = "No updates found. Last checked: " + ConfigurationSettings.LastTimeUpdateChecked.ToLocalTime().ToString();
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;

                        case UpdateCheckStates.UpToDate:
						    autoUpdateStatusTextBlock.Text = "Your device is up to date. Last checked: " + ConfigurationSettings.LastTimeUpdateChecked.ToLocalTime().ToString();
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;

                        case UpdateCheckStates.UpdateFailed:
						    autoUpdateStatusTextBlock.Text = "Update failed. Last checked: " + ConfigurationSettings.LastTimeUpdateChecked.ToLocalTime().ToString();
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;
                    }
                } else {
                    // With a pending update, only the NotUpToDate case differs from the branch
                    // above. The text says "Update" for one release and "Updates" for more. An
                    // empty release list leaves the text unchanged, and the button is never
                    // touched.
                    switch (ConfigurationSettings.LastUpdateCheckResult) {
                        case UpdateCheckStates.NeverChecked:
                            autoUpdateStatusTextBlock.Text = "Never checked for updates.";
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;

                        case UpdateCheckStates.Error:
						    autoUpdateStatusTextBlock.Text = "Check for update failed. " + ConfigurationSettings.LastUpdateCheckErrorMessage + "Last checked: " + ConfigurationSettings.LastTimeUpdateChecked.ToLocalTime().ToString();
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;

                        case UpdateCheckStates.NotUpToDate:
                            if (availableUpdate.ReleasesToApply.Count == 1) autoUpdateStatusTextBlock.Text = "Update is available:";
                            else if (availableUpdate.ReleasesToApply.Count > 1) autoUpdateStatusTextBlock.Text = "Updates are available:";
                            break;

                        case UpdateCheckStates.UpToDateButNewUpdateIsAvailable:
						    autoUpdateStatusTextBlock.Text = "No updates found. Last checked: " + ConfigurationSettings.LastTimeUpdateChecked.ToLocalTime().ToString();
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;

                        case UpdateCheckStates.UpToDate:
						    autoUpdateStatusTextBlock.Text = "Your device is up to date. Last checked: " + ConfigurationSettings.LastTimeUpdateChecked.ToLocalTime().ToString();
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;

                        case UpdateCheckStates.UpdateFailed:
						    autoUpdateStatusTextBlock.Text = "Update failed. Last checked: " + ConfigurationSettings.LastTimeUpdateChecked.ToLocalTime().ToString();
                            checkForUpdatesButton.Content = "Check for updates";
                            checkForUpdatesButton.Visibility = Visibility.Visible;
                            break;
                    }
                }
            }

            var ze = ConfigurationSettings.CallavioInstallRoot;
            // Update.exe is looked for in the parent of the install root: a root such as
            // C:\Tool\current gives C:\Tool\Update.exe. When it is missing, the button switches to
            // downloading the setup program, and isUpdateExeAvailable records the outcome.
            var dir = Path.GetDirectoryName(ze);
            var updateExePath = Path.Combine(dir, "Update.exe");
            if (!File.Exists(updateExePath)) {
                autoUpdateStatusTextBlock.Text = "Update infrastructure is unavailable. Please download Setup.exe from the website.";
                checkForUpdatesButton.Content = "Download Setup program";
                isUpdateExeAvailable = false;
            } else isUpdateExeAvailable = true;
        }

		/// <summary>
		/// Set from inside the assembly. The status refresh and the check button both read it to
		/// decide what to show and do.
		/// </summary>
		public AppUpdateStatus AppUpdateStatus {
			get;
			internal set;
		}

        /// <summary>
        /// Can be called off the UI thread, so the bar is updated through Platform.InvokeInUI.
        /// Progress 0 switches the bar to indeterminate. Nothing here sets it back, so later
        /// non-zero values land on a bar still in that mode.
        /// </summary>
        private void CheckAutoUpdateProgress(int progress) {
			Platform.InvokeInUI(() => {
				if (progress == 0)
					autoUpdateStatusProgressBar.IsIndeterminate = true;
				else autoUpdateStatusProgressBar.Value = progress;

			});
        }

        private void ShowAutoUpdateMenuPane() {
			autoUpdateMenu.Visibility = Visibility.Visible;
			settingsMenu.Visibility = Visibility.Collapsed;
        }

        private void checkForUpdatesButton_Click(Object sender, RoutedEventArgs e) {
            // The button's action follows AppUpdateStatus. An internal error goes straight to
            // updating, and a ready update restarts the app. An unknown status and any other value
            // run a fresh check.
            switch (AppUpdateStatus) {
                case AppUpdateStatus.InternalError:
                    UpdateNow();
                    break;
                case AppUpdateStatus.AppUpdateStatusUnknown:
                    CheckForUpdates();
                    break;
                case AppUpdateStatus.UpdateIsReadyForInstall:
                    RestartApp();
                    break;

                default:
                    CheckForUpdates();
                    break;
            }
        }

        /// <summary>
        /// Reached from the check button only when an update is ready for install.
        /// </summary>
        private void RestartApp() {
            Shutdown(30);
        }
    }
}
