/*
 * Drives a side pane that X-rays one selected entity, searches for entities by keyword, lists the
 * entities found, and lets the user drag or save them. For an X-ray, xrayWithDandelion_Click reads
 * the selection through TryGetSelectedEntity and gets text from host plugins through
 * TryExtractFullText. TryEnrichAndShowResults then sends that text to dandelionApp.TryEnrich, and
 * ShowXRayResults filters the returned annotations and binds them to the list. The search box
 * takes a parallel path through TrySearchAndShowResults and ShowSearchResults. The Show and Hide
 * helpers toggle shared panels, and some of them also clear ExtractedEntities and XRayedEntity,
 * which the drag and save handlers read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;
using ZALVIRIO.WPF.Data;
using ZALVIRIO.WPF.Controls;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Configuration.Settings;
using System.Threading.Tasks;
using ZALVIRIO.Plugins;
using SAL.Flatbed;
using ZALVIRIO.WPF;
using ZALVIRIO.Apps.Dandelion.Schemas;
using Entity = ZALVIRIO.Apps.Dandelion.Schemas.Entity;
using DataFormats = ZALVIRIO.WPF.Data.DataFormats;
using System.Runtime.InteropServices;

namespace ZALVIRIO.Apps.Dandelion
{
    /// <summary>
    /// Interaction logic for AppPane.xaml
    /// </summary>
    public partial class AppPane : AppPaneBase
    {
        /// <summary>
        /// Progress of the current X-ray or keyword search, set by TryEnrichAndShowResults and
        /// TrySearchAndShowResults once their calls return.
        /// </summary>
        public SearchStates SearchState { get; private set; }

        /// <summary>
        /// Result of the text extraction step; xrayWithDandelion_Click sets it and then branches on
        /// it to continue or to show an error.
        /// </summary>
        public FullTextExtractionStates FTEState { get; private set; }

        /// <summary>
        /// Written by TryGetSelectedEntity as a side effect, so callers must call that method
        /// before reading this property.
        /// </summary>
        public EntitySelectionStates SelectionStates { get; private set; }

        /// <summary>
        /// Press position relative to the entity list, stored on preview mouse down and compared
        /// against later mouse moves to decide when a drag begins.
        /// </summary>
        private Point itemMouseDragStartPoint;

        /// <summary>
        /// Stays true from the start of a drag until DoDragDrop returns, which blocks extra drags
        /// from mouse moves that arrive during the awaits.
        /// </summary>
        private bool isDraggingEntities;

        /// <summary>
        /// Win32 call that returns the extra information attached to the message currently being
        /// handled; the mouse handlers test its 0x80 bit.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetMessageExtraInfo();
        /// <summary>
        /// Runs before the ListView handles the press: ignores presses outside an item, swallows
        /// presses whose extra info has the 0x80 bit set, and records the start point for drag
        /// detection.
        /// </summary>
        private void foundDandelionEntitiesListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var extra = GetMessageExtraInfo();
            bool isPen = ((extra & 0xFFFFFF00) == 0xFF515700);
            bool isTouchEvent = ((extra & 0x80) == 0x80);
            if (isTouchEvent)
            {
                // Marking the event handled here stops the item from reacting to this press at
                // all.
                e.Handled = true;
                return;
            }
            var originalSource = e.OriginalSource as UIElement;
            var lbi = originalSource.TryFindParent<ListViewItem>();

            if (lbi == null)
                return;

            // Handling a press on an already selected item keeps the ListView from reducing a
            // multi-selection to that item, so the whole selection can still be dragged.
            if (lbi.IsSelected)
            {
                e.Handled = true;
            }
            var entitiesListView = foundDandelionEntitiesListView;
            // Recorded even when the press is handled, because the MouseMove handler measures
            // distance from this point.
            itemMouseDragStartPoint = e.GetPosition(entitiesListView);

            var clickCount = e.ClickCount;
            if (clickCount == 2)
            {
                // On a double click the item bound to the container is looked up, and the event is
                // handled only when that item is a DandelionEntity.
                var item = entitiesListView.ItemContainerGenerator.ItemFromContainer(lbi);

                if (!(item is DandelionEntity de))
                    return;

                MessageBox.Show("Can't open this item yet. Please come back after the next updates.", "Dandelion");
                e.Handled = true;
            }
        }

        private void dandelionListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                MessageBox.Show("Can't open this item yet. Please come back after the next updates.", "Dandelion");
            }
        }

        /// <summary>
        /// The same list instance that is bound as the ListView's ItemsSource; HideSearchResults
        /// empties it, and saveExtractedEntities_Click passes it to the processor.
        /// </summary>
        internal List<DandelionEntity> ExtractedEntities { get; private set; }

        /// <summary>
        /// Turns a left-button move past the system drag distance into a drag of entity references
        /// built from the selected list items.
        /// </summary>
        private async void foundDandelionEntitiesListView_MouseMove(object sender, MouseEventArgs e)
        {
            var uielement = e.OriginalSource as UIElement;
            var lbi = uielement.TryFindParent<ListViewItem>();
            if (lbi == null)
                return;

            var extra = GetMessageExtraInfo();
            bool isPen = ((extra & 0xFFFFFF00) == 0xFF515700);
            bool isTouchEvent = ((extra & 0x80) == 0x80);
            if (isTouchEvent)
            {
                e.Handled = true;
                return;
            }
            var entitiesListView = foundDandelionEntitiesListView;
            var mousePos = e.GetPosition(entitiesListView);
            // With nothing selected there is nothing to drag, so the move is consumed.
            if (entitiesListView.SelectedItems.Count == 0)
            {
                e.Handled = true;
                return;
            }

            var diff = itemMouseDragStartPoint - mousePos;
            var point2 = new Point(itemMouseDragStartPoint.X + 100, itemMouseDragStartPoint.Y);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Either axis is enough: for example, a move from (10,10) to (16,10) gives diff.X
                // = -6, and that starts a drag only if 6 exceeds
                // SystemParameters.MinimumHorizontalDragDistance.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    var item = uielement.TryFindParent<ListViewItem>();
                    if (item == null || isDraggingEntities)
                        return;

                    isDraggingEntities = true;
                    try
                    {
                        var entities = new List<EntityRef>();
                        // The selection is copied with ToList, so later awaits read a fixed list
                        // even if the selection changes meanwhile.
                        foreach (var item_ in entitiesListView.SelectedItems.Cast<object>().ToList())
                        {
                            if (!(item_ is DandelionEntity dandelionEntity))
                                continue;

                            // Gets or creates a stored entity for each list item, tied to
                            // XRayedEntity and the app id; XRayedEntity is null after a keyword
                            // search, since HideXRayProperties clears it. Items for which no
                            // entity comes back are skipped.
                            var iTuple = await dandelionApp.Processor.GetOrCreateEntityFromDandelionEntity(XRayedEntity, dandelionApp.Id.ToString(), dandelionEntity);
                            if (iTuple.Item2 == null)
                                continue;
                            entities.Add(iTuple.Item2.ToEntityRef());
                        }

                        var container = new UnifiedListSearchToZoomableSpaceDragDropContainer();
                        container.Action = DataAction.Create;
                        container.InputType = InputType.Mouse;
                        container.EntityReferences = entities;
                        // The references are wrapped in a container under the custom data format,
                        // so drop targets that recognize that format can create entities from
                        // them.
                        var dragData = new DataObject(DataFormats.UnifiedListSearchToZoomableSpaceDragDropContainer, container);

                        // Blocks until the drop completes or is cancelled, and only then is the
                        // selection cleared.
                        DragDrop.DoDragDrop(entitiesListView, dragData, DragDropEffects.Move);

                        entitiesListView.SelectedItems.Clear(); //make it a good experience.
                    }
                    finally
                    {
                        // Reset in finally, so that an exception while building references does
                        // not block every later drag.
                        isDraggingEntities = false;
                    }
                }
            }
        }

        /// <summary>
        /// Entity whose text is being analysed; set by xrayWithDandelion_Click and cleared by
        /// HideXRayProperties. The save handler does nothing while it is null.
        /// </summary>
        public IEntity XRayedEntity { get; internal set; }

        /// <summary>
        /// Constructor that only builds the visual tree; dandelionApp stays null, so the handlers
        /// that use it need the account constructor.
        /// </summary>
        public AppPane()
        {
            InitializeComponent();
        }

        private bool _dandelionPaneVisible = false;
        private IAppAccount appAccount;
        private readonly EntityAnalysisMelneVex dandelionApp;

        public AppPane(IAppAccount appAccount) : base(appAccount)
        {
            this.appAccount = appAccount;
            // The cast with as leaves dandelionApp null when the account's app is some other type.
            dandelionApp = base.Account.App as EntityAnalysisMelneVex;
            Loaded += AppPane_Loaded;
            InitializeComponent();
        }



        private void AppPane_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Reports the flag set by ShowPane and HidePane, which flips as soon as a storyboard
        /// starts rather than when the animation ends.
        /// </summary>
        public override bool IsPaneVisible
        {
            get
            {
                return _dandelionPaneVisible;
            }
        }

        public override void ShowPane()
        {
            // Expand animation defined in the XAML resources; unlike HidePane, this runs on the
            // calling thread.
            var storyboard = (Storyboard)Resources["expandDandelionPaneStoryBoard"];
            BeginStoryboard(storyboard);
            _dandelionPaneVisible = true;
        }

        public override void HidePane()
        {
            // Marshalled to the UI thread through Platform.InvokeInUI, so HidePane can be called
            // from any thread.
            Platform.InvokeInUI(() =>
            {
                var storyboard = (Storyboard)Resources["collapseDandelionStoryBoard"];
                BeginStoryboard(storyboard);
                _dandelionPaneVisible = false;
            });
        }

        private void DandelionListViewItem_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Grid g))
                return;

            if (!(g.DataContext is DandelionEntity entity))
                return;

            MessageBox.Show("This feature is not yet implemented", "Dandelion");
        }

        private void dandelionListViewItem_TouchDown(object sender, TouchEventArgs e)
        {


        }
        private void dandelionListViewItem_TouchUp(object sender, TouchEventArgs e)
        {

        }

        private void dandelionListViewItem_Loaded(object sender, RoutedEventArgs e)
        {


        }

        /// <summary>
        /// Returns the pane to its start view by hiding the back area and the results grid and
        /// restoring the default titles.
        /// </summary>
        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            backButtonArea.Visibility = Visibility.Hidden;
            appPaneTitleTextBlock.Text = "Dandelion";
            foundEntitiesTitleTextBlock.Text = "Found entities:";
            resultsGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Collects every host plugin that implements IFullTextSearchExtractionProcessor and tries
        /// them in host order, skipping those that decline the entity's kind and path. The first
        /// successful result wins and comes back with true; when no plugin succeeds, the result is
        /// (null, false).
        /// </summary>
        internal static async Task<Tuple<FullTextExtractionResult, bool>> TryExtractFullText(EntityAnalysisMelneVex dandelionApp, IEntity entity)
        {
            
            Tuple<FullTextExtractionResult, bool> result = new Tuple<FullTextExtractionResult, bool>(null, false);
            var fteplugins = new List<IFullTextSearchExtractionProcessor>();
            foreach (IPluginBase plugin in dandelionApp.CallavioHost.Plugins)
            {
                if (plugin.Instance is IFullTextSearchExtractionProcessor fteplugin)
                {
                    fteplugins.Add(fteplugin);
                }
            }

            foreach (var ftep in fteplugins)
            {
                if (ftep.CanExtractFromKind(entity.Kind, entity.FullPath) == false)
                    continue;
                var res = await ftep.TryExtract(entity);
                if (res.Succeeded)
                {
                    result = new Tuple<FullTextExtractionResult, bool>(res, true);
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// X-ray flow: reset the results and errors, require exactly one selected entity, fill in
        /// its header, extract its text, then hand that text to enrichment or show an error.
        /// </summary>
        private async void xrayWithDandelion_Click(object sender, RoutedEventArgs e)
        {
            
            HideSearchResults();
            HideErrorMessage();
            var showSearchResults = false;

            // Must come before the switch, because it sets SelectionStates.
            var iEntity = TryGetSelectedEntity();

            switch (SelectionStates)
            {
                case EntitySelectionStates.NothingSelected:
                case EntitySelectionStates.MultipleEntitiesSelected:
                    ShowErrorMessage("Please select one item to X-Ray it");
                    break;
                case EntitySelectionStates.SingleEntitySelected:
                    showSearchResults = true;
                    break;
            }

            if (!showSearchResults)
                return;

            ShowXRayProperties();
            ShowSearchStatus();
            ShowSearchProgressRing();

            // XRayedEntity is set here, after the selection check, so the header, the drag handler
            // and save all refer to this entity.
            XRayedEntity = iEntity;

            xrayedItemTitle.Text = XRayedEntity.Title;
            xrayedItemKind.Text = KindConverter.GetKindDisplayNameSingular(XRayedEntity);
            xrayedItemLastModified.Text = DateTimeToHumanizedTimeConverter.Humanize(XRayedEntity.LastModified);
            xrayedItemThumbnail.ImageSource = ThumbnailProviderFactory.Instance.GetThumbnail(XRayedEntity);

            foundEntitiesTitleTextBlock.Text = "Extracting text...";

            FTEState = FullTextExtractionStates.FullTextExtractionInProgress;

            
            // The UI stays on "Extracting text..." while the plugins run.
            var res = await TryExtractFullText(dandelionApp, iEntity);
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
                // Not awaited: enrichment finishes on its own and updates the UI when its result
                // arrives.
                TryEnrichAndShowResults(iEntity, res.Item1.FullText);
            }
            else if (FTEState == FullTextExtractionStates.FullTextExtractedFailed)
            {
                // On failure every X-ray panel is hidden; HideXRayProperties also clears
                // XRayedEntity.
                HideXRayProperties();
                HideSearchStatus();
                HideSearchProgressRing();
                HideSearchResults();
                ShowErrorMessage("I couldn't properly extract text from this item");
            }
        }

        /// <summary>
        /// Maps the host frame's selection to SelectionStates and returns the entity only when
        /// exactly one non-null entity is selected; in every other case it returns null.
        /// </summary>
        private IEntity TryGetSelectedEntity()
        {
            var sEntities = this.dandelionApp.CallavioHost.Frame.SelectedEntities;
            IEntity iEntity = null;
            if (sEntities.Count == 0)
            {
                SelectionStates = EntitySelectionStates.NothingSelected;
            }
            else if (sEntities.Count == 1)
            {
                iEntity = sEntities.FirstOrDefault();
                // A count of one with a null element counts as nothing selected.
                if (iEntity == null)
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

            return iEntity;
        }

        /// <summary>
        /// Replaces the results, the X-ray header and the status with the message box; because it
        /// calls HideXRayProperties, every error also clears XRayedEntity.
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
            noResultsBox.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Detaches the ListView from the list before emptying that same list, which is also
        /// ExtractedEntities.
        /// </summary>
        private void HideSearchResults()
        {
            resultsGrid.Visibility = Visibility.Hidden;
            foundDandelionEntitiesListView.ItemsSource = null;
            ExtractedEntities?.Clear();
        }

        private void HideSearchStatus()
        {
            foundEntitiesTitleGrid.Visibility = Visibility.Hidden;
        }

        private void HideSearchProgressRing()
        {
            searchStatusProgressRing.Visibility = Visibility.Hidden;
        }

        private void HideXRayProperties()
        {
            xrayedEntityProperties.Visibility = Visibility.Hidden;
            XRayedEntity = null;
        }

        private void ShowXRayProperties()
        {
           xrayedEntityProperties.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sends the entity's text for enrichment and maps the status codes to messages:
        /// Unauthorized and AppNotSignedIn each have their own text, and any other failure shows a
        /// generic connection error.
        /// </summary>
        private async void TryEnrichAndShowResults(IEntity entity, string fullText)
        {
            SearchState = SearchStates.XRayInProgress;

            var r = await dandelionApp.TryEnrich(entity, fullText, true);

            // The progress ring is hidden whatever the outcome, before branching on the status.
            searchStatusProgressRing.Visibility = Visibility.Hidden;
            if (r.StatusCode == ApiCallStatusCodes.OK)
            {
                SearchState = SearchStates.XRaySuccess;
            }
            else
            {
                var s = "to X-Ray this item";
                SearchState = SearchStates.XRayFailed;
                if (r.StatusCode == ApiCallStatusCodes.Unauthorized)
                {
                    ShowErrorMessage("I'm not authorized to connect to Dandelion " + s);
                    return;
                }

                if (r.StatusCode == ApiCallStatusCodes.AppNotSignedIn)
                {
                    ShowErrorMessage("I'm not signed in");
                    return;
                }

                ShowErrorMessage("I couldn't connect to Dandelion " + s);
                return;
            }


            // A successful call with no annotations gets the same message as an empty list after
            // filtering.
            if (r.Result.annotations.Count == 0)
            {
                ShowErrorMessage("I couldn't find anything meaningful");
                return;
            }

            await ShowXRayResults(r.Result.annotations);
        }

        /// <summary>
        /// Resolves each annotation to a DandelionEntity, drops those whose ZetaKind is
        /// "owl:Thing", and keeps only the first entity for each title, compared
        /// case-insensitively.
        /// </summary>
        private async Task ShowXRayResults(List<Annotation> annotations)
        {
            var foundEntities = new List<DandelionEntity>();
            foreach (var annotation in annotations)
            {
                var de = await dandelionApp.TryGetDandelionEntity(annotation);
                if (de.ZetaKind == "owl:Thing")
                    continue;
                // Titles are compared in lower case, so "Paris" followed by "paris" keeps only the
                // first. Entities with empty titles are left out of the comparison, so a new
                // entity with a null or empty title is always added.
                bool exists = foundEntities.Where(f => string.IsNullOrEmpty(f.Title) == false).Any(f => f.Title.ToLowerInvariant() == de.Title?.ToLowerInvariant());
                if (!exists)
                {
                    foundEntities.Add(de);
                }
            }

            if (foundEntities.Count == 0)
            {
                ShowErrorMessage("I couldn't find anything meaningful");
                return;
            }

            // Binds the filtered list and also keeps it as ExtractedEntities for saving.
            foundEntitiesTitleTextBlock.Text = "Found Entities:";
            resultsGrid.Visibility = Visibility.Visible;
            foundDandelionEntitiesListView.ItemsSource = foundEntities;
            this.ExtractedEntities = foundEntities;
        }


        /// <summary>
        /// Keyword search counterpart of TryEnrichAndShowResults, with the same status-to-message
        /// mapping and worded for search.
        /// </summary>
        private async void TrySearchAndShowResults(string query)
        {
            SearchState = SearchStates.KeywordSearchInProgress;

            var r = await dandelionApp.TryFindEntities(query, true);

            searchStatusProgressRing.Visibility = Visibility.Hidden;
            if (r.StatusCode == ApiCallStatusCodes.OK)
            {
                SearchState = SearchStates.XRaySuccess;
            }
            else
            {
                SearchState = SearchStates.KeywordSearchFailed;
                var s = "to make search";
                if (r.StatusCode == ApiCallStatusCodes.Unauthorized)
                {
                    ShowErrorMessage("I'm not authorized to connect to Dandelion " + s);
                    return;
                }

                if (r.StatusCode == ApiCallStatusCodes.AppNotSignedIn)
                {
                    ShowErrorMessage("I'm not signed in");
                    return;
                }

                ShowErrorMessage("I couldn't connect to Dandelion " + s);
                return;
            }

            if (r.Result.Count == 0)
            {
                ShowErrorMessage("I couldn't find anything meaningful");
                return;
            }

            await ShowSearchResults(r.Result);
        }



        /// <summary>
        /// Applies the same owl:Thing filter and case-insensitive title deduplication as
        /// ShowXRayResults, here to search results.
        /// </summary>
        private async Task ShowSearchResults(List<Entity> entities)
        {
            var foundEntities = new List<DandelionEntity>();
            foreach (var entity in entities)
            {
                var de = await dandelionApp.TryGetDandelionEntity(entity);
                if (de.ZetaKind == "owl:Thing")
                    continue;
                bool exists = foundEntities.Where(f => string.IsNullOrEmpty(f.Title) == false).Any(f => f.Title.ToLowerInvariant() == de.Title?.ToLowerInvariant());
                if (!exists)
                {
                    foundEntities.Add(de);
                }
            }

            if (foundEntities.Count == 0)
            {
                ShowErrorMessage("I couldn't find anything meaningful");
                return;
            }

            foundEntitiesTitleTextBlock.Text = "Found Entities:";
            resultsGrid.Visibility = Visibility.Visible;
            foundDandelionEntitiesListView.ItemsSource = foundEntities;
            this.ExtractedEntities = foundEntities;
        }

        /// <summary>
        /// Asks for confirmation, then saves ExtractedEntities against XRayedEntity and the current
        /// model context's entity id; any exception is reported in a message box instead of
        /// propagating.
        /// </summary>
        private async void saveExtractedEntities_Click(object sender, RoutedEventArgs e)
        {
            if (XRayedEntity == null)
                return;
            var message = "Do you want to save entities extracted from \"" +
                         XRayedEntity.Title + "\"?";
            var caption = dandelionApp.Title;

            try
            {
                MessageBoxResult result = MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    var saveSuccess = await dandelionApp.Processor.SaveExtractedEntities(XRayedEntity, ExtractedEntities, CurrentModelContext.UID.EntityId);
                    // The confirmation appears only when the processor returns true; a false
                    // result shows nothing.
                    if (saveSuccess)
                        MessageBox.Show("I saved these entities", caption);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Sorry but I couldn't save these entities because of this exception:\n" + ex.Message,
                    caption, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void showSettingsDialog_Click(object sender, RoutedEventArgs e)
        {
            dandelionApp.ShowSettingsDialog();
        }

        /// <summary>
        /// Refuses an empty query with an error; otherwise it resets the panels, shows the status
        /// and ring, and starts the search without awaiting it.
        /// </summary>
        private void searchForEntityAutoSuggestBox_Search(object sender, RoutedEventArgs e)
        {
            var title = searchForEntityAutoSuggestBox.Text;
            if(title.Length == 0)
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
            TrySearchAndShowResults(title);
        }

        /// <summary>
        /// Clearing the text resets every panel. Every text change also clears the frame's entity
        /// selection, so a later X-ray needs a fresh selection.
        /// </summary>
        private void searchForEntityAutoSuggestBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(searchForEntityAutoSuggestBox.Text.Length == 0)
            {
                HideErrorMessage();
                HideSearchResults();
                HideXRayProperties();
                HideSearchStatus();
                HideSearchProgressRing();
            }
            dandelionApp.CallavioHost.Frame.ClearEntitySelection();
        }
    }
}
