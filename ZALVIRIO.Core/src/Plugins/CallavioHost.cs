/*
 * Sets up and runs the plugin system for the application. Construction builds a file-based
 * provider over the plugin folders, loads plugins, requires a kernel plugin, installs settings
 * providers and then initializes plugins. An assembly-resolve hook lets plugin dependencies load
 * from the plugins folder by simple name. Unloading calls OnDisconnection on non-kernel plugins
 * before kernel ones, then removes them all. Session values go through the shared
 * SystemInformationModel session, which must exist before either session call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SAL.Flatbed;
using System.Reflection;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace ZALVIRIO.Plugins
{
    internal class CallavioHost : HostBase, ICallavioHost
    {
        /// <summary>
        /// Returns the same singleton as SIM.
        /// </summary>
        public override object Object => SIM;
        public override ITraceProvider Trace => ZALVIRIO.Log.Instance;
        public ISystemInformationModel SIM => SystemInformationModel.Instance;
        internal SystemInformationModel _SIM => SystemInformationModel.Instance;
        public IAppManager AppManager => Core.Apps.AppManager.Instance;
        /// <summary>
        /// Only the two-argument constructor sets this, so it stays null after the parameterless
        /// constructor.
        /// </summary>
        public ZALVIRIO.WPF.IFrame Frame { get; internal set; }

        /// <summary>
        /// Plugins load during construction, so a missing kernel plugin makes the constructor
        /// throw.
        /// </summary>
        internal CallavioHost()
        {
            LoadPlugins(ZALVIRIO.Configuration.Settings.AppMode.Full);
        }

        internal CallavioHost(ZALVIRIO.Configuration.Settings.AppMode mode, ZALVIRIO.WPF.IFrame frame)
        {
            Frame = frame;
            LoadPlugins(mode);
        }
        public event EventHandler PluginsLoaded
        {
            add
            {
                PluginsLoadedDelegate += value;
            }

            remove
            {
                PluginsLoadedDelegate -= value;
            }
        }
        EventHandler PluginsLoadedDelegate;

        void LoadPlugins(ZALVIRIO.Configuration.Settings.AppMode mode)
        {
            // The file list is taken once here, so dlls added to the folder later are never seen
            // by the resolver below.
            var otherReferencedDlls = new DirectoryInfo(SystemInformationModel.Instance.PluginsFolderPath)
                                        .GetFiles("*.dll");

            // The runtime calls this handler only when it cannot find an assembly itself, and each
            // LoadPlugins call adds another handler.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                Assembly assembly;
                string   assemblyPath = "";

                var assemblyList = new List<AssemblyName>();

                // Reads only each file's assembly name; files that are not managed assemblies
                // throw and are skipped.
                foreach (FileInfo possibleAssembly in otherReferencedDlls)
                {
                    try
                    {
                        AssemblyName _assemblyNameReference = AssemblyName.GetAssemblyName(possibleAssembly.FullName);
                        assemblyList.Add(_assemblyNameReference);
                    }
                    catch // For any other assemblies that cannot be added to the list
                    { // Ignore
                    }
                }

                foreach (AssemblyName assemblyName in assemblyList)
                {
                    if (assemblyName.FullName.Split(',')[0] == args.Name.Split(',')[0])
                    {
                        assemblyPath = SystemInformationModel.Instance.PluginsFolderPath;
                        assemblyPath += @"\";
                        // The path is built from the requested name, not the matched file, so this
                        // works only when the file is named after its assembly's simple name.
                        assemblyPath += args.Name.Split(',')[0] + ".dll";
                        break;
                    }
                }

                if (String.IsNullOrEmpty(assemblyPath))
                {
                    // Returning null lets the runtime report its usual load failure.
                    return null;
                }

                try
                {
                    assembly = Assembly.LoadFrom(assemblyPath);
                    return assembly;
                }
                catch (Exception ex)
                {
                    // A failed load is logged and treated the same as no match.
                    ZALVIRIO.Log.Info(ex.Message);
                    return null;
                }
            };

            Plugins.SetPluginProvider(
                    new PluginBase(
                        new FilePluginProvider(
                            this,
                            SystemInformationModel.Instance.PluginsFolderPath,
                            SystemInformationModel.Instance.ThirdPartyPluginsFolderPath),
                        SystemInformationModel.Instance.HostDataContext));

            // The provider is connected before it loads any plugins.
            Plugins.PluginProvider.OnConnection(ConnectMode.KernelLoad);
            Plugins.PluginProvider.LoadPlugins();

            // This runs after loading, so a kernel that fails to load also aborts startup.
            if (Plugins.FindPluginType<IPluginKernel>().FirstOrDefault() is null)
                throw new Exception("Kernel plugin is missing");

            // The XML provider is the default; each ISettingsProvider plugin then replaces it in
            // turn and is connected, so the last one found stays active.
            Plugins.SetSetingsProvider(new PluginBase(new XmlSettingsProvider(this), SystemInformationModel.Instance.HostDataContext));
            foreach (var plugin in Plugins.FindPluginType<ISettingsProvider>())
            {
                Plugins.SetSetingsProvider(plugin);
                Plugins.SettingsProvider.OnConnection(ConnectMode.KernelLoad);
            }
            // Initialization runs only after the final settings provider is chosen.
            Plugins.InitializePlugins();
        }

        public override bool UnloadPlugin(IPluginBase plugin)
        {
            if (plugin is null)
                throw new ArgumentNullException(nameof(plugin));
            bool result = false;

            // Matches by reference. Returns false if the plugin is not loaded or refuses to
            // disconnect, and a refusing plugin stays loaded.
            foreach (var p in Plugins)
                if (p == plugin)
                {
                    result = p.Instance.OnDisconnection(DisconnectMode.PluginUnload);
                    if (result)
                        Plugins.RemovePlugin(plugin);
                    break;
                }
            return result;
        }

        public override void UnloadPlugin(DisconnectMode reason)
        {
            // First pass skips kernel plugins, and each failure is traced so the remaining plugins
            // are still disconnected.
            foreach (var p in Plugins)
            {
                try
                {
                    if (p.Instance is IPluginKernel)
                    {
                        continue;
                    }

                    p.Instance.OnDisconnection(reason);
                }
                catch (Exception exc)
                {
                    Trace.Add(p, exc);
                }
            }

            // Kernel plugins are disconnected only after every other plugin has had
            // OnDisconnection called.
            foreach (var p in Plugins)
            {
                try
                {
                    if (p.Instance is IPluginKernel)
                        p.Instance.OnDisconnection(reason);
                }
                catch (Exception exc)
                {
                    Trace.Add(p, exc);
                }
            }
            
            // Every plugin is removed, whatever its disconnect result.
            Plugins.RemovePlugins();
        }

        public override void SetSessionValue(string name, object value)
        {
            if (_SIM is null)
            {
                var exc = new Exception("System Information Model is not initialized or is not yet connected");
                ZALVIRIO.Log.Exception(exc);
                throw exc;
            }

            if (_SIM.Session is null)
            {
                var exc = new Exception("System Information Model's Session is not yet initialized");
                ZALVIRIO.Log.Exception(exc);
                throw exc;
            }

            // Overwrites an existing name or adds a new one, so repeated sets never fail on
            // duplicates.
            if (_SIM.Session.ContainsKey(name))
            {
                _SIM.Session[name] = value;
            }
            else
            {
                _SIM.Session.Add(name, value);
            }
        }

        public override object GetSessionValue(string name)
        {
            if (_SIM is null)
            {
                var exc = new Exception("System Information Model is not initialized or is not yet connected");
                ZALVIRIO.Log.Exception(exc);
                throw exc;
            }

            if (_SIM.Session is null)
            {
                var exc = new Exception("System Information Model's Session is not yet initialized");
                ZALVIRIO.Log.Exception(exc);
                throw exc;
            }

            // No key check is made here, so a missing name is handled by the Session indexer.
            return _SIM.Session[name];
        }
    }
}
