/*
 * Applies one move, rotate or scale transform to every element of a model, or lays out translated
 * copies of chosen elements in a rows-by-columns grid. Both public entry points first resolve the
 * target model through ResolveModel. Each then changes elements one at a time inside a single undo
 * group, so one undo reverts the whole batch. A failure on one element is recorded and the loop
 * moves on. The state version is bumped once the group is closed, and the counts and errors are
 * returned through Envelope.Ok.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using MstMcp.Bridge;

namespace MstMcp.Model
{
    public static class ModelOpsService
    {
        // model_transform: rigid/scale sweeps over every element of the target
        // model (`model` param: loaded name, or the active model when empty).
        // One undo group.
        public static Dictionary<string, object> Transform(Dictionary<string, object> p)
        {
            DgnModel model = ResolveModel(p);
            // A missing op defaults to rotate, and case is ignored, so "MOVE" selects the move
            // branch.
            string op = JsonUtil.GetString(p, "op", "rotate").ToLowerInvariant();
            // The bounding-box centre is scanned for every op, but only rotate and scale use it,
            // as their default pivot.
            DPoint3d defaultCenter = ModelCenter(model);
            // The transform is built before the undo group opens, so a bad op or bad scale throws
            // before any element is touched.
            DTransform3d transform = BuildTransform(op, p, defaultCenter);

            int updated = 0;
            var failures = new List<Dictionary<string, object>>();
            // The finally below closes the group even if enumerating the model throws, so no undo
            // group is left open.
            Session.Instance.StartUndoGroup();
            try
            {
                foreach (Element e in model.GetElements())
                {
                    // Catching per element lets the rest of the model still be transformed, and
                    // each failure keeps its element id for the caller.
                    try
                    {
                        e.ApplyTransform(new TransformInfo(transform));
                        e.ReplaceInModel(e);
                        updated++;
                    }
                    catch (Exception ex)
                    {
                        var f = new Dictionary<string, object>();
                        f["elementId"] = e.ElementId.ToString();
                        f["message"] = ex.Message;
                        failures.Add(f);
                    }
                }
            }
            finally { Session.Instance.EndUndoGroup(); }
            // The bump runs even when nothing was updated, for example in an empty model or when
            // every element failed.
            Envelope.BumpStateVersion();

            var result = new Dictionary<string, object>();
            result["model"] = model.ModelName;
            result["op"] = op;
            result["updated"] = updated;
            result["failed"] = failures.Count;
            // The errors key is added only when at least one element failed.
            if (failures.Count > 0) result["errors"] = failures;
            return Envelope.Ok(result);
        }

        // model_array_copy: create a 2D grid of copies of the source elements.
        // The (0,0) cell stays at the sources; every other (row,column) cell
        // gets its own copy of every source translated by
        // row_vector * (row * row_spacing_mm) + column_vector *
        // (column * column_spacing_mm). Mutation: one undo group, then a
        // state version bump.
        public static Dictionary<string, object> ArrayCopy(Dictionary<string, object> p)
        {
            DgnModel model = ResolveModel(p);
            // With the defaults of one row and one column, the grid has only the source cell, so
            // no copies are made and expectedCount is 0.
            int rows = JsonUtil.GetInt(p, "rows", 1);
            int columns = JsonUtil.GetInt(p, "columns", 1);
            if (rows < 1 || columns < 1)
                throw new McpException("E_INVALID_ARGUMENT", "rows and columns must be >= 1");
            // The product is taken as a long so that two large ints cannot overflow before the
            // 2000-cell limit is checked.
            long cellCount = (long)rows * columns;
            if (cellCount > 2000)
                throw new McpException("E_INVALID_ARGUMENT", "rows*columns exceeds 2000; split the operation");

            double rowSpacingMm = JsonUtil.GetDouble(p, "row_spacing_mm", 0);
            double colSpacingMm = JsonUtil.GetDouble(p, "column_spacing_mm", 0);
            // Rows default to +Y and columns to +X. The vectors are not normalised, so a
            // row_vector of (0,2,0) with 100 mm spacing steps 200 mm per row.
            DVector3d rowVector = JsonUtil.Has(p, "row_vector") ? JsonUtil.GetVector(p, "row_vector") : new DVector3d(0, 1, 0);
            DVector3d colVector = JsonUtil.Has(p, "column_vector") ? JsonUtil.GetVector(p, "column_vector") : new DVector3d(1, 0, 0);

            var sourceIds = new List<string>();
            List<string> requested = JsonUtil.GetStringList(p, "elementIds");
            // Requested ids are used as given and are not checked here. An id that is missing
            // yields one failure for every non-origin cell.
            if (requested.Count > 0)
            {
                foreach (string id in requested) sourceIds.Add(id);
            }
            else
            {
                foreach (Element e in model.GetElements()) sourceIds.Add(e.ElementId.ToString());
            }
            // This only throws when no ids were requested and the model itself is empty.
            if (sourceIds.Count == 0)
                throw new McpException("E_NOT_FOUND", "model has no elements to copy");

            double rowSpacingUor = Units.MmToUor(rowSpacingMm);
            double colSpacingUor = Units.MmToUor(colSpacingMm);
            var created = new List<string>();
            var failures = new List<Dictionary<string, object>>();
            Session.Instance.StartUndoGroup();
            try
            {
                // The loop runs source first, then row, then column, so the created list is
                // grouped by source element.
                foreach (string sourceId in sourceIds)
                {
                    for (int row = 0; row < rows; row++)
                        for (int column = 0; column < columns; column++)
                        {
                            // For example, 2 rows by 3 columns with 4 sources gives 6 cells, of
                            // which 5 get copies, making 20 copies in total. This matches
                            // expectedCount below.
                            if (row == 0 && column == 0) continue; // sources stay at cell 0,0
                            try
                            {
                                // A fresh copy context is made for each cell and disposed by the
                                // using block, even when the copy throws.
                                using (ElementCopyContext copyContext = new ElementCopyContext(model))
                                {
                                    // DoCopy takes an element in the source model; it copies AND adds the
                                    // copy to the destination, returning the unplaced copy.
                                    Element source = model.FindElementById(JsonUtil.ParseElementId(sourceId));
                                    if (source == null || !source.IsValid)
                                        throw new McpException("E_NOT_FOUND", "source element not found: " + sourceId);
                                    Element copy = copyContext.DoCopy(source);
                                    // ApplyTransform and ReplaceInModel both need the model-resident instance, not the unplaced DoCopy result.
                                    Element resident = model.FindElementById(copy.ElementId);
                                    // For example, at row 1 and column 2 with default vectors, 50
                                    // mm column spacing and 100 mm row spacing, the offset is X =
                                    // 2*50 mm and Y = 1*100 mm, each converted to UOR.
                                    DVector3d offset = new DVector3d(
                                        colVector.X * colSpacingUor * column + rowVector.X * rowSpacingUor * row,
                                        colVector.Y * colSpacingUor * column + rowVector.Y * rowSpacingUor * row,
                                        colVector.Z * colSpacingUor * column + rowVector.Z * rowSpacingUor * row);
                                    resident.ApplyTransform(new TransformInfo(DTransform3d.FromTranslation(offset)));
                                    resident.ReplaceInModel(resident);
                                    created.Add(copy.ElementId.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                var f = new Dictionary<string, object>();
                                // Each failure records its source and its cell, so the caller can
                                // tell which positions are missing.
                                f["sourceId"] = sourceId;
                                f["row"] = row;
                                f["column"] = column;
                                f["message"] = ex.Message;
                                failures.Add(f);
                            }
                        }
                }
            }
            finally { Session.Instance.EndUndoGroup(); }
            Envelope.BumpStateVersion();

            var result = new Dictionary<string, object>();
            result["model"] = model.ModelName;
            result["rows"] = rows;
            result["columns"] = columns;
            result["rowSpacingMm"] = rowSpacingMm;
            result["columnSpacingMm"] = colSpacingMm;
            result["sourceCount"] = sourceIds.Count;
            result["created"] = created;
            result["createdCount"] = created.Count;
            // This is all cells times sources, minus the sources left at cell (0,0).
            result["expectedCount"] = (int)(cellCount * sourceIds.Count) - sourceIds.Count;
            result["failed"] = failures.Count;
            if (failures.Count > 0) result["errors"] = failures;
            return Envelope.Ok(result);
        }

        /// <summary>
        /// An empty or blank name returns the active model. Otherwise a loaded model is matched by
        /// name ignoring case, and failing that the root model with that name is loaded. The load
        /// status is not inspected; only a null model raises E_MODEL_NOT_FOUND.
        /// </summary>
        private static DgnModel ResolveModel(Dictionary<string, object> p)
        {
            string name = JsonUtil.GetString(p, "model", null);
            DgnFile df = SessionService.GetActiveFile();
            if (string.IsNullOrWhiteSpace(name)) return SessionService.GetActiveModel();
            foreach (DgnModel loaded in df.GetLoadedModelsCollection())
                if (string.Equals(loaded.ModelName, name, StringComparison.OrdinalIgnoreCase)) return loaded;
            ModelId id = df.FindModelIdByName(name);
            StatusInt stat;
            DgnModel m = df.LoadRootModelById(out stat, id);
            if (m == null) throw new McpException("E_MODEL_NOT_FOUND", "model could not be loaded: " + name);
            return m;
        }

        /// <summary>
        /// Returns the midpoint of the union of all element ranges. For example, ranges
        /// (0,0,0)-(10,10,0) and (20,0,0)-(30,4,0) give (0,0,0)-(30,10,0) and a centre of (15,5,0).
        /// An element whose range lookup throws is silently left out. A model with no usable range
        /// falls back to the origin.
        /// </summary>
        private static DPoint3d ModelCenter(DgnModel model)
        {
            DRange3d total = new DRange3d();
            bool any = false;
            // Skip any element whose range is inverted rather than letting it
            // poison the combined bbox.
            foreach (Element e in model.GetElements())
            {
                try
                {
                    DRange3d r = ElementUtil.GetRange(e);
                    // Only the X axis is tested to detect an inverted range.
                    if (r.Low.X > r.High.X) continue;
                    // The first valid range seeds the total. Seeding from the default DRange3d
                    // would let its values enter the min and max.
                    if (!any) { total = r; any = true; continue; }
                    total.Low = new DPoint3d(Math.Min(total.Low.X, r.Low.X), Math.Min(total.Low.Y, r.Low.Y), Math.Min(total.Low.Z, r.Low.Z));
                    total.High = new DPoint3d(Math.Max(total.High.X, r.High.X), Math.Max(total.High.Y, r.High.Y), Math.Max(total.High.Z, r.High.Z));
                }
                catch { }
            }
            return any
                ? new DPoint3d((total.Low.X + total.High.X) / 2, (total.Low.Y + total.High.Y) / 2, (total.Low.Z + total.High.Z) / 2)
                : new DPoint3d(0, 0, 0);
        }

        /// <summary>
        /// Builds one transform that Transform applies to every element.
        /// </summary>
        private static DTransform3d BuildTransform(string op, Dictionary<string, object> p, DPoint3d defaultCenter)
        {
            switch (op)
            {
                case "move":
                {
                    List<double> t = JsonUtil.ToDoubleList(GetRequired(p, "translation"));
                    // Translation is in millimetres and Z is optional. For example, [10, 5] moves
                    // by 10 mm in X, 5 mm in Y and 0 in Z, each converted to UOR.
                    double z = t.Count > 2 ? t[2] : 0;
                    return DTransform3d.FromTranslation(Units.MmToUor(t[0]), Units.MmToUor(t[1]), Units.MmToUor(z));
                }
                case "rotate":
                {
                    DPoint3d center = JsonUtil.Has(p, "center") ? JsonUtil.GetPoint(p, "center") : defaultCenter;
                    // By default the rotation turns about the Z axis through the model centre. An
                    // angle_deg of 0, which is the default, gives no rotation.
                    DVector3d axis = JsonUtil.Has(p, "axis") ? JsonUtil.GetVector(p, "axis") : new DVector3d(0, 0, 1);
                    double deg = JsonUtil.GetDouble(p, "angle_deg", 0);
                    return DTransform3d.FromRotationAroundLine(center, axis, Angle.FromDegrees(deg));
                }
                case "scale":
                {
                    DPoint3d center = JsonUtil.Has(p, "center") ? JsonUtil.GetPoint(p, "center") : defaultCenter;
                    object scale;
                    p.TryGetValue("scale", out scale);
                    // scale is a uniform number or a [sx, sy, sz] list; the JSON
                    // reader may hand back any numeric list type, so convert
                    // through JsonUtil rather than casting to List<double>.
                    List<double> factors = null;
                    // A plain number fails the list conversion, and that failure is swallowed so
                    // the uniform branch below handles it.
                    try { factors = JsonUtil.ToDoubleList(scale); } catch { }
                    double sx, sy, sz;
                    if (factors != null && factors.Count >= 2)
                    {
                        sx = factors[0]; sy = factors[1];
                        // A two-value list copies X into Z, so [2, 3] scales by (2, 3, 2).
                        sz = factors.Count > 2 ? factors[2] : sx;
                    }
                    else
                    {
                        // A single number scales uniformly. For example, 1.5 becomes (1.5, 1.5,
                        // 1.5), and a missing scale becomes 1.
                        double uniform = JsonUtil.GetDouble(p, "scale", 1);
                        sx = sy = sz = uniform;
                    }
                    // Zero and negative factors are rejected, which also rules out mirroring by a
                    // negative scale.
                    if (sx <= 0 || sy <= 0 || sz <= 0)
                        throw new McpException("E_INVALID_ARGUMENT", "scale factors must be > 0");
                    // The centre is the fixed point, so geometry grows or shrinks about it and the
                    // centre itself stays where it is.
                    return DTransform3d.FromMatrixAndFixedPoint(DMatrix3d.Scale(sx, sy, sz), center);
                }
                default:
                    // The message lists the three accepted ops so the caller can correct the
                    // request.
                    throw new McpException("E_INVALID_ARGUMENT", "unsupported model op: " + op + " (move/rotate/scale)");
            }
        }

        private static object GetRequired(Dictionary<string, object> p, string key)
        {
            object v;
            // A key that is present but holds null counts as missing, like a key that is absent.
            if (!p.TryGetValue(key, out v) || v == null)
                throw new McpException("E_INVALID_ARGUMENT", "missing parameter: " + key);
            return v;
        }
    }
}
