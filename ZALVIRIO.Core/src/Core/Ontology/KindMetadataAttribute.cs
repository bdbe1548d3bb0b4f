/*
 * Holds the metadata of one ontology kind as an attribute for a field or class: search aliases,
 * singular and plural display names, the parent kind's name, the hidden, abstract and
 * data-organizational flags, and a spatial shape. Kinds builds its built-in table from these, and
 * OntologyGraph wraps each entry in a Kind.
 */
using System;
using ZALVIRIO.Semantic.Spatial;

namespace ZALVIRIO.Semantic.Ontology
{
    /// <summary>What the ontology knows of a kind: its names, its parent and how it is treated.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class)]
    public class KindMetadataAttribute : Attribute
    {
        public KindMetadataAttribute(string fullTextAliases, string displayNameSingular, string displayNamePlural, string kindParent,
            bool isHidden, bool isAbstract, ZoomableSpaceTemplateShapes shape, bool isDataOrganizationalType)
        {
            FullTextAliases = fullTextAliases;
            DisplayNameSingular = displayNameSingular;
            DisplayNamePlural = displayNamePlural;
            KindParent = kindParent;
            IsHidden = isHidden;
            IsAbstract = isAbstract;
            Shape = shape;
            IsDataOrganizationalType = isDataOrganizationalType;
        }

        public string FullTextAliases { get; set; }
        public string DisplayNameSingular { get; set; }
        public string DisplayNamePlural { get; set; }
        public string KindParent { get; set; }
        public bool IsHidden { get; set; }
        public bool IsAbstract { get; set; }
        public ZoomableSpaceTemplateShapes Shape { get; set; }
        public bool IsDataOrganizationalType { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays false unless assigned afterwards. Every
        /// built-in entry made in Kinds leaves it false.
        /// </summary>
        public bool IsCustomOntologyType { get; set; }
    }
}
