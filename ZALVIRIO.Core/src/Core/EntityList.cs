/*
 * Serializable pairing of a list entity with an observable collection of member entities. Two
 * lists match when their list entity Ids and model context Ids are equal, and the hash is built
 * from the same two values.
 */
using System;
using ZALVIRIO.Collections.ObjectModel;

namespace ZALVIRIO.Core
{
    [Serializable]
    public class EntityList : IEntityList, IComparable
    {
        /// <summary>
        /// Gets or sets the List entity
        /// </summary>
        public IEntity ListEntity { get; set; }

        public IRangeObservableCollection<IEntity> Entities { get; set; }

        public EntityList()
        {
            // Creates an empty collection on construction, so callers can add items without first
            // assigning Entities.
            Entities = new RangeObservableCollection<IEntity>();
        }

        public int CompareTo(object? obj)
        {
            if (obj != null)
            {
                EntityList c = obj as EntityList;
                // The result only signals a match (0), a mismatch with both UIDs present (1), or a
                // null, other-typed or UID-less operand (-1); it does not order lists by Id.
                if (c != null && ListEntity.ModelContext?.UID != null && c.ListEntity.ModelContext?.UID != null)
                {
                    if (ListEntity.Id == c.ListEntity.Id && ListEntity.ModelContext.Id == c.ListEntity.ModelContext.Id) return 0;
                    else return 1;
                }
                else return -1;
            }
            else return -1;
        }

        public override bool Equals(object? obj)
        {
            if (obj != null)
            {
                EntityList c = obj as EntityList;
                // Both model contexts must be non-null, so a list without a context is never equal
                // to anything, itself included.
                if (c != null && ListEntity.ModelContext != null && c.ListEntity.ModelContext != null)
                {
                    if (ListEntity.Id == c.ListEntity.Id && ListEntity.ModelContext.Id == c.ListEntity.ModelContext.Id) return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            int i = 13;
            i = i * 7 + ListEntity.Id.GetHashCode();
            // Equal lists share both Ids and so get the same hash; without a context the hash is
            // just 91 plus the Id hash.
            if (ListEntity.ModelContext != null) i = i * 7 + ListEntity.ModelContext.Id.GetHashCode();
            return i;
        }
    }
}
