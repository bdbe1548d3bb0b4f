/*
 * Checks that a note survives being stored and loaded back, through FolderStorageProvider, through
 * NextStorageProvider, and after migrating a folder space into NextStorageProvider. Each test
 * calls Start, then Open with a provider, adds a note from NewNote, then calls Open again with a
 * new provider over the same folder and compares the result with AssertReadBack. The reload only
 * meets the earlier data because Open always gives the model the same Id.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Xunit;
using ZALVIRIO.Constants;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Storage;
using ZALVIRIO.Storage.Migration;

namespace ZALVIRIO.Tests
{
    public class StorageTests
    {
        private static SystemInformationModel Start(TestEnvironment env)
        {
            var sim = env.CreateSystemInformationModel();
            sim.Init();
            return sim;
        }

        /// <summary>A model stored by the provider, loaded as the program loads a model.</summary>
        private static Model Open(SystemInformationModel sim, IStorageProvider provider)
        {
            // The Id is always the empty Guid string, so every Open over one folder builds a model
            // with the same identity as the one that saved there.
            var model = new Model(sim, new ModelConfiguration { StorageProvider = provider }, ModelKind.MetaSpace) { Id = Guid.Empty.ToString(), UID = sim.ConfigurationSettings.UID };
            new TestStorageContext(provider, model);
            sim.Models.Add(model);
            model.Load();
            return model;
        }

        /// <summary>The full-text indexer saves an entity once more, from its own thread, when it is done with it.</summary>
        private static void WaitUntilIndexed(string folder)
            => Assert.True(TestEnvironment.WaitFor(() => Directory.GetFiles(folder, "e.*.jsn", SearchOption.AllDirectories)
                .Select(StorageHelper.GetSemanticActionFromStorageRecordKey).SequenceEqual(new[] { SemanticActionKinds.TextExtractionPipelineCompleted })));

        private static Entity NewNote(string title, Rect position)
        {
            // The Uri comes from the title, so "Plans" gives "notes/Plans.txt".
            var note = new Entity(Guid.NewGuid().ToString(), title, DateTime.UtcNow, position, "DalviRia.Kinds.Concept") { Uri = "notes/" + title + ".txt" };
            note.InitProps();
            // The hash "ABC123" and the PageCount of 12L are the fixed values AssertReadBack
            // checks after reload.
            note.Props.LocalFileHash = "ABC123";
            note.Properties.Add(new Property { Id = "PageCount", Value = 12L, Confidence = 0.9, Weight = 1 });
            return note;
        }

        private static void AssertReadBack(Entity saved, IModel model)
        {
            var loaded = model.GetEntityById(saved.Id);
            Assert.NotNull(loaded);
            Assert.Equal(saved.Title, loaded.Title);
            Assert.Equal(saved.ZPos, loaded.ZPos);
            Assert.Equal(saved.Uri, loaded.Uri);
            Assert.Equal("ABC123", loaded.GetProp("LocalFileHash", string.Empty));
            // Convert.ToInt64 lets the check pass whatever numeric type the stored value is read
            // back as.
            Assert.Equal(12L, Convert.ToInt64(loaded.Properties.Single(p => p.Id == "PageCount").Value));
        }

        [Fact]
        public void EntityIsSavedAndLoadedBackThroughTheFolderStore()
        {
            using var env = new TestEnvironment();
            string folder = Path.Combine(env.Root, "Metaspace");
            var sim = Start(env);
            var model = Open(sim, new FolderStorageProvider(folder));
            var note = NewNote("Plans", new Rect(-120, 40, 200, 100));
            model.Add(note);
            // The title is changed after Add and saved with Update, so the reload checks the later
            // title, braces included.
            note.Title = "Plans for {May}";
            note.SaveChanges(SemanticActionKinds.Update);
            // Waits for the indexer's own final save before touching the folder, so that save
            // cannot land after the reload starts.
            WaitUntilIndexed(folder);
            // A record file for another Id is added; Assert.Single at the end requires the reload
            // to leave it out of the model's entities.
            File.WriteAllText(Path.Combine(folder, "e.note.json.jsn"), "{\"Id\":\"" + Guid.NewGuid() + "\",\"Title\":\"Stray\"}");

            var reloaded = Open(sim, new FolderStorageProvider(folder));

            AssertReadBack(note, reloaded);
            Assert.Single(reloaded.Entities);
        }

        [Fact]
        public void EntityIsSavedAndLoadedBackThroughTheRedisStore()
        {
            using var env = new TestEnvironment();
            string folder = Directory.CreateDirectory(Path.Combine(env.Root, "Metaspace")).FullName;
            var sim = Start(env);
            var model = Open(sim, new NextStorageProvider(folder) { NumberOfPingTriesDuringStartup = 50 });
            var note = NewNote("Budget {2025}", new Rect(10, 20, 200, 100));
            model.Add(note);
            // The first model's context is closed before a second provider opens the same folder.
            model.StorageContext.Close();

            var provider = new NextStorageProvider(folder) { NumberOfPingTriesDuringStartup = 50 };
            var reloaded = Open(sim, provider);

            AssertReadBack(note, reloaded);
            provider.Close();
            // The export must return exactly one record and set the exported flag.
            Assert.Single(provider.GetAllStorageRecords(new MigrationProvider(), "Metaspace", ModelKind.MetaSpace, out bool exported));
            Assert.True(exported);
            provider.Close();
        }

        [Fact]
        public async Task SpaceIsMigratedFromTheFolderStoreToRedis()
        {
            using var env = new TestEnvironment();
            string folder = Path.Combine(env.Root, "Metaspace");
            var sim = Start(env);
            var model = Open(sim, new FolderStorageProvider(folder));
            var note = NewNote("Roadmap", new Rect(0, 0, 200, 100));
            model.Add(note);
            WaitUntilIndexed(folder);
            var migration = new MigrationProvider();
            var errors = new System.Collections.Generic.List<int>();
            // Any progress event with a nonzero ErrorCode is kept, and Assert.Empty below fails
            // the test on it.
            migration.MigrationProgressChanged += (o, e) => { if (e.ErrorCode != 0) errors.Add(e.ErrorCode); };

            // Single requires exactly one migration source for the user, and it must be a
            // MetaSpace.
            var source = migration.IdentifySources(env.Settings.UserId).Single();
            Assert.Equal(ModelKind.MetaSpace, source.Item2);
            Assert.True(await migration.TryMigrate(source));

            Assert.Empty(errors);
            // The folder is now opened through NextStorageProvider, so the note can only come from
            // the migrated records.
            var migrated = Open(sim, new NextStorageProvider(folder) { NumberOfPingTriesDuringStartup = 50 });
            AssertReadBack(note, migrated);
        }
    }
}
