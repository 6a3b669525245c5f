using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using ILVSLib;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoLib
{
   // One part of an area analysis. FigType: 1 triangle (Dim1 base, Dim2 height), 2 rectangle (Dim1 width, Dim2 height),
   // 3 trapezium (Dim1, Dim2 the parallel sides, Dim3 height), 4 circle (Dim1 radius),
   // 5 circular segment (Dim1 radius, Dim2 angle in degrees, Dim3 chord); negative when the part is subtracted.
   public class ShapeParameters
   {
      public int FigType { get; set; }
      public double Dim1 { get; set; }
      public double Dim2 { get; set; }
      public double Dim3 { get; set; }
      internal string Label, Expr;
      internal double Value;          // the value of Expr
      internal gPoints Outline;
   }

   // A figure that analyses the length (side lengths) and the area (triangles, rectangles, trapezia, circular segments)
   // of a reference figure. It keeps a copy of the reference outline, so it draws, moves and saves on its own;
   // the reference figure is found again through its XProp ALCRefId (AdjustReferenceFigure).
   // The expressions use numbers rounded to LengthTextsLinearUnits.Precision, '+', '-', '*', '/', '^' and PI().
   public class vdALCObject : vdFigure, IDisposable
   {
      public class LinearUnits { public int Precision { get; set; } = 2; }

      public const string RefIdPropName = "ALCRefId";
      static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

      vdFigure m_Ref;
      string m_RefId = "";
      Vertexes m_Vs = new Vertexes();
      bool m_Closed, m_Analysable;

      public bool ShowArea { get; set; } = true;            // area analysis, else side lengths
      public bool AnalysisInTriangles { get; set; }
      public string Label { get; set; } = "";               // the figure's label, at its middle
      public int StartNo { get; set; } = 1;                  // number of the first part
      public double TextHeight { get; set; } = 0.25;        // on the page
      public double HeightScale { get; set; } = 1;          // page / drawing: texts are TextHeight / HeightScale high
      public double ScaleLengths { get; set; } = 1;         // measured / drawn: lengths and areas are given as measured
      public bool AdjustTextPosition { get; set; }          // side lengths outside the figure, else on the sides
      public Color LineColor { get; set; } = Color.DimGray;
      public Color TextColor { get; set; } = Color.DarkBlue;
      public LinearUnits LengthTextsLinearUnits { get; } = new LinearUnits();

      int Dec { get { return Math.Max(0, Math.Min(15, LengthTextsLinearUnits.Precision)); } }
      double TextH { get { return TextHeight / (HeightScale == 0 ? 1 : HeightScale); } }

      public vdFigure ReferenceFigure
      {
         get { return m_Ref; }
         set { m_Ref = value; Capture(); }
      }

      // Polylines (no splines), rectangles, circles, arcs and lines are analysed; other outlines give only totals.
      public bool ShowAreaCalculation { get { return m_Analysable && m_Vs.Count <= ilAppSettings.AppSettings.MaxPolylineNodes; } }

      public List<ShapeParameters> ShapeParameters { get { return Parts(AnalysisInTriangles, ScaleLengths); } }

      void Capture()
      {
         if (m_Ref == null) return;
         string t = m_Ref.GetXPropStr("AnalysisInTriangles");
         AnalysisInTriangles = t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase);
         vdCurve crv = m_Ref as vdCurve;
         vdPolyline pl = crv as vdPolyline;
         m_Analysable = crv != null && !(crv is vdEllipse) && (pl == null || pl.SPlineFlag == VdConstSplineFlag.SFlagSTANDARD);
         if (pl != null && !m_Analysable)
         {
            pl = new vdPolyline();
            foreach (gPoint p in crv.GetSamplePoints(ilAppSettings.AppSettings.CurveResolution, 0)) pl.VertexList.Add(p);
         }
         else if (pl == null && crv != null)
            pl = crv.AsPolyline();
         m_Vs = pl == null ? new Vertexes() : new Vertexes(pl.VertexList.Select(v => new Vertex(v)));
         m_Closed = pl != null && pl.Flag == VdConstPlineFlag.PlFlagCLOSE;
         if (m_Vs.Count > 1 && m_Vs[0].Distance2D(m_Vs[m_Vs.Count - 1]) < 1e-9 && m_Vs[m_Vs.Count - 1].Bulge == 0)
         {
            m_Vs.RemoveAt(m_Vs.Count - 1);
            m_Closed = true;
         }
      }

      public override void Update() { if (m_Ref != null && !m_Ref.Deleted) Capture(); }

      public void UpdateParams(TemplateParams prms)
      {
         TextHeight = prms.TextHeight;
         LineColor = prms.GetColor(TemplateColors.Custom3);
         TextColor = prms.GetColor(TemplateColors.Custom4);
      }

      // Links again to the reference figure among ents (after copies, moves into blocks or explodes).
      public void AdjustReferenceFigure(vdEntities ents)
      {
         if (m_RefId == "") return;
         foreach (vdFigure f in ents)
            if (!f.Deleted && f != this && f.GetXPropStr(RefIdPropName) == m_RefId)
            {
               ReferenceFigure = f;
               return;
            }
      }

      internal void MarkReference(vdFigure fig)
      {
         m_RefId = Guid.NewGuid().ToString();
         fig.SetXProp(RefIdPropName, m_RefId);
         ReferenceFigure = fig;
      }

      public void Dispose()
      {
         m_Ref = null;
         m_Vs.Clear();
      }

      #region Analysis

      string N(double v) { return Math.Round(v, Dec, MidpointRounding.AwayFromZero).ToString(Inv); }
      double R(double v) { return Math.Round(v, Dec, MidpointRounding.AwayFromZero); }

      int SegCount { get { int n = m_Vs.Count; return n < 2 ? 0 : m_Closed ? n : n - 1; } }
      Vertex V(int i) { return m_Vs[i % m_Vs.Count]; }
      bool IsCircle { get { return m_Vs.Count == 2 && m_Closed && Math.Abs(m_Vs[0].Bulge - m_Vs[1].Bulge) < 1e-9 && Math.Abs(Math.Abs(m_Vs[0].Bulge) - 1) < 1e-9; } }

      static double Cross(gPoint o, gPoint a, gPoint b) { return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x); }
      double PolygonArea() { double a = 0; for (int i = 1; i + 1 < m_Vs.Count; i++) a += Cross(m_Vs[0], m_Vs[i], m_Vs[i + 1]) / 2; return a; }

      // Arc of the bulged segment i: radius, angle (radians), chord, distance of the centre from the chord (negative beyond it).
      void Arc(int i, out double r, out double th, out double c, out double d)
      {
         c = V(i).Distance2D(V(i + 1));
         th = 4 * Math.Atan(Math.Abs(V(i).Bulge));
         r = c / (2 * Math.Sin(th / 2));
         d = r * Math.Cos(th / 2);
      }
      double SegArea(int i) { double r, th, c, d; Arc(i, out r, out th, out c, out d); return Math.Sign(V(i).Bulge) * r * r * (th - Math.Sin(th)) / 2; }
      double SignedArea() { double a = PolygonArea(); for (int i = 0; i < SegCount; i++) if (V(i).Bulge != 0) a += SegArea(i); return a; }

      gPoint ArcMid(int i)
      {
         gPoint p = V(i), q = V(i + 1);
         double c = p.Distance2D(q), s = V(i).Bulge * c / 2;
         return new gPoint((p.x + q.x) / 2 + (q.y - p.y) / c * s, (p.y + q.y) / 2 - (q.x - p.x) / c * s);
      }

      void Part(List<ShapeParameters> l, int type, int sign, string expr, double value, double d1, double d2, double d3, gPoints outline)
      {
         var sp = new ShapeParameters { FigType = sign * type, Dim1 = d1, Dim2 = d2, Dim3 = d3, Outline = outline };
         sp.Label = "TRZCS"[type - 1].ToString() + (StartNo + l.Count);
         sp.Expr = sign < 0 ? "-" + expr : expr;
         sp.Value = sign * value;
         l.Add(sp);
      }

      void AddPolygonPart(List<ShapeParameters> l, int sign, double k, double a, double b, double h, gPoints outline)
      {
         double ra = R(a * k), rb = R(b * k), rh = R(h * k);
         if (Math.Abs(a - b) < 1e-9 * (1 + a + b))
            Part(l, 2, sign, N(a * k) + "*" + N(h * k), ra * rh, ra, rh, 0, outline);
         else if (Math.Min(a, b) < 1e-9 * (1 + a + b))
            Part(l, 1, sign, N(Math.Max(a, b) * k) + "*" + N(h * k) + "/2", Math.Max(ra, rb) * rh / 2, Math.Max(ra, rb), rh, 0, outline);
         else
            Part(l, 3, sign, "(" + N(a * k) + "+" + N(b * k) + ")/2*" + N(h * k), (ra + rb) / 2 * rh, ra, rb, rh, outline);
      }

      // The parts of the area, lengths multiplied by k: triangles from the first vertex, or slices parallel to the
      // first side (rectangles, triangles, trapezia); then the circular segments of the arcs.
      List<ShapeParameters> Parts(bool triangles, double k)
      {
         var l = new List<ShapeParameters>();
         int n = m_Vs.Count;
         if (n < 2) return l;
         if (IsCircle)
         {
            double r = m_Vs[0].Distance2D(m_Vs[1]) / 2, rr = R(r * k);
            Part(l, 4, 1, "PI()*" + N(r * k) + "^2", Math.PI * rr * rr, rr, 0, 0, Outline(0, 2));
            return l;
         }
         double pa = PolygonArea(), sa = SignedArea();
         int s = Math.Abs(pa) > 1e-12 ? Math.Sign(pa) : sa < 0 ? -1 : 1;
         if (triangles)
            for (int i = 1; i + 1 < n; i++)
            {
               double cr = Cross(m_Vs[0], m_Vs[i], m_Vs[i + 1]);
               if (Math.Abs(cr) < 1e-12) continue;
               double b = m_Vs[i].Distance2D(m_Vs[i + 1]);
               AddPolygonPart(l, s * Math.Sign(cr), k, b, 0, Math.Abs(cr) / b, new gPoints { m_Vs[0], m_Vs[i], m_Vs[i + 1] });
            }
         else if (n > 2)
            Slices(l, k);
         for (int i = 0; i < SegCount; i++)
         {
            if (V(i).Bulge == 0) continue;
            double r, th, c, d;
            Arc(i, out r, out th, out c, out d);
            double rr = R(r * k), rth = R(th * 180 / Math.PI), rc = R(c * k), rd = R(Math.Abs(d) * k);
            string e = "PI()*" + N(r * k) + "^2*" + N(th * 180 / Math.PI) + "/360" + (d < 0 ? "+" : "-") + N(c * k) + "*" + N(Math.Abs(d) * k) + "/2";
            Part(l, 5, s * Math.Sign(V(i).Bulge), "(" + e + ")", Math.PI * rr * rr * rth / 360 + Math.Sign(-d) * rc * rd / 2, rr, rth, rc, Outline(i, 1));
         }
         return l;
      }

      // The chord polygon cut by lines parallel to its first side through every vertex.
      void Slices(List<ShapeParameters> l, double k)
      {
         gPoint o = m_Vs[0];
         double an = o.GetAngle(m_Vs[1]), cs = Math.Cos(an), sn = Math.Sin(an);
         var q = m_Vs.Select(p => new gPoint((p.x - o.x) * cs + (p.y - o.y) * sn, -(p.x - o.x) * sn + (p.y - o.y) * cs)).ToList();
         Func<double, double, gPoint> back = (x, y) => new gPoint(o.x + x * cs - y * sn, o.y + x * sn + y * cs);
         var ys = q.Select(p => p.y).OrderBy(y => y).ToList();
         int n = q.Count;
         for (int j = 1; j < ys.Count; j++)
         {
            double y0 = ys[j - 1], y1 = ys[j], ym = (y0 + y1) / 2;
            if (y1 - y0 < 1e-9) continue;
            var edges = Enumerable.Range(0, n).Select(i => new[] { q[i], q[(i + 1) % n] })
               .Where(e => Math.Min(e[0].y, e[1].y) < ym && Math.Max(e[0].y, e[1].y) > ym).ToList();
            Func<gPoint[], double, double> x = (e, y) => e[0].x + (e[1].x - e[0].x) * (y - e[0].y) / (e[1].y - e[0].y);
            edges = edges.OrderBy(e => x(e, ym)).ToList();
            for (int i = 0; i + 1 < edges.Count; i += 2)
            {
               double b0 = x(edges[i], y0), b1 = x(edges[i + 1], y0), t0 = x(edges[i], y1), t1 = x(edges[i + 1], y1);
               AddPolygonPart(l, 1, k, b1 - b0, t1 - t0, y1 - y0, new gPoints { back(b0, y0), back(b1, y0), back(t1, y1), back(t0, y1) });
            }
         }
      }

      // Points of the outline from vertex i along count segments.
      gPoints Outline(int i, int count)
      {
         var pl = new vdPolyline();
         for (int j = 0; j <= count; j++) pl.VertexList.Add(new Vertex(V(i + j)) { Bulge = j < count ? V(i + j).Bulge : 0 });
         return pl.GetSamplePoints(ilAppSettings.AppSettings.CurveResolution, 0);
      }

      double SideLength(int i)
      {
         if (V(i).Bulge == 0) return V(i).Distance2D(V(i + 1));
         double r, th, c, d;
         Arc(i, out r, out th, out c, out d);
         return r * th;
      }

      double Sum(IEnumerable<ShapeParameters> parts) { return parts.Sum(p => R(p.Value)); }

      // "label=expression" per part, one a line; only the rounded area when the figure is not analysed.
      public string GetAreaString(int scale, bool calcForm = false)
      {
         string s = m_Vs.Count < 2 ? "" : !ShowAreaCalculation ? N(Math.Abs(SignedArea()) * scale * scale)
            : string.Join("\n", Parts(AnalysisInTriangles, scale).Select(p => p.Label + "=" + p.Expr));
         return calcForm ? s : s.Func2View();
      }

      // The side lengths joined by '+', in vertex order (their sum when the figure is not analysed).
      public string GetLengthString(bool calcForm = false)
      {
         IEnumerable<double> l = IsCircle ? new[] { SideLength(0) * 2 } : Enumerable.Range(0, SegCount).Select(SideLength);
         if (!ShowAreaCalculation && m_Vs.Count > 1) l = new[] { l.Sum() };
         string s = string.Join("+", l.Select(v => N(v * ScaleLengths)));
         // a rectangle's length is written 2*(w+l), as the rectangle analysis reads it back
         if (ShowAreaCalculation && (ReferenceFigure is vdRect || (ReferenceFigure as vdPolyline)?.IsRect() == true))
            s = "2*(" + N(SideLength(0) * ScaleLengths) + "+" + N(SideLength(1) * ScaleLengths) + ")";
         return calcForm ? s : s.Num2View();
      }

      // The area as the expressions give it (the sum of the rounded parts), rounded to decimals (< 0: the precision).
      public decimal GetArea2(int decimals)
      {
         double a = ShowAreaCalculation ? Sum(ShapeParameters) : Math.Abs(SignedArea()) * ScaleLengths * ScaleLengths;
         return Math.Round((decimal)a, decimals < 0 ? Dec : decimals, MidpointRounding.AwayFromZero);
      }

      public double GetAreaOfShapes(int scale, ref double textHeight) { textHeight = TextH; return Sum(Parts(false, scale)); }
      public double GetAreaOfTriangles(int scale, ref double textHeight) { textHeight = TextH; return Sum(Parts(true, scale)); }

      #endregion

      #region Figure

      vdFigure Colored(vdFigure f, Color c, TemplateColors id)
      {
         f.Layer = Layer;
         f.PenColor = new vdColor(c);
         f.SetXProp(TemplateParams.ColorIdPropName, (int)id);
         return f;
      }
      void AddText(vdEntities ents, string text, gPoint at, double h)
      {
         ents.Add(Colored(new vdText(Document) { TextString = text, Height = h, HorJustify = VdConstHorJust.VdTextHorCenter,
            InsertionPoint = new gPoint(at.x, at.y - h / 2) }, TextColor, TemplateColors.Custom4));
      }

      // The analysis as plain figures: the outlines of the parts with their labels, or the side lengths; the figure's label.
      public override vdEntities Explode()
      {
         vdEntities ents = new vdEntities();
         ents.SetUnRegisterDocument(Document);
         if (m_Vs.Count == 0) return ents;
         double h = TextH;
         Box b = OutlineBox();
         if (ShowArea && ShowAreaCalculation)
            foreach (ShapeParameters p in Parts(AnalysisInTriangles, ScaleLengths))
            {
               var pl = new vdPolyline(Document) { VertexList = new Vertexes(p.Outline.Select(v => new Vertex(v))) };
               pl.Flag = VdConstPlineFlag.PlFlagCLOSE;
               ents.Add(Colored(pl, LineColor, TemplateColors.Custom3));
               AddText(ents, p.Label, new gPoint(p.Outline.Average(q => q.x), p.Outline.Average(q => q.y)), h);
            }
         else if (ShowArea)
            AddText(ents, N(Math.Abs(SignedArea()) * ScaleLengths * ScaleLengths), b.MidPoint, h);
         else
         {
            gPoint mid = b.MidPoint;
            for (int i = 0; i < (IsCircle ? 1 : SegCount); i++)
            {
               gPoint at = V(i).Bulge != 0 ? ArcMid(i) : gPoint.MidPoint(V(i), V(i + 1));
               double dist = at.Distance2D(mid);
               if (AdjustTextPosition && dist > 0) at = at + (at - mid) * (h / dist);
               AddText(ents, N(SideLength(i) * (IsCircle ? 2 : 1) * ScaleLengths), at, h);
            }
         }
         if (!string.IsNullOrEmpty(Label))
            AddText(ents, Label, new gPoint(b.MidPoint.x, b.Top + 1.5 * h), 1.5 * h);
         return ents;
      }

      Box OutlineBox() { return Outline(0, SegCount).GetBox(); }

      public override void Transformby(Matrix m)
      {
         bool mirror = m.A00 * m.A11 - m.A01 * m.A10 < 0;
         foreach (Vertex v in m_Vs) { v.CopyFrom(m.Transform(v)); if (mirror) v.Bulge = -v.Bulge; }
         double f = m.TransformLength(1);
         if (f > 0) { HeightScale /= f; ScaleLengths /= f; }
      }

      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         w.WriteAttributeString("ref", m_RefId);
         w.WriteAttributeString("v", string.Join(";", m_Vs.Select(v => string.Format(Inv, "{0:R},{1:R},{2:R}", v.x, v.y, v.Bulge))));
         w.WriteAttributeString("opt", string.Join(";", m_Closed, m_Analysable, ShowArea, AnalysisInTriangles, AdjustTextPosition));
         w.WriteAttributeString("nums", string.Format(Inv, "{0:R};{1:R};{2:R};{3};{4}", TextHeight, HeightScale, ScaleLengths, StartNo, Dec));
         w.WriteAttributeString("colors", LineColor.ToArgb() + ";" + TextColor.ToArgb());
         w.WriteAttributeString("label", Label);
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         m_RefId = e.GetAttribute("ref");
         m_Vs = new Vertexes(e.GetAttribute("v").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Split(',').Select(t => double.Parse(t, Inv)).ToArray()).Select(a => new Vertex(a[0], a[1], 0, a[2])));
         bool[] o = e.GetAttribute("opt").Split(';').Select(bool.Parse).ToArray();
         m_Closed = o[0]; m_Analysable = o[1]; ShowArea = o[2]; AnalysisInTriangles = o[3]; AdjustTextPosition = o[4];
         double[] n = e.GetAttribute("nums").Split(';').Select(t => double.Parse(t, Inv)).ToArray();
         TextHeight = n[0]; HeightScale = n[1]; ScaleLengths = n[2]; StartNo = (int)n[3]; LengthTextsLinearUnits.Precision = (int)n[4];
         int[] c = e.GetAttribute("colors").Split(';').Select(int.Parse).ToArray();
         LineColor = Color.FromArgb(c[0]); TextColor = Color.FromArgb(c[1]);
         Label = e.GetAttribute("label");
      }

      #endregion
   }

   public static class vdALCObjectExt
   {
      // Puts an analysis object of fig next to it (same document and layer); its parts are numbered from counter + 1
      // and counter is moved past them. scale: page / drawing (text heights).
      public static vdALCObject AttachCO2Fig(this vdFigure fig, TemplateParams prms, bool isArea, double scale, int decimals, string label, ref int counter, IProjectDomainExt proj)
      {
         vdALCObject alc = new vdALCObject();
         alc.SetUnRegisterDocument(fig.Document);
         alc.setDocumentDefaults();
         alc.Layer = fig.Layer;
         alc.UpdateParams(prms);
         alc.LengthTextsLinearUnits.Precision = decimals;
         alc.HeightScale = scale;
         alc.ShowArea = isArea;
         alc.Label = label ?? "";
         alc.StartNo = counter + 1;
         alc.MarkReference(fig);
         if (isArea && alc.ShowAreaCalculation)
            counter += alc.ShapeParameters.Count;
         fig.Document.ActiveLayOut.Entities.AddItem(alc);
         return alc;
      }
   }
}
