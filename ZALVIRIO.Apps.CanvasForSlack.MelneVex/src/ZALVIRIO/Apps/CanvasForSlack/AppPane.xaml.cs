/*
 * Shows a pane listing the Slack conversations the user belongs to, for an account whose app is a
 * SlackMelneVex. The constructor keeps the account and casts its app. The Loaded event and each
 * ShowPane fetch the list through the app's TaskClient, keep only the joined channels and bind
 * them to the list view. Each item's grid then sets its name text in SlackListViewItem_Loaded.
 * ShowPane and HidePane run storyboards from the pane's resources and set the flag that
 * IsPaneVisible reports. LoadViewFromUri is a separate static helper that loads compiled markup
 * into a window through non-public WPF members reached by reflection.
 */
using Slack.NetStandard;
using SlackAPI;
using SlackAPI.RPCMessages;
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core.Apps;
using Application = System.Windows.Application;

namespace ZALVIRIO.Apps.CanvasForSlack
{
    /// <summary>
    /// Interaction logic for AppPane.xaml
    /// </summary>
    public partial class AppPane : AppPaneBase
    {
        #region Private Member Variables

        private readonly IAppAccount appAccount;
        private readonly SlackMelneVex slackApp;
        private readonly SlackTaskClient _taskClient;
        private readonly SlackWebApiClient _apiClient;

        #endregion

        public static void LoadViewFromUri(Window window, string baseUri)
        {
            try
            {
                // email holds the relative resource URI; it is used both to find the package part
                // and to build the parser's base URI.
                Uri email = new Uri(baseUri, UriKind.Relative);

                // GetResourceOrContentPart is non-public, so it is found and invoked by
                // reflection; a missing member or part ends in the catch below.
                MethodInfo method = typeof(Application).GetMethod("GetResourceOrContentPart",
                    BindingFlags.Static | BindingFlags.NonPublic);

                PackagePart packagePart = (PackagePart)method.Invoke(null, new object[] {email});

                var stream = packagePart.GetStream();

                PropertyInfo pInfo =
                    typeof(BaseUriHelper).GetProperty("PackAppBaseUri",
                        BindingFlags.Static | BindingFlags.NonPublic);

                var uri = (Uri) pInfo.GetValue(null, null);

                // The application's pack base URI combined with the relative path gives an
                // absolute base, so relative references inside the loaded markup resolve against
                // the part's own location.
                var uri2 = new Uri(uri, email);

                var parserContext = new ParserContext
                {
                    BaseUri = uri2
                };

                // The window is passed as the object the markup populates. Any exception is
                // swallowed, so the caller gets no sign that loading failed.
                typeof(XamlReader).GetMethod("LoadBaml", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null,
                    new object[] {stream, parserContext, window, true});
            }
            catch (Exception)
            {
            }
        }

        public AppPane()
        {
            InitializeComponent();
        }

        public AppPane(IAppAccount appAccount): base(appAccount)
        {
            this.appAccount = appAccount;

            // Null when the account's App is not a SlackMelneVex.
            this.slackApp = Account.App as SlackMelneVex;

            try
            {
                this.InitializeComponent();
                
                this.Loaded += AppPane_Loaded;
            }
            catch(Exception ex)
            {
                // If InitializeComponent throws, Loaded is never subscribed, so the channel list
                // is not loaded on first display.
                Log.Info("Error in creating AppPane.xaml: " + ex.Message);
            }
        }

        private async void AppPane_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshAvailableChannels();
        }
        private async Task RefreshAvailableChannels()
        {
            try
            {
                // Uses the app's TaskClient rather than the _taskClient field of this class.
                ConversationsListResponse conversationsResponse = await slackApp.TaskClient.GetConversationsListAsync();
                
                if(conversationsResponse.ok)
                {
                    // For example, a reply with three channels of which one has is_member true
                    // binds a single item.
                    List<Channel> convos = conversationsResponse.channels.Where(c => c.is_member).ToList();

                    // A reply that is not ok, or an exception, leaves the previous ItemsSource in
                    // place.
                    foundSlackConversationsListView.ItemsSource = convos;
                }
            }
            catch
            {

            }
        }

        #region AppPane Implementation
        private bool _slackPaneVisible = false;
        public override bool IsPaneVisible => _slackPaneVisible;

        public override void ShowPane()
        {
            BeginStoryboard(Resources["expandSlackPaneStoryBoard"] as System.Windows.Media.Animation.Storyboard);
            // This call is not awaited, so the flag turns true before the list has finished
            // reloading.
            RefreshAvailableChannels();
            _slackPaneVisible = true;
        }

        public override void HidePane()
        {
            // The flag changes only when the UI callback runs, so IsPaneVisible can read true
            // until then.
            Platform.InvokeInUI(() => 
            {
                this.BeginStoryboard(Resources["collapseSlackStoryBoard"] as System.Windows.Media.Animation.Storyboard);
                _slackPaneVisible = false;
            });
        }
        #endregion

        #region Events
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
        }


        private void ShowSettingsDialog_Click(object sender, RoutedEventArgs e)
        {
            this.slackApp.ShowSettingsDialog();

        }


        private void SearchForChannelOrPersonTextBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }
        private void LookUpForEntityWithSlack_Click(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        private void LoopUpForEntityWithSlackSearchTextBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        private void FoundSlackConversationsListView_MouseMove(object sender, MouseEventArgs e)
        {

        }

        private void FoundSlackConversationsListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void SlackListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void SlackListViewItem_Loaded(object sender, RoutedEventArgs e)
        {
            Grid grid = sender as Grid;
            if(grid != null)
            {
                object dc = grid.DataContext;
                // An exact type comparison, so only items whose DataContext is exactly Channel get
                // their name filled in.
                if (dc.GetType() == typeof(Channel))
                {
                    Channel channel = dc as Channel;
                    // FindName searches the grid's name scope, so the item template must name its
                    // text block itemDisplayName.
                    var itemDisplayName = grid.FindName("itemDisplayName") as TextBlock;
                    if (itemDisplayName != null )
                    {
                        itemDisplayName.Text = channel.name;
                    }
                }
            }
        }
        private void searchForEntityAutoSuggestBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void searchForEntityAutoSuggestBox_Search(object sender, RoutedEventArgs e)
        {
        }
    }
}
