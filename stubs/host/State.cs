/*
 * Plain stand-in for the CAD host: the state behind its API, kept in memory. A design file holds
 * models, levels, named views, parametric definitions and eight views; a model holds element
 * records, named groups, attachments, parameters, parameter sets and constraints. The whole state
 * of a file is serialisable: the host saves it as its own file format and snapshots it for undo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Constraint2d;
using Bentley.GeometryNET;

namespace CadHost
{
    internal enum ElementKind { LineString, Shape, Ellipse, Arc, Text, Solid, Mesh, Cell, ParametricCell }

    [Serializable]
    internal sealed class ElementRecord
    {
        internal ulong Id;
        internal ElementKind Kind;
        internal int Level;
        internal uint Color, Weight;
        internal Shape Geometry;
        internal SolidPrimitiveType SolidType;
        /// <summary>Cells: the cell name and the child records.</summary>
        internal string Name;
        internal List<ElementRecord> Children;
        /// <summary>Parametric cells: the definition, the parameter set and the placement.</summary>
        internal string Definition, ParameterSet;
        internal DTransform3d Placement;
        internal bool Deleted;
    }

    [Serializable]
    internal sealed class LevelData
    {
        internal int Id;
        internal string Name;
        internal uint Color, Weight;
    }

    /// <summary>A view: Origin is the world point at its lower-left back corner, Delta its size in view axes.</summary>
    [Serializable]
    internal sealed class ViewData
    {
        internal DPoint3d Origin, Delta;
        internal DMatrix3d Rotation = DMatrix3d.Identity;
        internal int RootModel;
        internal string RenderMode = "wireframe";
    }

    [Serializable]
    internal sealed class NamedViewData
    {
        internal ulong Id;
        internal string Name, Description = "";
        internal ViewData View;
    }

    [Serializable]
    internal sealed class NamedGroupData
    {
        internal string Name;
        internal List<ulong> Members = new List<ulong>();
    }

    [Serializable]
    internal sealed class AttachmentData
    {
        internal ulong Id;
        internal string FileName, ModelName, LogicalName;
        internal int NestDepth;
        internal bool Displayed = true, Clipped;
        internal DPoint3d MasterOrigin, RefOrigin;
        internal double StoredScale = 1;
        internal string NamedView;
        internal DMatrix3d Rotation = DMatrix3d.Identity;
    }

    [Serializable]
    internal sealed class SheetData
    {
        internal bool Enabled;
        internal string Name = "", Form = "";
        internal uint Number;
        internal double Width, Height;
        internal DPoint2d Origin;
        internal double PlotScale = 1;
    }

    [Serializable]
    internal sealed class ParameterData
    {
        internal string Label, Access;
        internal ParameterType Type;
        internal double Value;
        internal string Text;
    }

    [Serializable]
    internal sealed class ParameterSetData
    {
        internal string Name;
        internal Dictionary<string, string> Values = new Dictionary<string, string>();
    }

    [Serializable]
    internal sealed class ConstraintData
    {
        internal Constraint2dType Type;
        internal ulong[] Elements;
        internal int Index1, Index2;
        internal double Value;
        internal string Variable;
    }

    [Serializable]
    internal sealed class ModelData
    {
        internal int Id;
        internal string Name;
        internal DgnModelType Type;
        internal bool Is3d, ReadOnly;
        internal SheetData Sheet;
        internal List<ElementRecord> Elements = new List<ElementRecord>();
        internal List<NamedGroupData> Groups = new List<NamedGroupData>();
        internal List<AttachmentData> Attachments = new List<AttachmentData>();
        internal List<ParameterData> Parameters = new List<ParameterData>();
        internal List<ParameterSetData> Sets = new List<ParameterSetData>();
        internal List<ConstraintData> Constraints = new List<ConstraintData>();
    }

    [Serializable]
    internal sealed class DefinitionData
    {
        internal ulong Id;
        internal string Name;
        internal int Model;
    }

    [Serializable]
    internal sealed class FileData
    {
        internal const int DefaultLevel = 64;
        /// <summary>Every model: the master unit is the millimetre, 10 UOR each.</summary>
        internal const double UorPerMaster = 10, UorPerMeter = 10000;

        internal List<ModelData> Models = new List<ModelData>();
        internal List<LevelData> Levels = new List<LevelData>();
        internal List<NamedViewData> NamedViews = new List<NamedViewData>();
        internal List<DefinitionData> Definitions = new List<DefinitionData>();
        internal ViewData[] Views = new ViewData[8];
        internal ulong NextId = 1;
        internal int NextModel;

        /// <summary>A new design: one 3D model Default, the level Default and eight top views.</summary>
        internal static FileData NewDesign()
        {
            var data = new FileData();
            data.Models.Add(new ModelData { Id = data.NextModel++, Name = "Default", Type = DgnModelType.Normal, Is3d = true });
            data.Levels.Add(new LevelData { Id = DefaultLevel, Name = "Default" });
            for (int i = 0; i < data.Views.Length; i++)
                data.Views[i] = new ViewData { Delta = new DPoint3d(10000, 10000, 0) };
            return data;
        }

        internal ModelData Model(int id) { return Models.Find(m => m.Id == id); }
        internal ModelData Model(string name) { return Models.Find(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
    }

    /// <summary>Copies, stores and reads the state with the binary formatter.</summary>
    internal static class Serial
    {
        internal static byte[] Bytes(object value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        internal static T Read<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
                return (T)new BinaryFormatter().Deserialize(stream);
        }

        internal static T Clone<T>(T value) { return Read<T>(Bytes(value)); }
    }
}
