/*
 * Undefines the fence of the active design file through the interop application object and wraps
 * the outcome for the request layer. Clear returns true both when it undefined a fence and when
 * none was defined. It returns false when no application, design file or fence object is
 * available, or when an exception is caught.
 */
using System;
using System.Collections.Generic;
using Bentley.Interop.MicroStationDGN;
using MstMcp.Bridge;
using MstMcp.Logging;

namespace MstMcp.Model
{
    /// <summary>Clears the design-file fence.</summary>
    public static class FenceService
    {
        /// <summary>Undefines the fence of the active design file. Returns true when no
        /// fence is left defined.</summary>
        public static bool Clear()
        {
            try
            {
                Application app = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
                if (app == null || !app.HasActiveDesignFile) return false;
                Fence fence = app.ActiveDesignFile.Fence;
                if (fence == null) return false;
                if (!fence.IsDefined) return true;
                fence.Undefine();
                return true;
            }
            catch (Exception ex)
            {
                AddinLog.Warn("fence clear failed: " + ex.Message);
                return false;
            }
        }

        public static Dictionary<string, object> ClearTool(Dictionary<string, object> p)
        {
            // The parameters are ignored and the state version is not bumped.
            bool cleared = Clear();
            return Envelope.Ok(new Dictionary<string,object> { { "cleared", cleared } });
        }
    }
}
