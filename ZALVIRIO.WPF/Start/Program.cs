using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.IO;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core.Installer;

namespace ZALVIRIO.WPF
{
    public static class Program
    {
        /// <summary>
        /// Reads the settings (the first run asks for the user's id in the installation wizard and makes them),
        /// then hands them to the single-instance manager, which runs the program's window.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (!ConfigurationManager.TryGetSettings(out var settings))
            {
                var wizard = new TemporaryInstallationWizard();
                if (wizard.ShowDialog() != true)
                    return 0;
                settings.UserId = wizard.UserId;
                settings.UID = wizard.UID;
                settings.MetaspaceFolder = Directory.CreateDirectory(Path.Combine(ConfigurationManager.RootFolderPath, "Metaspace")).FullName;
                // New settings use the current store; an empty name would mean the legacy folder store.
                settings.StorageProvider = "NextStorageProvider";
                ConfigurationManager.TrySaveSettings(settings);
            }

            // The telemetry service is not reached from this program: its client keeps what it is told.
            var telemetry = TelemetryConfiguration.CreateDefault();
            telemetry.DisableTelemetry = true;
            SingleInstanceManager.TelemetryClient = new TelemetryClient(telemetry);

            var manager = new SingleInstanceManager { Settings = settings };
            manager.Run(args);
            return 0;
        }
    }
}
