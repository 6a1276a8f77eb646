/*
 * Implements the element tools behind the automation client: each public method takes a parameter
 * dictionary parsed by JsonUtil and returns a reply built by Envelope.Ok, or throws McpException
 * with an error code. Create builds one element from a type name, Query and Get read elements of
 * the active model, and Modify routes mirror to MirrorElements and every other op through
 * BuildTransform. Every method that writes wraps its edits in one Session undo group, closed in a
 * finally block. After a batch finishes, it calls Envelope.BumpStateVersion so clients can tell
 * the model changed. Delete and SetProperties follow the same pattern for removal and property
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using MstMcp.Bridge;
using Session = Bentley.MstnPlatformNET.Session;

namespace MstMcp.Model {
    /// <summary>
    /// Creates, queries, modifies and deletes elements.
    /// </summary>
    public static class ElementService {

        #region element.create

        /// <summary>Creates a line, circle, arc, rectangle, polyline, shape or text element in the active model only, inside an undo group.</summary>
        public static Dictionary<string, object> Create(Dictionary<string, object> p) {
            // The element is built in memory by the switch, then given its common properties, and
            // only then added to the model inside an undo group, so an invalid argument throws
            // before the model is touched.
            DgnModel model = SessionService.GetActiveModel();
            // The type is lowercased so "Line" and "LINE" both match; a missing type becomes an
            // empty string and falls to the default case, which throws E_UNSUPPORTED_KIND.
            string type = JsonUtil.GetString(p, "type", "").ToLowerInvariant();
            Element element;

            switch (type) {
                case "line": {
                    DPoint3d start = JsonUtil.GetPoint(p, "start");
                    DPoint3d end = JsonUtil.GetPoint(p, "end");
                    // A line is stored as a line string with exactly two vertices.
                    element = new LineStringElement(model, null, new DPoint3d[] { start, end });
                    break;
                }
                case "circle": {
                    DPoint3d center = JsonUtil.GetPoint(p, "center");
                    // A missing radius_mm defaults to 0, so it fails the positive check below,
                    // which runs on the converted value.
                    double radius = Units.MmToUor(JsonUtil.GetDouble(p, "radius_mm", 0));
                    if (radius <= 0) {
                        throw new McpException("E_INVALID_ARGUMENT", "radius_mm must be > 0");
                    }
                    // Without a normal the circle lies in a plane parallel to XY through the
                    // center.
                    DVector3d normal = JsonUtil.Has(p, "normal")
                        ? JsonUtil.GetVector(p, "normal") : new DVector3d(0, 0, 1);
                    element = new EllipseElement(model, null, DEllipse3d.FromCenterRadiusNormal(center, radius, normal));
                    break;
                }
                case "arc": {
                    DPoint3d center = JsonUtil.GetPoint(p, "center");
                    double radius = Units.MmToUor(JsonUtil.GetDouble(p, "radius_mm", 0));
                    double start = JsonUtil.GetDouble(p, "start_angle_deg", 0);
                    double end = JsonUtil.GetDouble(p, "end_angle_deg", 0);
                    if (radius <= 0) {
                        throw new McpException("E_INVALID_ARGUMENT", "radius_mm must be > 0");
                    }
                    // Both axes have length radius and lie along X and Y, so the arc is always
                    // circular and parallel to the XY plane; no normal is read for arcs.
                    DVector3d xAxis = new DVector3d(radius, 0, 0);
                    DVector3d yAxis = new DVector3d(0, radius, 0);
                    element = new ArcElement(model, null,
                        new DEllipse3d(center, xAxis, yAxis, Angle.FromDegrees(start), Angle.FromDegrees(end - start)));
                    break;
                }
                case "rectangle": {
                    DPoint3d c1 = JsonUtil.GetPoint(p, "corner1");
                    DPoint3d c2 = JsonUtil.GetPoint(p, "corner2");
                    // The four vertices go round the box: corner1 (0,0), (0,5), (10,5) and (10,0)
                    // for corner2 (10,5). The two added vertices take corner1's Z, while the third
                    // vertex keeps corner2's Z.
                    DPoint3d[] pts = new DPoint3d[] {
                        c1, new DPoint3d(c1.X, c2.Y, c1.Z), c2, new DPoint3d(c2.X, c1.Y, c1.Z)
                    };
                    element = new ShapeElement(model, null, pts);
                    break;
                }
                case "polyline": {
                    // GetRequired throws E_INVALID_ARGUMENT when points is absent or null, before
                    // the count check.
                    List<DPoint3d> pts = JsonUtil.ToPointList(GetRequired(p, "points"));
                    if (pts.Count < 2) {
                        throw new McpException("E_INVALID_ARGUMENT", "polyline needs >= 2 points");
                    }
                    // Closing repeats the first point at the end, so three points become four with
                    // the last equal to the first; the result stays an open line string type, not
                    // a shape.
                    if (JsonUtil.GetBool(p, "closed", false)) {
                        pts.Add(pts[0]);
                    }
                    element = new LineStringElement(model, null, pts.ToArray());
                    break;
                }
                case "shape": {
                    List<DPoint3d> pts = JsonUtil.ToPointList(GetRequired(p, "points"));
                    // A shape needs at least three vertices to enclose an area; the list is passed
                    // as given, without appending the first point.
                    if (pts.Count < 3) {
                        throw new McpException("E_INVALID_ARGUMENT", "shape needs >= 3 points");
                    }
                    element = new ShapeElement(model, null, pts.ToArray());
                    break;
                }
                case "text": {
                    string text = JsonUtil.GetString(p, "text", "");
                    DPoint3d pos = JsonUtil.GetPoint(p, "position");
                    // Height defaults to 2.5 mm when not given; the text itself defaults to an
                    // empty string.
                    double heightMm = JsonUtil.GetDouble(p, "height_mm", 2.5);
                    double rotDeg = JsonUtil.GetDouble(p, "rotation_deg", 0);
                    element = CreateTextElement(model, text, pos, heightMm);
                    // Rotations within 1e-9 degrees are skipped; otherwise the text turns about a
                    // vertical line through its position, so the insertion point stays fixed.
                    if (Math.Abs(rotDeg) > 1e-9) {
                        DTransform3d t = DTransform3d.FromRotationAroundLine(pos,
                            new DVector3d(0, 0, 1), Angle.FromDegrees(rotDeg));
                        element.ApplyTransform(new TransformInfo(t));
                    }
                    break;
                }
                default:
                    throw new McpException("E_UNSUPPORTED_KIND", "unsupported element type: " + type);
            }

            // Common properties are applied before AddToModel, so the stored element already
            // carries them and no second write is needed.
            ElementUtil.ApplyCommonProperties(element, p);

            // If AddToModel fails, the McpException leaves through the finally, so the undo group
            // is still closed and the state version below is not bumped.
            Session.Instance.StartUndoGroup();
            try {
                StatusInt status = element.AddToModel();
                if (status != StatusInt.Success) {
                    throw new McpException("E_INTERNAL", "AddToModel failed: " + status);
                }
            } finally {
                Session.Instance.EndUndoGroup();
            }

            Envelope.BumpStateVersion();
            // The id is read after AddToModel, once the element has been written to the model.
            string id = element.ElementId.ToString();
            // The same id goes in both created and elementIds; the bbox in the third argument is
            // taken from the element that was just added.
            return Envelope.Ok(
                new Dictionary<string, object> {
                    ["created"] = new List<string> { id },
                    ["elementIds"] = new List<string> { id },
                    ["type"] = type
                },
                null,
                new Dictionary<string, object> {
                    ["verified"] = true,
                    ["bbox"] = JsonUtil.RangeToArray(ElementUtil.GetRange(element))
                },
                null);
        }

        /// <summary>
        /// A key that is present with a null value is treated the same as a missing key.
        /// </summary>
        private static object GetRequired(Dictionary<string, object> p, string key) {
            object v;
            if (!p.TryGetValue(key, out v) || v == null) {
                throw new McpException("E_INVALID_ARGUMENT", "missing parameter: " + key);
            }
            return v;
        }

        /// <summary>Creates a text element with a style built in code (height and width in mm).</summary>
        private static Element CreateTextElement(DgnModel model, string text, DPoint3d position, double heightMm) {
            DgnFile file = SessionService.GetActiveFile();
            // A text style is built in code for each call rather than looked up, so the height
            // given here always takes effect.
            DgnTextStyle style = new DgnTextStyle("_MST_MCP", file);
            double height = Units.MmToUor(heightMm);
            style.SetProperty(TextStyleProperty.Height, height);
            // Width is half the height: height_mm 2.5 gives a 1.25 mm character width, in model
            // units after conversion.
            style.SetProperty(TextStyleProperty.Width, height / 2.0);

            TextBlockProperties tbpStyle = new TextBlockProperties(style, model);
            ParagraphProperties parStyle = new ParagraphProperties(style, model);
            RunProperties runStyle = new RunProperties(style, model);
            TextBlock block = new TextBlock(tbpStyle, parStyle, runStyle, model);
            // The user origin places the block at the requested position; rotation, if any, is
            // applied later by Create.
            block.SetUserOrigin(position);
            block.AppendText(text);

            // The handler is called without a template element; any result that is not a
            // TextElement is reported as E_INTERNAL.
            TextElement textElement = TextHandlerBase.CreateElement(null, block) as TextElement;
            if (textElement == null) {
                throw new McpException("E_INTERNAL", "failed to create text element");
            }
            return textElement;
        }
        #endregion

        #region element.query / get
        /// <summary>Filters elements by id list, element type, bounding box and level, with paging.</summary>
        public static Dictionary<string, object> Query(Dictionary<string, object> p) {
            // All filters are combined with AND and each one is skipped when empty, so a call with
            // no filters matches every element of the active model. The whole model is scanned
            // before paging.
            DgnModel model = SessionService.GetActiveModel();
            // Ids are compared as exact ordinal strings against ElementId.ToString(), so a
            // differently formatted number will not match.
            HashSet<string> idFilter = new HashSet<string>(JsonUtil.GetStringList(p, "elementIds"), StringComparer.Ordinal);
            List<string> typeFilter = JsonUtil.GetStringList(p, "types");
            string levelFilter = JsonUtil.GetString(p, "level", null);
            bool includeGeometry = JsonUtil.GetBool(p, "includeGeometry", false);
            // A bbox value that is not a dictionary turns the box filter off instead of failing.
            bool useBbox = p.ContainsKey("bbox") && p["bbox"] != null;
            DRange3d bbox = new DRange3d();
            if (useBbox) {
                Dictionary<string, object> b = p["bbox"] as Dictionary<string, object>;
                if (b != null) {
                    DPoint3d mn = JsonUtil.ToPoint(b["min"]);
                    DPoint3d mx = JsonUtil.ToPoint(b["max"]);
                    bbox = ElementUtil.MakeRange(mn.X, mn.Y, mn.Z, mx.X, mx.Y, mx.Z);
                } else {
                    useBbox = false;
                }
            }

            List<Element> matched = new List<Element>();
            foreach (Element element in model.GetElements()) {
                // Ids are checked first because this is the cheapest test and is exact.
                if (idFilter.Count > 0 && !idFilter.Contains(element.ElementId.ToString())) {
                    continue;
                }
                if (typeFilter.Count > 0 && !MatchesType(element, typeFilter)) {
                    continue;
                }
                // Level names compare case-insensitively by the name that ElementUtil.GetLevelName
                // returns for the element's level id.
                if (!string.IsNullOrEmpty(levelFilter)
                    && !string.Equals(ElementUtil.GetLevelName(element.LevelId), levelFilter, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // Boxes that only touch on a face still count as intersecting, because Intersects
                // uses inclusive comparisons.
                if (useBbox && !Intersects(ElementUtil.GetRange(element), bbox)) {
                    continue;
                }
                matched.Add(element);
            }

            // A limit of 0 or below falls back to 100, and anything above 1000 is capped at 1000.
            int limit = JsonUtil.GetInt(p, "limit", 100);
            if (limit <= 0) {
                limit = 100;
            }
            if (limit > 1000) {
                limit = 1000;
            }
            // A negative offset is raised to 0; an offset past the end gives an empty page.
            int offset = JsonUtil.GetInt(p, "offset", 0);
            if (offset < 0) {
                offset = 0;
            }

            List<object> items = new List<object>();
            // With 25 matches, limit 10 and offset 10, items holds matches 10 to 19 and hasMore is
            // true because 20 < 25; with offset 20, five items come back and hasMore is false.
            for (int i = offset; i < matched.Count && items.Count < limit; i++) {
                items.Add(ElementUtil.Summary(matched[i], includeGeometry));
            }

            // items and elements refer to the same list. total counts every match, not just the
            // returned page.
            return Envelope.Ok(new Dictionary<string, object> {
                ["total"] = matched.Count,
                ["limit"] = limit,
                ["offset"] = offset,
                ["hasMore"] = offset + items.Count < matched.Count,
                ["items"] = items,
                ["elements"] = items
            });
        }

        private static bool MatchesType(Element element, List<string> types) {
            // A filter entry matches the element's TypeName exactly, the name of its ElementType
            // value, or any case-insensitive substring of TypeName, so a short entry can match
            // several types.
            string typeName = element.TypeName ?? "";
            string typeEnum = element.ElementType.ToString();
            foreach (string t in types) {
                if (string.Equals(t, typeName, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
                if (string.Equals(t, typeEnum, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
                if (typeName.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }
            return false;
        }

        private static bool Intersects(DRange3d a, DRange3d b) {
            // Two ranges overlap only when their intervals overlap on all three axes, with equal
            // bounds counted as overlap.
            return a.High.X >= b.Low.X && a.Low.X <= b.High.X
                && a.High.Y >= b.Low.Y && a.Low.Y <= b.High.Y
                && a.High.Z >= b.Low.Z && a.Low.Z <= b.High.Z;
        }

        /// <summary>Gets one element's summary by id, optionally with its children.</summary>
        public static Dictionary<string, object> Get(Dictionary<string, object> p) {
            // Unlike Query, geometry is included by default here; an unknown id lets
            // ElementUtil.GetElement's exception pass straight out.
            Element element = ElementUtil.GetElement(JsonUtil.GetString(p, "elementId", ""));
            bool includeGeometry = JsonUtil.GetBool(p, "includeGeometry", true);
            Dictionary<string, object> summary = ElementUtil.Summary(element, includeGeometry);
            // Child summaries never include geometry, which keeps the reply small for complex
            // elements; a null child collection gives an empty list.
            if (JsonUtil.GetBool(p, "includeChildren", false)) {
                List<object> children = new List<object>();
                ChildElementCollection col = element.GetChildren();
                if (col != null) {
                    foreach (Element child in col) {
                        children.Add(ElementUtil.Summary(child, false));
                    }
                }
                summary["children"] = children;
            }
            return Envelope.Ok(summary);
        }
        #endregion

        #region element.modify
        /// <summary>Geometry and property edits: move, copy, rotate, scale, mirror and set_props (not delete).</summary>
        public static Dictionary<string, object> Modify(Dictionary<string, object> p) {
            // The op is lowercased once; ids are required for every op, including set_props.
            string op = JsonUtil.GetString(p, "op", "").ToLowerInvariant();
            List<string> ids = JsonUtil.GetStringList(p, "elementIds");
            if (ids.Count == 0) {
                throw new McpException("E_INVALID_ARGUMENT", "elementIds is required");
            }
            // op copy always copies; the copy flag makes a copy with any other op.
            bool copy = op == "copy" || JsonUtil.GetBool(p, "copy", false);

            // Mirror takes a separate path through the interop API because BuildTransform does not
            // handle it.
            if (op == "mirror") {
                return MirrorElements(p, ids, copy);
            }

            // BuildTransform runs before the undo group opens, so an unsupported op or bad
            // translation throws before any element changes. It returns null for copy and
            // set_props.
            DTransform3d? matrix = BuildTransform(op, p);
            List<string> created = new List<string>();
            List<string> updated = new List<string>();
            List<Dictionary<string, object>> errors = new List<Dictionary<string, object>>();

            // One undo group covers the whole batch, so a single undo reverts every element
            // changed in this call.
            Session.Instance.StartUndoGroup();
            try {
                foreach (string id in ids) {
                    // Each id has its own catch, so one bad id is recorded in errors and the loop
                    // continues with the rest.
                    try {
                        Element element = ElementUtil.GetElement(id);
                        // set_props ignores both the copy flag and the transform; the element's
                        // properties are changed in place.
                        if (op == "set_props") {
                            ElementUtil.ApplyProperties(element, JsonUtil.GetDict(p, "properties"));
                            element.ReplaceInModel(element);
                            updated.Add(id);
                            continue;
                        }
                        if (copy) {
                            DgnModel model = SessionService.GetActiveModel();
                            // The copy is written by DoCopy, then fetched again by its new id so
                            // the transform is applied to the stored copy and rewritten over it.
                            using (ElementCopyContext ctx = new ElementCopyContext(model)) {
                                Element copied = ctx.DoCopy(element);
                                if (matrix != null) {
                                    Element target = model.FindElementById(copied.ElementId);
                                    target.ApplyTransform(new TransformInfo(matrix.Value));
                                    target.ReplaceInModel(target);
                                }
                                created.Add(copied.ElementId.ToString());
                            }
                        } else {
                            // Only set_props and copy build no matrix, and both are handled
                            // above, so every op that gets here transforms the element.
                            if (matrix != null) {
                                element.ApplyTransform(new TransformInfo(matrix.Value));
                                element.ReplaceInModel(element);
                            }
                            updated.Add(id);
                        }
                    } catch (Exception ex) {
                        errors.Add(new Dictionary<string, object> {
                            ["elementId"] = id,
                            ["message"] = ex.Message
                        });
                    }
                }
            } finally {
                Session.Instance.EndUndoGroup();
            }

            // The version is bumped even when every id ended in errors, because the undo group was
            // opened either way.
            Envelope.BumpStateVersion();
            Dictionary<string, object> data = new Dictionary<string, object> {
                ["created"] = created,
                ["updated"] = updated,
                ["deleted"] = new List<string>()
            };
            if (errors.Count > 0) {
                data["errors"] = errors;
            }
            return Envelope.Ok(data);
        }

        /// <summary>Mirrors through the interop Mirror3d of Bentley.Interop.MicroStationDGN (oblique planes included).</summary>
        private static Dictionary<string, object> MirrorElements(
            Dictionary<string, object> p, List<string> ids, bool copy) {
            // mirrorPlane is preferred; plane is read only when mirrorPlane is empty, and both
            // empty is an error.
            Dictionary<string, object> plane = JsonUtil.GetDict(p, "mirrorPlane");
            if (plane.Count == 0) {
                plane = JsonUtil.GetDict(p, "plane");
            }
            if (plane.Count == 0) {
                throw new McpException("E_INVALID_ARGUMENT",
                    "mirror requires mirrorPlane={origin:[x,y,z], normal:[x,y,z]}");
            }

            DPoint3d origin = JsonUtil.GetPoint(plane, "origin");
            DVector3d normal = JsonUtil.GetVector(plane, "normal");
            // The origin is converted to master units because the interop Mirror3d call takes
            // master-unit points.
            Bentley.Interop.MicroStationDGN.Point3d interopOrigin = MakeInteropPoint(
                Units.UorToMaster(origin.X), Units.UorToMaster(origin.Y), Units.UorToMaster(origin.Z));
            DVector3d axis1;
            // axis1 is perpendicular to the normal: in XY it is the normal turned 90 degrees. Once
            // the normal's direction is within about 25.8 degrees of Z, it is the normal turned 90
            // degrees about X instead.
            double length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
            if (Math.Abs(normal.Z) < 0.9 * length) {
                axis1 = new DVector3d(-normal.Y, normal.X, 0);
            } else {
                axis1 = new DVector3d(0, normal.Z, -normal.Y);
            }
            // Third basis vector: normal × axis1
            DVector3d axis2 = new DVector3d(
                normal.Y * axis1.Z - normal.Z * axis1.Y,
                normal.Z * axis1.X - normal.X * axis1.Z,
                normal.X * axis1.Y - normal.Y * axis1.X);
            // With normal (1,0,0), axis1 is (0,1,0) and axis2 is (0,0,1), so origin, point1 and
            // point2 span the YZ plane through the origin; with normal (0,0,1), axis2 is (-1,0,0)
            // and the points span a horizontal plane.
            Bentley.Interop.MicroStationDGN.Point3d interopPoint1 = MakeInteropPoint(
                interopOrigin.X + axis1.X, interopOrigin.Y + axis1.Y, interopOrigin.Z + axis1.Z);
            Bentley.Interop.MicroStationDGN.Point3d interopPoint2 = MakeInteropPoint(
                interopOrigin.X + axis2.X, interopOrigin.Y + axis2.Y, interopOrigin.Z + axis2.Z);

            List<string> created = new List<string>();
            List<string> updated = new List<string>();
            List<Dictionary<string, object>> errors = new List<Dictionary<string, object>>();

            DgnModel model = SessionService.GetActiveModel();
            Session.Instance.StartUndoGroup();
            try {
                foreach (string id in ids) {
                    try {
                        Element element = ElementUtil.GetElement(id);
                        if (copy) {
                            // The copy is written first, then found again by id and mirrored
                            // through its interop handle, so the source element is left untouched.
                            using (ElementCopyContext ctx = new ElementCopyContext(model)) {
                                Element copied = ctx.DoCopy(element);
                                Bentley.Interop.MicroStationDGN.Element copyInterop =
                                    ElementUtil.GetInteropElement(model.FindElementById(copied.ElementId));
                                if (copyInterop == null) {
                                    throw new McpException("E_INTERNAL", "copy interop element not found");
                                }
                                // Mirror3d edits the interop element in memory, and Rewrite then
                                // writes that change back to the model.
                                copyInterop.Mirror3d(ref interopOrigin, ref interopPoint1, ref interopPoint2);
                                copyInterop.Rewrite();
                                created.Add(copied.ElementId.ToString());
                            }
                        } else {
                            Bentley.Interop.MicroStationDGN.Element interop = ElementUtil.GetInteropElement(element);
                            if (interop == null) {
                                throw new McpException("E_INTERNAL", "interop element not found");
                            }
                            interop.Mirror3d(ref interopOrigin, ref interopPoint1, ref interopPoint2);
                            interop.Rewrite();
                            updated.Add(id);
                        }
                    } catch (Exception ex) {
                        errors.Add(new Dictionary<string, object> {
                            ["elementId"] = id,
                            ["message"] = ex.Message
                        });
                    }
                }
            } finally {
                Session.Instance.EndUndoGroup();
            }

            Envelope.BumpStateVersion();
            Dictionary<string, object> data = new Dictionary<string, object> {
                ["created"] = created,
                ["updated"] = updated,
                ["deleted"] = new List<string>()
            };
            if (errors.Count > 0) {
                data["errors"] = errors;
            }
            return Envelope.Ok(data);
        }

        /// <summary>
        /// Builds an interop Point3d from three coordinates, because the interop API takes its own
        /// point struct.
        /// </summary>
        private static Bentley.Interop.MicroStationDGN.Point3d MakeInteropPoint(double x, double y, double z) {
            return new Bentley.Interop.MicroStationDGN.Point3d { X = x, Y = y, Z = z };
        }

        private static DTransform3d? BuildTransform(string op, Dictionary<string, object> p) {
            switch (op) {
                case "move": {
                    // Translation is in millimetres and converted per axis; a two-entry list moves
                    // only in X and Y, and fewer than two entries throws when indexed, before the
                    // undo group opens.
                    List<double> t = JsonUtil.ToDoubleList(GetRequired(p, "translation"));
                    double z = t.Count > 2 ? t[2] : 0;
                    return DTransform3d.FromTranslation(
                        Units.MmToUor(t[0]), Units.MmToUor(t[1]), Units.MmToUor(z));
                }
                case "rotate": {
                    // Center defaults to the model origin and axis to Z. A missing angle_deg gives
                    // a zero rotation, which still rewrites each element.
                    DPoint3d center = JsonUtil.Has(p, "center")
                        ? JsonUtil.GetPoint(p, "center") : new DPoint3d(0, 0, 0);
                    DVector3d axis = JsonUtil.Has(p, "axis") ? JsonUtil.GetVector(p, "axis") : new DVector3d(0, 0, 1);
                    double deg = JsonUtil.GetDouble(p, "angle_deg", 0);
                    return DTransform3d.FromRotationAroundLine(center, axis, Angle.FromDegrees(deg));
                }
                case "scale": {
                    DPoint3d center = JsonUtil.Has(p, "center")
                        ? JsonUtil.GetPoint(p, "center") : new DPoint3d(0, 0, 0);
                    object scaleObj;
                    // scale may be a list or a single number; when it cannot be read as a list,
                    // the code falls back to a uniform scale, which defaults to 1.
                    p.TryGetValue("scale", out scaleObj);
                    List<double> s = null;
                    try {
                        s = JsonUtil.ToDoubleList(scaleObj);
                    } catch {
                        s = null;
                    }
                    if (s == null || s.Count == 0) {
                        double uniform = JsonUtil.GetDouble(p, "scale", 1);
                        return DTransform3d.FromUniformScaleAndFixedPoint(center, uniform);
                    }
                    // Missing entries copy sx: [2] gives (2,2,2), and [2,3] gives (2,3,2) because
                    // Z defaults to sx, not sy.
                    double sx = s.Count > 0 ? s[0] : 1;
                    double sy = s.Count > 1 ? s[1] : sx;
                    double sz = s.Count > 2 ? s[2] : sx;
                    DTransform3d scale = DTransform3d.Scale(sx, sy, sz);
                    // A center at the origin needs no shift, so the plain scale is returned.
                    if (center.X == 0 && center.Y == 0 && center.Z == 0) {
                        return scale;
                    }
                    // Read right to left, this moves the center to the origin, scales, and moves
                    // back: with center (10,0,0) and sx 2, point (15,0,0) goes to (5,0,0), then
                    // (10,0,0), then (20,0,0), so the center stays fixed.
                    return DTransform3d.FromTranslation(center)
                        * scale
                        * DTransform3d.FromTranslation(new DVector3d(-center.X, -center.Y, -center.Z));
                }
                // These ops change no geometry, so no transform is built; Modify treats null as
                // copy only or as property edit.
                case "copy":
                case "set_props":
                    return null;
                default:
                    throw new McpException("E_INVALID_ARGUMENT", "unsupported op: " + op);
            }
        }
        #endregion

        #region element.delete
        /// <summary>Deletes the elements with the given ids; refused unless confirm is true.</summary>
        public static Dictionary<string, object> Delete(Dictionary<string, object> p) {
            // confirm is checked before everything else, so even a dry run must send confirm=true.
            if (!JsonUtil.GetBool(p, "confirm", false)) {
                throw new McpException("E_PERMISSION_DENIED", "delete requires confirm=true");
            }
            // A dry run opens no undo group and checks nothing, so it returns empty deleted and
            // notFound lists rather than a preview.
            bool dryRun = JsonUtil.GetBool(p, "dryRun", false);
            List<string> ids = JsonUtil.GetStringList(p, "elementIds");
            if (ids.Count == 0) {
                throw new McpException("E_INVALID_ARGUMENT", "elementIds is required");
            }

            List<string> deleted = new List<string>();
            List<string> notFound = new List<string>();
            List<Dictionary<string, object>> errors = new List<Dictionary<string, object>>();
            // All deletions share one undo group, so one undo restores every removed element.
            if (!dryRun) {
                Session.Instance.StartUndoGroup();
                try {
                    foreach (string id in ids) {
                        try {
                            Element element = ElementUtil.GetElement(id);
                            if (ElementUtil.DeleteElement(element)) {
                                deleted.Add(id);
                            } else {
                                errors.Add(new Dictionary<string, object> {
                                    ["elementId"] = id, ["message"] = "delete failed"
                                });
                            }
                        } catch (McpException) {
                            // Any McpException in the loop, usually from GetElement on an unknown
                            // id, is reported as notFound rather than as an error.
                            notFound.Add(id);
                        } catch (Exception ex) {
                            errors.Add(new Dictionary<string, object> {
                                ["elementId"] = id, ["message"] = ex.Message
                            });
                        }
                    }
                } finally {
                    Session.Instance.EndUndoGroup();
                }
                // The version is bumped only on a real run, never on a dry run.
                Envelope.BumpStateVersion();
            }

            Dictionary<string, object> outData = new Dictionary<string, object> {
                ["deleted"] = deleted,
                ["notFound"] = notFound,
                ["dryRun"] = dryRun
            };
            if (errors.Count > 0) {
                outData["errors"] = errors;
            }
            return Envelope.Ok(outData);
        }
        #endregion

        #region element.set_props
        /// <summary>Changes the given elements' properties without changing their geometry.</summary>
        public static Dictionary<string, object> SetProperties(Dictionary<string, object> p) {
            // Unlike Modify with set_props, there is no per-id catch: the first failing id throws
            // out of the loop, and elements already edited stay changed inside the closed undo
            // group. The version is bumped either way.
            List<string> ids = JsonUtil.GetStringList(p, "elementIds");
            if (ids.Count == 0) {
                throw new McpException("E_INVALID_ARGUMENT", "elementIds is required");
            }
            Dictionary<string, object> props = JsonUtil.GetDict(p, "properties");
            List<string> updated = new List<string>();
            Session.Instance.StartUndoGroup();
            try {
                foreach (string id in ids) {
                    Element element = ElementUtil.GetElement(id);
                    ElementUtil.ApplyProperties(element, props);
                    element.ReplaceInModel(element);
                    updated.Add(id);
                }
            } finally {
                Session.Instance.EndUndoGroup();
                Envelope.BumpStateVersion();
            }
            return Envelope.Ok(new Dictionary<string, object> { ["updated"] = updated });
        }
        #endregion
    }
}
