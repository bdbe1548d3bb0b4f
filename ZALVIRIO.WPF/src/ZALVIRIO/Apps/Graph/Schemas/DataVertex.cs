/*
 * Wraps an entity as a GraphX vertex with display state (color, opacity, edge count), raising
 * PropertyChanged when Opacity, Entity or Color is assigned so bindings refresh. Equality and
 * hashing use the entity's Id plus its model context's Id, so vertices built for the same entity
 * match in lookups.
 */
using GraphX.Common.Models;
using System.ComponentModel;
using System.Windows.Media;
using ZALVIRIO.Core;

namespace ZALVIRIO.Apps.Graph.Schemas
{
    /// <summary>
    /// Vertex with some basic identification data. 
    /// </summary>
    public class DataVertex : VertexBase, INotifyPropertyChanged
    {
        internal Color color;
        internal IEntity entity;
        internal double opacity;

        public DataVertex()
        {
            // Defaults are light gray and fully opaque.
            Color = Colors.LightGray;
            Opacity = 1;
        }

        /// <summary>
        /// String representation of the Entity
        /// </summary>
        public string Text => Entity.Title;

        /// <summary>
        /// Rendering opacity
        /// </summary>
        public double Opacity
        {
            get { return opacity; }
            set
            {
                // The event fires on every assignment, even when the value is unchanged.
                opacity = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nameof(Opacity)));
            }
        }

        /// <summary>
        /// Original IEntity data
        /// </summary>
        public IEntity Entity
        {
            get { return entity; }
            set
            {
                entity = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nameof(Entity)));
            }
        }

        /// <summary>
        /// Vertex color. 
        /// </summary>
        public Color Color
        {
            get { return color; }
            internal set
            {
                color = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nameof(Color)));
            }
        }

        /// <summary>
        /// Edges count counters
        /// </summary>
        public int EdgesCount { get; internal set; }

        #region Misc / Overrides

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            // Titles over 30 characters become the first 30 plus "..", so a 45-character title
            // displays as 32.
            if (Entity.Title.Length > 30)
                return Entity.Title.Substring(0, 30) + "..";
            return Entity.Title;
        }

        public override bool Equals(object obj)
        {
            var vert = obj as DataVertex;
            if (vert == null) return base.Equals(obj);
            // Without an entity on either side there is no Id to compare, so only the same
            // instance counts as equal.
            if (vert.Entity == null || Entity == null) return ReferenceEquals(this, vert);
            // A context-less entity matches only another context-less entity with the same Id.
            if (vert.Entity.ModelContext == null || Entity.ModelContext == null)
                return vert.Entity.ModelContext == null && Entity.ModelContext == null
                    && vert.Entity.Id == Entity.Id;

            if (vert.Entity.Id == Entity.Id
                && vert.Entity.ModelContext.Id == Entity.ModelContext.Id)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            var hash = 13;
            // 13.GetHashCode() is 13, so entity-less vertices share that hash and Equals separates
            // them by reference.
            if (Entity == null)
                return hash.GetHashCode();

            // Computes (13*7 + Id hash)*7 + context Id hash from the fields Equals compares, so
            // equal vertices hash alike.
            hash = (hash * 7) + Entity.Id.GetHashCode();
            if (Entity.ModelContext != null)
                hash = (hash * 7) + Entity.ModelContext.Id.GetHashCode();

            return hash;
        }

        #endregion
    }
}
