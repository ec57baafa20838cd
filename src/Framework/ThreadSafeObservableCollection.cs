/*
 * An observable collection that may be changed through ICollection<T> from any thread. It keeps
 * the SynchronizationContext current when it is created (the UI thread's, for the view that binds
 * it) and carries every Add, Remove and Clear out through it, so the binding sees each change on
 * its own thread; without one, the change is carried out directly under a lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace FirmwareUpdaterTcp.Framework
{
    public class ThreadSafeObservableCollection<T> : ObservableCollection<T>, ICollection<T>
    {
        private readonly SynchronizationContext synchronizationContext = SynchronizationContext.Current;
        private readonly object syncRoot = new object();

        void ICollection<T>.Add(T item)
        {
            Carry(() => Add(item));
        }

        bool ICollection<T>.Remove(T item)
        {
            var removed = false;
            Carry(() => removed = Remove(item));
            return removed;
        }

        void ICollection<T>.Clear()
        {
            Carry(Clear);
        }

        private void Carry(Action change)
        {
            if (synchronizationContext == null || synchronizationContext == SynchronizationContext.Current)
            {
                lock (syncRoot)
                    change();
            }
            else
            {
                synchronizationContext.Send(_ => change(), null);
            }
        }
    }
}
