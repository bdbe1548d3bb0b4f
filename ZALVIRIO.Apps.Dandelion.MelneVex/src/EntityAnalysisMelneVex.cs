/*
 * Connects the Callavio host to the Dandelion text API as a single-account app. OnConnection takes
 * the host's app manager and system information model, and Initialize loads settings, registers
 * the app, builds its button and local entity store, and hooks startup and network events. Signing
 * in posts a sample text with the account token; an OK response marks the app signed in and starts
 * a DandelionEntityExtractionProcessor on the semantic pipeline. Losing the network signs out and
 * shuts the processor down. TryEnrich and TryFindEntities wrap the extraction and lookup
 * endpoints, gate each call on app state and map each outcome to an ApiCallStatusCodes value.
 */
using LanguageDetection;
using RestSharp;
using System.Net;
using System.Reflection;
using System.Windows;
using ZALVIRIO.Apps.Dandelion.Processor;
using ZALVIRIO.Apps.Dandelion.Schemas;
using Entity = ZALVIRIO.Apps.Dandelion.Schemas.Entity;
using ZALVIRIO.Apps.Dandelion.Store;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;

namespace ZALVIRIO.Apps.Dandelion
{
    public class EntityAnalysisMelneVex : BasePropertyChanged, ICallavioApp, SAL.Flatbed.IPlugin
    {
        /// <summary>
        /// Set in Initialize, so other classes in the assembly can reach the running app once the
        /// host has connected it.
        /// </summary>
        internal static EntityAnalysisMelneVex Instance;

        // The service's address is a setting of the app; without one it is Dandelion's own.
        private Uri _baseDandelionUrl =>
            new Uri(_settings?.Settings != null && _settings.Settings.TryGetValue(DandelionConstants.Settings.BaseUrl, out var url) && url is string address
                ? address : "https://api.dandelion.eu");
        /// <summary>
        /// Holds the accounts list and the key/value settings read by the URL, the processor switch
        /// and ExtractionConfidence; ShowAddDialog fills it and SaveSettings persists it.
        /// </summary>
        internal IAppSettings _settings;

        /// <summary>
        /// Source of the semantic pipeline given to the processor, of the project-space loaded
        /// event that starts sign-in, and of data for the local store.
        /// </summary>
        internal ISystemInformationModel _SIM;
        /// <summary>
        /// Raised with true by TryCheckAccessToken on a successful check and with false by each
        /// failed TrySignIn path.
        /// </summary>
        public event SignInStatusChangedEventHandler? SignInStatusChanged;
        /// <summary>
        /// Token of the first account, or an empty string when there is no account; the app keeps
        /// at most one account, so first is the only one.
        /// </summary>
        public string DandelionToken {
            get {
                if (Accounts != null) {
                    var account = Accounts.FirstOrDefault();
                    if (account != null) return account.Token;
                }
                return string.Empty;
            }
            // With an empty accounts list the assigned value is dropped.
            set {
                var account = Accounts.FirstOrDefault();
                if(account != null) account.Token =  value;
            }
        }
        /// <summary>
        /// Same rules as DandelionToken, applied to the first account's secret.
        /// </summary>
        public string DandelionSecret {
            get {
                if (Accounts != null) {
                    var account = Accounts.FirstOrDefault();
                    if(account != null) return account.Secret;
                }
                return string.Empty;
            }
            set {
                var account = Accounts.FirstOrDefault();
                if (account != null) account.Secret =  value;
            }
        }

        /// <summary>
        /// Builds a client lazily so the dialog can check credentials before any sign-in has
        /// created one.
        /// </summary>
        public bool ShowAddDialog() {
            if (textapi == null) {
                textapi = new RestClient(_baseDandelionUrl);
            }

            var addAccountDialog = new AddDandelionAppAccountDialog(textapi);
            addAccountDialog.ShowDialog();
            // Only a confirmed dialog changes state; on cancel the method just reports whether an
            // account was already there.
            if (addAccountDialog.DialogResult.GetValueOrDefault()) {
                // The app version and user id go into the settings, so they are saved along with
                // the account.
                _settings.Version = Version;
                _settings.AppUserId = addAccountDialog.AppUserId;
                var account = _appManager.CreateAppAccount(Id.ToString(), Title, this, addAccountDialog.Email, addAccountDialog.Secret,
                        addAccountDialog.Token, addAccountDialog.AppUserId, addAccountDialog.UserTitle, addAccountDialog.UserPassword,
                        CurrentModelContext.UID, CurrentModelContext.UID, DateTime.UtcNow, DateTime.MaxValue);
                // The list is replaced, not appended to, which keeps the single-account rule of
                // AreMultipleAccountsAllowed.
                _settings.Accounts = new List<IAppAccount>();
                _settings.Accounts.Add(account);
                _appPane = new AppPane(Accounts.FirstOrDefault());
                // Neither the save nor the sign-in is awaited, so Added fires and the method
                // returns before either has finished.
                SaveSettings();
                TrySignInAsync();
                Added?.Invoke(account, new AccountAddedEventArgs() {IsAdded = true, Account = account});
            }
            // True after a confirmed dialog, because Accounts now holds the new account.
            return IsAdded;

        }

        /// <summary>
        /// Returns false at once when no account exists, so no client is built and no status event
        /// is raised.
        /// </summary>
        public Task<bool> TrySignInAsync() {
            if (!IsAdded) return Task.FromResult(ReturnFalse());
            return TrySignIn(DandelionToken, DandelionToken);
        }

        /// <summary>
        /// The client is rebuilt on every attempt, so a changed base URL setting takes effect at
        /// the next sign-in.
        /// </summary>
        private async Task<bool> TrySignIn(string finchForTextToken, string finchForTextSecret) {
            try {
                if (IsAdded) {
                    if (NetworkStatus.IsAvailable) {

                        textapi = new RestClient(_baseDandelionUrl);

                        // Success has already set IsSignedIn inside the check, which
                        // ChangeProcessorState relies on once the processor exists.
                        var textres = await TryCheckAccessToken();
                        if (textres) {
                            Log.Info("Dandelion MelneVex signed in");
                            InitProcessor();
                            Log.Info("Dandelion MelneVex sent command to initialize entity extraction processor");
                            return true;
                        }

                        Log.Info("Dandelion MelneVex: Failed to sign in");
                    } 
                }
            }
            catch (Exception ex) {
                // Any failure during the check, such as a bad address in the base URL setting, is
                // shown to the user and then handled like a rejected token.
                MessageBox.Show("Failed to Sign In: \n\n"+ex.Message);
            }
            // Reached when the app has no account, the network is down, the token is rejected or
            // an exception occurred; listeners are told the app is signed out.
            SignInStatusChanged?.Invoke(this, new SignInStatusChangedEventArgs(){IsSignedIn = false});
            Changed(nameof(Status));
            return false;

        }

        /// <summary>
        /// Checks the token by posting a fixed English sentence to the extraction endpoint; only an
        /// HTTP 200 answer counts as valid, and any other status returns false without raising an
        /// event.
        /// </summary>
        private async Task<bool> TryCheckAccessToken() {

            var testRequestReq = new RestRequest(DandelionConstants.ExtractEntities, Method.Post);
            testRequestReq.AddQueryParameter("lang", "en");
            testRequestReq.AddQueryParameter("text", "The doctor says an apple is better than an orange");
            testRequestReq.AddQueryParameter("include", "types,abstract,categories,lod");
             testRequestReq.AddQueryParameter("token", DandelionToken);
            var res = await textapi.ExecuteAsync(testRequestReq);
            if (res.StatusCode == HttpStatusCode.OK) {
                IsSignedIn = true;

                SignInStatusChanged?.Invoke(this, new SignInStatusChangedEventArgs() {IsSignedIn = true});
                Changed(nameof(Status));
                return true;
            }

            return false;
        }

        private bool ReturnFalse() => false;

        internal async Task<bool> SaveSettings() {
            
            // Returns the app manager's result, so callers that await it learn whether the
            // settings were stored.
            return await _appManager.TrySaveAppSettings(_settings);
        }

        /// <summary>
        /// Reads and writes straight through to the settings object, so every account check in the
        /// class depends on _settings having been set by Initialize.
        /// </summary>
        public List<IAppAccount> Accounts {
            get { return _settings.Accounts; }
            set { _settings.Accounts = value; }
        }

        public IAppButtonInfo AppButtonInfo => _appButtonInfo;

        public bool AreMultipleAccountsAllowed => false;

        /// <summary>
        /// Fixed identity of the app; ShowAddDialog passes it as text to CreateAppAccount to tie
        /// the account to this app.
        /// </summary>
        public Guid Id => Guid.Parse("A99A5970-F38C-41DF-BA6E-843E9142DDAF");

        /// <summary>
        /// An app counts as added when the settings hold at least one account; a null list counts
        /// as not added.
        /// </summary>
        public bool IsAdded {
            get {
                if (Accounts == null) return false;
                return Accounts.Any();
            }
        }

        public bool IsDataImportSupported => true;

        bool _IsSignedIn;

        public bool IsSignedIn {
            get { return _IsSignedIn; }
            set {
                if (value != _IsSignedIn) {
                    _IsSignedIn = value;
                    SetProperty(value, ref _IsSignedIn);
                    
                }
            }
        }

        /// <summary>
        /// Company name from the executing assembly's AssemblyCompanyAttribute, or an empty string
        /// when the attribute is absent.
        /// </summary>
        public string Publisher {
            get {
                Assembly assembly = Assembly.GetExecutingAssembly();
                if (Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute)) is AssemblyCompanyAttribute attribute) {
                    var title = attribute.Company;
                    return title;
                }
                return string.Empty;
            }
        }

        string _Status;

        /// <summary>
        /// The getter is derived from IsAdded and IsSignedIn: for example, with one account and no
        /// successful check it yields "Not Signed In".
        /// </summary>
        public string Status {
            get {
                if (IsAdded) {
                    if (IsSignedIn) {
                        return "Signed In";
                    }

                    return "Not Signed In";
                }
                else {
                    return "Not added";
                }
            }
            set {
                if (value != _Status) {
                    _Status = value;
                    SetProperty(value, ref _Status);
                    
                }
            }
        }

        public LocalDandelionEntityStore Store {
            get { return dandelionEntityStore; }
        }

        public string Title => "Dandelion";

        /// <summary>
        /// Stored into the settings by ShowAddDialog when an account is added.
        /// </summary>
        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        AppPaneBase? _appPane;
        private bool _IsInitialized;
        private IAppButtonInfo _appButtonInfo;
        private IAppManager _appManager;
        private DandelionEntityExtractionProcessor processor;

        public event AppAccountAddedEventHandler? Added;
        /// <summary>
        /// True only when an account existed at Initialize; it decides whether sign-in starts after
        /// all project spaces are loaded.
        /// </summary>
        bool _isAccountConfigured;
        LocalDandelionEntityStore dandelionEntityStore;

        /// <summary>
        /// The same pane is returned for any account, since at most one account exists.
        /// </summary>
        public AppPaneBase? GetAppPane(IAppAccount account) {
            return _appPane;
        }

        public void ProcessGenericNotification() {
           
        }

        /// <summary>
        /// The dialog receives this app so it can read and change its settings.
        /// </summary>
        public void ShowSettingsDialog() {
            var settDialog = new EntityAnalysisSettingsDialog(this);
            settDialog.ShowDialog();
        }

        public bool TryRemove() {
            if (!IsAdded) return false;
            return false;
        }

        /// <summary>
        /// A processor that handles entity extraction requests from Semantic Pipeline
        /// </summary>
        public DandelionEntityExtractionProcessor Processor {
            get => processor;
            set => processor = value;
        }

        private LanguageDetector detector = new LanguageDetector();
        private RestClient? textapi;
        /// <summary>
        /// Worked case for the checks below: a 1,500,000-character text is cut to its first
        /// 1,048,576 characters when truncation is allowed, and refused with RequestTooLarge
        /// otherwise.
        /// </summary>
        private const int MaxLength = 1048576; //text length is restricted to 2^20 = 1048576

        /// <summary>
        /// Step order matters: settings and SIM are stored first because the account check, the
        /// local store and the event handlers all read them.
        /// </summary>
        private void Initialize(IAppSettings settings, ISystemInformationModel sim, IAppManager appManager) {
            _settings = settings;
            _SIM = sim;
            Instance = this;

            // Detection is limited to English and Russian; TryFindEntities maps these two codes to
            // the API's language codes.
            detector.AddLanguages("eng", "rus");

            // An account restored from saved settings gets its back-reference to this app and its
            // pane here; sign-in itself waits for the project-space event.
            if (Accounts != null && Accounts.Count > 0) {
                var account = Accounts.FirstOrDefault();
                account.App = this;
                _appPane = new AppPane(Accounts.FirstOrDefault());
                _isAccountConfigured = true;
            }

            _appManager = appManager;

            RegisterWithAppManager();

            _appButtonInfo = appManager.CreateAppButtonInfo(
                "M2.9719849,19.926018C4.6129761,19.926018 5.9429932,21.258017 5.9429932,22.898001 5.9429932,24.538992 4.6129761,25.869007 2.9719849,25.869007 1.3300171,25.869007 0,24.538992 0,22.898001 0,21.258017 1.3300171,19.926018 2.9719849,19.926018z M27.286011,19.78701C29.890015,19.78701 32,21.896017 32,24.49999 32,27.103992 29.890015,29.213001 27.286011,29.213001 24.682983,29.213001 22.572998,27.103992 22.572998,24.49999 22.572998,21.896017 24.682983,19.78701 27.286011,19.78701z M8.5289917,19.236992L8.9539795,19.956993 6.6109619,21.334005 6.1870117,20.612999z M18.159973,19.008995L22.322998,21.383017 21.542969,22.752005 17.382019,20.379021z M13.28302,13.305994C15.539001,13.305994 17.369019,15.137017 17.369019,17.395012 17.369019,19.650017 15.539001,21.480001 13.28302,21.480001 11.026978,21.480001 9.1959839,19.650017 9.1959839,17.395012 9.1959839,15.137017 11.026978,13.305994 13.28302,13.305994z M12.562988,9.1030235L14.002991,9.1030235 14.002991,12.656001 12.562988,12.656001z M13.28302,0C15.539001,3.6856363E-08 17.369019,1.8300163 17.369019,4.0880112 17.369019,6.3440222 15.539001,8.1740083 13.28302,8.1740083 11.026978,8.1740083 9.1959839,6.3440222 9.1959839,4.0880112 9.1959839,1.8300163 11.026978,3.6856363E-08 13.28302,0z",
                "Show/Hide Dandelion pane");

            if (settings == null || sim == null) {
                throw new MissingFieldException("Either Settings or System Information Model haven't been passed to this application. ");
            }

            // The store is given the SIM stored above.
            dandelionEntityStore = new LocalDandelionEntityStore(this, _SIM);
            Log.Info("Dandelion's Local App Space has been initialized");

            // Sign-in is deferred until every project space has loaded, and only for an account
            // present at startup.
            _SIM.OnAllProjectSpacesLoaded += (object? o, EventArgs e) => {
                if (_isAccountConfigured) {
                    Log.Info("Dandelion for Text MelneVex is ready to sign in");
                    TrySignInAsync();
                }
            };
            // From here on, network changes sign the app in or out while an account exists.
            NetworkStatus.AvailabilityChanged += NetworkStatus_AvailabilityChanged;
           
            _IsInitialized = true;
        }

        /// <summary>
        /// Ignored while no account exists; a returning network triggers a sign-in and a lost
        /// network a sign-out.
        /// </summary>
        private void NetworkStatus_AvailabilityChanged(object sender, NetworkStatusChangedArgs e) {
            if (IsAdded) {
                if (e.IsAvailable) {
                    TrySignIn(DandelionToken, DandelionSecret);
                }
                else if (!e.IsAvailable) {
                    TrySignOut();
                }
            }
        }

        /// <summary>
        /// Does nothing unless signed in; otherwise it shuts the processor down and drops it, so a
        /// later sign-in builds a new one.
        /// </summary>
        private void TrySignOut() {
            if (!IsSignedIn) return;
           
            if (processor != null) {
                processor.Shutdown();
                processor = null;
            }
            IsSignedIn = false;
            Status = "signed out";

        }

        /// <summary>
        /// The processor needs Host and CallavioHost assigned before Initialize is called with the
        /// semantic pipeline.
        /// </summary>
        private void InitProcessor() {
            // A sign-in while signed in replaces the processor, so the one before it is shut down.
            processor?.Shutdown();
            // The processor is fed from the SIM's semantic pipeline.
            processor = new DandelionEntityExtractionProcessor();
            processor.Host = Host;
            processor.CallavioHost = CallavioHost;
            processor.Initialize(_SIM.SemanticPipelineProcessor);
        }

        /// <summary>
        /// Applies the automatic-extraction setting to the running processor: true starts it only
        /// when its status is "Stopped", false stops it unless already stopped; a missing setting
        /// leaves it unchanged.
        /// </summary>
        internal void ChangeProcessorState() {
            if (!IsSignedIn) return;
            if (_settings.Settings.ContainsKey(DandelionConstants.Settings.EnableAutomaticEntityExtraction)) {
                // The stored value is unboxed directly, so the setting must hold a bool.
                bool state = (bool)_settings.Settings[DandelionConstants.Settings.EnableAutomaticEntityExtraction];
                if (state) {
                    if (processor.Status == "Stopped") {
                        processor.Start();
                    } 
                }
                else {
                    if (processor.Status != "Stopped") {
                        processor.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Minimum confidence from the settings, with 0.6 used when the key is absent; the stored
        /// value must be a boxed double.
        /// </summary>
        public double ExtractionConfidence {
            get {
                if (_settings.Settings.ContainsKey(DandelionConstants.Settings.ExtractionConfidence)) {
                    return (double)_settings.Settings[DandelionConstants.Settings.ExtractionConfidence];
                }
                return 0.6;
            }
        }

        private void RegisterWithAppManager() {
            _appManager.RegisterApp(this);
        }

        void OpenFichPersonEntity(IEntity entity) {
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one decides the status code: account,
        /// sign-in, network, client, then length. Result is set only when the status is OK.
        /// </summary>
        internal async Task<ApiCallResult<EnrichResult>> TryEnrich(IEntity sourceEntity, string textToEnrich, bool truncate) {
            var result = new ApiCallResult<EnrichResult>();

            if (!IsAdded) {
                result.StatusCode = ApiCallStatusCodes.AppNotAdded;
                return result;
            }

            if (!IsSignedIn) {
                result.StatusCode = ApiCallStatusCodes.AppNotSignedIn;
                return result;
            }

            if (!NetworkStatus.IsAvailable) {
                result.StatusCode = ApiCallStatusCodes.NetworkUnavailable;
                return result;
            }

            if (textapi == null) {
                result.StatusCode = ApiCallStatusCodes.ClientNotCreated;
                return result;
            }

            if (textToEnrich.Length >= MaxLength) {
                if (!truncate) {
                    result.StatusCode = ApiCallStatusCodes.RequestTooLarge;
                    return result;
                }
                else {
                    textToEnrich = textToEnrich[0..MaxLength];
                }
            }

            var enrichReq = new RestRequest(DandelionConstants.ExtractEntities, Method.Post);

            // Text, include list and token are sent as request parameters of the POST.
            enrichReq.AddParameter("text", textToEnrich);
            enrichReq.AddParameter("include",
                    "id,title,uri,label,confidence,spot,types,categories,abstract,lod,alternateLabels,image");
            enrichReq.AddParameter("token", DandelionToken);

            var enrichRes = await textapi.ExecuteAsync<EnrichResult>(enrichReq);
            // A timed-out or aborted request is not reported as Error, so it reaches the status
            // checks below and, lacking a 200 code, ends as UnknownError.
            if (enrichRes.ResponseStatus == ResponseStatus.Error) {
                result.StatusCode = ApiCallStatusCodes.NetworkTransportError;
                return result;
            }

            if (enrichRes.StatusCode == HttpStatusCode.RequestEntityTooLarge) {
                result.StatusCode = ApiCallStatusCodes.RequestTooLarge;
                return result;
            }

            if (enrichRes.StatusCode == HttpStatusCode.OK) {
                var enrichSummaries = enrichRes.Data;
                // A 200 answer whose body did not deserialize into EnrichResult is reported as
                // EmptyData.
                if (enrichSummaries == null) {
                    result.StatusCode = ApiCallStatusCodes.EmptyData;
                    return result;
                }

                result.Result = enrichSummaries;
                result.StatusCode = ApiCallStatusCodes.OK;
                return result;
            }

            result.StatusCode = ApiCallStatusCodes.UnknownError;
            return result;
        }

        /// <summary>
        /// Same gate order and status mapping as TryEnrich, but against the find endpoint,
        /// returning the entities list of the response; truncation is on by default.
        /// </summary>
        internal async Task<ApiCallResult<List<Entity>>> TryFindEntities(string textToFind, bool truncate = true) {
            var result = new ApiCallResult<List<Entity>>();

            if (!IsAdded) {
                result.StatusCode = ApiCallStatusCodes.AppNotAdded;
                return result;
            }

            if (!IsSignedIn) {
                result.StatusCode = ApiCallStatusCodes.AppNotSignedIn;
                return result;
            }

            if (!NetworkStatus.IsAvailable) {
                result.StatusCode = ApiCallStatusCodes.NetworkUnavailable;
                return result;
            }

            if (textapi == null) {
                result.StatusCode = ApiCallStatusCodes.ClientNotCreated;
                return result;
            }

            if (textToFind.Length >= MaxLength) {
                if (!truncate) {
                    result.StatusCode = ApiCallStatusCodes.RequestTooLarge;
                    return result;
                }
                else {
                    textToFind = textToFind[0..MaxLength];
                }
            }

            var textFindReq = new RestRequest(DandelionConstants.FindEntities, Method.Post);
            textFindReq.AddParameter("text", textToFind);
            // Any detected code other than "eng" or "rus" falls back to English, so for example
            // "rus" is sent as "ru" and anything else as "en".
            var detectedLanguage = detector.Detect(textToFind);


            detectedLanguage = detectedLanguage switch {
                "eng" => "en",
                "rus" => "ru",
                _ => "en"
            };

            textFindReq.AddQueryParameter("lang", detectedLanguage);
            textFindReq.AddParameter("include",
                    "types,categories,abstract,image,lod,alternate_labels");

            textFindReq.AddParameter("token", DandelionToken);
            // Caps the number of entities the API returns at 50.
            textFindReq.AddParameter("limit", 50);

            var enrichRes = await textapi.ExecuteAsync<FindEntitiesResult>(textFindReq);
            if (enrichRes.ResponseStatus == ResponseStatus.Error) {
                result.StatusCode = ApiCallStatusCodes.NetworkTransportError;
                return result;
            }

            if (enrichRes.StatusCode == HttpStatusCode.RequestEntityTooLarge) {
                result.StatusCode = ApiCallStatusCodes.RequestTooLarge;
                return result;
            }

            if (enrichRes.StatusCode == HttpStatusCode.OK) {
                var response = enrichRes.Data;
                if (response == null) {
                    result.StatusCode = ApiCallStatusCodes.EmptyData;
                    return result;
                }

                // Result holds only the entities list of the response; other fields of
                // FindEntitiesResult are discarded.
                result.Result = response.entities;
                result.StatusCode = ApiCallStatusCodes.OK;
                return result;
            }

            result.StatusCode = ApiCallStatusCodes.UnknownError;
            return result;
        }
        /// <summary>
        /// Entities whose kind resolves to "owl:Thing" are returned with only their types applied,
        /// so callers get no title, id, image or links for them.
        /// </summary>
        internal async Task<DandelionEntity> TryGetDandelionEntity(Entity entity) {
            var de = new DandelionEntity(entity.types);
            if (de.ZetaKind == "owl:Thing") return de;
            if (!string.IsNullOrEmpty(entity.title))
                de.Title = entity.title;
            de.Id = entity.id;
            // Only a non-empty thumbnail is kept as an image URL.
            if (entity.image != null) {
                if (!string.IsNullOrEmpty(entity.image.thumbnail))
                    de.ImageUrls.Add(entity.image.thumbnail);
            }

            de.Description = entity.@abstract;
            // DBpedia and Wikipedia links are added when present, and the whole lod object is kept
            // as well.
            if (entity.lod != null) {
                if (!string.IsNullOrEmpty(entity.lod.dbpedia))
                    de.RelatedResourcesUrls.Add(entity.lod.dbpedia);
                if (!string.IsNullOrEmpty(entity.lod.wikipedia))
                    de.RelatedResourcesUrls.Add(entity.lod.wikipedia);

                de.Lod = entity.lod;
            }

            return de;
        }
        /// <summary>
        /// Same mapping as the Entity overload, with the annotation's confidence copied as well for
        /// non-"owl:Thing" kinds.
        /// </summary>
        internal async Task<DandelionEntity> TryGetDandelionEntity(Annotation annotation) {
            var de = new DandelionEntity(annotation.types);
            if (de.ZetaKind == "owl:Thing") return de;

            de.Confidence = annotation.confidence;

            if (!string.IsNullOrEmpty(annotation.title))
                de.Title = annotation.title;
            de.Id = annotation.id;
            if (annotation.image != null && !string.IsNullOrEmpty(annotation.image.thumbnail))
                        de.ImageUrls.Add(annotation.image.thumbnail);
            de.Description = annotation.@abstract;
            if (annotation.lod != null) {
                if (!string.IsNullOrEmpty(annotation.lod.dbpedia))
                    de.RelatedResourcesUrls.Add(annotation.lod.dbpedia);
                if (!string.IsNullOrEmpty(annotation.lod.wikipedia))
                    de.RelatedResourcesUrls.Add(annotation.lod.wikipedia);

                de.Lod = annotation.lod;
            }

            return de;
        }

        /// <summary>
        /// Set by the plugin host before OnConnection; InitProcessor hands it to each new
        /// processor.
        /// </summary>
        public SAL.Flatbed.IHost? Host { get; set; }

        /// <summary>
        /// Cast from Host in OnConnection and passed to each new processor.
        /// </summary>
        internal ICallavioHost? CallavioHost;

        public IAppSettings GetCurrentAppSettings() => _settings;

        public void Shutdown() {
        }
        
        public object Invoke(string message, params object[] args) {
           return null;
        }

        /// <summary>
        /// Throws when no host is set or when the host does not implement ICallavioHost.
        /// </summary>
        public bool OnConnection(SAL.Flatbed.ConnectMode mode) {
            if (Host == null) throw new NotImplementedException("Host is not available");
            
            // The host must implement ICallavioHost. Any other host makes the connection fail with
            // an exception.
            CallavioHost = Host as ICallavioHost;
           
            if (CallavioHost == null) throw new PlatformNotSupportedException("This build of Callavio Universe platform is not supported. Host doesn't implement ZALVIRIO.Plugins.ICallavioHost interface");
            
            // Blocks on the app manager's task so settings exist before Initialize runs.
            var settings = CallavioHost.AppManager.GetAppSettings(this).Result;
            Initialize(settings, CallavioHost.SIM, CallavioHost.AppManager);
            return true;
        }

        public bool OnDisconnection(SAL.Flatbed.DisconnectMode mode) {
            Shutdown();
            return true;
        }
    }
}
