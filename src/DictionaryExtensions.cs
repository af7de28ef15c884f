using System.Collections.Generic;

namespace DevComponents.WPF.Controls
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The key of the first entry holding value, or default(TKey) when no entry holds it.
        /// </summary>
        public static TKey KeyFromValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue value)
        {
            var comparer = EqualityComparer<TValue>.Default;
            foreach (var pair in dictionary)
            {
                if (comparer.Equals(pair.Value, value))
                    return pair.Key;
            }
            return default(TKey);
        }
    }
}
