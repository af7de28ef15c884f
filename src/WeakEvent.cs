/*
 * Keeps listeners as a weak reference to each handler's target object paired with the MethodInfo
 * to call, so being registered does not keep a listener alive. AddHandler and RemoveHandler match
 * entries by target reference and method, and both drop entries whose target has been collected.
 * FireEvent walks a snapshot of the entries, calls each live method by reflection with the sender
 * and args, and removes dead entries as it finds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Weak event provides simple mechanism for weak event registration instead of using WPF's WeakEventManager which is more complex.
    /// </summary>
    /// <typeparam name="TEventArgs">Type of the event arguments.</typeparam>
    public class WeakEvent<TEventArgs>
    {
        #region Private variables

        /// <summary>
        /// WeakReference keys compare by reference, so an entry can only be found or removed with
        /// the key object taken from this dictionary.
        /// </summary>
        private readonly Dictionary<WeakReference, MethodInfo> _Handlers = new Dictionary<WeakReference, MethodInfo>();

        #endregion

        #region Implementation
        /// <summary>
        /// Fires the event and notifies all registered listeners
        /// </summary>
        /// <param name="sender">Sender instance</param>
        /// <param name="args">Event arguments</param>
        public void FireEvent(object sender, TEventArgs args)
        {
            // The keys are copied first because the loop removes entries from the dictionary.
            foreach (WeakReference handlerRef in _Handlers.Keys.ToArray())
            {
                if(handlerRef.IsAlive)
                {
                    bool thread = CheckDispatcherThread(handlerRef);
                    // For a UIElement owned by another dispatcher thread, a collection is forced
                    // and the entry is dropped if its target is gone; a target that survives is
                    // still invoked on the current thread.
                    if (!thread)
                    {
                        // try garbage collecting.
                        GC.Collect();
                        if(!handlerRef.IsAlive)
                        {
                            _Handlers.Remove(handlerRef);
                            continue;
                        }
                    }
                    // The target is held in a local to keep it alive during the call, and
                    // rechecked because it may be collected after the IsAlive test.
                    object target = handlerRef.Target;
                    if(target == null)
                    {
                        _Handlers.Remove(handlerRef);
                        continue;
                    }
                    MethodInfo method = _Handlers[handlerRef];
                    // Exceptions thrown by a handler come out wrapped in TargetInvocationException
                    // and stop the remaining handlers.
                    method.Invoke(target, new object[] { sender, args });
                }
                else
                {
                    _Handlers.Remove(handlerRef);
                }
            }
        }

        /// <summary>
        /// Returns false only for a UIElement target whose dispatcher thread differs from the
        /// calling thread; any other target returns true.
        /// </summary>
        private static bool CheckDispatcherThread(WeakReference weakRef)
        {
            UIElement d = weakRef.Target as UIElement;
            if(d != null && d.Dispatcher.Thread != Thread.CurrentThread) 
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers the event instance as listener on this event.
        /// </summary>
        /// <param name="handler">Handler to register.</param>
        public void AddHandler(WeakEventHandler<TEventArgs> handler)
        {
            bool guard = false;
            List<WeakReference> removeList = null;

            foreach(WeakReference wr in _Handlers.Keys)
            {
                if(wr.IsAlive)
                {
                    // Same target and equal method means already registered, so adding one handler
                    // twice leaves a single entry.
                    if(wr.Target == handler.Target && _Handlers[wr].Equals(handler.Method))
                    {
                        guard = true;
                    }
                }
                else
                {
                    // add to remove list.
                    if (removeList == null) 
                        removeList = new List<WeakReference>();
                    removeList.Add(wr);
                }
            }

            if (!guard)
                _Handlers.Add(new WeakReference(handler.Target), handler.Method);

            // Dead keys are removed after the loop because the dictionary cannot change while its
            // keys are enumerated.
            if(removeList != null)
            {
                foreach(WeakReference wr in removeList)
                {
                    _Handlers.Remove(wr);
                }
            }
        }

        /// <summary>
        /// Removes listener from this event.
        /// </summary>
        /// <param name="handler">Handler to remove.</param>
        public void RemoveHandler(WeakEventHandler<TEventArgs> handler)
        {
            var removeList = new List<WeakReference>();

            foreach(WeakReference wr in _Handlers.Keys)
            {
                if(wr.IsAlive)
                {
                    MethodInfo method = _Handlers[wr];
                    // Every matching entry is removed, along with every dead one.
                    if(wr.Target == handler.Target && method == handler.Method)
                    {
                        removeList.Add(wr);
                    }
                }
                else
                {
                    // add to remove list.
                    removeList.Add(wr);
                }
            }

            foreach(WeakReference wr in removeList)
            {
                _Handlers.Remove(wr);
            }
        }
        #endregion
    }
}
