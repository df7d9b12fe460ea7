using System;
using System.Collections.ObjectModel;

namespace Calrira.PulsePowerMeter.ViewModels
{
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Runs the action on each item, in order.
        /// </summary>
        public static void ForEach<T>(this ObservableCollection<T> collection, Action<T> action)
        {
            foreach (T item in collection)
            {
                action(item);
            }
        }
    }
}
