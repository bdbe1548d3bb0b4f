/*
 * Wires the named controls of Frame.xaml to their handlers in a single method that the Frame
 * constructor path must call after InitializeComponent. Mostly it subscribes one handler per
 * control event, but several controls share a handler, so the same logic runs from more than one
 * place in the layout. The handlers live in other parts of this partial class. They share state
 * through Frame's fields, including self, which is set here first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DataObject = System.Windows.DataObject;
using Path = System.Windows.Shapes.Path;
using ToggleSwitch = MahApps.Metro.Controls.ToggleSwitch;

namespace ZALVIRIO.WPF
{
    public partial class Frame : UserControl, IFrame, INotifyPropertyChanged
    {

        #region Event wiring

        /// <summary>
        /// Runs once, right after InitializeComponent has assigned the named elements of Frame.xaml.
        /// Every element field must be assigned before this runs, or the first subscription throws
        /// a NullReferenceException. Each call adds a fresh set of subscriptions, so calling it
        /// twice would make every handler run twice per event.
        /// </summary>
        private void ConnectLayout()
        {
            // Set before any handler is attached, so any handler that reads self already finds
            // this instance.
            self = this;

            // Search and TextChanged are wired separately. Finished queries and per-keystroke
            // edits reach different handlers.
            searchTextBox.Search += frameSearch_QueryMade;
            searchTextBox.TextChanged += searchTextBox_TextChanged;

            // buttonLogo is wired to the same buttonLogo_Click handler further down, so both
            // buttons lead to the same place.
            allProjectsButton.Click += buttonLogo_Click;
            projectNameButton.Click += DoFit;
            visualClusterNameButton.Click += DoGoToCentralVisualCluster;
            buttonNotifications.Click += buttonNotifications_Click;

            treeView1.SelectedItemChanged += treeView_SelectedItemChanged;

            showingFilter.SelectionChanged += showingFilter_SelectionChanged;
            windowSidebarRight.SelectionChanged += windowSidebarRight_SelectionChanged;

            // The three list boxes share one set of mouse and touch handlers, so a drag behaves
            // the same whichever ordering is shown. For touch-down, this list uses the tunnelling
            // PreviewTouchDown, which reaches the list before its child items. The name and
            // cluster lists use the bubbling TouchDown, which reaches them after their items.
            scrollByDateListBox.MouseMove += scrollByListBoxEntityView_MouseMove;
            scrollByDateListBox.PreviewMouseDown += listViewEntityView_PreviewMouseDown;
            scrollByDateListBox.PreviewTouchDown += listViewEntityView_TouchDown;
            scrollByDateListBox.TouchMove += listViewEntityView_TouchMove;

            scrollByNameListBox.MouseMove += scrollByListBoxEntityView_MouseMove;
            scrollByNameListBox.PreviewMouseDown += listViewEntityView_PreviewMouseDown;
            scrollByNameListBox.TouchDown += listViewEntityView_TouchDown;
            scrollByNameListBox.TouchMove += listViewEntityView_TouchMove;

            scrollByClusterListBox.MouseMove += scrollByListBoxEntityView_MouseMove;
            scrollByClusterListBox.PreviewMouseDown += listViewEntityView_PreviewMouseDown;
            scrollByClusterListBox.TouchDown += listViewEntityView_TouchDown;
            scrollByClusterListBox.TouchMove += listViewEntityView_TouchMove;

            buttonTrackYourProjectsPopupGotIt.Click += buttonTrackYourProjectsPopupGotIt_Click;
            buttonHowToTrackYourProjectFilesPopupGotIt.Click += buttonHowToTrackYourProjectFilesPopupGotIt_Click;
            buttonHowToFilterYourProjectFilesPopupGotIt.Click += buttonHowToFilterYourProjectFilesPopupGotIt_Click;

            // Each menu item below opens its own page. Each page has a matching back button, wired
            // further down, that returns from it.
            optionsMenuItem.Click += optionsMenuItem_Click;
            accountsMenuItem.Click += accountsMenuItem_Click;
            feedbackMenuItem.Click += feedbackMenuItem_Click;
            autoUpdateMenuItem.Click += autoUpdateMenuItem_Click;
            aboutMenuItem.Click += aboutMenuItem_Click;
            backButtonFromOptionsMenu.Click += backButtonFromOptionsMenu_Click;

            // PastingEvent is an attached DataObject event with no CLR event on the text box, so
            // it must be added through AddHandler. Together with PreviewTextInput it covers both
            // ways text can enter, typing and pasting. TextChanged then sees the resulting value.
            SpiralVisualizationWidthTextBlock.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(SpiralVisualizationWidthTextBlock_PastingHandler));
            SpiralVisualizationWidthTextBlock.PreviewTextInput += SpiralVisualizationWidthTextBlock_PreviewTextInput;
            SpiralVisualizationWidthTextBlock.TextChanged += SpiralVisualizationWidthTextBlock_TextChanged;

            // The field name buttonRebuildInex is used as declared, and it feeds
            // buttonRebuildIndex_Click.
            buttonRebuildInex.Click += buttonRebuildIndex_Click;
            backButtonFromAccountsMenu.Click += backButtonFromAccountsMenu_Click;
            buttonAddAccount.Click += buttonAddAccount_Click;
            backButtonFromAutoUpdateMenu.Click += backButtonFromAutoUpdateMenu_Click;
            checkForUpdatesButton.Click += checkForUpdatesButton_Click;
            backButtonFromAboutMenu.Click += backButtonFromAboutMenu_Click;

            productLicenseHyperlink.Click += productLicenseHyperlink_Click;
            iconsLicenseHyperlink.Click += iconsLicenseHyperlink_Click;

            signOutButton.Click += buttonSignOutFromDalviRia_Click;

            hamburgerButton.Click += hamburgerButton_Click;
            buttonShowNavPane.Click += buttonShowNavPane_Click;
            allSourcesToggleButton.Click += allSourcesToggleButton_Clicked;
            dalviRiaSourceToggleButton.Click += dalviRiaSourceToggleButton_Clicked;
            appsPaneButton.Click += appsPaneButton_Click;
            appBoundSourceSpaceViewPaneButton.Click += appBoundSourceSpaceViewPaneButtonClicked;
            toggleGraphsPaneVisibilityToggleButton.Click += toggleGraphsPaneVisibilityToggleButton_Click;
            userAccountButton.Click += userAccountButtonClicked;
            openProjectHeartBeatApp.Click += openProjectHeartBeatApp_Click;
            openOntologyApp.Click += openOntologyApp_Click;
            rulesAndAlertsButton.Click += rulesAndAlertsButton_Click;
            settingsButton.Click += settingsButtonClicked;
            buttonLogo.Click += buttonLogo_Click;

            // Email and IM store buttons share emailStoresButton_Click. Any difference between
            // them has to come from the sender inside that handler.
            emailStoresButton.Click += emailStoresButton_Click;
            imStoresButton.Click += emailStoresButton_Click;
            calendarStoresButton.Click += calendarStoresButton_Click;

            // This second apps button reacts to a left mouse press rather than Click, and it uses
            // a separate handler from appsPaneButton above.
            appsPaneButton1.MouseLeftButtonDown += appsPaneButton_MouseLeftButtonDown;

            toggleButtonSpatialView.Click += toggleButtonSpatialView_Click;
            // The list view toggle is routed to toggleButtonTreeView_Click.
            toggleButtonListView.Click += toggleButtonTreeView_Click;
            // btnZoomIn1/btnZoomOut1 and btnZoomIn/btnZoomOut further down share the same two
            // handlers. Both zoom controls therefore change the same view in the same way.
            btnZoomIn1.Click += btnZoomIn_Click;
            btnZoomOut1.Click += btnZoomOut_Click;
            buttonHome.Click += buttonHome_Click;
            btnToggleTreeViewPaneVisibility.Click += btnToggleTreeViewPaneVisibility_Click;
            contentFiltersComboBox.SelectionChanged += contentFiltersComboBox_SelectionChanged;
            btnShowLayers.Click += btnShowLayers_Click;
            // Closed fires however the popup is dismissed, including clicks outside it, not only
            // through btnShowLayers.
            layersPopup.Closed += layersPopup_Closed;
            visualClustersLayerRadioButton.Click += visualClustersLayerRadioButton_Click;
            graphLayerRadioButton.Click += graphLayerRadioButton_Click;
            btnCenterScreen.Click += btnCenterScreen_Click;
            btnZoomIn.Click += btnZoomIn_Click;
            btnZoomOut.Click += btnZoomOut_Click;

            buttonAppShutdownPopupGotIt.Click += buttonAppShutdownPopupGotIt_Click;
            ShowViewFinder.Click += ShowViewFinder_Click;
            ToggleViewFinderButton.Click += ToggleViewFinderButton_Click;

            // Press, move and release all go to the same hit area, so a drag that starts here is
            // tracked by one set of handlers. Stylus enter and leave are subscribed alongside the
            // mouse enter and leave events.
            ImageViewportHitArea.MouseEnter += ImageViewport_MouseEnter;
            ImageViewportHitArea.MouseLeave += ImageViewport_MouseLeave;
            ImageViewportHitArea.MouseLeftButtonDown += ImageViewport_MouseLeftButtonDown;
            ImageViewportHitArea.MouseLeftButtonUp += ImageViewport_MouseLeftButtonUp;
            ImageViewportHitArea.MouseMove += ImageViewport_MouseMove;
            ImageViewportHitArea.StylusEnter += ImageViewport_StylusEnter;
            ImageViewportHitArea.StylusLeave += ImageViewport_StylusLeave;

            buttonWelcomeScreenGetStarted.Click += buttonWelcomeScreenGetStarted_Click;
            // The welcome screen's add-account button reuses the handler of buttonAddAccount from
            // the accounts page.
            welcomeScreenButtonAddAccount.Click += buttonAddAccount_Click;
            buttonWelcomeScreenReadyToGo.Click += buttonWelcomeScreenReadyToGo_Click;
        }

        #endregion Event wiring
    }
}
