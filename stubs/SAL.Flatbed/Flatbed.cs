// Stand-in for the SAL.Flatbed plug-in framework, which no package registry serves.
// Written from what this program calls: a host keeps a list of plug-ins, loads them from assemblies,
// sets their Host and connects them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SAL.Flatbed
{
    public enum ConnectMode { KernelLoad }

    public enum DisconnectMode { PluginUnload }

    public enum EventType { Information }

    public interface IPlugin
    {
        IHost Host { get; set; }
        bool OnConnection(ConnectMode mode);
        bool OnDisconnection(DisconnectMode mode);
    }

    public interface IPluginKernel : IPlugin { }

    public interface ISettingsProvider : IPlugin { }

    public interface IPluginProvider : IPlugin
    {
        IPluginProvider ParentProvider { get; set; }
        void LoadPlugins();
        Assembly ResolveAssembly(string assemblyName);
    }

    public interface ICustomizable
    {
        object Settings { get; }
    }

    public interface ITraceProvider
    {
        void Add(EventType type, object sender, string message);
        void Add(string message, Exception exception);
        void Add(object sender, Exception exception);
    }

    public interface IHost
    {
        PluginStorage Plugins { get; }
        ITraceProvider Trace { get; }
    }

    public interface IPluginBase
    {
        IPlugin Instance { get; }
        string ID { get; }
    }

    /// <summary>A loaded plug-in: its instance and the id its settings are kept under.</summary>
    public class PluginBase : IPluginBase
    {
        public IPlugin Instance { get; }
        public string ID => Instance.GetType().FullName;
        internal ConnectMode Mode { get; set; }
        internal bool Connected { get; set; }

        public PluginBase(IPlugin instance, object hostDataContext)
        {
            Instance = instance ?? throw new ArgumentNullException(nameof(instance));
        }
    }

    public abstract class HostBase : IHost
    {
        protected HostBase() => Plugins = new PluginStorage(this);

        public PluginStorage Plugins { get; }
        public abstract object Object { get; }
        public abstract ITraceProvider Trace { get; }
        public abstract bool UnloadPlugin(IPluginBase plugin);
        public abstract void UnloadPlugin(DisconnectMode reason);
        public abstract void SetSessionValue(string name, object value);
        public abstract object GetSessionValue(string name);
    }

    /// <summary>The host's list of plug-ins, with its plug-in and settings providers.</summary>
    public class PluginStorage : IEnumerable<IPluginBase>
    {
        private readonly IHost _host;
        private readonly List<IPluginBase> _plugins = new List<IPluginBase>();
        private IPluginBase _pluginProvider;
        private IPluginBase _settingsProvider;

        internal PluginStorage(IHost host) => _host = host;

        public IPluginProvider PluginProvider => (IPluginProvider)_pluginProvider?.Instance;
        public ISettingsProvider SettingsProvider => (ISettingsProvider)_settingsProvider?.Instance;

        public void SetPluginProvider(IPluginBase provider)
        {
            provider.Instance.Host = _host;
            _pluginProvider = provider;
        }

        public void SetSetingsProvider(IPluginBase provider)
        {
            provider.Instance.Host = _host;
            _settingsProvider = provider;
        }

        /// <summary>Creates every public IPlugin class of the assembly and adds it, to be connected with the given mode.</summary>
        public void LoadPlugin(Assembly assembly, string source, ConnectMode mode)
        {
            foreach (Type type in assembly.GetTypes().Where(AssemblyExtensions.IsPluginType))
            {
                var plugin = (IPlugin)Activator.CreateInstance(type);
                plugin.Host = _host;
                _plugins.Add(new PluginBase(plugin, source) { Mode = mode });
            }
        }

        /// <summary>Connects each plug-in not yet connected; one that refuses or throws is traced and removed.</summary>
        public void InitializePlugins()
        {
            foreach (PluginBase plugin in _plugins.OfType<PluginBase>().Where(p => !p.Connected).ToArray())
            {
                try
                {
                    plugin.Connected = plugin.Instance.OnConnection(plugin.Mode);
                }
                catch (Exception exc)
                {
                    _host.Trace.Add(plugin, exc);
                }
                if (!plugin.Connected)
                    _plugins.Remove(plugin);
            }
        }

        public IEnumerable<IPluginBase> FindPluginType<T>() => _plugins.Where(p => p.Instance is T).ToArray();

        public void RemovePlugin(IPluginBase plugin) => _plugins.Remove(plugin);

        public void RemovePlugins() => _plugins.Clear();

        public IEnumerator<IPluginBase> GetEnumerator() => _plugins.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class AssemblyExtensions
    {
        /// <summary>Tells whether the assembly has a class that implements the interface of that full name.</summary>
        public static bool IsInterfaceImplemented(this Assembly assembly, string interfaceName)
            => assembly.GetTypes().Any(t => t.IsClass && t.GetInterface(interfaceName) != null);

        internal static bool IsPluginType(Type type)
            => type.IsClass && type.IsPublic && !type.IsAbstract && typeof(IPlugin).IsAssignableFrom(type)
               && type.GetConstructor(Type.EmptyTypes) != null;
    }
}
