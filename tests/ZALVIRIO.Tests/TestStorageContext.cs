using System.Collections.Generic;
using System.Linq;
using ZALVIRIO.Constants;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Storage;

namespace ZALVIRIO.Tests
{
    /// <summary>
    /// The storage context of the tests' models. The program's StorageContext indexes records in space and time
    /// with WPF's 3D types (PresentationCore), which Mono lacks, so here records are indexed by id and change time
    /// alone, and the newest version of each is loaded, lists first, as StorageContext does.
    /// </summary>
    internal sealed class TestStorageContext : IStorageContext
    {
        private readonly IStorageProvider _provider;
        private readonly List<string> _keys = new List<string>();

        public TestStorageContext(IStorageProvider provider, Model model)
        {
            _provider = provider;
            Model = model;
            provider.Context = this;
            model.StorageContext = this;
        }

        public IModel Model { get; set; }
        public IStorageProvider StorageProvider => _provider;
        public bool Load() => _provider.Load();
        public void AddStorageRecordKeyToIndex(string recordKey, StorageRecordKinds recordKind) => _keys.Add(recordKey);

        public void InitIndex()
        {
            var newest = _keys.GroupBy(StorageHelper.GetIdFromStorageRecordKey).Select(g => g.OrderBy(k => k.GetChangeDateFromStorageRecordKey()).Last()).ToList();
            _provider.LoadEntitiesByKeys(newest.Where(k => System.IO.Path.GetFileName(k).StartsWith("e.list") || System.IO.Path.GetFileName(k).StartsWith("e.alist")).ToList());
            _provider.LoadEntitiesByKeys(newest.Where(k => !System.IO.Path.GetFileName(k).StartsWith("e.list") && !System.IO.Path.GetFileName(k).StartsWith("e.alist")).ToList());
        }

        public bool AddEntity(string entityJson, bool enableNotifications) => Model.LoadEntityJson(entityJson, enableNotifications);
        public IEntity LoadEntity(string entityJson) => Model.LoadEntityJson(entityJson);
        public void SaveEntity(IEntity entity, SemanticActionKinds semanticAction, bool force) => _provider.SaveEntity(entity, semanticAction, force);
        public void Close() => _provider.Close();
    }
}
