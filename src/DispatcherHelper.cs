using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// This class allows to perform UI thread operations that lower the priority to a given level
    /// </summary>
    public static class DispatcherHelper
    {
        /// <summary>
        /// Processes all UI messages currently in the message queue.
        /// </summary>
        public static void DoEvents()
        {
            // Invoke blocks until the empty delegate runs at Background priority, so all queued
            // work of higher priority runs first.
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
        }

        /// <summary>
        /// Pushes a nested message loop that runs until an operation queued at the given priority
        /// executes.
        /// </summary>
        public static void WaitForPriority(DispatcherPriority priority)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherOperation dispatcherOperation = Dispatcher.CurrentDispatcher.BeginInvoke(priority, new DispatcherOperationCallback(ExitFrameOperation), frame);
            // Blocks here, still pumping messages, until ExitFrameOperation clears Continue.
            Dispatcher.PushFrame(frame);
            
            // The frame can end for other reasons, such as dispatcher shutdown, so a still pending
            // operation is aborted to avoid it running later.
            if (dispatcherOperation.Status != DispatcherOperationStatus.Completed)
                dispatcherOperation.Abort();
        }

        private static object ExitFrameOperation(object obj)
        {
            ((DispatcherFrame)obj).Continue = false;
            return null;
        }
    }
}
