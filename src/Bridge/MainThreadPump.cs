/*
 * Runs delegates on the thread that created the pump by posting them through a hidden Windows
 * Forms control's message queue, then blocks the caller until the delegate finishes or a time
 * limit passes. The constructor must run on the target thread, because creating the control's
 * handle there ties the queue to that thread. Invoke then checks the calling thread against it and
 * either calls inline or posts and waits. Results and exceptions come back through captured
 * locals, signalled by an event.
 */
using System;
using System.Windows.Forms;
using MstMcp.Logging;

namespace MstMcp.Bridge
{
    /// <summary>
    /// Marshals work onto MicroStation's main UI thread.
    ///
    /// Model modification from any thread other than the main UI thread is
    /// not safe. The TCP handler threads must therefore never touch the model
    /// directly — everything goes through this pump.
    ///
    /// The anchor control is created on the add-in's main thread, so its
    /// Handle belongs to the main thread and BeginInvoke from any other thread
    /// queues onto the main message loop.
    /// </summary>
    public sealed class MainThreadPump
    {
        private readonly Control m_control;

        public MainThreadPump()
        {
            m_control = new Control(); // do NOT show it; Handle is created eagerly
            // Reading Handle creates the window now, on the constructing thread; without a handle,
            // InvokeRequired would report false and worker-thread calls would run inline.
            IntPtr h = m_control.Handle;
            if (h == IntPtr.Zero)
                throw new System.InvalidOperationException("failed to create main-thread anchor");
            AddinLog.Info("MainThreadPump managed="
                + System.Threading.Thread.CurrentThread.ManagedThreadId
                + " native=" + NativeMethods.GetCurrentThreadId() + " handle=" + h);
        }

        /// <summary>
        /// Run <paramref name="action"/> on the main UI thread and return its
        /// result. Blocks the calling (handler) thread with a hard timeout so a
        /// stuck command cannot wedge the agent forever.
        ///
        /// Calls made while already on the main thread run inline.
        /// </summary>
        public object Invoke(Func<object> action, int timeoutMs)
        {
            if (action == null) throw new System.ArgumentNullException(nameof(action));
            if (m_control.IsDisposed)
                throw new McpException("E_INTERNAL", "main-thread pump is disposed");

            // Running inline on the owning thread also avoids posting a message that this same
            // blocked loop would have to process.
            if (!m_control.InvokeRequired)
                return action(); // already on the main thread

            object result = null;
            Exception error = null;
            using (var done = new System.Threading.ManualResetEventSlim(false))
            {
                // The closure stores either result or error and always sets the event, so the
                // waiting thread wakes whether the action returned or threw.
                m_control.BeginInvoke(new Action(delegate
                {
                    try { result = action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                }));

                // On timeout the posted delegate is not withdrawn and can still run later on the
                // UI thread, which is why callers treat a timeout as possibly executed.
                if (!done.Wait(timeoutMs))
                    throw new System.TimeoutException(
                        "main-thread command timed out after " + timeoutMs + "ms");
            }
            // The captured exception is rethrown here on the caller's thread, so callers see the
            // action's own type, such as McpException.
            if (error != null) throw error;
            return result;
        }
    }

    public static class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    }
}
