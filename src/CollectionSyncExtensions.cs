using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DevComponents.WPF.Controls
{
    public static class CollectionSyncExtensions
    {
        /// <summary>
        /// Moves item to newIndex within the collection.
        /// </summary>
        public static void Move<T>(this ObservableCollection<T> collection, T item, int newIndex)
        {
            collection.Move(collection.IndexOf(item), newIndex);
        }

        /// <summary>
        /// Makes target hold the items of source in the same order, changing it in place with as
        /// few moves, inserts and removals as it can. Returns true when target changed.
        /// </summary>
        public static bool SynchronizeWith<T>(this ObservableCollection<T> target, IEnumerable source)
        {
            var comparer = EqualityComparer<T>.Default;
            bool changed = false;
            int index = 0;
            foreach (T item in source)
            {
                if (index < target.Count && comparer.Equals(target[index], item))
                {
                    index++;
                    continue;
                }

                int existing = -1;
                for (int i = index + 1; i < target.Count; i++)
                {
                    if (comparer.Equals(target[i], item))
                    {
                        existing = i;
                        break;
                    }
                }

                if (existing >= 0)
                    target.Move(existing, index);
                else
                    target.Insert(index, item);
                changed = true;
                index++;
            }

            while (target.Count > index)
            {
                target.RemoveAt(target.Count - 1);
                changed = true;
            }

            return changed;
        }
    }
}
