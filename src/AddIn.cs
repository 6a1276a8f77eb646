/*
 * Runs the add-in's start-up and its keyins. On load it prepares folders, logs thread and window
 * ids, probes capabilities and starts the bridge with a MainThreadPump kept in a static field.
 * Unload stops the bridge. The START and STOP keyins go through the same static helpers, so a
 * restart reuses the existing pump. STATUS and SELFTEST report through message boxes, and every
 * entry point catches and logs its own exceptions so none reach the host.
 */
using System;
using System.Threading;
using Bentley.MstnPlatformNET;
using MstMcp.Bridge;
using MstMcp.Config;
using MstMcp.Host;
using MstMcp.Logging;
using MstMcp.Model;

namespace MstMcp
{
    [AddIn(MdlTaskID = "MST_MCP")]
    public sealed class AppMain : AddIn
    {
        /// <summary>
        /// Set by the constructor so static code can reach the loaded instance through Instance.
        /// </summary>
        private static AppMain s_instance;
        /// <summary>
        /// Shared by Run and StartBridge. It stays null if building it in Run threw, and
        /// StartBridge then tries again.
        /// </summary>
        private static MainThreadPump s_pump;

        private AppMain(IntPtr mdlDescriptor) : base(mdlDescriptor)
        {
            s_instance = this;
        }

        protected override int Run(string[] commandLine)
        {
            // Each start-up step has its own try block, so a failure in folder setup or probing is
            // logged and the bridge is still started.
            try
            {
                AddinConfig.EnsureDirectories();
                AddinLog.Info("MST_MCP AddIn Run managed=" + Thread.CurrentThread.ManagedThreadId
                    + " native=" + NativeMethods.GetCurrentThreadId()
                    + " mainWindow=" + System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
            }
            catch (Exception ex)
            {
                AddinLog.Error("AddIn init failed: " + ex);
            }

            try
            {
                Capabilities.Probe();
            }
            catch (Exception ex)
            {
                AddinLog.Error("Capabilities.Probe failed", ex);
            }

            try
            {
                s_pump = new MainThreadPump();
                BridgeServer.Start(s_pump);
            }
            catch (Exception ex)
            {
                AddinLog.Error("Bridge start failed", ex);
            }

            // Returns 0 even when a step failed, so failures show only in the log.
            return 0;
        }

        protected override void OnUnloaded(AddIn.UnloadedEventArgs eventArgs)
        {
            try
            {
                BridgeServer.Stop();
            }
            catch (Exception ex)
            {
                AddinLog.Error("OnUnloaded: " + ex);
            }
            // The base handler still runs when stopping the bridge threw.
            base.OnUnloaded(eventArgs);
        }

        internal static AppMain Instance { get { return s_instance; } }
        internal static MainThreadPump Pump { get { return s_pump; } }

        internal static void StartBridge()
        {
            // Creates the pump lazily so the START keyin works after Run failed to build one. An
            // existing pump is reused, not replaced.
            if (s_pump == null)
                s_pump = new MainThreadPump();
            BridgeServer.Start(s_pump);
        }

        internal static void StopBridge()
        {
            BridgeServer.Stop();
        }
    }

    /// <summary>Keyins available inside MicroStation: <c>MST_MCP START</c>, <c>MST_MCP STOP</c>, etc.</summary>
    public static class Keyins
    {
        public static void Start(string unparsed)
        {
            try
            {
                AppMain.StartBridge();
            }
            catch (Exception ex)
            {
                AddinLog.Error("MST_MCP START: " + ex);
            }
        }

        public static void Stop(string unparsed)
        {
            try
            {
                AppMain.StopBridge();
            }
            catch (Exception ex)
            {
                AddinLog.Error("MST_MCP STOP: " + ex);
            }
        }

        public static void Status(string unparsed)
        {
            try
            {
                // The port shown is the configured value from AddinConfig, which is read once per
                // process.
                string text = "MST-MCP " + AddinConfig.Version
                    + "\nHost: " + HostInfo.ProductName + " " + HostInfo.ProductVersion
                    + "\nBridge: " + (BridgeServer.IsRunning ? "running on 127.0.0.1:" + AddinConfig.Port : "stopped")
                    + "\nCapabilities: " + string.Join(", ", Capabilities.All);
                System.Windows.Forms.MessageBox.Show(text, "MST-MCP");
            }
            catch (Exception ex)
            {
                AddinLog.Error("MST_MCP STATUS: " + ex);
            }
        }

        public static void Selftest(string unparsed)
        {
            try
            {
                string result = SelftestService.RunToFile();
                System.Windows.Forms.MessageBox.Show("Selftest finished:\n" + result, "MST-MCP");
            }
            catch (Exception ex)
            {
                AddinLog.Error("MST_MCP SELFTEST: " + ex);
                // Unlike the other keyins, which only log, this one also shows the failure to the
                // user.
                System.Windows.Forms.MessageBox.Show("Selftest failed: " + ex.Message, "MST-MCP");
            }
        }
    }
}
