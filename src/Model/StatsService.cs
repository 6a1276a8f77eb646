/*
 * Summarises the active model: its element count, counts by element type name and by level name,
 * and the union of the element ranges in millimetres (null for an empty model).
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using MstMcp.Bridge;

namespace MstMcp.Model
{
    public static class StatsService
    {
        public static Dictionary<string, object> Model()
        {
            DgnModel model = SessionService.GetActiveModel();
            Dictionary<string, object> byType = new Dictionary<string, object>();
            Dictionary<string, object> byLevel = new Dictionary<string, object>();
            int count = 0;
            bool any = false;
            DRange3d total = new DRange3d();
            foreach (Element element in model.GetElements())
            {
                count++;
                Increment(byType, element.TypeName ?? "");
                Increment(byLevel, ElementUtil.GetLevelName(element.LevelId));
                DRange3d r = ElementUtil.GetRange(element);
                // An inverted range is skipped, as in ModelOpsService.ModelCenter.
                if (r.Low.X > r.High.X)
                    continue;
                if (!any) { total = r; any = true; continue; }
                total.Low = new DPoint3d(Math.Min(total.Low.X, r.Low.X), Math.Min(total.Low.Y, r.Low.Y), Math.Min(total.Low.Z, r.Low.Z));
                total.High = new DPoint3d(Math.Max(total.High.X, r.High.X), Math.Max(total.High.Y, r.High.Y), Math.Max(total.High.Z, r.High.Z));
            }
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "model", model.ModelName },
                { "elementCount", count },
                { "byType", byType },
                { "byLevel", byLevel },
                { "range_mm", any ? JsonUtil.RangeToArray(total) : null }
            });
        }

        private static void Increment(Dictionary<string, object> counts, string key)
        {
            object n;
            counts[key] = counts.TryGetValue(key, out n) ? (int)n + 1 : 1;
        }
    }
}
