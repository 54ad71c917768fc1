using DataStorageServices;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;

namespace RSCloudClient.Threading
{
    /// <summary>
    /// Waits for tasks and wait handles without freezing the UI of the application.
    /// 
    /// When called on the main thread and slice waiting is enabled, the wait is split
    /// into slices and window messages are processed between them.
    /// </summary>
    public static class WaitHelper
    {
        /// <summary>
        /// The 15-second slice sets the longest time between message pumps on the UI thread.
        /// </summary>
        private const int WaitSliceInMS = 15000;

        /// <summary>
        /// Waiting for a task in the main thread would block the application UI.
        /// Instead, the task is waited in slices in a loop,
        /// allowing system to handle messages to application UI thread.
        /// </summary>
        /// <param name="task">Task to wait in slices until it is finished.</param>
        public static void WaitTask(Task task)
        {
            if (ToSliceWait())
            {
                // Wait with 15 s slices, handling window messages in between.
                while (!task.Wait(WaitSliceInMS))
                {
                    // Pumping messages here can run other UI handlers reentrantly while the wait
                    // is still in progress.
                    Application.DoEvents();
                }
            }
            else
            {
                task.Wait();
            }
        }

        /// <summary>
        /// For custom modal/UI loops (not normal Task awaiting): never block on
        /// EventWaitHandle.WaitAny in Revit main thread. Same slice as WaitTask plus pump Windows messages.
        /// </summary>
        public static int WaitAnyHandles(WaitHandle[] handles)
        {
            // The loop keeps going until a handle is signaled.
            int result = WaitHandle.WaitTimeout;
            if (ToSliceWait())
            {
                while ((result = WaitHandle.WaitAny(handles, WaitSliceInMS)) ==
                       WaitHandle.WaitTimeout)
                {
                    Application.DoEvents();
                }
            }
            else
            {
                result = WaitHandle.WaitAny(handles);
            }

            return result;
        }

        private static bool ToSliceWait()
        {
            // Managed thread 1 is taken as the application's main thread; slicing also requires
            // the service flag to be on.
            return Thread.CurrentThread.ManagedThreadId ==1
                && RevitDBService.sliceTaskWait();
        }
    }
}
