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

        public SystemInformationModel CreateSystemInformationModel(RootModelConfiguration root = null)
            => new SystemInformationModel(new SystemInformationModelConfiguration
            {
                ConfigurationSettings = Settings,
                RootModelConfiguration = root ?? new RootModelConfiguration()
            });

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
