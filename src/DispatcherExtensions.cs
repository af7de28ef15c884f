using System.Windows;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Extends DispatcherOperation to it has the ability to schedule operations.
    /// </summary>
    public static class DispatcherExtensions
    {
        #region Private Variables

        /// <summary>
        /// Keyed by operation, with the dispatcher and delegate as value so duplicates can be
        /// found; created on demand and set back to null once empty.
        /// </summary>
        private static Dictionary<DispatcherOperation, Tuple<Dispatcher, Delegate>> _Schedualed;

        private static readonly object _SchedualedLock = new object();

        #endregion
        #region Public Methods

        /// <summary>
        /// Schedules an operation to be performed.  The operation will take place immediately or within the timespan indicated.
        /// </summary>
        /// <param name="dispatcher">Current dispatcher.</param>
        /// <param name="method">Method to schedule.</param>
        /// <param name="args">Arguments to pass to method.</param>
        public static DispatcherOperation ScheduleInvoke(this Dispatcher dispatcher, Delegate method, params object[] args)
        {
            // Goes to the priority overload, so it is ignored and returns null when the same
            // method is already pending on this dispatcher.
            return SchedualInvoke(dispatcher, method, DispatcherPriority.Normal, args);
        }

        /// <summary>
        /// Schedules an operation to be performed after the specified delay.
        /// </summary>
        /// <param name="dispatcher">Current dispatcher.</param>
        /// <param name="wait">Delay before operation will take place.</param>
        /// <param name="method">Method to schedule.</param>
        /// <param name="args">Arguments to pass to method.</param>
        public static DispatcherOperation SchedualInvoke(this Dispatcher dispatcher, TimeSpan wait, Delegate method, params object[] args)
        {
            // Queued as Inactive so it stays waiting until the timer raises its priority.
            var op = SchedualInvoke(dispatcher, method, DispatcherPriority.Inactive, args);

            // Null means the same method is already pending; no timer is started and the caller
            // gets null.
            if (op == null)
                return null;

            SetupWaitTimer(dispatcher, wait, op);
            return op;
        }

        /// <summary>
        /// Schedules an operation to be performed.
        /// </summary>
        /// <param name="dispatcher">Dispatcher to perform operation in.</param>
        /// <param name="method">Method to invoke.</param>
        /// <param name="priority">Priority with which to perform to operation.</param>
        /// <param name="args">Arguments to pass to method being invoked.</param>
        public static DispatcherOperation SchedualInvoke(this Dispatcher dispatcher, Delegate method, DispatcherPriority priority, params object[] args)
        {
            lock (_SchedualedLock)
            {
                if (_Schedualed == null)
                    _Schedualed = new Dictionary<DispatcherOperation, Tuple<Dispatcher, Delegate>>();

                // If this operation is already scheduled, don't schedule it again...
                else if (_Schedualed.Values.Any(schedualed => schedualed.Item1 == dispatcher && schedualed.Item2 == method))
                    return null;

                var op = dispatcher.BeginInvoke(method, priority, args);
                // Completion or abort takes the operation out of the table, letting the same method be
                // scheduled again.
                op.Completed += HandleOperationCompleted;
                op.Aborted += HandleOperationCompleted;

                if (op.Status == DispatcherOperationStatus.Completed || op.Status == DispatcherOperationStatus.Aborted)
                    return op;

                // Only reached once BeginInvoke has returned; it is recorded for duplicate checks.
                _Schedualed[op] = new Tuple<Dispatcher, Delegate>(dispatcher, method);

                return op;
            }
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Called when schedualed operation is completed.
        /// </summary>
        private static void HandleOperationCompleted(object sender, EventArgs e)
        {
            var op = (DispatcherOperation)sender;
            op.Completed -= HandleOperationCompleted;
            op.Aborted -= HandleOperationCompleted;
            // Called for both completed and aborted operations, so their entries leave the table.
            lock (_SchedualedLock)
            {
                if (_Schedualed == null)
                    return;

                _Schedualed.Remove(op);

                if (_Schedualed.Count == 0)
                    _Schedualed = null;
            }
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Set up a timer for the given length, upon expiration of the timer, will continue with operation.
        /// </summary>
        private static void SetupWaitTimer(Dispatcher dispatcher, TimeSpan wait, DispatcherOperation op)
        {
            // Sets a low priority for operation so timer has a chance of kicking in before the operation executes.
            op.Priority = DispatcherPriority.Inactive;

            // The timer runs on the same dispatcher as the operation, so its tick and the priority
            // change happen on that thread.
            var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Tag = op, Interval = wait };
            timer.Tick += HandleWaitTimerTick;
            timer.Start();
        }

        /// <summary>
        /// Called when the wait timer ticks.
        /// </summary>
        private static void HandleWaitTimerTick(object sender, EventArgs e)
        {
            var timer = (DispatcherTimer)sender;
            // One-shot: the timer detaches and stops on its first tick.
            timer.Tick -= HandleWaitTimerTick;
            timer.Stop();

            var op = (DispatcherOperation)timer.Tag;
            // Setting the priority to Normal lets the operation finally run.
            op.Priority = DispatcherPriority.Normal;
        }
        #endregion
    }
}
