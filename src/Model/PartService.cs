/*
 * Keeps a library of reusable parts in a process-wide dictionary that is lazily filled from a JSON
 * file in the add-in data directory and rewritten after each change, and builds either plain
 * orphan cells or parametric cell definitions from drawing elements. Every public entry point
 * calls EnsureLoaded first. Public entry points then resolve a part through Find and return
 * envelopes, and they bump the shared state version after changing the design. Parametric parts
 * tie each registry entry to a component-definition model, its definition element and named
 * parameter sets. Edits to those sets go through EnsureParameterSet, which switches the active
 * model and restores it afterwards. Placed parametric instances are recorded inside their part
 * entry, so later set edits can find, rescale and invalidate them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using MstMcp.Bridge;
using MstMcp.Config;
using MstMcp.Logging;

namespace MstMcp.Model
{
    /// <summary>
    /// Part library. cell mode remains the lightweight baseline (orphan cell copy).
    /// parametric mode creates a real DgnComponentDefinition and real
    /// ParametricCellDefinitionElement, then places ParametricCellElement instances.
    /// </summary>
    public static class PartService
    {
        /// <summary>
        /// Registry of every known part, keyed by its partId with exact (ordinal) comparison. Each
        /// value is the JSON-shaped entry that Save writes out verbatim, so any key stored in an
        /// entry is persisted as-is.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> s_parts =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        /// <summary>
        /// Becomes true on the first EnsureLoaded call, before the file is read, so the file is
        /// read at most once per process even when that read throws.
        /// </summary>
        private static bool s_loaded;

        /// <summary>
        /// Full path of the registry file, parts.json under AddinConfig.DataDir, computed on each
        /// access.
        /// </summary>
        private static string RegistryPath
        {
            get { return Path.Combine(AddinConfig.DataDir, "parts.json"); }
        }

        /// <summary>
        /// Lazily fills s_parts from the registry file on first use. A missing file leaves the
        /// registry empty. Top-level values that are not JSON objects are skipped, and read or
        /// parse errors are logged rather than thrown, so callers always continue with whatever was
        /// loaded.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (s_loaded) return;
            s_loaded = true;

            try
            {
                if (!File.Exists(RegistryPath)) return;

                foreach (KeyValuePair<string, object> kv in JsonUtil.DeserializeObject(
                             File.ReadAllText(RegistryPath, Encoding.UTF8)))
                {
                    var part = kv.Value as Dictionary<string, object>;
                    if (part != null)
                    {
                        // An entry from the file replaces any entry with the same key that is
                        // already in memory.
                        s_parts[kv.Key] = part;
                    }
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("load parts registry failed", ex);
            }
        }

        /// <summary>
        /// Writes the whole in-memory registry to disk, creating the data directory first. Failures
        /// are only logged. The in-memory state then keeps the change even though the file does
        /// not.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(AddinConfig.DataDir);
                // The encoding is UTF-8 without a byte-order mark.
                File.WriteAllText(
                    RegistryPath,
                    JsonUtil.Serialize(s_parts),
                    new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                AddinLog.Error("save parts registry failed", ex);
            }
        }

        /// <summary>
        /// Creates a part from drawing elements. A name is required. The mode defaults to "cell"
        /// and is compared case-insensitively. "parametric" is handed to DefineParametric. Any
        /// other mode value takes the cell path below and is stored lower-cased in the entry.
        /// </summary>
        public static Dictionary<string, object> Define(Dictionary<string, object> p)
        {
            EnsureLoaded();

            string name = JsonUtil.GetString(p, "name", "");
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new McpException("E_INVALID_ARGUMENT",
                    "part name is required");
            }

            string mode = JsonUtil.GetString(p, "mode", "cell").ToLowerInvariant();
            if (mode == "parametric")
            {
                return DefineParametric(p, name);
            }

            // Backward-compatible lightweight baseline: one element becomes an
            // orphan cell and every instance is copied at origin + transform.
            var activeModel = SessionService.GetActiveModel();
            // When source.elementIds is empty or absent, every element returned by the active
            // model's GetElements becomes part of the cell.
            var sourceElements = new List<Element>();
            var sourceIds = JsonUtil.GetStringList(
                JsonUtil.GetDict(p, "source"), "elementIds");
            if (sourceIds.Count > 0)
            {
                foreach (string id in sourceIds)
                {
                    // Each listed id is resolved through ElementUtil.GetElement. The list keeps
                    // the order of the ids and keeps any duplicates.
                    sourceElements.Add(ElementUtil.GetElement(id));
                }
            }
            else
            {
                foreach (Element e in activeModel.GetElements())
                {
                    sourceElements.Add(e);
                }
            }
            // Only reachable with an empty list when no ids were given and the active model
            // returned no elements.
            if (sourceElements.Count == 0)
            {
                throw new McpException("E_INVALID_ARGUMENT",
                    "part source has no elements");
            }

            // The orphan cell is built from the gathered elements and added to the active model.
            // Its element id becomes the part's "elementId", which is the element that
            // InstantiateElement copies and that Delete removes in cell mode.
            var cell = CellHeaderElement.CreateOrphanCellElement(
                activeModel, name, sourceElements);
            if (cell == null)
            {
                throw new McpException("E_INTERNAL",
                    "CreateOrphanCellElement returned null");
            }
            cell.AddToModel();

            // The source ids are recorded so that InstantiateElements can copy each source element
            // on its own instead of the cell.
            var ids = new List<string>();
            foreach (Element e in sourceElements)
            {
                ids.Add(e.ElementId.ToString());
            }

            // The id is "part." followed by the first 8 hex digits of a new GUID, for example
            // "part.3f9a0c1e".
            string partId = "part." + Guid.NewGuid().ToString("N").Substring(0, 8);

            var entry = new Dictionary<string, object>();
            entry["partId"] = partId;
            entry["name"] = name;
            entry["mode"] = mode;
            entry["elementId"] = cell.ElementId.ToString();
            entry["sourceElementIds"] = ids;
            entry["description"] = JsonUtil.GetString(p, "description", "");
            entry["metadata"] = JsonUtil.GetDict(p, "metadata");
            // In cell mode, parameters are stored as given and are never applied to geometry.
            // SetParams only overwrites this map.
            entry["parameters"] = JsonUtil.GetDict(p, "parameters");
            entry["createdAt"] = DateTime.Now.ToString("o");
            s_parts[partId] = entry;
            // The entry is saved before the state version is bumped and the envelope is built, so
            // a caller that sees success finds the part in List.
            Save();
            Envelope.BumpStateVersion();

            var data = new Dictionary<string, object>();
            data["partId"] = partId;
            data["name"] = name;
            data["mode"] = mode;
            data["elementId"] = cell.ElementId.ToString();
            data["parameterDefinitions"] = entry["parameters"];
            return Envelope.Ok(data);
        }

        /// <summary>
        /// Removes a part and, depending on its mode, its design elements. The caller must pass
        /// confirm=true. The registry entry is removed and saved even when some element deletions
        /// fail. Those failures are reported in "failed" and "definitionDeleted" instead of being
        /// thrown.
        /// </summary>
        public static Dictionary<string, object> Delete(Dictionary<string, object> p)
        {
            EnsureLoaded();
            if (!JsonUtil.GetBool(p, "confirm", false))
            {
                throw new McpException("E_PERMISSION_DENIED",
                    "part.delete requires confirm=true");
            }

            string partId = JsonUtil.GetString(p, "partId", "");
            // Find throws E_PART_NOT_FOUND before anything is deleted when the id is unknown.
            var part = Find(partId);
            // deleteInstances defaults to true and is only consulted for parametric parts. In cell
            // mode only the cell element is deleted, and the copies placed by
            // InstantiateElement(s) are left in place.
            bool deleteInstances = JsonUtil.GetBool(p, "deleteInstances", true);
            string mode = JsonUtil.GetString(part, "mode", "cell");
            var deleted = new List<object>();
            var failed = new List<object>();
            bool deletedDefinition = false;

            if (mode == "parametric")
            {
                if (deleteInstances)
                {
                    // Only instances recorded in the part entry are visited. Each id that fails,
                    // whether by a false result or by an exception, goes into "failed" and the
                    // loop goes on.
                    foreach (Dictionary<string, object> inst in Instances(part))
                    {
                        string id = JsonUtil.GetString(inst, "elementId", "");
                        try
                        {
                            if (ElementUtil.DeleteElement(ElementUtil.GetElement(id)))
                            {
                                deleted.Add(id);
                            }
                            else
                            {
                                failed.Add(id);
                            }
                        }
                        catch (Exception ex)
                        {
                            failed.Add(id);
                            AddinLog.Warn("part.delete instance " + id + ": " + ex.Message);
                        }
                    }
                }

                string definitionName = JsonUtil.GetString(part, "definitionName", "");
                try
                {
                    // Runs whether or not the instances were deleted above. deletedDefinition is
                    // true only on StatusInt.Success. A non-success status or an exception is
                    // logged and leaves it false.
                    StatusInt st = ParametricCellDefinitionElement
                        .DeleteDefinitionAndCells(
                            definitionName, SessionService.GetActiveFile());
                    deletedDefinition = st == StatusInt.Success;
                    if (!deletedDefinition)
                    {
                        AddinLog.Warn("DeleteDefinitionAndCells: " + st.ToString());
                    }
                }
                catch (Exception ex)
                {
                    AddinLog.Warn("DeleteDefinitionAndCells: " + ex.Message);
                }
            }
            else
            {
                try
                {
                    // The cell-mode part's single cell element. A lookup failure lands in the
                    // catch below, which reports the stored id as failed.
                    var element = ElementUtil.GetElement(
                        JsonUtil.GetString(part, "elementId", ""));
                    if (ElementUtil.DeleteElement(element))
                    {
                        deleted.Add(element.ElementId.ToString());
                    }
                    else
                    {
                        failed.Add(element.ElementId.ToString());
                    }
                }
                catch (Exception ex)
                {
                    failed.Add(JsonUtil.GetString(part, "elementId", ""));
                    AddinLog.Warn("part.delete cell: " + ex.Message);
                }
            }

            // Removing the entry happens unconditionally after the deletion attempts, so a retry
            // of part.delete on the same id throws E_PART_NOT_FOUND.
            s_parts.Remove(partId);
            Save();
            Envelope.BumpStateVersion();
            var data = new Dictionary<string, object>();
            data["partId"] = partId;
            data["mode"] = mode;
            data["deleted"] = deleted;
            data["failed"] = failed;
            data["definitionDeleted"] = deletedDefinition;
            return Envelope.Ok(data);
        }

        /// <summary>
        /// Asks the platform to delete parametric definitions in the active file that have no
        /// placed cells, and returns how many it removed. The registry is not changed, so parts
        /// whose definitions are removed here keep their entries.
        /// </summary>
        public static Dictionary<string, object> Cleanup(Dictionary<string, object> p)
        {
            EnsureLoaded();
            if (!JsonUtil.GetBool(p, "confirm", false))
            {
                throw new McpException("E_PERMISSION_DENIED",
                    "part.cleanup requires confirm=true");
            }

            uint deleted = ParametricCellDefinitionElement
                .DeleteUnusedDefinitions(SessionService.GetActiveFile());
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "deletedDefinitions", deleted }
            });
        }

        /// <summary>
        /// Returns every registry entry in dictionary enumeration order, together with the count.
        /// The entries are the stored dictionaries themselves, not copies.
        /// </summary>
        public static Dictionary<string, object> List(Dictionary<string, object> p)
        {
            EnsureLoaded();
            var arr = new List<object>();
            foreach (var kv in s_parts)
            {
                arr.Add(kv.Value);
            }
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "items", arr },
                { "total", arr.Count }
            });
        }

        /// <summary>
        /// Places one instance of a part. rotation_deg defaults to 0 and scale defaults to 1.
        /// Parametric parts go through CreateParametricInstance with an optional named set and
        /// optional parameter overrides, and their reply also carries the set that the instance was
        /// recorded with. Cell parts go through InstantiateElement, which copies only the cell
        /// element.
        /// </summary>
        public static Dictionary<string, object> Instantiate(Dictionary<string, object> p)
        {
            EnsureLoaded();
            string partId = JsonUtil.GetString(p, "partId", "");
            var part = Find(partId);
            DPoint3d origin = JsonUtil.GetPoint(p, "origin");
            double rot = JsonUtil.GetDouble(p, "rotation_deg", 0);
            double scale = JsonUtil.GetDouble(p, "scale", 1);

            if (JsonUtil.GetString(part, "mode", "cell") == "parametric")
            {
                // A null set name together with non-empty parameters makes
                // CreateParametricInstance create a fresh "MCP_" set for this placement.
                string selectedSet = JsonUtil.GetString(p, "parameterSet", null);
                var values = ReadParameterValues(JsonUtil.GetDict(p, "parameters"));
                string createdParametric = CreateParametricInstance(
                    part, origin, rot, scale, selectedSet, values);
                return Envelope.Ok(new Dictionary<string, object>
                {
                    { "created", new List<string> { createdParametric } },
                    { "partId", partId },
                    { "instanceId", createdParametric },
                    { "parameterSet", ParameterSetNameForInstance(part, createdParametric) }
                });
            }

            string created = InstantiateElement(partId, origin, rot, scale);
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "created", new List<string> { created } },
                { "partId", partId },
                { "instanceId", created }
            });
        }

        /// <summary>
        /// Places a part and returns every created element id. Parametric parts produce one
        /// ParametricCellElement. Cell parts copy each recorded source element through one shared
        /// transform, so a multi-element part arrives as separate elements rather than as the cell.
        /// </summary>
        public static List<string> InstantiateElements(
            string partId,
            DPoint3d origin,
            double rotationDeg,
            double scale,
            string parameterSet = null,
            Dictionary<string, string> parameterValues = null)
        {
            EnsureLoaded();
            var part = Find(partId);
            if (JsonUtil.GetString(part, "mode", "cell") == "parametric")
            {
                string createdParametric = CreateParametricInstance(
                    part, origin, rotationDeg, scale, parameterSet, parameterValues);
                return new List<string> { createdParametric };
            }

            // This lookup runs before the copy loop, so a missing cell element throws even when
            // every source element could still be copied.
            var src = ElementUtil.GetElement(JsonUtil.GetString(part, "elementId", ""));
            // The factors multiply right to left when applied to a point: first uniform scale,
            // then rotation about the Z axis through (0,0,0), then translation to origin. For
            // example (10,0,0) with scale 2, 90 degrees and origin (100,0,0) becomes (20,0,0),
            // then (0,20,0), then (100,20,0). The copies keep their model coordinates before this
            // transform, so the rotation is about the model origin, not about the part.
            var trans = DTransform3d.FromTranslation(origin) *
                        DTransform3d.FromRotationAroundLine(
                            new DPoint3d(0, 0, 0),
                            new DVector3d(0, 0, 1),
                            Angle.FromDegrees(rotationDeg)) *
                        DTransform3d.Scale(scale);

            var model = SessionService.GetActiveModel();
            var results = new List<string>();

            // Multi-element part (e.g. window opening = wall + window): copy
            // each source element individually so the whole set is present.
            var srcIds = JsonUtil.GetStringList(part, "sourceElementIds");
            // Each source is copied separately. A failure is logged and skipped, and copies whose
            // AddToModel does not succeed are not reported, so the result can hold fewer ids than
            // srcIds.
            foreach (string srcIdStr in srcIds)
            {
                try
                {
                    var srcEl = ElementUtil.GetElement(srcIdStr);
                    using (var cc = new ElementCopyContext(model))
                    {
                        var copy = cc.DoCopy(srcEl);
                        copy.ApplyTransform(new TransformInfo(trans));
                        if (copy.AddToModel() == StatusInt.Success)
                        {
                            results.Add(copy.ElementId.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddinLog.Warn("copy part source " + srcIdStr + ": " + ex.Message);
                }
            }

            // Fallback: single-ID parts or copy failures
            if (results.Count == 0)
            {
                // Reached when sourceElementIds is empty or none of its copies was added. In that
                // case the cell element itself is copied with the same transform. A failure here
                // is not caught, and the result can still be empty when AddToModel fails.
                using (var cc = new ElementCopyContext(model))
                {
                    var copy = cc.DoCopy(src);
                    copy.ApplyTransform(new TransformInfo(trans));
                    if (copy.AddToModel() == StatusInt.Success)
                    {
                        results.Add(copy.ElementId.ToString());
                    }
                }
            }

            // The state version is bumped even when nothing was created.
            Envelope.BumpStateVersion();
            return results;
        }

        // Backward-compat single-element accessor
        public static string InstantiateElement(
            string partId, DPoint3d origin, double rotationDeg, double scale)
        {
            // Copies the part's recorded "elementId" (the orphan cell in cell mode) with the same
            // scale, rotate and translate composition as InstantiateElements. Unlike that method
            // it throws E_INTERNAL when AddToModel fails, and it never branches on mode.
            EnsureLoaded();
            var part = Find(partId);
            var src = ElementUtil.GetElement(
                JsonUtil.GetString(part, "elementId", ""));
            var trans = DTransform3d.FromTranslation(origin) *
                        DTransform3d.FromRotationAroundLine(
                            new DPoint3d(0, 0, 0),
                            new DVector3d(0, 0, 1),
                            Angle.FromDegrees(rotationDeg)) *
                        DTransform3d.Scale(scale);

            string createdId;
            using (var cc = new ElementCopyContext(SessionService.GetActiveModel()))
            {
                var copy = cc.DoCopy(src);
                copy.ApplyTransform(new TransformInfo(trans));
                var st = copy.AddToModel();
                if (st != StatusInt.Success)
                {
                    throw new McpException("E_INTERNAL",
                        "part AddToModel failed: " + st.ToString());
                }

                createdId = copy.ElementId.ToString();
            }
            Envelope.BumpStateVersion();
            return createdId;
        }

        /// <summary>
        /// Returns the part's registry entry, extended with live design state. The entry is copied
        /// shallowly first, so keys added here do not enter the registry, but nested lists and maps
        /// are still shared with it. Lookup failures become "definitionError" or "elementError"
        /// values instead of exceptions.
        /// </summary>
        public static Dictionary<string, object> Info(Dictionary<string, object> p)
        {
            EnsureLoaded();
            var part = Find(JsonUtil.GetString(p, "partId", ""));
            var data = new Dictionary<string, object>(part);
            if (JsonUtil.GetString(part, "mode", "cell") == "parametric")
            {
                try
                {
                    var file = SessionService.GetActiveFile();
                    // The definition is looked up by its stored name, not by the stored element
                    // id, so a definition that was deleted through Cleanup reports
                    // definitionExists=false.
                    var definition = ParametricCellDefinitionElement.FindByName(
                        JsonUtil.GetString(part, "definitionName", ""), file);
                    data["definitionExists"] = definition != null;
                    if (definition != null)
                    {
                        data["definitionElementId"] = definition.ElementId.ToString();
                        data["liveParameterSets"] = ParameterSetNames(definition);
                        var liveDefinitions = definition.GetParameterDefinitions();
                        // liveParameterDefinitions is only the count of live parameter
                        // definitions, with 0 when the definition has none.
                        data["liveParameterDefinitions"] = liveDefinitions == null
                            ? 0 : liveDefinitions.GetParameterDefinitions().Count;
                        data["liveParameterValues"] = ReadLiveParameterValues(
                            liveDefinitions, definition.ParameterSets);
                    }
                }
                catch (Exception ex)
                {
                    data["definitionError"] = ex.Message;
                }
                // The instances come from the registry record, not from a scan of the design, so
                // instances deleted outside this class still appear.
                data["instances"] = Instances(part);
                return Envelope.Ok(data);
            }

            try
            {
                var el = ElementUtil.GetElement(
                    JsonUtil.GetString(part, "elementId", ""));
                data["element"] = ElementUtil.Summary(el, true);
            }
            catch (Exception ex)
            {
                data["elementError"] = ex.Message;
            }
            return Envelope.Ok(data);
        }

        /// <summary>
        /// Changes parameter values. A non-empty "parameters" map is required. For parametric parts
        /// the values are merged into one named set (default "Default") through EnsureParameterSet.
        /// Each recorded instance that uses that set is then rescaled if the part has a recipe and
        /// is invalidated. For cell parts the map only replaces the stored metadata and a warning
        /// is returned.
        /// </summary>
        public static Dictionary<string, object> SetParams(Dictionary<string, object> p)
        {
            EnsureLoaded();
            string partId = JsonUtil.GetString(p, "partId", "");
            var part = Find(partId);
            var values = JsonUtil.GetDict(p, "parameters");
            if (values.Count == 0)
            {
                throw new McpException("E_INVALID_ARGUMENT",
                    "parameters is required");
            }

            if (JsonUtil.GetString(part, "mode", "cell") == "parametric")
            {
                string setName = JsonUtil.GetString(p, "parameterSet", "Default");
                if (string.IsNullOrWhiteSpace(setName))
                {
                    setName = "Default";
                }
                // EnsureParameterSet updates the definition, stores the merged values under
                // setName and saves. RecipeFactors below then reads those stored values, so the
                // factors reflect the values just written.
                EnsureParameterSet(part, setName, ReadParameterValues(values));
                int updated = 0;
                double[] factors = RecipeFactors(part, setName, null);
                foreach (Dictionary<string, object> inst in Instances(part))
                {
                    // Instances placed with another set are left untouched and are not counted.
                    if (JsonUtil.GetString(inst, "parameterSet", "") != setName)
                    {
                        continue;
                    }
                    try
                    {
                        var element = ElementUtil.GetElement(
                            JsonUtil.GetString(inst, "elementId", ""));
                        // Elements that are no longer parametric cells are skipped without being
                        // counted. Lookup failures fall into the catch below and are only logged.
                        var cell = element as ParametricCellElement;
                        if (cell == null)
                        {
                            continue;
                        }
                        if (factors != null)
                        {
                            // Instances keep the recipe scale already applied to them. Only the
                            // ratio between the new and the old factors is applied, so repeated
                            // edits do not compound. For example a previous x factor of 2 and a
                            // new one of 3 gives sx = 1.5. A missing record, or a stored component
                            // at or below 1e-12, makes that axis ratio 1.
                            double[] prev = ParseScale(
                                inst.ContainsKey("recipeScale") ? inst["recipeScale"] : null)
                                ?? new[] { 1.0, 1.0, 1.0 };
                            double sx = prev[0] > 1e-12 ? factors[0] / prev[0] : 1.0;
                            double sy = prev[1] > 1e-12 ? factors[1] / prev[1] : 1.0;
                            double sz = prev[2] > 1e-12 ? factors[2] / prev[2] : 1.0;
                            // When all three ratios are within 1e-9 of 1, no transform is applied,
                            // but the recorded factors and bounding box are still refreshed.
                            if (Math.Abs(sx - 1.0) > 1e-9 || Math.Abs(sy - 1.0) > 1e-9 ||
                                Math.Abs(sz - 1.0) > 1e-9)
                            {
                                // The scale pivots about the instance's recorded origin, which is
                                // converted through Units.PointFromMm. The scale runs along the
                                // global axes.
                                var fixOrigin = Units.PointFromMm(
                                    JsonUtil.ToDoubleList(inst["origin"]).ToArray());
                                var matrix = DMatrix3d.Scale(sx, sy, sz);
                                cell.ApplyTransform(new TransformInfo(
                                    DTransform3d.FromMatrixAndFixedPoint(matrix, fixOrigin)));
                                cell.ReplaceInModel(cell);
                            }
                            inst["recipeScale"] = factors;
                            inst["bbox"] = ComputeInstanceBbox(
                                part,
                                Units.PointFromMm(
                                    JsonUtil.ToDoubleList(inst["origin"]).ToArray()),
                                JsonUtil.GetDouble(inst, "rotation_deg", 0),
                                JsonUtil.GetDouble(inst, "scale", 1),
                                factors);
                        }
                        // The element is invalidated whether or not a recipe exists, and updated
                        // counts every instance that reaches this line.
                        element.Invalidate();
                        updated++;
                    }
                    catch (Exception ex)
                    {
                        AddinLog.Warn(
                            "invalidate parametric instance: " + ex.Message);
                    }
                }
                // The refreshed recipeScale and bbox records are saved, so a later edit after a
                // restart works from the factors applied last.
                Save();
                Envelope.BumpStateVersion();
                return Envelope.Ok(new Dictionary<string, object>
                {
                    { "partId", partId },
                    { "parameterSet", setName },
                    { "parameters", values },
                    { "updatedInstances", updated }
                });
            }

            // Cell-mode parameters replace the stored map wholesale, with no merge, and the state
            // version is not bumped because the design does not change.
            part["parameters"] = values;
            Save();
            var warnings = new List<string>();
            warnings.Add("PART_PARAMETRIC_UNSUPPORTED: cell-mode parameters are metadata only");
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "partId", partId },
                { "parameters", values }
            }, warnings, null, null);
        }

        /// <summary>
        /// One parameter as this class understands it, built from a request by ParseParameterSpecs
        /// or read back from the registry by ParameterSpecsFromRegistry. Label is the name that
        /// values are keyed by. AccessString starts equal to the key and is replaced with the
        /// platform's access string once AddParameterDefinitions has run. IsString selects which of
        /// the two defaults is meaningful. NumericDefault is in request units: millimetres for
        /// distances and degrees for angles.
        /// </summary>
        private sealed class ParameterSpec
        {
            public string Label;
            public string AccessString;
            public ParameterType Type;
            public double NumericDefault;
            public string StringDefault;
            public bool IsString;
            public bool Hidden;

            public bool IsNumeric { get { return !IsString; } }
        }

        /// <summary>
        /// Builds a parametric part from source elements. It unions the sources' range, creates a
        /// uniquely named component-definition model in the active file, adds parameter
        /// definitions, creates every parameter set (always including "Default"), and builds the
        /// definition element. It then copies the source graphics into the cell model named after
        /// the definition and records the part. The registry entry is written only after every step
        /// has succeeded.
        /// </summary>
        private static Dictionary<string, object> DefineParametric(
            Dictionary<string, object> p, string name)
        {
            var file = SessionService.GetActiveFile();
            var activeModel = SessionService.GetActiveModel();
            var sourceIds = JsonUtil.GetStringList(
                JsonUtil.GetDict(p, "source"), "elementIds");
            var sourceElements = new List<Element>();
            foreach (string id in sourceIds)
            {
                sourceElements.Add(ElementUtil.GetElement(id));
            }
            // Unlike cell mode, parametric mode never falls back to all elements of the active
            // model, so element ids are required.
            if (sourceElements.Count == 0)
            {
                throw new McpException("E_INVALID_ARGUMENT",
                    "parametric part source has no elements");
            }

            AddinLog.Info("part.define.parametric start " + name);
            // The source range is captured before anything is copied. It becomes "sourceBbox" and
            // supplies the default recipe base dimensions and origin.
            DRange3d sourceRange = UnionRange(sourceElements);
            AddinLog.Info("part.define.parametric range done");
            string definitionName = UniqueDefinitionName(file, name);
            AddinLog.Info("part.define.parametric name " + definitionName);
            DgnModelStatus modelStatus;
            // The new model takes its dimensionality from the active model, so a 3D active model
            // yields a 3D definition.
            var definitionModel = file.CreateNewModel(
                out modelStatus,
                definitionName,
                DgnModelType.DgnComponentDefinition,
                activeModel.Is3d,
                null);
            AddinLog.Info("part.define.parametric model " + modelStatus.ToString());
            if (definitionModel == null || modelStatus != DgnModelStatus.Success)
            {
                throw new McpException("E_INTERNAL",
                    "CreateNewModel(DgnComponentDefinition) failed: " +
                    modelStatus.ToString());
            }

            var componentHandler = DgnComponentDefinitionHandler.GetForModel(definitionModel);
            var definitionHandler = componentHandler == null ? null
                : componentHandler.DefinitionModelHandler;
            if (definitionHandler == null)
            {
                throw new McpException("E_INTERNAL",
                    "component definition handler is not available");
            }
            AddinLog.Info("part.define.parametric handler");

            // Define input parameters.
            var specs = ParseParameterSpecs(JsonUtil.GetDict(p, "parameters"));
            // Parameter definitions must exist before any set is created, because
            // ApplyParameterValues writes set values by label through these definitions. This call
            // also fills each spec's AccessString.
            AddParameterDefinitions(componentHandler, specs);
            AddinLog.Info("part.define.parametric parameters " + specs.Count.ToString());

            // Either key is accepted. The snake_case form is read only when "parameterSets" is
            // absent or empty.
            var requestedSets = JsonUtil.GetDict(p, "parameterSets");
            if (requestedSets.Count == 0)
            {
                requestedSets = JsonUtil.GetDict(p, "parameter_sets");
            }
            var setValues = ParseParameterSets(requestedSets, specs);
            // A "Default" set is always created, filled with each spec's default, unless the
            // request supplied its own "Default". CreateParametricInstance and SetParams fall back
            // to that name.
            if (!setValues.ContainsKey("Default"))
            {
                setValues["Default"] = DefaultParameterValues(specs);
            }

            // The model info is read once and shared by every set, since ApplyParameterValues
            // derives its unit factor from it.
            var sourceInfo = definitionModel.GetModelInfo();
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in setValues)
            {
                CreateParameterSet(
                    componentHandler,
                    definitionModel,
                    definitionHandler,
                    sourceInfo,
                    specs,
                    kv.Key,
                    kv.Value);
                AddinLog.Info("part.define.parametric set " + kv.Key);
            }

            // Create ParametricCellDefinitionElement from the definition metadata.
            AddinLog.Info("part.define.parametric create definition");
            // The definition element is created after the parameters and sets have been populated
            // on the definition model, and it is then located by name to confirm that it exists.
            ParameterStatus pst = definitionHandler.CreateCellDefinition(file);
            AddinLog.Info("part.define.parametric create status " + pst.ToString());
            if (pst != ParameterStatus.Success)
            {
                throw new McpException("E_INTERNAL",
                    "CreateCellDefinition failed: " + pst.ToString());
            }
            var definition = ParametricCellDefinitionElement.FindByName(
                definitionName, file);
            AddinLog.Info("part.define.parametric find " +
                (definition == null ? "null" : definition.ElementId.ToString()));
            if (definition == null)
            {
                throw new McpException("E_INTERNAL",
                    "parametric cell definition not found after creation: " + definitionName);
            }

            // Copy source graphics into the definition model that the cell owns.
            string cellModelName = "DgnComponentCell_" + definitionName;
            // The cell model name is fixed as "DgnComponentCell_" plus the definition name. When
            // no such model can be found or loaded, no graphics are copied and the part is still
            // recorded.
            var cellModel = FindModelByName(file, cellModelName);
            AddinLog.Info("part.define.parametric cell model " + (cellModel == null ? "null" : cellModel.ModelName));
            if (cellModel != null)
            {
                CopyElementsToModel(cellModel, sourceElements);
            }
            AddinLog.Info("part.define.parametric copied");

            // Returns null when no recipe was given, in which case no "recipe" key is stored and
            // placements never apply a recipe scale.
            var recipe = NormalizeRecipe(
                JsonUtil.GetDict(p, "recipe"), sourceRange);

            string partId = "part." + Guid.NewGuid().ToString("N").Substring(0, 8);
            var entry = new Dictionary<string, object>();
            entry["partId"] = partId;
            entry["name"] = name;
            entry["mode"] = "parametric";
            entry["definitionName"] = definitionName;
            entry["definitionElementId"] = definition.ElementId.ToString();
            entry["sourceModel"] = definitionModel.ModelName;
            entry["cellModel"] = cellModelName;
            // The requested source ids are stored verbatim, which InstantiateElements never reads
            // for parametric parts.
            entry["sourceElementIds"] = sourceIds;
            entry["description"] = JsonUtil.GetString(p, "description", "");
            entry["metadata"] = JsonUtil.GetDict(p, "metadata");
            entry["parameters"] = SerializeParameterSpecs(specs);
            entry["parameterSets"] = SetNames(setValues.Keys);
            entry["parameterValues"] = SerializeParameterSets(setValues);
            entry["sourceBbox"] = JsonUtil.RangeToArray(sourceRange);
            if (recipe != null)
            {
                entry["recipe"] = recipe;
            }
            // The instances list starts empty. CreateParametricInstance appends a record to it for
            // each placement.
            entry["instances"] = new List<object>();
            entry["createdAt"] = DateTime.Now.ToString("o");
            s_parts[partId] = entry;
            Save();

            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "partId", partId },
                { "name", name },
                { "mode", "parametric" },
                { "definitionName", definitionName },
                { "definitionElementId", definition.ElementId.ToString() },
                { "sourceModel", definitionModel.ModelName },
                { "cellModel", cellModelName },
                { "parameterDefinitions", entry["parameters"] },
                { "parameterSets", entry["parameterSets"] },
                { "recipe", recipe }
            });
        }

        /// <summary>
        /// Places one ParametricCellElement of the part's definition and records it. With parameter
        /// values supplied, the named set (or a new "MCP_" plus 6 hex digits set) is first created
        /// or updated through EnsureParameterSet. Otherwise the named set, or "Default", must
        /// already exist. After the cell is added, rotation, uniform scale and recipe scale are
        /// each applied about the placement origin, in that order.
        /// </summary>
        private static string CreateParametricInstance(
            Dictionary<string, object> part,
            DPoint3d originUor,
            double rotationDeg,
            double scale,
            string parameterSet,
            Dictionary<string, string> values)
        {
            var file = SessionService.GetActiveFile();
            var activeModel = SessionService.GetActiveModel();
            string definitionName = JsonUtil.GetString(part, "definitionName", "");
            string setName = parameterSet;
            // Every placement that passes values without a set name creates a new set in the
            // definition and in the registry, instead of reusing an existing one.
            if (values != null && values.Count > 0)
            {
                if (string.IsNullOrWhiteSpace(setName))
                {
                    setName = "MCP_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                }
                EnsureParameterSet(part, setName, values);
            }
            if (string.IsNullOrWhiteSpace(setName))
            {
                setName = "Default";
            }

            var definition = ParametricCellDefinitionElement.FindByName(definitionName, file);
            if (definition == null)
            {
                throw new McpException("E_PART_DEFINITION_NOT_FOUND",
                    "parametric cell definition not found: " + definitionName);
            }
            // The set is checked on the definition element, so a set created through
            // EnsureParameterSet only counts once it is visible there.
            if (!ParameterSetExists(definition, setName))
            {
                throw new McpException("E_PARAMETER_SET_NOT_FOUND",
                    "parameter set not found: " + setName);
            }

            var instance = ParametricCellElement.Create(definition, setName, activeModel);
            if (instance == null)
            {
                throw new McpException("E_INTERNAL",
                    "ParametricCellElement.Create returned null");
            }

            // The origin is set before the cell is added, and the transforms below are applied to
            // the element that is already in the model.
            instance.Origin = originUor;
            StatusInt st = instance.AddToModel();
            if (st != StatusInt.Success)
            {
                throw new McpException("E_INTERNAL",
                    "parametric cell AddToModel failed: " + st.ToString());
            }

            // Rotation is about the vertical axis through the origin and is skipped when it is
            // within 1e-9 of zero.
            if (Math.Abs(rotationDeg) > 1e-9)
            {
                var rot = DTransform3d.FromRotationAroundLine(
                    originUor,
                    new DVector3d(0, 0, 1),
                    Angle.FromDegrees(rotationDeg));
                instance.ApplyTransform(new TransformInfo(rot));
            }

            // The uniform scale keeps the origin fixed and is skipped when it is within 1e-9 of 1.
            if (Math.Abs(scale - 1.0) > 1e-9)
            {
                var sc = DTransform3d.FromUniformScaleAndFixedPoint(originUor, scale);
                instance.ApplyTransform(new TransformInfo(sc));
            }

            // The returned factors are stored on the record so that SetParams can later apply only
            // the change from them. The value is null when the part has no recipe.
            double[] recipeScale = ApplyRecipeScale(
                instance, part, setName, originUor);
            // The rotation, scale and recipe scale above change the placed element only in memory;
            // this writes them to the model.
            instance.ReplaceInModel(instance);

            try
            {
                // Presentation validation is only logged. A failure does not stop the placement
                // from being recorded.
                var presentation = instance.ValidatePresentationWithStatus();
                AddinLog.Info("parametric presentation=" + presentation.ToString());
            }
            catch (Exception ex)
            {
                AddinLog.Warn("parametric presentation: " + ex.Message);
            }

            string instanceId = instance.ElementId.ToString();
            var record = new Dictionary<string, object>();
            record["instanceId"] = instanceId;
            record["elementId"] = instanceId;
            record["origin"] = JsonUtil.PointToArray(originUor);
            record["rotation_deg"] = rotationDeg;
            record["scale"] = scale;
            record["parameterSet"] = setName;
            record["metadata"] = JsonUtil.GetDict(part, "metadata");
            record["recipeScale"] = recipeScale;
            record["bbox"] = ComputeInstanceBbox(part, originUor, rotationDeg, scale, recipeScale);
            record["createdAt"] = DateTime.Now.ToString("o");
            // Instances returns the list stored in the part entry, so appending here and then
            // saving persists the record.
            Instances(part).Add(record);
            Save();
            Envelope.BumpStateVersion();
            return instanceId;
        }

        /// <summary>
        /// Validates and completes a scale recipe. Only kind "scale" is accepted, and "params" must
        /// map at least one of x, y, z to a parameter label. A missing base for an axis falls back
        /// to the source range extent on that axis, or to 1.0 when that extent is at most 1e-9. A
        /// non-positive base also becomes 1.0. For example params {x:"Width"} with a 500-wide
        /// source gives base {x:500}.
        /// </summary>
        private static Dictionary<string, object> NormalizeRecipe(
            Dictionary<string, object> input, DRange3d sourceRange)
        {
            if (input == null || input.Count == 0) return null;
            string kind = JsonUtil.GetString(input, "kind", "scale").ToLowerInvariant();
            if (kind != "scale")
            {
                throw new McpException("E_INVALID_ARGUMENT",
                    "only recipe.kind=scale is supported");
            }
            var pm = JsonUtil.GetDict(input, "params");
            if (pm.Count == 0)
            {
                throw new McpException("E_INVALID_ARGUMENT",
                    "recipe.params is required");
            }
            var baseDims = JsonUtil.GetDict(input, "base");
            // The extents come from the array form of the range, so they are in the same units as
            // the stored "sourceBbox".
            double[] lo = JsonUtil.PointToArray(sourceRange.Low);
            double[] hi = JsonUtil.PointToArray(sourceRange.High);
            double[] inferred = new[]
            {
                Math.Abs(hi[0] - lo[0]), Math.Abs(hi[1] - lo[1]), Math.Abs(hi[2] - lo[2])
            };
            string[] axes = { "x", "y", "z" };
            var keptParams = new Dictionary<string, object>();
            var keptBase = new Dictionary<string, object>();
            for (int i = 0; i < 3; i++)
            {
                string label = JsonUtil.GetString(pm, axes[i], null);
                if (string.IsNullOrWhiteSpace(label)) continue;
                keptParams[axes[i]] = label;
                double baseValue = JsonUtil.GetDouble(baseDims, axes[i],
                    inferred[i] > 1e-9 ? inferred[i] : 1.0);
                if (baseValue <= 0) baseValue = 1.0;
                keptBase[axes[i]] = baseValue;
            }
            if (keptParams.Count == 0)
            {
                throw new McpException("E_INVALID_ARGUMENT",
                    "recipe.params must name at least one axis (x/y/z)");
            }

            // The recipe origin takes up to three numbers from the request and pads any missing
            // components with 0. Without one, the low corner of the source range is used.
            double[] origin;
            object originRaw;
            if (input.TryGetValue("origin", out originRaw) && originRaw != null)
            {
                var ov = JsonUtil.ToDoubleList(originRaw);
                origin = new[]
                {
                    ov.Count > 0 ? ov[0] : 0.0,
                    ov.Count > 1 ? ov[1] : 0.0,
                    ov.Count > 2 ? ov[2] : 0.0
                };
            }
            else
            {
                origin = new[] { lo[0], lo[1], lo[2] };
            }

            var recipe = new Dictionary<string, object>();
            recipe["kind"] = "scale";
            recipe["params"] = keptParams;
            recipe["base"] = keptBase;
            recipe["origin"] = origin;
            return recipe;
        }

        /// <summary>
        /// Computes per-axis scale factors as the current parameter value divided by the recipe
        /// base. Values come from the given map or, when null, from the set's stored registry
        /// values. Axes that are unmapped, or that have a non-positive base or value, keep factor
        /// 1. The result is null when there is no recipe or no axis produced a factor. For example
        /// base x 500 and Width "1000" gives [2, 1, 1].
        /// </summary>
        private static double[] RecipeFactors(
            Dictionary<string, object> part, string setName,
            Dictionary<string, string> values)
        {
            var recipe = JsonUtil.GetDict(part, "recipe");
            if (recipe.Count == 0) return null;
            var pm = JsonUtil.GetDict(recipe, "params");
            var baseDims = JsonUtil.GetDict(recipe, "base");
            // The cast to object lets either a string map or an object map go to ParameterValue,
            // which handles both shapes.
            var live = values ?? (object)JsonUtil.GetDict(
                JsonUtil.GetDict(part, "parameterValues"), setName);
            string[] axes = { "x", "y", "z" };
            double[] factors = { 1.0, 1.0, 1.0 };
            bool any = false;
            for (int i = 0; i < 3; i++)
            {
                string label = JsonUtil.GetString(pm, axes[i], null);
                if (string.IsNullOrWhiteSpace(label)) continue;
                double baseValue = JsonUtil.GetDouble(baseDims, axes[i], 0);
                double liveValue = ParameterValue(live, label);
                if (baseValue <= 0 || liveValue <= 0) continue;
                factors[i] = liveValue / baseValue;
                any = true;
            }
            return any ? factors : null;
        }

        /// <summary>
        /// Reads one parameter as a number from either a string map (parsed with the invariant
        /// culture, so "1.5" and not "1,5") or an object map. A missing label, an unparseable value
        /// or any other map shape gives 0, which RecipeFactors treats as "leave this axis at 1".
        /// </summary>
        private static double ParameterValue(object values, string label)
        {
            var strMap = values as Dictionary<string, string>;
            if (strMap != null)
            {
                string raw;
                if (!strMap.TryGetValue(label, out raw)) return 0;
                double parsed;
                return double.TryParse(raw,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed)
                    ? parsed : 0;
            }
            var objMap = values as Dictionary<string, object>;
            if (objMap != null)
            {
                object raw;
                if (!objMap.TryGetValue(label, out raw)) return 0;
                try
                {
                    return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                }
                catch { return 0; }
            }
            return 0;
        }

        // After placing an instance, reshape the placed cell graphics through
        // its own transform while keeping the schema parameters at base values.
        private static double[] ApplyRecipeScale(
            ParametricCellElement instance,
            Dictionary<string, object> part,
            string setName,
            DPoint3d originUor)
        {
            // Factors come from the registry values of setName, so EnsureParameterSet must already
            // have stored any new values. Factors within 1e-9 of 1 on every axis are returned
            // without a transform.
            double[] factors = RecipeFactors(part, setName, null);
            if (factors == null) return null;
            if (Math.Abs(factors[0] - 1.0) < 1e-9 &&
                Math.Abs(factors[1] - 1.0) < 1e-9 &&
                Math.Abs(factors[2] - 1.0) < 1e-9)
            {
                return factors;
            }
            // The scale runs along the global axes and pivots about the placement origin, after
            // any rotation that CreateParametricInstance already applied.
            var matrix = DMatrix3d.Scale(factors[0], factors[1], factors[2]);
            instance.ApplyTransform(new TransformInfo(
                DTransform3d.FromMatrixAndFixedPoint(matrix, originUor)));
            return factors;
        }

        /// <summary>
        /// Turns a stored recipeScale, whether a double array after placement or a JSON list after
        /// reload, into three numbers. Null, or fewer than three numbers, gives null, and SetParams
        /// then treats the old scale as [1,1,1].
        /// </summary>
        private static double[] ParseScale(object raw)
        {
            if (raw == null) return null;
            var list = FlattenNumbers(raw);
            if (list.Count < 3) return null;
            return new[] { list[0], list[1], list[2] };
        }

        /// <summary>
        /// Estimates an instance's axis-aligned box from the part's "sourceBbox". Each of the 8
        /// corners is scaled per axis by the recipe factors, rotated about Z through (0,0,0),
        /// scaled uniformly, then offset by the origin, and the min and max of the results are
        /// kept. For example source [0,0,0, 10,20,5] at 90 degrees, scale 1, origin (100,0,0) gives
        /// min (80,0,0) and max (100,10,5). A missing or short box, or any exception, yields null.
        /// </summary>
        private static object ComputeInstanceBbox(
            Dictionary<string, object> part, DPoint3d originUor,
            double rotationDeg, double scale, double[] recipeScale)
        {
            try
            {
                object raw;
                if (!part.TryGetValue("sourceBbox", out raw) || raw == null)
                {
                    return null;
                }
                var b = FlattenNumbers(raw);
                if (b.Count < 6) return null;
                // The origin is taken in the same array form as the one stored on the instance
                // record.
                double[] o = JsonUtil.PointToArray(originUor);
                double theta = rotationDeg * Math.PI / 180.0;
                double cos = Math.Cos(theta), sin = Math.Sin(theta);
                double minX = double.MaxValue, minY = double.MaxValue,
                       minZ = double.MaxValue, maxX = double.MinValue,
                       maxY = double.MinValue, maxZ = double.MinValue;
                double rsx = recipeScale != null ? recipeScale[0] : 1.0;
                double rsy = recipeScale != null ? recipeScale[1] : 1.0;
                double rsz = recipeScale != null ? recipeScale[2] : 1.0;
                double[] xs = { b[0], b[3] }, ys = { b[1], b[4] }, zs = { b[2], b[5] };
                foreach (double x in xs)
                {
                    foreach (double y in ys)
                    {
                        foreach (double z in zs)
                        {
                            double px = (x * rsx * cos - y * rsy * sin) * scale + o[0];
                            double py = (x * rsx * sin + y * rsy * cos) * scale + o[1];
                            double pz = z * rsz * scale + o[2];
                            if (px < minX) minX = px;
                            if (py < minY) minY = py;
                            if (pz < minZ) minZ = pz;
                            if (px > maxX) maxX = px;
                            if (py > maxY) maxY = py;
                            if (pz > maxZ) maxZ = pz;
                        }
                    }
                }
                return new[]
                {
                    new[] { minX, minY, minZ },
                    new[] { maxX, maxY, maxZ }
                };
            }
            catch
            {
                return null;
            }
        }

        private static List<double> FlattenNumbers(object value)
        {
            var arr = new List<double>();
            if (value == null) return arr;
            var str = value as string;
            if (str != null)
            {
                double d;
                if (double.TryParse(str, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out d))
                {
                    arr.Add(d);
                }
                return arr;
            }
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable != null)
            {
                foreach (object item in enumerable)
                {
                    arr.AddRange(FlattenNumbers(item));
                }
                return arr;
            }
            try
            {
                arr.Add(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
            catch { }
            return arr;
        }

        /// <summary>
        /// Creates or updates one parameter set on a parametric part. The effective values are the
        /// spec defaults, overridden by the set's stored registry values, overridden by the given
        /// values. For example defaults {W:"100", H:"200"}, stored {W:"150"} and given {H:"250"}
        /// give {W:"150", H:"250"}. The values are written through the source model's definition,
        /// pushed to the cell definition, and saved back into the registry. The source model is
        /// made writable and active for the edit, and the previously active model is restored in
        /// the finally block.
        /// </summary>
        private static void EnsureParameterSet(
            Dictionary<string, object> part, string setName,
            Dictionary<string, string> values)
        {
            var file = SessionService.GetActiveFile();
            // The source model is the component-definition model recorded at definition time.
            // Without it nothing can be edited, hence E_PART_DEFINITION_NOT_FOUND.
            string modelName = JsonUtil.GetString(part, "sourceModel", "");
            var model = FindModelByName(file, modelName);
            if (model == null)
            {
                throw new McpException("E_PART_DEFINITION_NOT_FOUND",
                    "part source model not found: " + modelName);
            }
            AddinLog.Info("ensure set source=" + modelName + " readonly=" + model.IsReadOnly);
            if (model.IsReadOnly)
            {
                model.SetReadOnly(false);
            }
            // Temporarily make the source model active while its definition is edited.
            string prevActive = SessionService.GetActiveModel().ModelName;
            // A failure to activate the source model is only logged, and the edit still proceeds.
            try
            {
                ModelService.SetActive(new Dictionary<string, object> { { "model", modelName } });
            }
            catch (Exception ex)
            {
                AddinLog.Warn("activate source model: " + ex.Message);
            }
            try
            {
                var handler = DgnComponentDefinitionHandler.GetForModel(model);
                var definitionHandler = handler == null
                    ? null : handler.DefinitionModelHandler;
                if (definitionHandler == null)
                {
                    throw new McpException("E_INTERNAL",
                        "part source handler is not available");
                }

                // Specs are rebuilt from the registry because the ParameterSpec objects from
                // DefineParametric are not kept. This is why Label, AccessString, type and default
                // are all persisted.
                var specs = ParameterSpecsFromRegistry(part);
                // The set is looked for on the source model's handler first, then on the
                // definition element, and is created on the handler only when neither has it. Set
                // names match exactly, with case significant.
                var set = FindParameterSet(definitionHandler, setName);
                if (set == null)
                {
                    var definition = ParametricCellDefinitionElement.FindByName(
                        JsonUtil.GetString(part, "definitionName", ""), file);
                    set = FindParameterSet(definition, setName);
                }
                if (set == null)
                {
                    set = definitionHandler.CreateParameterSet(setName, "", null);
                }
                if (set == null)
                {
                    throw new McpException("E_INTERNAL",
                        "CreateParameterSet failed: " + setName);
                }

                var effective = DefaultParameterValues(specs);
                var storedSets = JsonUtil.GetDict(part, "parameterValues");
                var stored = JsonUtil.GetDict(storedSets, setName);
                foreach (KeyValuePair<string, object> kv in stored)
                {
                    effective[kv.Key] = Convert.ToString(kv.Value,
                        CultureInfo.InvariantCulture);
                }
                foreach (KeyValuePair<string, string> kv in values)
                {
                    effective[kv.Key] = kv.Value;
                }

                var modelInfo = model.GetModelInfo();
                ApplyParameterValues(
                    handler, model, modelInfo, specs, set, effective);

                // Push the edited parameter definitions into the definition's own
                // cell model (separate from the source model) so the stored cell
                // actually gets re-evaluated against the new values.
                try
                {
                    // The remap table passed is empty, and a non-success status or an exception is
                    // only logged, so the registry below is still updated.
                    var ust = definitionHandler.UpdateCellDefinition(
                        file, new ParametricCellRemapTable());
                    if (ust != UpdateParametricCellDefStatus.Success)
                    {
                        AddinLog.Warn("UpdateCellDefinition: " + ust.ToString());
                    }
                }
                catch (Exception ex)
                {
                    AddinLog.Warn("UpdateCellDefinition failed: " + ex.Message);
                }

                // refresh registry view of set names
                var names = new List<string>();
                // The stored set names are replaced with the handler's current list, so sets
                // created here or by earlier placements show up in the part entry.
                foreach (var ps in definitionHandler.ParameterSets)
                {
                    names.Add(ps.Name);
                }
                part["parameterSets"] = names;
                var setMap = new Dictionary<string, object>();
                foreach (KeyValuePair<string, string> kv in effective)
                {
                    setMap[kv.Key] = kv.Value;
                }
                // storedSets is the map held in the part entry (or a fresh one when none existed).
                // Writing it back under "parameterValues" covers both cases before Save.
                storedSets[setName] = setMap;
                part["parameterValues"] = storedSets;
                Save();
            }
            finally
            {
                // Restore whatever was active before we mutated the definition.
                try
                {
                    ModelService.SetActive(new Dictionary<string, object> { { "model", prevActive } });
                }
                catch (Exception ex)
                {
                    AddinLog.Warn("restore active model: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Adds one parameter definition per spec to the component handler, choosing the typed Add
        /// overload that fits the spec. It then reads the definitions back to learn each
        /// parameter's access string. Nothing happens when there are no specs, and the definitions
        /// must be editable otherwise.
        /// </summary>
        private static void AddParameterDefinitions(
            DgnComponentDefinitionHandler handler, List<ParameterSpec> specs)
        {
            if (specs.Count == 0) return;
            var definitions = handler.GetParameterDefinitions();
            var edit = definitions == null ? null : definitions.GetForEdit();
            if (edit == null)
            {
                throw new McpException("E_INTERNAL",
                    "parameter definitions are not editable");
            }

            foreach (ParameterSpec spec in specs)
            {
                if (spec.IsString)
                {
                    edit.Add(spec.Label, spec.StringDefault ?? "", spec.Hidden);
                }
                else if (spec.Type == ParameterType.Boolean)
                {
                    // Boolean defaults are stored as numbers, and any magnitude above 1e-12
                    // becomes true.
                    edit.Add(spec.Label,
                        Math.Abs(spec.NumericDefault) > 1e-12,
                        spec.Hidden);
                }
                else if (spec.Type == ParameterType.Int)
                {
                    // Int defaults are rounded with Math.Round's default to-even rule, so 2.6
                    // becomes 3 and 2.5 becomes 2.
                    edit.Add(spec.Label,
                        (int)Math.Round(spec.NumericDefault),
                        spec.Hidden);
                }
                else
                {
                    // Distance, Angle, Area, Scalar and Custom numeric defaults are converted from
                    // request units by DefaultAddValue before being added.
                    edit.Add(spec.Label,
                        spec.Type,
                        DefaultAddValue(spec),
                        spec.Hidden);
                }
            }

            var defs = handler.GetParameterDefinitions();
            if (defs == null) return;
            foreach (ParameterSpec spec in specs)
            {
                // The lookup is by label first, then by access string. When neither matches, the
                // label itself stays as the access string.
                var def = defs.FindByLabel(spec.Label) ?? defs.FindByAccessString(spec.Label);
                spec.AccessString = def == null ? spec.Label : def.AccessString;
                AddinLog.Info("param mapped label=" + spec.Label +
                    " access=" + spec.AccessString + " found=" + (def != null));
            }
        }

        /// <summary>
        /// Creates a new, empty set on the definition model handler and fills it through
        /// ApplyParameterValues. Only DefineParametric uses it, which is why it does not look for
        /// an existing set first.
        /// </summary>
        private static void CreateParameterSet(
            DgnComponentDefinitionHandler handler,
            DgnModel sourceModel,
            DgnComponentDefinitionModelHandler definitionHandler,
            ModelInfo sourceInfo,
            List<ParameterSpec> specs,
            string setName,
            Dictionary<string, string> values)
        {
            // Null from the platform is turned into E_INTERNAL, so callers never get a half-made
            // set back silently.
            var set = definitionHandler.CreateParameterSet(setName, "", null);
            if (set == null)
            {
                throw new McpException("E_INTERNAL",
                    "CreateParameterSet failed: " + setName);
            }
            ApplyParameterValues(handler, sourceModel, sourceInfo, specs, set, values);
        }

        /// <summary>
        /// Writes one value per spec into a parameter set, falling back to the spec's default
        /// string for labels that are absent from values. Each label is written in its own call
        /// with a type-dependent unit factor. A call that returns false is only logged, and errors
        /// from UpdateActiveValue are ignored.
        /// </summary>
        private static void ApplyParameterValues(
            DgnComponentDefinitionHandler handler,
            DgnModel sourceModel,
            ModelInfo sourceInfo,
            List<ParameterSpec> specs,
            ParameterSet set,
            Dictionary<string, string> values)
        {
            // The ratio is UorPerMeter / UorPerMaster, or 1.0 when UorPerMaster is not positive.
            // UnitFactor turns it into the per-type conversion factor.
            double masterPerMeter = sourceInfo.UorPerMaster > 0
                ? sourceInfo.UorPerMeter / sourceInfo.UorPerMaster : 1.0;

            foreach (ParameterSpec spec in specs)
            {
                // The edit object is looked up again for every spec, trying the handler's
                // definitions, then the source model, then the set's host model. E_INTERNAL is
                // thrown only when all three are unavailable.
                var defs = handler.GetParameterDefinitions();
                var edit = defs == null ? null : defs.GetForEdit();
                if (edit == null && sourceModel != null)
                {
                    edit = EditParameterDefinitions.GetForModel(sourceModel);
                }
                if (edit == null && set != null && set.HostModel != null)
                {
                    edit = EditParameterDefinitions.GetForModel(set.HostModel);
                }
                if (edit == null)
                {
                    throw new McpException("E_INTERNAL",
                        "parameter definitions are not editable");
                }

                string text;
                if (values == null || !values.TryGetValue(spec.Label, out text))
                {
                    text = DefaultParameterString(spec);
                }
                double factor = UnitFactor(spec.Type, masterPerMeter);
                var one = new Dictionary<string, string>();
                one[spec.Label] = text;
                AddinLog.Info("set param label=" + spec.Label + " value=" + text +
                    " factor=" + factor + " set=" + set.Name);
                if (!edit.SetParameterSetValues(set, one, factor))
                {
                    AddinLog.Info("SetParameterSetValues no-op/failed: " +
                        spec.Label + " in " + set.Name);
                }
                try
                {
                    edit.UpdateActiveValue();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the factor passed with a value of the given type. Distance uses 1000 divided by
        /// the given ratio: a ratio of 1000 gives 1.0 and a ratio of 1 gives 1000. Area uses the
        /// square of that factor. Angle uses 180/π, the degrees-per-radian factor. Every other
        /// type uses 1.
        /// </summary>
        private static double UnitFactor(ParameterType type, double masterPerMeter)
        {
            if (type == ParameterType.Distance) return 1000.0 / masterPerMeter;
            if (type == ParameterType.Angle) return 180.0 / Math.PI;
            if (type == ParameterType.Area) return 1000.0 / masterPerMeter * (1000.0 / masterPerMeter);
            return 1.0;
        }

        /// <summary>
        /// Converts a numeric default from request units to the value given to the typed Add call:
        /// millimetres to UORs through Units.MmToUor, degrees to radians, and square millimetres to
        /// square UORs by the square of the one-millimetre factor. For example, if one millimetre
        /// were 10 UORs, an area of 2 would become 200. Other types pass through unchanged.
        /// </summary>
        private static double DefaultAddValue(ParameterSpec spec)
        {
            if (spec.Type == ParameterType.Distance) return Units.MmToUor(spec.NumericDefault);
            if (spec.Type == ParameterType.Angle) return spec.NumericDefault * Math.PI / 180.0;
            if (spec.Type == ParameterType.Area)
            {
                double uor = Units.MmToUor(1.0);
                return spec.NumericDefault * uor * uor;
            }
            return spec.NumericDefault;
        }

        /// <summary>
        /// Produces the text form of a default as used in parameter sets. Strings are returned as
        /// stored, booleans become "True" or "False", and numbers use round-trip invariant
        /// formatting, so 12.5 becomes "12.5" whatever the current culture.
        /// </summary>
        private static string DefaultParameterString(ParameterSpec spec)
        {
            if (spec.IsString) return spec.StringDefault ?? "";
            if (spec.Type == ParameterType.Boolean)
            {
                return spec.NumericDefault == 0.0 ? "False" : "True";
            }
            return spec.NumericDefault.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds specs from the request's "parameters" map. A map value may be an object with
        /// type, default (or value), hidden and label, or a bare default whose type is inferred.
        /// For example {"Width":500} gives a Distance with default 500 and {"Name":"A"} gives a
        /// String. An object's "label" replaces the key as Label, and the key remains the initial
        /// AccessString.
        /// </summary>
        private static List<ParameterSpec> ParseParameterSpecs(
            Dictionary<string, object> input)
        {
            var specs = new List<ParameterSpec>();
            if (input == null) return specs;
            foreach (KeyValuePair<string, object> kv in input)
            {
                var spec = new ParameterSpec();
                spec.Label = kv.Key;
                spec.AccessString = kv.Key;

                var map = kv.Value as Dictionary<string, object>;
                if (map != null)
                {
                    string typeText = JsonUtil.GetString(map, "type", "");
                    object defaultRaw = JsonUtil.Has(map, "default") ? map["default"] :
                        JsonUtil.Has(map, "value") ? map["value"] : null;
                    spec.Type = ParseParameterType(typeText, defaultRaw);
                    spec.Hidden = JsonUtil.GetBool(map, "hidden", false);
                    spec.Label = JsonUtil.GetString(map, "label", kv.Key);
                    // Without a default, an object-form spec keeps NumericDefault 0 and IsString
                    // false, even for type String.
                    if (defaultRaw != null) spec = ReadDefault(spec, defaultRaw);
                }
                else
                {
                    spec.Type = ParseParameterType("", kv.Value);
                    spec = ReadDefault(spec, kv.Value);
                }
                specs.Add(spec);
            }
            return specs;
        }

        /// <summary>
        /// Fills a spec's default from a raw value. A real bool always gives a numeric 1 or 0,
        /// whatever the type. A Boolean type accepts "true" or "false" in any case, or a number
        /// where any non-zero value means 1. String type, or Custom with non-numeric text, keeps
        /// the text as a string default. Everything else is numeric, and unparseable text gives 0.
        /// For example Custom "abc" stays a string while Custom "3" becomes 3.
        /// </summary>
        private static ParameterSpec ReadDefault(ParameterSpec spec, object value)
        {
            string text = value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is bool)
            {
                spec.IsString = false;
                spec.NumericDefault = ((bool)value) ? 1 : 0;
                return spec;
            }
            if (spec.Type == ParameterType.Boolean)
            {
                spec.IsString = false;
                if (text.Equals("true", StringComparison.OrdinalIgnoreCase)) spec.NumericDefault = 1;
                else if (text.Equals("false", StringComparison.OrdinalIgnoreCase)) spec.NumericDefault = 0;
                else
                {
                    double b;
                    spec.NumericDefault = double.TryParse(text,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture, out b) &&
                        Math.Abs(b) > 1e-12 ? 1 : 0;
                }
                return spec;
            }

            double parsed;
            bool numeric = double.TryParse(text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture, out parsed);
            if (spec.Type == ParameterType.String || (!numeric && spec.Type == ParameterType.Custom))
            {
                spec.IsString = true;
                spec.StringDefault = text;
                spec.NumericDefault = 0;
            }
            else
            {
                spec.IsString = false;
                spec.NumericDefault = numeric ? parsed : 0;
                spec.StringDefault = null;
            }
            return spec;
        }

        /// <summary>
        /// Maps a type name, case-insensitive and trimmed, through fixed aliases such as "length"
        /// and "mm" to Distance. An unknown or empty name is inferred from the value: a bool gives
        /// Boolean, a string that does not parse as a number gives String, and everything else,
        /// including numbers, numeric strings like "12" and null, gives Distance.
        /// </summary>
        private static ParameterType ParseParameterType(string text, object value)
        {
            string key = (text ?? "").Trim().ToLowerInvariant();
            switch (key)
            {
                case "distance": case "length": case "dimension": case "mm":
                    return ParameterType.Distance;
                case "degree": case "angle": case "deg":
                    return ParameterType.Angle;
                case "scalar": case "number": case "double": case "float":
                    return ParameterType.Scalar;
                case "int": case "integer": case "long":
                    return ParameterType.Int;
                case "boolean": case "bool":
                    return ParameterType.Boolean;
                case "area":
                    return ParameterType.Area;
                case "string": case "text":
                    return ParameterType.String;
                case "custom":
                    return ParameterType.Custom;
                default:
                    if (value is bool) return ParameterType.Boolean;
                    string valueText = value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
                    double ignored;
                    bool numeric = double.TryParse(valueText,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture, out ignored);
                    if (value is string && !numeric) return ParameterType.String;
                    return ParameterType.Distance;
            }
        }

        /// <summary>
        /// Builds each requested set as the full defaults overlaid with that set's given values. A
        /// set given as a non-object still gets all defaults. Keys that match no spec are kept in
        /// the map, and ApplyParameterValues later ignores them because it iterates the specs.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ParseParameterSets(
            Dictionary<string, object> input, List<ParameterSpec> specs)
        {
            var sets = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            if (input == null) return sets;
            foreach (KeyValuePair<string, object> kv in input)
            {
                var values = DefaultParameterValues(specs);
                var map = kv.Value as Dictionary<string, object>;
                if (map != null)
                {
                    foreach (KeyValuePair<string, object> pv in map)
                    {
                        values[pv.Key] = Convert.ToString(pv.Value, CultureInfo.InvariantCulture);
                    }
                }
                sets[kv.Key] = values;
            }
            return sets;
        }

        /// <summary>
        /// Maps each spec's Label to its default string. Later specs with the same label overwrite
        /// earlier ones.
        /// </summary>
        private static Dictionary<string, string> DefaultParameterValues(List<ParameterSpec> specs)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ParameterSpec spec in specs)
            {
                values[spec.Label] = DefaultParameterString(spec);
            }
            return values;
        }

        /// <summary>
        /// Converts incoming parameter values to invariant-culture strings, so 1.5 becomes "1.5". A
        /// null input gives an empty map.
        /// </summary>
        private static Dictionary<string, string> ReadParameterValues(
            Dictionary<string, object> input)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (input == null) return values;
            foreach (KeyValuePair<string, object> kv in input)
            {
                values[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
            }
            return values;
        }

        /// <summary>
        /// Writes specs in the shape that ParameterSpecsFromRegistry reads back. The type is stored
        /// by its enum name, and the default goes into one "default" key as a string or a number
        /// depending on IsString.
        /// </summary>
        private static List<object> SerializeParameterSpecs(List<ParameterSpec> specs)
        {
            var list = new List<object>();
            foreach (ParameterSpec spec in specs)
            {
                var d = new Dictionary<string, object>();
                d["label"] = spec.Label;
                d["accessString"] = spec.AccessString;
                d["type"] = spec.Type.ToString();
                if (spec.IsString) d["default"] = spec.StringDefault;
                else d["default"] = spec.NumericDefault;
                d["hidden"] = spec.Hidden;
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Copies the string-valued sets into object-valued maps so that the registry holds plain
        /// JSON objects.
        /// </summary>
        private static Dictionary<string, object> SerializeParameterSets(
            Dictionary<string, Dictionary<string, string>> sets)
        {
            var map = new Dictionary<string, object>();
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in sets)
            {
                var one = new Dictionary<string, object>();
                foreach (KeyValuePair<string, string> pv in kv.Value)
                {
                    one[pv.Key] = pv.Value;
                }
                map[kv.Key] = one;
            }
            return map;
        }

        /// <summary>
        /// Rebuilds specs from a part's stored "parameters" list. The type name is parsed
        /// case-insensitively and defaults to Distance. Only type String yields a string default,
        /// and all other types read the default as a number. Entries with an empty label are
        /// dropped.
        /// </summary>
        private static List<ParameterSpec> ParameterSpecsFromRegistry(
            Dictionary<string, object> part)
        {
            var specs = new List<ParameterSpec>();
            foreach (object obj in JsonUtil.GetList(part, "parameters"))
            {
                var map = obj as Dictionary<string, object>;
                if (map == null) continue;
                var spec = new ParameterSpec();
                spec.Label = JsonUtil.GetString(map, "label", "");
                spec.AccessString = JsonUtil.GetString(map, "accessString", spec.Label);
                string typeName = JsonUtil.GetString(map, "type", "Distance");
                ParameterType parsedType;
                spec.Type = Enum.TryParse(typeName, true, out parsedType) ? parsedType : ParameterType.Distance;
                spec.IsString = spec.Type == ParameterType.String;
                if (spec.IsString)
                {
                    spec.StringDefault = JsonUtil.GetString(map, "default", "");
                }
                else
                {
                    spec.NumericDefault = JsonUtil.GetDouble(map, "default", 0.0);
                }
                spec.Hidden = JsonUtil.GetBool(map, "hidden", false);
                if (!string.IsNullOrEmpty(spec.Label))
                {
                    specs.Add(spec);
                }
            }
            return specs;
        }

        /// <summary>
        /// Copies a key collection into a list so that it can be stored and serialized
        /// independently of the dictionary it came from.
        /// </summary>
        private static List<string> SetNames(IEnumerable<string> names)
        {
            var list = new List<string>();
            foreach (string name in names) list.Add(name);
            return list;
        }

        /// <summary>
        /// Existence test used before placing, with the same exact-name rule as FindParameterSet.
        /// </summary>
        private static bool ParameterSetExists(
            ParametricCellDefinitionElement definition, string name)
        {
            return FindParameterSet(definition, name) != null;
        }

        /// <summary>
        /// Finds a set on a definition element by exact, case-sensitive name. Returns null when the
        /// element reports no sets or none matches.
        /// </summary>
        private static ParameterSet FindParameterSet(
            ParametricCellDefinitionElement definition, string name)
        {
            var sets = definition.ParameterSets;
            if (sets == null) return null;
            foreach (var candidate in sets)
            {
                if (string.Equals(candidate.Name, name, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// The same exact-name search as above, over the sets of a definition model handler instead
        /// of a definition element.
        /// </summary>
        private static ParameterSet FindParameterSet(
            DgnComponentDefinitionModelHandler handler, string name)
        {
            var sets = handler.ParameterSets;
            if (sets == null) return null;
            foreach (var candidate in sets)
            {
                if (string.Equals(candidate.Name, name, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects, for each live parameter definition, its values across the given sets, keyed by
        /// display label. A parameter whose read throws is logged and left out. Null definitions or
        /// sets give an empty map.
        /// </summary>
        private static Dictionary<string, object> ReadLiveParameterValues(
            ParameterDefinitions definitions, IList<ParameterSet> sets)
        {
            var result = new Dictionary<string, object>();
            if (definitions == null || sets == null) return result;
            foreach (ParameterDefinition definition in definitions.GetParameterDefinitions())
            {
                try
                {
                    var values = definitions.GetParameterSetValues(
                        definition, sets, default(ParameterCsvSectionPresenceFlags));
                    if (values != null)
                    {
                        result[definition.DisplayLabel] = values;
                    }
                }
                catch (Exception ex)
                {
                    AddinLog.Warn("read live values " + definition.DisplayLabel + ": " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the names of the sets currently on the definition element, in the order the
        /// element reports them.
        /// </summary>
        private static List<object> ParameterSetNames(ParametricCellDefinitionElement definition)
        {
            var list = new List<object>();
            var sets = definition.ParameterSets;
            if (sets == null) return list;
            foreach (var parameterSet in sets)
            {
                list.Add(parameterSet.Name);
            }
            return list;
        }

        /// <summary>
        /// Looks up which set a recorded instance uses. Unlike Find it returns null for an unknown
        /// part instead of throwing. It also returns null when the element is not recorded, and an
        /// empty string when the record has no set name.
        /// </summary>
        public static string GetInstanceParameterSet(string partId, string elementId)
        {
            EnsureLoaded();
            Dictionary<string, object> part;
            if (!s_parts.TryGetValue(partId, out part)) return null;
            return ParameterSetNameForInstance(part, elementId);
        }

        /// <summary>
        /// Linear scan of the part's instance records, matching the element id string exactly and
        /// returning the first match.
        /// </summary>
        private static string ParameterSetNameForInstance(
            Dictionary<string, object> part, string elementId)
        {
            foreach (Dictionary<string, object> inst in Instances(part))
            {
                if (JsonUtil.GetString(inst, "elementId", "") == elementId)
                {
                    return JsonUtil.GetString(inst, "parameterSet", "");
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the part's instance records as a typed list that is stored back in the entry, so
        /// later appends persist through Save. A missing or null value starts a new empty list. A
        /// list read from JSON has its object items copied into a typed list and the rest dropped.
        /// Any other value is replaced by an empty list.
        /// </summary>
        private static List<Dictionary<string, object>> Instances(Dictionary<string, object> part)
        {
            object raw;
            if (!part.TryGetValue("instances", out raw) || raw == null)
            {
                var instances = new List<Dictionary<string, object>>();
                part["instances"] = instances;
                return instances;
            }

            var typed = raw as List<Dictionary<string, object>>;
            if (typed != null) return typed;

            var list = raw as System.Collections.IEnumerable;
            typed = new List<Dictionary<string, object>>();
            if (list != null)
            {
                foreach (object item in list)
                {
                    Dictionary<string, object> map = item as Dictionary<string, object>;
                    if (map != null)
                    {
                        typed.Add(map);
                    }
                }
            }
            part["instances"] = typed;
            return typed;
        }

        /// <summary>
        /// Unions the ranges of the given elements. A range whose Low.X exceeds High.X counts as
        /// empty and is skipped. When every range is empty, or there are no elements, a zero range
        /// at the origin is returned, so callers never see the MaxValue and MinValue seeds.
        /// </summary>
        internal static DRange3d UnionRange(List<Element> elements)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            bool any = false;
            foreach (var el in elements)
            {
                var r = ElementUtil.GetRange(el);
                if (r.Low.X > r.High.X) continue;
                any = true;
                if (r.Low.X < minX) minX = r.Low.X;
                if (r.Low.Y < minY) minY = r.Low.Y;
                if (r.Low.Z < minZ) minZ = r.Low.Z;
                if (r.High.X > maxX) maxX = r.High.X;
                if (r.High.Y > maxY) maxY = r.High.Y;
                if (r.High.Z > maxZ) maxZ = r.High.Z;
            }
            if (!any)
            {
                return ElementUtil.MakeRange(0, 0, 0, 0, 0, 0);
            }
            return ElementUtil.MakeRange(minX, minY, minZ, maxX, maxY, maxZ);
        }

        /// <summary>
        /// Copies each source element into the target model without any transform, so the copies
        /// keep their coordinates. The target is made active for the duration, and the previously
        /// active model is restored in the finally block. A failed copy or add is logged and
        /// skipped.
        /// </summary>
        private static void CopyElementsToModel(
            DgnModel targetModel, List<Element> sourceElements)
        {
            string originalModel = SessionService.GetActiveModel().ModelName;
            try
            {
                ModelService.SetActive(new Dictionary<string, object>
                {
                    { "model", targetModel.ModelName }
                });
                foreach (Element source in sourceElements)
                {
                    try
                    {
                        using (var cc = new ElementCopyContext(targetModel))
                        {
                            var copy = cc.DoCopy(source);
                            StatusInt st = copy.AddToModel();
                            if (st != StatusInt.Success)
                            {
                                AddinLog.Warn("copy into parametric cell model: " + st.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AddinLog.Warn("copy into parametric cell model: " + ex.Message);
                    }
                }
            }
            finally
            {
                try
                {
                    ModelService.SetActive(new Dictionary<string, object>
                    {
                        { "model", originalModel }
                    });
                }
                catch (Exception ex)
                {
                    AddinLog.Warn("restore active model: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the model with the given name, matched case-insensitively among the loaded
        /// models. Otherwise it resolves the name to a model id and loads that root model. The load
        /// status is not checked, and callers test the result for null.
        /// </summary>
        private static DgnModel FindModelByName(DgnFile file, string name)
        {
            foreach (DgnModel model in file.GetLoadedModelsCollection())
            {
                if (string.Equals(model.ModelName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return model;
                }
            }
            // Not among the loaded models: resolve by persistent id.
            var modelId = file.FindModelIdByName(name);
            StatusInt statusInt;
            return file.LoadRootModelById(out statusInt, modelId);
        }

        /// <summary>
        /// Sanitizes the requested name and, when a loaded model already uses it (ignoring case),
        /// appends "_2", "_3" and so on. For example "Door" becomes "Door_2" when "Door" exists,
        /// and "Door_3" when both of those exist. Only loaded models are checked.
        /// </summary>
        private static string UniqueDefinitionName(DgnFile file, string requested)
        {
            string baseName = SanitizeModelName(requested);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DgnModel m in file.GetLoadedModelsCollection()) names.Add(m.ModelName);

            string candidate = baseName;
            int i = 1;
            while (names.Contains(candidate))
            {
                i++;
                candidate = baseName + "_" + i;
            }
            return candidate;
        }

        /// <summary>
        /// Replaces each character that ModelInfo rejects with '_', trims the result, substitutes
        /// "MST_Part" when nothing is left, and cuts the result to 80 characters.
        /// </summary>
        private static string SanitizeModelName(string name)
        {
            var sb = new StringBuilder();
            foreach (char ch in name)
            {
                sb.Append(ModelInfo.IsNameCharValid(ch) ? ch : '_');
            }
            string result = sb.ToString().Trim();
            if (result.Length == 0) result = "MST_Part";
            if (result.Length > 80) result = result.Substring(0, 80);
            return result;
        }

        /// <summary>
        /// Resolves a partId against the loaded registry, or throws E_PART_NOT_FOUND with the id in
        /// the error details. Callers must have run EnsureLoaded first.
        /// </summary>
        private static Dictionary<string, object> Find(string partId)
        {
            Dictionary<string, object> p;
            if (!s_parts.TryGetValue(partId, out p))
            {
                throw new McpException("E_PART_NOT_FOUND",
                    "partId not found: " + partId,
                    new Dictionary<string, object> { { "partId", partId } });
            }
            return p;
        }
    }
}
