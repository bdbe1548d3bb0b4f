/*
 * Runs the program's start-up below its window against a fresh test environment and checks that it
 * reads the saved settings, builds the root space and connects the plugin host. Boot runs the
 * system information model's start steps in a fixed order and hands back the settings it read. The
 * single test saves settings first, so the run is no longer a first run, then boots and inspects
 * what the steps produced.
 */
using System;
using System.IO;
using System.Linq;
using SAL.Flatbed;
using Xunit;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;

namespace ZALVIRIO.Tests
{
    public class BootTests
    {
        /// <summary>
        /// The start below the window, in the order the Frame runs it (InitializeSystemInformationModel). The store is
        /// left out: the program's storage context indexes records with WPF's 3D types, which Mono lacks.
        /// </summary>
        private static SystemInformationModel Boot(TestEnvironment env, out ConfigurationSettings settings)
        {
            // Settings must already be saved: if none can be read, this assertion fails before any
            // model is made.
            Assert.True(ConfigurationManager.TryGetSettings(out settings));
            var sim = env.CreateSystemInformationModel();
            sim.Init();
            sim.LoadAppSpaceModels();
            sim.InitializeAppManager();
            sim.InitSALSubsystem();
            sim.InitOntologyGraph();
            // The custom ontology is built from the settings read at the top, so that read has to
            // come first.
            sim.InitCustomOntology(settings);
            sim.LoadChildProjectSpaceModels();
            return sim;
        }

        [Fact]
        public void ProgramStartsFromItsSettingsWithItsPluginsConnected()
        {
            using var env = new TestEnvironment();
            // A fresh environment starts with nothing saved, so no settings can be read and the
            // run counts as a first run.
            Assert.False(ConfigurationManager.TryGetSettings(out _));
            Assert.True(ConfigurationManager.IsFirstRun);
            // A metaspace folder is created under the environment's root and put into the settings
            // before they are saved, so the saved settings point at a folder that exists.
            env.Settings.MetaspaceFolder = Directory.CreateDirectory(Path.Combine(env.Root, "Metaspace")).FullName;
            Assert.True(ConfigurationManager.TrySaveSettings(env.Settings));

            var sim = Boot(env, out var settings);

            Assert.False(ConfigurationManager.IsFirstRun);
            Assert.Equal(env.Settings.UserId, settings.UserId);
            Assert.Equal(env.Settings.UID.EntityId, settings.UID.EntityId);
            Assert.True(sim.RootModel.IsRoot);
            // No child spaces exist yet, so the model list is empty and the last changed model is
            // the root model, which has no configuration of its own.
            Assert.Empty(sim.Models);
            sim.SetLastChangedModelAsCurrent();
            Assert.Same(sim.RootModel, sim.CurrentModel);
            Assert.Null(sim.CurrentModelConfiguration);
            Assert.NotNull(AppManager.Instance);
            Assert.True(sim.TryGetKind("DalviRia.Kinds.Documents.PdfDocument", out _));
            var plugins = sim.Host.Plugins.Select(p => p.Instance).ToList();
            Assert.Contains(plugins, p => p is IPluginKernel);
            // The plugin counts are exact: two of one processor kind and one of the full-text
            // extraction kind, and every plugin's host must be the model's host.
            Assert.Equal(2, plugins.OfType<ICallavioProcessor>().Count());
            Assert.Single(plugins.OfType<IFullTextSearchExtractionProcessor>());
            Assert.All(plugins, p => Assert.Same(sim.Host, p.Host));
        }
    }
}
