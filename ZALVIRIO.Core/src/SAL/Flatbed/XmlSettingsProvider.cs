/*
 * Stores per-plugin settings in two places: named values go into an XML-backed dataset, and binary
 * blobs go into files in a folder for each plugin under the settings folder. In the dataset,
 * Assembly rows are keyed by plugin ID, and AssemblyValues rows are keyed by assembly ID and value
 * name. Each public call first maps the IPlugin instance to the host's loaded-plugin wrapper,
 * whose ID names both the assembly row and the blob folder. Reads never add rows; writes create
 * the assembly row on demand. Dataset changes reach disk through the base class's thread-pool
 * SaveAsync, while blob files are written or deleted at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ZendeRio.Bll;
using ZALVIRIO.Core;
using ZALVIRIO.Plugins;

namespace SAL.Flatbed
{
    /// <summary>
    /// Delivers access to the settings of the host and plugins.
    /// </summary>
    public class XmlSettingsProvider : BllBase<AssemblyDataSet, AssemblyDataSet.AssemblyRow>, ISettingsProvider, IPlugin
    {
        #region ISettingsProvider Members

        public IHost Host { get; set; }
        public object InvokeMessage(string message, params object[] args)
        {
            // No message is handled; every message yields null.
            return null;
        }

        public bool OnConnection(ConnectMode mode)
        {
            return true;
        }
        public bool OnDisconnection(DisconnectMode mode)
        {
            // Disposing releases the base class's dataset and file watcher, so the provider should
            // not be used after disconnection.
            Dispose();

            return true;
        }

        public string SettingsFolder
        {
            get { return SystemInformationModel.Instance.PluginsSettingsFolder; }
        }

        public ISettingsProvider ParentProvider { get; set; }

        /// <summary>
        /// Looks up by numeric AssemblyID and returns null when no row matches; unlike the plugin
        /// indexer, this needs no loaded plugin.
        /// </summary>
        public AssemblyDataSet.AssemblyRow this[int ID]
        {
            get
            {
                return DataSet.Assembly.FirstOrDefault(p => p.AssemblyID == ID);
            }
        }

        public AssemblyDataSet.AssemblyRow this[IPlugin plugin]
        {
            get
            {
                // Throws ArgumentException for a plugin the host has not loaded; a loaded plugin
                // with nothing stored yields null rather than a new row.
                IPluginBase plg = GetPluginWrapper(plugin);
                return GetAssemblyRow(plg, false);
            }
        }

        public AssemblyDataSet.AssemblyRow[] Assemblies
        {
            get
            {
                return DataSet.Assembly.ToArray();
            }
        }
        #endregion

        public override string ConfigFileName
        {
            // This is a full path under the settings folder, so the base class uses it as is once
            // that folder exists.
            get { return Path.Combine(SettingsFolder, "Assembly.config"); }
        }

        public XmlSettingsProvider(IHost host)
            : base(0)
        {
            if (host == null)
                throw new ArgumentNullException("host");

            Host = host;
            // Reads Assembly.config if it exists and starts watching it so outside edits reload
            // the dataset; a missing file leaves the dataset empty.
            Load(false);
        }

        private IPluginBase GetPluginWrapper(IPlugin plugin)
        {
            // Plugins are matched by reference to their instance, so another object of the same
            // plugin type is not found.
            IPluginBase plg = Host.Plugins.FirstOrDefault(p => p.Instance == plugin);
            if (plg == null)
                throw new ArgumentException(string.Format(
                    "Plugin {0} not found in list of loaded plugins", plugin.GetType().Assembly.GetName().Name));

            return plg;
        }

        private AssemblyDataSet.AssemblyRow GetAssemblyRow(IPluginBase plugin, bool createIfNotFound)
        {
            // The row whose AssemblyName equals the wrapper's ID is used; if several match, the
            // first wins.
            AssemblyDataSet.AssemblyRow asm = DataSet.Assembly.FirstOrDefault(p => p.AssemblyName == plugin.ID);

            if (asm == null && createIfNotFound)
                asm = DataSet.Assembly.AddAssemblyRow(plugin.ID);

            return asm;
        }

        private string GetPluginBlobFolder(IPluginBase plugin)
        {
            // For example, a plugin with ID "Foo" keeps its blobs in the settings folder's "Foo"
            // subfolder, one file per key.
            return Path.Combine(SettingsFolder, plugin.ID);
        }

        protected override void OnSaveAsyncException(Exception exc)
        {
            // Errors from the background save are sent to the host trace, since no caller is
            // waiting on the thread-pool work item.
            Host.Trace.Add(this, exc);
        }

        #region Assembly Parameters

        public object LoadAssemblyParameter(IPlugin plugin, string key)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            // The indexer throws if the plugin is not loaded; a null row means nothing is stored
            // yet, so the result is null.
            AssemblyDataSet.AssemblyRow asm = this[plugin];
            return asm == null ? null : LoadAssemblyParameterI(asm, key);
        }
        private object LoadAssemblyParameterI(AssemblyDataSet.AssemblyRow asm, string key)
        {
            AssemblyDataSet.AssemblyValuesRow value = GetAssemblyParameter(asm.AssemblyID, key);

            return value == null ? null : value.Value;
        }

        private IEnumerable<AssemblyDataSet.AssemblyValuesRow> GetAssemblyParameterInternal(IPluginBase plugin)
        {
            AssemblyDataSet.AssemblyRow asm = GetAssemblyRow(plugin, false);

            if (asm == null)
                return new AssemblyDataSet.AssemblyValuesRow[] { };
            else
                return GetAssemblyParameter(asm.AssemblyID);
        }

        /// <summary>
        /// Loads a blob
        /// </summary>
        /// <param name="key">The key of the blob to load</param>       
        /// <param name="plugin">The plugin for that asm</param>
        /// <returns>blob as stream</returns>      
        public Stream LoadAssemblyBlob(IPlugin plugin, string key)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            string pluginFolder = GetPluginBlobFolder(GetPluginWrapper(plugin));
            FileInfo fi = new FileInfo(Path.Combine(pluginFolder, key));
            // A missing blob yields null; the caller owns the opened stream and must dispose it.
            if (fi.Exists)
                return fi.OpenRead();
            else
                return null;
        }

        public void LoadAssemblyParameters<T>(IPlugin plugin, T settings) where T : class
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            if (settings == null)
                throw new ArgumentNullException("settings");

            IPluginBase plg = GetPluginWrapper(plugin);
            // With no stored row the settings object is left untouched, keeping its own defaults.
            AssemblyDataSet.AssemblyRow asm = GetAssemblyRow(plg, false);

            if (asm != null)
            {
                Type type = settings.GetType();
                PropertyInfo[] settingsInfo = type.GetProperties();
                foreach (PropertyInfo param in settingsInfo)
                {
                    // Each writable public property is filled from the value stored under its
                    // exact name; a name with no stored value gives null.
                    if (param.CanWrite)
                    {
                        object value = LoadAssemblyParameterI(asm, param.Name);
                        try
                        {
                            // A stored value whose type does not fit the property raises
                            // ArgumentException, which is traced, and only that property is
                            // skipped.
                            param.SetValue(settings, value, null);
                        }
                        catch (ArgumentException exc)
                        {
                            Host.Trace.Add(this, exc);
                        }
                    }
                }
            }
        }

        public IEnumerable<KeyValuePair<string, object>> LoadAssemblyParameters(IPlugin plugin)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            IPluginBase plg = GetPluginWrapper(plugin);
            // The select is deferred, so the pairs reflect the dataset as it is when enumerated; a
            // plugin with no row gives an empty sequence.
            return GetAssemblyParameterInternal(plg).Select(p => new KeyValuePair<string, object>(p.ValueName, p.Value));
        }

        private AssemblyDataSet.AssemblyValuesRow GetAssemblyParameter(int assemblyID, string key)
        {
            // Linear scan; keys match by ordinal, case-sensitive string equality.
            return DataSet.AssemblyValues.FirstOrDefault(p => p.AssemblyID == assemblyID && p.ValueName == key);
        }

        private IEnumerable<AssemblyDataSet.AssemblyValuesRow> GetAssemblyParameter(int assemblyID)
        {
            return from c in DataSet.AssemblyValues
                   where c.AssemblyID == assemblyID
                   select c;
        }

        public void SaveAssemblyParameters(IPlugin plugin)
        {
            ICustomizable customPlugin = plugin as ICustomizable;
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            // Only plugins implementing ICustomizable with a non-null Settings object can be saved
            // this way.
            if (customPlugin == null)
                throw new ArgumentException("Plugin does not support customization");

            if (customPlugin.Settings == null)
                throw new ArgumentNullException("Plugin.Settings");

            // The assembly row is created here if the plugin has never stored anything.
            AssemblyDataSet.AssemblyRow asm = GetAssemblyRow(GetPluginWrapper(plugin), true);

            Type type = customPlugin.Settings.GetType();
            PropertyInfo[] pinfo = type.GetProperties();
            foreach (PropertyInfo param in pinfo)
            {
                // Each readable property is written with save false, so the whole batch is written
                // by the single SaveAsync below.
                if (param.CanRead)
                {
                    object value = param.GetValue(customPlugin.Settings, null);
                    SaveAssemblyParameter(asm, param.Name, value, false);
                }
            }

            SaveAsync();
        }

        public void SaveAssemblyParameter(IPlugin plugin, string key, object value)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            AssemblyDataSet.AssemblyRow asm = GetAssemblyRow(GetPluginWrapper(plugin), true);
            // Passing true queues a background save for this single value.
            SaveAssemblyParameter(asm, key, value, true);
        }

        private void SaveAssemblyParameter(AssemblyDataSet.AssemblyRow asm, string key, object value, bool save)
        {
            // An existing value row for this key is updated in place; otherwise a new row is
            // added.
            AssemblyDataSet.AssemblyValuesRow param = GetAssemblyParameter(asm.AssemblyID, key);

            if (value != null)
            {
                Type t = value.GetType();
                // Enums are stored as their underlying integer, for example an int-based enum
                // member becomes its int value.
                if (t.IsEnum)
                    value = Convert.ChangeType(value, Enum.GetUnderlyingType(t));
            }

            if (param == null)
                DataSet.AssemblyValues.AddAssemblyValuesRow(asm.AssemblyID, key, value);
            else
            {
                // AcceptChanges ends the edit begun here and marks the row unchanged.
                param.BeginEdit();
                param.Value = value;
                param.AcceptChanges();
            }

            if (save)
                SaveAsync();
        }

        /// <summary>
        /// Saves a blob
        /// </summary>
        /// <param name="key">The key of the blob to save</param>
        ///<param name="value">The blob</param>
        public void SaveAssemblyBlob(IPlugin plugin, string key, Stream value)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            if (value == null)
                throw new ArgumentNullException("value");

            string pluginFolder = GetPluginBlobFolder(GetPluginWrapper(plugin));
            // The blob folder is created on the first blob saved.
            if (!Directory.Exists(pluginFolder))
                Directory.CreateDirectory(pluginFolder);

            // File.Create replaces any existing blob stored under the same key.
            using (FileStream fs = File.Create(Path.Combine(pluginFolder, key)))
            {
                // The whole stream is buffered, so it must be seekable: Length sizes the buffer
                // and Position is reset to 0 before reading.
                byte[] buffer = new byte[value.Length];
                value.Position = 0;
                value.Read(buffer, 0, buffer.Length);
                fs.Write(buffer, 0, buffer.Length);
                fs.Flush();
            }
        }

        public void RemoveAssemblyParameter(IPlugin plugin)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            IPluginBase plg = GetPluginWrapper(plugin);
            // ToArray materialises the deferred query so rows are not removed from the table while
            // it is still being enumerated.
            AssemblyDataSet.AssemblyValuesRow[] valueRows = GetAssemblyParameterInternal(plg).ToArray();

            foreach (AssemblyDataSet.AssemblyValuesRow valueRow in valueRows)
                DataSet.AssemblyValues.RemoveAssemblyValuesRow(valueRow);

            // delete the plugin blob directory
            var blobDir = GetPluginBlobFolder(plg);
            // Deletes the blob folder with all its files; this happens on disk at once, unlike the
            // dataset changes.
            DirectoryInfo di = new DirectoryInfo(blobDir);
            if (di.Exists)
                di.Delete(true);

            // The assembly row is removed after its value rows, and one save below writes all
            // removals.
            AssemblyDataSet.AssemblyRow asm = GetAssemblyRow(plg, false);
            if (asm != null)
                DataSet.Assembly.RemoveAssemblyRow(asm);
            SaveAsync();
        }

        public bool RemoveAssemblyParameter(IPlugin plugin, string key)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            bool ret = false;
            // Returns false when the plugin has no row or no value for the key; a save is queued
            // only when a row was removed.
            AssemblyDataSet.AssemblyRow asm = this[plugin];

            if (asm != null)
            {
                AssemblyDataSet.AssemblyValuesRow param = GetAssemblyParameter(asm.AssemblyID, key);
                ret = param != null;

                if (ret)
                {
                    DataSet.AssemblyValues.RemoveAssemblyValuesRow(param);
                    SaveAsync();
                }
            }
            return ret;
        }

        /// <summary>
        /// Removes a blob
        /// </summary>
        /// <param name="key">The key of the blob to remove</param>
        /// <param name="plugin">The plugin for that asm</param>
        /// <returns>always true</returns>     
        public bool RemoveAssemblyBlob(IPlugin plugin, string key)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            string pluginFolder = GetPluginBlobFolder(GetPluginWrapper(plugin));
            FileInfo fi = new FileInfo(Path.Combine(pluginFolder, key));
            // A missing blob file is not an error.
            if (fi.Exists)
                fi.Delete();
            return true;
        }
        #endregion
    }
}
