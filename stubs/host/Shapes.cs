/*
 * Plain stand-in for the CAD host: the geometry its elements keep. Each shape can be transformed,
 * names the points whose range is its exact extent, and gives its edges and faces to the host's
 * image and PDF writers. Curved extents are computed, not sampled: an ellipse arc contributes its
 * end points and the points where each coordinate is extremal within its sweep.
 */
using System;
using System.Collections.Generic;
using Bentley.GeometryNET;

namespace CadHost
{
    [Serializable]
    internal abstract class Shape
    {
        internal abstract void Transform(DTransform3d t);
        /// <summary>Adds points whose range is this shape's range.</summary>
        internal abstract void Extremes(List<DPoint3d> points);
        /// <summary>Adds open or closed polylines for edges and closed polygons for faces.</summary>
        internal abstract void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces);

        protected const int Steps = 72;

        protected static DPoint3d[] Apply(DTransform3d t, DPoint3d[] points)
        {
            var r = new DPoint3d[points.Length];
            for (int i = 0; i < points.Length; i++) r[i] = t.Apply(points[i]);
            return r;
        }

        protected static DPoint3d OnEllipse(DPoint3d c, DVector3d u, DVector3d v, double angle)
        {
            return Vec.Plus(Vec.Plus(c, u, Math.Cos(angle)), v, Math.Sin(angle));
        }

        internal static DPoint3d[] ArcPoints(DPoint3d c, DVector3d u, DVector3d v, double start, double sweep, int steps)
        {
            var pts = new DPoint3d[steps + 1];
            for (int i = 0; i <= steps; i++) pts[i] = OnEllipse(c, u, v, start + sweep * i / steps);
            return pts;
        }

        /// <summary>End points of the arc and, per axis, the points where that coordinate peaks.</summary>
        internal static void ArcExtremes(List<DPoint3d> points, DPoint3d c, DVector3d u, DVector3d v, double start, double sweep)
        {
            points.Add(OnEllipse(c, u, v, start));
            points.Add(OnEllipse(c, u, v, start + sweep));
            for (int axis = 0; axis < 3; axis++)
            {
                double a = Vec.Get(u, axis), b = Vec.Get(v, axis);
                if (Math.Abs(a) < 1e-300 && Math.Abs(b) < 1e-300) continue;
                double peak = Math.Atan2(b, a);
                foreach (double candidate in new[] { peak, peak + Math.PI })
                    if (WithinSweep(candidate, start, sweep)) points.Add(OnEllipse(c, u, v, candidate));
            }
        }

        private static bool WithinSweep(double angle, double start, double sweep)
        {
            if (Math.Abs(sweep) >= 2 * Math.PI - 1e-12) return true;
            double lo = sweep >= 0 ? start : start + sweep, span = Math.Abs(sweep);
            double d = (angle - lo) % (2 * Math.PI);
            if (d < 0) d += 2 * Math.PI;
            return d <= span + 1e-12;
        }

        protected static void Grid(DPoint3d[][] rows, bool closeRows, List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            for (int i = 0; i < rows.Length; i++)
            {
                edges.Add(rows[i]);
                if (i == 0) continue;
                int n = rows[i].Length;
                for (int j = 0; j < n - 1 || (closeRows && j < n); j++)
                {
                    int k = (j + 1) % n;
                    faces.Add(new[] { rows[i - 1][j], rows[i - 1][k], rows[i][k], rows[i][j] });
                }
            }
        }
    }

    /// <summary>Line strings and shapes.</summary>
    [Serializable]
    internal sealed class PathShape : Shape
    {
        internal DPoint3d[] Points;
        internal bool Closed;

        internal override void Transform(DTransform3d t) { Points = Apply(t, Points); }
        internal override void Extremes(List<DPoint3d> points) { points.AddRange(Points); }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            if (!Closed) { edges.Add(Points); return; }
            var ring = new List<DPoint3d>(Points) { Points[0] };
            edges.Add(ring.ToArray());
            faces.Add(Points);
        }
    }

    /// <summary>Ellipses and arcs: center + U cos(a) + V sin(a) for a in start..start+sweep.</summary>
    [Serializable]
    internal sealed class ArcShape : Shape
    {
        internal DPoint3d Center;
        internal DVector3d U, V;
        internal double Start, Sweep;

        internal bool IsFull { get { return Math.Abs(Sweep) >= 2 * Math.PI - 1e-12; } }

        internal override void Transform(DTransform3d t)
        {
            Center = t.Apply(Center);
            U = t.Matrix.Apply(U);
            V = t.Matrix.Apply(V);
        }
        internal override void Extremes(List<DPoint3d> points) { ArcExtremes(points, Center, U, V, Start, Sweep); }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            DPoint3d[] pts = ArcPoints(Center, U, V, Start, Sweep, Steps);
            edges.Add(pts);
            if (IsFull) faces.Add(pts);
        }
    }

    /// <summary>One line of text: a box from Origin along XAxis (one character width each) and YAxis (height).</summary>
    [Serializable]
    internal sealed class TextShape : Shape
    {
        internal DPoint3d Origin;
        internal DVector3d XAxis, YAxis;
        internal string Text;

        internal DPoint3d[] Corners()
        {
            // This stub sizes a line of text as one XAxis step per character, and at least one
            // step, so empty text still gets a box; MicroStation measures text from its font's
            // glyphs, so real ranges change with the characters used.
            DVector3d length = Vec.Scale(XAxis, Math.Max(1, Text.Length));
            return new[] { Origin, Vec.Plus(Origin, length), Vec.Plus(Vec.Plus(Origin, length), YAxis), Vec.Plus(Origin, YAxis) };
        }
        internal override void Transform(DTransform3d t)
        {
            Origin = t.Apply(Origin);
            XAxis = t.Matrix.Apply(XAxis);
            YAxis = t.Matrix.Apply(YAxis);
        }
        internal override void Extremes(List<DPoint3d> points) { points.AddRange(Corners()); }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            DPoint3d[] c = Corners();
            // This stub draws text only as its baseline, from the first corner to the second,
            // unlike MicroStation, which draws the characters themselves.
            edges.Add(new[] { c[0], c[1] });
        }
    }

    [Serializable]
    internal sealed class BoxShape : Shape
    {
        /// <summary>Base corners then top corners, each counterclockwise.</summary>
        internal DPoint3d[] Corners;

        internal static BoxShape From(DgnBoxDetail d)
        {
            DVector3d x = Vec.Unit(d.VectorX), y = Vec.Unit(d.VectorY);
            return new BoxShape
            {
                Corners = new[]
                {
                    d.BaseOrigin, Vec.Plus(d.BaseOrigin, x, d.BaseX), Vec.Plus(Vec.Plus(d.BaseOrigin, x, d.BaseX), y, d.BaseY), Vec.Plus(d.BaseOrigin, y, d.BaseY),
                    d.TopOrigin, Vec.Plus(d.TopOrigin, x, d.TopX), Vec.Plus(Vec.Plus(d.TopOrigin, x, d.TopX), y, d.TopY), Vec.Plus(d.TopOrigin, y, d.TopY)
                }
            };
        }
        internal override void Transform(DTransform3d t) { Corners = Apply(t, Corners); }
        internal override void Extremes(List<DPoint3d> points) { points.AddRange(Corners); }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            DPoint3d[] c = Corners;
            var bottom = new[] { c[0], c[1], c[2], c[3] };
            var top = new[] { c[4], c[5], c[6], c[7] };
            Grid(new[] { bottom, top }, true, edges, faces);
            faces.Add(bottom);
            faces.Add(top);
            for (int i = 0; i < 4; i++) edges.Add(new[] { c[i], c[i + 4] });
        }
    }

    /// <summary>A cone or cylinder between two ellipses.</summary>
    [Serializable]
    internal sealed class ConeShape : Shape
    {
        internal DPoint3d CenterA, CenterB;
        internal DVector3d UA, VA, UB, VB;

        internal static ConeShape From(DgnConeDetail d)
        {
            DVector3d u = Vec.Unit(d.Vector0), v = Vec.Unit(d.Vector90);
            return new ConeShape
            {
                CenterA = d.CenterA, CenterB = d.CenterB,
                UA = Vec.Scale(u, d.RadiusA), VA = Vec.Scale(v, d.RadiusA), UB = Vec.Scale(u, d.RadiusB), VB = Vec.Scale(v, d.RadiusB)
            };
        }
        internal override void Transform(DTransform3d t)
        {
            CenterA = t.Apply(CenterA); CenterB = t.Apply(CenterB);
            UA = t.Matrix.Apply(UA); VA = t.Matrix.Apply(VA); UB = t.Matrix.Apply(UB); VB = t.Matrix.Apply(VB);
        }
        internal override void Extremes(List<DPoint3d> points)
        {
            ArcExtremes(points, CenterA, UA, VA, 0, 2 * Math.PI);
            ArcExtremes(points, CenterB, UB, VB, 0, 2 * Math.PI);
        }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            DPoint3d[] a = ArcPoints(CenterA, UA, VA, 0, 2 * Math.PI, Steps), b = ArcPoints(CenterB, UB, VB, 0, 2 * Math.PI, Steps);
            Grid(new[] { a, b }, false, edges, faces);
            faces.Add(a);
            faces.Add(b);
            for (int i = 0; i < Steps; i += Steps / 4) edges.Add(new[] { a[i], b[i] });
        }
    }

    /// <summary>A sphere, kept as an ellipsoid so that any transform stays exact.</summary>
    [Serializable]
    internal sealed class SphereShape : Shape
    {
        internal DPoint3d Center;
        internal DVector3d A, B, C;

        internal static SphereShape From(DgnSphereDetail d)
        {
            double r = d.Radius;
            return new SphereShape { Center = d.Center, A = new DVector3d(r, 0, 0), B = new DVector3d(0, r, 0), C = new DVector3d(0, 0, r) };
        }
        internal override void Transform(DTransform3d t)
        {
            Center = t.Apply(Center);
            A = t.Matrix.Apply(A); B = t.Matrix.Apply(B); C = t.Matrix.Apply(C);
        }
        internal override void Extremes(List<DPoint3d> points)
        {
            var e = new double[3];
            for (int i = 0; i < 3; i++)
                e[i] = Math.Sqrt(Math.Pow(Vec.Get(A, i), 2) + Math.Pow(Vec.Get(B, i), 2) + Math.Pow(Vec.Get(C, i), 2));
            points.Add(new DPoint3d(Center.X - e[0], Center.Y - e[1], Center.Z - e[2]));
            points.Add(new DPoint3d(Center.X + e[0], Center.Y + e[1], Center.Z + e[2]));
        }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            var rows = new DPoint3d[Steps / 2 + 1][];
            for (int i = 0; i < rows.Length; i++)
            {
                double lat = -Math.PI / 2 + Math.PI * i / (rows.Length - 1);
                rows[i] = ArcPoints(Vec.Plus(Center, C, Math.Sin(lat)), Vec.Scale(A, Math.Cos(lat)), Vec.Scale(B, Math.Cos(lat)), 0, 2 * Math.PI, Steps);
            }
            Grid(rows, false, new List<DPoint3d[]>(), faces);
            edges.Add(rows[rows.Length / 2]);
            edges.Add(ArcPoints(Center, A, C, 0, 2 * Math.PI, Steps));
            edges.Add(ArcPoints(Center, B, C, 0, 2 * Math.PI, Steps));
        }
    }

    /// <summary>Center + (R + r cos f)(cos a U + sin a V) + r sin f W for a in 0..sweep.</summary>
    [Serializable]
    internal sealed class TorusShape : Shape
    {
        internal DPoint3d Center;
        internal DVector3d U, V, W;
        internal double Major, Minor, Sweep;

        internal static TorusShape From(DgnTorusPipeDetail d)
        {
            DVector3d u = Vec.Unit(d.VectorX), v = Vec.Unit(d.VectorY);
            return new TorusShape { Center = d.Center, U = u, V = v, W = Vec.Unit(Vec.Cross(u, v)), Major = d.MajorRadius, Minor = d.MinorRadius, Sweep = d.SweepRadians };
        }
        internal override void Transform(DTransform3d t)
        {
            Center = t.Apply(Center);
            U = t.Matrix.Apply(U); V = t.Matrix.Apply(V); W = t.Matrix.Apply(W);
        }
        private DPoint3d[] Tube(double a, out DPoint3d center, out DVector3d radial)
        {
            radial = Vec.Add(Vec.Scale(U, Math.Cos(a)), Vec.Scale(V, Math.Sin(a)));
            center = Vec.Plus(Center, radial, Major);
            return ArcPoints(center, Vec.Scale(radial, Minor), Vec.Scale(W, Minor), 0, 2 * Math.PI, Steps / 2);
        }
        internal override void Extremes(List<DPoint3d> points)
        {
            // The tube peaks where its center does (R >= r), or at the ends of the sweep.
            var angles = new List<double> { 0, Sweep };
            for (int axis = 0; axis < 3; axis++)
            {
                double peak = Math.Atan2(Vec.Get(V, axis), Vec.Get(U, axis));
                foreach (double a in new[] { peak, peak + Math.PI })
                {
                    double inSweep = ((a % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
                    if (Math.Abs(Sweep) >= 2 * Math.PI - 1e-12 || inSweep <= Sweep + 1e-12) angles.Add(inSweep);
                }
            }
            foreach (double a in angles)
            {
                DPoint3d c;
                DVector3d radial;
                Tube(a, out c, out radial);
                ArcExtremes(points, c, Vec.Scale(radial, Minor), Vec.Scale(W, Minor), 0, 2 * Math.PI);
            }
        }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            var rows = new DPoint3d[Steps / 2 + 1][];
            for (int i = 0; i < rows.Length; i++)
            {
                DPoint3d c;
                DVector3d radial;
                rows[i] = Tube(Sweep * i / (rows.Length - 1), out c, out radial);
            }
            Grid(rows, true, new List<DPoint3d[]>(), faces);
            edges.Add(rows[0]);
            edges.Add(rows[rows.Length - 1]);
            edges.Add(ArcPoints(Center, Vec.Scale(U, Major + Minor), Vec.Scale(V, Major + Minor), 0, Sweep, Steps));
            edges.Add(ArcPoints(Center, Vec.Scale(U, Major - Minor), Vec.Scale(V, Major - Minor), 0, Sweep, Steps));
        }
    }

    [Serializable]
    internal sealed class ExtrusionShape : Shape
    {
        internal DPoint3d[] Profile;
        internal DVector3d Vector;

        internal static ExtrusionShape From(DgnExtrusionDetail d)
        {
            return new ExtrusionShape { Profile = d.Profile.Points.ToArray(), Vector = d.Vector };
        }
        private DPoint3d[] Top()
        {
            var top = new DPoint3d[Profile.Length];
            for (int i = 0; i < top.Length; i++) top[i] = Vec.Plus(Profile[i], Vector);
            return top;
        }
        internal override void Transform(DTransform3d t)
        {
            Profile = Apply(t, Profile);
            Vector = t.Matrix.Apply(Vector);
        }
        internal override void Extremes(List<DPoint3d> points) { points.AddRange(Profile); points.AddRange(Top()); }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            DPoint3d[] top = Top();
            Grid(new[] { Profile, top }, true, edges, faces);
            faces.Add(Profile);
            faces.Add(top);
            for (int i = 0; i < Profile.Length; i++) edges.Add(new[] { Profile[i], top[i] });
        }
    }

    [Serializable]
    internal sealed class RevolutionShape : Shape
    {
        internal DPoint3d[] Profile;
        internal DPoint3d AxisOrigin;
        internal DVector3d AxisDirection;
        internal double Sweep;

        internal static RevolutionShape From(DgnRotationalSweepDetail d)
        {
            return new RevolutionShape { Profile = d.Profile.Points.ToArray(), AxisOrigin = d.Axis.Origin, AxisDirection = Vec.Unit(d.Axis.Direction), Sweep = d.Sweep.Radians };
        }
        internal override void Transform(DTransform3d t)
        {
            Profile = Apply(t, Profile);
            AxisOrigin = t.Apply(AxisOrigin);
            AxisDirection = Vec.Unit(t.Matrix.Apply(AxisDirection));
        }
        /// <summary>The circle a profile point travels: its foot on the axis, radial U and V = axis x U.</summary>
        private void Circle(DPoint3d p, out DPoint3d foot, out DVector3d u, out DVector3d v)
        {
            foot = Vec.Plus(AxisOrigin, AxisDirection, Vec.Dot(Vec.Sub(p, AxisOrigin), AxisDirection));
            u = Vec.Sub(p, foot);
            v = Vec.Cross(AxisDirection, u);
        }
        internal override void Extremes(List<DPoint3d> points)
        {
            foreach (DPoint3d p in Profile)
            {
                DPoint3d foot;
                DVector3d u, v;
                Circle(p, out foot, out u, out v);
                ArcExtremes(points, foot, u, v, 0, Sweep);
            }
        }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            var rings = new DPoint3d[Profile.Length][];
            for (int i = 0; i < Profile.Length; i++)
            {
                DPoint3d foot;
                DVector3d u, v;
                Circle(Profile[i], out foot, out u, out v);
                rings[i] = ArcPoints(foot, u, v, 0, Sweep, Steps);
            }
            var rows = new DPoint3d[Steps + 1][];
            for (int j = 0; j <= Steps; j++)
            {
                rows[j] = new DPoint3d[Profile.Length];
                for (int i = 0; i < Profile.Length; i++) rows[j][i] = rings[i][j];
            }
            Grid(rows, true, new List<DPoint3d[]>(), faces);
            edges.AddRange(rings);
            edges.Add(rows[0]);
            edges.Add(rows[Steps]);
        }
    }

    [Serializable]
    internal sealed class MeshShape : Shape
    {
        internal DPoint3d[] Vertices;
        internal int[][] Faces;

        internal override void Transform(DTransform3d t) { Vertices = Apply(t, Vertices); }
        internal override void Extremes(List<DPoint3d> points) { points.AddRange(Vertices); }
        internal override void Draw(List<DPoint3d[]> edges, List<DPoint3d[]> faces)
        {
            foreach (int[] face in Faces)
            {
                var poly = new DPoint3d[face.Length];
                for (int i = 0; i < face.Length; i++) poly[i] = Vertices[face[i]];
                faces.Add(poly);
                var ring = new List<DPoint3d>(poly) { poly[0] };
                edges.Add(ring.ToArray());
            }
        }
    }
}

namespace CadHost
{
    /// <summary>Geometry of whole element records: cells through their children, parametric cells
    /// through the graphics of their definition's cell model placed by their transform.</summary>
    internal static class Records
    {
        internal const string CellModelPrefix = "DgnComponentCell_";

        internal static void Transform(ElementRecord rec, DTransform3d t)
        {
            if (rec.Kind == ElementKind.Cell)
                foreach (ElementRecord child in rec.Children) Transform(child, t);
            else if (rec.Kind == ElementKind.ParametricCell)
                rec.Placement = t * rec.Placement;
            else
                rec.Geometry.Transform(t);
        }

        /// <summary>The records that make up the visible geometry, parametric cells resolved into placed copies.</summary>
        internal static IEnumerable<ElementRecord> Leaves(ElementRecord rec, FileData file)
        {
            if (rec.Kind == ElementKind.Cell)
            {
                foreach (ElementRecord child in rec.Children)
                    foreach (ElementRecord leaf in Leaves(child, file)) yield return leaf;
            }
            else if (rec.Kind == ElementKind.ParametricCell)
            {
                ModelData cellModel = file.Models.Find(m => m.Name == CellModelPrefix + rec.Definition);
                if (cellModel == null) yield break;
                foreach (ElementRecord source in cellModel.Elements)
                {
                    ElementRecord placed = Serial.Clone(source);
                    Transform(placed, rec.Placement);
                    foreach (ElementRecord leaf in Leaves(placed, file)) yield return leaf;
                }
            }
            else yield return rec;
        }

        /// <summary>The exact range; Low.X > High.X when the record has no geometry.</summary>
        internal static DRange3d Range(ElementRecord rec, FileData file)
        {
            var points = new List<DPoint3d>();
            foreach (ElementRecord leaf in Leaves(rec, file)) leaf.Geometry.Extremes(points);
            return Vec.Range(points);
        }
    }
}
