/*
 * Builds the unified list's filters and layout from the current model and the search box.
 * Search-box queries and retrieved search results both go through a layout pass that picks one of
 * three pane states. A full refresh then rebuilds the kinds, app-source, account and project
 * filter collections and finally sets the view filter predicates. The filter collections are kept
 * as long-lived instances that later calls clear and refill. Account toggle buttons and the
 * all-sources and local-source toggles edit SelectedAppSources directly and then reapply the view
 * filters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.ApplicationInsights;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic.Text;

namespace ZALVIRIO.WPF
{
    public partial class Frame: UserControl, IFrame
    {
        #region Event methods

        /// <summary>
        /// Runs when a query is made in the search box. Empty text only drops keyboard focus.
        /// Non-empty text first makes sure the scroll-by pane is open, then hides stale results. In
        /// both cases the text goes to the search pane as ExternalSearch, so an empty query passes
        /// an empty string on to it.
        /// </summary>
        public void frameSearch_QueryMade(object sender, RoutedEventArgs e)
        {
            if (searchTextBox.Text.Length == 0)
            {
                System.Windows.Input.Keyboard.ClearFocus();
            }
            else
            {
                // The pane is opened and the setting saved only on the first query while it is
                // hidden. After that, _scrollByPaneVisible keeps later queries from saving the
                // settings again.
                if (!_scrollByPaneVisible)
                {
                    ShowScrollByPane();

                    buttonShowNavPane.IsChecked = true;

                    _scrollByPaneVisible = true;

                    // Stores the pane's visibility in the configuration so it is saved along with
                    // the other settings.
                    ConfigurationSettings.ShowQueryPane = true;
                    ConfigurationManager.TrySaveSettings(ConfigurationSettings);
                }

                searchPane.HideSearchResults();
            }

            // Set after the branch so that both clearing and searching reach the search pane.
            searchPane.ExternalSearch = searchTextBox.Text;

            // The layout depends on whether the search box has text, so it is recomputed once the
            // query has been passed on.
            UpdateUnifiedListAndSearchPaneLayout();
        }

        #endregion

        /// <summary>
        /// Once search results arrive, the layout and every filter collection are refreshed, not
        /// just the list.
        /// </summary>
        private void OnSearchResultsRetrieved()
        {
            UpdateUnifiedListAndSearchPaneUserInterface();
        }

        private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        #region User Interface update methods

        /// <summary>
        /// The order matters: first the layout, then the kinds, app-source, account and project
        /// collections are rebuilt, and the view filter predicates are set last, after every
        /// collection has been refilled.
        /// </summary>
        private void UpdateUnifiedListAndSearchPaneUserInterface()
        {
            UpdateUnifiedListAndSearchPaneLayout();
            UpdateUnifiedListViewKindFilters();
            UpdateUnifiedListViewAppSourcesFilters();
            UpdateUnifiedListViewAccountFilters();
            UpdateUnifiedListViewProjectFilters();
            SetUnifiedListViewFilters();
        }

        /// <summary>
        /// Sets the header text, which filter panels are visible and the right sidebar's top margin
        /// for the current pane state. An unknown state falls through to default and leaves the
        /// controls unchanged.
        /// </summary>
        private void UpdateUnifiedListAndSearchPaneLayout()
        {
            UnifiedNavSearchPaneStates state = GetUnifiedNavSearchPaneStates();

            switch (state)
            {
                // The only state that shows the projects filter panel. The sidebar's top margin is
                // 82 here, 40 more than the 42 used by the other two states.
                case UnifiedNavSearchPaneStates.SearchPane:
                    unifiedListBoxViewNameTextBlock.Text = "Showing";
                    kindsAndLocation.Visibility = Visibility.Visible;
                    projectsFiltersStackPanel.Visibility = Visibility.Visible;
                    IsProjectsFilterShown = true;
                    windowSidebarRight.Margin = new Thickness(0, 82, 0, 0);
                    break;
                // At the root with no search text, both the kinds and location panel and the
                // projects panel are collapsed.
                case UnifiedNavSearchPaneStates.Metaspace:
                    unifiedListBoxViewNameTextBlock.Text = "Showing all projects";
                    kindsAndLocation.Visibility = Visibility.Collapsed;
                    projectsFiltersStackPanel.Visibility = Visibility.Collapsed;
                    IsProjectsFilterShown = false;
                    windowSidebarRight.Margin = new Thickness(0, 42, 0, 0);
                    break;
                // Inside a single project the kinds panel stays visible, but the project filter is
                // hidden because the project is already fixed.
                case UnifiedNavSearchPaneStates.ProjectSpace:
                    unifiedListBoxViewNameTextBlock.Text = "Showing";
                    kindsAndLocation.Visibility = Visibility.Visible;
                    projectsFiltersStackPanel.Visibility = Visibility.Collapsed;
                    IsProjectsFilterShown = false;
                    windowSidebarRight.Margin = new Thickness(0, 42, 0, 0);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Search text wins over position: a root model with text in the search box still gives
        /// SearchPane. Metaspace is returned only for the root with an empty search box, and
        /// ProjectSpace otherwise.
        /// </summary>
        private UnifiedNavSearchPaneStates GetUnifiedNavSearchPaneStates()
        {
            if (searchTextBox.HasText)
            {
                return UnifiedNavSearchPaneStates.SearchPane;
            }
            if (Model.IsRoot)
            {
                return UnifiedNavSearchPaneStates.Metaspace;
            }

            return UnifiedNavSearchPaneStates.ProjectSpace;
        }

        /// <summary>
        /// Refills the project filter on every call. Available projects are every model in
        /// SIM.Models that is not an app space and whose space entity is live, each keyed by the
        /// model and labelled by its title. Does nothing while there is no model.
        /// </summary>
        private void UpdateUnifiedListViewProjectFilters()
        {
            if (Model == null) return;
            if (SelectedProjects == null) SelectedProjects = new ObservableDictionary<object, string>();
            if (AvailableProjects == null)
            {
                AvailableProjects = new ObservableDictionary<object, string>();
            }
            else
            {
                // The existing instance is cleared rather than replaced, because the filter
                // control may already be bound to it.
                AvailableProjects.Clear();
            }

            foreach (IModel child in SIM.Models.Where(m => m.IsAppSpace == false).Where(m => m.SpaceEntity.IsLive))
            {
                AvailableProjects.Add(child, child.Title);
            }

            // At the root every available project starts out selected. Inside a project only that
            // project's own entry is selected, so earlier user choices are reset on each refresh.
            if (Model.IsRoot)
            {
                SelectedProjects.Clear();
                foreach (KeyValuePair<object, string> pair in AvailableProjects)
                {
                    SelectedProjects.Add(pair);
                }
            }
            else
            {
                SelectedProjects.Clear();

                // Keys are cast to Model and matched by Id against the current model. If the
                // current model is not live or is an app space, nothing matches and the selection
                // stays empty.
                var kvpOfThisModelAsSpace = AvailableProjects.Where(p => (p.Key as Model).Id == Model.Id).ToList();
                if (kvpOfThisModelAsSpace.Count > 0)
                {
                    SelectedProjects.Add(kvpOfThisModelAsSpace.FirstOrDefault());
                }

            }

            // ItemsSource and SelectedItems are assigned only once. Later calls change the same
            // collections in place, so the control picks up their contents without being rebound.
            if (showingProjectsFilter.ItemsSource == null) showingProjectsFilter.ItemsSource = AvailableProjects;
            if (showingProjectsFilter.SelectedItems == null) showingProjectsFilter.SelectedItems = SelectedProjects;
        }

        /// <summary>
        /// Rebuilds the app sources from the current model's live bound lists. For each one it
        /// creates a toggle button and adds the list to both the available and selected sets, so
        /// every usable source starts out shown.
        /// </summary>
        private void UpdateUnifiedListViewAppSourcesFilters()
        {
            if (Model == null) return;

            if (AvailableAppSources == null)
            {
                AvailableAppSources = new ObservableDictionary<object, IAppAccount>();
            }
            else
            {
                // On a rebuild the old selection and the old buttons are removed too. On the first
                // call only the available set is created, and the two are left as they are.
                AvailableAppSources.Clear();
                SelectedAppSources.Clear();
                accountButtonsStackPanel.Children.Clear();
            }

            List<IAppSourceBoundList> selectedAppSourcesList = new List<IAppSourceBoundList> { };

            foreach (IAppSourceBoundList appSourceListEntity in Model.AppSourceBoundLists.Where(a => a.ListEntity.IsLive))
            {
                // A list is paired with an account by comparing the account id with the list's app
                // id, ignoring case. Lists with no matching account are skipped entirely.
                IAppAccount account = AppManager.Instance.Accounts.Where(a => a.AccountId.ToLowerInvariant() == appSourceListEntity.ListEntity.AppId.ToLowerInvariant()).FirstOrDefault();
                if (account == null)
                    continue;
                // App is available but not supporting data import
                if (account.App.IsDataImportSupported == false)
                {
                    continue;
                }

                // Called before the list is added to the collections. If the app has no
                // AppButtonInfo, no button appears, but the list is still added to the available
                // and selected sources.
                AddAccountButton(appSourceListEntity, account);

                selectedAppSourcesList.Add(appSourceListEntity);
                AvailableAppSources.Add(appSourceListEntity, account);
            }

            // Added in one AddRange call after the loop, not one item at a time.
            SelectedAppSources.AddRange(selectedAppSourcesList);

        }

        /// <summary>
        /// Builds one toggle button for an app-source list and puts it in accountButtonsStackPanel.
        /// It returns early if a button whose Tag text equals the account id is already in the
        /// panel.
        /// </summary>
        private void AddAccountButton(IAppSourceBoundList appSourceListEntity, IAppAccount account)
        {
            Log.Info("Adding account button for \"{0}\" account of \"{1}\" app", account.AccountTitle, account.App.Title);

            ToggleButton foundToggleButton = accountButtonsStackPanel.Children.OfType<ToggleButton>().Where(t => t.Tag.ToString() == account.AccountId).FirstOrDefault();

            if (foundToggleButton != null)
                return;

            // The controls are built and added through Platform.InvokeInUI, the platform's UI
            // invoker.
            Platform.InvokeInUI
             (new Action(() =>
             {
                 Core.Apps.IAppButtonInfo buttonInfo = account.App.AppButtonInfo;
                 if (buttonInfo != null)
                 {
                     ToggleButton toggleButton = new ToggleButton();
                     toggleButton.ToolTip = "Show/Hide items from " + appSourceListEntity.ListEntity.Title;
                     toggleButton.Height = 50;
                     toggleButton.Width = 236;
                     toggleButton.Background = new SolidColorBrush(Colors.Transparent);
                     toggleButton.BorderBrush = new SolidColorBrush(Colors.Transparent);
                     toggleButton.VerticalAlignment = VerticalAlignment.Top;
                     toggleButton.HorizontalContentAlignment = HorizontalAlignment.Left;
                     // Starts checked, to match the list being added to SelectedAppSources by the
                     // caller.
                     toggleButton.IsChecked = true;
                     toggleButton.Style = windowBarLeftAppSourceToggleButtonStyle;
                     // The DataContext is the bound list. accountButton_Click reads it back to
                     // know which source to add or remove.
                     toggleButton.DataContext = appSourceListEntity;
                     toggleButton.Click += new RoutedEventHandler(accountButton_Click);

                     toggleButton.Tag = appSourceListEntity.ListEntity.Id.ToString();

                     StackPanel toggleButtonContent = new StackPanel();
                     toggleButtonContent.Orientation = Orientation.Horizontal;

                     Grid toggleButtonIconContainer = new Grid();
                     toggleButtonIconContainer.Width = 50;
                     toggleButtonIconContainer.Height = 50;
                     TextBlock firstLettersTextBlock = new TextBlock();
                     firstLettersTextBlock.Foreground = Brushes.White;
                     firstLettersTextBlock.FontSize = 18;
                     firstLettersTextBlock.VerticalAlignment = VerticalAlignment.Center;
                     firstLettersTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
                     firstLettersTextBlock.Margin = new Thickness(0, 0, 6, 6);

                     // The icon text is the list title run through the first-capital-letters
                     // converter. The title line below binds the same path without a converter.
                     Binding titleBinding1 = new Binding("ListEntity.Title");
                     titleBinding1.Source = toggleButton.DataContext;
                     titleBinding1.Converter = ItemTitleToFirstCapitalLettersConverter.Instance;
                     firstLettersTextBlock.SetBinding(TextBlock.TextProperty, titleBinding1);

                     TextBlock titleTextBlock = new TextBlock();

                     titleTextBlock.FontSize = 14;
                     titleTextBlock.VerticalAlignment = VerticalAlignment.Center;
                     titleTextBlock.Width = 186;
                     titleTextBlock.Foreground = Brushes.White;
                     Binding titleBinding = new Binding("ListEntity.Title");
                     titleBinding.Source = toggleButton.DataContext;
                     titleTextBlock.SetBinding(TextBlock.TextProperty, titleBinding);


                     TextBlock kindTextBlock = new TextBlock();
                     kindTextBlock.FontSize = 11;
                     kindTextBlock.Foreground = Brushes.White;
                     // Binds the whole ListEntity, not a property of it, so KindConverter gets the
                     // entity itself.
                     Binding kindBinding = new Binding("ListEntity");
                     kindBinding.Source = toggleButton.DataContext;
                     kindBinding.Converter = new KindConverter();
                     kindTextBlock.SetBinding(TextBlock.TextProperty, kindBinding);
                     StackPanel titlesStackPanel = new StackPanel();
                     titlesStackPanel.VerticalAlignment = VerticalAlignment.Center;

                     ContextMenu contextMenu = new ContextMenu();

                     IFileStorageApp storageApp = account.App as IFileStorageApp;
                     IEntity entity = appSourceListEntity.ListEntity;

                     // The Explorer item is offered only for file-storage apps whose entity path
                     // exists as a folder when the menu is built.
                     if (storageApp != null && System.IO.Directory.Exists(entity.FullPath))
                     {
                         MenuItem mi0 = new MenuItem();
                         mi0.Header = "Open in File Explorer";
                         mi0.Height = 40;
                         mi0.Click += delegate (object o, RoutedEventArgs e)
                         {
                             // The folder is checked again on click, since it may have been
                             // removed after the menu was built. If it is missing, the click does
                             // nothing.
                             if (System.IO.Directory.Exists(entity.FullPath))
                             {
                                 try
                                 {
                                     System.Diagnostics.ProcessStartInfo Info = new System.Diagnostics.ProcessStartInfo();
                                     Info.FileName = "explorer.exe";
                                     // The path is wrapped in quotes so that paths with spaces
                                     // reach explorer.exe as a single argument.
                                     Info.Arguments = "\"" + entity.FullPath + "\"";

                                     Info.UseShellExecute = true;
                                     System.Diagnostics.Process Proc = System.Diagnostics.Process.Start(Info);
                                 }
                                 catch (Exception x)
                                 {
                                     // If starting the process fails, the exception is logged and
                                     // a message box names the folder, so the click never throws.
                                     Log.Exception(x);
                                     MessageBox.Show(
                                         "Failed to open underlying folder located at \"" + entity.FullPath + "\"",
                                         "Callavio Universe");
                                 }
                             }
                         };
                         contextMenu.Items.Add(mi0);
                         contextMenu.Items.Add(new Separator());
                     }

                     MenuItem mi1 = new MenuItem();
                     mi1.Header = "Remove";
                     mi1.Height = 40;
                     mi1.Click += delegate (object o, RoutedEventArgs e)
                     {
                         // Remove, Rename and Properties all act on the captured ListEntity, not
                         // on the bound list wrapper.
                         DoAppSourceBoundListDelete(entity);
                     };
                     contextMenu.Items.Add(mi1);

                     MenuItem mi2 = new MenuItem();
                     mi2.Height = 40;
                     mi2.Header = "Rename";
                     mi2.Click += delegate (object o, RoutedEventArgs e)
                     {
                         DoEntityRename(entity);
                     };
                     contextMenu.Items.Add(mi2);
                     contextMenu.Items.Add(new Separator());

                     MenuItem mi3 = new MenuItem();
                     mi3.Height = 40;
                     mi3.Header = "Properties";
                     mi3.Click += delegate (object o, RoutedEventArgs e)
                     {
                         DoEntityShowProperties(entity, null);
                     };
                     contextMenu.Items.Add(mi3);

                     toggleButton.ContextMenu = contextMenu;

                     toggleButtonIconContainer.Children.Add(firstLettersTextBlock);
                     titlesStackPanel.Children.Add(titleTextBlock);
                     titlesStackPanel.Children.Add(kindTextBlock);
                     toggleButtonContent.Children.Add(toggleButtonIconContainer);
                     toggleButtonContent.Children.Add(titlesStackPanel);
                     toggleButton.Content = toggleButtonContent;
                     // Forces a layout pass on the finished button before it is added to the
                     // panel.
                     toggleButton.UpdateLayout();

                     accountButtonsStackPanel.Children.Add(toggleButton);
                 }
             }));
        }

        /// <summary>
        /// Adds or removes the button's bound list in SelectedAppSources to match the new check
        /// state, then reapplies the view filters. A null IsChecked counts as unchecked. Buttons
        /// whose DataContext is not an AppSourceBoundList are ignored.
        /// </summary>
        private void accountButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton accountButton = sender as ToggleButton;
            if (accountButton == null)
                return;

            AppSourceBoundList appSourceListEntity = accountButton.DataContext as AppSourceBoundList;
            if (appSourceListEntity == null)
                return;

            if (accountButton.IsChecked ?? false)
            {
                SelectedAppSources.Add(appSourceListEntity);

            }
            else
            {
                SelectedAppSources.Remove(appSourceListEntity);
            }

            SetUnifiedListViewFilters();

        }

        /// <summary>
        /// Refreshes the app-source filters and then the view filters when the local-source toggle
        /// is clicked.
        /// </summary>
        private void dalviRiaSourceToggleButton_Clicked(object sender, RoutedEventArgs e)
        {
            UpdateAppSourcesFilters();
            SetUnifiedListViewFilters();
        }

        /// <summary>
        /// Turns every source on or off together. Unchecking clears each account button, the
        /// local-source toggle and the whole selection.
        /// </summary>
        private void allSourcesToggleButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (!(allSourcesToggleButton.IsChecked ?? false))
            {
                foreach (ToggleButton accountButton in accountButtonsStackPanel.Children.OfType<ToggleButton>())
                {
                    accountButton.IsChecked = false;
                }

                dalviRiaSourceToggleButton.IsChecked = false;

                SelectedAppSources.Clear();

                UpdateAppSourcesFilters();
                SetUnifiedListViewFilters();
            }
            else
            {
                // Checking turns on only the buttons that were off and adds only their lists.
                // Lists already selected are not added a second time.
                List<AppSourceBoundList> appSourceListEntities = new List<AppSourceBoundList> { };

                foreach (ToggleButton accountButton in accountButtonsStackPanel.Children.OfType<ToggleButton>())
                {
                    if (!(accountButton.IsChecked ?? false))
                    {
                        AppSourceBoundList appSourceListEntity = accountButton.DataContext as AppSourceBoundList;
                        if (appSourceListEntity == null)
                        {
                            continue;
                        }

                        accountButton.IsChecked = true;
                        appSourceListEntities.Add(appSourceListEntity);
                    }
                }

                dalviRiaSourceToggleButton.IsChecked = true;

                SelectedAppSources.AddRange(appSourceListEntities);

                UpdateAppSourcesFilters();
                SetUnifiedListViewFilters();
            }
        }

        /// <summary>
        /// Builds the kind filter only once, when AvailableKinds is still null. Later calls reuse
        /// it, so the user's kind choices survive refreshes. Hidden built-in kinds are left out.
        /// </summary>
        private void UpdateUnifiedListViewKindFilters()
        {
            if (Model == null) return;
            if (SelectedKinds == null) SelectedKinds = new ObservableDictionary<object, string>();
            if (AvailableKinds == null)
            {
                Dictionary<string, string> pairs = new Dictionary<string, string> { };

                AvailableKinds = new ObservableDictionary<object, string>();

                foreach (var pair in Constants.Kinds.BuiltInKindsDictionary)
                {
                    if (pair.Value.IsHidden)
                    {
                        continue;
                    }

                    pairs.Add(pair.Key, pair.Value.DisplayNameSingular);

                }

                // App-defined kinds are added only if their key is not already present. A built-in
                // kind therefore takes precedence, and a key repeated by a later app definition is
                // skipped.
                foreach (Core.Apps.AppEntityKindDefinition kind in AppManager.Instance.AppEntityKindDefinitions)
                {
                    if (pairs.Any(k => k.Key == kind.Kind))
                        continue;

                    // App display names are title-cased with en-US rules, for example "calendar
                    // event" becomes "Calendar Event".
                    var ti = new System.Globalization.CultureInfo("en-US", false).TextInfo;

                    var kindValue = ti.ToTitleCase(kind.DisplayNameSingular);

                    pairs.Add(kind.Kind, kindValue);
                }

                // Entries are sorted by display name, not by key, and every kind starts out
                // selected.
                var orderedPairs = pairs.OrderBy(pair => pair.Value);

                foreach (var pair in orderedPairs)
                {
                    AvailableKinds.Add(pair.Key, pair.Value);
                    SelectedKinds.Add(pair.Key, pair.Value);
                }
            }

            if (showingKindsFilter.ItemsSource == null) showingKindsFilter.ItemsSource = AvailableKinds;
            if (showingKindsFilter.SelectedItems == null) showingKindsFilter.SelectedItems = SelectedKinds;
        }

        /// <summary>
        /// Rebuilds the account filter on every call, so any earlier selection is lost. At the root
        /// it lists all known accounts; inside a project it lists only the accounts behind this
        /// model's bound lists.
        /// </summary>
        private void UpdateUnifiedListViewAccountFilters()
        {
            if (Model == null) return;

            if (AvailableAccounts == null) AvailableAccounts = new ObservableDictionary<object, string>();
            else AvailableAccounts.Clear();

            if (SelectedAccountItems == null) SelectedAccountItems = new ObservableDictionary<object, string>();
            else SelectedAccountItems.Clear();

            // The "ZALVIRIO" entry for the workspace itself is always listed first and selected,
            // whatever accounts exist.
            AvailableAccounts.Add("ZALVIRIO", "Callavio Universe");
            SelectedAccountItems.Add("ZALVIRIO", "Callavio Universe");

            List<IAppAccount> accountsList = new List<IAppAccount> { };

            // Every account is shown at the root, even accounts with no bound list.
            if (Model.IsRoot)
            {
                foreach (IAppAccount account in AppManager.Instance.Accounts)
                {
                    accountsList.Add(account);
                }
            }
            else
            {
                // The bound lists are copied into a local list first, and the loop below goes over
                // the copy.
                List<IAppSourceBoundList> boundLists = new List<IAppSourceBoundList> { };
                foreach (IAppSourceBoundList boundList in Model.AppSourceBoundLists)
                {
                    boundLists.Add(boundList);
                }

                foreach (IAppSourceBoundList boundList in boundLists)
                {
                    string id = boundList.ListEntity.AppId;
                    // A bound list with no app id is logged and skipped, because no account can be
                    // matched to it.
                    if (string.IsNullOrEmpty(id))
                    {
                        Log.Error("AppSourceBoundList w/o AppId found: {0}", boundList.ListEntity.Title);
                        continue;
                    }

                    // Matching ignores case, while the duplicate check below compares account ids
                    // exactly.
                    IAppAccount account = AppManager.Instance.Accounts.Where(ap => ap.AccountId.ToLowerInvariant() == boundList.ListEntity.AppId.ToLowerInvariant()).FirstOrDefault();

                    if (account != null)
                    {

                        // Several lists can belong to the same account, and this keeps each
                        // account listed once.
                        if (!accountsList.Any(a1 => a1.AccountId == account.AccountId))
                            accountsList.Add(account);
                    }
                }

            }

            foreach (IAppAccount account in accountsList)
            {
                AvailableAccounts.Add(account, account.AccountTitle);
                SelectedAccountItems.Add(account, account.AccountTitle);
            }

            if (showingAccountsFilter.ItemsSource == null) showingAccountsFilter.ItemsSource = AvailableAccounts;
            if (showingAccountsFilter.SelectedItems == null) showingAccountsFilter.SelectedItems = SelectedAccountItems;
        }


        /// <summary>
        /// Chooses the predicate for both sorted entity views. Nothing happens until both views and
        /// the model exist.
        /// </summary>
        private void SetUnifiedListViewFilters()
        {
            if (_orderedByNameEntitiesView == null)
                return;
            if (_orderedByLastModifiedEntitiesView == null)
                return;

            if (Model == null)
                return;

            // Only at the root with no search does the project-space filter apply. This path
            // leaves the search pane's filter unchanged.
            if (Model.IsRoot && !searchTextBox.HasText)
            {
                _orderedByNameEntitiesView.Filter = FilterByProjectSpaces;
                _orderedByLastModifiedEntitiesView.Filter = FilterByProjectSpaces;
            }
            else
            {
                FilterByRelationToSpace filterByRelationToSpace = FilterByRelationToSpace.Everything;

                // Index 0 means everything, 1 means not in the space and 2 means in the space. Any
                // other index, such as -1 when nothing is selected, stays Everything.
                int showingFilterselectedIndex = showingFilter.SelectedIndex;
                if (showingFilterselectedIndex == 0)
                {
                    filterByRelationToSpace = FilterByRelationToSpace.Everything;
                }
                else if (showingFilterselectedIndex == 1)
                {
                    filterByRelationToSpace = FilterByRelationToSpace.NotInSpace;
                }
                else if (showingFilterselectedIndex == 2)
                {
                    filterByRelationToSpace = FilterByRelationToSpace.InSpace;
                }

                // The search pane gets the same relation so its results agree with the list.
                searchPane.SetFilter(filterByRelationToSpace);

                // Both views always get the same predicate, so switching between name order and
                // last-modified order shows the same entities.
                switch (filterByRelationToSpace)
                {
                    case FilterByRelationToSpace.Everything:
                        _orderedByNameEntitiesView.Filter = FilterByEverything;
                        _orderedByLastModifiedEntitiesView.Filter = FilterByEverything;
                        break;
                    case FilterByRelationToSpace.InSpace:
                        _orderedByNameEntitiesView.Filter = FilterByEntitiesInSpace;
                        _orderedByLastModifiedEntitiesView.Filter = FilterByEntitiesInSpace;
                        break;
                    case FilterByRelationToSpace.NotInSpace:
                        _orderedByNameEntitiesView.Filter = FilterByEntitiesNotInSpace;
                        _orderedByLastModifiedEntitiesView.Filter = FilterByEntitiesNotInSpace;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// At the root this returns exactly what CommonMetaspaceFilterChecks returns.
        /// </summary>
        internal bool FilterByProjectSpaces(object obj)
        {
            Entity child;
            bool include = true;
            include = CommonMetaspaceFilterChecks(obj, include, out child);

            if (include == false) return include;

            return true;
        }

        /// <summary>
        /// Passes entities that pass the common checks and are live. When the checks fail it
        /// returns at once, before child is used.
        /// </summary>
        internal bool FilterByEverything(object obj)
        {
            Entity child;
            bool include = true;
            include = CommonFilterChecks(obj, include, out child);

            if (include == false) return include;

            if (!child.IsLive) return false;

            return true;
        }

        /// <summary>
        /// Live entities that pass the common checks, limited to those where IsNotInSpace is false.
        /// </summary>
        internal bool FilterByEntitiesInSpace(object obj)
        {
            Entity child;
            bool include = true;
            include = CommonFilterChecks(obj, include, out child);

            if (include == false) return include;

            if (!child.IsLive) return false;

            if (child.IsNotInSpace == false)
                return true;

            else return false;
        }

        /// <summary>
        /// The opposite of the in-space filter: live entities that pass the common checks and have
        /// IsNotInSpace set.
        /// </summary>
        internal bool FilterByEntitiesNotInSpace(object obj)
        {
            Entity child;
            bool include = true;
            include = CommonFilterChecks(obj, include, out child);

            if (include == false) return include;

            if (!child.IsLive) return false;

            if (child.IsNotInSpace)
                return true;

            else return false;
        }

        #endregion

    }
}
