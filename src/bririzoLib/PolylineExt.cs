using System;
using System.Globalization;
using System.Linq;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoLib
{
   /// <summary>Polyline geometry (arcs given as bulges) and the per-vertex data of measured polylines.</summary>
   public static class vdPolylineExt
   {
      static int SidesNo(vdPolyline pl) { int n = pl.VertexList.Count; return n < 2 ? 0 : pl.Flag == VdConstPlineFlag.PlFlagCLOSE ? n : n - 1; }

      static Vertex SideEnd(vdPolyline pl, int i) { return pl.VertexList[(i + 1) % pl.VertexList.Count]; }

      /// <summary>Signed area between the arc of the bulged side v0-v1 and its chord (positive for a positive bulge).</summary>
      static double BulgeArea(Vertex v0, gPoint v1)
      {
         double b = v0.Bulge, c = v0.Distance2D(v1);
         if (Math.Abs(b) < 1e-12) return 0;
         double t = 4 * Math.Atan(Math.Abs(b)), r = c * (1 + b * b) / (4 * Math.Abs(b));
         return Math.Sign(b) * r * r * (t - Math.Sin(t)) / 2;
      }

      static double Cross(gPoint a, gPoint b, gPoint c) { return ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x)) / 2; }

      /// <summary>Area enclosed by the polyline (an open one closed by a straight side), positive counterclockwise.</summary>
      static double SignedArea(vdPolyline pl)
      {
         double a = 0;
         for (int i = 1; i < pl.VertexList.Count - 1; i++) a += Cross(pl.VertexList[0], pl.VertexList[i], pl.VertexList[i + 1]);
         for (int i = 0; i < SidesNo(pl); i++) a += BulgeArea(pl.VertexList[i], SideEnd(pl, i));
         return a;
      }

      public static bool IsClockwise(this vdPolyline pl) { return SignedArea(pl) < 0; }

      /// <summary>Length of the side v0-v1 (an arc when v0 has a bulge).</summary>
      public static double SideLength(this vdPolyline pl, Vertex v0, Vertex v1)
      {
         double b = Math.Abs(v0.Bulge), c = v0.Distance2D(v1);
         if (b < 1e-12) return v0.Distance3D(v1);
         return c * (1 + b * b) / (4 * b) * 4 * Math.Atan(b);
      }

      /// <summary>The area rounded to decimals; with analysisInTriangles, the sum of the rounded triangles (fan from the
      /// first vertex) and arc segments, as the area analysis shows it.</summary>
      public static double GetPolylineArea(this vdPolyline pl, int decimals, int analysisInTriangles)
      {
         if (analysisInTriangles == 0) return Math.Round(Math.Abs(SignedArea(pl)), decimals);
         double a = 0;
         for (int i = 1; i < pl.VertexList.Count - 1; i++) a += Math.Round(Cross(pl.VertexList[0], pl.VertexList[i], pl.VertexList[i + 1]), decimals);
         for (int i = 0; i < SidesNo(pl); i++) a += Math.Round(BulgeArea(pl.VertexList[i], SideEnd(pl, i)), decimals);
         return Math.Round(Math.Abs(a), decimals);
      }

      public static bool HasBulges(this vdPolyline pl)
      {
         for (int i = 0; i < SidesNo(pl); i++) if (Math.Abs(pl.VertexList[i].Bulge) > 1e-12) return true;
         return false;
      }

      /// <summary>Four straight sides at right angles, closed by the flag or by repeating the first vertex.</summary>
      public static bool IsRect(this vdPolyline pl)
      {
         var v = pl.VertexList.ToList();
         if (v.Count == 5 && v[4].IsEqual(v[0], Globals.VD_ZERO5)) v.RemoveAt(4);
         else if (pl.Flag != VdConstPlineFlag.PlFlagCLOSE) return false;
         if (v.Count != 4 || pl.HasBulges()) return false;
         for (int i = 0; i < 4; i++)
         {
            gPoint a = v[i], b = v[(i + 1) % 4], c = v[(i + 2) % 4];
            double ux = b.x - a.x, uy = b.y - a.y, wx = c.x - b.x, wy = c.y - b.y;
            double lu = Math.Sqrt(ux * ux + uy * uy), lw = Math.Sqrt(wx * wx + wy * wy);
            if (lu < Globals.VD_ZERO5 || lw < Globals.VD_ZERO5 || Math.Abs(ux * wx + uy * wy) > 1e-6 * lu * lw) return false;
         }
         return true;
      }

      /// <summary>True when the closed polyline inner lies inside this closed polyline, touching its outline or not (a hole of it).</summary>
      public static bool ContainsClosedPolyline(this vdPolyline pl, vdPolyline inner)
      {
         if (inner == null || !pl.IsClosed || !inner.IsClosed) return false;
         gPoints pts = inner.GetSamplePoints(0, 0);
         return pl.GetSamplePoints(0, 0).Count > 2 && pts.Count > 0 && pts.All(p => pl.DistanceTo(p) < Globals.VD_ZERO5);
      }

      /// <summary>A value of the figure's FigData ("Name=value;…"), empty when missing.</summary>
      public static string FigDataToken(vdPrimary fig, string name)
      {
         foreach (string tk in fig.GetXPropStr(FigureStatus.FigDataPropName).Split(';'))
         {
            int eq = tk.IndexOf('=');
            if (eq > 0 && string.Equals(tk.Substring(0, eq).Trim(), name, StringComparison.OrdinalIgnoreCase)) return tk.Substring(eq + 1).Trim();
         }
         return string.Empty;
      }

      static double ToDouble(string s, double def)
      {
         double d;
         return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
      }

      /// <summary>The '/'-separated values of FigData's param (one per vertex, e.g. Height, ExtraLen); null when missing.</summary>
      public static double[] GetVertexesData(this vdPolyline pl, string param)
      {
         string s = FigDataToken(pl, param);
         return s == string.Empty ? null : s.Split('/').Select(v => ToDouble(v, 0)).ToArray();
      }

      /// <summary>The height at each vertex: FigData's Height values, else the instance data's Height.</summary>
      public static double[] GetNodesHeights(this vdPolyline pl, string instanceData)
      {
         double common = 0;
         foreach (string tk in (instanceData ?? string.Empty).Split(';'))
            if (tk.Trim().StartsWith("Height=", StringComparison.OrdinalIgnoreCase)) common = ToDouble(tk.Substring(tk.IndexOf('=') + 1), 0);
         string[] own = FigDataToken(pl, "Height").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
         double[] res = new double[pl.VertexList.Count];
         for (int i = 0; i < res.Length; i++) res[i] = i < own.Length ? ToDouble(own[i], common) : common;
         return res;
      }

      /// <summary>The FigData values as a list (per side, or per vertex for FigureStatus.FigIdxListPropName); propName
      /// names the value to read (null: the first one) and returns its name. Null when the figure has none.</summary>
      public static string[] GetFigureData(this vdPolyline pl, ref string propName, ref bool hasFigureStatusData)
      {
         if (string.IsNullOrEmpty(propName))
         {
            string first = pl.GetXPropStr(FigureStatus.FigDataPropName).Split(';')[0];
            propName = first.IndexOf('=') > 0 ? first.Substring(0, first.IndexOf('=')).Trim() : null;
         }
         string s = propName == null ? string.Empty : FigDataToken(pl, propName);
         hasFigureStatusData = s != string.Empty;
         return hasFigureStatusData ? s.Split('/') : null;
      }

      /// <summary>The polyline lifted onto a plane that rises at slope degrees from its first side, which lies at baseOffset.</summary>
      public static vdPolyline GetPolylineInSlope(vdPolyline pl, double slope, double baseOffset, bool asCopy)
      {
         vdPolyline res = asCopy ? pl.AsPolyline() : pl;
         if (res.VertexList.Count < 2) return res;
         gPoint a = res.VertexList[0], b = res.VertexList[1];
         double l = Math.Max(a.Distance2D(b), 1e-12), k = Math.Tan(slope * Math.PI / 180);
         foreach (Vertex v in res.VertexList)
            v.z = baseOffset + Math.Abs((b.x - a.x) * (v.y - a.y) - (b.y - a.y) * (v.x - a.x)) / l * k;
         return res;
      }
   }

   public static class vdArcExt
   {
      /// <summary>Heights from h1 to h2 at count equally spaced points (sample points of an arc).</summary>
      public static double[] GetArcHeights(this int count, double h1, double h2)
      {
         double[] res = new double[Math.Max(count, 0)];
         for (int i = 0; i < res.Length; i++) res[i] = count < 2 ? h1 : h1 + (h2 - h1) * i / (count - 1);
         return res;
      }
   }
}
