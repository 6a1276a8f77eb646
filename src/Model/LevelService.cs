/*
 * Lists, creates and activates levels of the active design file. List and Create work directly on
 * the file's level cache. SetActive checks the name through ElementUtil and then issues a key-in
 * command, so its effect depends on that key-in. Create is the only method here that bumps the
 * state version.
 */
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using MstMcp.Bridge;

namespace MstMcp.Model
{
    public static class LevelService
    {
        /// <summary>
        /// Each level becomes one dictionary. The id is returned as a string, and the by-level
        /// color falls back to 0 when the level has no color definition.
        /// </summary>
        public static Dictionary<string, object> List()
        {
            var file = SessionService.GetActiveFile();
            var cache = file.GetLevelCache();
            var arr = new List<object>();
            foreach (var lh in cache.GetHandles())
            {
                var d = new Dictionary<string, object>();
                d["name"] = lh.Name;
                d["id"] = lh.LevelId.ToString();
                d["color"] = lh.GetByLevelColor() == null ? 0u : lh.GetByLevelColor().Color;
                d["weight"] = lh.ByLevelWeight;
                d["display"] = lh.Display;
                d["frozen"] = lh.Frozen;
                d["readOnly"] = lh.ReadOnly;
                arr.Add(d);
            }
            return Envelope.Ok(new Dictionary<string, object> { { "levels", arr } });
        }

        /// <summary>
        /// Color and weight are applied only when their keys are present, so an absent key keeps
        /// the cache defaults. Both must be set before cache.Write(), which stores the change. The
        /// level is then looked up by name again to report its id, and that id is null if the
        /// lookup returns nothing.
        /// </summary>
        public static Dictionary<string, object> Create(Dictionary<string, object> p)
        {
            string name = JsonUtil.GetString(p, "name", "");
            if (string.IsNullOrWhiteSpace(name)) { throw new McpException("E_INVALID_ARGUMENT", "level name is required"); }
            var file = SessionService.GetActiveFile();
            var cache = file.GetLevelCache();
            var lh = cache.CreateLevel(name);
            if (lh == null) { throw new McpException("E_INTERNAL", "CreateLevel returned null"); }
            if (JsonUtil.Has(p, "color"))
            {
                // The integer color is cast to uint, so under the default unchecked context a
                // negative value wraps, e.g. -1 becomes 4294967295.
                var col = new LevelDefinitionColor((uint)JsonUtil.GetInt(p, "color", 0), file);
                lh.SetByLevelColor(col);
            }
            if (JsonUtil.Has(p, "weight")) { lh.ByLevelWeight = (uint)JsonUtil.GetInt(p, "weight", 0); }
            cache.Write();
            LevelHandle get = cache.GetLevelByName(name);
            var level = new Dictionary<string, object>();
            level["name"] = name;
            level["id"] = get == null ? null : get.LevelId.ToString();
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object> { { "level", level } });
        }

        /// <summary>
        /// Existence is checked before the key-in because the key-in returns no status here. The
        /// response carries a note telling the caller to confirm the result.
        /// </summary>
        public static Dictionary<string, object> SetActive(Dictionary<string, object> p)
        {
            string name = JsonUtil.GetString(p, "name", "");
            if (string.IsNullOrWhiteSpace(name)) { throw new McpException("E_INVALID_ARGUMENT", "level name is required"); }
            ElementUtil.GetLevelHandle(name); // validates existence
            Bentley.MstnPlatformNET.Session.Instance.Keyin("LEVEL ACTIVE " + ElementUtil.Quote(name));
            return Envelope.Ok(new Dictionary<string, object> { { "level", name }, { "note", "active level set via key-in; verify with element creation if needed" } });
        }
    }
}
