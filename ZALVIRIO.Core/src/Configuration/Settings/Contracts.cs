/*
 * Holds the program-wide settings and the per-app settings contracts, together with a storable
 * form of the main window's state. ConfigurationSettings implements IConfigurationSettings and
 * uses property initializers to set the values a fresh instance starts with; when Newtonsoft.Json
 * fills an instance, any property the JSON lacks keeps its initial value. Members marked
 * JsonIgnore are neither written nor read, so they carry only what is set at runtime.
 * StoredWindowState keeps the window state as a plain int and converts implicitly to and from
 * WPF's WindowState, so MainWindowState can be assigned either type.
 */
using System;
using System.Collections.Generic;
using ZALVIRIO.Core;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic;

namespace ZALVIRIO.Configuration.Settings
{
    /// <summary>
    /// A window's state (normal, minimized, maximized) as the settings keep it: a number, so that the settings
    /// load and save where WPF is not; it converts to and from WPF's WindowState.
    /// </summary>
    public struct StoredWindowState
    {
        /// <summary>
        /// Holds the numeric value of a WPF WindowState (Normal 0, Minimized 1, Maximized 2), so
        /// the default of 0 converts back to Normal.
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// Lets a WindowState be assigned straight to a StoredWindowState; for example, Maximized
        /// is kept as Value 2.
        /// </summary>
        public static implicit operator StoredWindowState(System.Windows.WindowState state) => new StoredWindowState { Value = (int)state };

        /// <summary>
        /// Casts the stored number back, so a Value of 1 yields Minimized when the window state is
        /// read from the settings.
        /// </summary>
        public static implicit operator System.Windows.WindowState(StoredWindowState state) => (System.Windows.WindowState)state.Value;
    }

    /// <summary>What the last look for an update of the program found.</summary>
    public enum UpdateCheckStates { NeverChecked, UpToDate, UpToDateButNewUpdateIsAvailable, NotUpToDate, UpdatesAvailable, UpdateInstalled, UpdateFailed, Error }

    /// <summary>
    /// Normal is the first member, so default(AppMode) is Normal, which is also the initial value
    /// in ConfigurationSettings.
    /// </summary>
    public enum AppMode { Normal, Full, Flight, RNF, ForceOffline, CME, Developer, Demo, Kiosk, Presentation }

    /// <summary>A user's account with an app.</summary>
    public interface IAppAccount : ITimelined
    {
        string AccountId { get; set; }
        string AccountTitle { get; set; }
        string UserId { get; set; }
        string UserPassword { get; set; }
        string UserTitle { get; set; }
        string Token { get; set; }
        string Secret { get; set; }
        string Email { get; set; }
        string CloudAppUserRecordId { get; set; }
        string Value1 { get; set; }
        string Value2 { get; set; }
        string Value3 { get; set; }
        string Value4 { get; set; }
        /// <summary>
        /// Points from the account back to the app plug-in it belongs to.
        /// </summary>
        ICallavioApp App { get; set; }
    }

    /// <summary>An app's settings: its accounts and its own values.</summary>
    public interface IAppSettings
    {
        string AppId { get; set; }
        /// <summary>
        /// The app's own values by name; the values are typed object, so readers cast them to the
        /// type they expect.
        /// </summary>
        Dictionary<string, object> Settings { get; set; }
        List<IAppAccount> Accounts { get; set; }
        string AppUserId { get; set; }
        string CloudAppUserRecordId { get; set; }
        bool AppUserIdSavedToCloud { get; set; }
        DateTime TLChange { get; set; }
        DateTime TLBirth { get; set; }
        EntityRef UIDOwner { get; set; }
        EntityRef UIDChanger { get; set; }
        Version Version { get; set; }
        string SettingsFilePath { get; set; }
    }

    /// <summary>The program's settings.</summary>
    public interface IConfigurationSettings
    {
        string UserId { get; set; }
        string UserTitle { get; set; }
        EntityRef UID { get; set; }
        AppMode AppMode { get; set; }
        bool IsFirstRun { get; set; }
        string MetaspaceFolder { get; set; }
        string StorageProvider { get; set; }
        bool SaveChangesHistory { get; set; }
        bool UseSemanticProcessing { get; set; }
        bool SkipLargeFilesForIndexing { get; set; }
        /// <summary>
        /// Read together with SkipLargeFilesForIndexing; its initial value in ConfigurationSettings
        /// is 50L * 1024 * 1024, which is 52,428,800.
        /// </summary>
        long LargeFileSizeThreshold { get; set; }
        string SettingsFilePath { get; set; }
        string CallavioInstallRoot { get; set; }
        string SetupUrl { get; set; }
        DateTime LastTimeUpdateChecked { get; set; }
        UpdateCheckStates LastUpdateCheckResult { get; set; }
        string LastUpdateCheckErrorMessage { get; set; }
        double MainWindowLeft { get; set; }
        double MainWindowTop { get; set; }
        double MainWindowWidth { get; set; }
        double MainWindowHeight { get; set; }
        StoredWindowState MainWindowState { get; set; }
        bool LoadTerminal { get; set; }
        bool PopupDontShutdownAppShown { get; set; }
        bool PopupTrackYourProjectFilesShown { get; set; }
        bool PopupTrackYourProjectsShown { get; set; }
        bool PopupUseFiltersShown { get; set; }
        bool ShowCurrentVisualClusterNameInBreadcrumbBar { get; set; }
        bool ShowImageTitles { get; set; }
        bool ShowMinimap { get; set; }
        bool ShowPDFThumbnails { get; set; }
        bool ShowPeople { get; set; }
        bool ShowQueryPane { get; set; }
        bool ShowRulesAlerts { get; set; }
        bool ShowViewsPane { get; set; }
        double SpiralVisualizationWidth { get; set; }
        bool SupportSavingFiles { get; set; }
    }

    /// <summary>
    /// The concrete settings object; it also carries two values that IConfigurationSettings does
    /// not declare, which can only be reached through this type.
    /// </summary>
    public class ConfigurationSettings : IConfigurationSettings
    {
        public string UserId { get; set; }
        public string UserTitle { get; set; }
        public EntityRef UID { get; set; }
        public AppMode AppMode { get; set; } = AppMode.Normal;
        /// <summary>
        /// Starts true on every fresh instance, so an instance built without stored settings
        /// reports a first run.
        /// </summary>
        public bool IsFirstRun { get; set; } = true;
        public string MetaspaceFolder { get; set; } = string.Empty;
        public string StorageProvider { get; set; } = string.Empty;
        public bool SaveChangesHistory { get; set; }
        public bool UseSemanticProcessing { get; set; } = true;
        public bool SkipLargeFilesForIndexing { get; set; } = true;
        /// <summary>
        /// The L suffix makes the whole product long: 50 × 1024 × 1024 = 52,428,800.
        /// </summary>
        public long LargeFileSizeThreshold { get; set; } = 50L * 1024 * 1024;
        /// <summary>
        /// This property and the next are absent from IConfigurationSettings, so code that holds
        /// only the interface cannot read or set them.
        /// </summary>
        public bool OutputRedisLogToTerminal { get; set; }
        public int NumberOfRedisPingTriesDuringStartup { get; set; } = 10;
        /// <summary>
        /// Excluded from JSON, so it stays null after deserialization until it is set separately.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string SettingsFilePath { get; set; }
        /// <summary>
        /// Evaluated when the instance is built; a value present in the loaded JSON replaces it.
        /// </summary>
        public string CallavioInstallRoot { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public string SetupUrl { get; set; } = string.Empty;
        /// <summary>
        /// Starts at DateTime.MinValue, which matches LastUpdateCheckResult's initial value of
        /// NeverChecked, the first UpdateCheckStates member.
        /// </summary>
        public DateTime LastTimeUpdateChecked { get; set; }
        public UpdateCheckStates LastUpdateCheckResult { get; set; }
        public string LastUpdateCheckErrorMessage { get; set; }
        public double MainWindowLeft { get; set; }
        public double MainWindowTop { get; set; }
        /// <summary>
        /// A fresh instance describes a 1280 × 800 window at left 0 and top 0, in the Normal state.
        /// </summary>
        public double MainWindowWidth { get; set; } = 1280;
        public double MainWindowHeight { get; set; } = 800;
        public StoredWindowState MainWindowState { get; set; }
        public bool LoadTerminal { get; set; }
        public bool PopupDontShutdownAppShown { get; set; }
        public bool PopupTrackYourProjectFilesShown { get; set; }
        public bool PopupTrackYourProjectsShown { get; set; }
        public bool PopupUseFiltersShown { get; set; }
        public bool ShowCurrentVisualClusterNameInBreadcrumbBar { get; set; } = true;
        public bool ShowImageTitles { get; set; } = true;
        public bool ShowMinimap { get; set; } = true;
        public bool ShowPDFThumbnails { get; set; }
        public bool ShowPeople { get; set; } = true;
        public bool ShowQueryPane { get; set; } = true;
        public bool ShowRulesAlerts { get; set; }
        public bool ShowViewsPane { get; set; }
        /// <summary>
        /// Its initial width is 100 when no stored value replaces it.
        /// </summary>
        public double SpiralVisualizationWidth { get; set; } = 100;
        public bool SupportSavingFiles { get; set; }
        /// <summary>Where the thumbnails of the user's own kinds are kept.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string OntologiesThumbsFolder => System.IO.Directory.CreateDirectory(System.IO.Path.Combine(ConfigurationManager.RootFolderPath, "Ontologies", "Thumbs")).FullName;
    }
}
