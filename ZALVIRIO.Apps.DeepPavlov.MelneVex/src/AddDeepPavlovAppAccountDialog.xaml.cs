/*
 * Collects a user name and an API address for a DeepPavlov service, then checks the address by
 * posting a sample sentence to its entity-extraction endpoint. The two TextChanged handlers copy
 * the box texts into Email, AppUserId and APIUri, and enable OK only while both boxes are
 * non-empty. If the check returns 200, the click handler fills the credential properties and
 * closes with DialogResult true. Any other status, or an exception, shows a message and disables
 * OK until a box is edited again.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using RestSharp;
using ZALVIRIO.Apps.DeepPavlov.Schemas;

namespace ZALVIRIO.Apps.DeepPavlov;

/// <summary>
///     Interaction logic for AddDeepPavlovAppAccountDialog.xaml
/// </summary>
public partial class AddDeepPavlovAppAccountDialog
{
    /// <summary>
    /// Recreated on every OK click from the current address text, so each check uses what is in the
    /// box at that moment.
    /// </summary>
    private RestClient _client;

    internal string AppUserId { get; set; }
    internal string Email { get; set; }
    internal string Secret { get; set; }
    internal string Token { get; set; }
    internal string UserTitle { get; set; }
    internal string UserPassword { get; set; }
    internal string APIUri { get; set; }

    public AddDeepPavlovAppAccountDialog()
    {
        InitializeComponent();
    }

    private void tbUserName_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (tbUserName.Text.Length > 0)
        {
            tbValueWelcomeText.Visibility = Visibility.Hidden;
            Email = tbUserName.Text;
            AppUserId = tbUserName.Text;
            // OK depends on both inputs, so each handler reads the property the other handler
            // sets. For example, typing a name while the address box is empty leaves OK disabled
            // until an address is entered.
            if (!string.IsNullOrEmpty(APIUri))
                buttonOK.IsEnabled = true;
            else
                buttonOK.IsEnabled = false;
        }
        else
        {
            tbValueWelcomeText.Visibility = Visibility.Visible;
            Email = string.Empty;
            AppUserId = string.Empty;
            buttonOK.IsEnabled = false;
        }
    }

    private void tbAPIUri_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (tbAPIUri.Text.Length > 0)
        {
            tbAPIUriWelcomeText.Visibility = Visibility.Hidden;
            APIUri = tbAPIUri.Text;
            if (!string.IsNullOrEmpty(AppUserId))
                buttonOK.IsEnabled = true;
            else
                buttonOK.IsEnabled = false;
        }
        else
        {
            tbAPIUriWelcomeText.Visibility = Visibility.Visible;
            APIUri = string.Empty;
            buttonOK.IsEnabled = false;
        }
    }

    private void closeButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void buttonOK_Click(object sender, RoutedEventArgs e)
    {
        var result = false;
        try
        {
            // A malformed address makes this constructor throw, and the catch below reports the
            // exception message.
            _client = new RestClient(tbAPIUri.Text);
            var testRequestReq = new RestRequest(DeepPavlovConstants.ExtractEntities, Method.Post);
            testRequestReq.AddJsonBody(new
            {
                text = "The doctor says an apple is better than an orange"
            }, "application/json");

            // The sample body gives the endpoint real input, so a 200 status shows that the
            // address serves this request path.
            var authResult = await _client.ExecuteAsync<FindEntitiesResult>(testRequestReq);
            if (authResult.StatusCode == HttpStatusCode.OK)
            {
                // No token is issued here. The account title reuses the email, and Secret carries
                // the API address for whoever reads these properties afterwards.
                Token = string.Empty;
                UserTitle = Email;
                Secret = APIUri;
                result = true;
            }
            else if (authResult.StatusCode == HttpStatusCode.BadRequest)
            {
                Dispatcher.Invoke(delegate
                {
                    errorMessageTextBlock.Visibility = Visibility.Visible;
                    errorMessageTextBlock.Text = "Bad Request. Check internet connectivity.";
                    buttonOK.IsEnabled = false;
                });
            }
            else if (authResult.StatusCode == HttpStatusCode.NotFound)
            {
                Dispatcher.Invoke(delegate
                {
                    errorMessageTextBlock.Visibility = Visibility.Visible;
                    errorMessageTextBlock.Text = "Wrong token.";
                    buttonOK.IsEnabled = false;
                });
            }
            else
            {
                Dispatcher.Invoke(delegate
                {
                    errorMessageTextBlock.Visibility = Visibility.Visible;
                    // The status enum is appended to the message, so an unlisted code such as 500
                    // shows as its name.
                    errorMessageTextBlock.Text = "Error Code: " + authResult.StatusCode;
                    buttonOK.IsEnabled = false;
                });
            }
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(delegate
            {
                errorMessageTextBlock.Visibility = Visibility.Visible;
                errorMessageTextBlock.Text = "An error occured: " + ex.Message;
                buttonOK.IsEnabled = false;
            });
        }
        finally
        {
            // Only a successful check sets DialogResult and closes the window. On failure the
            // dialog stays open with the error shown, so the user can correct the input and retry.
            if (result)
            {
                DialogResult = result;
                Close();
            }
        }
    }
}
