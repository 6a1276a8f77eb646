/*
 * Plain stand-in for the CAD host: the parameter, component definition and parametric cell types
 * of its API that the add-in calls, written from those calls. A model keeps parameter definitions
 * (active values in master units; angles in radians) and named parameter sets. A component
 * definition model becomes a cell definition with CreateCellDefinition, which also makes the model
 * DgnComponentCell_<name> whose graphics every placed parametric cell shows through its placement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using CadHost;

namespace Bentley.DgnPlatformNET
{
    public enum ParameterType { Distance, Angle, Area, Scalar, Int, Boolean, String, Custom }
    public enum ParameterStatus { Success, Error, DuplicateName, NotFound }
    public enum UpdateParametricCellDefStatus { Success, Error }
    public struct ParameterCsvSectionPresenceFlags { }
    public sealed class ParametricCellRemapTable { }

    public sealed class ParameterDefinition
    {
        internal readonly ParameterData Data;
        internal ParameterDefinition(ParameterData data) { Data = data; }
        public ParameterType Type { get { return Data.Type; } }
        public string AccessString { get { return Data.Access; } }
        public string DisplayLabel { get { return Data.Label; } }
    }

    public sealed class ParameterSet
    {
        internal readonly ParameterSetData Data;
        internal ParameterSet(DgnModel host, ParameterSetData data) { HostModel = host; Data = data; }
        public string Name { get { return Data.Name; } }
        public DgnModel HostModel { get; private set; }
    }

    /// <summary>The parameter definitions of one model.</summary>
    public class ParameterDefinitions
    {
        internal readonly DgnModel Model;
        internal ParameterDefinitions(DgnModel model) { Model = model; }

        internal static IList<ParameterSet> Sets(DgnModel model)
        {
            return model.Data.Sets.Select(s => new ParameterSet(model, s)).ToList();
        }

        public EditParameterDefinitions GetForEdit()
        {
            return Model.IsReadOnly ? null : new EditParameterDefinitions(Model);
        }

        public ParameterDefinition FindByLabel(string label)
        {
            ParameterData data = Model.Data.Parameters.Find(p => p.Label == label);
            return data == null ? null : new ParameterDefinition(data);
        }

        public ParameterDefinition FindByAccessString(string access)
        {
            ParameterData data = Model.Data.Parameters.Find(p => p.Access == access);
            return data == null ? null : new ParameterDefinition(data);
        }

        public IList<ParameterDefinition> GetParameterDefinitions()
        {
            return Model.Data.Parameters.Select(p => new ParameterDefinition(p)).ToList();
        }

        /// <summary>The definition's value in each set, by set name.</summary>
        public object GetParameterSetValues(ParameterDefinition definition, IList<ParameterSet> sets, ParameterCsvSectionPresenceFlags flags)
        {
            var values = new Dictionary<string, object>();
            foreach (ParameterSet set in sets)
            {
                string text;
                values[set.Name] = set.Data.Values.TryGetValue(definition.DisplayLabel, out text) ? text : null;
            }
            return values;
        }
    }

    public sealed class EditParameterDefinitions : ParameterDefinitions
    {
        internal EditParameterDefinitions(DgnModel model) : base(model) { }

        public static EditParameterDefinitions GetForModel(DgnModel model)
        {
            return model == null || model.IsReadOnly ? null : new EditParameterDefinitions(model);
        }

        /// <summary>
        /// The hidden flag is ignored in this stub, so every added parameter is stored the same
        /// way; in the host, a hidden parameter is kept out of the parameter list shown to the
        /// user.
        /// </summary>
        private ParameterStatus Add(string label, ParameterType type, double value, string text, bool hidden)
        {
            if (string.IsNullOrWhiteSpace(label)) return ParameterStatus.Error;
            if (FindByLabel(label) != null) return ParameterStatus.DuplicateName;
            Model.File.Touch();
            Model.Data.Parameters.Add(new ParameterData { Label = label, Access = label.Replace(" ", ""), Type = type, Value = value, Text = text });
            return ParameterStatus.Success;
        }

        public ParameterStatus Add(string label, string value, bool hidden) { return Add(label, ParameterType.String, 0, value, hidden); }
        public ParameterStatus Add(string label, bool value, bool hidden) { return Add(label, ParameterType.Boolean, value ? 1 : 0, value.ToString(), hidden); }
        public ParameterStatus Add(string label, int value, bool hidden) { return Add(label, ParameterType.Int, value, null, hidden); }
        public ParameterStatus Add(string label, ParameterType type, double value, bool hidden) { return Add(label, type, value, null, hidden); }

        /// <summary>Writes values given as text into a set; a number is divided by factor (display units per stored unit).</summary>
        public bool SetParameterSetValues(ParameterSet set, Dictionary<string, string> values, double factor)
        {
            bool all = true;
            Model.File.Touch();
            foreach (KeyValuePair<string, string> kv in values)
            {
                ParameterDefinition def = FindByLabel(kv.Key) ?? FindByAccessString(kv.Key);
                if (def == null) { all = false; continue; }
                double number = 0;
                bool numeric = def.Type != ParameterType.String && def.Type != ParameterType.Boolean
                    && double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                set.Data.Values[def.DisplayLabel] = numeric
                    ? (number / (factor == 0 ? 1 : factor)).ToString("R", CultureInfo.InvariantCulture)
                    : kv.Value;
            }
            return all;
        }

        /// <summary>Takes the pending edits as the active values; the stand-in applies edits at once.</summary>
        public void UpdateActiveValue() { }

        public ParameterStatus SetActiveValue(double value, string accessString)
        {
            ParameterDefinition def = FindByAccessString(accessString);
            if (def == null) return ParameterStatus.NotFound;
            Model.File.Touch();
            def.Data.Value = value;
            DependencyManager.Changed.Add(Tuple.Create(Model.File, Model.Id, def.DisplayLabel));
            return ParameterStatus.Success;
        }
    }

    public sealed class DgnComponentDefinitionHandler
    {
        private readonly DgnModel m_model;
        private DgnComponentDefinitionHandler(DgnModel model) { m_model = model; }

        /// <summary>The handler of a component definition model; null for any other model.</summary>
        public static DgnComponentDefinitionHandler GetForModel(DgnModel model)
        {
            return model != null && model.Data.Type == DgnModelType.DgnComponentDefinition ? new DgnComponentDefinitionHandler(model) : null;
        }

        public DgnComponentDefinitionModelHandler DefinitionModelHandler { get { return new DgnComponentDefinitionModelHandler(m_model); } }
        public ParameterDefinitions GetParameterDefinitions() { return new ParameterDefinitions(m_model); }
    }

    public sealed class DgnComponentDefinitionModelHandler
    {
        private readonly DgnModel m_model;
        internal DgnComponentDefinitionModelHandler(DgnModel model) { m_model = model; }

        public IList<ParameterSet> ParameterSets { get { return ParameterDefinitions.Sets(m_model); } }

        /// <summary>A new set holding the active values; an existing set of that name is returned as it is.</summary>
        public ParameterSet CreateParameterSet(string name, string description, ParameterSet copyFrom)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            ParameterSetData data = m_model.Data.Sets.Find(s => s.Name == name);
            if (data == null)
            {
                m_model.File.Touch();
                data = new ParameterSetData { Name = name };
                foreach (ParameterData p in m_model.Data.Parameters)
                    data.Values[p.Label] = p.Text ?? p.Value.ToString("R", CultureInfo.InvariantCulture);
                if (copyFrom != null)
                    foreach (KeyValuePair<string, string> kv in copyFrom.Data.Values) data.Values[kv.Key] = kv.Value;
                m_model.Data.Sets.Add(data);
            }
            return new ParameterSet(m_model, data);
        }

        /// <summary>Makes the definition element and the cell model that holds the definition's graphics.</summary>
        public ParameterStatus CreateCellDefinition(DgnFile file)
        {
            string name = m_model.ModelName;
            if (file.Data.Definitions.Any(d => d.Name == name)) return ParameterStatus.DuplicateName;
            DgnModelStatus status;
            if (file.CreateNewModel(out status, Records.CellModelPrefix + name, DgnModelType.Normal, m_model.Is3d, null) == null)
                return ParameterStatus.Error;
            file.Data.Definitions.Add(new DefinitionData { Id = file.NewId(), Name = name, Model = m_model.Id });
            return ParameterStatus.Success;
        }

        /// <summary>Instances read the definition's sets and graphics live, so there is nothing to copy.</summary>
        public UpdateParametricCellDefStatus UpdateCellDefinition(DgnFile file, ParametricCellRemapTable remap)
        {
            return file.Data.Definitions.Any(d => d.Model == m_model.Id) ? UpdateParametricCellDefStatus.Success : UpdateParametricCellDefStatus.Error;
        }
    }
}

namespace Bentley.DgnPlatformNET.Elements
{
    public sealed class ParametricCellDefinitionElement
    {
        private readonly DgnFile m_file;
        private readonly DefinitionData m_data;
        private ParametricCellDefinitionElement(DgnFile file, DefinitionData data) { m_file = file; m_data = data; }

        internal DgnModel DefinitionModel { get { return m_file.Model(m_data.Model); } }
        internal string Name { get { return m_data.Name; } }

        public ElementId ElementId { get { return ElementId.Of(m_data.Id); } }
        public IList<ParameterSet> ParameterSets { get { return ParameterDefinitions.Sets(DefinitionModel); } }
        public ParameterDefinitions GetParameterDefinitions() { return new ParameterDefinitions(DefinitionModel); }

        public static ParametricCellDefinitionElement FindByName(string name, DgnFile file)
        {
            DefinitionData data = file.Data.Definitions.Find(d => d.Name == name);
            return data == null ? null : new ParametricCellDefinitionElement(file, data);
        }

        /// <summary>Deletes the definition, its cell model and every cell placed from it.</summary>
        public static StatusInt DeleteDefinitionAndCells(string name, DgnFile file)
        {
            if (FindByName(name, file) == null) return StatusInt.Error;
            file.Touch();
            foreach (ModelData model in file.Data.Models)
                model.Elements.RemoveAll(e => e.Kind == ElementKind.ParametricCell && e.Definition == name);
            file.Data.Models.RemoveAll(m => m.Name == Records.CellModelPrefix + name);
            file.Data.Definitions.RemoveAll(d => d.Name == name);
            return StatusInt.Success;
        }

        public static uint DeleteUnusedDefinitions(DgnFile file)
        {
            uint count = 0;
            foreach (DefinitionData d in file.Data.Definitions.ToList())
            {
                bool used = file.Data.Models.Any(m => m.Elements.Any(e => e.Kind == ElementKind.ParametricCell && e.Definition == d.Name));
                if (!used && DeleteDefinitionAndCells(d.Name, file) == StatusInt.Success) count++;
            }
            return count;
        }
    }

    public sealed class ParametricCellElement : Element
    {
        internal ParametricCellElement(DgnModel model, ElementRecord rec) : base(model, rec) { }

        public static ParametricCellElement Create(ParametricCellDefinitionElement definition, string parameterSet, DgnModel model)
        {
            if (definition == null || !definition.ParameterSets.Any(s => s.Name == parameterSet)) return null;
            ElementRecord rec = NewRecord(model, ElementKind.ParametricCell, null);
            rec.Definition = definition.Name;
            rec.ParameterSet = parameterSet;
            rec.Placement = DTransform3d.Identity;
            return new ParametricCellElement(model, rec);
        }

        public DPoint3d Origin
        {
            get { DVector3d t = Record.Placement.Translation; return new DPoint3d(t.X, t.Y, t.Z); }
            set
            {
                Touch();
                DTransform3d placement = Record.Placement;
                placement.Translation = new DVector3d(value.X, value.Y, value.Z);
                Record.Placement = placement;
            }
        }

        public StatusInt CalcElementRange(out DRange3d range)
        {
            range = Records.Range(Record, Model.File.Data);
            return range.Low.X <= range.High.X ? StatusInt.Success : StatusInt.Error;
        }

        /// <summary>Success when the definition and its parameter set still exist.</summary>
        public StatusInt ValidatePresentationWithStatus()
        {
            ParametricCellDefinitionElement def = ParametricCellDefinitionElement.FindByName(Record.Definition, Model.File);
            return def != null && def.ParameterSets.Any(s => s.Name == Record.ParameterSet) ? StatusInt.Success : StatusInt.Error;
        }
    }
}
