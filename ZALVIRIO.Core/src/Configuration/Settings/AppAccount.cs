using System.Collections.Generic;
using ZALVIRIO.Plugins;

namespace ZALVIRIO.Configuration.Settings
{
    /// <summary>
    /// Persisted inside AppSettings.Accounts as JSON, so every public property except App is
    /// written to the settings file, including the password, token and secret.
    /// </summary>
    public class AppAccount : Core.Timelined, IAppAccount
    {
        /// <summary>
        /// Account Id as returned by the account provider.
        /// </summary>
        public string AccountId { get; set; }

        /// <summary>
        /// Just stores the string
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Just stores the string
        /// </summary>
        public string UserPassword { get; set; }

        /// <summary>
        /// Just stores the string
        /// </summary>
        public string UserTitle { get; set; }

        /// <summary>
        /// Oauth token
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Oauth secret
        /// </summary>
        public string Secret { get; set; }

        /// <summary>
        /// User email
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// The id of the record that holds the backed up app user settings
        /// </summary>
        public string CloudAppUserRecordId { get; set; }

        /// <summary>
        /// The title of the user's account - This is the account title and not a title of an account information record
        /// Used to display title on the Accounts List
        /// </summary>
        public string AccountTitle { get; set; }

        /// <summary>
        /// In case a provides app neeeds to save custom information
        /// </summary>
        public string Value1 { get; set; }
        /// <summary>
        /// In case a providers app neeeds to save custom information
        /// </summary>
        public string Value2 { get; set; }
        /// <summary>
        /// In case a providers app neeeds to save custom information
        /// </summary>
        public string Value3 { get; set; }
        /// <summary>
        /// In case a providers app neeeds to save custom information
        /// </summary>
        public string Value4 { get; set; }

        /// <summary>
        /// The app that owns the account; not serialized.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Plugins.ICallavioApp App { get; set; }
    }


}
