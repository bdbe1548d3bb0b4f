/*
 * Covers three services of the system information model: the full-text indexer, the
 * publish/subscribe pipeline, and visual clustering of a space's entities. The indexer and
 * pipeline work on background threads after Init, so their tests poll with
 * TestEnvironment.WaitFor. The clustering test calls the cluster indexer directly after each add,
 * checks the result at once and never calls Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Xunit;
using ZALVIRIO.Core;

namespace ZALVIRIO.Tests
{
    public class SemanticTests
    {
        [Fact]
        public void SavedEntitiesAreFoundByAWordOfTheirText()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            sim.Init();
            var boat = new Entity(Guid.NewGuid().ToString(), "Harbour notes", DateTime.UtcNow, new Rect(0, 0, 100, 100), "DalviRia.Kinds.Concept") { FullText = "The schooner left the harbour at dawn" };
            var train = new Entity(Guid.NewGuid().ToString(), "Travel notes", DateTime.UtcNow, new Rect(300, 0, 100, 100), "DalviRia.Kinds.Concept") { FullText = "The locomotive pulled nine carriages" };

            sim.RootModel.Add(boat);
            // Each add is indexed in the background, so the test waits for the first hit before
            // adding the second entity.
            Assert.True(TestEnvironment.WaitFor(() => sim.FullTextSearchIndexer.Search("schooner").Count == 1));
            sim.RootModel.Add(train);

            Assert.True(TestEnvironment.WaitFor(() => sim.FullTextSearchIndexer.Search("locomotive").Count == 1));
            // A hit carries both the entity id and the id of the model that holds it.
            var found = sim.FullTextSearchIndexer.Search("locomotive").Single();
            Assert.Equal(train.Id, found.EntityId);
            Assert.Equal(sim.RootModel.Id, found.ModelId);
            // The field prefix limits the query to titles. Only the boat's title contains
            // "harbour".
            Assert.Equal(boat.Id, sim.FullTextSearchIndexer.Search("title:harbour").Single().EntityId);
            // A stop word beside a word of the title keeps the title's word in the title's clause.
            Assert.Equal(train.Id, sim.FullTextSearchIndexer.Search("the travel").Single().EntityId);
        }

        [Fact]
        public void PipelineDeliversPublishedEntitiesToTheTopicsSubscribers()
        {
            using var env = new TestEnvironment();
            // A first model is started on the same root and shut down, indexer included, before
            // the model under test starts.
            var first = env.CreateSystemInformationModel();
            first.Init();
            first.ShutdownInformationProcessors();
            first.StopFullTextSearchIndexer();
            var sim = env.CreateSystemInformationModel();
            sim.Init();
            var received = new List<IEntity>();
            var other = new List<IEntity>();
            var entity = new Entity(Guid.NewGuid().ToString(), "Report", DateTime.UtcNow, new Rect(0, 0, 10, 10), "DalviRia.Kinds.File");

            // Set to false if the nested publish has not returned within five seconds.
            bool handedOn = false;
            Assert.True(sim.SemanticPipelineProcessor.Subscribe(e =>
            {
                lock (received) received.Add(e);
                // As a processor that saves on the UI thread: it publishes from another thread and waits for it.
                var publisher = new Thread(() => sim.SemanticPipelineProcessor.Publish(e, "/Classifications/Kinds/", "Tests"));
                publisher.Start();
                // Join returns false on timeout. The subscriber thus blocks while a second thread
                // publishes, and the test only passes if that publish is not held up by the
                // delivery in progress.
                handedOn = publisher.Join(5000);
            }, "/Incoming/Files/Generic/", "Test Subscriber"));
            // This subscriber shares its topic with the next one. Its exception must not stop
            // delivery to the other subscriber.
            sim.SemanticPipelineProcessor.Subscribe(e => throw new InvalidOperationException("Subscriber fails"), "/Classifications/Kinds/", "Failing Subscriber");
            sim.SemanticPipelineProcessor.Subscribe(e => { lock (other) other.Add(e); }, "/Classifications/Kinds/", "Other Subscriber");
            // The topic is given in lower case while the subscription used mixed case, so the
            // delivery asserted below needs topic matching that ignores case.
            sim.SemanticPipelineProcessor.Publish(entity, "/incoming/files/generic/", "Tests");

            // The other subscriber is reached only through the nested publish, so its count shows
            // that the whole chain has run.
            Assert.True(TestEnvironment.WaitFor(() => { lock (other) return other.Count == 1; }));
            Assert.True(handedOn);
            // Assert.Same checks that the same instance is handed along, not a copy.
            Assert.Same(entity, received.Single());
            Assert.Same(entity, other.Single());
        }

        [Fact]
        public void EntitiesPlacedCloseTogetherShareAClusterAndFarOnesDoNot()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            var space = new Entity(Guid.NewGuid().ToString(), "Space", DateTime.UtcNow, Rect.Empty, "DalviRia.Kinds.Space");
            // A space model tied to its space entity, with no Init. The clustering here runs only
            // through the direct TryUpdateIndex calls below.
            var model = new Model(sim, new ModelConfiguration(), ModelKind.Space) { Id = space.Id, SpaceEntity = space };
            var first = new Entity(Guid.NewGuid().ToString(), "First", DateTime.UtcNow, new Rect(0, 0, 100, 100), "DalviRia.Kinds.Concept");
            // Near begins at x 150 and First ends at x 100, a gap of 50; Far lies thousands of
            // units away.
            var near = new Entity(Guid.NewGuid().ToString(), "Near", DateTime.UtcNow, new Rect(150, 0, 100, 100), "DalviRia.Kinds.Concept");
            var far = new Entity(Guid.NewGuid().ToString(), "Far", DateTime.UtcNow, new Rect(5000, 5000, 100, 100), "DalviRia.Kinds.Concept");

            foreach (var entity in new[] { first, near, far })
            {
                model.Add(entity);
                Assert.True(model.VisualClustersIndexer.TryUpdateIndex(entity));
            }

            // Two clusters result: one holds First and Near, the other holds Far alone.
            Assert.Equal(2, model.VisualClusters.Count);
            Assert.False(string.IsNullOrEmpty(first.ClusterId));
            Assert.Equal(first.ClusterId, near.ClusterId);
            Assert.NotEqual(first.ClusterId, far.ClusterId);
            // A cluster id is the id of a Topic entity in the same model.
            var topic = model.GetEntityById(first.ClusterId);
            Assert.Equal("DalviRia.Kinds.Topic", topic.Kind);
            // The topic is placed above its member: its bottom is at or above First's top, which
            // is 0.
            Assert.True(topic.ZPos.Bottom <= first.ZPos.Top);

            // Moved a little, the only member of a cluster stays in it under the same topic.
            string farClusterId = far.ClusterId;
            // A 10-unit shift keeps Far in its cluster. Its cluster id is unchanged, and no new
            // cluster is created.
            far.ZPos = new Rect(5010, 5000, 100, 100);
            Assert.True(model.VisualClustersIndexer.TryUpdateIndex(far));
            Assert.Equal(farClusterId, far.ClusterId);
            Assert.Equal(2, model.VisualClusters.Count);
        }
    }
}
