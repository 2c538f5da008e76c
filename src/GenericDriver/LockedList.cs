/*
 * List whose listed mutating methods and Find each take a private lock for the call, so two of
 * these calls never interleave on one instance. These methods hide rather than override the List
 * members, so the lock applies only when they are called through a LockedList reference; indexing
 * and enumeration take no lock.
 */
using System;
using System.Collections.Generic;

namespace GenericDriver
{
    [Serializable]
    public class LockedList<T> : List<T>
    {
        /// <summary>
        /// Per-instance lock object shared by every locked method below.
        /// </summary>
        private object listLock = new object();

        public LockedList()
        { }

        new public void Clear()
        {
            lock (listLock)
            {
                base.Clear();
            }
        }

        new public void Add(T value)
        {
            lock (listLock)
            {
                base.Add(value);
            }
        }

        new public void RemoveAll(Predicate<T> predicate)
        {
            lock (listLock)
            {
                base.RemoveAll(predicate);
            }
        }
        new public void RemoveAt(int index)
        {
            lock (listLock)
            {
                base.RemoveAt(index);
            }
        }
        new public T Find(Predicate<T> predicate)
        {
            lock (listLock)
            {
                return base.Find(predicate);
            }
        }
        new public void Remove(T item)
        {
            lock (listLock)
            {
                base.Remove(item);
            }
        }
        new public void Sort(Comparison<T> comparison)
        {
            lock (listLock)
            {
                base.Sort(comparison);
            }
        }
    }
}
