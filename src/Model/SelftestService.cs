/*
 * Runs a fixed series of checks against the open drawing, writes the outcome as a JSON report in
 * the log folder and returns the report's path. Each case runs through Try, which records success
 * or the exception message and never stops the run, so later cases still execute. The line and box
 * cases store their first created ids in locals the closures share. The read cases run only when
 * those ids were obtained.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MstMcp.Bridge;
using MstMcp.Config;
using MstMcp.Host;

namespace MstMcp.Model
{
    public static class SelftestService
    {
        public static string RunToFile()
        {
            List<object> cases = new List<object>();
            string lineId = null, boxId = null;
            Try(cases, "session.info", () =>
            {
                Dictionary<string, object> info = SessionService.GetSessionInfo();
                if (info["file"] == null) throw new Exception("no active DGN");
                return info;
            });
            Try(cases, "line_100mm", () =>
            {
                Dictionary<string, object> result = ElementService.Create(new Dictionary<string, object>{
                    { "type", "line" },
                    { "start", new object[]{0, 0, 0} },
                    { "end", new object[]{100, 0, 0} }
                });
                lineId = FirstCreated(result);
                return result;
            });
            Try(cases, "box_100x50x100", () =>
            {
                Dictionary<string, object> result = SolidService.Create(new Dictionary<string, object>{
                    { "kind", "box" },
                    { "base_origin", new object[]{0, 0, 0} }, { "top_origin", new object[]{0, 0, 100} },
                    { "base_x_mm", 100 }, { "base_y_mm", 50 }, { "top_x_mm", 100 }, { "top_y_mm", 50 },
                    { "capped", true }
                });
                boxId = FirstCreated(result);
                return result;
            });
            // The read cases depend on ids captured by the earlier closures, so when creation
            // failed they are skipped rather than recorded as failures.
            if (lineId != null) Try(cases, "read_line", () => ElementService.Get(new Dictionary<string, object>{ { "elementId", lineId }, { "includeGeometry", true } }));
            if (boxId != null) Try(cases, "read_box", () => SolidService.Query(new Dictionary<string, object>{ { "elementId", boxId } }));

            Dictionary<string, object> report = new Dictionary<string, object>();
            // ok is always true here and per-case results live in cases. The session read below is
            // outside Try, so it can throw out of the method.
            report["ok"] = true;
            report["timestamp"] = DateTime.Now.ToString("o");
            report["host"] = HostInfo.GetHostInfo();
            report["session"] = SessionService.GetSessionInfo();
            report["cases"] = cases;
            report["lineId"] = lineId;
            report["boxId"] = boxId;
            string path = Path.Combine(AddinConfig.LogDir, "selftest-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
            // Written as UTF-8 without a byte order mark, overwriting any file of the same name.
            File.WriteAllText(path, JsonUtil.Serialize(report), new UTF8Encoding(false));
            return path;
        }
        private static void Try(List<object> cases, string name, Func<object> action)
        {
            Dictionary<string, object> item = new Dictionary<string, object>();
            item["name"] = name;
            try
            {
                object result = action();
                item["ok"] = true;
                item["result"] = result;
            }
            catch (Exception ex)
            {
                item["ok"] = false;
                item["error"] = ex.Message;
            }
            cases.Add(item);
        }
        /// <summary>
        /// Follows "result", then "created", in the Ok envelope and returns the first created entry
        /// as a string. A missing key, a wrong type or an empty collection at any step gives null.
        /// </summary>
        private static string FirstCreated(Dictionary<string, object> env)
        {
            object resultObj;
            if (!env.TryGetValue("result", out resultObj)) return null;
            Dictionary<string, object> result = resultObj as Dictionary<string, object>;
            if (result == null) return null;
            object createdObj;
            if (!result.TryGetValue("created", out createdObj)) return null;
            System.Collections.IEnumerable created = createdObj as System.Collections.IEnumerable;
            if (created == null) return null;
            foreach (object item in created) return Convert.ToString(item);
            return null;
        }
    }
}
