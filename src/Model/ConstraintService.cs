/*
 * Validates and adds 2D geometric constraints to elements of the active 2D model, and creates and
 * sets the named parameters that drive them. Add resolves the constraint type, checks the element
 * count against a fixed allow-list, and refuses to mix Coincident and parameter-bound constraints
 * in one model, using two static per-model records. It then converts the millimetre or degree
 * value to native units, creates the parameter if needed, and calls the native AddConstraint
 * inside an undo group. Afterwards it sets the parameter so the geometry follows at once. SetValue
 * later changes a parameter and reprocesses dependents, and the per-model records only grow for
 * the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Constraint2d;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET;
using MstMcp.Bridge;

// 2D driving constraints.
// Wraps the native Constraint2dManager.AddConstraint overloads. On 10.17 the
// native call rejects or faults on some combinations, so every Add is
// pre-validated against the supported combinations and a SEH fault is mapped
// to a clean error.
namespace MstMcp.Model
{
    public static class ConstraintService
    {
        // Models (file|model) that hold parameter-bound constraints.
        private static readonly Dictionary<string, bool> s_variableModels =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // Models (file|model) that hold a Coincident constraint. Coincident and
        // parameter-bound constraints in the same model crash 10.17.
        private static readonly Dictionary<string, bool> s_coincidentModels =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The key uses the active file's name rather than a file taken from the model, and an
        /// empty file part when no file is active. With the case-insensitive comparer,
        /// "A.dgn|Default" and "a.dgn|default" share one entry.
        /// </summary>
        private static string ModelKey(DgnModel model)
        {
            DgnFile file = Session.Instance.GetActiveDgnFile();
            return (file == null ? "" : file.GetFileName()) + "|" + model.ModelName;
        }

        /// <summary>
        /// Here force skips every check. Without it, for example, Distance with two element ids
        /// gives count 2, which is not 1, so ok is false and the call throws
        /// E_CONSTRAINT_UNSUPPORTED.
        /// </summary>
        private static void ValidateCombination(Constraint2dType type, int count, bool force)
        {
            if (force) return;
            bool ok;
            switch (type)
            {
                case Constraint2dType.Distance:
                case Constraint2dType.Radius:
                case Constraint2dType.Major_Radius:
                case Constraint2dType.Minor_Radius:
                case Constraint2dType.Area:
                case Constraint2dType.Perimeter:
                case Constraint2dType.Horizontal:
                case Constraint2dType.Vertical:
                    ok = count == 1;
                    break;
                case Constraint2dType.Coincident:
                    ok = count == 2;
                    break;
                // Every type not listed above is refused unless forced, including Angle, Parallel,
                // Tangent and Fix.
                default:
                    ok = false;
                    break;
            }
            if (!ok)
                throw new McpException("E_CONSTRAINT_UNSUPPORTED",
                    type + " with " + count + " element(s) is not supported by MicroStation 10.17 (native AddConstraint rejects it or faults); "
                    + "pass force=true to try anyway",
                    new Dictionary<string, object> { { "type", type.ToString() }, { "elementCount", count } });
        }

        /// <summary>
        /// The parameter p is ignored and the catalogue is built by hand, so it must be kept in
        /// step with ValidateCombination whenever the allow-list changes.
        /// </summary>
        public static Dictionary<string, object> Types(Dictionary<string, object> p)
        {
            var supported = new List<object>();
            var unsupported = new List<object>();
            supported.Add(Describe("Distance", "one element", true, "line length; value in mm, optional variable drives geometry"));
            supported.Add(Describe("Radius", "one element", true, "arc/circle radius; value in mm, optional variable drives geometry"));
            supported.Add(Describe("Major_Radius", "one element", true, "ellipse major radius"));
            supported.Add(Describe("Minor_Radius", "one element", true, "ellipse minor radius"));
            supported.Add(Describe("Area", "one closed element", false, "closed profile area in mm2; value applied on creation"));
            supported.Add(Describe("Perimeter", "one closed element", false, "closed profile perimeter in mm; value applied on creation"));
            supported.Add(Describe("Horizontal", "one line", false, "line becomes horizontal"));
            supported.Add(Describe("Vertical", "one line", false, "line becomes vertical"));
            supported.Add(Describe("Coincident", "two elements", false, "2D point coincidence between two element primitives"));
            // These are display names only; "Distance (two elements)" describes a count case
            // rejected by ValidateCombination, not an enum member.
            foreach (string name in new[] { "Fix", "Parallel", "Perpendicular", "Equal", "Equal_Distance", "Angle", "Concentric", "Tangent", "Distance (two elements)" })
                unsupported.Add(new Dictionary<string, object> { { "type", name }, { "reason", "MicroStation 10.17 native AddConstraint rejects or faults on this combination (verified by probing Constraint2dElement.dll)" } });
            return Envelope.Ok(new Dictionary<string, object> { { "supported", supported }, { "unsupported", unsupported },
                { "note", "values are millimetres (areas in mm2, angles in degrees); pass variable to bind a parameter and drive it with constraint.setValue" } });
        }

        /// <summary>
        /// The order matters: resolve the type, pick and check the model, validate the count and
        /// conflicts, create the variable, add the constraint, then drive the variable. Each check
        /// throws before anything is added to the model.
        /// </summary>
        public static Dictionary<string, object> Add(Dictionary<string, object> p)
        {
            string typeName = JsonUtil.GetString(p, "type", "");
            Constraint2dType type;
            int typeValue = JsonUtil.GetInt(p, "typeValue", -1);
            // A non-negative typeValue takes precedence over the name and is cast directly. When
            // it is absent it defaults to -1, and the name is then parsed case-insensitively.
            if (typeValue >= 0) type = (Constraint2dType)typeValue;
            else if (!Enum.TryParse(typeName, true, out type))
                throw new McpException("E_INVALID_ARGUMENT", "unknown constraint type: " + typeName);

            List<string> elementIds = JsonUtil.GetStringList(p, "elementIds");
            if (elementIds.Count == 0) throw new McpException("E_INVALID_ARGUMENT", "elementIds is required");

            string model = JsonUtil.GetString(p, "model", null);
            // Switching the active model is a side effect that remains after this call, even when
            // a later check throws.
            if (!string.IsNullOrWhiteSpace(model)) ModelService.SetActive(new Dictionary<string, object> { { "model", model } });
            DgnModel dm = SessionService.GetActiveModel();
            if (dm.Is3d)
                throw new McpException("E_CONSTRAINT_2D_ONLY", "2D constraints require a 2D model; create one with mst_model_create(name=..., is_3d=false) and activate it");

            bool force = JsonUtil.GetBool(p, "force", false);
            ValidateCombination(type, elementIds.Count, force);

            string key = ModelKey(dm);
            string variable = JsonUtil.GetString(p, "variable", null);
            bool wantsVariable = !string.IsNullOrWhiteSpace(variable);
            // Both conflict checks see only constraints recorded by this class in this process, so
            // constraints that already exist in a model are not detected. A Coincident that itself
            // asks for a variable is refused as well.
            if (!force && type == Constraint2dType.Coincident && (wantsVariable || s_variableModels.ContainsKey(key)))
                throw new McpException("E_CONSTRAINT_CONFLICT", "Coincident cannot be combined with parameter-bound constraints in the same model on 10.17 (it crashes MicroStation); use a separate model");
            if (!force && wantsVariable && s_coincidentModels.ContainsKey(key))
                throw new McpException("E_CONSTRAINT_CONFLICT", "parameter-bound constraints cannot be combined with Coincident in the same model on 10.17 (it crashes MicroStation); use a separate model");

            // Elements enter the agenda in the order of elementIds.
            var agenda = new ElementAgenda();
            foreach (string id in elementIds)
                agenda.Insert(ElementUtil.GetElement(id), false);

            int primitive1 = JsonUtil.GetInt(p, "primitive1", 0);
            int subIndex1 = JsonUtil.GetInt(p, "subIndex1", 0);
            // primitive2 defaults to 1 when more than one element is given, and to 0 otherwise.
            int primitive2 = JsonUtil.GetInt(p, "primitive2", elementIds.Count > 1 ? 1 : 0);
            int subIndex2 = JsonUtil.GetInt(p, "subIndex2", 0);
            double value = JsonUtil.GetDouble(p, "value", 0);
            double nativeValue = ToNativeValue(value, type, dm);
            // The parameter is created before the native call, so it stays in the model even when
            // AddConstraint later fails or is rejected.
            if (wantsVariable)
                EnsureVariable(dm, variable, type, value);

            StatusInt status;
            // The undo group covers only the native call, and EndUndoGroup runs in finally so the
            // group is closed even after a native fault.
            Session.Instance.StartUndoGroup();
            try
            {
                status = Constraint2dManager.AddConstraint(agenda, type,
                    primitive1, subIndex1, primitive2, subIndex2, nativeValue, variable);
            }
            catch (SEHException se)
            {
                // The native fault becomes an E_CONSTRAINT_NATIVE_ERROR error carrying only the
                // exception message.
                throw new McpException("E_CONSTRAINT_NATIVE_ERROR", se.Message);
            }
            finally
            {
                Session.Instance.EndUndoGroup();
            }
            if (status != StatusInt.Success)
                throw new McpException("E_CONSTRAINT_REJECTED", "AddConstraint returned " + status);

            // The model is recorded only after a successful add, so a failed Coincident does not
            // block later parameter-bound constraints.
            if (type == Constraint2dType.Coincident)
                s_coincidentModels[key] = true;

            string variableStatus = null;
            if (wantsVariable)
            {
                // The model is marked as parameter-bound even when the definition lookup below
                // finds nothing.
                s_variableModels[key] = true;
                // A variable-bound constraint does not drive its shape until the
                // variable is set and the dependency set is processed. Set it now
                // so the element matches value immediately.
                EditParameterDefinitions defs = EditParameterDefinitions.GetForModel(dm);
                ParameterDefinition def = defs == null ? null : defs.FindByLabel(variable);
                if (def != null)
                {
                    // The status of setting the parameter is returned as text instead of being
                    // thrown, so a failed set still yields an Ok result.
                    variableStatus = defs.SetActiveValue(ToMasterValue(value, def.Type, dm), def.AccessString).ToString();
                    DependencyManager.ProcessAffected();
                }
            }

            // The state version is bumped only after the constraint has been added and any
            // variable set.
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "type", type.ToString() },
                { "elementIds", elementIds },
                { "primitive1", primitive1 }, { "subIndex1", subIndex1 },
                { "primitive2", primitive2 }, { "subIndex2", subIndex2 },
                { "value", value }, { "valueNative", nativeValue }, { "variable", variable },
                { "variableStatus", variableStatus },
                { "status", status.ToString() }
            });
        }

        private static Dictionary<string, object> Describe(string type, string arity, bool variableDriven, string note)
        {
            return new Dictionary<string, object> { { "type", type }, { "arity", arity }, { "variableDriven", variableDriven }, { "verified", true }, { "note", note } };
        }
        /// <summary>
        /// The variable is looked up by label in the active model's parameter definitions, and a
        /// missing or empty name gives E_NOT_FOUND. Nothing checks that a constraint uses it.
        /// </summary>
        public static Dictionary<string, object> SetValue(Dictionary<string, object> p)
        {
            string model = JsonUtil.GetString(p, "model", null);
            if (!string.IsNullOrWhiteSpace(model)) ModelService.SetActive(new Dictionary<string, object> { { "model", model } });
            DgnModel dm = SessionService.GetActiveModel();
            string name = JsonUtil.GetString(p, "variable", "");
            double value = JsonUtil.GetDouble(p, "value", 0);
            EditParameterDefinitions defs = EditParameterDefinitions.GetForModel(dm);
            ParameterDefinition def = defs == null ? null : defs.FindByLabel(name);
            if (def == null) throw new McpException("E_NOT_FOUND", "variable not found: " + name);
            double nativeValue = ToMasterValue(value, def.Type, dm);
            ParameterStatus status;
            Session.Instance.StartUndoGroup();
            try
            {
                status = defs.SetActiveValue(nativeValue, def.AccessString);
                // Dependencies are processed inside the same undo group, so the value change and
                // the geometry it drives undo as one step.
                DependencyManager.ProcessAffected();
            }
            finally
            {
                Session.Instance.EndUndoGroup();
            }
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "model", dm.ModelName }, { "variable", name }, { "value", value },
                { "valueNative", nativeValue }, { "status", status.ToString() }
            });
        }

        // Variables bound to constraints must be parameter definitions on the
        // active model. Create them on demand (type/value taken from the
        // constraint itself; length travels in mm).
        private static void EnsureVariable(DgnModel model, string label, Constraint2dType type, double value)
        {
            // An existing label is reused as is, so its type and current value are left unchanged;
            // the value is applied afterwards by Add.
            EditParameterDefinitions defs = EditParameterDefinitions.GetForModel(model);
            if (defs == null)
                throw new McpException("E_CONSTRAINT_VARIABLE", "model has no parameter definitions: " + model.ModelName);
            if (defs.FindByLabel(label) != null)
                return;
            // With null text the parameter type always comes from the constraint type: Area,
            // Angle, or Distance for everything else.
            ParameterType vt = ParseParameterType(null, type);
            double native = ToMasterValue(value, vt, model);
            ParameterStatus st = defs.Add(label, vt, native, false);
            if (st != ParameterStatus.Success)
                throw new McpException("E_CONSTRAINT_VARIABLE", "failed to add variable " + label + ": " + st);
        }

        // Variables travel in millimetres (degrees for angles).
        private static double ToMasterValue(double value, ParameterType type, DgnModel model)
        {
            // Angles go from degrees to radians, so 90 becomes about 1.5708.
            if (type == ParameterType.Angle)
                return value * Math.PI / 180.0;
            ModelInfo mi = model.GetModelInfo();
            // The ratio is metres per master unit, and a non-positive UorPerMeter falls back to
            // 1.0, treating the master unit as a metre. Traced: with master units in metres the
            // ratio is 1 and mmToMaster is 0.001, so 25 becomes 0.025. With master units in
            // millimetres the ratio is 0.001 and mmToMaster is 1, so 25 stays 25.
            double metersPerMaster = mi.UorPerMeter <= 0 ? 1.0 : mi.UorPerMaster / mi.UorPerMeter;
            double mmToMaster = 1.0 / (1000.0 * metersPerMaster);
            // Areas scale by the square, so 100 mm2 with metre master units gives 100 × 0.001 ×
            // 0.001 = 0.0001.
            if (type == ParameterType.Area)
                return value * mmToMaster * mmToMaster;
            return value * mmToMaster;
        }

        // Add() takes the raw native value: radians for angle-driven constraints,
        // UOR for lengths, native area units for area. Pass-through for the rest.
        private static double ToNativeValue(double value, Constraint2dType type, DgnModel model)
        {
            // This converts to radians like ToMasterValue, but it tests the constraint type rather
            // than the parameter type.
            if (type == Constraint2dType.Angle)
                return value * Math.PI / 180.0;
            // These types pass the value through unscaled.
            if (type == Constraint2dType.Equal || type == Constraint2dType.Horizontal || type == Constraint2dType.Vertical ||
                type == Constraint2dType.Perpendicular || type == Constraint2dType.Tangent || type == Constraint2dType.Coincident ||
                type == Constraint2dType.Parallel || type == Constraint2dType.Concentric || type == Constraint2dType.Equal_Distance ||
                type == Constraint2dType.Fix)
                return value;
            // This is UOR per millimetre, with no guard against a zero UorPerMeter. Traced:
            // UorPerMeter 10000 gives 10, so 25 mm becomes 250 UOR and 100 mm2 becomes 100 × 10 ×
            // 10 = 10000.
            double uorPerMm = model.GetModelInfo().UorPerMeter / 1000.0;
            if (type == Constraint2dType.Area)
                return value * uorPerMm * uorPerMm;
            return value * uorPerMm;
        }

        /// <summary>
        /// Text, when given, is parsed case-insensitively and takes precedence over the constraint
        /// type; otherwise the type maps Area to Area, Angle to Angle, and everything else to
        /// Distance.
        /// </summary>
        private static ParameterType ParseParameterType(string text, Constraint2dType type)
        {
            ParameterType t;
            if (!string.IsNullOrWhiteSpace(text) && Enum.TryParse(text, true, out t))
                return t;
            if (type == Constraint2dType.Area) return ParameterType.Area;
            if (type == Constraint2dType.Angle) return ParameterType.Angle;
            return ParameterType.Distance;
        }
    }
}
