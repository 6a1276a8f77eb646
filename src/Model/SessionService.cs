/*
 * Gives request handlers the active model and file, throwing McpException with E_NOT_CONNECTED
 * when MicroStation has none. It also builds a session snapshot for clients. In that snapshot a
 * missing file or model is reported rather than thrown: names become null, the unit factors 0 and
 * is3d false.
 */
using System.Collections.Generic;
using System.Threading;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET;
using MstMcp.Bridge;
using MstMcp.Logging;

namespace MstMcp.Model
{
    public static class SessionService
    {
        public static DgnModel GetActiveModel()
        {
            DgnModel model = Session.Instance.GetActiveDgnModel();
            if (model == null)
                throw new McpException("E_NOT_CONNECTED", "no active MicroStation model");
            return model;
        }

        public static DgnFile GetActiveFile()
        {
            DgnFile file = Session.Instance.GetActiveDgnFile();
            if (file == null)
                throw new McpException("E_NOT_CONNECTED", "no active MicroStation file");
            return file;
        }

        public static Dictionary<string, object> GetSessionInfo()
        {
            DgnFile file = Session.Instance.GetActiveDgnFile();
            DgnModel model = Session.Instance.GetActiveDgnModel();
            ModelInfo infoRef = model == null ? null : model.GetModelInfo();
            AddinLog.Info("GetSessionInfo managed=" + Thread.CurrentThread.ManagedThreadId
                + " native=" + NativeMethods.GetCurrentThreadId()
                + " file=" + (file == null ? "null" : file.GetFileName())
                + " model=" + (model == null ? "null" : model.ModelName));
            var data = new Dictionary<string, object>();
            data["file"] = file == null ? null : file.GetFileName();
            data["model"] = model == null ? null : model.ModelName;
            data["modelId"] = model == null ? null : model.GetModelId().ToString();
            // Fixed to mm because Units converts response points to millimetres. nativeUnits
            // carries the file's own master unit label.
            data["units"] = "mm";
            data["nativeUnits"] = infoRef == null ? null : infoRef.GetMasterUnit().Label;
            data["uorPerMaster"] = infoRef == null ? 0.0 : infoRef.UorPerMaster;
            data["uorPerMeter"] = infoRef == null ? 0.0 : infoRef.UorPerMeter;
            data["is3d"] = infoRef != null && infoRef.Is3d;
            // stateVersion is read from Envelope at call time, and activeLevel is always sent as
            // null.
            data["stateVersion"] = Envelope.StateVersion;
            data["activeLevel"] = null;
            return data;
        }
    }
}
