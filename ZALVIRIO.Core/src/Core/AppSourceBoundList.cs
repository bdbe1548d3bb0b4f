/*
 * Pairs a list entity with an observable collection of its member entities. Identity rests on the
 * list entity's Id together with its model context's Id, which CompareTo, Equals and GetHashCode
 * each combine.
 */
using System;
using ZALVIRIO.Collections.ObjectModel;

namespace ZALVIRIO.Core
{
    public class AppSourceBoundList : IAppSourceBoundList, IComparable
    {
        /// <summary>
        /// Gets or sets the List entity
        /// </summary>
        public IEntity ListEntity { get; set; }

        public IRangeObservableCollection<IEntity> Entities { get; set; }

        public AppSourceBoundList()
        {
            // Starts with an empty collection, so Entities is usable right after construction,
            // though the setter can replace it.
            Entities = new RangeObservableCollection<IEntity>();
        }

        public int CompareTo(object? obj)
        {
            if (obj != null)
            {
                AppSourceBoundList c = obj as AppSourceBoundList;
                // Returns 0 only when both model contexts have a non-null UID and both the entity
                // Ids and context Ids match. Any other mismatch gives 1, and a null, other-typed
                // or UID-less operand gives -1.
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
                AppSourceBoundList c = obj as AppSourceBoundList;
                if(c != null && ListEntity.ModelContext != null && c.ListEntity.ModelContext != null)
                {
                    if (ListEntity.Id == c.ListEntity.Id && ListEntity.ModelContext.Id == c.ListEntity.ModelContext.Id) return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            int i = 13;
            // The hash is 13*7 plus the Id hash, then times 7 plus the context Id hash when a
            // context exists; for example, hashes 2 and 3 give 93, then 654.
            i = i * 7 + ListEntity.Id.GetHashCode();
            if(ListEntity.ModelContext != null) i = i * 7 + ListEntity.ModelContext.Id.GetHashCode();
            return i;
        }
    }
}
