using System;
using System.Collections;
using System.Collections.Generic;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides additions to Linq extensions methods for our specific needs.
    /// </summary>
    public static class EnumerableExtensions
    {
        #region Static (Shared) Methods

        /// <summary>
        /// Gets an item in the enumeration at the specific index
        /// </summary>
        /// <param name="enumerable"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static object GetItemAt(this IEnumerable enumerable, int index)
        {
            int i = 0;

            foreach (object o in enumerable)
            {
                // Walks from the start on every call, so the cost grows with the index.
                if (i++ == index)
                    return o;
            }

            // Null also comes back for a negative or out-of-range index, which cannot be told
            // apart from a null element.
            return null;
        }

        /// <summary>
        /// Indicates if the enumeration has any items in it.
        /// </summary>
        /// <param name="enumerable"></param>
        /// <returns></returns>
        public static bool HasItems(this IEnumerable enumerable)
        {
            // Returns on the first element without reading further.
            foreach (object o in enumerable)
                return true;

            return false;
        }

        /// <summary>
        /// Indicates if the enumeratio has any items in it, optionally matching the given predicate.
        /// </summary>
        /// <typeparam name="T">Enumeration to use.</typeparam>
        /// <param name="enumerable">Enumerables</param>
        /// <param name="predicate">Optional predicate to use when selecting items.</param>
        public static bool HasItems<T>(this IEnumerable<T> enumerable, Predicate<T> predicate)
        {
            foreach (var x in enumerable)
            {
                // A null predicate matches everything, so this becomes a plain emptiness test.
                if (predicate == null || predicate(x))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the enumeration count.
        /// </summary>
        /// <param name="enumerable"></param>
        /// <returns></returns>
        public static int Count(this IEnumerable enumerable)
        {
            // Always enumerates everything, even when the source already knows its count.
            var count = 0;

            foreach (var o in enumerable)
                count++;

            return count;
        }

        /// <summary>
        /// Gets the number of items in the enumeration that match the supplied predicate.
        /// </summary>
        /// <typeparam name="T">Enumeration to use.</typeparam>
        public static int Count<T>(this IEnumerable<T> enumerable, Predicate<T> predicate)
        {
            var count = 0;

            foreach (var o in enumerable)
            {
                // A null predicate counts every element.
                if (predicate == null || predicate(o))
                    count++;
            }

            return count;
        }
        #endregion
    }
}
