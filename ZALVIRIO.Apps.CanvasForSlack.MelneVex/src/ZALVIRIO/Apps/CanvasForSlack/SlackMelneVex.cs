/*
 * Plugs a Slack bot-token account into the host. OnConnection checks that the host is an
 * ICallavioHost, then Initialize loads the app's settings and applies an optional Web API base
 * address. When an account is stored, Initialize builds the Web API client and pane from the first
 * one, then registers the app. ShowAddDialog, also reached through ShowSettingsDialog, replaces
 * any account with the one the dialog returns, saves the settings and rebuilds the client and pane
 * the same way. TaskClient and the pane stay null until an account exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RestSharp;
using SAL.Flatbed;
using SlackAPI;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;

namespace ZALVIRIO.Apps.CanvasForSlack
{
    /// <summary>
    /// Canvas for Slack: an account is a Slack workspace's bot token; the pane lists the channels the bot is a
    /// member of. The Web API's address is the app setting SlackApiBaseUrl, by default Slack's own.
    /// </summary>
    public class SlackMelneVex : BasePropertyChanged, ICallavioApp, IPlugin
    {
        /// <summary>
        /// Key in the app's settings dictionary; only a string value stored under it changes the
        /// address.
        /// </summary>
        internal const string ApiBaseUrlSetting = "SlackApiBaseUrl";
        private IAppSettings _settings;
        private IAppManager _appManager;
        private IAppButtonInfo _appButtonInfo;
        private AppPaneBase _appPane;

        public Guid Id => new Guid("0B6F1C3D-8E2A-4B7D-9F15-6A4C2E8D1B93");
        public string Title => "Canvas for Slack";
        public string Publisher => (Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute)?.Company ?? string.Empty;
        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Having any stored account counts as signed in; no token check is made here.
        /// </summary>
        public string Status => IsAdded ? "Signed In" : "Not added";
        public IAppButtonInfo AppButtonInfo => _appButtonInfo;
        /// <summary>
        /// Null until Initialize has stored the settings, so IsAdded and Status read as not added
        /// before OnConnection runs.
        /// </summary>
        public List<IAppAccount> Accounts => _settings?.Accounts;
        public bool AreMultipleAccountsAllowed => false;
        public bool IsAdded => Accounts?.Any() == true;
        public bool IsSignedIn => IsAdded;
        public bool IsDataImportSupported => true;

        /// <summary>The Web API client of the account's bot token.</summary>
        public SlackTaskClient TaskClient { get; private set; }

        public IHost Host { get; set; }
        internal ICallavioHost CallavioHost;

        public event AppAccountAddedEventHandler Added;

        public bool OnConnection(ConnectMode mode)
        {
            if (Host == null)
                throw new NotImplementedException("Host is not available");
            CallavioHost = Host as ICallavioHost;
            if (CallavioHost == null)
                throw new PlatformNotSupportedException("This build of Callavio Universe platform is not supported. Host doesn't implement ZALVIRIO.Plugins.ICallavioHost interface");
            Initialize(CallavioHost.AppManager.GetAppSettings(this).Result, CallavioHost.AppManager);
            return true;
        }

        public bool OnDisconnection(DisconnectMode mode)
        {
            Shutdown();
            return true;
        }

        private void Initialize(IAppSettings settings, IAppManager appManager)
        {
            _settings = settings;
            _appManager = appManager;
            // APIBaseLocation is static, so the address applies to every SlackTaskClient, and it
            // is set before UseAccount makes this app's client.
            if (settings.Settings.TryGetValue(ApiBaseUrlSetting, out var address) && address is string baseUrl)
                SlackTaskClient.APIBaseLocation = baseUrl;
            _appButtonInfo = appManager.CreateAppButtonInfo("M4,12L28,12 28,16 4,16z M4,20L28,20 28,24 4,24z M10,4L14,4 12,28 8,28z M18,4L22,4 20,28 16,28z", "Show/Hide Slack pane");
            // Only the first account is used, in line with AreMultipleAccountsAllowed being false.
            if (IsAdded)
                UseAccount(Accounts.First());
            appManager.RegisterApp(this);
        }

        private void UseAccount(IAppAccount account)
        {
            account.App = this;
            TaskClient = new SlackTaskClient(account.Token);
            _appPane = new AppPane(account);
        }

        /// <summary>Asks for the workspace and its bot token; a token the Web API accepts becomes the app's account.</summary>
        public bool ShowAddDialog()
        {
            // The dialog gets a RestClient at the same base address the app uses, so a custom
            // SlackApiBaseUrl reaches its requests too.
            var dialog = new AddSlackAppAccountDialog(new RestClient(SlackTaskClient.APIBaseLocation));
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                var account = _appManager.CreateAppAccount(Id.ToString(), Title, this, dialog.Email, dialog.Secret, dialog.Token, dialog.AppUserId,
                    dialog.UserTitle, dialog.UserPassword, CurrentModelContext.UID, CurrentModelContext.UID, DateTime.UtcNow, DateTime.MaxValue);
                // Value1 keeps the workspace address and Value2 the socket API token, as the
                // dialog returned them.
                account.Value1 = dialog.SlackWorkspaceUri;
                account.Value2 = dialog.SocketAPIToken;
                // The list is replaced, not appended to, so adding again drops the earlier
                // account.
                _settings.Accounts = new List<IAppAccount> { account };
                _settings.AppUserId = dialog.AppUserId;
                _appManager.TrySaveAppSettings(_settings);
                UseAccount(account);
                // Raised after UseAccount, so handlers already find TaskClient and the pane built
                // for the new account.
                Added?.Invoke(account, new AccountAddedEventArgs { IsAdded = true, Account = account });
            }
            // On cancel this reports whether an earlier account is still there.
            return IsAdded;
        }

        /// <summary>The app's settings are its account: this asks for the workspace and token again.</summary>
        public void ShowSettingsDialog() => ShowAddDialog();

        /// <summary>
        /// The account argument is ignored: this is the pane built for the current account, or null
        /// before one is added.
        /// </summary>
        public AppPaneBase GetAppPane(IAppAccount account) => _appPane;
        public IAppSettings GetCurrentAppSettings() => _settings;
        public bool TryRemove() => false;
        public void ProcessGenericNotification() { }
        public void Shutdown() { }
        public object Invoke(string message, params object[] args) => null;
    }
}
