/*
 * Finds plugin assemblies on disk and hands them to the host's plugin collection. LoadPlugins
 * searches in a fixed order: the kernel dll, then MelneVex app assemblies, then ZProcessor
 * assemblies, each from the main folder before the third-party folder. Each file goes through
 * TryToIdentifyAndLoadPlugin, which traces load errors instead of throwing, so one bad file does
 * not stop the rest. ResolveAssembly finds an assembly by full name in the main folder, falling
 * back to the parent provider. Message invocation is unsupported, and connection calls report
 * success.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using SAL.Flatbed;

namespace ZALVIRIO.Plugins
{
    class FilePluginProvider : IPluginProvider
    {
        private IPluginProvider _parentProvider;
        private IHost           _host;
        private readonly string _pluginPath;
        private readonly string _thirdPartyPluginsPath;
        #region IPluginProvider Members
        public IHost Host
        {
            get => _host;
            set => _host = value;
        }

        public IPluginProvider ParentProvider
        {
            get => _parentProvider;
            set => _parentProvider = value;
        }

        internal string PluginPath => _pluginPath;


        internal string ThirdPartyPluginsPath => _thirdPartyPluginsPath;
        #endregion

        /// <summary>
        /// Uses the application base directory as the plugin folder and an empty third-party path.
        /// </summary>
        public FilePluginProvider(IHost host) : this(host, AppDomain.CurrentDomain.BaseDirectory, string.Empty) { }
        public FilePluginProvider(IHost host, string pluginPath, string thirdPartyPluginsPath)
        {
            _host                  = host;
            _pluginPath            = pluginPath;
            _thirdPartyPluginsPath = thirdPartyPluginsPath;
        }

        #region IPluginProvider Members
        public object InvokeMessage(string message, params object[] args) { throw new NotSupportedException(); }
        public object Invoke(string message, params object[] args) { throw new NotSupportedException(); }
        /// <summary>
        /// Always true, so the host's connection step never fails here.
        /// </summary>
        public bool OnConnection(ConnectMode mode) => true;
        public bool OnDisconnection(DisconnectMode mode) => true;
        #endregion
        
        public void LoadPlugins()
        {
            // Load kernel plugins
            string[] files = Directory.GetFiles(PluginPath, "ZALVIRIO.Plugins.KernelPlugin.dll");
            // The exact file name allows at most one match, and passing false loads the kernel
            // without the IPlugin check.
            foreach (string file in files) {
                TryToIdentifyAndLoadPlugin(file, false);
                break;
            }

            // Load App plugins
            foreach (string file in Directory.GetFiles(PluginPath, "*MelneVex.dll")) {
                TryToIdentifyAndLoadPlugin(file);
            }
            foreach (string file in Directory.GetFiles(ThirdPartyPluginsPath, "*MelneVex.dll")) {
                TryToIdentifyAndLoadPlugin(file);
            }

            // Load Processor plugins
            foreach (string file in Directory.GetFiles(PluginPath, "*ZProcessor.dll")) {
                TryToIdentifyAndLoadPlugin(file);
            }
            foreach (string file in Directory.GetFiles(ThirdPartyPluginsPath, "*ZProcessor.dll")) {
                TryToIdentifyAndLoadPlugin(file);
            }
        }
        private void TryToIdentifyAndLoadPlugin(string file, bool skipSALCheck = true)
        {
            try
            {
                #region Load And check type
                // The assembly is loaded before the check below, so it stays loaded even when it
                // is then rejected.
                Assembly library = Assembly.LoadFrom(file);
                // Despite the name, true means the IPlugin check runs; only the kernel call passes
                // false to skip it.
                if (skipSALCheck == true)
                {
                    string interfaceType = typeof(IPlugin).FullName;
                    if (!library.IsInterfaceImplemented(interfaceType))
                    {
                        Host.Trace.Add(EventType.Information, this, "Assembly \"" + file + "\": doesn't have classes that implement \"" + interfaceType + "\"");
                        return;
                    }
                }
                #endregion
                // Every file is handed over with ConnectMode.KernelLoad, whichever group it came
                // from.
                Host.Plugins.LoadPlugin(library, file, ConnectMode.KernelLoad);
            }
            catch (ReflectionTypeLoadException _exc)
            {
                // Combines each loader exception's message, plus its fusion log when a dependency
                // file was not found, into one trace entry with blank lines between entries.
                StringBuilder errors = new StringBuilder();
                foreach (Exception item in _exc.LoaderExceptions)
                {
                    errors.AppendLine(item.Message);
                    if (item is FileNotFoundException filenotFoundEx)
                    {
                        if (!string.IsNullOrEmpty(filenotFoundEx.FusionLog))
                        {
                            errors.AppendLine("Fusion Log:");
                            errors.AppendLine(filenotFoundEx.FusionLog);
                        }
                    }
                    errors.AppendLine();
                }
                var str = errors.ToString();
                Host.Trace.Add("Assembly \"" + file + "\": Failed to load assembly types. Error Message: \"" + str + "\"", _exc);
            }
            catch (Exception exc)
            {
                // The file path is attached to the exception before tracing, and the error is
                // swallowed so later files still load.
                exc.Data.Add("Library", file);
                Host.Trace.Add(this, exc);
            }
        }

        public Assembly ResolveAssembly(string assemblyName)
        {
            // Scans only the top level of PluginPath, and the extension test ignores case, so
            // ".DLL" also counts.
            foreach (var dll in Directory.GetFiles(PluginPath))
                if (Path.GetExtension(dll).Equals(".dll", StringComparison.InvariantCultureIgnoreCase))
                    try
                    {
                        // Matches the full display name, so version, culture and public key token
                        // must all equal the request. Files that are not managed assemblies or
                        // cannot be read are skipped quietly.
                        if (AssemblyName.GetAssemblyName(dll).ToString() == assemblyName)
                            return Assembly.LoadFile(dll);
                    }
                    catch (System.BadImageFormatException) { /* Do Nothing, we expect this */ }
                    catch (System.IO.FileLoadException) { /* Do Nothing, we expect this */ }
                    catch (Exception exc)
                    {
                        exc.Data.Add("Library", dll);
                        Host.Trace.Add(this, exc);
                    }
            // Returns null when nothing matches and no parent is set.
            return ParentProvider?.ResolveAssembly(assemblyName);
        }
    }
}
