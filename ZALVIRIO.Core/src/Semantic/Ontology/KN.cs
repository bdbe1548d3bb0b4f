/*
 * Describes ontology kinds and finds the full-text search name of a kind. A Kind adds a short name
 * and an optional providing app to its metadata attribute. Its identity for equality, hashing and
 * comparison comes from the short name alone, and it can be copied into an app entity kind
 * definition. GetFullTextName checks built-in kinds first and the system information model's app
 * definitions second.
 */
using System.Windows.Media;
using ZALVIRIO.Constants;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Semantic.Spatial;
using ZALVIRIO.Semantic.Text;

namespace ZALVIRIO.Semantic.Ontology
{
    /// <summary>
    /// Two kinds with the same ShortName count as one key in sets and dictionaries, even when their
    /// display names, aliases or providers differ.
    /// </summary>
    public class Kind :
        KindMetadataAttribute,
        IComparable
    {
        // Kept in an object field, so kinds load where WPF does not run.
        private object _thumbnail;
        private ICallavioApp _provider;
        private string _shortName;

        public string ThumbnailUri { get; set; }

        public Kind(string kindShortName,
                    string kindDisplayNameSingular,
                    string kindDisplayNamePlural,
                    string kindAliases,
            string parentKindString,
                    bool isHidden,
                    bool isAbstract,
                    ZoomableSpaceTemplateShapes shape,
                    bool isDataOrganizationalType,
                    ICallavioApp provider = null) :
            base(kindAliases,
                kindDisplayNameSingular, kindDisplayNamePlural,
                parentKindString, isHidden, isAbstract, shape, isDataOrganizationalType
                )
        {
            KindParent = parentKindString;
            _shortName = kindShortName;
            _provider = provider;
        }

        /// <summary>
        /// Every value is read from metadata before the body runs, so metadata must not be null; as
        /// in the first constructor, a null provider marks the kind as built in.
        /// </summary>
        public Kind(string kindShortName, KindMetadataAttribute metadata, ICallavioApp provider = null) :
            base(metadata.FullTextAliases,
                metadata.DisplayNameSingular, metadata.DisplayNamePlural,
                metadata.KindParent, metadata.IsHidden, metadata.IsAbstract, metadata.Shape,
                metadata.IsDataOrganizationalType
                )
        {
            KindParent = metadata.KindParent;
            _shortName = kindShortName;
            _provider = provider;
        }

        public string ShortName { get { return _shortName; } }
        public bool IsBuiltIn { get { return _provider == null; } }
        public ICallavioApp Provider { get { return _provider; } }

        public ImageSource Thumbnail
        {
            get
            {
                // The setter accepts only ImageSource, so this cast back holds; a thumbnail that
                // was never set reads as null.
                return (ImageSource)_thumbnail;
            }
            set
            {
                _thumbnail = value;
            }
        }

        #region IEquatable

        /// <summary>
        /// Returns 0 for a Kind with the same short name, 1 for a Kind with another short name, and
        /// -1 for null or a non-Kind. The result tells only whether the names match, not which one
        /// sorts first.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj != null)
            {
                Kind other = obj as Kind;
                if (other != null)
                {
                    if (this.ShortName == other.ShortName)
                        return 0;
                    else
                        return 1;
                }
                else
                    return -1;
            }
            else
                return -1;
        }

        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                Kind other = obj as Kind;
                if (other != null)
                {
                    if (this.ShortName == other.ShortName)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses ShortName alone, matching Equals: the result is 91, from 13 times 7, plus the hash
        /// of the short name.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;
            hash = (hash * 7) + this.ShortName.GetHashCode();
            return hash;
        }

        #endregion IEquatable

        public override string ToString()
        {
            return base.DisplayNameSingular;
        }

        /// <summary>
        /// Carries over names, aliases, flags, shape, parent and thumbnail URI, with ShortName as
        /// Kind. Both clustering flags are set to true, and the provider is not recorded.
        /// </summary>
        public AppEntityKindDefinition ToAppEntityKindDefinition()
        {
            return new AppEntityKindDefinition()
            {
                AppId = Guid.Empty,
                AppTitle = string.Empty,
                CanBePartOfVisualCluster = true,
                CanParticipateInTopographicClusterVisualization = true,
                DefaultThumbnailUri = this.ThumbnailUri,
                DisplayNamePlural = this.DisplayNamePlural,
                DisplayNameSingular = this.DisplayNameSingular,
                FullTextAliases = this.FullTextAliases,
                IsCustomOntologyType = this.IsCustomOntologyType,
                IsDataOrganizationalType = this.IsDataOrganizationalType,
                Kind = this.ShortName,
                ParentKind = this.KindParent,
                Shape = this.Shape,
            };
        }
    }
}

namespace ZALVIRIO.Semantic.Ontology
{
    public static class KindFullTextIndexingHelper
    {
        /// <summary>
        /// Starts from a fixed fallback, then takes the built-in aliases, then the aliases of the
        /// first app definition whose Kind matches exactly. A kind that is both built in and
        /// defined by an app gets the app's aliases, since that check runs last; a kind found in
        /// neither gets the fallback.
        /// </summary>
        public static string GetFullTextName(string Kind)
        {
            string kindSearch = "Unknown Kind";

            if (Kinds.IsBuiltInKind(Kind))
                kindSearch = Kinds.GetKindFullTextAliases(Kind);

            var entityKindDefinitions = SystemInformationModel.Instance.AppEntityKindDefinitions
                  .Where(a => a.Kind == Kind)
                  .ToList();
            if (entityKindDefinitions.Count > 0)
                kindSearch = entityKindDefinitions.FirstOrDefault().FullTextAliases;

            return kindSearch;
        }
    }
}
