using System;
using System.Collections.Generic;
using SAL.Flatbed;

namespace ZALVIRIO.Configuration.Settings
{
    internal class AppSettings : IAppSettings
    {
        /// <summary>
        /// This is GUID equvalent of a string provided by app in Info.appid on the info.yzm file
        /// </summary>
        public string AppId { get; set; }
        /// <summary>
        /// Values are typed as object, so after loading with Newtonsoft.Json complex values come
        /// back as JSON tokens rather than their original types.
        /// </summary>
        public Dictionary<string, object> Settings { get; set; }


        /// <summary>
        /// Auto type-name handling writes a $type for each account whose runtime type differs from
        /// IAppAccount. Without it the interface list could not be deserialized.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Accounts", TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto)]
        public List<IAppAccount> Accounts { get; set; }

        /// <summary>
        /// AppUserId never changes after assigning. Unlike Provider Id - it is assigned in advance and app provides it to frame.
        /// We use this to find appropriate configurations on App requests
        /// </summary>
        public string AppUserId { get; set; }
        /// <summary>
        /// The id of the record that holds the backed up app settings
        /// </summary>
        public string CloudAppUserRecordId { get; set; }
        /// <summary>
        /// Flags whether the app user Id configuration has been saved to the cloud backup.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool AppUserIdSavedToCloud { get; set; }

        // Shared defined properties
        public DateTime TLChange { get; set; }
        public DateTime TLBirth { get; set; }
        public Semantic.EntityRef UIDOwner { get; set; }
        public Semantic.EntityRef UIDChanger { get; set; }

        /// <summary>
        /// Version and SettingsFilePath are runtime-only and must be set again after each load.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Version Version { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string SettingsFilePath { get; set; }
        public AppSettings(string appId, string appUserId) 
        {
            AppId = appId;
           
            AppUserId = appUserId;

            // Settings is always null in the constructor, so this always creates an empty
            // dictionary. Deserialized content then replaces it.
            if(Settings == null)
                Settings = new Dictionary<string, object>();
        }
    }
}
