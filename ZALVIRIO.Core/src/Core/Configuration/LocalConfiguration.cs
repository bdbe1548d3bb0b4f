/*
 * Gives the path of a "Callavio" folder under the user's roaming application data, creating the
 * folder on demand. LocalAppData asks Utilities for it on each read.
 */
using System;

namespace ZALVIRIO.Core.Configuration
{
    public class LocalConfiguration : BasePropertyChanged, IConfiguration
    {
        public string LocalAppData
        {
            get
            {
                string _ret = string.Empty;
                // Returns the combined path whether or not the folder exists or could be created,
                // so readers get no sign of a failure.
                if (Core.Configuration.Utilities.GetOrCreateCallavioFolderInAppData(out _ret))
                    return _ret;
                else
                    return _ret;
            }
        }

        public IModel Model { get; set; }
        public Semantic.EntityRef UID { get; set; }
    }

    public static class Utilities
    {
        /// <summary>
        /// The out path is set before any disk access. The result is true when the folder already
        /// exists or is created, and false after a creation error is logged.
        /// </summary>
        public static bool GetOrCreateCallavioFolderInAppData(out string CallavioFolderInAppData)
        {
            bool _ret = false;
            string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            CallavioFolderInAppData = System.IO.Path.Combine(localFolder, "Callavio");

            if (System.IO.Directory.Exists(CallavioFolderInAppData))
            {
                _ret = true;
            }
            else
            {
                try
                {
                    System.IO.Directory.CreateDirectory(CallavioFolderInAppData);

                    _ret = true;

                }
                catch (Exception x)
                {
                    ZALVIRIO.Log.Exception(x);
                }
            }

            return _ret;
        }
    }
}
