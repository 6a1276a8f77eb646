/*
 * Plain stand-in for the CAD host: the element types of its API (Bentley.DgnPlatformNET.Elements)
 * that the add-in calls, written from those calls. An element is a handle on an element record.
 * A new element holds its own record until AddToModel stores it; an element read from a model is
 * a handle on the stored record. As in the host, ApplyTransform or a property change on a stored
 * element alters the handle's own copy, and ReplaceInModel or AddToModel writes it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bentley.GeometryNET;
using CadHost;

namespace Bentley.DgnPlatformNET.Elements
{
    /// <summary>
    /// The members take the default values counting up from 0, unlike the host's enum, whose
    /// members carry the host's own element type numbers, so casting an element type to or from a
    /// number gives other values here.
    /// </summary>
    public enum MSElementType { CellHeader, LineString, Shape, Text, Ellipse, Arc, Solid, MeshHeader, ParametricCell }

    public class Element
    {
        internal readonly DgnModel Model;
        internal ElementRecord Record;

        internal Element(DgnModel model = null, ElementRecord record = null) { Model = model; Record = record; }

        internal static ElementRecord NewRecord(DgnModel model, ElementKind kind, Element template)
        {
            var rec = new ElementRecord { Kind = kind, Level = model.File.ActiveLevel };
            if (template != null)
            {
                rec.Level = template.Record.Level;
                rec.Color = template.Record.Color;
                rec.Weight = template.Record.Weight;
            }
            return rec;
        }

        internal static Element Wrap(DgnModel model, ElementRecord rec)
        {
            switch (rec.Kind)
            {
                case ElementKind.LineString: return new LineStringElement(model, rec);
                case ElementKind.Shape: return new ShapeElement(model, rec);
                case ElementKind.Ellipse: return new EllipseElement(model, rec);
                case ElementKind.Arc: return new ArcElement(model, rec);
                case ElementKind.Text: return new TextElement(model, rec);
                case ElementKind.Solid: return new SurfaceOrSolidElement(model, rec);
                case ElementKind.Mesh: return new MeshHeaderElement(model, rec);
                case ElementKind.Cell: return new CellHeaderElement(model, rec);
                default: return new ParametricCellElement(model, rec);
            }
        }

        /// <summary>The index of the stored record with this element's id; -1 when it is not stored.</summary>
        private int StoredIndex { get { return Record.Id == 0 || Model.File.Data.Model(Model.Id) == null ? -1 : Model.Data.Elements.FindIndex(r => r.Id == Record.Id); } }
        internal bool IsStored { get { return StoredIndex >= 0; } }

        /// <summary>Marks the undo step before a stored element changes.</summary>
        internal void Touch() { if (IsStored) Model.File.Touch(); }

        /// <summary>Before an edit: a stored element's handle takes its own copy of the record.</summary>
        internal void Detach() { if (IsStored) Record = Serial.Clone(Record); }

        public ElementId ElementId { get { return ElementId.Of(Record.Id); } }
        public LevelId LevelId { get { return new LevelId { Value = Record.Level }; } }
        public DgnModel DgnModel { get { return Model; } }
        /// <summary>
        /// Only a null record counts as invalid; a deleted element still reports valid here, and
        /// IsDeleted tells that case apart.
        /// </summary>
        public bool IsValid { get { return Record != null; } }
        public bool IsDeleted { get { return Record.Deleted; } }
        public string Description { get { return TypeName; } }

        public MSElementType ElementType
        {
            get
            {
                switch (Record.Kind)
                {
                    case ElementKind.LineString: return MSElementType.LineString;
                    case ElementKind.Shape: return MSElementType.Shape;
                    case ElementKind.Ellipse: return MSElementType.Ellipse;
                    case ElementKind.Arc: return MSElementType.Arc;
                    case ElementKind.Text: return MSElementType.Text;
                    case ElementKind.Solid: return MSElementType.Solid;
                    case ElementKind.Mesh: return MSElementType.MeshHeader;
                    case ElementKind.Cell: return MSElementType.CellHeader;
                    default: return MSElementType.ParametricCell;
                }
            }
        }

        public string TypeName
        {
            get
            {
                switch (Record.Kind)
                {
                    case ElementKind.LineString: return "Line String";
                    case ElementKind.Shape: return "Shape";
                    case ElementKind.Ellipse: return "Ellipse";
                    case ElementKind.Arc: return "Arc";
                    case ElementKind.Text: return "Text";
                    case ElementKind.Solid: return "Solid";
                    case ElementKind.Mesh: return "Mesh";
                    case ElementKind.Cell: return "Cell";
                    default: return "Parametric Cell";
                }
            }
        }

        /// <summary>The components of a cell; null for an element that has none.</summary>
        public ChildElementCollection GetChildren()
        {
            return Record.Children == null ? null : new ChildElementCollection(Model, Record.Children);
        }

        /// <summary>Stores a new element under a new id; a stored element is written back as it is.</summary>
        public StatusInt AddToModel()
        {
            if (IsStored) return ReplaceInModel(this);
            if (Model.Data.ReadOnly) return StatusInt.Error;
            Model.File.Touch();
            Record.Id = Model.File.NewId();
            Record.Deleted = false;
            if (Record.Children != null)
                foreach (ElementRecord child in Record.Children) child.Id = Model.File.NewId();
            Model.Data.Elements.Add(Record);
            return StatusInt.Success;
        }

        public StatusInt ReplaceInModel(Element original)
        {
            int index = original.StoredIndex;
            if (index < 0) return StatusInt.Error;
            List<ElementRecord> list = original.Model.Data.Elements;
            if (list[index] != Record)
            {
                original.Model.File.Touch();
                ElementRecord copy = Serial.Clone(Record);
                copy.Id = original.Record.Id;
                list[index] = copy;
            }
            return StatusInt.Success;
        }

        public StatusInt DeleteFromModel()
        {
            int index = StoredIndex;
            if (index < 0) return StatusInt.Error;
            ElementRecord stored = Model.Data.Elements[index];
            Model.File.Touch();
            Model.Data.Elements.RemoveAt(index);
            stored.Deleted = Record.Deleted = true;
            return StatusInt.Success;
        }

        public StatusInt ApplyTransform(TransformInfo transform)
        {
            Detach();
            Records.Transform(Record, transform.Transform);
            return StatusInt.Success;
        }

        /// <summary>Asks for a redraw; the stand-in draws on demand, so nothing is kept.</summary>
        public void Invalidate() { }
    }

    public sealed class ChildElementCollection : IEnumerable<Element>
    {
        private readonly DgnModel m_model;
        private readonly List<ElementRecord> m_children;
        internal ChildElementCollection(DgnModel model, List<ElementRecord> children) { m_model = model; m_children = children; }

        public IEnumerator<Element> GetEnumerator()
        {
            foreach (ElementRecord child in m_children) yield return Element.Wrap(m_model, child);
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class LineStringElement : Element
    {
        internal LineStringElement(DgnModel model, ElementRecord rec) : base(model, rec) { }
        public LineStringElement(DgnModel model, Element template, DPoint3d[] points)
            : base(model, Path(model, ElementKind.LineString, template, points, false)) { }

        internal static ElementRecord Path(DgnModel model, ElementKind kind, Element template, DPoint3d[] points, bool closed)
        {
            ElementRecord rec = NewRecord(model, kind, template);
            rec.Geometry = new PathShape { Points = (DPoint3d[])points.Clone(), Closed = closed };
            return rec;
        }
    }

    public class ShapeElement : Element
    {
        internal ShapeElement(DgnModel model, ElementRecord rec) : base(model, rec) { }
        public ShapeElement(DgnModel model, Element template, DPoint3d[] points)
            : base(model, LineStringElement.Path(model, ElementKind.Shape, template, points, true)) { }
    }

    public class EllipseElement : Element
    {
        internal EllipseElement(DgnModel model, ElementRecord rec) : base(model, rec) { }
        public EllipseElement(DgnModel model, Element template, DEllipse3d ellipse)
            : base(model, Curve(model, ElementKind.Ellipse, template, ellipse)) { }

        internal static ElementRecord Curve(DgnModel model, ElementKind kind, Element template, DEllipse3d e)
        {
            ElementRecord rec = NewRecord(model, kind, template);
            rec.Geometry = new ArcShape { Center = e.Center, U = e.Vector0, V = e.Vector90, Start = e.Start, Sweep = e.Sweep };
            return rec;
        }
    }

    public class ArcElement : Element
    {
        internal ArcElement(DgnModel model, ElementRecord rec) : base(model, rec) { }
        public ArcElement(DgnModel model, Element template, DEllipse3d ellipse)
            : base(model, EllipseElement.Curve(model, ElementKind.Arc, template, ellipse)) { }
    }

    public class TextElement : Element
    {
        internal TextElement(DgnModel model, ElementRecord rec) : base(model, rec) { }
    }

    public static class TextHandlerBase
    {
        /// <summary>One line of text in the block's style: each character is Width wide and Height high.</summary>
        public static Element CreateElement(Element template, TextBlock block)
        {
            ElementRecord rec = Element.NewRecord(block.Model, ElementKind.Text, template);
            rec.Geometry = new TextShape
            {
                Origin = block.Origin, Text = block.Text,
                XAxis = new DVector3d(block.Style.Width, 0, 0), YAxis = new DVector3d(0, block.Style.Height, 0)
            };
            return new TextElement(block.Model, rec);
        }
    }

    public class SurfaceOrSolidElement : Element
    {
        internal SurfaceOrSolidElement(DgnModel model, ElementRecord rec) : base(model, rec) { }

        public SolidPrimitive GetSolidPrimitive()
        {
            return new SolidPrimitive { PrimitiveType = Record.SolidType, Shape = Serial.Clone(Record.Geometry) };
        }
    }

    /// <summary>Solids of the host's older kind; the stand-in never makes one.</summary>
    public abstract class SolidElement : Element { }

    public class MeshHeaderElement : Element
    {
        internal MeshHeaderElement(DgnModel model, ElementRecord rec) : base(model, rec) { }
        public MeshHeaderElement(DgnModel model, Element template, PolyfaceHeader mesh) : base(model, NewRecord(model, ElementKind.Mesh, template))
        {
            Record.Geometry = new MeshShape { Vertices = mesh.Vertices.ToArray(), Faces = mesh.Faces.ToArray() };
        }
    }

    public class CellHeaderElement : Element
    {
        internal CellHeaderElement(DgnModel model, ElementRecord rec) : base(model, rec) { }

        /// <summary>A new cell whose children are copies of the given elements.</summary>
        public static CellHeaderElement CreateOrphanCellElement(DgnModel model, string name, IEnumerable<Element> elements)
        {
            ElementRecord rec = NewRecord(model, ElementKind.Cell, null);
            rec.Name = name;
            rec.Children = new List<ElementRecord>();
            foreach (Element element in elements)
            {
                ElementRecord child = Serial.Clone(element.Record);
                child.Id = 0;
                rec.Children.Add(child);
            }
            return new CellHeaderElement(model, rec);
        }
    }

    /// <summary>Shared cells of the host; the stand-in never makes one.</summary>
    public abstract class SharedCellElement : Element { }
}
