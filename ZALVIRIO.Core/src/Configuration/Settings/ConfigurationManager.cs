using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZALVIRIO.Configuration.Settings
{
    /// <summary>
    /// Reads and writes the program's settings (Settings.json) and each app's settings (Apps/&lt;app id&gt;.json)
    /// under the root folder.
    /// </summary>
    public static class ConfigurationManager
    {
        private static string _rootFolderPath;

        /// <summary>The folder that holds the settings and the spaces; %APPDATA%\Callavio unless set.</summary>
        public static string RootFolderPath
        {
            get
            {
                if (_rootFolderPath == null)
                    ZALVIRIO.Core.Configuration.Utilities.GetOrCreateCallavioFolderInAppData(out _rootFolderPath);
                return _rootFolderPath;
            }
            set => _rootFolderPath = value;
        }

        private static string SettingsFilePath => Path.Combine(RootFolderPath, "Settings.json");

        private static string GetAppSettingsFilePath(string appId) => Path.Combine(RootFolderPath, "Apps", appId.ToLowerInvariant() + ".json");

        private static readonly JsonSerializerSettings AppSettingsJson = new JsonSerializerSettings
        {
            Binder = new AppSettingsSerializationBinder("ZALVIRIO.Configuration.Settings.{0}, ZALVIRIO.Core"),
            Converters = { new AppAccountConverter() },
            Formatting = Formatting.Indented
        };

        /// <summary>Whether the settings were not there when they were read: the program runs for the first time.</summary>
        public static bool IsFirstRun { get; private set; }

        /// <summary>Whether the user's account is reached online; no account service is reached from this program.</summary>
        public static bool IsOnline => false;

        /// <summary>Reads the settings; false, with new settings, when there are none yet or they can't be read.</summary>
        public static bool TryGetSettings(out ConfigurationSettings settings)
        {
            IsFirstRun = !File.Exists(SettingsFilePath);
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    settings = JsonConvert.DeserializeObject<ConfigurationSettings>(File.ReadAllText(SettingsFilePath));
                    settings.SettingsFilePath = SettingsFilePath;
                    return true;
                }
            }
            catch (Exception exc)
            {
                Log.Exception("Settings could not be read", exc);
            }
            settings = new ConfigurationSettings { SettingsFilePath = SettingsFilePath };
            return false;
        }

        public static bool TrySaveSettings(IConfigurationSettings settings)
        {
            try
            {
                Directory.CreateDirectory(RootFolderPath);
                File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
                settings.SettingsFilePath = SettingsFilePath;
                return true;
            }
            catch (Exception exc)
            {
                Log.Exception("Settings could not be saved", exc);
                return false;
            }
        }

        /// <summary>
        /// Reads an app's settings. An app with no settings yet gets new ones with no accounts; false only when
        /// the stored settings can't be read. It is done by the time it returns: the apps wait for it on the UI
        /// thread, where a continuation posted back to that thread would never run.
        /// </summary>
        public static Task<Tuple<bool, IAppSettings>> TryGetAppSettings(string appId) => Task.FromResult(ReadAppSettings(appId));

        private static Tuple<bool, IAppSettings> ReadAppSettings(string appId)
        {
            string path = GetAppSettingsFilePath(appId);
            try
            {
                var settings = File.Exists(path)
                    ? JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path), AppSettingsJson)
                    : new AppSettings(appId, null) { Accounts = new System.Collections.Generic.List<IAppAccount>(), TLBirth = DateTime.UtcNow };
                settings.Accounts ??= new System.Collections.Generic.List<IAppAccount>();
                settings.SettingsFilePath = path;
                return new Tuple<bool, IAppSettings>(true, settings);
            }
            catch (Exception exc)
            {
                Log.Exception("Settings of app " + appId + " could not be read", exc);
                return new Tuple<bool, IAppSettings>(false, null);
            }
        }

        public static Task<bool> TrySaveAppSettings(IAppSettings settings) => Task.Run(() =>
        {
            try
            {
                string path = GetAppSettingsFilePath(settings.AppId);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                settings.TLChange = DateTime.UtcNow;
                File.WriteAllText(path, JsonConvert.SerializeObject(settings, AppSettingsJson));
                settings.SettingsFilePath = path;
                return true;
            }
            catch (Exception exc)
            {
                Log.Exception("Settings of app " + settings?.AppId + " could not be saved", exc);
                return false;
            }
        });

        /// <summary>A path in the folder, named after the title with what a file name can't hold left out, that nothing uses yet.</summary>
        public static string GetValidSpacePath(string folder, string title)
        {
            string name = new string(title.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
            if (name.Length == 0)
                name = "Space";
            string path = Path.Combine(folder, name);
            for (int i = 2; Directory.Exists(path) || File.Exists(path); i++)
                path = Path.Combine(folder, $"{name} ({i})");
            return path;
        }
    }
}
