/*
 * Reads add-in settings once from environment variables, falling back to defaults. It also
 * resolves the data, log, temp and token paths and keeps one access token per process. DataDir
 * prefers the machine-wide application data folder and falls back to the per-user one when
 * creating the folder fails. LogDir and TokenPath sit under DataDir, so both follow that choice.
 * TokenStore reuses a stored token of sufficient length or writes a new random one.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace MstMcp.Config
{
    /// <summary>Environment-variable driven configuration.</summary>
    public static class AddinConfig
    {
        public const string Version = "1.2.0";
        /// <summary>
        /// These are static readonly, so they are read once when the class initialises and a change
        /// needs a host restart. An unset or non-integer value gives the default: MST_MCP_PORT=abc
        /// yields 8766.
        /// </summary>
        public static readonly int Port = ReadInt("MST_MCP_PORT", 8766);
        public static readonly int CallTimeoutMs = ReadInt("MST_MCP_CALL_TIMEOUT_MS", 60000);
        public static readonly bool AllowKeyin = ReadBool("MST_MCP_ALLOW_KEYIN", true);
        public static readonly bool RequireVerified = ReadBool("MST_MCP_REQUIRE_VERIFIED", false);

        /// <summary>
        /// Recomputed on every access, and the folder is created each time, so every use of LogDir
        /// or TokenPath repeats this work.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MST-MCP");
                try
                {
                    Directory.CreateDirectory(dir);
                    return dir;
                }
                catch
                {
                    // Any exception from the first create leads here. A failure in this second
                    // create propagates to the caller.
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MST-MCP");
                    Directory.CreateDirectory(dir);
                    return dir;
                }
            }
        }

        public static string LogDir { get { return Path.Combine(DataDir, "logs"); } }
        public static string TempDir { get { return Path.Combine(Path.GetTempPath(), "MST-MCP"); } }
        public static string TokenPath { get { return Path.Combine(DataDir, "token"); } }

        public static void EnsureDirectories()
        {
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(LogDir);
            Directory.CreateDirectory(TempDir);
        }

        private static int ReadInt(string name, int fallback)
        {
            int v;
            return int.TryParse(Environment.GetEnvironmentVariable(name), out v) ? v : fallback;
        }

        private static bool ReadBool(string name, bool fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(v))
                return fallback;
            // Only 1, true or yes count as true, in any case and after trimming. Any other
            // non-blank text is false even when the fallback is true, so MST_MCP_ALLOW_KEYIN=on
            // gives false.
            v = v.Trim().ToLowerInvariant();
            return v == "1" || v == "true" || v == "yes";
        }
    }

    public static class TokenStore
    {
        private static readonly object s_lock = new object();
        private static string s_cached;

        /// <summary>Returns the auth token, creating a random one (stored in the data dir) when needed.</summary>
        public static string LoadOrCreate()
        {
            // The lock makes concurrent first calls share one token instead of each generating and
            // writing its own.
            lock (s_lock)
            {
                if (s_cached != null)
                    return s_cached;
                try
                {
                    if (File.Exists(AddinConfig.TokenPath))
                    {
                        string existing = File.ReadAllText(AddinConfig.TokenPath, Encoding.UTF8).Trim();
                        // A new token replaces a stored one that is shorter than 16 characters
                        // after trimming, or a file that cannot be read.
                        if (existing.Length >= 16)
                        {
                            s_cached = existing;
                            return s_cached;
                        }
                    }
                }
                catch
                {
                    // Fall through and regenerate.
                }

                // The 24 random bytes become 48 lowercase hex characters, two per byte.
                byte[] bytes = new byte[24];
                using (var rng = new RNGCryptoServiceProvider())
                    rng.GetBytes(bytes);
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes)
                    sb.Append(b.ToString("x2"));
                s_cached = sb.ToString();
                // A failed write is ignored. The token then stays cached for this process only,
                // and a later process generates a different one.
                try { File.WriteAllText(AddinConfig.TokenPath, s_cached, new UTF8Encoding(false)); } catch { }
                return s_cached;
            }
        }
    }
}
