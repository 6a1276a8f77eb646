/*
 * Exposes design-file lifecycle commands: create from a seed, open, save, save-as and close. Each
 * takes a parameter dictionary and returns an Envelope result. New and Open replace the session's
 * design file through the host Session and then bump the shared state version, so clients can tell
 * the file changed. Save and SaveAs act on whatever file SessionService reports as active.
 * Failures are reported by throwing McpException with an error code rather than through return
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bentley.DgnPlatformNET;
using MstMcp.Bridge;

namespace MstMcp.Model
{
    public static class FileService
    {
        /// <summary>
        /// A new file is made by copying a seed design file to the target path and then opening
        /// that copy, so it starts with the seed's contents. An existing target is refused unless
        /// confirm is true, in which case File.Copy overwrites it.
        /// </summary>
        public static Dictionary<string, object> New(Dictionary<string, object> p)
        {
            string path = JsonUtil.GetString(p, "path", "");
            if (string.IsNullOrWhiteSpace(path)) { throw new McpException("E_INVALID_ARGUMENT", "path is required"); }
            bool confirm = JsonUtil.GetBool(p, "confirm", false);
            if (File.Exists(path) && !confirm) { throw new McpException("E_FILE_EXISTS", "file exists; pass confirm=true to overwrite", new Dictionary<string, object> { { "path", path } }); }
            string seed = JsonUtil.GetString(p, "seed", null);
            if (string.IsNullOrWhiteSpace(seed))
            {
                // With no seed given, the default is resolved relative to the directory of the
                // host process executable, under Default/Seed/seed3d.dgn.
                string deskDir = Path.GetDirectoryName(MstMcp.Host.HostInfo.ProcessPath);
                seed = Path.Combine(deskDir, "Default", "Seed", "seed3d.dgn");
            }
            if (!File.Exists(seed)) { throw new McpException("E_FILE_NOT_FOUND", "seed file not found: " + seed); }
            string dir = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part, so nothing is created here. Otherwise
            // any missing parent folders are created before the copy.
            if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
            File.Copy(seed, path, true);
            // Any nonzero status from the session counts as failure. The copied file is left on
            // disk in that case.
            int st = Bentley.MstnPlatformNET.Session.Instance.NewDesignFile(path);
            if (st != 0) { throw new McpException("E_INTERNAL", "NewDesignFile failed: " + st); }
            Envelope.BumpStateVersion();
            return Envelope.Ok(SessionService.GetSessionInfo());
        }

        /// <summary>
        /// Opening reuses NewDesignFile to switch the session to an existing file. If a model name
        /// is passed, it is activated afterwards through ModelService.SetActive, whose McpException
        /// propagates unchanged if the model is absent.
        /// </summary>
        public static Dictionary<string, object> Open(Dictionary<string, object> p)
        {
            string path = JsonUtil.GetString(p, "path", "");
            if (string.IsNullOrWhiteSpace(path)) { throw new McpException("E_INVALID_ARGUMENT", "path is required"); }
            if (!File.Exists(path)) { throw new McpException("E_FILE_NOT_FOUND", "file not found: " + path); }
            int st = Bentley.MstnPlatformNET.Session.Instance.NewDesignFile(path);
            if (st != 0) { throw new McpException("E_INTERNAL", "NewDesignFile failed: " + st); }
            string model = JsonUtil.GetString(p, "model", null);
            if (!string.IsNullOrWhiteSpace(model)) { ModelService.SetActive(new Dictionary<string, object> { { "model", model } }); }
            Envelope.BumpStateVersion();
            return Envelope.Ok(SessionService.GetSessionInfo());
        }

        /// <summary>
        /// Flushes pending changes of the active file and reports its name with a local timestamp
        /// in round-trip ISO 8601 format. Unlike New and Open, it does not bump the state version.
        /// </summary>
        public static Dictionary<string, object> Save(Dictionary<string, object> p)
        {
            var file = SessionService.GetActiveFile();
            var status = file.ProcessChanges(DgnSaveReason.UserRequestedSave);
            if (status != StatusInt.Success) { throw new McpException("E_INTERNAL", "ProcessChanges failed: " + status); }
            var data = new Dictionary<string, object>();
            data["file"] = file.GetFileName();
            data["savedAt"] = DateTime.Now.ToString("o");
            return Envelope.Ok(data);
        }

        /// <summary>
        /// Processes pending changes first, then writes the active file to the new path in V8
        /// format. The response echoes the requested path.
        /// </summary>
        public static Dictionary<string, object> SaveAs(Dictionary<string, object> p)
        {
            string path = JsonUtil.GetString(p, "path", "");
            if (string.IsNullOrWhiteSpace(path)) { throw new McpException("E_INVALID_ARGUMENT", "path is required"); }
            var file = SessionService.GetActiveFile();
            file.ProcessChanges(DgnSaveReason.UserRequestedSave);
            var status = file.DoSaveTo(path, DgnFileFormatType.V8);
            if (status != StatusInt.Success) { throw new McpException("E_INTERNAL", "DoSaveTo failed: " + status); }
            var data = new Dictionary<string, object>();
            data["file"] = path;
            return Envelope.Ok(data);
        }

        /// <summary>
        /// Closes the session's design file without bumping the state version; no save call is made
        /// here.
        /// </summary>
        public static Dictionary<string, object> Close(Dictionary<string, object> p)
        {
            Bentley.MstnPlatformNET.Session.Instance.CloseDesignFile();
            var data = new Dictionary<string, object>();
            data["closed"] = true;
            return Envelope.Ok(data);
        }
    }
}
