/*
 * Plain stand-in for the CAD host: its 2D constraint solver as far as the add-in calls it. Each
 * supported constraint is applied to the element geometry when it is added and kept in the model;
 * a constraint bound to a variable is applied again with the variable's value when
 * DependencyManager.ProcessAffected runs after the variable changed. Values arrive native: lengths
 * in UOR, areas in square UOR, angles in radians.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using CadHost;

namespace Bentley.DgnPlatformNET.Constraint2d
{
    public enum Constraint2dType
    {
        Fix, Coincident, Horizontal, Vertical, Parallel, Perpendicular, Tangent, Concentric,
        Equal, Equal_Distance, Distance, Angle, Radius, Major_Radius, Minor_Radius, Area, Perimeter
    }

    public static class Constraint2dManager
    {
        public static StatusInt AddConstraint(ElementAgenda agenda, Constraint2dType type, int primitive1, int index1,
            int primitive2, int index2, double value, string variable)
        {
            List<Element> elements = agenda.Elements;
            if (elements.Count == 0 || elements.Any(e => !e.IsStored)) return StatusInt.Error;
            DgnModel model = elements[0].Model;
            if (model.Is3d || elements.Any(e => e.Model.Id != model.Id)) return StatusInt.Error;
            var constraint = new ConstraintData
            {
                Type = type, Elements = elements.Select(e => e.Record.Id).ToArray(),
                Index1 = index1, Index2 = index2,
                Value = value, Variable = string.IsNullOrWhiteSpace(variable) ? null : variable
            };
            // The solver refuses before it changes anything, so a refused constraint leaves no undo step.
            byte[] before = Serial.Bytes(model.File.Data);
            if (!Solver.Apply(model.Data, constraint)) return StatusInt.Error;
            model.File.Touch(before);
            model.Data.Constraints.Add(constraint);
            return StatusInt.Success;
        }
    }

    /// <summary>Applies one constraint to the stored geometry; false when it does not fit the elements.</summary>
    internal static class Solver
    {
        internal static bool Apply(ModelData model, ConstraintData c)
        {
            ElementRecord[] recs = c.Elements.Select(id => model.Elements.Find(e => e.Id == id)).ToArray();
            if (recs.Any(r => r == null)) return false;
            PathShape path = recs[0].Geometry as PathShape;
            ArcShape arc = recs[0].Geometry as ArcShape;
            switch (c.Type)
            {
                case Constraint2dType.Distance:
                case Constraint2dType.Horizontal:
                case Constraint2dType.Vertical:
                    if (recs.Length != 1 || path == null || c.Index1 < 0 || c.Index1 + 1 >= path.Points.Length) return false;
                    return Segment(path, c);
                case Constraint2dType.Radius:
                case Constraint2dType.Major_Radius:
                case Constraint2dType.Minor_Radius:
                    if (recs.Length != 1 || arc == null) return false;
                    if (c.Value > 0) Radius(arc, c.Type, c.Value);
                    return true;
                case Constraint2dType.Area:
                case Constraint2dType.Perimeter:
                    if (recs.Length != 1 || !(path != null && path.Closed || arc != null && arc.IsFull)) return false;
                    double current = c.Type == Constraint2dType.Area ? Area(recs[0].Geometry) : Perimeter(recs[0].Geometry);
                    if (c.Value > 0 && current > 0)
                    {
                        double factor = c.Type == Constraint2dType.Area ? Math.Sqrt(c.Value / current) : c.Value / current;
                        DRange3d r = Vec.Range(Points(recs[0].Geometry));
                        var center = new DPoint3d((r.Low.X + r.High.X) / 2, (r.Low.Y + r.High.Y) / 2, (r.Low.Z + r.High.Z) / 2);
                        recs[0].Geometry.Transform(DTransform3d.FromUniformScaleAndFixedPoint(center, factor));
                    }
                    return true;
                case Constraint2dType.Coincident:
                    DPoint3d a, b;
                    if (recs.Length != 2 || !Point(recs[0].Geometry, c.Index1, out a) || !Point(recs[1].Geometry, c.Index2, out b)) return false;
                    Records.Transform(recs[1], DTransform3d.FromTranslation(Vec.Sub(a, b)));
                    return true;
                // Fix, Parallel, Perpendicular, Tangent, Concentric, Equal, Equal_Distance and
                // Angle fall through to here and fail in this stub, unlike MicroStation, whose 2D
                // constraint tools offer these kinds.
                default:
                    return false;
            }
        }

        /// <summary>Sets a segment's length or direction, keeping its start and moving the points after it.</summary>
        private static bool Segment(PathShape path, ConstraintData c)
        {
            DPoint3d p0 = path.Points[c.Index1], p1 = path.Points[c.Index1 + 1];
            DVector3d d = Vec.Sub(p1, p0);
            double length = Vec.Length(d);
            DPoint3d target;
            if (c.Type == Constraint2dType.Distance)
            {
                if (c.Value <= 0 || length < 1e-12) return length >= 1e-12;
                target = Vec.Plus(p0, Vec.Unit(d), c.Value);
            }
            else if (c.Type == Constraint2dType.Horizontal)
                target = new DPoint3d(p0.X + (d.X < 0 ? -length : length), p0.Y, p0.Z);
            else
                target = new DPoint3d(p0.X, p0.Y + (d.Y < 0 ? -length : length), p0.Z);
            DVector3d shift = Vec.Sub(target, p1);
            int last = path.Closed ? c.Index1 + 1 : path.Points.Length - 1;
            for (int i = c.Index1 + 1; i <= last; i++) path.Points[i] = Vec.Plus(path.Points[i], shift);
            return true;
        }

        private static void Radius(ArcShape arc, Constraint2dType type, double value)
        {
            bool uMajor = Vec.Length(arc.U) >= Vec.Length(arc.V);
            if (type == Constraint2dType.Radius || (type == Constraint2dType.Major_Radius) == uMajor) arc.U = Vec.Scale(Vec.Unit(arc.U), value);
            if (type == Constraint2dType.Radius || (type == Constraint2dType.Major_Radius) != uMajor) arc.V = Vec.Scale(Vec.Unit(arc.V), value);
        }

        private static List<DPoint3d> Points(Shape shape)
        {
            var points = new List<DPoint3d>();
            shape.Extremes(points);
            return points;
        }

        private static double Area(Shape shape)
        {
            var arc = shape as ArcShape;
            if (arc != null) return Math.PI * Vec.Length(Vec.Cross(arc.U, arc.V));
            DPoint3d[] p = ((PathShape)shape).Points;
            double twice = 0;
            for (int i = 0; i < p.Length; i++)
            {
                DPoint3d q = p[(i + 1) % p.Length];
                twice += p[i].X * q.Y - q.X * p[i].Y;
            }
            return Math.Abs(twice) / 2;
        }

        private static double Perimeter(Shape shape)
        {
            var arc = shape as ArcShape;
            if (arc != null)
            {
                // Ramanujan's approximation, exact for a circle.
                double a = Vec.Length(arc.U), b = Vec.Length(arc.V);
                return Math.PI * (3 * (a + b) - Math.Sqrt((3 * a + b) * (a + 3 * b)));
            }
            DPoint3d[] p = ((PathShape)shape).Points;
            double sum = 0;
            for (int i = 0; i < p.Length; i++) sum += Vec.Distance(p[i], p[(i + 1) % p.Length]);
            return sum;
        }

        /// <summary>A vertex of a path, or an arc's start (0), end (1) or center (2).</summary>
        private static bool Point(Shape shape, int index, out DPoint3d point)
        {
            point = new DPoint3d();
            var path = shape as PathShape;
            if (path != null && index >= 0 && index < path.Points.Length) { point = path.Points[index]; return true; }
            var arc = shape as ArcShape;
            if (arc == null || index < 0 || index > 2) return false;
            point = index == 2 ? arc.Center : Shape.ArcPoints(arc.Center, arc.U, arc.V, arc.Start, arc.Sweep, 1)[index];
            return true;
        }
    }
}

namespace Bentley.DgnPlatformNET
{
    public static class DependencyManager
    {
        /// <summary>Variables set since the last ProcessAffected: file, model id, label.</summary>
        internal static readonly HashSet<Tuple<DgnFile, int, string>> Changed = new HashSet<Tuple<DgnFile, int, string>>();

        /// <summary>Applies again every constraint bound to a changed variable, with its new value.</summary>
        public static void ProcessAffected()
        {
            foreach (Tuple<DgnFile, int, string> changed in Changed.ToList())
            {
                ModelData model = changed.Item1.Data.Model(changed.Item2);
                ParameterData variable = model == null ? null : model.Parameters.Find(p => p.Label == changed.Item3);
                if (variable == null) continue;
                changed.Item1.Touch();
                foreach (ConstraintData c in model.Constraints.Where(x => x.Variable == variable.Label))
                {
                    double upm = FileData.UorPerMaster;
                    c.Value = variable.Type == ParameterType.Area ? variable.Value * upm * upm
                        : variable.Type == ParameterType.Angle ? variable.Value : variable.Value * upm;
                    Constraint2d.Solver.Apply(model, c);
                }
            }
            Changed.Clear();
        }
    }
}
