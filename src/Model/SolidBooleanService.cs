/*
 * Replaces a solid with box solids that fill its axis-aligned range minus the ranges of one or
 * more cutter solids. Subtract resolves and checks every element, then splits a list of boxes by
 * each cutter in turn through SubtractBox, starting from the target's range. Only after that does
 * it open one undo group. Inside the group it adds a box for each non-empty piece, carrying the
 * target's level, color and weight, and deletes the target and, by default, the cutters. It then
 * bumps the state version.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using MstMcp.Bridge;
using MstMcp.Logging;

namespace MstMcp.Model
{
    public static class SolidBooleanService
    {
        /// <summary>
        /// The "cutters" list wins; the single "cutter" key is read only when that list is empty or
        /// absent.
        /// </summary>
        public static Dictionary<string, object> Subtract(Dictionary<string, object> p)
        {
            string targetId = JsonUtil.GetString(p, "target", "");
            List<string> cutterIds = JsonUtil.GetStringList(p, "cutters");
            if (cutterIds.Count == 0)
            {
                string one = JsonUtil.GetString(p, "cutter", null);
                if (!string.IsNullOrWhiteSpace(one)) cutterIds.Add(one);
            }
            if (string.IsNullOrWhiteSpace(targetId)) throw new McpException("E_INVALID_ARGUMENT", "target elementId is required");
            if (cutterIds.Count == 0) throw new McpException("E_INVALID_ARGUMENT", "cutters is required");
            // Nothing below changes the model until the undo group opens, so a bad id, a non-solid
            // cutter or too many pieces throws with the drawing untouched.
            DgnModel model = SessionService.GetActiveModel();
            Element target = ElementUtil.GetElement(targetId);
            if (!IsSolid(target)) throw new McpException("E_UNSUPPORTED_KIND", "solid.subtract supports solid elements only: " + targetId);
            List<BoxRange> pieces = new List<BoxRange> { BoxRange.From(ElementUtil.GetRange(target)) };
            List<Element> cutters = new List<Element>();
            foreach (string cutterId in cutterIds)
            {
                Element cutter = ElementUtil.GetElement(cutterId);
                if (!IsSolid(cutter)) throw new McpException("E_UNSUPPORTED_KIND", "cutter must be a solid element: " + cutterId);
                cutters.Add(cutter);
                BoxRange cutterBox = BoxRange.From(ElementUtil.GetRange(cutter));
                List<BoxRange> next = new List<BoxRange>();
                foreach (BoxRange piece in pieces) next.AddRange(SubtractBox(piece, cutterBox));
                pieces = next;
                // The limit is checked after each cutter, because every overlapped piece can
                // become six; three cutters through one box could already give 216 pieces.
                if (pieces.Count > 128) throw new McpException("E_GEOMETRY_TOO_COMPLEX", "subtraction produced more than 128 pieces; simplify the cutters");
            }
            bool deleteCutters = JsonUtil.GetBool(p, "deleteCutters", true);
            List<string> createdIds = new List<string>();
            // One undo group spans all adds and deletes, so a single undo restores the target. The
            // finally closes the group even when a step throws, which leaves any pieces added so
            // far inside the group.
            Bentley.MstnPlatformNET.Session.Instance.StartUndoGroup();
            try
            {
                foreach (BoxRange piece in pieces)
                {
                    // A piece with zero extent on some axis, such as a flat target range no cutter
                    // touched, is not created.
                    if (piece.IsEmpty) continue;
                    Element created = CreateBox(model, piece);
                    CopyProperties(target, created);
                    StatusInt status = created.AddToModel();
                    if (status != StatusInt.Success) throw new McpException("E_INTERNAL", "AddToModel failed: " + status.ToString());
                    createdIds.Add(created.ElementId.ToString());
                }
                if (!ElementUtil.DeleteElement(target)) throw new McpException("E_INTERNAL", "failed to delete target solid");
                if (deleteCutters)
                {
                    foreach (Element cutter in cutters) ElementUtil.DeleteElement(cutter);
                }
            }
            finally { Bentley.MstnPlatformNET.Session.Instance.EndUndoGroup(); }
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object> {
                { "target", targetId },
                { "created", createdIds },
                { "pieceCount", createdIds.Count },
                { "cutters", cutterIds },
                { "deletedCutters", deleteCutters },
                { "mode", "axis-aligned-box" }
            });
        }

        private static bool IsSolid(Element element)
        {
            return element is SurfaceOrSolidElement || element is MeshHeaderElement;
        }
        private static Element CreateBox(DgnModel model, BoxRange box)
        {
            DPoint3d origin = new DPoint3d(box.X0, box.Y0, box.Z0);
            DPoint3d top = new DPoint3d(box.X0, box.Y0, box.Z1);
            // The box rises from Z0 to Z1 with equal base and top sizes taken from the X and Y
            // extents, in the range's units; the final true requests a capped box.
            DgnBoxDetail detail = new DgnBoxDetail(origin, top, new DVector3d(1, 0, 0), new DVector3d(0, 1, 0), box.X1 - box.X0, box.Y1 - box.Y0, box.X1 - box.X0, box.Y1 - box.Y0, true);
            SolidPrimitive primitive = SolidPrimitive.CreateDgnBox(detail);
            return DraftingElementSchema.ToElement(model, primitive, null);
        }
        private static void CopyProperties(Element source, Element target)
        {
            try
            {
                // Level is always set, while color and weight are set only when the interop
                // element is found. Any failure is only logged, so the piece is still added.
                Bentley.Interop.MicroStationDGN.Element com = ElementUtil.GetInteropElement(source);
                ElementPropertiesSetter setter = new ElementPropertiesSetter();
                setter.SetLevel(source.LevelId);
                if (com != null) { setter.SetColor((uint)com.Color); setter.SetWeight((uint)com.LineWeight); }
                setter.Apply(target);
            }
            catch (Exception ex) { AddinLog.Warn("copy solid properties failed: " + ex.Message); }
        }
        private static IEnumerable<BoxRange> SubtractBox(BoxRange target, BoxRange cut)
        {
            // The overlap test is strict, so a cutter that only touches a face leaves the target
            // whole.
            if (!target.Overlaps(cut)) { yield return target; yield break; }
            double ox0 = Math.Max(target.X0, cut.X0), ox1 = Math.Min(target.X1, cut.X1);
            double oy0 = Math.Max(target.Y0, cut.Y0), oy1 = Math.Min(target.Y1, cut.Y1);
            double oz0 = Math.Max(target.Z0, cut.Z0), oz1 = Math.Min(target.Z1, cut.Z1);
            // X slabs span the target's full Y and Z, Y slabs only the overlap's X, and Z slabs
            // only the overlap's X and Y, so the pieces never overlap each other. Example: a
            // target of 0..10 on every axis cut by x 4..6 through all of Y and Z yields just x
            // 0..4 and x 6..10.
            if (ox0 > target.X0) yield return New(target.X0, target.Y0, target.Z0, ox0, target.Y1, target.Z1);
            if (target.X1 > ox1) yield return New(ox1, target.Y0, target.Z0, target.X1, target.Y1, target.Z1);
            if (oy0 > target.Y0) yield return New(ox0, target.Y0, target.Z0, ox1, oy0, target.Z1);
            if (target.Y1 > oy1) yield return New(ox0, oy1, target.Z0, ox1, target.Y1, target.Z1);
            if (oz0 > target.Z0) yield return New(ox0, oy0, target.Z0, ox1, oy1, oz0);
            if (target.Z1 > oz1) yield return New(ox0, oy0, oz1, ox1, oy1, target.Z1);
        }
        private static BoxRange New(double x0, double y0, double z0, double x1, double y1, double z1)
        { return new BoxRange { X0 = x0, Y0 = y0, Z0 = z0, X1 = x1, Y1 = y1, Z1 = z1 }; }
        private struct BoxRange
        {
            public double X0, Y0, Z0, X1, Y1, Z1;
            public static BoxRange From(DRange3d range)
            {
                // Min and max are taken per axis, so a range with swapped corners still gives X0
                // <= X1.
                return new BoxRange { X0 = Math.Min(range.Low.X, range.High.X), Y0 = Math.Min(range.Low.Y, range.High.Y), Z0 = Math.Min(range.Low.Z, range.High.Z), X1 = Math.Max(range.Low.X, range.High.X), Y1 = Math.Max(range.Low.Y, range.High.Y), Z1 = Math.Max(range.Low.Z, range.High.Z) };
            }
            public bool IsEmpty { get { return X1 - X0 <= 0 || Y1 - Y0 <= 0 || Z1 - Z0 <= 0; } }
            public bool Overlaps(BoxRange other) { return X0 < other.X1 && X1 > other.X0 && Y0 < other.Y1 && Y1 > other.Y0 && Z0 < other.Z1 && Z1 > other.Z0; }
        }
    }
}
