using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SAL.Flatbed;
using ZALVIRIO.Apps.OntologyApp.Store;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;

namespace ZALVIRIO.Apps.OntologyApp
{
    /// <summary>
    /// The Ontology app: its pane lists the kinds of the ontology, which can be dragged into spaces as entities of
    /// the app's own space, and opens the ontology editor. It works with one account of its own.
    /// </summary>
    public class OntologyMelneVex : BasePropertyChanged, ICallavioApp, IPlugin
    {
        private IAppSettings _settings;
        private IAppManager _appManager;
        private ISystemInformationModel _SIM;
        private IAppButtonInfo _appButtonInfo;
        private AppPaneBase _appPane;

        public Guid Id => new Guid("6E3B2A41-5D7C-4F0E-9A8B-3C2D1E0F4A57");
        public string Title => "Ontology";
        public string Publisher => (Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute)?.Company ?? string.Empty;
        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;
        public string Status => IsAdded ? "Signed In" : "Not added";
        public IAppButtonInfo AppButtonInfo => _appButtonInfo;
        public List<IAppAccount> Accounts => _settings?.Accounts;
        public bool AreMultipleAccountsAllowed => false;
        public bool IsAdded => Accounts?.Any() == true;
        public bool IsSignedIn => IsAdded;
        public bool IsDataImportSupported => true;

        public LocalOntologyAppEntityStore Store { get; private set; }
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
            Initialize(CallavioHost.AppManager.GetAppSettings(this).Result, CallavioHost.SIM, CallavioHost.AppManager);
            return true;
        }

        public bool OnDisconnection(DisconnectMode mode)
        {
            Shutdown();
            return true;
        }

        /// <summary>Sets the app up with its account (made on first use), its space and its pane, and registers it.</summary>
        private void Initialize(IAppSettings settings, ISystemInformationModel sim, IAppManager appManager)
        {
            _settings = settings;
            _SIM = sim;
            _appManager = appManager;
            if (Accounts.Count == 0)
            {
                Accounts.Add(appManager.CreateAppAccount(Id.ToString().ToLowerInvariant(), Title, this, string.Empty, string.Empty, string.Empty,
                    Environment.UserName, ShellUserProfileHelper.GetUserDisplayName(), string.Empty, CurrentModelContext.UID, CurrentModelContext.UID, DateTime.UtcNow, DateTime.MaxValue));
                appManager.TrySaveAppSettings(settings);
            }
            foreach (var account in Accounts)
                account.App = this;
            Store = new LocalOntologyAppEntityStore(this, sim);
            _appButtonInfo = appManager.CreateAppButtonInfo("M16,2L30,10 30,22 16,30 2,22 2,10z M16,6L6,12 6,20 16,26 26,20 26,12z", "Show/Hide Ontology pane");
            _appPane = new AppPane(Accounts.First());
            appManager.RegisterApp(this);
        }

        public AppPaneBase GetAppPane(IAppAccount account) => _appPane;
        public IAppSettings GetCurrentAppSettings() => _settings;

        /// <summary>The app's one account is made when it starts; there is nothing to add.</summary>
        public bool ShowAddDialog() => IsAdded;

        /// <summary>The app's settings are the ontology itself: this opens the ontology editor at the root kind.</summary>
        public void ShowSettingsDialog() => SystemInformationModel.Instance?.KindEdit(ZALVIRIO.Constants.Kinds.Root);

        public bool TryRemove() => false;
        public void ProcessGenericNotification() { }
        public void Shutdown() { }
        public object Invoke(string message, params object[] args) => null;
    }
}
