/*
 * Plugs a DeepPavlov entity-extraction service into the host as an app. The host calls
 * OnConnection, which pulls settings and the system model from the host and runs Initialize to
 * register the app, restore a saved account and hook project-load and network events. Sign-in
 * builds a REST client on the account's Secret, which serves as the service base URL, and proves
 * access by posting a sample sentence; success marks the app signed in and starts a fresh
 * extraction processor. Network loss signs out and shuts the processor down. TryEnrich and
 * TryFindEntities post text behind a shared chain of guards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using SAL.Flatbed;
using LanguageDetection;
using System.Net;
using RestSharp;
using ZALVIRIO.Plugins;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Apps.DeepPavlov.Processor;
using ZALVIRIO.Apps.DeepPavlov.Schemas;
using ZALVIRIO.Apps.DeepPavlov.Store;
using Entity = ZALVIRIO.Apps.DeepPavlov.Schemas.Entity;

namespace ZALVIRIO.Apps.DeepPavlov
{
    public class DeepPavlovEntityExtractionMelneVex : BasePropertyChanged, ICallavioApp, IPlugin
    {
        /// <summary>
        /// Initialize restricts the detector to English and Russian profiles.
        /// </summary>
        LanguageDetector detector = new LanguageDetector();

        /// <summary>
        /// Static handle to the instance, set when Initialize runs.
        /// </summary>
        internal static DeepPavlovEntityExtractionMelneVex Instance;
        internal IAppSettings _settings;
        internal ISystemInformationModel _SIM;
        bool _IsInitialized;

        #region App Info

        public event SignInStatusChangedEventHandler SignInStatusChanged;

        /// <summary>
        /// Token of the first account; empty when the list is null or has no account. The setter
        /// writes only when an account exists and expects the Accounts list itself to be present.
        /// </summary>
        public string DeepPavlovToken
        {
            get
            {
                if (Accounts != null)
                {
                    var account = Accounts.FirstOrDefault();
                    if (account != null)
                        return account.Token;
                    else
                        return string.Empty;
                }
                else
                    return string.Empty;
            }
            set
            {
                var account = Accounts.FirstOrDefault();
                if (account != null)
                    account.Token = value;
            }
        }

        /// <summary>
        /// Secret of the first account, which the sign-in path parses as the service base URL, so
        /// it must be an absolute URI; empty when there is no account.
        /// </summary>
        public string DeepPavlovSecret
        {
            get
            {
                if (Accounts != null)
                {
                    var account = Accounts.FirstOrDefault();
                    if (account != null)
                        return account.Secret;
                    else
                        return string.Empty;
                }
                else
                    return string.Empty;
            }
            set
            {
                var account = Accounts.FirstOrDefault();
                if (account != null)
                    account.Secret = value;
            }
        }

        #endregion

        #region IDataImportSupport Implementation

        /// <summary>
        /// On OK, replaces the account list with one new account, builds the pane and REST client
        /// from the dialog's Secret, saves settings and starts sign-in without waiting for it, so
        /// Added fires before sign-in completes. The return value is IsAdded, so cancelling still
        /// returns true when an account already existed.
        /// </summary>
        public bool ShowAddDialog()
        {
            var ad = new AddDeepPavlovAppAccountDialog();
            ad.ShowDialog();
            if (ad.DialogResult.GetValueOrDefault())
            {                
                _settings.Version = Version;
                _settings.AppUserId = ad.AppUserId;
                var account = _appManager.CreateAppAccount(Id.ToString(), this.Title, this, ad.Email, ad.Secret, ad.Token, ad.AppUserId, ad.UserTitle, ad.UserPassword, CurrentModelContext.UID, CurrentModelContext.UID, DateTime.UtcNow, DateTime.MaxValue);
                _settings.Accounts = new List<IAppAccount>();
                _settings.Accounts.Add(account);
                _appPane = new AppPane(Accounts.FirstOrDefault());
                // Throws UriFormatException if the entered Secret is not an absolute URI, before
                // settings are saved.
                _baseDPELUrl = new Uri(account.Secret);
                // Creates a client only when none exists; TrySignIn replaces it anyway with one
                // built on the current base URL.
                if(textapi == null)
                {
                    textapi = new RestClient(_baseDPELUrl);
                }
                // Neither the save nor the sign-in task is awaited, so the dialog method returns
                // while they run.
                SaveSettings();
                TrySignInAsync();
                Added?.Invoke(account, new AccountAddedEventArgs { IsAdded = true, Account = account });
            }
            return IsAdded;
        }

        /// <summary>
        /// Returns a bool task either way; when no account exists it is a completed task of false.
        /// </summary>
        public Task<bool> TrySignInAsync()
        {
            if (!IsAdded)
                return Task.FromResult(ReturnFalse());
            // The secret is passed as the API URI and the token as the second argument.
            return TrySignIn(DeepPavlovSecret, DeepPavlovToken);
        }

        /// <summary>
        /// Resets the base URL from ApiUri, builds a client and probes the service; on success it
        /// also replaces the processor and returns true. Every other outcome, whether no account,
        /// network down, a non-OK probe or any thrown exception (shown in a message box), falls
        /// through to raising SignInStatusChanged with false and a Status change notice, then
        /// returns false.
        /// </summary>
        private async Task<bool> TrySignIn(string ApiUri, string deepPavlovToken)
        {
            try
            {
                if (IsAdded)
                {
                    _baseDPELUrl = new Uri(ApiUri);

                    if (NetworkStatus.IsAvailable)
                    {
                        // A new client is built on every attempt, so a changed Secret takes effect
                        // on the next sign-in.
                        textapi = new RestClient(_baseDPELUrl);
                        var textres = await TryCheckAccessToken();

                        if (textres == true)
                        {

                            Log.Info("DeepPavlov MelneVex signed in");

                            InitProcessor();
                            Log.Info("DeepPavlov MelneVex sent command to initialize entity extraction processor");
                            return true;
                        }
                        Log.Info("DeepPavlov MelneVex: Failed to sign in");
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to Sign In: \n\n" + ex.Message);
            }
            SignInStatusChanged?.Invoke(this, new SignInStatusChangedEventArgs { IsSignedIn = false });
            Changed("Status");
            return false;
        }

        private bool ReturnFalse()
        {
            return false;
        }

        /// <summary>
        /// Posts a fixed sample sentence to the extraction endpoint; only HTTP 200 counts as
        /// access, and this is where IsSignedIn becomes true and the signed-in event is raised. Any
        /// other status returns false without an event, leaving TrySignIn to report the failure.
        /// </summary>
        private async Task<bool> TryCheckAccessToken()
        {
            RestRequest testRequestReq = new RestRequest(DeepPavlovConstants.ExtractEntities, Method.Post);
            testRequestReq.AddJsonBody(new
            {
                text = "The doctor says an apple is better than an orange"
            }, "application/json");

           RestResponse res = await textapi.ExecuteAsync(testRequestReq);

            if (res.StatusCode == HttpStatusCode.OK)
            {   
                IsSignedIn = true;
                SignInStatusChanged?.Invoke(this, new SignInStatusChangedEventArgs { IsSignedIn = true });
                Changed("Status");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the app manager's result of persisting the whole settings object, account list
        /// included.
        /// </summary>
        internal async Task<bool> SaveSettings()
        {
            return await _appManager.TrySaveAppSettings(_settings);
        }

        #endregion

        #region ICallavioApp Implementation

        /// <summary>
        /// Backed directly by the settings object, so Initialize must have set _settings before any
        /// use; IsAdded and the token getters treat a null list as no account.
        /// </summary>
        public List<IAppAccount> Accounts
        {
            get { return _settings.Accounts; }
            set { _settings.Accounts = value; }
        }

        public IAppButtonInfo AppButtonInfo
        {
            get { return _appButtonInfo; }
        }

        /// <summary>
        /// ShowAddDialog matches this by replacing the list with a single account rather than
        /// appending.
        /// </summary>
        public bool AreMultipleAccountsAllowed
        {
            get { return false; }
        }

        /// <summary>
        /// Fixed identifier; ShowAddDialog passes it as a string when creating the account.
        /// </summary>
        public Guid Id
        {
            get { return Guid.Parse("ADF4B0AF-1824-4BCD-9200-5BF181915657"); }
        }

        /// <summary>
        /// True when the settings hold at least one account; it gates sign-in, network handling and
        /// both API calls.
        /// </summary>
        public bool IsAdded
        {
            get
            {
                if (Accounts == null)
                    return false;

                return Accounts.Any();
            }
        }

        public bool IsDataImportSupported
        {
            get { return true; }
        }

        bool _IsSignedIn;
        /// <summary>
        /// Set true by TryCheckAccessToken after a 200 probe and false by TrySignOut.
        /// </summary>
        public bool IsSignedIn
        {
            get { return _IsSignedIn; }
            set
            {
                if (value != _IsSignedIn)
                {
                    _IsSignedIn = value;
                    SetProperty(value, ref _IsSignedIn, "IsSignedIn");
                }
            }
        }

        /// <summary>
        /// Company name from the executing assembly's AssemblyCompany attribute, or empty when the
        /// attribute is absent.
        /// </summary>
        public string Publisher
        {
            get
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                var attr = Attribute.GetCustomAttribute(asm, typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute;
                if (attr != null)
                {
                    var publisher = attr.Company;
                    return publisher;
                }
                else return string.Empty;
            }
        }

        string _Status;
        /// <summary>
        /// The getter derives its text from IsAdded and IsSignedIn alone; for example, an added
        /// account before a successful probe reads "Not Signed In".
        /// </summary>
        public string Status
        {
            get
            {
                if (IsAdded)
                {
                    if (IsSignedIn)
                    {
                        return "Signed In";
                    }
                    else return "Not Signed In";
                }
                else
                {
                    return "Not added";
                }
            }
            set
            {
                if (value != _Status)
                {
                    _Status = value;
                    SetProperty(value, ref _Status, "Status");
                }
            }
        }

        /// <summary>
        /// True only when Initialize found a saved account; it gates the sign-in started after
        /// project spaces load.
        /// </summary>
        bool _isAccountConfigured;
        private AppPaneBase _appPane;
        private IAppButtonInfo _appButtonInfo;
        private IAppManager _appManager;
        /// <summary>
        /// Replaced on each successful sign-in and cleared on sign-out; ChangeProcessorState
        /// expects it to exist once signed in.
        /// </summary>
        private DeepPavlovEntityExtractionProcessor processor;
        private LocalDeepPavlovEntityStore DeepPavlovEntityStore;
        /// <summary>
        /// Null until ShowAddDialog or a sign-in attempt creates it, which the API calls report as
        /// ClientNotCreated.
        /// </summary>
        RestClient textapi;
        private Uri _baseDPELUrl;
        /// <summary>
        /// Limit in characters for text sent by TryEnrich and TryFindEntities; a length of exactly
        /// 1,048,576 already counts as too large.
        /// </summary>
        private const int MaxLength = 1048576;
        internal ICallavioHost CallavioHost;

        public LocalDeepPavlovEntityStore Store
        {
            get
            {
                return DeepPavlovEntityStore;
            }
        }

        public string Title
        {
            get { return "DeepPavlov"; }
        }

        public Version Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public event AppAccountAddedEventHandler Added;

        /// <summary>
        /// Returns the single pane built for the first account whatever account is passed; null
        /// until an account exists.
        /// </summary>
        public AppPaneBase GetAppPane(IAppAccount account)
        {
            return _appPane;
        }

        public void ProcessGenericNotification()
        {
            // Nothing to do
        }

        public void ShowSettingsDialog()
        {
            var esd = new EntityAnalysisSettingsDialog(this);
            esd.ShowDialog();
        }

        public bool TryRemove()
        {
            if (!IsAdded)
                return false;
            return false;
        }

        #endregion

        public DeepPavlovEntityExtractionProcessor Processor { get => processor; 
            set => processor = value; }

        /// <summary>
        /// Settings are stored first so Accounts works; then the saved first account is rebound to
        /// this app and given a pane, and the app is registered and its button created. Sign-in is
        /// deferred until the system model reports all project spaces loaded, and only when a saved
        /// account was found here; an account added later signs in from ShowAddDialog instead.
        /// </summary>
        private void Initialize(IAppSettings settings, ISystemInformationModel sim, IAppManager appManager)
        {
            _settings = settings;
            _SIM = sim;
            Instance = this;
            detector.AddLanguages("eng");
            detector.AddLanguages("rus");
            if (Accounts != null && Accounts.Count > 0)
            {
                IAppAccount account = Accounts.FirstOrDefault();
                account.App = this;
                _appPane = new AppPane(Accounts.FirstOrDefault());
                _isAccountConfigured = true;
            }
            _appManager = appManager;

            RegisterWithAppManager();

            _appButtonInfo = appManager.CreateAppButtonInfo("M20.15625,29.8595809936523L20.15625,78.3283309936523 37.1484375,78.3283309936523 42.0556640625,78.0822372436523 45.90234375,77.3439559936523 48.8818321228027,75.9640731811523 51.1875,73.7931747436523 52.8720664978027,70.7023544311523 53.98828125,66.5627059936523 54.3522911071777,64.0314559936523 54.6123008728027,61.1017684936523 54.7683067321777,57.7736434936523 54.8203125,54.0470809936523 54.7360801696777,49.1977157592773 54.4833946228027,45.0089950561523 54.0622520446777,41.4809188842773 53.47265625,38.6134872436523 52.6838340759277,36.2785301208496 51.6650352478027,34.3478660583496 50.4162559509277,32.8214988708496 48.9375,31.6994247436523 45,30.3195457458496 39.5625,29.8595809936523 20.15625,29.8595809936523z M6.23437452316284,18.0470809936523L40.7109375,18.0470809936523 48.2255821228027,18.5158309936523 54.31640625,19.9220809936523 59.1445274353027,22.3273544311523 62.87109375,25.7931747436523 65.6015625,30.3634910583496 67.44140625,36.0822372436523 68.051513671875,39.4213485717773 68.4873046875,43.1457138061523 68.748779296875,47.2553329467773 68.8359375,51.7502059936523 68.748046875,57.0587997436523 68.484375,61.8752059936523 68.044921875,66.1994247436523 67.4296875,70.0314559936523 65.5546875,76.5119247436523 62.7421875,81.6095809936523 58.8837852478027,85.4064559936523 53.87109375,87.9845809936523 50.8864707946777,88.8459091186523 47.5224571228027,89.4611434936523 43.7790489196777,89.8302841186523 39.65625,89.9533309936523 6.23437452316284,89.9533309936523 6.23437452316284,18.0470809936523z M92.3424987792969,29.6720809936523L92.3424987792969,54.8205184936523 109.334686279297,54.8205184936523 113.679412841797,54.5685653686523 116.916717529297,53.8127059936523 119.231170654297,52.4211044311523 120.807342529297,50.2619247436523 121.712615966797,47.1535263061523 122.014373779297,42.9142684936523 121.712615966797,38.2824363708496 120.807342529297,34.8400497436523 119.219451904297,32.4142723083496 116.869842529297,30.8322372436523 113.620819091797,29.9621238708496 109.334686279297,29.6720809936523 92.3424987792969,29.6720809936523z M78.5143737792969,18.0470809936523L109.147186279297,18.0470809936523 113.620086669922,18.1650581359863 117.640350341797,18.5189895629883 121.207977294922,19.1088752746582 124.322967529297,19.9347152709961 127.035858154297,21.0822486877441 129.397186279297,22.6372146606445 131.406951904297,24.5996131896973 133.065155029297,26.9694442749023 134.362274169922,29.8192310333252 135.288787841797,33.221492767334 135.844696044922,37.1762275695801 136.029998779297,41.6834335327148 135.690155029297,48.4309158325195 134.670623779297,53.8535385131836 132.909881591797,58.1095504760742 130.346405029297,61.3572006225586 126.921600341797,63.6961898803711 122.576873779297,65.2262191772461 117.127655029297,66.0703811645508 110.389373779297,66.3517684936523 92.3424987792969,66.3517684936523 92.3424987792969,89.9533309936523 78.5143737792969,89.9533309936523 78.5143737792969,18.0470809936523z M146.201034545898,18.0470809936523L195.255722045898,18.0470809936523 195.255722045898,29.4611434936523 159.841659545898,29.4611434936523 159.841659545898,48.1877059936523 193.544784545898,48.1877059936523 193.544784545898,58.4533309936523 159.841659545898,58.4533309936523 159.841659545898,78.6330184936523 195.560409545898,78.6330184936523 195.560409545898,89.9533309936523 146.201034545898,89.9533309936523 146.201034545898,18.0470809936523z M202.638641357422,18.0470809936523L218.669891357422,18.0470809936523 235.380828857422,46.5705184936523 251.998016357422,18.0470809936523 267.748016357422,18.0470809936523 246.419891357422,52.8048934936523 269.365203857422,89.9533309936523 253.427703857422,89.9533309936523 235.380828857422,59.7189559936523 217.146453857422,89.9533309936523 200.927703857422,89.9533309936523 224.529266357422,52.8048934936523 202.638641357422,18.0470809936523z", "Show/Hide DeepPavlov pane");

            // Check if Settings and System Information Model are available
            if (settings == null || sim == null)
            {
                throw new MissingFieldException("Either Settings or System Information Model haven't been passed to this application. ");
            }

            // Created after the null check, so the store always receives a non-null system model.
            DeepPavlovEntityStore = new LocalDeepPavlovEntityStore(this, this._SIM);
            Log.Info("DeepPavlov's Local App Space has been initialized");

            // Signing in from this handler, not directly, delays it until project spaces are
            // loaded; the sign-in task is not awaited.
            _SIM.OnAllProjectSpacesLoaded += (object o, EventArgs e) =>
            {
                if (_isAccountConfigured)
                {
                    Log.Info("DeepPavlov MelneVex is ready to sign in");
                    TrySignInAsync();    
                }
            };

            // From here on any network change can sign in or out; see
            // NetworkStatus_AvailabilityChanged.
            NetworkStatus.AvailabilityChanged += NetworkStatus_AvailabilityChanged;

            _IsInitialized = true;
        }

        /// <summary>
        /// Does nothing without an account. When the network returns it starts TrySignIn directly
        /// without awaiting it; when the network is lost it signs out, which shuts the processor
        /// down.
        /// </summary>
        private void NetworkStatus_AvailabilityChanged(object sender, NetworkStatusChangedArgs e)
        {
            if (IsAdded)
            {
                if (e.IsAvailable)
                {
                    // Try to Sign In now
                    TrySignIn(DeepPavlovSecret, DeepPavlovToken);
                    
                }
                else if (!e.IsAvailable)
                {
                    TrySignOut();
                }
            }
        }

        /// <summary>
        /// Returns early when already signed out, so repeated network-loss events shut the
        /// processor down only once; clearing IsSignedIn makes the Status getter read "Not Signed
        /// In".
        /// </summary>
        private void TrySignOut()
        {
            if (!IsSignedIn)
                return;

            if(processor != null)
            {
                processor.Shutdown();
                processor = null;
            }

            IsSignedIn = false;
            Status = "signed out";
        }

        /// <summary>
        /// Runs only after a successful probe; Host and CallavioHost must already be set, as
        /// OnConnection does, because the processor gets them before it is initialized on the
        /// system model's semantic pipeline.
        /// </summary>
        private void InitProcessor()
        {
            // A sign-in while signed in replaces the processor, so the one before it is shut down.
            processor?.Shutdown();
            processor = new DeepPavlovEntityExtractionProcessor();

            processor.Host = Host;
            processor.CallavioHost = CallavioHost;
            processor.Initialize(_SIM.SemanticPipelineProcessor);
        }

        /// <summary>
        /// Starts or stops the processor to match the EnableAutomaticEntityExtraction setting; it
        /// does nothing when signed out or when the key is missing. The stored value must be a
        /// boxed bool, since the cast throws otherwise. Start runs only from "Stopped" and Stop
        /// from any other status, so repeated calls do not restart a running processor.
        /// </summary>
        internal void ChangeProcessorState()
        {
            if (!IsSignedIn)
                return;
            if (this._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.EnableAutomaticEntityExtraction))
            {
                bool EnableAutomaticAnnotation = (bool)this._settings.Settings[DeepPavlovConstants.Settings.EnableAutomaticEntityExtraction];
                if (EnableAutomaticAnnotation)
                {
                    if (processor.Status == "Stopped")
                    {
                        processor.Start();
                    }
                }
                else
                {
                    if (processor.Status != "Stopped")
                    {
                        processor.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// The stored threshold must be a boxed double for the cast; 0.6 is returned when the
        /// setting is absent.
        /// </summary>
        public double ExtractionConfidence
        {
            get
            {
                if (this._settings.Settings.ContainsKey(DeepPavlovConstants.Settings.ExtractionConfidence))
                {
                    return (double)this._settings.Settings[DeepPavlovConstants.Settings.ExtractionConfidence];
                }
                return 0.6;
            }
        }

        private void RegisterWithAppManager()
        {
            _appManager.RegisterApp(this);
        }

        private void OpenFichPersonEntity(IEntity entity)
        {
        }

        /// <summary>
        /// Checks run in order: account, sign-in, network, client, size. The first failure sets its
        /// status and returns with no Result. Text of MaxLength characters or more is rejected with
        /// RequestTooLarge unless truncate is set, in which case it is cut to exactly MaxLength
        /// before the markup is stripped. The request asks for extended output, and the whole
        /// EnrichResult is returned.
        /// </summary>
        internal async Task<ApiCallResult<EnrichResult>> TryEnrich(IEntity sourceEntity, string textToEnrich, bool truncate)
        {
            ApiCallResult<EnrichResult> result = new ApiCallResult<EnrichResult>();
            if (!IsAdded)
            {
                result.StatusCode = ApiCallStatusCodes.AppNotAdded;
                return result;
            }

            if (!IsSignedIn)
            {
                result.StatusCode = ApiCallStatusCodes.AppNotSignedIn;
                return result;
            }

            if (!NetworkStatus.IsAvailable)
            {
                result.StatusCode = ApiCallStatusCodes.NetworkUnavailable;
                return result;
            }

            if(textapi == null)
            {
                result.StatusCode = ApiCallStatusCodes.ClientNotCreated;
                return result;
            }

            if (!(textToEnrich.Length < MaxLength))
            {
                if (!truncate)
                {
                    result.StatusCode = ApiCallStatusCodes.RequestTooLarge;
                    return result;
                }
                else
                {
                    textToEnrich = textToEnrich.Substring(0, MaxLength);
                }
            }
            RestRequest enrichReq = new RestRequest(DeepPavlovConstants.ExtractEntities, Method.Post);

            // Collapses runs of two or more line breaks followed by spaces into a single line feed
            // before the markup is removed.
            string resultString = Regex.Replace(textToEnrich, @"(?:(?:\r?\n)+ +){2,}", "\n");
            // Removes RTF-style markup: brace groups with no nested braces that start with a
            // backslash control, lone braces, and control words with an optional numeric argument
            // and one trailing space. For example, "\par Hello" becomes "Hello", "\fs24 x" becomes
            // "x", and "{\b bold}" is removed whole, its content included.
            resultString = Regex.Replace(resultString, @"\{\*?\\[^{}]+}|[{}]|\\\n?[A-Za-z]+\n?(?:-?\d+)?[ ]?", "");
            // Only CRLF pairs are removed; the line feed inserted above and lone line feeds stay in
            // the text.
            resultString = resultString.Replace("\r\n", String.Empty);

            enrichReq.AddJsonBody(new
            {
                text = resultString,
                extended = true
            },"application/json");
            

            RestResponse<EnrichResult> enrichRes = await textapi.ExecuteAsync<EnrichResult>(enrichReq);

            // A transport-level failure maps to NetworkTransportError, HTTP 413 to
            // RequestTooLarge, and any other non-200 status falls through to UnknownError.
            if (enrichRes.ResponseStatus == ResponseStatus.Error)
            {
                result.StatusCode = ApiCallStatusCodes.NetworkTransportError;
                return result;
            }

            if (enrichRes.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            {
                result.StatusCode = ApiCallStatusCodes.RequestTooLarge;
                return result;
            }

            // A 200 whose body yields no data is reported as EmptyData rather than OK.
            if (enrichRes.StatusCode == HttpStatusCode.OK)
            {
                var data = enrichRes.Data;
                if (data == null)
                {
                    result.StatusCode = ApiCallStatusCodes.EmptyData;
                    return result;
                }

                result.Result = data;
                result.StatusCode = ApiCallStatusCodes.OK;
                return result;
            }

            result.StatusCode = ApiCallStatusCodes.UnknownError;
            return result;
        }

        /// <summary>
        /// Uses the same guard chain and size rule as TryEnrich, with truncation on by default. The
        /// raw text is posted without markup stripping or the extended flag, and only the entities
        /// list of the response is returned.
        /// </summary>
        internal async Task<ApiCallResult<List<Entity>>> TryFindEntities(string textToFind, bool truncate = true)
        {
            ApiCallResult<List<Entity>> result = new ApiCallResult<List<Entity>>();
            if (!IsAdded)
            {
                result.StatusCode = ApiCallStatusCodes.AppNotAdded;
                return result;
            }

            if (!IsSignedIn)
            {
                result.StatusCode = ApiCallStatusCodes.AppNotSignedIn;
                return result;
            }

            if (!NetworkStatus.IsAvailable)
            {
                result.StatusCode = ApiCallStatusCodes.NetworkUnavailable;
                return result;
            }

            if (textapi == null)
            {
                result.StatusCode = ApiCallStatusCodes.ClientNotCreated;
                return result;
            }

            if (!(textToFind.Length < MaxLength))
            {
                if (!truncate)
                {
                    result.StatusCode = ApiCallStatusCodes.RequestTooLarge;
                    return result;
                }
                else
                {
                    textToFind = textToFind.Substring(0, MaxLength);
                }
            }
            RestRequest textFindReq = new RestRequest(DeepPavlovConstants.ExtractEntities, Method.Post);

            textFindReq.AddJsonBody(new
            {
                text = textToFind
            }, "application/json");

            string detectedLanguage = detector.Detect(textToFind);
            switch (detectedLanguage)
            {
                case "eng":
                    detectedLanguage = "en";
                    break;
                case "rus":
                    detectedLanguage = "ru";
                    break;
                default:
                    detectedLanguage = "en";
                    break;
            }

            RestResponse<FindEntitiesResult> enrichRes = await textapi.ExecuteAsync<FindEntitiesResult>(textFindReq);

            if (enrichRes.ResponseStatus == ResponseStatus.Error)
            {
                result.StatusCode = ApiCallStatusCodes.NetworkTransportError;
                return result;
            }

            if (enrichRes.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            {
                result.StatusCode = ApiCallStatusCodes.RequestTooLarge;
                return result;
            }

            if (enrichRes.StatusCode == HttpStatusCode.OK)
            {
                var data = enrichRes.Data;
                if (data == null)
                {
                    result.StatusCode = ApiCallStatusCodes.EmptyData;
                    return result;
                }

                result.Result = data.entities;
                result.StatusCode = ApiCallStatusCodes.OK;
                return result;
            }

            result.StatusCode = ApiCallStatusCodes.UnknownError;
            return result;
        }


        /// <summary>
        /// Builds an entity from one annotation; when the new entity's ZetaKind is owl:Thing it is
        /// returned with only what the constructor set. Otherwise the id is read by dropping its
        /// first character and parsing the rest, so "x123" gives 123. A non-numeric remainder
        /// throws FormatException and an empty id throws ArgumentOutOfRangeException. image must be
        /// non-null; lod is optional.
        /// </summary>
        internal async Task<DPELEntity> TryGetDeepPavlovEntity(Annotation annotation)
        {
            DPELEntity de = new DPELEntity(annotation.types, annotation.id);
            if (de.ZetaKind == "owl:Thing") return de;
            de.Confidence = annotation.confidence;
            if (!string.IsNullOrEmpty(annotation.title))
                de.Title = annotation.title;
            var id = annotation.id.Remove(0, 1);
            de.Id = int.Parse(id);
            if (!string.IsNullOrEmpty(annotation.image.thumbnail))
                de.ImageUrls.Add(annotation.image.thumbnail);
            de.Description = annotation.@abstract;
            if (annotation.lod != null)
            {
                if (!string.IsNullOrEmpty(annotation.lod.dbpedia))
                    de.RelatedResourcesUrls.Add(annotation.lod.dbpedia);
                if (!string.IsNullOrEmpty(annotation.lod.wikipedia))
                    de.RelatedResourcesUrls.Add(annotation.lod.wikipedia);
                de.Lod = annotation.lod;
            }
            return de;
        }
        /// <summary>
        /// Same mapping as the Annotation overload, applied to an Extra; the two should be kept in
        /// step when either changes.
        /// </summary>
        internal async Task<DPELEntity> TryGetDeepPavlovEntity(Extra extra)
        {
            DPELEntity de = new DPELEntity(extra.types, extra.id);
            if (de.ZetaKind == "owl:Thing") return de;
            de.Confidence = extra.confidence;
            if (!string.IsNullOrEmpty(extra.title))
                de.Title = extra.title;
            var id = extra.id.Remove(0, 1);
            de.Id = int.Parse(id);
            if (!string.IsNullOrEmpty(extra.image.thumbnail))
                de.ImageUrls.Add(extra.image.thumbnail);
            de.Description = extra.@abstract;
            if (extra.lod != null)
            {
                if (!string.IsNullOrEmpty(extra.lod.dbpedia))
                    de.RelatedResourcesUrls.Add(extra.lod.dbpedia);
                if (!string.IsNullOrEmpty(extra.lod.wikipedia))
                    de.RelatedResourcesUrls.Add(extra.lod.wikipedia);
                de.Lod = extra.lod;
            }
            return de;
        }

        #region IFlatbedPlugin Implementation

        /// <summary>
        /// The plugin host sets this before OnConnection, which throws without it.
        /// </summary>
        public IHost Host { get; set; }

        public IAppSettings GetCurrentAppSettings()
        {
            return _settings;
        }

        public void Shutdown()
        {
        }

        // Entry point. Plugin client can call this method to make some generic requests. 
        public object Invoke(string message, params object[] args)
        {
            return null;
        }

        // Invoked when FlatBed client connects to plugin
        public bool OnConnection(ConnectMode mode)
        {
            if (Host == null)
                throw new NotImplementedException("Host is not available");

            // The host must also implement ICallavioHost, which supplies the app manager and
            // system model that Initialize needs.
            CallavioHost = Host as ICallavioHost;
            if (CallavioHost == null)
                throw new PlatformNotSupportedException(
                    "This build of Callavio Universe platform is not supported. Host doesn't implement ZALVIRIO.Plugins.ICallavioHost interface");

            // Blocks on the settings task with .Result, because this entry point is synchronous;
            // Initialize then receives those settings.
            var settings = CallavioHost.AppManager.GetAppSettings(this).Result;

            // Initialize App
            Initialize(settings, CallavioHost.SIM, CallavioHost.AppManager);

            return true;
        }

        // Invoked when FlatBed client disconnects from plugin
        public bool OnDisconnection(DisconnectMode mode)
        {
            // Plugin may do any cleanup like deregister with other platform events

            Shutdown();
            return true;
        }

        #endregion
    }
}
