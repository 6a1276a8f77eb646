/*
 * Builds the success envelope returned for requests and keeps a process-wide state version that
 * changing operations bump. Interlocked and Volatile let the counter be read and incremented from
 * different threads. Each envelope records the version current when it is built.
 */
using System.Collections.Generic;
using System.Threading;

namespace MstMcp.Bridge
{
    public static class Envelope
    {
        private static int s_stateVersion;

        public static int StateVersion { get { return Volatile.Read(ref s_stateVersion); } }

        public static int BumpStateVersion()
        {
            return Interlocked.Increment(ref s_stateVersion);
        }

        public static Dictionary<string, object> Ok(object result)
        {
            return Ok(result, null, null, null);
        }

        public static Dictionary<string, object> Ok(object result, List<string> warnings, object evidence, string undoGroup)
        {
            Dictionary<string, object> env = new Dictionary<string, object>();
            env["ok"] = true;
            env["result"] = result;
            env["warnings"] = warnings ?? new List<string>();
            env["evidence"] = evidence ?? new Dictionary<string, object>();
            env["stateVersion"] = StateVersion;
            // undoGroup appears only when a non-empty name is given.
            if (!string.IsNullOrEmpty(undoGroup)) env["undoGroup"] = undoGroup;
            return env;
        }
    }
}
