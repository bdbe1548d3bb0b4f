using System;
using System.Data;
using System.CodeDom.Compiler;
using System.IO;
using System.Threading;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;

namespace ZendeRio.Bll
{
    /// <summary>
    /// Access to strongly-typed rows of DataSet.
    /// </summary>
    /// <remarks>This class should be derived from for each dataset in application.</remarks>
    /// <typeparam name="T">typed DataSet</typeparam>
    /// <typeparam name="U">typed DataRow</typeparam>
    [GeneratedCode("Sample Author", "1.0.0.0")]
    public abstract class BllBase<T, U> : IDisposable
        where T : DataSet, new() where U : DataRow
    {
        private object _lock;
        private object _saveLock;

        private T _dataSet;
        private readonly int _tableId;
        private string _configFileName;

        private FileSystemWatcher _watcher;

        /// <summary>
        /// Gets or sets the path to file where dataset should be saved.
        /// </summary>
        public virtual string ConfigFileName
        {
            get { return _configFileName; }
            set { _configFileName = value; }
        }

        /// <summary>
        /// Gets typed DataSet used to store data in the memory.
        /// </summary>
        public T DataSet
        {
            get { return _dataSet; }
        }

        /// <summary>
        /// Determines whether data exist.
        /// </summary>
        public bool IsRowExists
        {
            get { return Table.Rows.Count > 0; }
        }

        /// <summary>
        /// Gets default DataTable associated with TableId.
        /// </summary>
        public DataTable Table
        {
            get { return DataSet.Tables[TableId]; }
        }

        /// <summary>
        /// Gets default DataRow.
        /// </summary>
        public virtual U Row
        {
            get { return IsRowExists ? this[0] : null; }
        }

        /// <summary>
        /// Gets DataRow from data table by index.
        /// </summary>
        public virtual U this[int index]
        {
            get { return IsRowExists ? (U)(object)Table.Rows[index] : null; }
        }

        /// <summary>
        /// Gets the id of the table in TableNames array from all of typed datasets.
        /// </summary>
        protected int TableId
        {
            get { return _tableId; }
        }

        /// <summary>
        /// Occurs when save proccess completed.
        /// </summary>
        public event EventHandler<EventArgs> SaveCompeted;

        #region .ctors

        /// <summary>
        /// Initializes a new instance of the BllBase class.
        /// </summary>
        /// <param name="tableId">id of the table in the dataset</param>
        protected BllBase(int tableId)
            : this(string.Empty, tableId)
        { }

        /// <summary>
        /// Initializes a new instance of the BllBase class.
        /// </summary>
        /// <param name="configFileName">path to xml file in which data should be saved</param>
        /// <param name="tableId">id of the table in the dataset</param>
        protected BllBase(string configFileName, int tableId)
            : this(configFileName, tableId, new T())
        { }

        /// <summary>
        /// Initializes a new instance of the BllBase class.
        /// </summary>
        /// <param name="configFileName">path to xml file in which data should be saved</param>
        /// <param name="tableId">id of the table in the dataset</param>
        /// <param name="dataSet">typed dataset</param>
        protected BllBase(string configFileName, int tableId, T dataSet)
        {
            this._lock = new object();
            this._saveLock = new object();
            this._tableId = tableId;
            this._dataSet = dataSet;
            this._configFileName = configFileName;

            if (!(DataSet.Tables.Count > TableId))
                throw new OverflowException("Table length is too big");
        }

        #endregion

        #region FileSystemWatcher

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                try
                {
                    if (_watcher.EnableRaisingEvents)
                    {
                        _watcher.EnableRaisingEvents = false;
                        try { Load(true); }
                        catch (IOException) { }
                    }
                }
                finally
                {
                    _watcher.EnableRaisingEvents = true;
                }
            }
        }

        private void RegisterFileWatcher(string filePath)
        {
            if (_watcher == null)
            {
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
                _watcher.NotifyFilter = NotifyFilters.LastWrite;
                _watcher.Changed += watcher_Changed;
                _watcher.Disposed += watcher_Disposed;
                _watcher.EnableRaisingEvents = true;
            }
        }

        private void watcher_Disposed(object sender, EventArgs e)
        {
            _watcher = null;
        }

        #endregion

        #region Manipulating file

        /// <summary>
        /// Loads data from file.
        /// </summary>
        /// <param name="isReload">Specifies whether following load operation call is based on changed file by another user. It should call only from FileSystemWather event.</param>
        public virtual void Load(bool isReload)
        {
            lock (_lock)
            {
                string configFilePath = GetConfigFilePath();

                if (File.Exists(configFilePath))
                {
                    try
                    {
                        if (isReload)
                        {
                            using (var ds = new DataSet())
                                ds.ReadXml(configFilePath, XmlReadMode.IgnoreSchema);
                            DataSet.Clear();
                        }

                        DataSet.ReadXml(configFilePath, XmlReadMode.IgnoreSchema);
                    }
                    catch (XmlException) { }
                    finally
                    {
                        RegisterFileWatcher(configFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Saves data.
        /// </summary>        
        public virtual void Save()
        {
            SaveAsync(this);
        }

        /// <summary>
        /// Saves data to file asynchronously.
        /// </summary>
        public virtual void SaveAsync()
        {
            ThreadPool.QueueUserWorkItem(SaveAsync, this);
        }

        private static void SaveAsync(object state)
        {
            BllBase<T, U> self = (BllBase<T, U>)state;

            lock (self._lock)
            {
                string configFilePath = self.GetConfigFilePath();

                try
                {
                    if (self._watcher != null)
                        self._watcher.EnableRaisingEvents = false;

                    using (var memStream = new MemoryStream())
                    {
                        self.DataSet.WriteXml(memStream, XmlWriteMode.IgnoreSchema);
                        using (FileStream fileStream = new FileStream(configFilePath, FileMode.Create, FileAccess.Write))
                        {
                            memStream.WriteTo(fileStream);
                        }
                    }

                    self.OnSaveCompleted();
                }
                catch (Exception exc)
                {
                    self.OnSaveAsyncException(exc);
                }
                finally
                {
                    if (self._watcher == null)
                        self.RegisterFileWatcher(configFilePath);
                    else
                        self._watcher.EnableRaisingEvents = true;
                }
            }
        }

        /// <summary>
        /// Removes data.
        /// </summary>
        public void Clear()
        {
            foreach (DataTable tbl in DataSet.Tables)
                tbl.Rows.Clear();
        }

        /// <summary>
        /// Removes data from current table.
        /// </summary>
        public void ClearTable()
        {
            Table.Rows.Clear();
        }


        /// <summary>
        /// Deletes file.
        /// </summary>
        public virtual void Delete()
        {
            File.Delete(GetConfigFilePath());
        }

        #endregion

        #region Utils

        /// <summary>
        /// Called when exception during asynchronous operation on the save data is occured.
        /// </summary>
        /// <param name="exc">exception</param>
        protected virtual void OnSaveAsyncException(Exception exc)
        {
        }

        /// <summary>
        /// Returns path to file to which data should be saved.
        /// </summary>
        /// <returns>file path</returns>
        protected virtual string GetConfigFilePath()
        {
            Type type = AppDomain.CurrentDomain.GetType();
            PropertyInfo property = type.GetProperty("BaseDirectory");
            string baseDirecory = property == null ? string.Empty :
                (string)property.GetValue(AppDomain.CurrentDomain, null);

            if (ConfigFileName.StartsWith("~"))
            {
                return Path.Combine(baseDirecory, ConfigFileName.Remove(0, 2).Replace('/', '\\'));
            }
            else if (Directory.Exists(Path.GetDirectoryName(ConfigFileName)))
                return ConfigFileName;

            return Path.Combine(baseDirecory, ConfigFileName);
        }

        /// <summary>
        /// Raised when save proccess completed.
        /// </summary>
        private void OnSaveCompleted()
        {
            EventHandler<EventArgs> handler = SaveCompeted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool isManaged)
        {
            if (isManaged)
            {
                if (_dataSet != null)
                    _dataSet.Dispose();

                if (_watcher != null)
                    _watcher.Dispose();
            }
        }
    }
}
