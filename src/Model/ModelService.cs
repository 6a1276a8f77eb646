/*
 * Lists, creates and activates models in the active design file by combining two views of it. The
 * COM interop design file enumerates models including unloaded ones. The DgnPlatform file exposes
 * loaded models along with their ids and model info. List merges both into one array keyed by
 * case-insensitive name, Create adds a model through DgnPlatform, and SetActive activates through
 * COM and then fits the view when the newly active model is a sheet. Only Create bumps the shared
 * state version.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.Interop.MicroStationDGN;
using MstMcp.Bridge;

namespace MstMcp.Model
{
    public static class ModelService
    {
        /// <summary>
        /// Names are matched case-insensitively throughout, and the seen set keeps each name to a
        /// single entry even when both sources report it. For a model listed by COM but not loaded,
        /// id is null and is3d and type come from the COM reference. When the model is loaded, the
        /// DgnPlatform values are used.
        /// </summary>
        public static Dictionary<string, object> List()
        {
            var file = SessionService.GetActiveFile();
            var active = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel();
            string activeName = active == null ? null : active.ModelName;

            var loadedByName = new Dictionary<string, DgnModel>(StringComparer.OrdinalIgnoreCase);
            foreach (DgnModel m in file.GetLoadedModelsCollection())
            {
                // If two loaded models differ only by case, the later one replaces the earlier in
                // this map.
                loadedByName[m.ModelName] = m;
            }

            var arr = new List<object>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // First: ALL models in the design file (including unloaded reference models).
            var com = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.ActiveDesignFile;
            if (com != null)
            {
                foreach (ModelReference mr in com.Models)
                {
                    string name;
                    // A model reference whose name cannot be read is skipped instead of failing
                    // the whole listing. Empty names are skipped too.
                    try { name = mr.Name; } catch { continue; }
                    if (string.IsNullOrEmpty(name) || !seen.Add(name)) { continue; }
                    DgnModel dm;
                    loadedByName.TryGetValue(name, out dm);
                    var info = dm == null ? null : dm.GetModelInfo();
                    var d = new Dictionary<string, object>();
                    d["name"] = name;
                    d["id"] = dm == null ? null : dm.GetModelId().ToString();
                    d["is3d"] = dm != null ? dm.Is3d : mr.Is3D;
                    d["type"] = info != null ? info.ModelType.ToString() : mr.Type.ToString();
                    d["active"] = string.Equals(name, activeName, StringComparison.OrdinalIgnoreCase);
                    d["loaded"] = dm != null;
                    arr.Add(d);
                }
            }

            // Then: anything loaded that wasn't in the COM list (e.g. models added via code).
            foreach (var kv in loadedByName)
            {
                // Loaded models already emitted in the COM pass are skipped here, so only extras
                // are added, and they come after all COM entries.
                if (!seen.Add(kv.Key)) { continue; }
                DgnModel m = kv.Value;
                var info = m.GetModelInfo();
                var d = new Dictionary<string, object>();
                d["name"] = m.ModelName;
                d["id"] = m.GetModelId().ToString();
                d["is3d"] = m.Is3d;
                d["type"] = info == null ? null : info.ModelType.ToString();
                d["active"] = string.Equals(m.ModelName, activeName, StringComparison.OrdinalIgnoreCase);
                d["loaded"] = true;
                arr.Add(d);
            }

            return Envelope.Ok(new Dictionary<string, object> { { "models", arr } });
        }

        /// <summary>
        /// The type string is parsed case-insensitively against DgnModelType names and defaults to
        /// Normal, so "sheet" parses to Sheet. An unknown word is rejected before any model is
        /// created. A null model and a non-success status both count as failure.
        /// </summary>
        public static Dictionary<string, object> Create(Dictionary<string, object> p)
        {
            string name = JsonUtil.GetString(p, "name", "");
            if (string.IsNullOrWhiteSpace(name)) { throw new McpException("E_INVALID_ARGUMENT", "model name is required"); }
            bool is3d = JsonUtil.GetBool(p, "is3d", false);
            string typeStr = JsonUtil.GetString(p, "type", "Normal");
            DgnModelType type;
            if (!Enum.TryParse<DgnModelType>(typeStr, true, out type))
            {
                throw new McpException("E_INVALID_ARGUMENT", "invalid model type: " + typeStr);
            }
            var file = SessionService.GetActiveFile();
            DgnModelStatus ms;
            var model = file.CreateNewModel(out ms, name, type, is3d, null);
            if (model == null || ms != DgnModelStatus.Success)
            {
                throw new McpException("E_INTERNAL", "CreateNewModel failed: " + ms);
            }
            var data = new Dictionary<string, object>();
            data["model"] = model.ModelName;
            data["modelId"] = model.GetModelId().ToString();
            data["type"] = type.ToString();
            data["is3d"] = model.Is3d;
            Envelope.BumpStateVersion();
            return Envelope.Ok(data);
        }

        /// <summary>
        /// Only models that the COM file lists can be activated. The first case-insensitive match
        /// is activated and the method returns at once, so later duplicates are never reached.
        /// </summary>
        public static Dictionary<string, object> SetActive(Dictionary<string, object> p)
        {
            string name = JsonUtil.GetString(p, "model", "");
            if (string.IsNullOrWhiteSpace(name)) { throw new McpException("E_INVALID_ARGUMENT", "model is required"); }
            DesignFile df = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.ActiveDesignFile;
            if (df == null) { throw new McpException("E_NOT_CONNECTED", "no active design file"); }

            // First try: model already in file
            foreach (ModelReference mr in df.Models)
            {
                if (string.Equals(mr.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    mr.Activate();
                    // Auto-fit sheet models after activation
                    DgnModel am = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel();
                    if (am != null)
                    {
                        var info = am.GetModelInfo();
                        if (info.ModelType == DgnModelType.Sheet)
                        {
                            var sd = info.GetSheetDefinition();
                            if (sd != null)
                            {
                                double sw, sh;
                                sd.GetSize(out sw, out sh);
                                ViewService.FitSheet(sw, sh);
                            }
                        }
                    }
                    var d = new Dictionary<string, object>();
                    d["model"] = name;
                    d["activated"] = true;
                    return Envelope.Ok(d);
                }
            }
            // Not found directly — caller must create or use references
            throw new McpException("E_MODEL_NOT_FOUND", "model not found: " + name);
        }
    }
}
