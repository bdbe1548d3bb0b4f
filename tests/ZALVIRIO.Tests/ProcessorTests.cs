/*
 * Runs files through the live processors. A model is booted, a space is added, and a file is
 * linked into it. Background processors then classify the file, read its metadata or extract its
 * text, so the assertions wait in TestEnvironment.WaitFor until the outcome shows or ten seconds
 * pass. The document test also republishes the entity on a pipeline topic to check reprocessing.
 * The text test calls the extraction plug-in directly rather than going through a space.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using Xunit;
using ZALVIRIO.Core;
using ZALVIRIO.Plugins;

namespace ZALVIRIO.Tests
{
    public class ProcessorTests
    {
        /// <summary>The boot steps that bring the processors up (pipeline, apps registry, plug-in host, ontology), and a space.</summary>
        private static SystemInformationModel Start(TestEnvironment env)
        {
            var sim = env.CreateSystemInformationModel();
            sim.Init();
            sim.InitializeAppManager();
            sim.InitSALSubsystem();
            sim.InitOntologyGraph();
            // The space becomes Models[0], which AddFile links every file into.
            sim.Models.Add(new Model(sim, new ModelConfiguration(), ModelKind.Space) { Id = Guid.NewGuid().ToString() });
            return sim;
        }

        /// <summary>Links the file into the space the way a drop and Local Folders do.</summary>
        private static IEntity AddFile(TestEnvironment env, SystemInformationModel sim, string path)
            => sim.Models[0].AddEntityLinkToFile(path, Path.GetFileName(path), string.Empty, null, new Rect(0, 0, 100, 100), sim.Dispatcher, null, false, false, true);

        [Fact]
        public void PictureFileIsClassifiedAsAPicture()
        {
            using var env = new TestEnvironment();
            var sim = Start(env);
            // The upper-case extension is part of the case under test: the file must still be
            // classified as a picture.
            string path = Path.Combine(env.Root, "Harbour.JPG");
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF });

            var photo = AddFile(env, sim, path);

            // Classification runs on background threads, so the kind is polled rather than read at
            // once.
            Assert.True(TestEnvironment.WaitFor(() => photo.Kind == "DalviRia.Kinds.Media.Picture"));
            // Nothing is written at this path and the extension is unknown. The generic files
            // topic must count exactly one failure, and the entity keeps the plain File kind.
            var unknown = AddFile(env, sim, Path.Combine(env.Root, "data.unknownext"));
            Assert.True(TestEnvironment.WaitFor(() => sim.SemanticPipelineProcessor.TopicStats.Single(t => t.Topic == "/Incoming/Files/Generic/").TopicEntitiesFailedToProcess == 1));
            Assert.Equal("DalviRia.Kinds.File", unknown.Kind);
        }

        [Fact]
        public void DocumentGetsItsAuthorLinkedAndItsPageCount()
        {
            using var env = new TestEnvironment();
            var sim = Start(env);
            string path = Path.Combine(env.Root, "Report.docx");
            // Builds a minimal package whose core properties name a creator and whose
            // extended-properties part gives a page count of 7.
            using (var package = Package.Open(path, FileMode.Create))
            {
                package.PackageProperties.Creator = "Ada Lovelace";
                var app = package.CreatePart(new Uri("/docProps/app.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.extended-properties+xml");
                // The writer is declared after the package, so it is disposed first. The XML is
                // flushed into the part before the package closes.
                using var writer = new StreamWriter(app.GetStream());
                writer.Write("<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Pages>7</Pages></Properties>");
            }

            var report = AddFile(env, sim, path);

            // Convert.ToInt32 accepts the count whether it is stored as an int or as a long.
            Assert.True(TestEnvironment.WaitFor(() => report.Properties.Any(p => p.Id == "PageCount" && Convert.ToInt32(p.Value) == 7)));
            // The creator becomes a separate Person entity. It is kept out of the space's view and
            // related back to the report by IsAuthoredBy.
            var author = sim.Models[0].Entities.SingleOrDefault(e => e.Kind == "DalviRia.Kinds.People.Person");
            Assert.Equal("Ada Lovelace", author.Title);
            Assert.True(author.IsNotInSpace);
            Assert.Contains(author.Related, r => r.EntityId == report.Id && r.Relation == "IsAuthoredBy");

            // A page count read back from storage is a long; a new count still replaces it.
            report.Properties.Single(p => p.Id == "PageCount").Value = 3L;
            // Republishing on the classification topic makes the document run through processing
            // again.
            sim.SemanticPipelineProcessor.Publish(report, "/Classifications/Kinds/", "Tests");
            Assert.True(TestEnvironment.WaitFor(() => Convert.ToInt32(report.Properties.Single(p => p.Id == "PageCount").Value) == 7));
            // Reprocessing reuses the existing author rather than adding a second Person for the
            // same name.
            Assert.Single(sim.Models[0].Entities, e => e.Kind == "DalviRia.Kinds.People.Person");
        }

        [Fact]
        public void TextIsExtractedFromATextFile()
        {
            using var env = new TestEnvironment();
            var sim = Start(env);
            string path = Path.Combine(env.Root, "minutes.txt");
            File.WriteAllText(path, "Minutes of the harbour committee");
            // The entity is built directly, with the file as its Uri and the root model as its
            // context, and is never added to a model.
            var minutes = new Entity(Guid.NewGuid().ToString(), "minutes", DateTime.UtcNow, new Rect(0, 0, 100, 100), "DalviRia.Kinds.Documents.Document") { Uri = path, ModelContext = sim.RootModel };

            // Single requires exactly one loaded plug-in to implement the extraction interface.
            var extractor = sim.Host.Plugins.Select(p => p.Instance).OfType<IFullTextSearchExtractionProcessor>().Single();
            Assert.True(extractor.CanExtractFromKind(minutes.Kind, path));
            // The same path is refused when the kind is Person, so the check depends on the kind
            // and not only on the file.
            Assert.False(extractor.CanExtractFromKind("DalviRia.Kinds.People.Person", path));
            // Result blocks until the extraction task completes.
            var result = extractor.TryExtract(minutes).Result;

            Assert.True(result.Succeeded);
            Assert.Equal("Minutes of the harbour committee", result.FullText);
            // Extraction reads the file and leaves it in place.
            Assert.True(File.Exists(path));
        }
    }
}
