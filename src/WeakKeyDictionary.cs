/*
 * Implements IDictionary over an inner Dictionary<object, TValue> whose keys are WeakKey wrappers,
 * each holding a weak reference and the item's hash code, so stored keys do not keep their items
 * alive. The class is its own equality comparer. Lookups pass the raw TKey, and the comparer
 * matches it against a stored WeakKey by the cached hash and then by the live target's Equals.
 * Entries whose key targets were collected remain; enumeration reports them with a null key, and
 * how lookups treat them depends on keepKeysAlive. Values can also be used to find or remove their
 * keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    internal class WeakKeyDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IEqualityComparer<object> where TKey : class
    {
        /// <summary>
        /// Stored keys are WeakKey instances; raw TKey values are passed in only as lookup probes.
        /// </summary>
        private readonly Dictionary<object, TValue> _InternalDictionary;
        /// <summary>
        /// When true, a stored key whose target was collected compares equal to any probe with the
        /// same hash. When false, such a key compares unequal and its entry is removed later on the
        /// dispatcher.
        /// </summary>
        private readonly bool _KeepKeysAlive;

        public WeakKeyDictionary(bool keepKeysAlive = true)
        {
            _KeepKeysAlive = keepKeysAlive;
            // Passing this as the comparer routes every hash and equality check through the
            // IEqualityComparer<object> members below.
            _InternalDictionary = new Dictionary<object, TValue>(this);
        }

        public WeakKeyDictionary(int capacity, bool keepKeysAlive = true)
        {
            _KeepKeysAlive = keepKeysAlive;
            _InternalDictionary = new Dictionary<object, TValue>(capacity, this);
        }

        /// <summary>
        /// Like the overload it calls, this throws InvalidOperationException when the value is
        /// absent.
        /// </summary>
        public TKey KeyFromValue(TValue value)
        {
            int valueKeyHashCode;
            return KeyFromValue(value, out valueKeyHashCode);
        }

        /// <summary>
        /// Gets the key for the specified value or throws an exception if the value is not contained in the dictionary.
        /// </summary>
        /// <param name="value">The value to lookup.</param>
        /// <param name="keyHashCode">The hash code for the key is also returned.</param>
        /// <returns>The key.</returns>
        public TKey KeyFromValue(TValue value, out int keyHashCode)
        {
            // The inner dictionary's KeyFromValue yields the stored WeakKey for the value, with
            // null meaning not found.
            WeakKey key = (WeakKey)_InternalDictionary.KeyFromValue(value);
            if (key == null)
            {
                throw new InvalidOperationException("The specified value is not in the dictionary.");
            }

            // This is the hash cached when the key was stored. It is still available after the
            // target has been collected, in which case the returned key is null.
            keyHashCode = key.GetHashCode();
            return GetKeyItem(key);
        }

        /// <summary>
        /// Removes a key/value pair based on the value.
        /// </summary>
        public bool Remove(TValue value)
        {
            // Removing by the stored WeakKey matches through the ReferenceEquals check in Equals,
            // whether or not its target is alive.
            object key = _InternalDictionary.KeyFromValue(value);

            return key != null && _InternalDictionary.Remove(key);
        }

        #region IDictionary<TKey,TValue> Members

        public void Add(TKey key, TValue value)
        {
            _InternalDictionary.Add(WeakKey.GetKey(key), value);
        }

        public bool ContainsKey(TKey key)
        {
            // The raw key is the probe; the comparer finds the stored WeakKey with the same hash
            // whose target Equals it.
            return _InternalDictionary.ContainsKey(key);
        }

        public ICollection<TKey> Keys
        {
            // Returns a new list, not a live view; entries whose key was collected appear as null.
            get { return _InternalDictionary.Keys.Cast<WeakKey>().Select(GetKeyItem).ToList(); }
        }

        public bool Remove(TKey key)
        {
            // A null key returns false without a lookup.
            return key != null && _InternalDictionary.Remove(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _InternalDictionary.TryGetValue(key, out value);
        }

        public ICollection<TValue> Values
        {
            // Returns the inner dictionary's live value collection, including values whose keys
            // were collected.
            get { return _InternalDictionary.Values; }
        }

        public TValue this[TKey key]
        {
            get { return _InternalDictionary[key != null ? key : WeakKey.NullKey]; }
            set { _InternalDictionary[WeakKey.GetKey(key)] = value; }
        }

        #endregion

        #region ICollection<KeyValuePair<TKey,TValue>> Members

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            _InternalDictionary.Add(WeakKey.GetKey(item.Key), item.Value);
        }

        public void Clear()
        {
            _InternalDictionary.Clear();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // Looks up by the raw key, then compares using the stored value's Equals.
            if (_InternalDictionary.ContainsKey(item.Key))
            {
                return _InternalDictionary[item.Key].Equals(item.Value);
            }

            return false;
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            // Copies through the enumerator, so collected keys arrive as null. The array needs
            // room for Count items from arrayIndex, or an IndexOutOfRangeException is thrown.
            foreach (var pair in this)
            {
                array[arrayIndex++] = pair;
            }
        }

        public int Count
        {
            // The count includes entries whose keys were collected, until they are removed.
            get { return _InternalDictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            return _InternalDictionary.Remove(WeakKey.GetKey(item.Key));
        }

        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (var pair in _InternalDictionary)
            {
                // Each stored WeakKey is turned back into its target, or null if the target was
                // collected.
                yield return new KeyValuePair<TKey, TValue>(GetKeyItem((WeakKey)pair.Key), pair.Value);
            }
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IEqualityComparer<object> Members

        bool IEqualityComparer<object>.Equals(object x, object y)
        {
            // Differing hashes rule out a match early. A raw probe and its stored WeakKey agree
            // because the WeakKey returns the hash cached from the same item.
            if (x.GetHashCode() != y.GetHashCode())
            {
                return false;
            }

            WeakKey x2 = x as WeakKey;
            // Whichever argument is the WeakKey goes first into Equals(WeakKey, object).
            return x2 == null ? Equals((WeakKey) y, x) : Equals(x2, y);
        }

        int IEqualityComparer<object>.GetHashCode(object obj)
        {
            // For a WeakKey this is the cached hash; for a raw probe it is the item's own hash. An
            // item's hash must therefore not change while it is used as a key.
            return obj.GetHashCode();
        }

        #endregion

        private static TKey GetKeyItem(WeakKey key)
        {
            // A key without a reference, or with a collected target, maps to default(TKey).
            if (key.ItemReference == null || !key.ItemReference.IsAlive)
            {
                return default(TKey);
            }

            return (TKey)key.ItemReference.Target;
        }

        private bool Equals(WeakKey key, object obj)
        {
            if (obj == null)
            {
                return key == WeakKey.NullKey;
            }

            // Reference identity matches a stored key against itself, as Remove(TValue) relies on,
            // even after its target is gone.
            if (ReferenceEquals(key, obj))
            {
                return true;
            }

            // While the target lives, matching defers to the target's Equals with the other
            // argument.
            if (key.ItemReference.IsAlive)
            {
                return key.ItemReference.Target.Equals(obj);
            }
            
            // A collected target matches any same-hash probe when _KeepKeysAlive is set.
            if (_KeepKeysAlive)
            {
                return true;
            }

            // The item is not alive, remove key and return false
            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() => _InternalDictionary.Remove(key)));
            // The removal is queued, not done here, because this comparer is running inside the
            // inner dictionary's own lookup. Until it runs, the dead entry still counts in Count.
            return false;
        }

        /// <summary>
        /// This is the stored key wrapper: a weak reference to the item plus its hash cached at
        /// construction, so the entry stays in the same hash bucket after the item is collected.
        /// </summary>
        private class WeakKey
        {
            public readonly WeakReference ItemReference;

            private readonly int _ItemHashCode;

            /// <summary>
            /// Returns a new wrapper on each access, with no reference and a hash of 0.
            /// </summary>
            public static WeakKey NullKey
            {
                get
                {
                    return new WeakKey();
                }
            }

            public static WeakKey GetKey(TKey item)
            {
                if (item == null)
                {
                    return NullKey;
                }

                return new WeakKey(item);
            }

            private WeakKey()
            {
            }

            private WeakKey(object item)
            {
                _ItemHashCode = item.GetHashCode();
                // The WeakReference lets the item be collected; the hash was captured just before,
                // so GetHashCode never needs the target again.
                ItemReference = new WeakReference(item);
            }

            public override int GetHashCode()
            {
                return _ItemHashCode;
            }
        }
    }
}
