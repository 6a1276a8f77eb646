/*
 * Summarises the active model: its element count, counts by element type name and by level name,
 * and the union of the element ranges in millimetres (null for an empty model).
 */
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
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
            List<Element> elements = new List<Element>();
            foreach (Element element in model.GetElements())
            {
                elements.Add(element);
                Increment(byType, element.TypeName ?? "");
                Increment(byLevel, ElementUtil.GetLevelName(element.LevelId));
            }
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "model", model.ModelName },
                { "elementCount", elements.Count },
                { "byType", byType },
                { "byLevel", byLevel },
                // PartService.UnionRange skips inverted ranges, as ModelOpsService.ModelCenter does.
                { "range_mm", elements.Count == 0 ? null : JsonUtil.RangeToArray(PartService.UnionRange(elements)) }
            });
        }

        private static void Increment(Dictionary<string, object> counts, string key)
        {
            object n;
            counts[key] = counts.TryGetValue(key, out n) ? (int)n + 1 : 1;
        }
    }
}
