/*
 * Converts between the active model's internal units and millimetres, and resolves elements and
 * levels for request handlers. A failed lookup throws McpException with an error code. Ranges and
 * deletions combine the .NET element API with the COM interop element found by the same id in the
 * active model reference. Those paths therefore apply only to elements of the active model.
 * Summary builds a response dictionary whose bounding box goes through JsonUtil.RangeToArray.
 * ApplyProperties batches colour, weight, level and transparency into one setter that is applied
 * once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using MstMcp.Bridge;
using Element_Interop = Bentley.Interop.MicroStationDGN.Element;
using ModelReference = Bentley.Interop.MicroStationDGN.ModelReference;

namespace MstMcp.Model
{
    /// <summary>Point conversions between UOR (internal units) and millimetres.</summary>
    public static class Units
    {
        /// <summary>The active model's evaluated model info, or null when unavailable.</summary>
        public static ModelInfo GetModelInfo()
        {
            DgnModel model = Session.Instance.GetActiveDgnModel();
            return model == null ? null : model.GetModelInfo();
        }

        /// <summary>UOR per metre of the active design file (falls back to 1000).</summary>
        public static double UorPerMeter
        {
            get
            {
                ModelInfo info = GetModelInfo();
                // Reads the active model info on every access, so each conversion sees the current
                // file. With no model, or a non-positive value, it assumes 1000 UOR per metre.
                return info != null && info.UorPerMeter > 0 ? info.UorPerMeter : 1000.0;
            }
        }

        public static double MmToUor(double mm)
        {
            // Converts millimetres to metres, then scales. With 100000 UOR per metre, 250 mm is
            // 0.25 m times 100000, giving 25000 UOR.
            return mm / 1000.0 * UorPerMeter;
        }

        public static double UorToMm(double uor)
        {
            return uor / UorPerMeter * 1000.0;
        }

        /// <summary>Converts UORs to master units of the active file.</summary>
        public static double UorToMaster(double uor)
        {
            ModelInfo info = GetModelInfo();
            // Without model info, or with a non-positive value, the divisor is 1 and the UOR value
            // comes back unchanged.
            double upm = info != null && info.UorPerMaster > 0 ? info.UorPerMaster : 1.0;
            return uor / upm;
        }

        public static DPoint3d PointFromMm(double x, double y, double z)
        {
            return new DPoint3d(MmToUor(x), MmToUor(y), MmToUor(z));
        }

        public static DPoint3d PointFromMm(double[] xyz)
        {
            // The array needs at least x and y. A two-element array is treated as a point at z =
            // 0.
            double z = xyz != null && xyz.Length > 2 ? xyz[2] : 0.0;
            return PointFromMm(xyz[0], xyz[1], z);
        }

        public static DVector3d VectorFrom(double[] xyz)
        {
            double z = xyz != null && xyz.Length > 2 ? xyz[2] : 0.0;
            // Components are used as given, with no millimetre conversion, unlike PointFromMm.
            return new DVector3d(xyz[0], xyz[1], z);
        }

        public static Angle AngleFromDeg(double degrees)
        {
            return Angle.FromDegrees(degrees);
        }

        public static double DegFromAngle(Angle angle)
        {
            return angle.Degrees;
        }

        /// <summary>Converts a UOR point to a millimetre array for JSON responses.</summary>
        public static double[] PointToMm(DPoint3d point)
        {
            // The inverse of PointFromMm. With 100000 UOR per metre, an X of 25000 UOR gives 250
            // mm.
            return new[] { UorToMm(point.X), UorToMm(point.Y), UorToMm(point.Z) };
        }
    }

    /// <summary>Resolution of elements and levels, plus generic property plumbing.</summary>
    public static class ElementUtil
    {
        /// <summary>Resolves an element by decimal element id in the active model (throws E_ELEMENT_NOT_FOUND).</summary>
        public static Element GetElement(string elementId)
        {
            DgnModel model = SessionService.GetActiveModel();
            // JsonUtil.ParseElementId parses the id string. A missing, invalid or already deleted
            // element is reported the same way.
            Element element = model.FindElementById(JsonUtil.ParseElementId(elementId));
            if (element == null || !element.IsValid || element.IsDeleted)
            {
                throw new McpException("E_ELEMENT_NOT_FOUND", "elementId not found: " + elementId, new Dictionary<string, object> { { "elementId", elementId } });
            }
            return element;
        }

        public static LevelHandle GetLevelHandle(string name)
        {
            // Looks the name up in the active file's level cache. A null result becomes
            // E_LEVEL_NOT_FOUND, with the requested name in the details.
            LevelHandle handle = SessionService.GetActiveFile().GetLevelCache().GetLevelByName(name);
            if (handle == null)
            {
                throw new McpException("E_LEVEL_NOT_FOUND", "level not found: " + name, new Dictionary<string, object> { { "level", name } });
            }
            return handle;
        }

        public static LevelId GetLevelId(string name)
        {
            return GetLevelHandle(name).LevelId;
        }

        public static string GetLevelName(LevelId levelId)
        {
            try
            {
                // A linear scan that compares the ids' string forms. No match, or any exception,
                // falls back to the id's own string, so callers always get text.
                foreach (LevelHandle handle in SessionService.GetActiveFile().GetLevelCache().GetHandles())
                {
                    if (handle.LevelId.ToString() == levelId.ToString())
                        return handle.Name;
                }
            }
            catch
            {
            }
            return levelId.ToString();
        }

        /// <summary>Returns the COM interop element for an id in the active model, or null.</summary>
        public static Element_Interop GetInteropElement(Element element)
        {
            try
            {
                // The 64-bit id for the COM lookup is parsed from the .NET id's invariant-culture
                // string. A parse or lookup failure yields null.
                long id = long.Parse(element.ElementId.ToString(), CultureInfo.InvariantCulture);
                return Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.ActiveModelReference.GetElementByID64(id);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Element range in UORs (zeroed range when unavailable).</summary>
        public static DRange3d GetRange(Element element)
        {
            // Parametric cells use the .NET element range directly.
            var cell = element as ParametricCellElement;
            // Parametric cells use CalcElementRange and accept the result only on success with
            // Low.X not above High.X. Otherwise they get the zero range and never try the interop
            // path.
            if (cell != null)
            {
                try
                {
                    DRange3d r;
                    if (cell.CalcElementRange(out r) == StatusInt.Success && r.Low.X <= r.High.X)
                        return r;
                }
                catch
                {
                }
                return MakeRange(0, 0, 0, 0, 0, 0);
            }
            try
            {
                Element_Interop interopElement = GetInteropElement(element);
                if (interopElement != null)
                {
                    var r = interopElement.Range;
                    // Interop ranges are in master units.
                    ModelInfo info = Units.GetModelInfo();
                    // Scales each master-unit corner back to UOR. With 1000 UOR per master unit, a
                    // low X of 2.5 becomes 2500.
                    double upm = info != null && info.UorPerMaster > 0 ? info.UorPerMaster : 1.0;
                    return MakeRange(r.Low.X * upm, r.Low.Y * upm, r.Low.Z * upm, r.High.X * upm, r.High.Y * upm, r.High.Z * upm);
                }
            }
            catch
            {
            }
            // Any failure, or a missing interop element, yields a zero range at the origin.
            return MakeRange(0, 0, 0, 0, 0, 0);
        }

        public static DRange3d MakeRange(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            return new DRange3d { Low = new DPoint3d(x0, y0, z0), High = new DPoint3d(x1, y1, z1) };
        }

        /// <summary>Summary dictionary for inspection responses (coordinates in millimetres).</summary>
        public static Dictionary<string, object> Summary(Element element, bool includeGeometry)
        {
            var result = new Dictionary<string, object>();
            result["elementId"] = element.ElementId.ToString();
            result["type"] = element.ElementType.ToString();
            result["typeName"] = element.TypeName;
            // type and elementType both carry the same ElementType string.
            result["elementType"] = element.ElementType.ToString();
            result["level"] = GetLevelName(element.LevelId);
            result["levelId"] = element.LevelId.ToString();
            result["bbox"] = JsonUtil.RangeToArray(GetRange(element));
            result["description"] = element.Description;
            // Only with includeGeometry. solidKind is added when the element exposes a solid
            // primitive, and errors while reading it are ignored. childCount is added when
            // GetChildren returns a collection.
            if (includeGeometry)
            {
                var solidElement = element as SurfaceOrSolidElement;
                if (solidElement != null)
                {
                    try
                    {
                        SolidPrimitive solid = solidElement.GetSolidPrimitive();
                        if (solid != null)
                            result["solidKind"] = solid.PrimitiveType.ToString();
                    }
                    catch
                    {
                    }
                }
                ChildElementCollection children = element.GetChildren();
                if (children != null)
                    result["childCount"] = CountChildren(children);
            }
            return result;
        }

        public static int CountChildren(ChildElementCollection children)
        {
            int count = 0;
            // Counts by enumerating the collection once.
            foreach (Element child in children)
            {
                count++;
            }
            return count;
        }

        /// <summary>Applies generic properties: color, weight, level, transparency.</summary>
        public static void ApplyProperties(Element element, Dictionary<string, object> props)
        {
            // A null or empty map returns before any setter is created, leaving the element
            // untouched.
            if (props == null || props.Count == 0)
                return;
            var setter = new ElementPropertiesSetter();
            if (JsonUtil.Has(props, "color"))
                setter.SetColor((uint)JsonUtil.GetInt(props, "color", 0));
            if (JsonUtil.Has(props, "weight"))
                setter.SetWeight((uint)JsonUtil.GetInt(props, "weight", 0));
            // The level is resolved before Apply. An unknown name therefore throws
            // E_LEVEL_NOT_FOUND and none of the other requested properties are applied.
            if (JsonUtil.Has(props, "level"))
                setter.SetLevel(GetLevelId(JsonUtil.GetString(props, "level", "")));
            if (JsonUtil.Has(props, "transparency"))
                setter.SetTransparency(JsonUtil.GetDouble(props, "transparency", 0));
            // All collected settings are written in this one call, and properties whose keys are
            // absent keep their current values.
            setter.Apply(element);
        }

        /// <summary>Applies the common properties (color, weight, level, transparency) found in a request map.</summary>
        public static void ApplyCommonProperties(Element element, Dictionary<string, object> p)
        {
            // Copies only the four supported keys, so other fields of the request map never reach
            // ApplyProperties.
            var props = new Dictionary<string, object>();
            string[] keys = { "color", "weight", "level", "transparency" };
            foreach (string key in keys)
            {
                if (JsonUtil.Has(p, key))
                    props[key] = p[key];
            }
            ApplyProperties(element, props);
        }

        /// <summary>
        /// Deletes an element. Solids, meshes and cells are deleted by selecting the COM
        /// interop element and keying in DELETE ELEMENT; other elements are removed with
        /// DeleteFromModel.
        /// </summary>
        public static bool DeleteElement(Element element)
        {
            if (element == null)
                return false;
            // These element kinds are removed through the keyin path. Everything else uses
            // DeleteFromModel and counts as deleted only on StatusInt.Success. A null element
            // returns false.
            if (element is SolidElement || element is SurfaceOrSolidElement || element is MeshHeaderElement || element is CellHeaderElement || element is ParametricCellElement || element is SharedCellElement)
            {
                return DeleteBySelection(element);
            }
            return element.DeleteFromModel() == StatusInt.Success;
        }

        private static bool DeleteBySelection(Element element)
        {
            try
            {
                ModelReference active = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.ActiveModelReference;
                Element_Interop interopElement = GetInteropElement(element);
                if (interopElement == null)
                    return false;
                // Clearing the selection first makes DELETE ELEMENT act on the target element
                // alone.
                active.UnselectAllElements();
                active.SelectElement(interopElement, true);
                Session.Instance.Keyin("DELETE ELEMENT");
                try
                {
                    // A failure to clear the selection afterwards is ignored, so it cannot change
                    // the result.
                    active.UnselectAllElements();
                }
                catch
                {
                }
                // Success is judged by looking the id up again: a missing, invalid or deleted
                // element counts as removed.
                Element refreshed = element.DgnModel.FindElementById(element.ElementId);
                return refreshed == null || !refreshed.IsValid || refreshed.IsDeleted;
            }
            catch (Exception ex)
            {
                // Exceptions are logged as a warning and reported as false. A missing interop
                // element returns false without logging.
                MstMcp.Logging.AddinLog.Warn("delete by selection failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Safely embeds free text into a keyin string (strips quotes).</summary>
        public static string Quote(string value)
        {
            // Removes every double quote before wrapping, so ab"c becomes "abc" and null becomes
            // an empty quoted string.
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }
    }
}
