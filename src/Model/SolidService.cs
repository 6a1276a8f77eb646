/*
 * Builds solid and mesh elements from request parameters and adds them to the active model. It
 * also answers queries about an existing solid and forwards modifications. Create picks a geometry
 * kind, converts millimetre sizes with Units.MmToUor, builds the matching primitive detail, wraps
 * it as an element, applies common properties, and adds it inside an undo group before bumping the
 * state version. BuildProfile and BuildMesh turn point and index lists into a CurveVector or a
 * PolyfaceHeader. Modify refuses set_primitive and otherwise defers to ElementService.Modify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using MstMcp.Bridge;

namespace MstMcp.Model
{
    public static class SolidService
    {
        /// <summary>
        /// The kind is lower-cased, so "Box" and "box" are treated the same. Capped defaults to
        /// true and is passed to every kind except sphere and mesh, which take no capping flag.
        /// </summary>
        public static Dictionary<string, object> Create(Dictionary<string, object> p)
        {
            DgnModel model = SessionService.GetActiveModel();
            string kind = JsonUtil.GetString(p, "kind", "").ToLowerInvariant();
            bool capped = JsonUtil.GetBool(p, "capped", true);
            Element el = null;
            switch (kind)
            {
                case "box":
                    {
                        // Points are read through JsonUtil.GetPoint without conversion here, while
                        // the four base and top sizes are converted from millimetres and default
                        // to 0. The X and Y direction vectors default to the global X and Y axes.
                        var box = new DgnBoxDetail(
                            JsonUtil.GetPoint(p, "base_origin"),
                            JsonUtil.GetPoint(p, "top_origin"),
                            JsonUtil.Has(p, "vector_x") ? JsonUtil.GetVector(p, "vector_x") : new DVector3d(1, 0, 0),
                            JsonUtil.Has(p, "vector_y") ? JsonUtil.GetVector(p, "vector_y") : new DVector3d(0, 1, 0),
                            Units.MmToUor(JsonUtil.GetDouble(p, "base_x_mm", 0)),
                            Units.MmToUor(JsonUtil.GetDouble(p, "base_y_mm", 0)),
                            Units.MmToUor(JsonUtil.GetDouble(p, "top_x_mm", 0)),
                            Units.MmToUor(JsonUtil.GetDouble(p, "top_y_mm", 0)),
                            capped);
                        el = DraftingElementSchema.ToElement(model, SolidPrimitive.CreateDgnBox(box), null);
                        break;
                    }
                case "cylinder":
                case "cone":
                    {
                        // A cylinder reads radius_mm for both ends, so its radii are equal, while
                        // a cone reads separate keys. Input is rejected only when both radii are
                        // zero or negative, so a cone with bottom 10 mm and top 0 passes the
                        // check.
                        double rb = Units.MmToUor(JsonUtil.GetDouble(p, kind == "cylinder" ? "radius_mm" : "bottom_radius_mm", 0));
                        double rt = Units.MmToUor(JsonUtil.GetDouble(p, kind == "cylinder" ? "radius_mm" : "top_radius_mm", 0));
                        if (rb <= 0 && rt <= 0) { throw new McpException("E_INVALID_ARGUMENT", "radius must be > 0"); }
                        var cone = new DgnConeDetail(
                            JsonUtil.GetPoint(p, "bottom_center"),
                            JsonUtil.GetPoint(p, "top_center"),
                            JsonUtil.Has(p, "vector0") ? JsonUtil.GetVector(p, "vector0") : new DVector3d(1, 0, 0),
                            JsonUtil.Has(p, "vector90") ? JsonUtil.GetVector(p, "vector90") : new DVector3d(0, 1, 0),
                            rb, rt, capped);
                        el = DraftingElementSchema.ToElement(model, SolidPrimitive.CreateDgnCone(cone), null);
                        break;
                    }
                case "sphere":
                    {
                        double r = Units.MmToUor(JsonUtil.GetDouble(p, "radius_mm", 0));
                        if (r <= 0) { throw new McpException("E_INVALID_ARGUMENT", "radius_mm must be > 0"); }
                        var sph = new DgnSphereDetail(JsonUtil.GetPoint(p, "center"), r);
                        el = DraftingElementSchema.ToElement(model, SolidPrimitive.CreateDgnSphere(sph), null);
                        break;
                    }
                case "torus":
                    {
                        double rMajor = Units.MmToUor(JsonUtil.GetDouble(p, "major_radius_mm", 0));
                        double rMinor = Units.MmToUor(JsonUtil.GetDouble(p, "minor_radius_mm", 0));
                        if (rMajor <= 0 || rMinor <= 0) { throw new McpException("E_INVALID_ARGUMENT", "torus radii must be > 0"); }
                        // The sweep is given in degrees and converted to radians here, e.g. the
                        // default 360 becomes 2π. Unlike the radii, it is not range-checked.
                        double sweepRad = JsonUtil.GetDouble(p, "sweep_angle_deg", 360) * Math.PI / 180.0;
                        var tor = new DgnTorusPipeDetail(
                            JsonUtil.GetPoint(p, "center"),
                            JsonUtil.Has(p, "vector_x") ? JsonUtil.GetVector(p, "vector_x") : new DVector3d(1, 0, 0),
                            JsonUtil.Has(p, "vector_y") ? JsonUtil.GetVector(p, "vector_y") : new DVector3d(0, 1, 0),
                            rMajor, rMinor, sweepRad, capped);
                        el = DraftingElementSchema.ToElement(model, SolidPrimitive.CreateDgnTorusPipe(tor), null);
                        break;
                    }
                case "extrusion":
                    {
                        // The profile is built from explicit points as a closed Outer boundary.
                        CurveVector profile = BuildProfile(p, closed: true);
                        // The vector is a length in millimetres, so it is read like a point and
                        // converted to UOR.
                        DPoint3d tip = JsonUtil.GetPoint(p, "vector");
                        var ext = new DgnExtrusionDetail(profile, new DVector3d(tip.X, tip.Y, tip.Z), capped);
                        el = DraftingElementSchema.ToElement(model, SolidPrimitive.CreateDgnExtrusion(ext), null);
                        break;
                    }
                case "revolution":
                    {
                        CurveVector profile = BuildProfile(p, closed: true);
                        DPoint3d axisOrigin = JsonUtil.GetPoint(p, "axis_origin");
                        DVector3d axisDir = JsonUtil.GetVector(p, "axis_direction");
                        // Here the sweep stays in degrees and is wrapped by Angle.FromDegrees, not
                        // converted by hand as for the torus. The axis is a ray from axis_origin
                        // along axis_direction.
                        double sweepDeg = JsonUtil.GetDouble(p, "sweep_angle_deg", 360);
                        var ray = new DRay3d(axisOrigin, axisDir);
                        var rotSweep = new DgnRotationalSweepDetail(profile, ray, Angle.FromDegrees(sweepDeg), capped);
                        el = DraftingElementSchema.ToElement(model, SolidPrimitive.CreateDgnRotationalSweep(rotSweep), null);
                        break;
                    }
                case "mesh":
                    {
                        // A mesh is not built as a solid primitive. It becomes a MeshHeaderElement
                        // from a PolyfaceHeader instead of going through DraftingElementSchema.
                        PolyfaceHeader pf = BuildMesh(p);
                        el = new MeshHeaderElement(model, null, pf);
                        break;
                    }
                // An unknown or missing kind ends here; a missing kind arrives as an empty string.
                default:
                    throw new McpException("E_UNSUPPORTED_KIND", "unsupported solid kind: " + kind);
            }
            if (el == null) { throw new McpException("E_INVALID_GEOMETRY", "failed to create solid element"); }
            // Common properties from the request are applied before the element is added, so they
            // are stored with it.
            ElementUtil.ApplyCommonProperties(el, p);
            // The add runs inside an undo group, and the finally block closes the group even when
            // AddToModel fails and throws.
            Bentley.MstnPlatformNET.Session.Instance.StartUndoGroup();
            try
            {
                var status = el.AddToModel();
                if (status != StatusInt.Success) { throw new McpException("E_INTERNAL", "AddToModel failed: " + status); }
            }
            finally
            {
                Bentley.MstnPlatformNET.Session.Instance.EndUndoGroup();
            }
            Envelope.BumpStateVersion();
            // The id is read only after AddToModel has run. It is returned under both created and
            // elementIds, and the range-based bbox is reused as the verification payload.
            string id = el.ElementId.ToString();
            var data = new Dictionary<string, object>();
            data["created"] = new List<string>(new string[] { id });
            data["elementIds"] = new List<string>(new string[] { id });
            data["kind"] = kind;
            data["bbox"] = JsonUtil.RangeToArray(ElementUtil.GetRange(el));
            var verif = new Dictionary<string, object>();
            verif["verified"] = true;
            verif["bbox"] = data["bbox"];
            return Envelope.Ok(data, null, verif, null);
        }

        /// <summary>
        /// Only the points form is accepted, so a profile without a non-null points entry is
        /// rejected. At least two points are required, and closed selects an Outer boundary rather
        /// than an Open one.
        /// </summary>
        private static CurveVector BuildProfile(Dictionary<string, object> p, bool closed)
        {
            // Only explicit profile points are supported.
            var profile = JsonUtil.GetDict(p, "profile");
            object pts;
            if (profile.TryGetValue("points", out pts) && pts != null)
            {
                var list = JsonUtil.ToPointList(pts);
                if (list.Count < 2) { throw new McpException("E_INVALID_ARGUMENT", "profile needs >= 2 points"); }
                var kind = closed ? CurveVector.BoundaryType.Outer : CurveVector.BoundaryType.Open;
                return CurveVector.CreateLinear(list, kind, true);
            }
            throw new McpException("E_UNSUPPORTED_ON_THIS_VERSION", "profile by elementId is not implemented in P0; pass profile.points");
        }

        /// <summary>
        /// Vertices are referenced by position. Each face is a list of numbers cast to int, so 2.7
        /// becomes index 2, and every index must fall within the vertex list. Faces that resolve to
        /// fewer than three points are skipped silently, so the mesh can have fewer faces than
        /// requested.
        /// </summary>
        private static PolyfaceHeader BuildMesh(Dictionary<string, object> p)
        {
            var vertices = JsonUtil.ToPointList(GetRequired(p, "vertices"));
            var faces = JsonUtil.GetList(p, "faces");
            if (faces.Count == 0) { throw new McpException("E_INVALID_ARGUMENT", "mesh needs faces"); }
            var pf = new PolyfaceHeader();
            foreach (var face in faces)
            {
                var idx = JsonUtil.ToDoubleList(face);
                var poly = new List<DPoint3d>();
                foreach (double d in idx)
                {
                    int i = (int)d;
                    if (i < 0 || i >= vertices.Count) { throw new McpException("E_INVALID_GEOMETRY", "mesh face index out of range: " + i); }
                    poly.Add(vertices[i]);
                }
                if (poly.Count >= 3) { pf.AddPolygon(poly, null, null); }
            }
            return pf;
        }

        /// <summary>
        /// Unlike the JsonUtil getters with defaults, this treats a missing key and an explicit
        /// null value alike and rejects both.
        /// </summary>
        private static object GetRequired(Dictionary<string, object> p, string key)
        {
            object v; if (!p.TryGetValue(key, out v) || v == null) { throw new McpException("E_INVALID_ARGUMENT", "missing parameter: " + key); }
            return v;
        }

        /// <summary>
        /// Reports the element summary, its range, and the current state version under
        /// topologyVersion. For surface or solid elements the primitive type name becomes kind, and
        /// an exception while reading the primitive is returned as primitiveError instead of
        /// failing the query. Mesh elements report kind "mesh".
        /// </summary>
        public static Dictionary<string, object> Query(Dictionary<string, object> p)
        {
            string id = JsonUtil.GetString(p, "elementId", "");
            var el = ElementUtil.GetElement(id);
            var data = ElementUtil.Summary(el, true);
            data["elementId"] = id;
            data["bbox"] = JsonUtil.RangeToArray(ElementUtil.GetRange(el));
            data["topologyVersion"] = Envelope.StateVersion;
            if (el is SurfaceOrSolidElement)
            {
                try
                {
                    var prim = ((SurfaceOrSolidElement)el).GetSolidPrimitive();
                    if (prim != null) { data["kind"] = prim.PrimitiveType.ToString(); }
                }
                catch (Exception ex) { data["primitiveError"] = ex.Message; }
            }
            else if (el is MeshHeaderElement) { data["kind"] = "mesh"; }
            return Envelope.Ok(data);
        }

        /// <summary>
        /// The op is compared lower-cased. Only set_primitive is refused here, and every other op,
        /// including an empty one, goes to ElementService.Modify with the original parameters.
        /// </summary>
        public static Dictionary<string, object> Modify(Dictionary<string, object> p)
        {
            string op = JsonUtil.GetString(p, "op", "").ToLowerInvariant();
            if (op == "set_primitive") { throw new McpException("E_NOT_IMPLEMENTED", "set_primitive is not implemented in P0"); }
            return ElementService.Modify(p);
        }
    }
}
