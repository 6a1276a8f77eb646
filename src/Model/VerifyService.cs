/*
 * Read-only checks of the model for agents. State is the session snapshot plus the active model's
 * element count. Element reports whether an id exists and compares the element with an optional
 * expectation of type, level and bounding box, listing each failed check. Compare sets two
 * elements' sizes and centres side by side, and Health confirms that calls reach the main thread.
 * Nothing here changes the model, so no state version is bumped.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET;
using MstMcp.Bridge;
using MstMcp.Config;

namespace MstMcp.Model
{
    public static class VerifyService
    {
        public static Dictionary<string, object> State()
        {
            Dictionary<string, object> data = SessionService.GetSessionInfo();
            DgnModel model = Session.Instance.GetActiveDgnModel();
            int count = 0;
            if (model != null)
            {
                foreach (Element element in model.GetElements())
                    count++;
            }
            data["elementCount"] = count;
            return Envelope.Ok(data);
        }

        /// <summary>
        /// Only an id that parses but names no element gives exists=false; type and level compare
        /// case-insensitively, the box corner by corner within tolerance_mm.
        /// </summary>
        public static Dictionary<string, object> Element(Dictionary<string, object> p)
        {
            string elementId = JsonUtil.GetString(p, "elementId", "");
            if (string.IsNullOrWhiteSpace(elementId))
                throw new McpException("E_INVALID_ARGUMENT", "elementId is required");
            Element element;
            try
            {
                element = ElementUtil.GetElement(elementId);
            }
            catch (McpException ex) when (ex.Code == "E_ELEMENT_NOT_FOUND")
            {
                return Envelope.Ok(new Dictionary<string, object> { { "elementId", elementId }, { "exists", false } });
            }

            Dictionary<string, object> summary = ElementUtil.Summary(element, true);
            Dictionary<string, object> expect = JsonUtil.GetDict(p, "expect");
            double tolerance = JsonUtil.GetDouble(p, "tolerance_mm", 0.01);
            List<object> mismatches = new List<object>();
            if (JsonUtil.Has(expect, "type"))
            {
                string type = JsonUtil.GetString(expect, "type", "");
                if (!string.Equals(type, element.TypeName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(type, element.ElementType.ToString(), StringComparison.OrdinalIgnoreCase))
                    mismatches.Add(Mismatch("type", type, element.TypeName));
            }
            if (JsonUtil.Has(expect, "level"))
            {
                string level = JsonUtil.GetString(expect, "level", "");
                if (!string.Equals(level, (string)summary["level"], StringComparison.OrdinalIgnoreCase))
                    mismatches.Add(Mismatch("level", level, summary["level"]));
            }
            if (JsonUtil.Has(expect, "bbox"))
            {
                List<object> corners = JsonUtil.GetList(expect, "bbox");
                if (corners.Count != 2)
                    throw new McpException("E_INVALID_ARGUMENT", "expect.bbox must be [[x,y,z],[x,y,z]]");
                double[][] actual = (double[][])summary["bbox"];
                bool same = true;
                for (int c = 0; c < 2; c++)
                {
                    List<double> corner = JsonUtil.ToDoubleList(corners[c]);
                    for (int i = 0; i < 3; i++)
                    {
                        if (Math.Abs((i < corner.Count ? corner[i] : 0) - actual[c][i]) > tolerance)
                            same = false;
                    }
                }
                if (!same)
                    mismatches.Add(Mismatch("bbox", expect["bbox"], actual));
            }
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "elementId", elementId },
                { "exists", true },
                { "element", summary },
                { "matches", mismatches.Count == 0 },
                { "mismatches", mismatches }
            });
        }

        private static Dictionary<string, object> Mismatch(string field, object expected, object actual)
        {
            return new Dictionary<string, object> { { "field", field }, { "expected", expected }, { "actual", actual } };
        }

        /// <summary>
        /// Sizes are the bounding box extents, and the offset is centre B minus centre A, all in
        /// millimetres.
        /// </summary>
        public static Dictionary<string, object> Compare(Dictionary<string, object> p)
        {
            List<string> ids = JsonUtil.GetStringList(p, "elementIds");
            if (ids.Count != 2)
                throw new McpException("E_INVALID_ARGUMENT", "elementIds must hold exactly two ids");
            Element a = ElementUtil.GetElement(ids[0]);
            Element b = ElementUtil.GetElement(ids[1]);
            double[][] rangeA = JsonUtil.RangeToArray(ElementUtil.GetRange(a));
            double[][] rangeB = JsonUtil.RangeToArray(ElementUtil.GetRange(b));
            double tolerance = JsonUtil.GetDouble(p, "tolerance_mm", 0.01);
            double[] sizeA = new double[3], sizeB = new double[3], offset = new double[3];
            bool sameSize = true;
            for (int i = 0; i < 3; i++)
            {
                sizeA[i] = rangeA[1][i] - rangeA[0][i];
                sizeB[i] = rangeB[1][i] - rangeB[0][i];
                offset[i] = (rangeB[0][i] + rangeB[1][i]) / 2 - (rangeA[0][i] + rangeA[1][i]) / 2;
                if (Math.Abs(sizeA[i] - sizeB[i]) > tolerance)
                    sameSize = false;
            }
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "elementIds", ids },
                { "sameType", a.TypeName == b.TypeName },
                { "sizeA_mm", sizeA },
                { "sizeB_mm", sizeB },
                { "centerOffset_mm", offset },
                { "sameSize", sameSize }
            });
        }

        /// <summary>
        /// Runs on the main thread like every call, so any answer shows that the pump works.
        /// </summary>
        public static Dictionary<string, object> Health(Dictionary<string, object> p)
        {
            DgnFile file = Session.Instance.GetActiveDgnFile();
            DgnModel model = Session.Instance.GetActiveDgnModel();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "ok", true },
                { "bridgeRunning", BridgeServer.IsRunning },
                { "port", AddinConfig.Port },
                { "addinVersion", AddinConfig.Version },
                { "file", file == null ? null : file.GetFileName() },
                { "model", model == null ? null : model.ModelName },
                { "stateVersion", Envelope.StateVersion }
            });
        }
    }
}
