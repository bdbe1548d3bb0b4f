using System;
using System.Collections.Generic;
using System.Linq;
using ZALVIRIO.Constants;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Storage;

namespace ZALVIRIO.Semantic.Ontology
{
    /// <summary>
    /// The ontology: the tree of kinds under the root kind, and the relationships and properties defined for them,
    /// built-in, from the apps and the user's own (custom) ones.
    /// </summary>
    public class OntologyGraph
    {
        public static OntologyGraph Instance { get; private set; }

        public OntologyGraph()
        {
            var root = BuiltIn(Kinds.Root);
            Root = new TreeNode<Kind>(root);
            KindsIndex.Add(root, Root);
            RegisterKinds(Kinds.BuiltInKindsDictionary.Where(k => k.Key != Kinds.Root).Select(k => new Kind(k.Key, k.Value)).ToList());
            Instance = this;
        }

        private static Kind BuiltIn(string kind) => new Kind(kind, Kinds.BuiltInKindsDictionary[kind]);

        public TreeNode<Kind> Root { get; }
        public Dictionary<Kind, TreeNode<Kind>> KindsIndex { get; } = new Dictionary<Kind, TreeNode<Kind>>();
        public Dictionary<string, AppRelationshipDefinition> RelationshipsIndex { get; } = new Dictionary<string, AppRelationshipDefinition>();
        public Dictionary<string, AppPropertyDefinition> PropertiesIndex { get; } = new Dictionary<string, AppPropertyDefinition>();

        /// <summary>Registers kinds of apps or of the user; a kind already known stays as it is unless replaceExisting is set.</summary>
        public void RegisterKinds(List<AppEntityKindDefinition> kinds, bool replaceExisting = false)
            => RegisterKinds((kinds ?? new List<AppEntityKindDefinition>()).Select(ToKind).ToList(), replaceExisting);

        private void RegisterKinds(List<Kind> kinds, bool replaceExisting = false)
        {
            var pending = kinds.Where(k => replaceExisting || !KindsIndex.ContainsKey(k)).ToList();
            foreach (var kind in pending)
                if (KindsIndex.TryGetValue(kind, out var known))
                    Detach(known);
            // A kind goes under its parent once the parent is in the tree; what has no known parent goes under the root.
            while (pending.Count > 0)
            {
                var placeable = pending.Where(k => !pending.Any(p => p.ShortName == k.KindParent && p != k)).ToList();
                if (placeable.Count == 0)
                    placeable = pending.Take(1).ToList();
                foreach (var kind in placeable)
                {
                    var parent = kind.KindParent != null && TryGetKindNode(kind.KindParent, out var p) ? p : Root;
                    KindsIndex[kind] = parent.Add(kind);
                    pending.Remove(kind);
                }
            }
        }

        private void Detach(TreeNode<Kind> node)
        {
            node.Parent?.Nodes.Remove(node);
            KindsIndex.Remove(node.Value);
        }

        /// <summary>Replaces each old kind by its new definition, moving it under its new parent with its child kinds.</summary>
        public void UpdateKinds(List<Tuple<AppEntityKindDefinition, AppEntityKindDefinition>> updatePairs)
        {
            foreach (var pair in updatePairs)
            {
                if (!TryGetKindNode(pair.Item1.Kind, out var node))
                    continue;
                var updated = ToKind(pair.Item2);
                KindsIndex.Remove(node.Value);
                node.Value = updated;
                KindsIndex[updated] = node;
                var parent = updated.KindParent != null && TryGetKindNode(updated.KindParent, out var p) && p != node ? p : Root;
                if (node.Parent != parent)
                {
                    node.Parent?.Nodes.Remove(node);
                    node.Parent = parent;
                    parent.Nodes.Add(node);
                }
            }
        }

        public void RegisterRelationships(List<AppRelationshipDefinition> relationships)
        {
            foreach (var relationship in relationships ?? new List<AppRelationshipDefinition>())
                RelationshipsIndex[relationship.Relation] = relationship;
        }

        public void RegisterProperties(List<AppPropertyDefinition> properties)
        {
            foreach (var property in properties ?? new List<AppPropertyDefinition>())
                PropertiesIndex[property.PropertyKind] = property;
        }

        public bool TryGetKindNode(string kind, out TreeNode<Kind> node)
        {
            node = KindsIndex.FirstOrDefault(k => k.Key.ShortName == kind).Value;
            return node != null;
        }

        /// <summary>Whether the kind is the given one or lies under it in the tree.</summary>
        public bool IsKindSameOrChildOf(string kind, string ancestorKind)
        {
            if (!TryGetKindNode(kind, out var node))
                return kind == ancestorKind;
            for (; node != null; node = node.Parent)
                if (node.Value.ShortName == ancestorKind)
                    return true;
            return false;
        }

        /// <summary>Writes the user's own kinds, relationships and properties to their files.</summary>
        public bool TrySaveCustomOntologies() => CustomOntologyStorageContext.Save();

        private static Kind ToKind(AppEntityKindDefinition definition)
        {
            var provider = definition.AppId == Guid.Empty ? null : AppManager.Instance?.Apps?.FirstOrDefault(a => a.Id == definition.AppId);
            return new Kind(definition.Kind, definition.DisplayNameSingular, definition.DisplayNamePlural, definition.FullTextAliases,
                definition.ParentKind, false, false, definition.Shape, definition.IsDataOrganizationalType, provider)
            {
                IsCustomOntologyType = definition.IsCustomOntologyType,
                ThumbnailUri = definition.DefaultThumbnailUri
            };
        }
    }
}
