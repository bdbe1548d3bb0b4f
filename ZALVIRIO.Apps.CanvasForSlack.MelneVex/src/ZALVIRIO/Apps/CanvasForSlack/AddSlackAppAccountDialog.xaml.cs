/*
 * Collects a Slack user name, a token typed into the first password box, a second token and a
 * workspace URI, then checks the first token against Slack's auth test before closing. Each change
 * handler copies its box into a property, and the OK button is enabled only through ValidateInput,
 * so an empty box disables it at once. On OK, a SlackTaskClient built from that token calls
 * TestAuthAsync. Only a successful reply fills Token, Email and UserTitle and sets DialogResult,
 * so a caller reads these properties after a true result.
 */
using RestSharp;
using SlackAPI;
using SlackAPI.RPCMessages;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZALVIRIO.Apps.CanvasForSlack
{
    /// <summary>
    /// Interaction logic for AddSlackAppAccountDialog.xaml
    /// </summary>
    public partial class AddSlackAppAccountDialog : Window
    {
        private RestClient _client;
        internal string AppUserId { get; set; }
        internal string Email { get; set; }
        internal string Secret { get; set; }
        internal string Token { get; set; }
        internal string UserTitle { get; set; }
        internal string UserPassword { get; set; }
        public string SocketAPIToken { get; private set; }
        public string SlackWorkspaceUri { get; private set; }

        public AddSlackAppAccountDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores the RestClient passed in; the auth check in buttonOK_Click builds its own
        /// SlackTaskClient from the token and does not read this field.
        /// </summary>
        public AddSlackAppAccountDialog(RestClient client) : this()
        {
            this._client = client;
        }

        private void tbUserName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any non-empty text counts, even whitespace. The same text goes to both Email and
            // AppUserId, and ValidateInput checks only AppUserId.
            if (tbUserName.Text.Length > 0)
            {
                tbValueWelcomeText.Visibility = Visibility.Hidden;
                this.Email = tbUserName.Text;
                this.AppUserId = tbUserName.Text;
                ValidateInput();
            }
            else
            {
                tbValueWelcomeText.Visibility = Visibility.Visible;
                this.Email = string.Empty;
                this.AppUserId = string.Empty;
                // An empty box disables OK directly instead of going through ValidateInput, so
                // clearing any one box is enough to block submission.
                buttonOK.IsEnabled = false;
            }
        }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (tbPassword.Password.Length > 0)
            {
                this.UserPassword = tbPassword.Password;
                ValidateInput();
            }
            else
            {
                this.UserPassword = string.Empty;
                buttonOK.IsEnabled = false;
            }
        }

        private void closeButton_Click(object sender, RoutedEventArgs e) => this.Close();

        /// <summary>
        /// Only an ok reply to the auth test makes DialogResult true. A failed check or any
        /// exception shows the error and keeps the dialog open.
        /// </summary>
        private async void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            bool result = false;
            // The first password box's value is the token tested here; the second box's
            // SocketAPIToken is not sent in this check.
            string TOKEN = tbPassword.Password;
            try
            {
                SlackTaskClient slackClient = new SlackTaskClient(TOKEN);
                AuthTestResponse response = await slackClient.TestAuthAsync();

                if (response.ok)
                {
                    // Token is taken again from the box rather than from TOKEN. UserTitle takes
                    // the user name from Slack's reply, not from the typed user name.
                    this.Token = tbPassword.Password;
                    this.Email = tbUserName.Text;
                    this.UserTitle = response.user;

                    result = true;
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        errorMessageTextBlock.Visibility = Visibility.Visible;
                        // After an error OK stays disabled until any box changes and its handler
                        // calls ValidateInput again, so resubmitting needs an edit.
                        errorMessageTextBlock.Text = "An error occured: " + response.error;
                        buttonOK.IsEnabled = false;
                    }));
                }
            }
            catch
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    errorMessageTextBlock.Visibility = Visibility.Visible;
                    errorMessageTextBlock.Text = "Bad Request. Check internet connectivity.";
                    buttonOK.IsEnabled = false;
                }));
            }

            // Setting DialogResult to true is what a ShowDialog caller sees; on failure nothing is
            // set and the window stays open.
            if (result)
            {
                this.DialogResult = result;

                this.Close();
            }
        }

        private void tbSlackWorkspaceUri_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (tbSlackWorkspaceUri.Text.Length > 0)
            {
                tbSlackWelcomeText.Visibility = Visibility.Hidden;
                this.SlackWorkspaceUri = tbSlackWorkspaceUri.Text;
                ValidateInput();
            }
            else
            {
                tbSlackWelcomeText.Visibility = Visibility.Visible;
                this.SlackWorkspaceUri = string.Empty;
                buttonOK.IsEnabled = false;
            }
        }

        private void tbPassword2_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (tbPassword2.Password.Length > 0)
            {
                this.SocketAPIToken = tbPassword2.Password;
                ValidateInput();
            }
            else
            {
                this.SocketAPIToken = string.Empty;
                buttonOK.IsEnabled = false;
            }
        }

        /// <summary>
        /// OK is enabled only when all four values are non-empty. Each handler stores its
        /// box's text, or an empty value once the box is cleared.
        /// </summary>
        private void ValidateInput()
        {
            if(!string.IsNullOrEmpty(AppUserId) && 
               !string.IsNullOrEmpty(UserPassword) &&
               !string.IsNullOrEmpty(SocketAPIToken) &&
               !string.IsNullOrEmpty(SlackWorkspaceUri))
            {
                buttonOK.IsEnabled = true;
            }
            else
            {
                buttonOK.IsEnabled = false;
            }
        }
    }
}
