/*
 * Maps elements to their helpers and holds each helper only through a WeakReference, so a helper
 * that nothing else references can be collected. AddHelper rejects a second helper for the same
 * element. FindHelper compares with Equals.
 */
using System;
using System.Collections.Generic;

namespace DevComponents.WPF.Controls
{
    internal class WeakElementHelperList<T>
    {
        private List<WeakReference> _Helpers;
        public void AddHelper(IWeakElementHelper<T> helper)
        {
            IWeakElementHelper<T> existingHelper = FindHelper(helper.Element);
            if (existingHelper != null) throw new InvalidOperationException("Helper for element already exists in the helpers collection.");
            if (_Helpers == null) _Helpers = new List<WeakReference>();
            _Helpers.Add(new WeakReference(helper));
        }
        public IWeakElementHelper<T> FindHelper(T element)
        {
            if (_Helpers == null) return null;
            // The loop runs backwards so RemoveAt can drop collected entries while scanning
            // without skipping the next one.
            for (int i = _Helpers.Count - 1; i >= 0; i--)
            {
                WeakReference reference = _Helpers[i];
                IWeakElementHelper<T> iwh = (IWeakElementHelper<T>)reference.Target;
                if (iwh != null)
                {
                    if (iwh.Element.Equals(element)) return iwh;
                }
                else
                {
                    _Helpers.RemoveAt(i);
                }
            }
            return null;
        }
    }
}
