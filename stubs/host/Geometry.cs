/*
 * Plain stand-in for the CAD host: the geometry types of its API (Bentley.GeometryNET) that the
 * add-in calls, written from those calls. Points, vectors, ranges, matrices and transforms do real
 * arithmetic; the solid details only carry what their callers give, and the host turns them into
 * element geometry (Shapes.cs).
 */
using System;
using System.Collections.Generic;

namespace Bentley.GeometryNET
{
    [Serializable]
    public struct DPoint3d
    {
        public double X, Y, Z;
        public DPoint3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    [Serializable]
    public struct DVector3d
    {
        public double X, Y, Z;
        public DVector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    [Serializable]
    public struct DPoint2d
    {
        public double X, Y;
        public DPoint2d(double x, double y) { X = x; Y = y; }
    }

    [Serializable]
    public struct DRange3d
    {
        public DPoint3d Low { get; set; }
        public DPoint3d High { get; set; }
    }

    [Serializable]
    public struct Angle
    {
        internal double Radians;
        public static Angle FromDegrees(double degrees) { return new Angle { Radians = degrees * Math.PI / 180.0 }; }
        public double Degrees { get { return Radians * 180.0 / Math.PI; } }
    }

    /// <summary>A 3x3 matrix, row by row.</summary>
    [Serializable]
    public struct DMatrix3d
    {
        internal double[] M;
        internal static DMatrix3d Rows(double a, double b, double c, double d, double e, double f, double g, double h, double i)
        {
            return new DMatrix3d { M = new[] { a, b, c, d, e, f, g, h, i } };
        }
        internal static DMatrix3d Identity { get { return Rows(1, 0, 0, 0, 1, 0, 0, 0, 1); } }
        internal double this[int row, int col] { get { return (M ?? Identity.M)[row * 3 + col]; } }
        public static DMatrix3d Scale(double sx, double sy, double sz) { return Rows(sx, 0, 0, 0, sy, 0, 0, 0, sz); }
        internal DMatrix3d Times(DMatrix3d o)
        {
            var r = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i * 3 + j] = this[i, 0] * o[0, j] + this[i, 1] * o[1, j] + this[i, 2] * o[2, j];
            return new DMatrix3d { M = r };
        }
        internal DMatrix3d Transposed()
        {
            return Rows(this[0, 0], this[1, 0], this[2, 0], this[0, 1], this[1, 1], this[2, 1], this[0, 2], this[1, 2], this[2, 2]);
        }
        internal DVector3d Apply(DVector3d v)
        {
            return new DVector3d(this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
                this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
                this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);
        }
    }

    /// <summary>An affine transform: x' = Matrix x + Translation.</summary>
    [Serializable]
    public struct DTransform3d
    {
        internal DMatrix3d Matrix;
        internal DVector3d Translation;

        internal static DTransform3d Identity { get { return new DTransform3d { Matrix = DMatrix3d.Identity }; } }

        public static DTransform3d FromTranslation(double x, double y, double z)
        {
            return new DTransform3d { Matrix = DMatrix3d.Identity, Translation = new DVector3d(x, y, z) };
        }
        public static DTransform3d FromTranslation(DPoint3d p) { return FromTranslation(p.X, p.Y, p.Z); }
        public static DTransform3d FromTranslation(DVector3d v) { return FromTranslation(v.X, v.Y, v.Z); }
        public static DTransform3d Scale(double sx, double sy, double sz) { return FromMatrixAndFixedPoint(DMatrix3d.Scale(sx, sy, sz), new DPoint3d()); }
        public static DTransform3d Scale(double s) { return Scale(s, s, s); }

        public static DTransform3d FromMatrixAndFixedPoint(DMatrix3d matrix, DPoint3d fixedPoint)
        {
            DVector3d moved = matrix.Apply(new DVector3d(fixedPoint.X, fixedPoint.Y, fixedPoint.Z));
            return new DTransform3d { Matrix = matrix, Translation = new DVector3d(fixedPoint.X - moved.X, fixedPoint.Y - moved.Y, fixedPoint.Z - moved.Z) };
        }

        public static DTransform3d FromUniformScaleAndFixedPoint(DPoint3d fixedPoint, double scale)
        {
            return FromMatrixAndFixedPoint(DMatrix3d.Scale(scale, scale, scale), fixedPoint);
        }

        /// <summary>Right-handed rotation about the line through point along axis.</summary>
        public static DTransform3d FromRotationAroundLine(DPoint3d point, DVector3d axis, Angle angle)
        {
            DVector3d n = Vec.Unit(axis);
            double c = Math.Cos(angle.Radians), s = Math.Sin(angle.Radians), t = 1 - c;
            DMatrix3d m = DMatrix3d.Rows(
                t * n.X * n.X + c, t * n.X * n.Y - s * n.Z, t * n.X * n.Z + s * n.Y,
                t * n.X * n.Y + s * n.Z, t * n.Y * n.Y + c, t * n.Y * n.Z - s * n.X,
                t * n.X * n.Z - s * n.Y, t * n.Y * n.Z + s * n.X, t * n.Z * n.Z + c);
            return FromMatrixAndFixedPoint(m, point);
        }

        public static DTransform3d operator *(DTransform3d a, DTransform3d b)
        {
            DVector3d t = a.Matrix.Apply(b.Translation);
            return new DTransform3d { Matrix = a.Matrix.Times(b.Matrix), Translation = Vec.Add(t, a.Translation) };
        }

        public DPoint3d Multiply(DPoint3d p) { return Apply(p); }

        internal DPoint3d Apply(DPoint3d p)
        {
            DVector3d v = Matrix.Apply(new DVector3d(p.X, p.Y, p.Z));
            return new DPoint3d(v.X + Translation.X, v.Y + Translation.Y, v.Z + Translation.Z);
        }
    }

    [Serializable]
    public struct DEllipse3d
    {
        internal DPoint3d Center;
        internal DVector3d Vector0, Vector90;
        internal double Start, Sweep;

        public DEllipse3d(DPoint3d center, DVector3d vector0, DVector3d vector90, Angle start, Angle sweep)
        {
            Center = center; Vector0 = vector0; Vector90 = vector90; Start = start.Radians; Sweep = sweep.Radians;
        }

        public static DEllipse3d FromCenterRadiusNormal(DPoint3d center, double radius, DVector3d normal)
        {
            DVector3d u, v;
            Vec.Frame(normal, out u, out v);
            return new DEllipse3d(center, Vec.Scale(u, radius), Vec.Scale(v, radius), new Angle(), Angle.FromDegrees(360));
        }
    }

    public struct DRay3d
    {
        internal DPoint3d Origin;
        internal DVector3d Direction;
        public DRay3d(DPoint3d origin, DVector3d direction) { Origin = origin; Direction = direction; }
    }

    public class CurveVector
    {
        public enum BoundaryType { Open, Outer }

        internal List<DPoint3d> Points;

        /// <summary>
        /// The boundary type and forceXY arguments are ignored, and only a copy of the points is
        /// kept; the host's curve vector records the boundary type it is given.
        /// </summary>
        public static CurveVector CreateLinear(IList<DPoint3d> points, BoundaryType boundary, bool forceXY)
        {
            return new CurveVector { Points = new List<DPoint3d>(points) };
        }
    }

    public class PolyfaceHeader
    {
        internal readonly List<DPoint3d> Vertices = new List<DPoint3d>();
        internal readonly List<int[]> Faces = new List<int[]>();

        /// <summary>Adds one face; normals and parameters are not kept.</summary>
        public void AddPolygon(IList<DPoint3d> points, IList<DVector3d> normals, IList<DPoint2d> parameters)
        {
            var face = new int[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                face[i] = Vertices.Count;
                Vertices.Add(points[i]);
            }
            Faces.Add(face);
        }
    }

    public enum SolidPrimitiveType { None, DgnTorusPipe, DgnCone, DgnBox, DgnSphere, DgnExtrusion, DgnRotationalSweep }

    public class DgnBoxDetail
    {
        internal DPoint3d BaseOrigin, TopOrigin;
        internal DVector3d VectorX, VectorY;
        internal double BaseX, BaseY, TopX, TopY;

        /// <summary>
        /// The capped argument is ignored and no capped flag is stored, unlike the host's box
        /// detail, which records whether the solid is closed at its ends.
        /// </summary>
        public DgnBoxDetail(DPoint3d baseOrigin, DPoint3d topOrigin, DVector3d vectorX, DVector3d vectorY,
            double baseX, double baseY, double topX, double topY, bool capped)
        {
            BaseOrigin = baseOrigin; TopOrigin = topOrigin; VectorX = vectorX; VectorY = vectorY;
            BaseX = baseX; BaseY = baseY; TopX = topX; TopY = topY;
        }
    }

    public class DgnConeDetail
    {
        internal DPoint3d CenterA, CenterB;
        internal DVector3d Vector0, Vector90;
        internal double RadiusA, RadiusB;

        /// <summary>
        /// As with the box detail, capped is dropped here, while the host's cone detail keeps it.
        /// </summary>
        public DgnConeDetail(DPoint3d centerA, DPoint3d centerB, DVector3d vector0, DVector3d vector90, double radiusA, double radiusB, bool capped)
        {
            CenterA = centerA; CenterB = centerB; Vector0 = vector0; Vector90 = vector90; RadiusA = radiusA; RadiusB = radiusB;
        }
    }

    public class DgnSphereDetail
    {
        internal DPoint3d Center;
        internal double Radius;
        public DgnSphereDetail(DPoint3d center, double radius) { Center = center; Radius = radius; }
    }

    public class DgnTorusPipeDetail
    {
        internal DPoint3d Center;
        internal DVector3d VectorX, VectorY;
        internal double MajorRadius, MinorRadius, SweepRadians;

        /// <summary>
        /// Capped is dropped here too, while the host's torus pipe detail keeps it.
        /// </summary>
        public DgnTorusPipeDetail(DPoint3d center, DVector3d vectorX, DVector3d vectorY, double majorRadius, double minorRadius, double sweepRadians, bool capped)
        {
            Center = center; VectorX = vectorX; VectorY = vectorY; MajorRadius = majorRadius; MinorRadius = minorRadius; SweepRadians = sweepRadians;
        }
    }

    public class DgnExtrusionDetail
    {
        internal CurveVector Profile;
        internal DVector3d Vector;
        /// <summary>
        /// Capped is not stored, unlike the host's extrusion detail, which keeps the flag with the
        /// profile and vector.
        /// </summary>
        public DgnExtrusionDetail(CurveVector profile, DVector3d vector, bool capped) { Profile = profile; Vector = vector; }
    }

    public class DgnRotationalSweepDetail
    {
        internal CurveVector Profile;
        internal DRay3d Axis;
        internal Angle Sweep;
        /// <summary>
        /// Capped is not stored, unlike the host's rotational sweep detail, which keeps it with the
        /// profile, axis and sweep.
        /// </summary>
        public DgnRotationalSweepDetail(CurveVector profile, DRay3d axis, Angle sweep, bool capped) { Profile = profile; Axis = axis; Sweep = sweep; }
    }

    /// <summary>A solid kind and the element geometry the host builds from its detail.</summary>
    public class SolidPrimitive
    {
        internal CadHost.Shape Shape;
        public SolidPrimitiveType PrimitiveType { get; internal set; }

        private static SolidPrimitive Of(SolidPrimitiveType type, CadHost.Shape shape)
        {
            return new SolidPrimitive { PrimitiveType = type, Shape = shape };
        }

        public static SolidPrimitive CreateDgnBox(DgnBoxDetail d) { return Of(SolidPrimitiveType.DgnBox, CadHost.BoxShape.From(d)); }
        public static SolidPrimitive CreateDgnCone(DgnConeDetail d) { return Of(SolidPrimitiveType.DgnCone, CadHost.ConeShape.From(d)); }
        public static SolidPrimitive CreateDgnSphere(DgnSphereDetail d) { return Of(SolidPrimitiveType.DgnSphere, CadHost.SphereShape.From(d)); }
        public static SolidPrimitive CreateDgnTorusPipe(DgnTorusPipeDetail d) { return Of(SolidPrimitiveType.DgnTorusPipe, CadHost.TorusShape.From(d)); }
        public static SolidPrimitive CreateDgnExtrusion(DgnExtrusionDetail d) { return Of(SolidPrimitiveType.DgnExtrusion, CadHost.ExtrusionShape.From(d)); }
        public static SolidPrimitive CreateDgnRotationalSweep(DgnRotationalSweepDetail d) { return Of(SolidPrimitiveType.DgnRotationalSweep, CadHost.RevolutionShape.From(d)); }
    }

    /// <summary>Vector arithmetic for the stand-in's own code.</summary>
    internal static class Vec
    {
        internal static DVector3d Add(DVector3d a, DVector3d b) { return new DVector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        internal static DVector3d Sub(DPoint3d a, DPoint3d b) { return new DVector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        internal static DPoint3d Plus(DPoint3d p, DVector3d v) { return new DPoint3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z); }
        internal static DPoint3d Plus(DPoint3d p, DVector3d v, double s) { return new DPoint3d(p.X + v.X * s, p.Y + v.Y * s, p.Z + v.Z * s); }
        internal static DVector3d Scale(DVector3d v, double s) { return new DVector3d(v.X * s, v.Y * s, v.Z * s); }
        internal static double Dot(DVector3d a, DVector3d b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        internal static DVector3d Cross(DVector3d a, DVector3d b) { return new DVector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        internal static double Length(DVector3d v) { return Math.Sqrt(Dot(v, v)); }
        internal static double Distance(DPoint3d a, DPoint3d b) { return Length(Sub(a, b)); }
        internal static DVector3d Unit(DVector3d v)
        {
            double l = Length(v);
            return l < 1e-300 ? new DVector3d(0, 0, 1) : Scale(v, 1.0 / l);
        }
        internal static double Get(DPoint3d p, int axis) { return axis == 0 ? p.X : axis == 1 ? p.Y : p.Z; }
        internal static double Get(DVector3d v, int axis) { return axis == 0 ? v.X : axis == 1 ? v.Y : v.Z; }

        /// <summary>Two unit vectors that, with the unit normal, form a right-handed frame.</summary>
        internal static void Frame(DVector3d normal, out DVector3d u, out DVector3d v)
        {
            DVector3d n = Unit(normal);
            u = Math.Abs(n.Z) > 0.9 ? Unit(Cross(new DVector3d(0, 1, 0), n)) : Unit(Cross(new DVector3d(0, 0, 1), n));
            v = Cross(n, u);
        }

        /// <summary>The range of a point set; Low.X > High.X when it is empty.</summary>
        internal static DRange3d Range(IEnumerable<DPoint3d> points)
        {
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
            foreach (DPoint3d p in points)
                for (int a = 0; a < 3; a++)
                {
                    lo[a] = Math.Min(lo[a], Get(p, a));
                    hi[a] = Math.Max(hi[a], Get(p, a));
                }
            return new DRange3d { Low = new DPoint3d(lo[0], lo[1], lo[2]), High = new DPoint3d(hi[0], hi[1], hi[2]) };
        }
    }
}
