/*
 * Builds a set of feature keys by checking through reflection whether specific types and public
 * methods exist in the loaded host API. Probe clears and refills the shared set, Has tests one
 * key, and All returns a sorted copy. All three depend on Probe having run; until then every key
 * is absent.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace MstMcp.Host
{
    /// <summary>
    /// Capability discovery by probing the loaded API: each probe checks that the
    /// required type or method exists in the running host.
    /// </summary>
    public static class Capabilities
    {
        private static readonly HashSet<string> s_all = new HashSet<string>(StringComparer.Ordinal);

        public static IList<string> All
        {
            get
            {
                // A new sorted list is built on each call, so callers cannot change the shared
                // set.
                List<string> list = new List<string>(s_all);
                list.Sort(StringComparer.Ordinal);
                return list;
            }
        }

        public static bool Has(string key)
        {
            return s_all.Contains(key);
        }

        public static void Probe()
        {
            s_all.Clear();
            // A typeof expression is never null, so keys tested only that way are added whenever
            // Probe runs and the referenced type loads.
            Add("element.create", typeof(LineStringElement) != null);
            Add("element.query", HasMethod(typeof(DgnModel), "GetElements") && HasMethod(typeof(DgnModel), "FindElementById"));
            Add("element.modify", HasMethod(typeof(Element), "ApplyTransform"));
            Add("element.delete", HasMethod(typeof(Element), "DeleteFromModel"));
            Add("element.properties", HasMethod(typeof(ElementPropertiesSetter), "Apply"));

            bool solidTypesOk = typeof(SolidPrimitive) != null && typeof(DraftingElementSchema) != null;
            Add("solid.primitive", solidTypesOk);
            Add("solid.extrusion", solidTypesOk && HasStaticMethod(typeof(SolidPrimitive), "CreateDgnExtrusion"));
            Add("solid.revolution", solidTypesOk && HasStaticMethod(typeof(SolidPrimitive), "CreateDgnRotationalSweep"));
            Add("solid.mesh", typeof(MeshHeaderElement) != null);

            Add("part.cell", HasStaticMethod(typeof(CellHeaderElement), "CreateOrphanCellElement"));
            Add("part.parametricCell", HasStaticMethod(typeof(ParametricCellElement), "Create"));

            Add("assembly.group", typeof(NamedGroup) != null);

            Add("drawing.model", HasMethod(typeof(DgnFile), "CreateNewModel"));
            Add("drawing.sheet", HasMethod(typeof(ModelInfo), "GetSheetDefinition"));
            Add("drawing.namedView", typeof(NamedView) != null);
            Add("drawing.placeView", HasMethod(typeof(DgnAttachment), "ApplyNamedView"));

            Add("level.create", HasMethod(typeof(FileLevelCache), "CreateLevel"));

            // These two keys are added without any check.
            Add("render.screenshot", true);
            Add("verify", true);
        }

        private static void Add(string key, bool ok)
        {
            if (ok) s_all.Add(key);
        }

        /// <summary>
        /// Matches by name only, ignoring parameters and overloads. GetMethods also returns public
        /// methods inherited from base types. A null type gives false.
        /// </summary>
        private static bool HasMethod(Type type, string name)
        {
            if (type == null) return false;
            foreach (System.Reflection.MethodInfo m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static))
            {
                if (m.Name == name) return true;
            }
            return false;
        }

        /// <summary>
        /// Like HasMethod but limited to static members, so an instance method of that name does
        /// not count.
        /// </summary>
        private static bool HasStaticMethod(Type type, string name)
        {
            if (type == null) return false;
            foreach (System.Reflection.MethodInfo m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name == name) return true;
            }
            return false;
        }
    }
}
