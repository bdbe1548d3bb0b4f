/*
 * Keeps the frame's registry of plug-in apps, the entity kinds they open, and the relationship and
 * property definitions they add. Init must run first: it publishes the instance through the static
 * Instance, stores the settings and creates every list, so earlier calls find null lists.
 * RegisterKind pairs each kind with an open callback keyed by app id and kind, and raises
 * OnEntityKindAdded. OpenEntity later looks that callback up by the entity's kind. Settings reads
 * and writes go through ConfigurationManager, keyed by the app id's lowercase text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZALVIRIO.Core.Apps
{
    public class AppManager : IAppManager
    {
        public SystemInformationModel SIM { get; internal set; }
        /// <summary>
        /// Stays null when the model has no owner.
        /// </summary>
        public System.Windows.Threading.Dispatcher FrameDispatcher { get; internal set; }
        /// <summary>
        /// Static, so the last Init call decides which instance GetConfiguredApps and Shutdown use.
        /// </summary>
        public static AppManager Instance { get; internal set; }
        public static ZALVIRIO.Configuration.Settings.IConfigurationSettings Settings { get; internal set; }
        public event OnEntityKindAddedEventHandler OnEntityKindAdded;

        public delegate void OnEntityKindAddedEventHandler(object sender, OnEntityKindAddedEventArgs e);

        /// <summary>
        /// Each call replaces every list, dropping the apps, kinds and providers registered before
        /// it.
        /// </summary>
        internal void Init(SystemInformationModel SIM, ZALVIRIO.Configuration.Settings.IConfigurationSettings settings)
        {
            Log.Info("Application Package Manager Is Initializing...");
            Instance = this;
            this.SIM = SIM;

            if (SIM.Owner != null)
                FrameDispatcher = (System.Windows.Threading.Dispatcher)SIM.Owner.Dispatcher;

            Settings = settings;
            
            Apps = new List<Plugins.ICallavioApp>();

            Providers = new List<EntityOpenProvider>();

            AppEntityKindDefinitions = new List<AppEntityKindDefinition>();

            RelationshipDefinitions = new List<AppRelationshipDefinition>();
            PropertyDefinitions = new List<AppPropertyDefinition>();
        }

        public List<Plugins.ICallavioApp> Apps { get; internal set; }
        public List<AppEntityKindDefinition> AppEntityKindDefinitions { get; internal set; }
        private List<EntityOpenProvider> Providers { get; set; }

        /// <summary>
        /// Built anew on each read by walking Apps in order and appending each app's accounts,
        /// skipping apps whose Accounts is null. Adding to or removing from the returned list
        /// leaves the apps' own lists unchanged.
        /// </summary>
        public List<ZALVIRIO.Configuration.Settings.IAppAccount> Accounts
        {
            get
            {
                var accounts = new List<ZALVIRIO.Configuration.Settings.IAppAccount>();
                foreach (var app in Apps)
                {
                    if (app.Accounts == null)
                        continue;

                    foreach (var a in app.Accounts)
                        accounts.Add(a);

                }

                return accounts;
            }
        }
        public List<AppRelationshipDefinition> RelationshipDefinitions { get; internal set; }

        public List<AppPropertyDefinition> PropertyDefinitions { get; private set; }

        public bool AddAccount(Plugins.ICallavioApp app)
        {
            return app.ShowAddDialog();
        }

        public void ShowSettings(Plugins.ICallavioApp app)
        {
            app.ShowSettingsDialog();
        }

        /// <summary>
        /// Adds without any check, so duplicates and definitions with no app id are kept.
        /// </summary>
        internal bool RegisterInternalRelationship(AppRelationshipDefinition appRelationship)
        {
            RelationshipDefinitions.Add(appRelationship);
            return true;
        }

        /// <summary>
        /// Rejects the empty Guid's text and a null or empty id, so definitions without a real app
        /// id can only enter through RegisterInternalRelationship.
        /// </summary>
        public bool RegisterRelationship(AppRelationshipDefinition appRelationship)
        {
            if (appRelationship.AppId == Guid.Empty.ToString())
                return false;

            if (string.IsNullOrEmpty(appRelationship.AppId)) return false;

            return RegisterInternalRelationship(appRelationship);
        }

        internal bool RegisterInternalProperty(AppPropertyDefinition appProperty)
        {
            PropertyDefinitions.Add(appProperty);
            return true;
        }

        /// <summary>
        /// Applies the same checks as RegisterRelationship, here to property definitions.
        /// </summary>
        public bool RegisterProperty(AppPropertyDefinition appProperty)
        {
            if (appProperty.AppId == Guid.Empty.ToString())
                return false;

            if (string.IsNullOrEmpty(appProperty.AppId))
                return false;

            return RegisterInternalProperty(appProperty);
        }

        /// <summary>
        /// Allows one provider per app id and kind pair; a repeat returns false and keeps the first
        /// callback. Different apps may register the same kind, and OpenEntity then uses whichever
        /// was added first.
        /// </summary>
        public bool RegisterOpenVerbForKind(OnEntityOpen onEntityOpenDelegate, string kind, Guid appId)
        {
            EntityOpenProvider entityOpenProvider = new EntityOpenProvider();
            entityOpenProvider.Callback = onEntityOpenDelegate;
            entityOpenProvider.Kind = kind;
            entityOpenProvider.AppId = appId;

            var exist = Providers.Where(t => t.AppId == appId).Where(p => p.Kind == kind).ToList();
            if (exist.Count == 0)
            {
                Providers.Add(entityOpenProvider);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces the callback of the matching provider or adds a new one, so it returns true in
        /// both cases. Rewriting Kind and AppId on a match leaves them as they were.
        /// </summary>
        private bool UpdateOpenVerbForKind(OnEntityOpen onEntityOpenDelegate, string kind, Guid appId)
        {
            var entityOpenProvider = Providers.Where(t => t.AppId == appId).Where(p => p.Kind == kind).ToList().FirstOrDefault();
            if (entityOpenProvider != null)
            {
                entityOpenProvider.Kind = kind;
                entityOpenProvider.AppId = appId;
                entityOpenProvider.Callback = onEntityOpenDelegate;
                return true;
            }
            else
            {
                entityOpenProvider = new EntityOpenProvider();
                entityOpenProvider.Callback = onEntityOpenDelegate;
                entityOpenProvider.Kind = kind;
                entityOpenProvider.AppId = appId;

                Providers.Add(entityOpenProvider);

                return true;
            }
        }

        /// <summary>
        /// The definition is added and the event raised only when the provider is new. Registering
        /// the same kind twice for one app therefore returns false and leaves the first definition
        /// in place.
        /// </summary>
        public bool RegisterKind(OnEntityOpen onEntityOpenDelegate, AppEntityKindDefinition appKind)
        {
            if (RegisterOpenVerbForKind(onEntityOpenDelegate, appKind.Kind, appKind.AppId) == true)
            {
                AppEntityKindDefinitions.Add(appKind);

                // The cast throws if Template holds an object that is not a DataTemplate.
                if (OnEntityKindAdded != null)
                    OnEntityKindAdded(this, new OnEntityKindAddedEventArgs(appKind.Kind, (System.Windows.DataTemplate)appKind.Template));

                Log.Info("Added new Entity Open Provider, Id: \"" + appKind.AppTitle + "\", for entity kind: \"" + appKind.Kind + "\"");

                return true;
            }

            return false;
        }

        /// <summary>
        /// The provider step always returns true, so the result depends on finding the original
        /// definition. When that definition is missing, the method returns false, but the provider
        /// callback has already been replaced or added. The provider stays keyed by the original
        /// kind and app id, while the definition list takes updatedAppKind as given. Listeners
        /// receive the same OnEntityKindAdded event as for a new kind.
        /// </summary>
        internal bool UpdateKind(OnEntityOpen onEntityOpenDelegate, AppEntityKindDefinition originalAppKind, AppEntityKindDefinition updatedAppKind)
        {

            if (UpdateOpenVerbForKind(onEntityOpenDelegate, originalAppKind.Kind, originalAppKind.AppId) == true)
            {

                var originalappKind = AppEntityKindDefinitions.FirstOrDefault(t => t.Kind == originalAppKind.Kind && t.AppId == originalAppKind.AppId);

                if (originalappKind == null)
                    return false;

                AppEntityKindDefinitions.Remove(originalappKind);

                AppEntityKindDefinitions.Add(updatedAppKind);

                if (OnEntityKindAdded != null)
                    OnEntityKindAdded(this, new OnEntityKindAddedEventArgs(updatedAppKind.Kind, (System.Windows.DataTemplate)updatedAppKind.Template));

                Log.Info("Added new Entity Open Provider, Id: \"" + updatedAppKind.AppTitle + "\", for entity kind: \"" + updatedAppKind.Kind + "\"");

                return true;
            }

            return false;

        }

        public string GetAppEntityKindDiplayName(string entityKind)
        {
            // Matches on kind alone, so when several apps define one kind, the first registered
            // name wins.
            var _kind = AppEntityKindDefinitions.Where(k => k.Kind == entityKind).FirstOrDefault<AppEntityKindDefinition>();
            if (_kind == null)
                return "Unknown entity";

            return _kind.DisplayNameSingular;
        }

        public System.Windows.Media.ImageSource GetAppEntityKindThumbnail(string entityKind)
        {
            var _kind = AppEntityKindDefinitions.Where(k => k.Kind == entityKind).FirstOrDefault<AppEntityKindDefinition>();
            if(_kind != null)
            {
                if(_kind.DefaultThumbnail != null)
                    return (System.Windows.Media.ImageSource)_kind.DefaultThumbnail;
            }

            // Any unknown kind, or a kind without a thumbnail, gets a new bitmap of the packaged
            // default image on each call.
            return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Default-Unknown-Document.png"));
        }

        public void OpenEntity(IEntity item)
        {
            bool bHandled = false;

            // Takes the first provider for the kind in registration order, whichever app
            // registered it.
            var prov = Providers.Where<EntityOpenProvider>(p => p.Kind == item.Kind).FirstOrDefault<EntityOpenProvider>();
            if (prov != null)
            {
                // Guid.Empty marks a provider registered by the frame itself, which needs no
                // matching app.
                if (prov.AppId == Guid.Empty) // internal app
                {
                    prov.Callback(item);
                    bHandled = true;

                    return;
                }

                // A provider whose app is not in Apps falls through to the message, as does a kind
                // with no provider.
                var app = Apps.Where(a => a.Id == prov.AppId).FirstOrDefault<Plugins.ICallavioApp>();

                if (app != null)
                {
                    prov.Callback(item);
                    bHandled = true;

                    return;
                }

            }

            if (!bHandled)
            {
                // This frame does not know how to display the entity
                ShowCannotOpen();
            }


        }

        // Kept apart, so that opening an entity needs WPF only when the message is shown.
        private static void ShowCannotOpen() => System.Windows.MessageBox.Show("Can't open given entity.", "Callavio Universe");

        /// <summary>
        /// Used by core services to route notification to proper app
        /// </summary>
        /// <param name="notificationAppId"></param>
        internal void ProcessGenericNotification(string notificationAppId)
        {
            // Lowercasing both sides makes the id match case-insensitive; with no match, the
            // notification is dropped.
            var inst = Apps.Where(a => a.Id.ToString().ToLowerInvariant() == notificationAppId.ToLowerInvariant()).FirstOrDefault<Plugins.ICallavioApp>();

            if (inst != null)
            {
                inst.ProcessGenericNotification();
            }
        }

        internal async Task<List<Tuple<Plugins.ICallavioApp, string>>> GetConfiguredApps()
        {
            List<Tuple<Plugins.ICallavioApp, string>> configuredApps = new();

            // ToList takes a snapshot, so apps added while the loop awaits are not enumerated and
            // cannot break it. The lookups run one after another.
            foreach (var app in Instance.Apps.Where(a => a.IsAdded).ToList())
            {
                string appid = app.Id.ToString().ToLowerInvariant();
                var result = await ZALVIRIO.Configuration.Settings.ConfigurationManager.TryGetAppSettings(appid);
                // An app is listed only when the lookup succeeds, returns settings, and those
                // settings hold a non-empty AppUserId.
                if(result.Item1 == true)
                {
                    if(result.Item2 != null)
                    {
                        string appuserid = result.Item2.AppUserId;
                        if (!string.IsNullOrEmpty(appuserid))
                        {
                            configuredApps.Add(new Tuple<Plugins.ICallavioApp, string>(app, appuserid));
                        }
                    }
                }
            }

            return configuredApps;
        }
        internal void Shutdown()
        {
            if (Instance == null) return;
            // Calls each app's Shutdown in list order; an exception from one stops the loop, and
            // the remaining apps get no signal.
            foreach (Plugins.ICallavioApp app in Instance.Apps)
            {
                app.Shutdown();
                Log.Info("AppsManager: Stop signal sent to: \"" + app.Title + "\"");
            }

            Log.Info("AppsManager: Stop signal sent to all running apps.");
        }

        /// <summary>
        /// Only builds the account object: it is not added to the app's accounts or saved, and the
        /// password is stored as given.
        /// </summary>
        public ZALVIRIO.Configuration.Settings.IAppAccount CreateAppAccount(string accountId, string accountTitle, Plugins.ICallavioApp app, string email, string secret, string token, string userId, string userTitle, string userPassword, Semantic.EntityRef uidOwner, Semantic.EntityRef uidChanger, System.DateTime TLBirth, System.DateTime TLDeath)
        {
            var _appAccount = new ZALVIRIO.Configuration.Settings.AppAccount()
            {
                AccountId = accountId,
                AccountTitle = accountTitle,
                App = app,
                Email = email,
                Secret = secret,
                Token = token,
                UserId = userId,
                UserTitle = userTitle,
                UserPassword = userPassword,
                UIdOwner = uidOwner,
                UIdChanger = uidChanger,
                TLBirth = TLBirth,
                TLDeath = TLDeath
            };

            return _appAccount;
        }

        public IAppButtonInfo CreateAppButtonInfo(string IconGeometryPath, string Tooltip)
        {
            var _btnInfo = new AppButtonInfo();
            _btnInfo.IconPathGeomeryString = IconGeometryPath;
            _btnInfo.Tooltip = Tooltip;
            
            return _btnInfo;
        }

        public async Task<ZALVIRIO.Configuration.Settings.IAppSettings> GetAppSettings(Plugins.ICallavioApp app)
        {
            // Guid.ToString gives lowercase text, so this key matches the one GetConfiguredApps
            // builds with ToLowerInvariant.
            var result = await ZALVIRIO.Configuration.Settings.ConfigurationManager.TryGetAppSettings(app.Id.ToString());
            if(result.Item1 == true)
            {
                if (result.Item2 != null)
                    return result.Item2;
            }

            // Null covers both a failed lookup and missing settings, so callers cannot tell them
            // apart.
            return null;

        }

        public async Task<bool> TrySaveAppSettings(ZALVIRIO.Configuration.Settings.IAppSettings settings)
        {
            bool _result = await ZALVIRIO.Configuration.Settings.ConfigurationManager.TrySaveAppSettings(settings);
            return _result;
        }

        /// <summary>
        /// No duplicate check: an app added twice is shut down twice, and its accounts appear twice
        /// in Accounts.
        /// </summary>
        public void RegisterApp(Plugins.ICallavioApp app)
        {
            Apps.Add(app);
        }
    }

    /// <summary>
    /// Holds one open callback for one kind; OpenEntity treats an AppId of Guid.Empty as a provider
    /// the frame registered itself.
    /// </summary>
    public class EntityOpenProvider
    {
        public OnEntityOpen Callback { get; set; }
        public string Kind { get; set; }
        public Guid AppId { get; set; }
    }

    /// <summary>
    /// Carries the kind and its display template to OnEntityKindAdded listeners, for both new and
    /// updated kinds.
    /// </summary>
    public class OnEntityKindAddedEventArgs : EventArgs
    {
        public string EntityKind { get; internal set; }
        public System.Windows.DataTemplate Template { get; internal set; }
        public OnEntityKindAddedEventArgs(string entityKind, System.Windows.DataTemplate template)
        {
            EntityKind = entityKind;
            Template = template;
        }
    }
}
