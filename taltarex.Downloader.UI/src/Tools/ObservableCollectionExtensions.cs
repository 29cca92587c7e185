using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;

namespace taltarex.Downloader.UI.Tools
{
    /// <summary>
    /// Each method queues its change on the dispatcher and returns before the change is applied.
    /// Changes queued from one thread run in the order they were queued. They are queued at Normal,
    /// the default priority, named because Mono's dispatcher has only that form of BeginInvoke.
    /// </summary>
    public static class ObservableCollectionExtensions
    {
        public static void SyncAdd<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, T item)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => collection.Add(item)));
        }

        public static void SyncClear<T>(this ObservableCollection<T> collection, Dispatcher dispatcher)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => collection.Clear()));
        }
        public static void SyncInsert<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, int index, T item)
        {
            // The index is checked when the queued action runs, not when it is queued. Earlier
            // queued removals may have shortened the list by then.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => 
            {
                // An index past the end becomes an append. For example, index 7 on a 5-item list
                // inserts at 5.
                if (index > collection.Count)
                {
                    index = collection.Count;
                }
                collection.Insert(index, item);
            }));
        }
        public static void SyncMove<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, int oldIndex, int newIndex)
        {
            // Indices are used as they are when the action runs, so earlier queued changes shift
            // what they point to.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => collection.Move(oldIndex, newIndex)));
        }

        public static void SyncRemove<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, T item)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => collection.Remove(item)));
        }

        public static void SyncRemoveAt<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, int index)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => collection.RemoveAt(index)));
        }
        public static void SyncReplaceItem<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, int index, T item)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => collection[index] = item));
           
        }
    }
}
