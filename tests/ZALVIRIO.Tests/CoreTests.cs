/*
 * Tests parts of the core one at a time below the window: settings saved through the plugin and
 * app paths and read back by a second reader, the app manager's open callbacks, the spatial
 * lookups of a model and of a collection, and finding a sync folder from a host database file.
 * Tests that need files each use their own TestEnvironment. Two tests change state the whole
 * thread or process shares, the synchronization context and the APPDATA variable, and put it back
 * in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SAL.Flatbed;
using Xunit;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Sync.Providers.Files;

namespace ZALVIRIO.Tests
{
    public class CoreTests
    {
        [Fact]
        public void PluginSettingIsSavedAndReadBack()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            // Only these two start steps are run, and the provider used below is taken from the
            // plugin host they set up.
            sim.InitializeAppManager();
            sim.InitSALSubsystem();
            var kernel = sim.Host.Plugins.FindPluginType<IPluginKernel>().Single().Instance;
            // The cast requires the host's settings provider to be the XML one; any other provider
            // makes this line throw.
            var provider = (XmlSettingsProvider)sim.Host.Plugins.SettingsProvider;
            using var saved = new ManualResetEventSlim();
            // The test waits for this event before rereading, so the read can't run ahead of the
            // write.
            provider.SaveCompeted += (o, e) => saved.Set();

            provider.SaveAssemblyParameter(kernel, "Greeting", "hello");

            // Up to ten seconds are allowed; if the event never fires, the test fails here instead
            // of reading back stale data.
            Assert.True(saved.Wait(TimeSpan.FromSeconds(10)));
            // A second provider over the same host reads the value back instead of the one that
            // wrote it; a parameter that was never saved comes back null.
            var reread = new XmlSettingsProvider(sim.Host);
            Assert.Equal("hello", reread.LoadAssemblyParameter(kernel, "Greeting"));
            Assert.Null(reread.LoadAssemblyParameter(kernel, "Missing"));
        }

        /// <summary>The UI thread while it waits: what is posted back to it does not run.</summary>
        private sealed class WaitingUiThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Every posted callback is dropped, so any continuation that tries to resume on this
            /// context never runs, as on a UI thread blocked in a wait.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) { }
        }

        [Fact]
        public async Task AppSettingsWithAnAccountAreSavedAndReadBack()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            sim.InitializeAppManager();
            string appId = Guid.NewGuid().ToString();
            // The caller's context is kept so it can be put back in finally; while the dropping
            // context is installed, continuations posted to it on this thread are lost.
            var previous = SynchronizationContext.Current;

            // The apps wait on the UI thread for AppManager.GetAppSettings, which awaits the read. (An app can't be
            // made here: the app interface names its WPF pane, which Mono can't load.)
            SynchronizationContext.SetSynchronizationContext(new WaitingUiThreadContext());
            try
            {
                async Task<IAppSettings> ReadAsTheAppManagerDoes() => (await ConfigurationManager.TryGetAppSettings(appId)).Item2;
                // Wait blocks this thread as the UI thread would. The read must complete without
                // any continuation running through the context installed above, or the five-second
                // wait returns false and the test fails.
                Assert.True(ReadAsTheAppManagerDoes().Wait(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            // Back on the original context, settings are found even for a new app id, and they
            // start with no accounts.
            var (found, settings) = await ConfigurationManager.TryGetAppSettings(appId);
            Assert.True(found);
            Assert.Empty(settings.Accounts);
            // The account's expiry is DateTime.MaxValue, the extreme value that must survive the
            // round trip.
            settings.Accounts.Add(AppManager.Instance.CreateAppAccount("acc-1", "Work", null, "me@example.org", "s3cret", "tok", "me", "Me", "", null, null, DateTime.UtcNow, DateTime.MaxValue));
            Assert.True(await AppManager.Instance.TrySaveAppSettings(settings));

            var (readBack, reread) = await ConfigurationManager.TryGetAppSettings(appId);
            Assert.True(readBack);
            // The reread settings must hold exactly one account of the concrete AppAccount type,
            // with its id, token and expiry kept.
            var account = Assert.IsType<AppAccount>(Assert.Single(reread.Accounts));
            Assert.Equal("acc-1", account.AccountId);
            Assert.Equal("tok", account.Token);
            Assert.Equal(DateTime.MaxValue, account.TLDeath);
        }

        [Fact]
        public void AppManagerOpensAnEntityThroughTheCallbackRegisteredForItsKind()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            sim.InitializeAppManager();
            IEntity opened = null;

            // RegisterKind also hands the kind's WPF data template on, which Mono can't load; the open verb is the part that opens.
            Assert.True(AppManager.Instance.RegisterOpenVerbForKind(e => opened = e, "Test.Kinds.Note", Guid.Empty));
            Assert.False(AppManager.Instance.RegisterOpenVerbForKind(e => { }, "Test.Kinds.Note", Guid.Empty));
            var note = new Entity(Guid.NewGuid().ToString(), DateTime.UtcNow, new Rect(0, 0, 10, 10), "Test.Kinds.Note");
            // The callback is found by the entity's kind and receives the entity itself.
            AppManager.Instance.OpenEntity(note);

            Assert.Same(note, opened);
        }

        [Fact]
        public void ModelFindsItsEntitiesByIdAndByArea()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            var model = new Model(sim, new ModelConfiguration(), ModelKind.Space) { Id = Guid.NewGuid().ToString() };
            var near = new Entity(Guid.NewGuid().ToString(), "Near", DateTime.UtcNow, new Rect(10, 10, 50, 50), "Test.Kinds.Note");
            var far = new Entity(Guid.NewGuid().ToString(), "Far", DateTime.UtcNow, new Rect(5000, 5000, 50, 50), "Test.Kinds.Note");
            // Rect.Empty gives this entity no place in space, so it is counted below but found by
            // no area.
            var unplaced = new Entity(Guid.NewGuid().ToString(), "Unplaced", DateTime.UtcNow, Rect.Empty, "Test.Kinds.Note");

            model.Add(near);
            model.Add(far);
            model.Add(unplaced);
            // Adding the same entity a second time does not add it again: the count stays at
            // three.
            model.Add(near);

            Assert.Equal(3, model.Entities.Count);
            Assert.Same(far, model.GetEntityById(far.Id));
            // Adding also sets the entity's ModelContext to the model.
            Assert.Same(model, far.ModelContext);
            Assert.Null(model.GetEntityById(Guid.NewGuid().ToString()));
            // GetEntitiesWithinViewbox returns entities, while Query returns their indexes in the
            // collection. The far entity at 5000,5000 is found by the box from 4900 to 5200 and
            // not by the one from 0 to 100.
            Assert.Equal(new[] { near }, model.Entities.GetEntitiesWithinViewbox(new Rect(0, 0, 100, 100)));
            Assert.Equal(new[] { far.Index }, model.Entities.Query(new Rect(4900, 4900, 300, 300)));
        }

        [Fact]
        public void EntitiesAddedAsARangeAreFoundByArea()
        {
            var entities = new System.Semantic.Spatial.Collections.SpatialRangeObservableCollection<IEntity>();
            var placed = new Entity(Guid.NewGuid().ToString(), DateTime.UtcNow, new Rect(10, 10, 50, 50), "Test.Kinds.Note");

            // The second item at 900,900 lies outside the box from 0 to 100, so only the first is
            // expected. Items added as a range must still be indexed by area.
            entities.AddRange(new IEntity[] { placed, new Entity(Guid.NewGuid().ToString(), DateTime.UtcNow, new Rect(900, 900, 5, 5), "Test.Kinds.Note") });

            Assert.Equal(new IEntity[] { placed }, entities.GetEntitiesWithinViewbox(new Rect(0, 0, 100, 100)));
        }

        [Fact]
        public void DropboxSyncRootIsReadFromItsHostDatabase()
        {
            using var env = new TestEnvironment();
            string appData = Path.Combine(env.Root, "AppData");
            string syncRoot = Directory.CreateDirectory(Path.Combine(env.Root, "Dropbox folder")).FullName;
            Directory.CreateDirectory(Path.Combine(appData, "Dropbox"));
            // The second line of the host database is the sync folder's path, UTF-8 encoded as
            // base64; these assertions check only that line.
            File.WriteAllLines(Path.Combine(appData, "Dropbox", "host.db"), new[] { "0123abcd", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(syncRoot)) });
            string previous = Environment.GetEnvironmentVariable("APPDATA");
            // The provider is pointed at the test's host database through APPDATA, and the
            // variable is restored in finally because other tests in the process share it.
            Environment.SetEnvironmentVariable("APPDATA", appData);
            try
            {
                Assert.True(DropboxFileSyncProvider.TryGetSyncRoot(out var root));
                Assert.Equal(syncRoot, root);
                var provider = new DropboxFileSyncProvider();
                // A folder below the sync root counts as a sync folder even though it was never
                // created; the app data folder, outside the root, does not.
                Assert.True(provider.IsSyncFolder(Path.Combine(syncRoot, "Project")));
                Assert.False(provider.IsSyncFolder(appData));
            }
            finally
            {
                Environment.SetEnvironmentVariable("APPDATA", previous);
            }
        }
    }
}
