/*
 * Exercises the ontology graph behind the kind, property and relationship editors, and also the
 * spiral placement. Each ontology test has its own TestEnvironment, builds a model through
 * CreateWithOntology, registers user definitions on its OntologyGraph and checks them through the
 * model's lookups. The save test then builds a second model on the same environment, so the custom
 * ontology read at its boot is the one the first model saved under the same settings. The spiral
 * test needs no model and checks geometry only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.DataVisualization;
using Xunit;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace ZALVIRIO.Tests
{
    /// <summary>The logic under the ontology editor and its dialogs, and the placement the main view uses.</summary>
    public class OntologyEditingTests
    {
        /// <summary>
        /// Boots just the parts the ontology needs, in this order: the app manager, then the graph,
        /// then the custom ontology kept under the environment's settings. A second call on the
        /// same environment therefore loads whatever an earlier model saved.
        /// </summary>
        private static SystemInformationModel CreateWithOntology(TestEnvironment env)
        {
            var sim = env.CreateSystemInformationModel();
            sim.InitializeAppManager();
            sim.InitOntologyGraph();
            sim.InitCustomOntology(env.Settings);
            return sim;
        }

        /// <summary>
        /// Marks the kind as a user kind and derives its plural by adding "s", so "Sailor" becomes
        /// "Sailors", which the reload test asserts.
        /// </summary>
        private static AppEntityKindDefinition Kind(string kind, string parent, string name)
            => new AppEntityKindDefinition { Kind = kind, ParentKind = parent, DisplayNameSingular = name, DisplayNamePlural = name + "s", IsCustomOntologyType = true };

        [Fact]
        public void KindDisplayNamesComeFromTheOntologyThenFromTheBuiltInNames()
        {
            using var env = new TestEnvironment();
            var sim = CreateWithOntology(env);
            sim.OntologyGraph.RegisterKinds(new List<AppEntityKindDefinition> { Kind("Custom.Kinds.Sailor", "DalviRia.Kinds.People.Person", "Sailor") });

            // The name is found in three ways. A registered kind gives its ontology display name.
            // A built-in kind gives its built-in name. An unknown kind falls back to the kind
            // string itself.
            Assert.Equal("Sailor", sim.GetEntityKindDiplayName("Custom.Kinds.Sailor"));
            Assert.Equal("PDF Document", sim.GetEntityKindDiplayName("DalviRia.Kinds.Documents.PdfDocument"));
            Assert.Equal("Unknown.Kinds.Thing", sim.GetEntityKindDiplayName("Unknown.Kinds.Thing"));
        }

        [Fact]
        public void EditedKindMovesUnderItsNewParentWithItsChildKinds()
        {
            using var env = new TestEnvironment();
            var sim = CreateWithOntology(env);
            var sailor = Kind("Custom.Kinds.Sailor", "DalviRia.Kinds.People.Person", "Sailor");
            sim.OntologyGraph.RegisterKinds(new List<AppEntityKindDefinition> { sailor, Kind("Custom.Kinds.Captain", "Custom.Kinds.Sailor", "Captain") });
            Assert.True(sim.IsKindSameOrChildOf("Custom.Kinds.Captain", "DalviRia.Kinds.People.Person"));

            var edited = Kind("Custom.Kinds.Sailor", "DalviRia.Kinds.Organization", "Crew");
            // UpdateKinds takes (old, new) pairs. Here the same kind id gets a new parent,
            // Organization, and a new display name, Crew.
            sim.OntologyGraph.UpdateKinds(new List<Tuple<AppEntityKindDefinition, AppEntityKindDefinition>> { Tuple.Create(sailor, edited) });

            // The child kind was not edited itself, yet it follows its parent: it now sits under
            // Organization and no longer under Person.
            Assert.True(sim.IsKindSameOrChildOf("Custom.Kinds.Captain", "DalviRia.Kinds.Organization"));
            Assert.False(sim.IsKindSameOrChildOf("Custom.Kinds.Captain", "DalviRia.Kinds.People.Person"));
            Assert.True(sim.OntologyGraph.TryGetKindNode("Custom.Kinds.Sailor", out var node));
            // Single throws unless the moved node kept exactly one child, so this also checks that
            // Captain was neither lost nor duplicated.
            Assert.True(node.IsAncestorOf(node.Nodes.Single()));
            // The ancestors are walked through Parent, nearest first: Organization, then Agent,
            // then Kind. The moved node is thus linked into the built-in chain.
            Assert.Equal(new[] { "DalviRia.Kinds.Organization", "DalviRia.Kinds.Agent", "DalviRia.Kinds.Kind" }, node.GetAncestors(n => n.Parent).Select(n => n.Value.ShortName));
            Assert.Equal("Crew", sim.GetEntityKindDiplayName("Custom.Kinds.Sailor"));
        }

        [Fact]
        public void UserKindsPropertiesAndRelationshipsAreSavedAndLoadedBackButAppOnesAreNot()
        {
            using var env = new TestEnvironment();
            var sim = CreateWithOntology(env);
            // A user property, marked custom, with a number type, a unit of "m" and Place as its
            // only target kind.
            var depth = new AppPropertyDefinition(Guid.Empty.ToString(), "Depth", new List<string> { "DalviRia.Kinds.Locations.Place" }, PropertyTypesEnum.number, false)
            {
                PropertyKind = "depth", IsCustomOntologyType = true, MeasurementUnit = "m"
            };
            // Not marked custom, so it stands for an app-defined property that saving must leave
            // out.
            var pages = new AppPropertyDefinition { PropertyKind = "pagesCount", PropertyType = PropertyTypesEnum.Number, TargetKinds = new List<string>() };
            sim.OntologyGraph.RegisterKinds(new List<AppEntityKindDefinition> { Kind("Custom.Kinds.Sailor", "DalviRia.Kinds.People.Person", "Sailor") });
            sim.OntologyGraph.RegisterProperties(new List<AppPropertyDefinition> { depth, pages });
            sim.OntologyGraph.RegisterRelationships(new List<AppRelationshipDefinition>
            {
                new AppRelationshipDefinition
                {
                    Relation = "Sails", Description = "sails", DescriptionFrom = "is sailed by", IsCustomOntologyType = true,
                    AllowedParticipatingKinds = new List<Tuple<string, string>> { Tuple.Create("DalviRia.Kinds.People.Person", "DalviRia.Kinds.Locations.Place") }
                }
            });
            // Only the entries marked custom are expected in what is written here; the asserts
            // after the reload check this.
            Assert.True(sim.OntologyGraph.TrySaveCustomOntologies());

            // A fresh model on the same environment rebuilds the graph from built-in definitions
            // plus what was just saved.
            var reloaded = CreateWithOntology(env);

            Assert.True(reloaded.TryGetKind("Custom.Kinds.Sailor", out var sailor));
            Assert.True(sailor.IsCustomOntologyType);
            Assert.Equal("Sailors", sailor.DisplayNamePlural);
            // The reloaded kind is linked back under Person and so reaches Agent through it.
            Assert.True(reloaded.IsKindSameOrChildOf("Custom.Kinds.Sailor", "DalviRia.Kinds.Agent"));
            var property = reloaded.OntologyGraph.PropertiesIndex["depth"];
            Assert.Equal(PropertyTypesEnum.number, property.PropertyType);
            Assert.Equal("m", property.MeasurementUnit);
            Assert.Equal(new[] { "DalviRia.Kinds.Locations.Place" }, property.TargetKinds);
            // The property that was not marked custom did not survive the round trip.
            Assert.False(reloaded.OntologyGraph.PropertiesIndex.ContainsKey("pagesCount"));
            var relationship = reloaded.OntologyGraph.RelationshipsIndex["Sails"];
            Assert.Equal("is sailed by", relationship.DescriptionFrom);
            // Tuple equality compares the pair by value, so the reloaded pair matches a new one
            // with the same kinds.
            Assert.Equal(Tuple.Create("DalviRia.Kinds.People.Person", "DalviRia.Kinds.Locations.Place"), relationship.AllowedParticipatingKinds.Single());
        }

        [Fact]
        public void SpiralPointsStartAwayFromTheCenterAndFollowEachOtherAtEvenSteps()
        {
            var center = new Point(100, 100);
            // With these arguments the test expects the first point 12 from the center, each step
            // between 10 and 12.001 long, and the distance from the center rising at every point.
            var points = SpiralVisualization.GetEqiDistantSpiralPoints(center, 3, 10);

            Assert.True(points.Count > 10);
            Assert.Equal(12, (points[0] - center).Length, 6);
            for (int i = 1; i < points.Count; i++)
            {
                Assert.InRange((points[i] - points[i - 1]).Length, 10, 12.001);
                Assert.True((points[i] - center).Length > (points[i - 1] - center).Length);
            }
        }
    }
}
