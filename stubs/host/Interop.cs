/*
 * Plain stand-in for the CAD host: the automation (interop) types of its API
 * (Bentley.Interop.MicroStationDGN) that the add-in calls, written from those calls. They work on
 * the session's active design file like the .NET types do; coordinates here are in master units.
 * A model reference keeps a selection of element ids, which the DELETE ELEMENT key-in uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using CadHost;

namespace Bentley.Interop.MicroStationDGN
{
    public struct Point3d
    {
        public double X, Y, Z;
    }

    public struct Range3d
    {
        public Point3d Low, High;
    }

    public struct Matrix3d
    {
        internal DMatrix3d Value;
    }

    public enum MsdModelType { Normal, Sheet, Drawing, DgnComponentDefinition }

    public class Application
    {
        private static DgnFile File { get { return Session.Instance.ActiveFile; } }

        public bool HasActiveDesignFile { get { return File != null; } }
        public DesignFile ActiveDesignFile { get { return File == null ? null : new DesignFile(File); } }
        public ModelReference ActiveModelReference { get { return File == null ? null : new ModelReference(File, File.ActiveModel); } }
        public Matrix3d Matrix3dIdentity() { return new Matrix3d { Value = DMatrix3d.Identity }; }
    }

    public class DesignFile
    {
        private readonly DgnFile m_file;
        internal DesignFile(DgnFile file) { m_file = file; }

        public IEnumerable<ModelReference> Models { get { return m_file.Data.Models.Select(m => new ModelReference(m_file, m.Id)).ToList(); } }
        public Fence Fence { get { return new Fence(m_file); } }
        public Views Views { get { return new Views(m_file); } }
    }

    public class Views
    {
        private readonly DgnFile m_file;
        internal Views(DgnFile file) { m_file = file; }

        /// <summary>Views are numbered 1 to 8.</summary>
        public View this[int number]
        {
            get { return number < 1 || number > m_file.Data.Views.Length ? null : new View(m_file.Data.Views[number - 1]); }
        }
    }

    public class View
    {
        private readonly ViewData m_view;
        internal View(ViewData view) { m_view = view; }

        /// <summary>Shows the box at origin with extent (view axes) under rotation.</summary>
        public void SetArea(ref Point3d origin, ref Point3d extent, ref Matrix3d rotation, double frontClip)
        {
            double upm = FileData.UorPerMaster;
            m_view.Origin = new DPoint3d(origin.X * upm, origin.Y * upm, origin.Z * upm);
            m_view.Delta = new DPoint3d(extent.X * upm, extent.Y * upm, extent.Z * upm);
            m_view.Rotation = rotation.Value.M == null ? DMatrix3d.Identity : rotation.Value;
        }

        /// <summary>The stand-in draws on demand, when an image is saved.</summary>
        public void Redraw() { }
    }

    /// <summary>The host never defines a fence on its own; nothing in the add-in defines one.</summary>
    public class Fence
    {
        private readonly DgnFile m_file;
        internal Fence(DgnFile file) { m_file = file; }

        public bool IsDefined { get { return m_file.FenceDefined; } }
        public void Undefine() { m_file.FenceDefined = false; }
    }

    public class ModelReference
    {
        private readonly DgnFile m_file;
        private readonly int m_id;
        internal ModelReference(DgnFile file, int id) { m_file = file; m_id = id; }

        private ModelData Data { get { return m_file.Data.Model(m_id); } }
        private List<ulong> Selection
        {
            get
            {
                List<ulong> list;
                if (!m_file.Selection.TryGetValue(m_id, out list)) m_file.Selection[m_id] = list = new List<ulong>();
                list.RemoveAll(id => Find(Data.Elements, id) == null);
                return list;
            }
        }

        public string Name { get { return Data.Name; } }
        public bool Is3D { get { return Data.Is3d; } }
        public MsdModelType Type { get { return (MsdModelType)(int)Data.Type; } }

        public void Activate()
        {
            m_file.ActiveModel = m_id;
            Console.WriteLine("host: active model " + Data.Name);
        }

        private static ElementRecord Find(List<ElementRecord> records, ulong id)
        {
            foreach (ElementRecord rec in records)
            {
                if (rec.Id == id) return rec;
                ElementRecord child = rec.Children == null ? null : Find(rec.Children, id);
                if (child != null) return child;
            }
            return null;
        }

        /// <summary>The element with that id, a component of a cell included; null when there is none.</summary>
        public Element GetElementByID64(long id)
        {
            ElementRecord rec = Find(Data.Elements, (ulong)id);
            return rec == null ? null : new Element(m_file, rec);
        }

        public void UnselectAllElements() { Selection.Clear(); }

        public void SelectElement(Element element, bool display)
        {
            if (element != null && !Selection.Contains(element.Record.Id)) Selection.Add(element.Record.Id);
        }

        public ElementEnumerator GetSelectedElements()
        {
            return new ElementEnumerator(Selection.Select(id => new Element(m_file, Find(Data.Elements, id))).ToList());
        }
    }

    public class ElementEnumerator
    {
        private readonly List<Element> m_elements;
        private int m_index = -1;
        internal ElementEnumerator(List<Element> elements) { m_elements = elements; }

        public bool MoveNext() { return ++m_index < m_elements.Count; }
        public Element Current { get { return m_elements[m_index]; } }
    }

    public class Element
    {
        private readonly DgnFile m_file;
        internal readonly ElementRecord Record;
        internal Element(DgnFile file, ElementRecord record) { m_file = file; Record = record; }

        public long ID64 { get { return (long)Record.Id; } }
        public int Color { get { return (int)Record.Color; } }
        public int LineWeight { get { return (int)Record.Weight; } }

        /// <summary>The range in master units.</summary>
        public Range3d Range
        {
            get
            {
                DRange3d r = Records.Range(Record, m_file.Data);
                double upm = FileData.UorPerMaster;
                return new Range3d
                {
                    Low = new Point3d { X = r.Low.X / upm, Y = r.Low.Y / upm, Z = r.Low.Z / upm },
                    High = new Point3d { X = r.High.X / upm, Y = r.High.Y / upm, Z = r.High.Z / upm }
                };
            }
        }

        /// <summary>Reflects the element in the plane through the three points (master units).</summary>
        public void Mirror3d(ref Point3d origin, ref Point3d point1, ref Point3d point2)
        {
            double upm = FileData.UorPerMaster;
            var o = new DPoint3d(origin.X * upm, origin.Y * upm, origin.Z * upm);
            DVector3d n = Vec.Unit(Vec.Cross(new DVector3d(point1.X - origin.X, point1.Y - origin.Y, point1.Z - origin.Z),
                new DVector3d(point2.X - origin.X, point2.Y - origin.Y, point2.Z - origin.Z)));
            DMatrix3d m = DMatrix3d.Rows(
                1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z,
                -2 * n.Y * n.X, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z,
                -2 * n.Z * n.X, -2 * n.Z * n.Y, 1 - 2 * n.Z * n.Z);
            m_file.Touch();
            Records.Transform(Record, DTransform3d.FromMatrixAndFixedPoint(m, o));
        }

        /// <summary>The element is changed in place, so writing it back has nothing left to do.</summary>
        public void Rewrite() { }
    }
}
