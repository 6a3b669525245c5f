// Stand-in for the VectorDraw CAD engine: points, vertices, matrices, boxes and 2D geometry helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VectorDraw.Geometry
{
   public class gPoint
   {
      public double x, y, z;

      public gPoint() { }
      public gPoint(double x, double y, double z = 0) { this.x = x; this.y = y; this.z = z; }
      public gPoint(gPoint p) : this(p.x, p.y, p.z) { }

      public double Distance2D(gPoint p) { return Math.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y)); }
      public double Distance3D(gPoint p) { return Math.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y) + (p.z - z) * (p.z - z)); }
      /// <summary>Angle in radians (0..2PI) of the direction from this point to p.</summary>
      public double GetAngle(gPoint p) { double a = Math.Atan2(p.y - y, p.x - x); return a < 0 ? a + 2 * Math.PI : a; }
      public bool IsEqual(gPoint p, double equality) { return Distance3D(p) <= equality; }
      public gPoint Polar(double angle, double dist) { return new gPoint(x + dist * Math.Cos(angle), y + dist * Math.Sin(angle), z); }
      public void CopyFrom(gPoint p) { x = p.x; y = p.y; z = p.z; }

      public static gPoint operator +(gPoint a, gPoint b) { return new gPoint(a.x + b.x, a.y + b.y, a.z + b.z); }
      public static gPoint operator -(gPoint a, gPoint b) { return new gPoint(a.x - b.x, a.y - b.y, a.z - b.z); }
      public static gPoint operator *(gPoint a, double f) { return new gPoint(a.x * f, a.y * f, a.z * f); }
      public static gPoint MidPoint(gPoint a, gPoint b) { return new gPoint((a.x + b.x) / 2, (a.y + b.y) / 2, (a.z + b.z) / 2); }

      public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", x, y, z); }
   }

   public class Vector : gPoint
   {
      public Vector() { }
      public Vector(double x, double y, double z) : base(x, y, z) { }
      public Vector(gPoint from, gPoint to) : base(to.x - from.x, to.y - from.y, to.z - from.z) { }
      public double Length { get { return Math.Sqrt(x * x + y * y + z * z); } }
      public Vector Normalized() { double l = Length; return l == 0 ? new Vector(0, 0, 1) : new Vector(x / l, y / l, z / l); }
      public Vector Cross(Vector v) { return new Vector(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x); }
   }

   /// <summary>A polyline vertex: a point with the bulge (tan of a quarter of the arc angle) of the segment that starts at it.</summary>
   public class Vertex : gPoint
   {
      public double Bulge;
      public Vertex() { }
      public Vertex(gPoint p) : base(p) { Vertex v = p as Vertex; if (v != null) Bulge = v.Bulge; }
      public Vertex(double x, double y, double z = 0, double bulge = 0) : base(x, y, z) { Bulge = bulge; }
   }

   public class gPoints : List<gPoint>
   {
      public gPoints() { }
      public gPoints(IEnumerable<gPoint> pts) : base(pts) { }
      /// <summary>Length of the open polyline through the points.</summary>
      public double Length()
      {
         double l = 0;
         for (int i = 1; i < Count; i++)
            l += this[i - 1].Distance3D(this[i]);
         return l;
      }
      /// <summary>Signed area (positive counterclockwise) of the closed polygon through the points.</summary>
      public double SignedArea()
      {
         double a = 0;
         for (int i = 0; i < Count; i++)
         {
            gPoint p = this[i], q = this[(i + 1) % Count];
            a += p.x * q.y - q.x * p.y;
         }
         return a / 2;
      }
      public bool IsInside(gPoint pt)
      {
         bool inside = false;
         for (int i = 0, j = Count - 1; i < Count; j = i++)
            if ((this[i].y > pt.y) != (this[j].y > pt.y) &&
               pt.x < (this[j].x - this[i].x) * (pt.y - this[i].y) / (this[j].y - this[i].y) + this[i].x)
               inside = !inside;
         return inside;
      }
      public Box GetBox() { Box b = new Box(); foreach (gPoint p in this) b.AddPoint(p); return b; }
   }

   public class Vertexes : List<Vertex>
   {
      public Vertexes() { }
      public Vertexes(IEnumerable<Vertex> v) : base(v) { }
      public void Add(gPoint p) { base.Add(p as Vertex ?? new Vertex(p)); }
   }

   public class DoubleArray : List<double>
   {
      public DoubleArray() { }
      public DoubleArray(int count) : base(new double[count]) { }
   }

   public class Int32Array : List<int>
   {
      public void AddItem(int i) { Add(i); }
   }

   /// <summary>4x4 matrix acting on column vectors; the Translate/Rotate/Scale methods append a transformation (applied after the current one).</summary>
   public class Matrix
   {
      public double A00 = 1, A01, A02, A03, A10, A11 = 1, A12, A13, A20, A21, A22 = 1, A23, A30, A31, A32, A33 = 1;

      public Matrix() { }

      double[] ToArray() { return new[] { A00, A01, A02, A03, A10, A11, A12, A13, A20, A21, A22, A23, A30, A31, A32, A33 }; }
      void Set(double[] a)
      {
         A00 = a[0]; A01 = a[1]; A02 = a[2]; A03 = a[3]; A10 = a[4]; A11 = a[5]; A12 = a[6]; A13 = a[7];
         A20 = a[8]; A21 = a[9]; A22 = a[10]; A23 = a[11]; A30 = a[12]; A31 = a[13]; A32 = a[14]; A33 = a[15];
      }
      static double[] Mul(double[] a, double[] b)
      {
         double[] r = new double[16];
         for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
               for (int k = 0; k < 4; k++)
                  r[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
         return r;
      }
      void Append(double[] m) { Set(Mul(m, ToArray())); }

      public void TranslateMatrix(double dx, double dy, double dz) { Append(new double[] { 1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1 }); }
      public void TranslateMatrix(gPoint p) { TranslateMatrix(p.x, p.y, p.z); }
      public void ScaleMatrix(double sx, double sy, double sz) { Append(new double[] { sx, 0, 0, 0, 0, sy, 0, 0, 0, 0, sz, 0, 0, 0, 0, 1 }); }
      public void RotateZMatrix(double rad)
      {
         double c = Math.Cos(rad), s = Math.Sin(rad);
         Append(new double[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
      }
      public void RotateAboutAxis(Vector axis, double rad)
      {
         Vector u = axis.Normalized();
         double c = Math.Cos(rad), s = Math.Sin(rad), t = 1 - c;
         Append(new double[] {
            t * u.x * u.x + c, t * u.x * u.y - s * u.z, t * u.x * u.z + s * u.y, 0,
            t * u.x * u.y + s * u.z, t * u.y * u.y + c, t * u.y * u.z - s * u.x, 0,
            t * u.x * u.z - s * u.y, t * u.y * u.z + s * u.x, t * u.z * u.z + c, 0, 0, 0, 0, 1 });
      }
      /// <summary>Rows are the axes of the coordinate system whose z axis is the normal (arbitrary axis algorithm).</summary>
      static double[] EcsAxes(Vector normal)
      {
         Vector n = normal.Normalized();
         Vector ax = (Math.Abs(n.x) < 1.0 / 64 && Math.Abs(n.y) < 1.0 / 64 ? new Vector(0, 1, 0).Cross(n) : new Vector(0, 0, 1).Cross(n)).Normalized();
         Vector ay = n.Cross(ax).Normalized();
         return new double[] { ax.x, ax.y, ax.z, 0, ay.x, ay.y, ay.z, 0, n.x, n.y, n.z, 0, 0, 0, 0, 1 };
      }
      public void ApplyWCS2ECS(Vector normal) { Append(EcsAxes(normal)); }
      public void ApplyECS2WCS(Vector normal)
      {
         double[] a = EcsAxes(normal);
         Append(new double[] { a[0], a[4], a[8], 0, a[1], a[5], a[9], 0, a[2], a[6], a[10], 0, 0, 0, 0, 1 });
      }

      public gPoint Transform(gPoint p)
      {
         return new gPoint(A00 * p.x + A01 * p.y + A02 * p.z + A03, A10 * p.x + A11 * p.y + A12 * p.z + A13, A20 * p.x + A21 * p.y + A22 * p.z + A23);
      }
      public void TransformPt(gPoint p) { p.CopyFrom(Transform(p)); }
      public void Transform(gPoints pts) { foreach (gPoint p in pts) TransformPt(p); }
      public double TransformLength(double len) { return len * Math.Sqrt(Math.Abs(A00 * A11 - A01 * A10)); }

      public Matrix GetInvertion()
      {
         double[] a = ToArray(), inv = new double[16];
         for (int i = 0; i < 4; i++) inv[i * 5] = 1;
         for (int c = 0; c < 4; c++)
         {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
            for (int k = 0; k < 4; k++)
            {
               double t = a[c * 4 + k]; a[c * 4 + k] = a[p * 4 + k]; a[p * 4 + k] = t;
               t = inv[c * 4 + k]; inv[c * 4 + k] = inv[p * 4 + k]; inv[p * 4 + k] = t;
            }
            double d = a[c * 4 + c];
            if (d == 0) return new Matrix();
            for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
            for (int r = 0; r < 4; r++)
               if (r != c)
               {
                  double f = a[r * 4 + c];
                  for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
               }
         }
         Matrix m = new Matrix();
         m.Set(inv);
         return m;
      }
   }

   public class Box
   {
      gPoint m_Min, m_Max;

      public Box() { }
      public Box(gPoint p1, gPoint p2) { AddPoint(p1); AddPoint(p2); }
      public Box(Box b) { if (!b.IsEmpty) { AddPoint(b.Min); AddPoint(b.Max); } }

      public bool IsEmpty { get { return m_Min == null; } }
      public gPoint Min { get { return m_Min ?? new gPoint(); } }
      public gPoint Max { get { return m_Max ?? new gPoint(); } }
      public double Left { get { return Min.x; } }
      public double Right { get { return Max.x; } }
      public double Bottom { get { return Min.y; } }
      public double Top { get { return Max.y; } }
      public double Width { get { return Right - Left; } }
      public double Height { get { return Top - Bottom; } }
      public gPoint MidPoint { get { return gPoint.MidPoint(Min, Max); } }
      public gPoint UpperLeft { get { return new gPoint(Left, Top); } }
      public gPoint UpperRight { get { return new gPoint(Right, Top); } }
      public gPoint LowerLeft { get { return new gPoint(Left, Bottom); } }
      public gPoint LowerRight { get { return new gPoint(Right, Bottom); } }

      public void AddPoint(gPoint p)
      {
         if (m_Min == null) { m_Min = new gPoint(p); m_Max = new gPoint(p); return; }
         m_Min = new gPoint(Math.Min(m_Min.x, p.x), Math.Min(m_Min.y, p.y), Math.Min(m_Min.z, p.z));
         m_Max = new gPoint(Math.Max(m_Max.x, p.x), Math.Max(m_Max.y, p.y), Math.Max(m_Max.z, p.z));
      }
      public void AddBox(Box b) { if (b != null && !b.IsEmpty) { AddPoint(b.Min); AddPoint(b.Max); } }
      public bool PointInBox(gPoint p) { return !IsEmpty && p.x >= Left && p.x <= Right && p.y >= Bottom && p.y <= Top; }
      public gPoints Corners() { return new gPoints { LowerLeft, LowerRight, UpperRight, UpperLeft }; }
   }

   public static class Globals
   {
      public const double VD_ZERO5 = 1e-5;
      public static double DegreesToRadians(double deg) { return deg * Math.PI / 180; }

      /// <summary>The circle of the bulged segment p1-p2 (bulge of p1); angles in radians, counterclockwise from start to end. False for a straight segment.</summary>
      public static bool Bulge2Arc(Vertex p1, gPoint p2, out gPoint center, out double radius, out double startAngle, out double endAngle)
      {
         center = null; radius = startAngle = endAngle = 0;
         double b = p1.Bulge, c = p1.Distance2D(p2);
         if (Math.Abs(b) < 1e-12 || c < 1e-12) return false;
         double theta = 4 * Math.Atan(b);
         radius = c * (1 + b * b) / (4 * Math.Abs(b));
         double h = radius - Math.Abs(b) * c / 2;       // distance from chord middle to the centre
         gPoint m = gPoint.MidPoint(p1, p2);
         double nx = -(p2.y - p1.y) / c, ny = (p2.x - p1.x) / c; // left normal of p1->p2
         double s = Math.Sign(b);                        // h < 0 puts the centre beyond the chord for arcs over a half circle
         center = new gPoint(m.x + s * nx * h, m.y + s * ny * h, p1.z);
         double a1 = center.GetAngle(p1), a2 = center.GetAngle(p2);
         if (b > 0) { startAngle = a1; endAngle = a2; }
         else { startAngle = a2; endAngle = a1; }
         return true;
      }

      /// <summary>Points along the bulged segment p1-p2 (p1 included, p2 excluded).</summary>
      internal static IEnumerable<gPoint> SegmentPoints(Vertex p1, gPoint p2, int resolution)
      {
         yield return new gPoint(p1);
         gPoint c; double r, sa, ea;
         if (!Bulge2Arc(p1, p2, out c, out r, out sa, out ea)) yield break;
         double theta = 4 * Math.Atan(p1.Bulge), a0 = c.GetAngle(p1);
         int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) / (2 * Math.PI) * resolution));
         for (int i = 1; i < n; i++)
            yield return c.Polar(a0 + theta * i / n, r);
      }

      /// <summary>Length of the bulged segment p1-p2.</summary>
      internal static double SegmentLength(Vertex p1, gPoint p2)
      {
         double c = p1.Distance2D(p2), b = p1.Bulge;
         if (Math.Abs(b) < 1e-12) return p1.Distance3D(p2);
         double theta = 4 * Math.Atan(Math.Abs(b));
         return c * (1 + b * b) / (4 * Math.Abs(b)) * theta;
      }

      /// <summary>Signed area between the arc of the bulged segment and its chord (positive for a positive bulge).</summary>
      internal static double SegmentArea(Vertex p1, gPoint p2)
      {
         double c = p1.Distance2D(p2), b = p1.Bulge;
         if (Math.Abs(b) < 1e-12) return 0;
         double theta = 4 * Math.Atan(Math.Abs(b)), r = c * (1 + b * b) / (4 * Math.Abs(b));
         return Math.Sign(b) * r * r * (theta - Math.Sin(theta)) / 2;
      }

      internal static gPoint ClosestOnSegment(gPoint a, gPoint b, gPoint p)
      {
         double dx = b.x - a.x, dy = b.y - a.y, l2 = dx * dx + dy * dy;
         double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.x - a.x) * dx + (p.y - a.y) * dy) / l2));
         return new gPoint(a.x + t * dx, a.y + t * dy, a.z + t * (b.z - a.z));
      }

      internal static gPoint ClosestOnPoints(gPoints pts, gPoint p)
      {
         if (pts.Count == 1) return new gPoint(pts[0]);
         gPoint best = null;
         for (int i = 1; i < pts.Count; i++)
         {
            gPoint q = ClosestOnSegment(pts[i - 1], pts[i], p);
            if (best == null || q.Distance2D(p) < best.Distance2D(p)) best = q;
         }
         return best;
      }
   }
}
