/*
 * Collects process, runtime and API assembly versions plus the current capability list into one
 * dictionary. Each property reads its value when accessed and falls back to fixed text when the
 * process module or assembly cannot be read. GetHostInfo therefore does not throw for those
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MstMcp.Config;

namespace MstMcp.Host
{
    /// <summary>Reports the loaded MicroStation process, its API assembly versions
    /// and the probed capabilities.</summary>
    public static class HostInfo
    {
        /// <summary>
        /// Read anew on every access; null when the main module cannot be read, which selects the
        /// fallback texts below.
        /// </summary>
        private static FileVersionInfo ExeInfo
        {
            get
            {
                try { return FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName); }
                catch { return null; }
            }
        }

        public static string ProductName
        {
            get { return ExeInfo != null ? ExeInfo.ProductName : "MicroStation"; }
        }

        public static string ProductVersion
        {
            get { return ExeInfo != null ? ExeInfo.FileVersion : "unknown"; }
        }

        public static string ProcessPath
        {
            get
            {
                try { return Process.GetCurrentProcess().MainModule.FileName; }
                catch { return "unknown"; }
            }
        }

        public static string ClrVersion { get { return Environment.Version.ToString(); } }

        public static string UstationVersion
        {
            get
            {
                // These versions come from the assembly names of a MicroStation type and a
                // DgnPlatform type, not from file version info.
                try { return typeof(Bentley.MstnPlatformNET.AddIn).Assembly.GetName().Version.ToString(); }
                catch { return "unknown"; }
            }
        }

        public static string DgnPlatformVersion
        {
            get
            {
                try { return typeof(Bentley.DgnPlatformNET.DgnModel).Assembly.GetName().Version.ToString(); }
                catch { return "unknown"; }
            }
        }

        public static Dictionary<string, object> GetHostInfo()
        {
            Dictionary<string, object> api = new Dictionary<string, object>();
            api["ustation"] = UstationVersion;
            api["Bentley.DgnPlatformNET"] = DgnPlatformVersion;
            return new Dictionary<string, object>
            {
                { "product", ProductName },
                { "productVersion", ProductVersion },
                { "addinVersion", AddinConfig.Version },
                { "processPath", ProcessPath },
                { "clrVersion", ClrVersion },
                { "api", api },
                { "capabilities", Capabilities.All }
            };
        }
    }
}
