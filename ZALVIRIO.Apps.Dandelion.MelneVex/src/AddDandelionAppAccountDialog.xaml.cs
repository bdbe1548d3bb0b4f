/*
 * Collects a user name and a token typed into the password box, and enables OK only while both are
 * non-empty. On OK it sends a test entity-extraction request through the injected RestClient, with
 * the token as a query parameter. An OK status stores the token and name as Token and UserTitle,
 * sets DialogResult to true and closes. Any other status or an exception shows an error text and
 * disables OK. Callers need the constructor that takes a RestClient, because the parameterless one
 * leaves _client null.
 */
using RestSharp;
using System.Windows;
using System.Net;
using System;

namespace ZALVIRIO.Apps.Dandelion {
    /// <summary>
    /// Interaction logic for AddDandelionAppAccountDialog.xaml
    /// </summary>
    public partial class AddDandelionAppAccountDialog : System.Windows.Window {

        /// <summary>
        /// AppUserId and Email both mirror the user name box and are reset to empty when it is
        /// cleared.
        /// </summary>
        internal string AppUserId { get; set; }
        internal string Email { get; set; }
        internal string Secret { get; set; }
        internal string Token { get; set; }
        internal string UserTitle { get; set; }
        internal string UserPassword { get; set; }

        RestClient _client;

        public AddDandelionAppAccountDialog() {
            InitializeComponent();
        }
        public AddDandelionAppAccountDialog(RestClient client) : this() {
            _client = client;
        }
        private void tbUserName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            // Each change handler checks the other field's stored value, so OK turns on whichever
            // field is filled last.
            if (this.tbUserName.Text.Length > 0) {
                this.tbValueWelcomeText.Visibility = Visibility.Hidden;
                Email = this.tbUserName.Text;
                AppUserId = this.tbUserName.Text;
                if (!String.IsNullOrEmpty(UserPassword)) {
                    this.buttonOK.IsEnabled = true;
                } else {
                    this.buttonOK.IsEnabled = false;
                }
            }
            else {
                this.tbValueWelcomeText.Visibility = Visibility.Visible;
                Email = String.Empty;
                AppUserId = String.Empty;
                this.buttonOK.IsEnabled = false;
            }
        }

        private void tbPassword_PasswordChanged(object sender, System.Windows.RoutedEventArgs e) {
            if (this.tbPassword.Password.Length > 0) {
                // The password box holds the service token, not an account password.
                UserPassword = this.tbPassword.Password;
                if (!String.IsNullOrEmpty(AppUserId)) {
                    this.buttonOK.IsEnabled = true;
                } else {
                    this.buttonOK.IsEnabled = false;
                }
            }
            else {
                UserPassword = String.Empty;
                this.buttonOK.IsEnabled = false;
            }
        }
        private void closeButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.Close();
        }

        private async void buttonOK_Click(object sender, RoutedEventArgs e) {
            var result = false;

            // Create a request for test
            var testRequestReq = new RestRequest (DandelionConstants.ExtractEntities) { Method = Method.Post };
            // The fixed sample text only serves to probe whether the service accepts the token in
            // the query string.
            testRequestReq.AddQueryParameter("lang", "en");
            testRequestReq.AddQueryParameter("text", "The doctor says an apple is better than an orange");
            testRequestReq.AddQueryParameter("include", "types,abstract,categories,lod");
            testRequestReq.AddQueryParameter("token", tbPassword.Password);

            try {
                var authResult = await _client.ExecuteAsync(testRequestReq);
                if (authResult.StatusCode == HttpStatusCode.OK) {
                    // The token is read from the box again here, not from UserPassword.
                    this.Token = tbPassword.Password;
                    this.UserTitle = Email;
                    result = true;
                } else if (authResult.StatusCode == HttpStatusCode.BadRequest) {
                    // Every failure branch disables OK, and it turns on again only after the user
                    // edits either field so both are non-empty.
                    this.Dispatcher.Invoke(() => {
                        this.errorMessageTextBlock.Visibility = Visibility.Visible;
                        this.errorMessageTextBlock.Text = "Bad Request. Check internet connectivity.";
                        this.buttonOK.IsEnabled = false;
                    });
                } else if (authResult.StatusCode == HttpStatusCode.NotFound) {
                    this.Dispatcher.Invoke(() => {
                        this.errorMessageTextBlock.Visibility = Visibility.Visible;
                        this.errorMessageTextBlock.Text = "Wrong token.";
                        this.buttonOK.IsEnabled = false;
                    });
                } else {
                    this.Dispatcher.Invoke(() => {
                        this.errorMessageTextBlock.Visibility = Visibility.Visible;
                        this.errorMessageTextBlock.Text = "Error Code: " + authResult.StatusCode.ToString();
                        this.buttonOK.IsEnabled = false;
                    });
                }
            } catch (Exception ex) {
                // Catches exceptions raised by ExecuteAsync, such as network failures, and shows
                // their message in the same error block.
                this.Dispatcher.Invoke(() => {
                    this.errorMessageTextBlock.Visibility = Visibility.Visible;
                    this.errorMessageTextBlock.Text = "An error occured: " + ex.Message;
                    this.buttonOK.IsEnabled = false;
                });
            }

            // On failure the dialog stays open with the error shown, so the user can correct the
            // token and retry.
            if (result == true) {
                DialogResult = result;
                Close();
            }
        }
    }
}
