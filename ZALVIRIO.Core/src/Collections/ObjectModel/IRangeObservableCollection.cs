/*
 * An observable list that can add many items at once or announce a full refresh.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ZALVIRIO.Collections.ObjectModel
{
    public interface IRangeObservableCollection<T> : IList<T>, INotifyCollectionChanged
    {
        void AddRange(IEnumerable<T> list);
        void NotifyRefreshCollection();
    }
}
