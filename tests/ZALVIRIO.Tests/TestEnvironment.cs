using System;
using System.IO;
using Xunit;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVIRIO.Tests
{
    /// <summary>A root folder of the test's own, with the settings and the system information model the program makes.</summary>
    public sealed class TestEnvironment : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "zalvirio-tests", Guid.NewGuid().ToString("N"));
        public ConfigurationSettings Settings { get; }

        public TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            ConfigurationManager.RootFolderPath = Root;
            Settings = new ConfigurationSettings
            {
                AppMode = AppMode.Full,
                UserId = "tester@example.org",
                UID = new EntityRef { EntityId = Guid.NewGuid().ToString(), ModelId = Guid.Empty.ToString() },
                MetaspaceFolder = Path.Combine(Root, "Metaspace")
            };
        }

        private readonly System.Collections.Generic.List<SystemInformationModel> _models = new System.Collections.Generic.List<SystemInformationModel>();

        public SystemInformationModel CreateSystemInformationModel(RootModelConfiguration root = null)
        {
            var sim = new SystemInformationModel(new SystemInformationModelConfiguration
            {
                ConfigurationSettings = Settings,
                RootModelConfiguration = root ?? new RootModelConfiguration()
            });
            _models.Add(sim);
            return sim;
        }

        /// <summary>
        /// Waits up to ten seconds for the condition, which background threads make true. With no UI dispatcher
        /// (Mono's can't invoke across threads) they change what the condition reads as it reads it, so a
        /// read that meets a change in progress is tried again.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!Holds(condition))
            {
                if (DateTime.UtcNow > until)
                    return false;
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        private static bool Holds(Func<bool> condition)
        {
            try { return condition(); }
            catch (InvalidOperationException) { return false; }
        }

        public void Dispose()
        {
            foreach (var sim in _models)
            {
                sim.ShutdownStorageContexts();
                sim.ShutdownInformationProcessors();
                if (sim.FullTextSearchIndexer != null)
                {
                    // The indexer's thread dies on a job it is running when the index closes under it.
                    WaitFor(() => sim.FullTextSearchIndexer.JobsInProgressCount == 0 && ZALVIRIO.Semantic.Text.Indexing.FullTextSearchIndexingService.Count == 0);
                    sim.StopFullTextSearchIndexer();
                }
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
