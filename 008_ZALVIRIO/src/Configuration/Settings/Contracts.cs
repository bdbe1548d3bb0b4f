using System;
using System.Collections.Generic;
using ZALVIRIO.Core;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic;

namespace ZALVIRIO.Configuration.Settings
{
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
        ICallavioApp App { get; set; }
    }

    /// <summary>An app's settings: its accounts and its own values.</summary>
    public interface IAppSettings
    {
        string AppId { get; set; }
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
        long LargeFileSizeThreshold { get; set; }
        string SettingsFilePath { get; set; }
    }

    public class ConfigurationSettings : IConfigurationSettings
    {
        public string UserId { get; set; }
        public string UserTitle { get; set; }
        public EntityRef UID { get; set; }
        public AppMode AppMode { get; set; } = AppMode.Normal;
        public bool IsFirstRun { get; set; } = true;
        public string MetaspaceFolder { get; set; } = string.Empty;
        public string StorageProvider { get; set; } = string.Empty;
        public bool SaveChangesHistory { get; set; }
        public bool UseSemanticProcessing { get; set; } = true;
        public bool SkipLargeFilesForIndexing { get; set; } = true;
        public long LargeFileSizeThreshold { get; set; } = 50L * 1024 * 1024;
        public bool OutputRedisLogToTerminal { get; set; }
        public int NumberOfRedisPingTriesDuringStartup { get; set; } = 10;
        [Newtonsoft.Json.JsonIgnore]
        public string SettingsFilePath { get; set; }
        /// <summary>Where the thumbnails of the user's own kinds are kept.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string OntologiesThumbsFolder => System.IO.Directory.CreateDirectory(System.IO.Path.Combine(ConfigurationManager.RootFolderPath, "Ontologies", "Thumbs")).FullName;
    }
}
