/*
 * Keeps a registry of assemblies, each a record of placed part instances together with the origin,
 * rotation and scale each was placed with, and links every assembly to a named group of the same
 * id in the active model. Every public method first calls EnsureLoaded, which reads the JSON
 * registry once per session. It then works on the in-memory dictionaries, changes model elements
 * or the named group, and calls Save to write the whole registry back. AddPart creates the
 * elements through PartService and adds them to the group. MovePart and Transform apply a
 * transform to the recorded elements and update the stored placement. Explode drops only the group
 * and the record, while Delete also deletes the member elements.
 */
using System;
using System.Collections.Generic;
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
    /// Assembly service.
    /// A group that bundles part instances and fixes their placement parameters.
    /// The assembly registry persists in the add-in data folder (JSON), not in the model; an assembly is linked to its members through a named group.
    /// </summary>
    public static class AssemblyService
    {
        /// <summary>
        /// Registry keyed by assemblyId with ordinal, case-sensitive matching. Each value is the
        /// record built in Create, whose "instances" list holds one dictionary per placed part.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> s_assemblies =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        /// <summary>
        /// Set on the first EnsureLoaded call, so the file is read at most once per session.
        /// </summary>
        private static bool s_loaded;

        private static string RegistryPath
        {
            get { return Path.Combine(AddinConfig.DataDir, "assemblies.json"); }
        }

        /// <summary>
        /// The flag is set before reading. A missing, unreadable or malformed file therefore leaves
        /// the registry empty and is not retried. Entries whose value is not a JSON object are
        /// skipped.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (s_loaded) return;
            s_loaded = true;
            try
            {
                if (!File.Exists(RegistryPath)) return;
                foreach (KeyValuePair<string, object> kv in JsonUtil.DeserializeObject(File.ReadAllText(RegistryPath, Encoding.UTF8)))
                {
                    Dictionary<string, object> v = kv.Value as Dictionary<string, object>;
                    if (v != null) s_assemblies[kv.Key] = v;
                }
            }
            catch (Exception ex) { AddinLog.Error("load assemblies registry failed", ex); }
        }

        /// <summary>
        /// Writes the whole registry each time, in UTF-8 without a byte-order mark, creating the
        /// data folder if needed. Failures are only logged, so the in-memory registry keeps its
        /// changes even when the write fails.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(AddinConfig.DataDir);
                File.WriteAllText(RegistryPath, JsonUtil.Serialize(s_assemblies), new UTF8Encoding(false));
            }
            catch (Exception ex) { AddinLog.Error("save assemblies registry failed", ex); }
        }

        /// <summary>
        /// Creates the named group first, then records the assembly under the same id, so FindGroup
        /// can later locate the group by that name.
        /// </summary>
        public static Dictionary<string, object> Create(Dictionary<string, object> p)
        {
            EnsureLoaded();
            string name = JsonUtil.GetString(p, "name", "");
            if (string.IsNullOrWhiteSpace(name)) throw new McpException("E_INVALID_ARGUMENT", "assembly name is required");

            DgnModel model = SessionService.GetActiveModel();
            // Id is "asm." plus the first 8 hex digits of a new GUID. It serves as both the
            // assemblyId and the group name.
            string aid = "asm." + Guid.NewGuid().ToString("N").Substring(0, 8);
            string desc = JsonUtil.GetString(p, "description", "");

            // The named group stands for the assembly
            NamedGroup grp = new NamedGroup(aid, desc, new NamedGroupFlags(), model);
            grp.WriteToFile(true);

            Dictionary<string, object> a = new Dictionary<string, object>();
            a["assemblyId"] = aid;
            a["name"] = name;
            a["description"] = desc;
            a["groupId"] = aid;
            a["instances"] = new List<object>();
            a["metadata"] = JsonUtil.GetDict(p, "metadata");
            a["createdAt"] = DateTime.Now.ToString("o");
            s_assemblies[aid] = a;
            Save();
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object> { { "assemblyId", aid }, { "name", name }, { "groupId", aid } });
        }

        /// <summary>
        /// Find runs before any element is created, so an unknown assemblyId fails without touching
        /// the model.
        /// </summary>
        public static Dictionary<string, object> AddPart(Dictionary<string, object> p)
        {
            EnsureLoaded();
            string aid = JsonUtil.GetString(p, "assemblyId", "");
            Dictionary<string, object> asm = Find(aid);
            string partId = JsonUtil.GetString(p, "partId", "");
            DPoint3d origin = JsonUtil.Has(p, "origin") ? JsonUtil.GetPoint(p, "origin") : new DPoint3d(0, 0, 0);
            double rot = JsonUtil.GetDouble(p, "rotation_deg", 0);
            double sc = JsonUtil.GetDouble(p, "scale", 1);
            // A caller-supplied instanceId is kept as given. A blank one is replaced by "inst."
            // plus 8 GUID hex digits.
            string instId = JsonUtil.GetString(p, "instanceId", null);
            if (string.IsNullOrWhiteSpace(instId)) instId = "inst." + Guid.NewGuid().ToString("N").Substring(0, 8);
            string paramSet = JsonUtil.GetString(p, "parameterSet", null);
            Dictionary<string, string> overrides = new Dictionary<string, string>();
            // Parameter overrides are passed on as strings; each value goes through
            // Convert.ToString.
            foreach (KeyValuePair<string, object> kv in JsonUtil.GetDict(p, "parameters"))
                overrides[kv.Key] = Convert.ToString(kv.Value);

            DgnModel model = SessionService.GetActiveModel();
            // The group is found before the part is placed, so a missing group leaves no elements.
            NamedGroup grp = FindGroup(aid, model);
            // A part may produce several elements. All of them become group members and are stored
            // in "elementIds", and the first is also kept as "elementId".
            List<string> instantiatedIds = PartService.InstantiateElements(partId, origin, rot, sc, paramSet, overrides);
            if (instantiatedIds.Count == 0) throw new McpException("E_INTERNAL", "part instantiation created no elements");

            foreach (string elementId in instantiatedIds)
            {
                NamedGroupStatus agst = grp.AddMember(JsonUtil.ParseElementId(elementId), model, new NamedGroupMemberFlags());
                if (agst != NamedGroupStatus.Success) throw new McpException("E_INTERNAL", "AddMember failed: " + agst.ToString());
            }
            // The group changes are written to the model only after every element has been added.
            grp.WriteToFile(true);

            Dictionary<string, object> inst = new Dictionary<string, object>();
            inst["instanceId"] = instId;
            inst["partId"] = partId;
            inst["elementId"] = instantiatedIds[0];
            inst["elementIds"] = instantiatedIds;
            inst["origin"] = JsonUtil.PointToArray(origin);
            inst["rotation_deg"] = rot;
            inst["scale"] = sc;
            // The parameter set is read back from the first created element rather than copied
            // from the request.
            inst["parameterSet"] = PartService.GetInstanceParameterSet(partId, instantiatedIds[0]);
            inst["metadata"] = JsonUtil.GetDict(p, "metadata");
            Instances(asm).Add(inst);
            Save();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "assemblyId", aid }, { "instanceId", instId }, { "elementId", instantiatedIds[0] }, { "elementIds", instantiatedIds }, { "partId", partId },
                { "parameterSet", inst["parameterSet"] }
            });
        }

        /// <summary>
        /// Moves a single instance. Rotation and scale pivot on the instance's stored origin unless
        /// the request gives "center".
        /// </summary>
        public static Dictionary<string, object> MovePart(Dictionary<string, object> p)
        {
            EnsureLoaded();
            string aid = JsonUtil.GetString(p, "assemblyId", "");
            Dictionary<string, object> asm = Find(aid);
            string instId = JsonUtil.GetString(p, "instanceId", "");
            Dictionary<string, object> inst = FindInstance(asm, instId);
            DTransform3d xfm = BuildTransform(p, inst, true);
            foreach (string elementId in InstanceElementIds(inst))
            {
                Element element = ElementUtil.GetElement(elementId);
                element.ApplyTransform(new TransformInfo(xfm));
                element.ReplaceInModel(element);
            }
            // The record is updated only after every element has been transformed and rewritten.
            // An exception part-way leaves the record unchanged.
            ApplyTransformToRegistry(inst, p, xfm);
            Save();
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object> { { "assemblyId", aid }, { "instanceId", JsonUtil.GetString(inst, "instanceId", "") } });
        }

        /// <summary>
        /// Applies one transform to every instance in the assembly. Without "center", rotation and
        /// scale pivot on the point (0, 0, 0).
        /// </summary>
        public static Dictionary<string, object> Transform(Dictionary<string, object> p)
        {
            EnsureLoaded();
            string aid = JsonUtil.GetString(p, "assemblyId", "");
            Dictionary<string, object> asm = Find(aid);
            int moved = 0;
            foreach (Dictionary<string, object> inst in Instances(asm))
            {
                try
                {
                    DTransform3d xfm = BuildTransform(p, inst, false);
                    foreach (string elementId in InstanceElementIds(inst))
                    {
                        Element element = ElementUtil.GetElement(elementId);
                        element.ApplyTransform(new TransformInfo(xfm));
                        element.ReplaceInModel(element);
                    }
                    ApplyTransformToRegistry(inst, p, xfm);
                    moved++;
                }
                // A request without translation, rotation_deg or scale fails as a whole; other
                // failures skip just that instance.
                catch (McpException ex) when (ex.Code == "E_INVALID_ARGUMENT") { throw; }
                catch (Exception ex) { AddinLog.Warn("assembly transform skip: " + ex.Message); }
            }
            Save();
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object> { { "assemblyId", aid }, { "moved", moved } });
        }

        /// <summary>
        /// With an assemblyId, returns just that record and fails through Find if it is unknown.
        /// Otherwise returns all records. The items are the live registry dictionaries.
        /// </summary>
        public static Dictionary<string, object> List(Dictionary<string, object> p)
        {
            EnsureLoaded();
            string aid = JsonUtil.GetString(p, "assemblyId", null);
            List<object> items = new List<object>();
            if (!string.IsNullOrWhiteSpace(aid)) { items.Add(Find(aid)); }
            else { foreach (Dictionary<string, object> v in s_assemblies.Values) items.Add(v); }
            return Envelope.Ok(new Dictionary<string, object> { { "items", items }, { "total", items.Count } });
        }

        /// <summary>
        /// Deletes only the named group and the registry record. The member elements stay in the
        /// model.
        /// </summary>
        public static Dictionary<string, object> Explode(Dictionary<string, object> p)
        {
            EnsureLoaded();
            string aid = JsonUtil.GetString(p, "assemblyId", "");
            Find(aid); // checks that the assembly exists
            NamedGroup grp = FindGroup(aid, SessionService.GetActiveModel());
            // The group is deleted before the record is removed, so if FindGroup throws, the
            // record is kept.
            grp.DeleteFromFile();
            s_assemblies.Remove(aid);
            Save();
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object> { { "assemblyId", aid }, { "exploded", true }, { "note", "members remain as independent elements" } });
        }

        public static Dictionary<string, object> Delete(Dictionary<string, object> p)
        {
            EnsureLoaded();
            string aid = JsonUtil.GetString(p, "assemblyId", "");
            Dictionary<string, object> asm = Find(aid);
            AddinLog.Info("assembly.delete start: " + aid);
            // 1) Empty the group membership (the write is attempted, and a failure does not stop the delete)
            try
            {
                NamedGroup grp = FindGroup(aid, SessionService.GetActiveModel());
                grp.RemoveAllMembers();
                grp.WriteToFile(true);
                AddinLog.Info("assembly.delete group cleared: " + aid);
            }
            catch (Exception ex) { AddinLog.Warn("assembly.delete clear group: " + ex.Message); }

            // 2) Delete the member part elements (multi-element parts included; a failure does not stop the delete)
            List<string> deleted = new List<string>();
            // Deletion goes through every recorded element id. The "deleted" list holds only the
            // ids that DeleteElement reported as removed.
            foreach (Dictionary<string, object> inst in Instances(asm))
            {
                foreach (string elementId in InstanceElementIds(inst))
                {
                    try
                    {
                        Element elem = ElementUtil.GetElement(elementId);
                        if (ElementUtil.DeleteElement(elem)) deleted.Add(elem.ElementId.ToString());
                    }
                    catch (Exception ex) { AddinLog.Warn("assembly.delete member: " + ex.Message); }
                }
            }

            // 3) Always remove the record, so the assembly leaves the session's list
            s_assemblies.Remove(aid);
            Save();
            Envelope.BumpStateVersion();
            AddinLog.Info("assembly.delete done: " + aid);
            return Envelope.Ok(new Dictionary<string, object> { { "assemblyId", aid }, { "deleted", deleted } });
        }

        // ---- helpers ----
        private static Dictionary<string, object> Find(string assemblyId)
        {
            EnsureLoaded();
            Dictionary<string, object> a;
            // Thrown with the requested id in the error data, for every public method that names
            // an assembly.
            if (!s_assemblies.TryGetValue(assemblyId, out a))
                throw new McpException("E_ASSEMBLY_NOT_FOUND", "assemblyId not found: " + assemblyId, new Dictionary<string, object> { { "assemblyId", assemblyId } });
            return a;
        }

        private static NamedGroup FindGroup(string assemblyId, DgnModel model)
        {
            // Looks the group up by name in the given model, relying on the group having been
            // named with the assemblyId in Create.
            NamedGroup g = new NamedGroupCollection(model).FindByName(assemblyId);
            if (g == null) throw new McpException("E_ASSEMBLY_NOT_FOUND", "named group not found: " + assemblyId);
            return g;
        }

        /// <summary>
        /// After deserialization "instances" is an object[]. It is replaced by a typed list
        /// stored back in the record, so later Add calls change the data that Save writes. A
        /// missing or null entry becomes an empty list, and non-object items are dropped.
        /// </summary>
        private static List<Dictionary<string, object>> Instances(Dictionary<string, object> assembly)
        {
            object o;
            if (!assembly.TryGetValue("instances", out o) || o == null)
            {
                List<Dictionary<string, object>> emptyList = new List<Dictionary<string, object>>();
                assembly["instances"] = emptyList;
                return emptyList;
            }
            List<Dictionary<string, object>> typed = o as List<Dictionary<string, object>>;
            if (typed != null) return typed;
            System.Collections.IEnumerable raw = o as System.Collections.IEnumerable;
            List<Dictionary<string, object>> converted = new List<Dictionary<string, object>>();
            if (raw != null)
            {
                foreach (object item in raw)
                {
                    Dictionary<string, object> dict = item as Dictionary<string, object>;
                    if (dict != null) converted.Add(dict);
                }
            }
            assembly["instances"] = converted;
            return converted;
        }

        /// <summary>
        /// Prefers the "elementIds" list. It falls back to the single "elementId" for records that
        /// only carry that key. The result is empty when neither is present.
        /// </summary>
        private static List<string> InstanceElementIds(Dictionary<string, object> instance)
        {
            List<string> ids = JsonUtil.GetStringList(instance, "elementIds");
            if (ids.Count == 0)
            {
                string one = JsonUtil.GetString(instance, "elementId", null);
                if (!string.IsNullOrWhiteSpace(one)) ids.Add(one);
            }
            return ids;
        }

        /// <summary>
        /// Returns the first instance whose instanceId matches exactly, so with duplicate ids only
        /// the earliest is reachable.
        /// </summary>
        private static Dictionary<string, object> FindInstance(Dictionary<string, object> assembly, string instanceId)
        {
            foreach (Dictionary<string, object> inst in Instances(assembly))
                if (JsonUtil.GetString(inst, "instanceId", "") == instanceId) return inst;
            throw new McpException("E_INSTANCE_NOT_FOUND", "instanceId not found: " + instanceId);
        }

        /// <summary>
        /// Builds exactly one kind of transform, checked in order: translation, then rotation, then
        /// scale. For example, a request with both "translation" and "scale" moves the geometry
        /// only.
        /// </summary>
        private static DTransform3d BuildTransform(Dictionary<string, object> p, Dictionary<string, object> instance, bool useInstanceOrigin)
        {
            DPoint3d center;
            if (JsonUtil.Has(p, "center")) center = JsonUtil.GetPoint(p, "center");
            else if (useInstanceOrigin)
            {
                List<double> origin = new List<double>();
                object storedOrigin;
                // The stored origin is converted with Units.MmToUor, so it is treated as
                // millimetres. An unreadable origin, or one with fewer than two values, becomes
                // (0, 0, 0), and a missing z becomes 0.
                if (instance.TryGetValue("origin", out storedOrigin)) { try { origin = JsonUtil.ToDoubleList(storedOrigin); } catch { } }
                if (origin.Count < 2) origin = new List<double> { 0, 0, 0 };
                double z = origin.Count > 2 ? origin[2] : 0;
                center = new DPoint3d(Units.MmToUor(origin[0]), Units.MmToUor(origin[1]), Units.MmToUor(z));
            }
            else center = new DPoint3d(0, 0, 0);

            if (JsonUtil.Has(p, "translation"))
            {
                List<double> t = JsonUtil.ToDoubleList(p["translation"]);
                double z = t.Count > 2 ? t[2] : 0;
                // Translation values are millimetres converted to model units. A missing z is
                // taken as 0.
                return DTransform3d.FromTranslation(Units.MmToUor(t[0]), Units.MmToUor(t[1]), Units.MmToUor(z));
            }
            if (JsonUtil.Has(p, "rotation_deg"))
                return DTransform3d.FromRotationAroundLine(center, new DVector3d(0, 0, 1), Angle.FromDegrees(JsonUtil.GetDouble(p, "rotation_deg", 0)));
            if (JsonUtil.Has(p, "scale"))
                return DTransform3d.FromUniformScaleAndFixedPoint(center, JsonUtil.GetDouble(p, "scale", 1));
            throw new McpException("E_INVALID_ARGUMENT", "translation, rotation_deg or scale is required");
        }

        private static void ApplyTransformToRegistry(Dictionary<string, object> instance, Dictionary<string, object> p, DTransform3d xfm)
        {
            // The record follows the one transform that BuildTransform applied, in the same order:
            // translation, then rotation, then scale. An origin with fewer than three values is
            // reset to zeros first.
            List<double> origin = new List<double>();
            object storedOrigin;
            if (instance.TryGetValue("origin", out storedOrigin)) { try { origin = JsonUtil.ToDoubleList(storedOrigin); } catch { } }
            if (origin.Count < 3) origin = new List<double> { 0, 0, 0 };
            // The stored origin moves by the translation. For example, origin [100, 0, 0] moved by
            // [10, 5] becomes [110, 5, 0].
            if (JsonUtil.Has(p, "translation"))
            {
                List<double> t = JsonUtil.ToDoubleList(p["translation"]);
                instance["origin"] = new List<double> { origin[0] + t[0], origin[1] + (t.Count > 1 ? t[1] : 0), origin[2] + (t.Count > 2 ? t[2] : 0) };
                return;
            }
            // A rotation or scale carries the origin round its pivot, the rotation adds to the
            // stored angle and the scale multiplies the stored scale.
            DPoint3d moved = xfm.Multiply(Units.PointFromMm(origin.ToArray()));
            instance["origin"] = new List<double>(Units.PointToMm(moved));
            if (JsonUtil.Has(p, "rotation_deg")) instance["rotation_deg"] = JsonUtil.GetDouble(instance, "rotation_deg", 0) + JsonUtil.GetDouble(p, "rotation_deg", 0);
            else instance["scale"] = JsonUtil.GetDouble(instance, "scale", 1) * JsonUtil.GetDouble(p, "scale", 1);
        }
    }
}
