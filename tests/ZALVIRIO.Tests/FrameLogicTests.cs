/*
 * Tests, without a window, the model operations the main view and its entity panel rely on.
 * NewSpace makes a space model stored in a folder under the test environment and registers it with
 * the system model, and Note makes concept entities with fresh ids. Each test builds its own
 * environment and space with these helpers. The tests check spatial lookups, saved view positions,
 * app-bound lists, links, what the canvas's spatial sources yield, proxies of dropped entities and
 * changes loaded from stored JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Xunit;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Collections;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Storage;

namespace ZALVIRIO.Tests
{
    /// <summary>What the main view and its entity panel ask of the models, below the window.</summary>
    public class FrameLogicTests
    {
        private static Model NewSpace(TestEnvironment env, SystemInformationModel sim)
        {
            // The folder storage provider sits under the environment's root, so whatever the space
            // saves stays in the test's own folder.
            var model = new Model(sim, new ModelConfiguration { StorageProvider = new FolderStorageProvider(Path.Combine(env.Root, "Space")) }, ModelKind.Space) { Id = Guid.NewGuid().ToString() };
            // The system model holds the space in its model list, next to any other spaces a test
            // adds.
            sim.Models.Add(model);
            return model;
        }

        /// <summary>
        /// A Rect.Empty position gives a note no place in space.
        /// </summary>
        private static Entity Note(string title, Rect position) => new Entity(Guid.NewGuid().ToString(), title, DateTime.UtcNow, position, "DalviRia.Kinds.Concept");

        [Fact]
        public void ItemIsFoundWhereItStandsAndWhereItIsMovedTo()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            var model = NewSpace(env, sim);
            var added = new List<IEntity>();
            var moved = new List<IEntity>();
            model.OnEntityAdded += (e, a) => added.Add(e);
            model.OnEntityPositionChanged += (e, a) => moved.Add(e);
            var note = Note("Sticky", new Rect(100, 100, 100, 100));

            model.Add(note);
            Assert.Equal(new[] { note }, added);
            // The note covers 100 to 200 on both axes, so the point 150,150 falls inside it.
            Assert.Equal(new IEntity[] { note }, model.GetEntitiesAt(new Point(150, 150)));

            note.ZPos = new Rect(1000, 1000, 100, 100);
            // The move is committed with SaveChanges. After it, the old point finds nothing, a box
            // from 990 to 1040 overlapping the new rect at 1000 finds the note's index, and the
            // move is reported once.
            note.SaveChanges(SemanticActionKinds.Forward);
            Assert.Empty(model.GetEntitiesAt(new Point(150, 150)));
            Assert.Equal(new[] { note.Index }, model.Entities.Query(new Rect(990, 990, 50, 50)));
            Assert.Equal(new[] { note }, moved);

            // A note that is no longer live is left out of GetEntitiesAt, but with false as the
            // second argument it is found again.
            note.IsLive = false;
            Assert.Empty(model.GetEntitiesAt(new Point(1050, 1050)));
            Assert.Single(model.GetEntitiesAt(new Point(1050, 1050), false));
        }

        [Fact]
        public void LastPlaceTheUserLookedAtIsKeptPerSpace()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            var model = NewSpace(env, sim);
            Assert.False(model.TryGetLastUserPosition(out _, out _, out _));

            // Saves a centre of 400,300, an 800 by 600 viewbox and a scale of 0.5.
            Assert.True(model.TrySaveLastUserPosition(new Point(400, 300), new Rect(0, 0, 800, 600), 0.5, SemanticActionKinds.NavigateToPosition));

            // A second model over the same configuration reads the position back, so the position
            // is kept with the space's configuration and not only in the first model object.
            var reopened = new Model(sim, model.Configuration, ModelKind.Space);
            Assert.True(reopened.TryGetLastUserPosition(out var center, out var scale, out var viewbox));
            Assert.Equal(new Point(400, 300), center);
            Assert.Equal(0.5, scale);
            Assert.Equal(new Rect(0, 0, 800, 600), viewbox);
        }

        [Fact]
        public void ItemTakenOutOfAnAppListIsNoLongerHeldByIt()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            var model = NewSpace(env, sim);
            var file = Note("report.docx", Rect.Empty);
            model.Add(file);

            // The list's AppId comes from the last argument, "account-1", not from "list-1" before
            // it.
            var list = model.CreateAppSourceBoundList("Documents", "DalviRia.Kinds.Folder", new Rect(0, 0, 100, 100), DateTime.UtcNow, new List<IEntity> { file }, "list-1", "account-1");
            Assert.True(list.IsAppSourceBoundList);
            Assert.Equal("account-1", list.AppId);
            // Building the list marks the file as held by an app-bound list, and the model tracks
            // the list among its app-bound lists.
            Assert.True(file.IsPartOfAppSourceBoundList);
            Assert.Contains(file, model.AppSourceBoundLists.Single().Entities);

            // Removing from an entity that is not the list fails. Removing from the list succeeds
            // once, clears the file's flag and takes the file out of the list; a second removal
            // fails because the file is gone.
            Assert.False(model.TryRemoveEntityFromList(Note("other", Rect.Empty), file));
            Assert.True(model.TryRemoveEntityFromList(list, file));
            Assert.False(file.IsPartOfAppSourceBoundList);
            Assert.DoesNotContain(file, model.AppSourceBoundLists.Single().Entities);
            Assert.False(model.TryRemoveEntityFromList(list, file));
        }

        [Fact]
        public void LinksAreListedFromBothEndsAndRemovedFromBoth()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            var model = NewSpace(env, sim);
            var ada = Note("Ada", Rect.Empty);
            var paper = Note("Paper", Rect.Empty);
            var notes = Note("Notes", Rect.Empty);
            model.Add(ada);
            model.Add(paper);
            model.Add(notes);
            // The link from ada is directed, the link back from paper is not, and notes links to
            // paper.
            ada.AddRelatedEntity(paper, "Wrote", isDirected: true);
            paper.AddRelatedEntity(ada, "Wrote");
            notes.AddRelatedEntity(paper, "About");

            Assert.Equal(new IEntity[] { paper }, sim.GetReferencedEntitiesWithRelationships(ada).Select(t => t.Item1));
            // Paper is referenced from both ada and notes. The results are sorted by title so the
            // comparison doesn't depend on their order.
            Assert.Equal(new IEntity[] { ada, notes }, sim.GetReferencingEntitiesWithRelationships(paper, false).Select(t => t.Item1).OrderBy(e => e.Title));

            var wrote = ada.Related.Single();
            // Removing ada's link also drops paper's link back to ada, so neither end lists a
            // reference afterwards; removing the same link again fails.
            Assert.True(sim.RemoveLink(ada, paper, wrote, persist: false));
            Assert.Empty(sim.GetReferencedEntitiesWithRelationships(ada));
            Assert.Empty(sim.GetReferencedEntitiesWithRelationships(paper));
            Assert.False(sim.RemoveLink(ada, paper, wrote, persist: false));

            // This removes the link that remains from notes, so nothing references paper any more.
            Assert.True(sim.RemoveAllLinks(paper, persist: false));
            Assert.Empty(sim.GetReferencingEntitiesWithRelationships(paper, false));
        }

        [Fact]
        public void CanvasIsGivenWhatTheSpaceShowsAndTheLinksBetweenByTheirPlaceInTheLists()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            var model = NewSpace(env, sim);
            // Each note lies inside the view used below, so only its state can keep it off the
            // canvas.
            var deleted = Note("Deleted", new Rect(0, 400, 100, 100));
            var shown = Note("Shown", new Rect(0, 0, 100, 100));
            var linked = Note("Linked", new Rect(300, 0, 100, 100));
            var unpinned = Note("Unpinned", new Rect(0, 200, 100, 100));
            var hidden = Note("Hidden", new Rect(200, 200, 100, 100));
            hidden.IsHidden = true;
            var filtered = Note("Filtered", new Rect(400, 200, 100, 100));
            var held = Note("Held", new Rect(600, 200, 100, 100));
            // A holding list id alone is enough to keep this note off the canvas.
            held.HoldingListId = Guid.NewGuid().ToString();
            foreach (var entity in new[] { deleted, shown, linked, unpinned, hidden, filtered, held })
                model.Add(entity);
            linked.AddRelatedEntity(shown, "Knows");
            // The canvas reads entities through their spatial-source interface, which yields
            // indexes into the collection, not entities.
            ISpatialItemsSource canvasItems = model.Entities;
            int invalidated = 0;
            canvasItems.QueryInvalidated += (s, e) => invalidated++;

            deleted.Delete();
            unpinned.Unpin();
            filtered.ShowInSpace = false;
            // Deleting, unpinning and turning off ShowInSpace each raise QueryInvalidated once,
            // three in all.
            Assert.Equal(3, invalidated);
            var view = new Rect(-50, -50, 1000, 1000);
            // The indexes are turned back into entities through the collection's IList indexer and
            // then sorted by title.
            IEntity[] Shown() => canvasItems.Query(view).Select(i => (IEntity)((IList)model.Entities)[i]).OrderBy(e => e.Title).ToArray();
            // Only linked and shown remain of the seven notes. The deleted, unpinned, hidden,
            // filtered and held notes are left out, though all lie inside the view from -50 to
            // 950.
            Assert.Equal(new IEntity[] { linked, shown }, Shown());
            ISpatialItemsSource links = model.Relationships;
            // Links have a spatial source of their own. The one link found in the view runs from
            // linked as Source to shown as Target.
            var link = (RelationData)((IList)model.Relationships)[Assert.Single(links.Query(view))];
            Assert.Same(linked, link.Source);
            Assert.Same(shown, link.Target);

            // Cleanup leaves what the canvas shows unchanged.
            sim.PerformCleanup();
            Assert.Equal(new IEntity[] { linked, shown }, Shown());
        }

        [Fact]
        public void EntityDroppedAgainFindsTheProxyItHasInTheSpace()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            // The kind lives in a separate ZSpace model, and the proxy in the space points to it
            // with a predicted SameEntity relation.
            var appSpace = new Model(sim, new ModelConfiguration(), ModelKind.ZSpace) { Id = Guid.NewGuid().ToString() };
            sim.Models.Add(appSpace);
            var kind = Note("Sailor", Rect.Empty);
            appSpace.Add(kind);
            var model = NewSpace(env, sim);
            var proxy = Note("Sailor", new Rect(0, 0, 100, 100));
            model.Add(proxy);
            proxy.AddRelatedEntity(kind, "SameEntity", isPredicted: true);

            // The proxy's relation has to match this reference on entity id, model id and relation
            // alike.
            var dropped = kind.ToEntityRef();

            // How the Frame looks for the proxy of a dropped entity before it makes one.
            Assert.Same(proxy, model.Entities.Single(en => en.Related.Any(ef => ef.EntityId == dropped.EntityId && ef.ModelId == dropped.ModelId && ef.Relation == dropped.Relation)));
        }

        [Fact]
        public void ChangesReachingTheSpaceFromItsStoreAreTold()
        {
            using var env = new TestEnvironment();
            var sim = env.CreateSystemInformationModel();
            var model = NewSpace(env, sim);
            var told = new List<Notification>();
            // Every notification the model sends is collected through its OnNotify callback.
            model.OnNotify = told.Add;
            var note = Note("Shared note", new Rect(0, 0, 100, 100));
            note.SemanticAction = SemanticActionKinds.Create;

            // The first load, with notifications off, must send nothing.
            Assert.True(model.LoadEntityJson(JsonConvert.SerializeObject(note), enableNotifications: false));
            Assert.Empty(told);
            note.Title = "Shared note, edited";
            // The edit gets a later change time before it is serialized again.
            note.TLChange = DateTime.UtcNow.AddMinutes(1);
            Assert.True(model.LoadEntityJson(JsonConvert.SerializeObject(note), enableNotifications: true));

            // The second load sends exactly one notification, naming the entity in both EntityId
            // and Data and the space by its base folder, and the model now holds the edited title.
            var notification = told.Single();
            Assert.Equal(note.Id, notification.EntityId);
            Assert.Equal(note.Id, notification.Data);
            Assert.Equal(model.BaseFolder, notification.SpaceId);
            Assert.Equal("Shared note, edited", model.GetEntityById(note.Id).Title);
        }
    }
}
