/*
 * Drives a side pane that extracts entities, either from the text of one item selected in the host
 * or from a typed query, and lets the user drag or save the results. The X-Ray button gets the
 * selection, asks the host's full-text extraction plugins for the item's text, then passes that
 * text to TryEnrichAndShowResults, which calls DeepPavlovApp.TryEnrich and hands the returned
 * annotations to ShowSearchResults. A typed search takes the same path with a null entity and the
 * query as the text. The Show and Hide helpers toggle panel visibility and share the SearchState,
 * FTEState, SelectionStates, XRayedEntity and ExtractedEntities state. Mouse handlers on the
 * results list record a press point and, once the pointer moves far enough, turn the selected
 * entities into host entity references and start a drag-and-drop.
 */
using ZALVIRIO.Apps.DeepPavlov.Schemas;
using SAL.Flatbed;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZALVIRIO.Apps.DeepPavlov
{
    public partial class AppPane
    {
        /// <summary>
        /// Win32 call that returns the extra information attached to the current thread's last
        /// input message; the mouse handlers test one bit of it to tell touch input from mouse
        /// input.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetMessageExtraInfo();
        #region Fields
        /// <summary>
        /// Pointer position at the last press, relative to the results list; MouseMove compares the
        /// current position against it to decide when a drag starts.
        /// </summary>
        private         System.Windows.Point               itemMouseDragStartPoint;
        private         ZALVIRIO.Configuration.Settings.IAppAccount appAccount;
        /// <summary>
        /// Set only by the account constructor, through an "as" cast of the base Account.App, so it
        /// stays null after the parameterless constructor or when the app has another type.
        /// </summary>
        private   readonly DeepPavlovEntityExtractionMelneVex   DeepPavlovApp;
        /// <summary>
        /// Set when a storyboard starts rather than when it finishes, so IsPaneVisible changes
        /// before the animation ends.
        /// </summary>
        private                                      bool   _DeepPavlovPaneVisible;
        /// <summary>
        /// Stops MouseMove from starting a second drag while the first is still awaiting entity
        /// creation or running DoDragDrop.
        /// </summary>
        private                                      bool   entityDragInProgress;
        #endregion

        #region Event Handlers
        /// <summary>
        /// Records where a drag could start and keeps a press on an already selected item from
        /// reaching the ListView's own selection handling.
        /// </summary>
        private void foundDeepPavlovEntitiesListView_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            uint extra = GetMessageExtraInfo();
            // When bit 0x80 of the extra info is set, the press is treated as touch and swallowed,
            // and no drag start point is recorded.
            bool isTouchEvent = (extra & 0x80) == 0x80;

            if (isTouchEvent)
            {
                e.Handled = true;
            }
            else
            {
                System.Windows.UIElement uielement = e.OriginalSource as UIElement;
                // Presses outside any ListViewItem, such as on empty list space, leave the drag
                // start point unchanged.
                ListViewItem lbi                   = uielement.TryFindParent<ListViewItem>();
                if (lbi == null) return;

                // Marking the event handled stops the ListView from collapsing a multi-selection
                // to the clicked item, so a drag that follows carries every selected item.
                if (lbi.IsSelected)
                {
                    e.Handled = true;
                }

                ListView entitiesListView = foundDeepPavlovEntitiesListView;

                itemMouseDragStartPoint = e.GetPosition(entitiesListView);

                if (e.ClickCount == 2)
                {
                    // Only items of type DPELEntity go on; other containers end the handler.
                    var lvi = entitiesListView.ItemContainerGenerator.ItemFromContainer(lbi) as ZALVIRIO.Apps.DeepPavlov.Schemas.DPELEntity;
                    if (lvi == null) return;
                    System.Windows.MessageBox.Show($"Can't open this item yet. Please come back after the next updates.", "DeepPavlov");
                    e.Handled = true;
                }
            }
        }

        private void DeepPavlovListViewItem_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                System.Windows.MessageBox.Show($"Can't open this item yet. Please come back after the next updates.", "DeepPavlov");
            }
        }

        /// <summary>
        /// Starts a drag of every selected entity once the left button is held and the pointer has
        /// moved past the system drag distance from itemMouseDragStartPoint. The handler is async
        /// void, so WPF does not wait for the awaited entity lookups.
        /// </summary>
        private async void foundDeepPavlovEntitiesListView_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            UIElement uielement = e.OriginalSource as UIElement;
            ListViewItem lbi = uielement.TryFindParent<ListViewItem>();
            if (lbi == null) return;
            uint extra = GetMessageExtraInfo();
            // Touch moves get the same bit test as the press handler and are swallowed here, so
            // only mouse input can start a drag.
            bool isTouchEvent = (extra & 0x80) == 0x80;

            if (isTouchEvent)
            {
                e.Handled = true;
                return;
            }

            ListView entitiesListView = foundDeepPavlovEntitiesListView;

            Point mousePos = e.GetPosition(entitiesListView);
            // With nothing selected there is nothing to drag, so the move is consumed without
            // further work.
            if (entitiesListView.SelectedItems.Count == 0)
            {
                e.Handled = true;
                return;
            }
            // Start minus current position; either component is compared by absolute value, so
            // moving in any direction counts. For example, a press at (100, 50) and a pointer at
            // (100, 58) gives diff (0, -8), which starts a drag when 8 exceeds
            // MinimumVerticalDragDistance.
            Vector diff = itemMouseDragStartPoint - mousePos;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (System.Math.Abs(diff.X) > System.Windows.SystemParameters.MinimumHorizontalDragDistance ||
                    System.Math.Abs(diff.Y) > System.Windows.SystemParameters.MinimumVerticalDragDistance)
                {
                    var lbi2 = uielement.TryFindParent<ListViewItem>();
                    if (lbi2 == null) return;
                    // The flag is set before the first await, so MouseMove events raised while
                    // entities are being resolved return here instead of starting another drag.
                    if (entityDragInProgress) return;
                    entityDragInProgress = true;

                    List<ZALVIRIO.Semantic.EntityRef> entities = new List<ZALVIRIO.Semantic.EntityRef>();
                    // The selection is copied with ToList before the awaits, so iteration does not
                    // depend on the live SelectedItems collection.
                    foreach (var item in entitiesListView.SelectedItems.Cast<object>().ToList())
                    {
                        var DeepPavlovEntity = item as ZALVIRIO.Apps.DeepPavlov.Schemas.DPELEntity;
                        if (DeepPavlovEntity == null) continue;
                        // Resolves each extracted entity to a host entity, tied to XRayedEntity
                        // and the app's id; results whose Item2 is null are left out of the drag,
                        // so the list can hold fewer references than items selected.
                        var iResult = await DeepPavlovApp.Processor.GetOrCreateEntityFromDeepPavlovEntity(XRayedEntity, DeepPavlovApp.Id.ToString(), DeepPavlovEntity);
                        if (iResult.Item2 != null)
                        {
                            entities.Add(iResult.Item2.ToEntityRef());
                        }
                    }

                    var container = new ZALVIRIO.WPF.Data.UnifiedListSearchToZoomableSpaceDragDropContainer
                    {
                        Action = ZALVIRIO.WPF.Data.DataAction.AutoSuggestKeywordSearch_To_Create_FreeStandingOnCanvasLink,
                        EntityReferences = entities,
                        InputType = InputType.Mouse,
                    };

                    System.Windows.DataObject dragData = new System.Windows.DataObject(ZALVIRIO.WPF.Data.DataFormats.UnifiedListSearchToZoomableSpaceDragDropContainer, container);
                    // DoDragDrop does not return until the drop ends or is cancelled; only then is
                    // the selection cleared and the guard flag released.
                    System.Windows.DragDrop.DoDragDrop(entitiesListView, dragData, System.Windows.DragDropEffects.Move);

                    entitiesListView.SelectedItems.Clear();
                    entityDragInProgress = false;
                }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Tracks whether the last enrich request was a keyword search or an X-Ray and how it
        /// ended; ShowSearchResults reads it to decide whether to expand annotation extras.
        /// </summary>
        public SearchStates SearchState { get; private set; }
        public FullTextExtractionStates FTEState { get; private set; }
        /// <summary>
        /// Written as a side effect of TryGetSelectedEntity and read right after that call by
        /// xrayWithDeepPavlov_Click.
        /// </summary>
        public EntitySelectionStates SelectionStates { get; private set; }
        /// <summary>
        /// Set when an X-Ray starts and cleared by HideXRayProperties; dragging and saving both use
        /// it as the source item.
        /// </summary>
        public ZALVIRIO.Core.IEntity XRayedEntity { get; internal set; }
        #endregion

        #region Constructors
        public AppPane()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters: the app reference and the Loaded hook are set before InitializeComponent
        /// builds the named controls that the handlers later touch.
        /// </summary>
        public AppPane(ZALVIRIO.Configuration.Settings.IAppAccount appAccount) : base(appAccount)
        {
            this.appAccount = appAccount;
            DeepPavlovApp = Account.App as DeepPavlovEntityExtractionMelneVex;
            this.Loaded += AppPane_Loaded;
            this.SearchState = SearchStates.Initial;
            this.InitializeComponent();
        }

        private void AppPane_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }
        #endregion

        #region Properties
        public override bool IsPaneVisible => _DeepPavlovPaneVisible;
        /// <summary>
        /// Holds the same list object that ShowSearchResults binds to the ListView;
        /// HideSearchResults empties it after detaching it from the view.
        /// </summary>
        internal List<ZALVIRIO.Apps.DeepPavlov.Schemas.DPELEntity> ExtractedEntities { get; private set; }
        #endregion

        #region Public Methods
        public override void ShowPane()
        {
            // The storyboard is looked up by resource key, so the key must exist in the pane's
            // Resources or the cast fails.
            BeginStoryboard((System.Windows.Media.Animation.Storyboard) Resources["expandDeepPavlovPaneStoryBoard"]);
            _DeepPavlovPaneVisible = true;
        }

        public override void HidePane()
        {
            // Unlike ShowPane, the collapse is marshalled to the UI thread through
            // Platform.InvokeInUI, so HidePane may be called from another thread.
            Platform.InvokeInUI(() =>
            {
                BeginStoryboard((System.Windows.Media.Animation.Storyboard) Resources["collapseDeepPavlovStoryBoard"]);
                _DeepPavlovPaneVisible = false;
            });
        }
        #endregion

        #region Event Handlers
        private void DeepPavlovListViewItem_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Grid grid)) return;
            var lvi = grid.DataContext as ZALVIRIO.Apps.DeepPavlov.Schemas.DPELEntity;
            if (lvi == null) return;
            MessageBox.Show("This feature is not yet implemented", "DeepPavlov");
        }

        private void DeepPavlovListViewItem_TouchDown(object sender, TouchEventArgs e)
        {
        }

        private void DeepPavlovListViewItem_TouchUp(object sender, TouchEventArgs e)
        {
        }

        private void DeepPavlovListViewItem_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }
        #endregion

        #region Button Click Handlers
        /// <summary>
        /// Returns the pane to its default titles and collapses the results grid, without clearing
        /// ExtractedEntities or XRayedEntity.
        /// </summary>
        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            backButtonArea.Visibility = Visibility.Collapsed;
            appPaneTitleTextBlock.Text = "DeepPavlov";
            foundEntitiesTitleTextBlock.Text = "Found entities:";
            resultsGrid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs the X-Ray flow: it requires exactly one selected host entity, extracts its full
        /// text, and on success starts entity extraction on that text; any failure collapses the
        /// X-Ray panels and shows an error instead.
        /// </summary>
        private async void xrayWithDeepPavlov_Click(object sender, RoutedEventArgs e)
        {
            HideSearchResults();
            HideErrorMessage();
            var showSearchResults = false;
            // TryGetSelectedEntity must run before the switch, because it is what sets
            // SelectionStates.
            var entity = TryGetSelectedEntity();
            switch (SelectionStates)
            {
                case EntitySelectionStates.NothingSelected:
                case EntitySelectionStates.MultipleEntitiesSelected:
                    ShowErrorMessage("Please select one item to X-Ray it");
                    return;
                case EntitySelectionStates.SingleEntitySelected:
                    showSearchResults = true;
                    break;
                default:
                    break;
            }
            if (!showSearchResults) return;
            ShowXRayProperties();
            ShowSearchStatus();
            ShowSearchProgressRing();
            XRayedEntity           = entity;
            xrayedItemTitle.Text   = XRayedEntity.Title;
            xrayedItemKind.Text    = ZALVIRIO.WPF.KindConverter.GetKindDisplayNameSingular(XRayedEntity);
            // The last-modified time is shown in a humanized relative form instead of a raw date.
            xrayedItemLastModified.Text = XRayedEntity.LastModified.Humanize("other");
            xrayedItemThumbnail.ImageSource = ZALVIRIO.WPF.ThumbnailProviderFactory.Instance.GetThumbnail(XRayedEntity, false, false);
            foundEntitiesTitleTextBlock.Text = "Extracting text...";
            FTEState = FullTextExtractionStates.FullTextExtractionInProgress;
            var res = await TryExtractFullText(DeepPavlovApp, entity);
            // Item2 is true only when some plugin reported success, and only then is Item1
            // non-null, so Item1 is read only inside this branch.
            if (res.Item2)
            {
                if (res.Item1.Succeeded)
                {
                    FTEState = FullTextExtractionStates.FullTextExtractedSuccess;
                }
                else
                {
                    FTEState = FullTextExtractionStates.FullTextExtractedFailed;
                }
            }
            else
            {
                FTEState = FullTextExtractionStates.FullTextExtractedFailed;
            }
            if (FTEState == FullTextExtractionStates.FullTextExtractedSuccess)
            {
                foundEntitiesTitleTextBlock.Text = "Looking for entities inside...";
                // Not awaited: the handler returns right away, and results or errors appear when
                // the enrich call completes.
                TryEnrichAndShowResults(entity, res.Item1.FullText);
            }
            else if (FTEState == FullTextExtractionStates.FullTextExtractedFailed)
            {
                HideXRayProperties();
                HideSearchStatus();
                HideSearchProgressRing();
                HideSearchResults();
                ShowErrorMessage("I couldn't properly extract text from this item");
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns the single selected host entity or null and records the kind of selection in
        /// SelectionStates. One selected slot that holds null counts as NothingSelected, and two or
        /// more entries give MultipleEntitiesSelected with a null result.
        /// </summary>
        private ZALVIRIO.Core.IEntity TryGetSelectedEntity()
        {
            var entities = DeepPavlovApp.CallavioHost.Frame.SelectedEntities;
            ZALVIRIO.Core.IEntity entity = null;
            if (entities.Count == 0)
            {
                SelectionStates = EntitySelectionStates.NothingSelected;
            }
            else if (entities.Count == 1)
            {
                entity = entities.FirstOrDefault();
                if (entity == null)
                {
                    SelectionStates = EntitySelectionStates.NothingSelected;
                }
                else
                {
                    SelectionStates = EntitySelectionStates.SingleEntitySelected;
                }
            }
            else
            {
                SelectionStates = EntitySelectionStates.MultipleEntitiesSelected;
            }
            return entity;
        }

        /// <summary>
        /// A null entity marks a keyword search, where fullText is the query; otherwise it is an
        /// X-Ray of the entity's text. The progress ring is hidden once the request returns,
        /// whatever its outcome.
        /// </summary>
        private async void TryEnrichAndShowResults(ZALVIRIO.Core.IEntity entity, string fullText)
        {
            if (entity == null)
            {
                SearchState = SearchStates.KeywordSearchInProgress;
            }
            else
            {
                SearchState = SearchStates.XRayInProgress;
            }
            var res = await DeepPavlovApp.TryEnrich(entity, fullText, true);
            HideSearchProgressRing();
            if (res.StatusCode == ApiCallStatusCodes.OK)
            {
                if (entity == null)
                {
                    SearchState = SearchStates.KeywordSearchSuccess;
                }
                else
                {
                    SearchState = SearchStates.XRaySuccess;
                }
            }
            else
            {
                // The default wording fits an X-Ray; it is swapped for the search wording only
                // when the request was a keyword search.
                var optionalErrorMessage = $"to X-Ray this item";
                if (SearchState == SearchStates.KeywordSearchInProgress)
                {
                    SearchState = SearchStates.KeywordSearchFailed;
                    optionalErrorMessage = $"to make search";
                }
                else if (SearchState == SearchStates.XRayInProgress)
                {
                    SearchState = SearchStates.XRayFailed;
                }
                // Unauthorized and AppNotSignedIn get their own messages, and any other non-OK
                // status gets the generic connection message.
                if (res.StatusCode == ApiCallStatusCodes.Unauthorized)
                {
                    ShowErrorMessage($"I'm not authorized to connect to DeepPavlov {optionalErrorMessage}");
                    return;
                }
                else if (res.StatusCode == ApiCallStatusCodes.AppNotSignedIn)
                {
                    ShowErrorMessage("I'm not signed in");
                    return;
                }
                ShowErrorMessage($"I couldn't connect to DeepPavlov {optionalErrorMessage}");
                return;
            }
            // An OK response with no annotations is shown as an empty result rather than as an
            // error.
            if (res.Result.annotations.Count == 0)
            {
                ShowErrorMessage($"I couldn't find anything meaningful");
                return;
            }
            ShowSearchResults(res.Result.annotations);
        }

        /// <summary>
        /// Resolves each annotation to a DPELEntity and builds a list without duplicate titles for
        /// the results list. Entities whose ZetaKind is "owl:Thing" are skipped. For keyword
        /// searches, each annotation's extras are resolved and filtered the same way.
        /// </summary>
        private async void ShowSearchResults(List<Annotation> annotations)
        {
            List<ZALVIRIO.Apps.DeepPavlov.Schemas.DPELEntity> foundEntities = new List<ZALVIRIO.Apps.DeepPavlov.Schemas.DPELEntity>();
            foreach (var annotation in annotations)
            {
                var _dpe = await DeepPavlovApp.TryGetDeepPavlovEntity(annotation);
                var dpe = _dpe;
                if (dpe.ZetaKind == "owl:Thing")
                {

                }
                else
                {
                    // Titles are compared case-insensitively against entities that already have a
                    // title: after "Paris" is added, a later "paris" is dropped. An entity with a
                    // null title never matches anything, so each one is added.
                    var exists = foundEntities
                        .Where(f => !string.IsNullOrEmpty(f.Title))
                        .Any(f => f.Title.ToLowerInvariant() == dpe.Title?.ToLowerInvariant());
                    if (!exists)
                    {
                        foundEntities.Add(dpe);
                    }
                    // Extras are followed only after a keyword search, since only
                    // TryEnrichAndShowResults with a null entity sets KeywordSearchSuccess.
                    if (SearchState == SearchStates.KeywordSearchSuccess)
                    {
                        if (annotation.extras != null)
                        {
                            foreach (var extra in annotation.extras)
                            {
                                var _dpe2 = await DeepPavlovApp.TryGetDeepPavlovEntity(extra);
                                var dpe2 = _dpe2;
                                if (dpe2.ZetaKind == "owl:Thing")
                                {

                                }
                                else
                                {
                                    var exists2 = foundEntities
                        .Where(f => !string.IsNullOrEmpty(f.Title))
                        .Any(f => f.Title.ToLowerInvariant() == dpe2.Title?.ToLowerInvariant());
                                    if (!exists2)
                                    {
                                        foundEntities.Add(dpe2);
                                    }
                                }
                            }
                        }
                    }

                }
            }
            // Every annotation may have been filtered out as "owl:Thing" or as a duplicate, so an
            // empty list is checked again here.
            if (foundEntities.Count == 0)
            {
                ShowErrorMessage($"I couldn't find anything meaningful");
                return;
            }
            foundEntitiesTitleTextBlock.Text = $"Found Entities:";
            resultsGrid.Visibility = Visibility.Visible;
            foundDeepPavlovEntitiesListView.ItemsSource = foundEntities;
            ExtractedEntities = foundEntities;
        }

        /// <summary>
        /// Clears the result, X-Ray and status panels before showing the message; hiding the X-Ray
        /// panel also resets XRayedEntity to null.
        /// </summary>
        private void ShowErrorMessage(string errorMessage)
        {
            HideSearchResults();
            HideXRayProperties();
            HideSearchStatus();
            noResultsBox.Visibility = Visibility.Visible;
            noResultsInMetaspaceTextBlock.Text = errorMessage;
        }

        private void ShowSearchProgressRing()
        {
            searchStatusProgressRing.Visibility = Visibility.Visible;
        }

        private void ShowSearchStatus()
        {
            foundEntitiesTitleGrid.Visibility = Visibility.Visible;
        }

        private void HideErrorMessage()
        {
            noResultsBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// ItemsSource is detached before the shared list is cleared, so the ListView does not hold
        /// the emptied collection.
        /// </summary>
        private void HideSearchResults()
        {
            resultsGrid.Visibility = Visibility.Collapsed;
            foundDeepPavlovEntitiesListView.ItemsSource = null;
            ExtractedEntities?.Clear();
        }

        private void HideSearchStatus()
        {
            foundEntitiesTitleGrid.Visibility = Visibility.Collapsed;
        }

        private void HideSearchProgressRing()
        {
            searchStatusProgressRing.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Also clears XRayedEntity, so saving and dragging no longer refer to the last X-Rayed
        /// item.
        /// </summary>
        private void HideXRayProperties()
        {
            xrayedEntityProperties.Visibility = Visibility.Collapsed;
            XRayedEntity = null;
        }

        private void ShowXRayProperties()
        {
            xrayedEntityProperties.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Goes through the host's plugins in order, keeps those whose Instance implements the
        /// full-text extraction interface, and returns the first successful extraction with true.
        /// When no plugin accepts the entity's kind and path, or none succeeds, the result is
        /// (null, false).
        /// </summary>
        internal async static Task<Tuple<ZALVIRIO.Plugins.FullTextExtractionResult, bool>> TryExtractFullText(DeepPavlovEntityExtractionMelneVex DeepPavlovApp, ZALVIRIO.Core.IEntity entity)
        {
            Tuple<ZALVIRIO.Plugins.FullTextExtractionResult, bool> result = new Tuple<ZALVIRIO.Plugins.FullTextExtractionResult, bool>(null, false);
            List<ZALVIRIO.Plugins.IFullTextSearchExtractionProcessor> fteplugins = new List<ZALVIRIO.Plugins.IFullTextSearchExtractionProcessor>();
            foreach (IPluginBase plugin in DeepPavlovApp.CallavioHost.Plugins)
            {
                var fteplugin = plugin.Instance as ZALVIRIO.Plugins.IFullTextSearchExtractionProcessor;
                if (fteplugin != null)
                {
                    fteplugins.Add(fteplugin);
                }
            }

            foreach (var ftep in fteplugins)
            {
                // Plugins that decline this kind and path are skipped without being asked to
                // extract.
                if (ftep.CanExtractFromKind(entity.Kind, entity.FullPath))
                {
                    var res = await ftep.TryExtract(entity);
                    if (res.Succeeded)
                    {
                        result = new Tuple<ZALVIRIO.Plugins.FullTextExtractionResult, bool>(res, true);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Asks for confirmation, then saves ExtractedEntities against XRayedEntity in the current
        /// model context. A success message appears only when the save returns true, and exceptions
        /// are caught and shown.
        /// </summary>
        private async void saveExtractedEntities_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no X-Rayed item there is no source to attach the entities to, so nothing is
            // asked or saved.
            if (XRayedEntity == null) return;
            string message = $"Do you want to save entities extracted from \"{XRayedEntity.Title}\"?";
            string caption = DeepPavlovApp.Title;
            try
            {
                if (MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (await DeepPavlovApp.Processor.SaveExtractedEntities(XRayedEntity, ExtractedEntities, ZALVIRIO.Core.CurrentModelContext.UID.EntityId, false))
                        MessageBox.Show($"I saved these entities", caption);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Sorry but I couldn't save these entities because of this exception:\n{ex.Message}", caption, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void showSettingsDialog_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DeepPavlovApp.ShowSettingsDialog();
        }
        #endregion

        #region Search
        /// <summary>
        /// An empty query shows a prompt and sends no request; otherwise the previous state is
        /// reset and the query goes to TryEnrichAndShowResults as a keyword search with a null
        /// entity.
        /// </summary>
        private async void searchForEntityAutoSuggestBox_Search(object sender, System.Windows.RoutedEventArgs e)
        {
            var query = searchForEntityAutoSuggestBox.Text;
            if (query.Length == 0)
            {
                ShowErrorMessage("Please type something to begin search");
                return;
            }
            HideErrorMessage();
            HideSearchResults();
            HideXRayProperties();
            ShowSearchStatus();
            ShowSearchProgressRing();
            foundEntitiesTitleTextBlock.Text = "Looking for entities...";
            TryEnrichAndShowResults(null, query);
        }

        /// <summary>
        /// Emptying the box resets every panel to its initial state. Every text change also clears
        /// the host's entity selection.
        /// </summary>
        private void searchForEntityAutoSuggestBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (searchForEntityAutoSuggestBox.Text.Length == 0)
            {
                HideErrorMessage();
                HideSearchResults();
                HideXRayProperties();
                HideSearchStatus();
                HideSearchProgressRing();
            }
            DeepPavlovApp.CallavioHost.Frame.ClearEntitySelection();
        }
        #endregion
    }
}
