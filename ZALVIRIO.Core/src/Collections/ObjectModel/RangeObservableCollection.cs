/*
 * Adds many items to an ObservableCollection while raising a single Reset notification instead of
 * one Add event per item. A flag silences OnCollectionChanged during the batch.
 * NotifyRefreshCollection lets callers raise the same Reset on demand.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ZALVIRIO.Collections.ObjectModel;

public class RangeObservableCollection<T> : ObservableCollection<T>, IRangeObservableCollection<T>
{
    private bool _suppressNotification = false;
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (!_suppressNotification)
            base.OnCollectionChanged(e);
    }

    public void NotifyRefreshCollection()
    {
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public virtual void AddRange(System.Collections.Generic.IEnumerable<T> list)
    {
        if (list == null)
            throw new ArgumentNullException("list");

        // Each Add inside the loop still changes the collection, but its event is dropped here.
        // Listeners get no per-item Add events.
        _suppressNotification = true;

        foreach (T item in list)
        {
            Add(item);
        }
        _suppressNotification = false;
        // The flag is cleared first, so this single Reset reaches listeners, who must re-read the
        // whole collection.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
