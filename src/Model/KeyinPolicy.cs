/*
 * Decides whether a key-in command string may run: it must equal UNDO or REDO, or start with a
 * listed prefix by ordinal comparison after trimming and upper-casing.
 */
using System;

namespace MstMcp.Model
{
    /// <summary>
    /// Whitelist of key-in commands that may be run: UNDO, REDO and commands
    /// starting with one of the listed prefixes.
    /// </summary>
    public static class KeyinPolicy
    {
        /// <summary>
        /// Prefixes with a trailing space require an argument: " fit view extended" passes as FIT
        /// VIEW EXTENDED, but a bare FIT VIEW does not, because trimming removed its trailing
        /// space.
        /// </summary>
        private static readonly string[] Prefixes = {
            "VIEW ", "UPDATE VIEW ", "FIT VIEW ", "SET VIEW ", "NAMEDVIEW ", "RV=", "RV ",
            "CAMERA ", "RENDER ", "LIGHT ", "MATERIAL ", "DISPLAY ", "VISUAL ", "IMAGE ",
            "SAVE IMAGE", "LEVEL ACTIVE ", "MODEL ACTIVATE "
        };

        public static bool IsAllowed(string command)
        {
            string normalized = (command ?? "").Trim().ToUpperInvariant();
            if (normalized.Length == 0) return false;
            if (normalized == "UNDO" || normalized == "REDO") return true;
            foreach (string prefix in Prefixes)
            {
                if (normalized.StartsWith(prefix, StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
