/*
 * Defines the built-in kinds as one table keyed by full kind name. Each entry names its parent, so
 * the entries form a tree rooted at Root. The lookups check IsBuiltInKind first, so an unknown or
 * null kind falls back instead of throwing: it gets empty aliases, or an app-provided or raw
 * display name. GetKindSelection maps a clicked entity to what the click selects, and
 * KnownEntities holds fixed entity ids.
 */
using System.Collections.Generic;
using System.Linq;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Semantic.Spatial;

namespace ZALVIRIO.Constants
{
    /// <summary>The built-in kinds of the ontology, under the root kind DalviRia.Kinds.Kind.</summary>
    public static class Kinds
    {
        /// <summary>
        /// This is the only table entry whose parent is null. OntologyGraph's constructor reads
        /// this key from the table directly to make the tree root, so the key must stay in the
        /// table.
        /// </summary>
        public const string Root = "DalviRia.Kinds.Kind";
        /// <summary>
        /// GetKindSelection compares entity kinds against this value by plain string equality. It
        /// must equal the Topic key in the table for topics to be treated alike in both places.
        /// </summary>
        public const string Topic = "DalviRia.Kinds.Topic";
        public const string Space = "DalviRia.Kinds.Space";

        /// <summary>
        /// Every built-in kind made here gets the Point shape and leaves IsCustomOntologyType
        /// false. The flags default to visible, concrete and not data-organizational. Parent names
        /// are plain strings that are not checked here; OntologyGraph places a kind whose parent it
        /// cannot find directly under the root.
        /// </summary>
        private static KindMetadataAttribute K(string aliases, string singular, string plural, string parent, bool hidden = false, bool isAbstract = false, bool dataOrganizational = false)
            => new KindMetadataAttribute(aliases, singular, plural, parent, hidden, isAbstract, ZoomableSpaceTemplateShapes.Point, dataOrganizational);

        /// <summary>
        /// Each value's parent names another key, so chains can be followed up the table. For
        /// example, Movie goes to Video, then Media, then File, then Root: four steps. Aliases are
        /// words separated by spaces. Some kinds use the same singular and plural name, such as
        /// Media, Music and Recorded TV. The property returns a shared Dictionary, so any entry
        /// added or changed through it is seen by every later lookup.
        /// </summary>
        public static Dictionary<string, KindMetadataAttribute> BuiltInKindsDictionary { get; } = new Dictionary<string, KindMetadataAttribute>
        {
            [Root] = K("kind kinds", "Kind", "Kinds", null, isAbstract: true),
            ["DalviRia.Kinds.AbstractKind"] = K("abstract kind", "Abstract Kind", "Abstract Kinds", Root, hidden: true, isAbstract: true),
            ["DalviRia.Kinds.System"] = K("system", "System", "Systems", Root, hidden: true, isAbstract: true),
            ["DalviRia.Kinds.System.Application"] = K("application app program", "Application", "Applications", "DalviRia.Kinds.System"),
            ["DalviRia.Kinds.Agent"] = K("agent", "Agent", "Agents", Root, isAbstract: true),
            ["DalviRia.Kinds.People.Person"] = K("person people contact", "Person", "People", "DalviRia.Kinds.Agent"),
            ["DalviRia.Kinds.People.Group"] = K("group team", "Group", "Groups", "DalviRia.Kinds.Agent"),
            ["DalviRia.Kinds.Organization"] = K("organization company", "Organization", "Organizations", "DalviRia.Kinds.Agent"),
            ["DalviRia.Kinds.UserIdentificator"] = K("user account", "User", "Users", "DalviRia.Kinds.Agent", hidden: true, dataOrganizational: true),
            ["DalviRia.Kinds.Space"] = K("space project", "Space", "Spaces", Root, dataOrganizational: true),
            ["DalviRia.Kinds.AppSpace"] = K("app space", "App Space", "App Spaces", "DalviRia.Kinds.Space", hidden: true, dataOrganizational: true),
            ["DalviRia.Kinds.Topic"] = K("topic cluster", "Topic", "Topics", Root, dataOrganizational: true),
            ["DalviRia.Kinds.List"] = K("list", "List", "Lists", Root, dataOrganizational: true),
            ["DalviRia.Kinds.Folder"] = K("folder directory", "Folder", "Folders", "DalviRia.Kinds.List", dataOrganizational: true),
            ["DalviRia.Kinds.Link"] = K("link", "Link", "Links", Root),
            ["DalviRia.Kinds.Concept"] = K("concept idea", "Concept", "Concepts", Root),
            ["DalviRia.Kinds.File"] = K("file", "File", "Files", Root),
            ["DalviRia.Kinds.WebPage"] = K("web page site url", "Web Page", "Web Pages", Root),
            ["DalviRia.Kinds.Documents.Document"] = K("document doc", "Document", "Documents", "DalviRia.Kinds.File"),
            ["DalviRia.Kinds.Documents.Article"] = K("article", "Article", "Articles", "DalviRia.Kinds.Documents.Document"),
            ["DalviRia.Kinds.Documents.Book"] = K("book", "Book", "Books", "DalviRia.Kinds.Documents.Document"),
            ["DalviRia.Kinds.Documents.PdfDocument"] = K("pdf document", "PDF Document", "PDF Documents", "DalviRia.Kinds.Documents.Document"),
            ["DalviRia.Kinds.Documents.PptxDocument"] = K("presentation slides", "Presentation", "Presentations", "DalviRia.Kinds.Documents.Document"),
            ["DalviRia.Kinds.Media"] = K("media", "Media", "Media", "DalviRia.Kinds.File", isAbstract: true),
            ["DalviRia.Kinds.Media.Picture"] = K("picture image photo", "Picture", "Pictures", "DalviRia.Kinds.Media"),
            ["DalviRia.Kinds.Media.Music"] = K("music song audio", "Music", "Music", "DalviRia.Kinds.Media"),
            ["DalviRia.Kinds.Media.Music.MusicalPlaylist"] = K("playlist", "Playlist", "Playlists", "DalviRia.Kinds.Media.Music"),
            ["DalviRia.Kinds.Media.Video"] = K("video", "Video", "Videos", "DalviRia.Kinds.Media"),
            ["DalviRia.Kinds.Media.Video.Movie"] = K("movie film", "Movie", "Movies", "DalviRia.Kinds.Media.Video"),
            ["DalviRia.Kinds.Media.Video.RecordedTV"] = K("recorded tv", "Recorded TV", "Recorded TV", "DalviRia.Kinds.Media.Video"),
            ["DalviRia.Kinds.Communication"] = K("communication", "Communication", "Communications", Root, isAbstract: true),
            ["DalviRia.Kinds.Communications.Email"] = K("email mail message", "Email", "Emails", "DalviRia.Kinds.Communication"),
            ["DalviRia.Kinds.Communications.InstantMessage"] = K("instant message chat", "Instant Message", "Instant Messages", "DalviRia.Kinds.Communication"),
            ["DalviRia.Kinds.Communications.Call"] = K("call phone", "Call", "Calls", "DalviRia.Kinds.Communication"),
            ["DalviRia.Kinds.Calendar"] = K("calendar", "Calendar Item", "Calendar Items", Root, isAbstract: true),
            ["DalviRia.Kinds.Calendar.Meeting"] = K("meeting", "Meeting", "Meetings", "DalviRia.Kinds.Calendar"),
            ["DalviRia.Kinds.Calendar.Appointment"] = K("appointment", "Appointment", "Appointments", "DalviRia.Kinds.Calendar"),
            ["DalviRia.Kinds.Locations.Location"] = K("location", "Location", "Locations", Root),
            ["DalviRia.Kinds.Locations.Place"] = K("place", "Place", "Places", "DalviRia.Kinds.Locations.Location"),
            ["DalviRia.Kinds.Views.View"] = K("view", "View", "Views", Root, hidden: true, isAbstract: true),
            ["DalviRia.Kinds.Views.GraphView"] = K("graph view", "Graph View", "Graph Views", "DalviRia.Kinds.Views.View", hidden: true)
        };

        /// <summary>
        /// The null test comes first because Dictionary.ContainsKey throws ArgumentNullException on
        /// a null key. This way a null kind is simply reported as not built-in.
        /// </summary>
        public static bool IsBuiltInKind(string kind) => kind != null && BuiltInKindsDictionary.ContainsKey(kind);

        /// <summary>
        /// Only built-in kinds have aliases here. Any other kind, including null or a kind defined
        /// by an app, gets an empty string.
        /// </summary>
        public static string GetKindFullTextAliases(string kind) => IsBuiltInKind(kind) ? BuiltInKindsDictionary[kind].FullTextAliases : string.Empty;

        /// <summary>The kind's name for people: the built-in one, else the one its app gives, else the kind itself.</summary>
        public static string GetKindDisplayNameSingular(string kind)
        {
            if (IsBuiltInKind(kind))
                return BuiltInKindsDictionary[kind].DisplayNameSingular;
            // For a kind that is not built-in, this takes the first app definition whose Kind
            // matches. If AppManager, its definitions, a match or that match's singular name is
            // null, the chain yields null and the kind string itself is returned. For example,
            // "My.Kinds.Recipe" with no app loaded comes back unchanged.
            return AppManager.Instance?.AppEntityKindDefinitions?.FirstOrDefault(d => d.Kind == kind)?.DisplayNameSingular ?? kind;
        }

        /// <summary>A click on nothing clears the selection, one on a topic selects its cluster, one on anything else selects it.</summary>
        public static KindSelection GetKindSelection(ZALVIRIO.Core.IEntity entity)
        {
            if (entity == null) return KindSelection.SelClearSingle;
            // Only an exact, case-sensitive match with the Topic constant selects the cluster. A
            // kind that lies under Topic in the tree, or differs only in case, gets SelThisSingle.
            return entity.Kind == Topic ? KindSelection.SelThisAsClusterOnly : KindSelection.SelThisSingle;
        }
    }

    /// <summary>What a click on an item of a kind selects.</summary>
    public enum KindSelection { Item, Feature, Ignore, SelClearSingle, SelThisSingle, SelThisAsClusterOnly }

    /// <summary>Entities the program keeps in every space.</summary>
    public static class KnownEntities
    {
        public const string Unsorted = "00000000-0000-0000-0000-000000000001";
        public const string DefaultUnsortedList = "00000000-0000-0000-0000-000000000002";
    }
}
