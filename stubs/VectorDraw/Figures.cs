// Stand-in for the VectorDraw CAD engine: the figures (polylines, lines, arcs, circles, ellipses, rectangles, texts, dimensions, inserts, polyfaces, images).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace VectorDraw.Professional.vdFigures
{
   public interface IvdHatchFigure
   {
      vdHatchProperties HatchProperties { get; set; }
   }

   /// <summary>Polyline of vertices; a vertex's Bulge makes the segment that starts at it a circular arc.</summary>
   public class vdPolyline : vdCurve, IvdHatchFigure
   {
      public vdPolyline() { }
      public vdPolyline(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }

      public Vertexes VertexList { get; set; } = new Vertexes();
      public VdConstPlineFlag Flag { get; set; }
      /// <summary>
      /// A set SPlineFlag is kept and written to the file, but GetSamplePoints, Length and Area in
      /// this stub still follow only the straight and bulged segments between the vertices. The
      /// real polyline draws a spline curve for the spline flags instead.
      /// </summary>
      public VdConstSplineFlag SPlineFlag { get; set; }
      public vdHatchProperties HatchProperties { get; set; }
      public override bool IsClosed { get { return Flag == VdConstPlineFlag.PlFlagCLOSE; } }

      int SegmentCount { get { int n = VertexList.Count; return n < 2 ? 0 : IsClosed ? n : n - 1; } }
      Vertex SegEnd(int i) { return VertexList[(i + 1) % VertexList.Count]; }

      public override gPoints GetSamplePoints(int curveResolution, int minPoints)
      {
         gPoints pts = new gPoints();
         for (int i = 0; i < SegmentCount; i++)
            pts.AddRange(Globals.SegmentPoints(VertexList[i], SegEnd(i), Res(curveResolution)));
         if (VertexList.Count > 0) pts.Add(new gPoint(IsClosed ? VertexList[0] : VertexList[VertexList.Count - 1]));
         return pts;
      }
      public override double Length()
      {
         double l = 0;
         for (int i = 0; i < SegmentCount; i++) l += Globals.SegmentLength(VertexList[i], SegEnd(i));
         return l;
      }
      /// <summary>Area enclosed by the polyline (closed by a straight segment when open), arcs included.</summary>
      public override double Area()
      {
         int n = VertexList.Count;
         if (n < 2) return 0;
         double a = new gPoints(VertexList).SignedArea();
         for (int i = 0; i < SegmentCount; i++) a += Globals.SegmentArea(VertexList[i], SegEnd(i));
         return Math.Abs(a);
      }
      public override vdPolyline AsPolyline() { return (vdPolyline)Clone(Document); }

      /// <summary>The segment at index i as a vdLine or, when bulged, a vdArc.</summary>
      public vdCurve GetFigureAtSegmentIndex(int i)
      {
         if (i < 0 || i >= SegmentCount) return null;
         Vertex p1 = VertexList[i];
         gPoint p2 = SegEnd(i), c;
         double r, sa, ea;
         vdCurve crv = Globals.Bulge2Arc(p1, p2, out c, out r, out sa, out ea)
            ? (vdCurve)new vdArc(Document, c, r, sa, ea)
            : new vdLine(Document, new gPoint(p1), new gPoint(p2));
         CopyStyle(crv);
         return crv;
      }
      public override gPoint getClosestPointTo(gPoint pt)
      {
         gPoint best = null;
         for (int i = 0; i < SegmentCount; i++)
         {
            gPoint q = GetFigureAtSegmentIndex(i).getClosestPointTo(pt);
            if (best == null || q.Distance2D(pt) < best.Distance2D(pt)) best = q;
         }
         return best ?? (VertexList.Count > 0 ? new gPoint(VertexList[0]) : null);
      }
      public override void Transformby(Matrix m)
      {
         bool mirror = m.A00 * m.A11 - m.A01 * m.A10 < 0;
         foreach (Vertex v in VertexList) { v.CopyFrom(m.Transform(v)); if (mirror) v.Bulge = -v.Bulge; }
      }

      /// <summary>The polyline moved sideways by dist (positive = to the left of its direction).</summary>
      internal vdPolyline OffsetBy(double dist)
      {
         int n = VertexList.Count, segs = SegmentCount;
         if (segs == 0) return null;
         var off = new List<gPoint[]>();                      // offset start and end of each segment
         for (int i = 0; i < segs; i++)
         {
            Vertex p1 = VertexList[i]; gPoint p2 = SegEnd(i), c; double r, sa, ea;
            if (Globals.Bulge2Arc(p1, p2, out c, out r, out sa, out ea))
            {
               double k = (r - Math.Sign(p1.Bulge) * dist) / r;   // a left offset shrinks a counterclockwise arc
               off.Add(new[] { c + (p1 - c) * k, c + (p2 - c) * k });
            }
            else
            {
               double l = p1.Distance2D(p2), nx = -(p2.y - p1.y) / l * dist, ny = (p2.x - p1.x) / l * dist;
               off.Add(new[] { new gPoint(p1.x + nx, p1.y + ny, p1.z), new gPoint(p2.x + nx, p2.y + ny, p2.z) });
            }
         }
         vdPolyline pl = new vdPolyline(Document);
         CopyStyle(pl);
         pl.Flag = Flag;
         for (int i = 0; i < n; i++)
         {
            gPoint p;
            int prev = i - 1 < 0 ? (IsClosed ? segs - 1 : -1) : i - 1;
            if (i >= segs) p = off[segs - 1][1];
            else if (prev < 0) p = off[i][0];
            else p = Join(off[prev], off[i], VertexList[prev].Bulge != 0 || VertexList[i].Bulge != 0);
            pl.VertexList.Add(new Vertex(p.x, p.y, p.z, VertexList[i].Bulge));
         }
         return pl;
      }
      static gPoint Join(gPoint[] a, gPoint[] b, bool arc)
      {
         double d1x = a[1].x - a[0].x, d1y = a[1].y - a[0].y, d2x = b[1].x - b[0].x, d2y = b[1].y - b[0].y;
         double den = d1x * d2y - d1y * d2x;
         if (arc || Math.Abs(den) < 1e-12) return gPoint.MidPoint(a[1], b[0]);
         double t = ((b[0].x - a[0].x) * d2y - (b[0].y - a[0].y) * d2x) / den;
         return new gPoint(a[0].x + t * d1x, a[0].y + t * d1y, a[1].z);
      }

      /// <summary>The enclosed surface as a polyface of triangles (ear clipping of the outline).</summary>
      public vdPolyface ToMesh(int resolution)
      {
         gPoints pts = GetSamplePoints(resolution, 0);
         if (pts.Count > 1 && pts[0].IsEqual(pts[pts.Count - 1], 1e-9)) pts.RemoveAt(pts.Count - 1);
         if (pts.Count < 3) return null;
         vdPolyface pf = new vdPolyface(Document);
         CopyStyle(pf);
         pf.VertexList.AddRange(pts.Select(p => new gPoint(p)));
         List<int> idx = Enumerable.Range(0, pts.Count).ToList();
         double sign = Math.Sign(pts.SignedArea());
         while (idx.Count > 3)
         {
            int k = 0;
            for (; k < idx.Count; k++)
            {
               gPoint a = pts[idx[(k + idx.Count - 1) % idx.Count]], b = pts[idx[k]], c = pts[idx[(k + 1) % idx.Count]];
               if (sign * ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x)) <= 0) continue;
               gPoints tri = new gPoints { a, b, c };
               if (idx.Any(j => pts[j] != a && pts[j] != b && pts[j] != c && tri.IsInside(pts[j]))) continue;
               break;
            }
            if (k == idx.Count) k = 0;
            pf.AddFace(idx[(k + idx.Count - 1) % idx.Count], idx[k], idx[(k + 1) % idx.Count]);
            idx.RemoveAt(k);
         }
         pf.AddFace(idx[0], idx[1], idx[2]);
         return pf;
      }

      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         w.WriteAttributeString("flag", ((int)Flag).ToString(CultureInfo.InvariantCulture));
         w.WriteAttributeString("spline", ((int)SPlineFlag).ToString(CultureInfo.InvariantCulture));
         w.WriteAttributeString("v", string.Join(";", VertexList.Select(v => P(v) + "," + D(v.Bulge))));
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         Flag = (VdConstPlineFlag)I(e, "flag");
         SPlineFlag = (VdConstSplineFlag)I(e, "spline");
         VertexList = new Vertexes();
         foreach (string s in e.GetAttribute("v").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
         {
            double[] a = s.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            VertexList.Add(new Vertex(a[0], a[1], a.Length > 2 ? a[2] : 0, a.Length > 3 ? a[3] : 0));
         }
      }
   }

   public class vdLine : vdCurve
   {
      public vdLine() { }
      public vdLine(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }
      public vdLine(vdDocument doc, gPoint start, gPoint end) : this(doc) { StartPoint = start; EndPoint = end; }

      public gPoint StartPoint { get; set; } = new gPoint();
      public gPoint EndPoint { get; set; } = new gPoint();

      public override gPoints GetSamplePoints(int curveResolution, int minPoints) { return new gPoints { new gPoint(StartPoint), new gPoint(EndPoint) }; }
      public override double Length() { return StartPoint.Distance3D(EndPoint); }
      public override gPoint getClosestPointTo(gPoint pt) { return Globals.ClosestOnSegment(StartPoint, EndPoint, pt); }
      public override void Transformby(Matrix m) { StartPoint = m.Transform(StartPoint); EndPoint = m.Transform(EndPoint); }
      protected override void WriteXml(XmlWriter w) { base.WriteXml(w); w.WriteAttributeString("p1", P(StartPoint)); w.WriteAttributeString("p2", P(EndPoint)); }
      protected override void ReadXml(XmlElement e) { base.ReadXml(e); StartPoint = P(e, "p1"); EndPoint = P(e, "p2"); }
   }

   /// <summary>Circular arc, counterclockwise from StartAngle to EndAngle (radians).</summary>
   public class vdArc : vdCurve
   {
      public vdArc() { }
      public vdArc(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }
      public vdArc(vdDocument doc, gPoint center, double radius, double startAngle, double endAngle) : this(doc)
      {
         Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
      }

      public gPoint Center { get; set; } = new gPoint();
      public double Radius { get; set; }
      public double StartAngle { get; set; }
      public double EndAngle { get; set; }
      public double Sweep { get { double s = (EndAngle - StartAngle) % (2 * Math.PI); return s <= 0 ? s + 2 * Math.PI : s; } }
      public gPoint StartPoint { get { return Center.Polar(StartAngle, Radius); } }
      public gPoint EndPoint { get { return Center.Polar(EndAngle, Radius); } }

      public override gPoints GetSamplePoints(int curveResolution, int minPoints)
      {
         int n = Math.Max(Math.Max(2, minPoints - 1), (int)Math.Ceiling(Sweep / (2 * Math.PI) * Res(curveResolution)));
         gPoints pts = new gPoints();
         for (int i = 0; i <= n; i++) pts.Add(Center.Polar(StartAngle + Sweep * i / n, Radius));
         return pts;
      }
      public override double Length() { return Radius * Sweep; }
      /// <summary>Area of the circular segment between the arc and its chord.</summary>
      public override double Area() { return Radius * Radius * (Sweep - Math.Sin(Sweep)) / 2; }
      public override vdPolyline AsPolyline()
      {
         vdPolyline pl = new vdPolyline(Document);
         CopyStyle(pl);
         pl.VertexList.Add(new Vertex(StartPoint.x, StartPoint.y, Center.z, Math.Tan(Sweep / 4)));
         pl.VertexList.Add(new Vertex(EndPoint.x, EndPoint.y, Center.z));
         return pl;
      }
      public override gPoint getClosestPointTo(gPoint pt)
      {
         double a = Center.GetAngle(pt), rel = (a - StartAngle) % (2 * Math.PI);
         if (rel < 0) rel += 2 * Math.PI;
         if (rel <= Sweep) return Center.Polar(a, Radius);
         return pt.Distance2D(StartPoint) < pt.Distance2D(EndPoint) ? StartPoint : EndPoint;
      }
      public override void Transformby(Matrix m)
      {
         gPoint s = m.Transform(StartPoint), e = m.Transform(EndPoint);
         bool mirror = m.A00 * m.A11 - m.A01 * m.A10 < 0;
         Center = m.Transform(Center); Radius = m.TransformLength(Radius);
         StartAngle = Center.GetAngle(mirror ? e : s); EndAngle = Center.GetAngle(mirror ? s : e);
      }
      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         w.WriteAttributeString("c", P(Center)); w.WriteAttributeString("r", D(Radius));
         w.WriteAttributeString("sa", D(StartAngle)); w.WriteAttributeString("ea", D(EndAngle));
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         Center = P(e, "c"); Radius = D(e, "r"); StartAngle = D(e, "sa"); EndAngle = D(e, "ea");
      }
   }

   public class vdCircle : vdCurve, IvdHatchFigure
   {
      public vdCircle() { }
      public vdCircle(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }

      public gPoint Center { get; set; } = new gPoint();
      public double Radius { get; set; }
      public vdHatchProperties HatchProperties { get; set; }
      public override bool IsClosed { get { return true; } }

      public override gPoints GetSamplePoints(int curveResolution, int minPoints)
      {
         int n = Math.Max(minPoints, Res(curveResolution));
         gPoints pts = new gPoints();
         for (int i = 0; i <= n; i++) pts.Add(Center.Polar(2 * Math.PI * i / n, Radius));
         return pts;
      }
      public override double Length() { return 2 * Math.PI * Radius; }
      public override double Area() { return Math.PI * Radius * Radius; }
      public override vdPolyline AsPolyline()
      {
         vdPolyline pl = new vdPolyline(Document);
         CopyStyle(pl);
         pl.VertexList.Add(new Vertex(Center.x - Radius, Center.y, Center.z, 1));
         pl.VertexList.Add(new Vertex(Center.x + Radius, Center.y, Center.z, 1));
         pl.Flag = VdConstPlineFlag.PlFlagCLOSE;
         return pl;
      }
      public override gPoint getClosestPointTo(gPoint pt) { return Center.Polar(Center.GetAngle(pt), Radius); }
      public override void Transformby(Matrix m) { Center = m.Transform(Center); Radius = m.TransformLength(Radius); }
      protected override void WriteXml(XmlWriter w) { base.WriteXml(w); w.WriteAttributeString("c", P(Center)); w.WriteAttributeString("r", D(Radius)); }
      protected override void ReadXml(XmlElement e) { base.ReadXml(e); Center = P(e, "c"); Radius = D(e, "r"); }
   }

   /// <summary>Ellipse of semi-axes MajorLength (at MajorAngle) and MinorLength.</summary>
   public class vdEllipse : vdCurve, IvdHatchFigure
   {
      public vdEllipse() { }
      public vdEllipse(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }

      public gPoint Center { get; set; } = new gPoint();
      public double MajorLength { get; set; }
      public double MinorLength { get; set; }
      public double MajorAngle { get; set; }
      public vdHatchProperties HatchProperties { get; set; }
      public override bool IsClosed { get { return true; } }

      public override gPoints GetSamplePoints(int curveResolution, int minPoints)
      {
         int n = Math.Max(minPoints, Res(curveResolution));
         double c = Math.Cos(MajorAngle), s = Math.Sin(MajorAngle);
         gPoints pts = new gPoints();
         for (int i = 0; i <= n; i++)
         {
            double t = 2 * Math.PI * i / n, x = MajorLength * Math.Cos(t), y = MinorLength * Math.Sin(t);
            pts.Add(new gPoint(Center.x + x * c - y * s, Center.y + x * s + y * c, Center.z));
         }
         return pts;
      }
      /// <summary>Perimeter (Ramanujan's second approximation).</summary>
      public override double Length()
      {
         double a = MajorLength, b = MinorLength, h = (a - b) * (a - b) / ((a + b) * (a + b));
         return a + b == 0 ? 0 : Math.PI * (a + b) * (1 + 3 * h / (10 + Math.Sqrt(4 - 3 * h)));
      }
      public override double Area() { return Math.PI * MajorLength * MinorLength; }
      public override void Transformby(Matrix m)
      {
         gPoint a = m.Transform(Center.Polar(MajorAngle, MajorLength)), b = m.Transform(Center.Polar(MajorAngle + Math.PI / 2, MinorLength));
         Center = m.Transform(Center);
         MajorLength = Center.Distance2D(a); MinorLength = Center.Distance2D(b); MajorAngle = Center.GetAngle(a);
      }
      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         w.WriteAttributeString("c", P(Center)); w.WriteAttributeString("a", D(MajorLength));
         w.WriteAttributeString("b", D(MinorLength)); w.WriteAttributeString("ang", D(MajorAngle));
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         Center = P(e, "c"); MajorLength = D(e, "a"); MinorLength = D(e, "b"); MajorAngle = D(e, "ang");
      }
   }

   /// <summary>Rectangle from InsertionPoint (lower left) along Rotation (radians).</summary>
   public class vdRect : vdCurve, IvdHatchFigure
   {
      public vdRect() { }
      public vdRect(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }
      public vdRect(vdDocument doc, gPoint insertionPoint, double width, double height, double rotation) : this(doc)
      {
         InsertionPoint = insertionPoint; Width = width; Height = height; Rotation = rotation;
      }

      public gPoint InsertionPoint { get; set; } = new gPoint();
      public double Width { get; set; }
      public double Height { get; set; }
      public double Rotation { get; set; }
      public vdHatchProperties HatchProperties { get; set; }
      public override bool IsClosed { get { return true; } }

      public override gPoints GetSamplePoints(int curveResolution, int minPoints)
      {
         gPoint p = InsertionPoint, q = p.Polar(Rotation, Width);
         return new gPoints { new gPoint(p), q, q.Polar(Rotation + Math.PI / 2, Height), p.Polar(Rotation + Math.PI / 2, Height), new gPoint(p) };
      }
      public override double Length() { return 2 * (Math.Abs(Width) + Math.Abs(Height)); }
      public override double Area() { return Math.Abs(Width * Height); }
      public override void Transformby(Matrix m)
      {
         gPoints p = GetSamplePoints(0, 0);
         m.Transform(p);
         InsertionPoint = p[0]; Width = p[0].Distance2D(p[1]); Height = p[1].Distance2D(p[2]); Rotation = p[0].GetAngle(p[1]);
      }
      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         w.WriteAttributeString("ins", P(InsertionPoint)); w.WriteAttributeString("w", D(Width));
         w.WriteAttributeString("ht", D(Height)); w.WriteAttributeString("rot", D(Rotation));
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         InsertionPoint = P(e, "ins"); Width = D(e, "w"); Height = D(e, "ht"); Rotation = D(e, "rot");
      }
   }

   /// <summary>A single line of text at InsertionPoint (its baseline point chosen by HorJustify).</summary>
   public class vdText : vdFigure
   {
      public vdText() { }
      public vdText(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }

      public string TextString { get; set; } = "";
      public gPoint InsertionPoint { get; set; } = new gPoint();
      public double Height { get; set; } = 1;
      public double Rotation { get; set; }
      public VdConstHorJust HorJustify { get; set; }
      public vdTextstyle Style { get; set; }

      /// <summary>
      /// The width is a fixed estimate of 0.6 × Height per character, whatever the font or style.
      /// For example, "ABCD" at height 2 is 4.8 wide. The real text is measured from the glyphs of
      /// its style's font, so the bounding boxes and justification here only approximate it.
      /// </summary>
      double TextWidth { get { return 0.6 * Height * (TextString ?? "").Length; } }
      gPoint Origin { get { double sh = HorJustify == VdConstHorJust.VdTextHorCenter ? -TextWidth / 2 : HorJustify == VdConstHorJust.VdTextHorRight ? -TextWidth : 0; return InsertionPoint.Polar(Rotation, sh); } }

      public override Box BoundingBox
      {
         get
         {
            gPoint o = Origin, r = o.Polar(Rotation, TextWidth);
            Box b = new Box(o, r);
            b.AddPoint(o.Polar(Rotation + Math.PI / 2, Height)); b.AddPoint(r.Polar(Rotation + Math.PI / 2, Height));
            return b;
         }
      }
      public override void Transformby(Matrix m)
      {
         gPoint up = m.Transform(InsertionPoint.Polar(Rotation + Math.PI / 2, Height)), dir = m.Transform(InsertionPoint.Polar(Rotation, 1));
         InsertionPoint = m.Transform(InsertionPoint);
         Height = InsertionPoint.Distance2D(up); Rotation = InsertionPoint.GetAngle(dir);
      }
      public override double DistanceTo(gPoint pt) { return BoundingBox.PointInBox(pt) ? 0 : double.MaxValue; }
      public override void Draw(Graphics g, Matrix toPixels, Color byBlock)
      {
         if (string.IsNullOrEmpty(TextString)) return;
         Point p = Px(toPixels, Origin), top = Px(toPixels, Origin.Polar(Rotation + Math.PI / 2, Height));
         float h = (float)Math.Sqrt((p.X - top.X) * (p.X - top.X) + (p.Y - top.Y) * (p.Y - top.Y));
         if (h < 2) return;
         FontStyle fs = (Style != null && Style.IsItalic ? FontStyle.Italic : 0) | (Style != null && Style.Extra.Bold ? FontStyle.Bold : 0)
            | (Style != null && Style.IsUnderLine ? FontStyle.Underline : 0) | (Style != null && Style.IsStrikeOut ? FontStyle.Strikeout : 0);
         var state = g.Save();
         g.TranslateTransform(p.X, p.Y);
         g.RotateTransform((float)(Math.Atan2(top.X - p.X, p.Y - top.Y) * 180 / Math.PI));
         using (Font f = new Font(Style != null ? Style.FontFile : "Arial", h, fs, GraphicsUnit.Pixel))
         using (Brush b = new SolidBrush(DrawColor(byBlock)))
            g.DrawString(TextString, f, b, 0, -h * 1.15f);
         g.Restore(state);
      }
      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         w.WriteAttributeString("text", TextString); w.WriteAttributeString("ins", P(InsertionPoint));
         w.WriteAttributeString("ht", D(Height)); w.WriteAttributeString("rot", D(Rotation));
         w.WriteAttributeString("hj", ((int)HorJustify).ToString(CultureInfo.InvariantCulture));
         if (Style != null) w.WriteAttributeString("style", Style.Name);
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         TextString = e.GetAttribute("text"); InsertionPoint = P(e, "ins"); Height = D(e, "ht", 1); Rotation = D(e, "rot");
         HorJustify = (VdConstHorJust)I(e, "hj");
         Style = (e.HasAttribute("style") ? Document?.TextStyles.FindName(e.GetAttribute("style")) : null) ?? (m_CloneSource as vdText)?.Style;
      }
   }

   /// <summary>Attribute definition inside a block: an insert of the block shows its own value for TagString.</summary>
   public class vdAttribDef : vdText
   {
      public string TagString { get; set; } = "";
      protected override void WriteXml(XmlWriter w) { base.WriteXml(w); w.WriteAttributeString("tag", TagString); }
      protected override void ReadXml(XmlElement e) { base.ReadXml(e); TagString = e.GetAttribute("tag"); }
   }

   /// <summary>The value of an insert for the attribute definition of its block with the same tag.</summary>
   public class vdAttrib
   {
      public string TagString { get; set; }
      public string ValueString { get; set; }
   }

   /// <summary>Aligned dimension between two definition points.</summary>
   public class vdDimension : vdFigure
   {
      public vdDimension() { }
      public vdDimension(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }

      public gPoint DefPoint1 { get; set; } = new gPoint();
      public gPoint DefPoint2 { get; set; } = new gPoint();
      public double DimLength { get { return DefPoint1.Distance2D(DefPoint2); } }

      /// <summary>
      /// Exploding gives just one line between the two definition points and one centred text,
      /// which shows the length rounded to two decimals at height DimLength/20. A real dimension
      /// explodes into extension lines, a dimension line, arrowheads and its text.
      /// </summary>
      public override vdEntities Explode()
      {
         vdEntities ents = new vdEntities();
         ents.SetUnRegisterDocument(Document);
         vdLine l = new vdLine(Document, new gPoint(DefPoint1), new gPoint(DefPoint2)) { Layer = Layer, PenColor = new vdColor(PenColor) };
         vdText t = new vdText(Document) { Layer = Layer, PenColor = new vdColor(PenColor), TextString = DimLength.ToString("0.##", CultureInfo.InvariantCulture),
            InsertionPoint = gPoint.MidPoint(DefPoint1, DefPoint2), Rotation = DefPoint1.GetAngle(DefPoint2), HorJustify = VdConstHorJust.VdTextHorCenter, Height = DimLength / 20 };
         ents.Add(l); ents.Add(t);
         return ents;
      }
      public override void Transformby(Matrix m) { DefPoint1 = m.Transform(DefPoint1); DefPoint2 = m.Transform(DefPoint2); }
      protected override void WriteXml(XmlWriter w) { base.WriteXml(w); w.WriteAttributeString("p1", P(DefPoint1)); w.WriteAttributeString("p2", P(DefPoint2)); }
      protected override void ReadXml(XmlElement e) { base.ReadXml(e); DefPoint1 = P(e, "p1"); DefPoint2 = P(e, "p2"); }
   }

   /// <summary>A block placed at InsertionPoint, scaled and rotated (radians), with its own attribute values.</summary>
   public class vdInsert : vdFigure
   {
      public vdInsert() { }
      public vdInsert(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }
      public vdInsert(vdDocument doc, vdBlock block, gPoint insertionPoint, double rotation, double xscale, double yscale, double zscale) : this(doc)
      {
         Block = block; InsertionPoint = insertionPoint; Rotation = rotation; Xscale = xscale; Yscale = yscale; Zscale = zscale;
      }

      public vdBlock Block { get; set; }
      public gPoint InsertionPoint { get; set; } = new gPoint();
      public double Xscale { get; set; } = 1;
      public double Yscale { get; set; } = 1;
      public double Zscale { get; set; } = 1;
      public double Rotation { get; set; }
      public List<vdAttrib> Attributes { get; } = new List<vdAttrib>();

      /// <summary>Block coordinates to world coordinates.</summary>
      public Matrix BlockMatrix
      {
         get
         {
            Matrix m = new Matrix();
            if (Block != null) m.TranslateMatrix(-Block.Origin.x, -Block.Origin.y, -Block.Origin.z);
            m.ScaleMatrix(Xscale, Yscale, Zscale);
            m.RotateZMatrix(Rotation);
            m.TranslateMatrix(InsertionPoint);
            return m;
         }
      }

      /// <summary>Gives the insert one attribute per attribute definition of its block, with the definition's text.</summary>
      public void CreateDefaultAttributes()
      {
         Attributes.Clear();
         if (Block != null)
            foreach (vdAttribDef d in Block.Entities.OfType<vdAttribDef>())
               Attributes.Add(new vdAttrib { TagString = d.TagString, ValueString = d.TextString });
      }
      vdAttrib Attrib(string tag) { return Attributes.FirstOrDefault(a => string.Equals(a.TagString, tag, StringComparison.OrdinalIgnoreCase)); }
      public void AssignAttribute(string tag, object value)
      {
         vdAttrib a = Attrib(tag);
         if (a == null) Attributes.Add(a = new vdAttrib { TagString = tag });
         a.ValueString = Convert.ToString(value, CultureInfo.InvariantCulture);
      }
      public string ReadAttribute(string tag) { vdAttrib a = Attrib(tag); return a == null ? string.Empty : a.ValueString; }
      public void UpdateEx() { Update(); }

      /// <summary>Copies of the block's figures in world position; attribute definitions become texts with this insert's values.</summary>
      public override vdEntities Explode()
      {
         vdEntities ents = new vdEntities();
         ents.SetUnRegisterDocument(Document);
         if (Block == null) return ents;
         Matrix m = BlockMatrix;
         foreach (vdFigure f in Block.Entities)
         {
            if (f.Deleted) continue;
            vdFigure c = (vdFigure)f.Clone(Document);
            vdAttribDef d = f as vdAttribDef;
            if (d != null)
            {
               vdAttrib a = Attrib(d.TagString);
               vdText t = new vdText(Document) { TextString = a != null ? a.ValueString : d.TextString, InsertionPoint = d.InsertionPoint, Height = d.Height,
                  Rotation = d.Rotation, HorJustify = d.HorJustify, Style = d.Style, PenColor = new vdColor(d.PenColor), Layer = d.Layer };
               c = t;
            }
            if (c.PenColor.ByBlock) c.PenColor = new vdColor(PenColor);
            if (c.Layer == null || c.Layer.Name == "0") c.Layer = Layer;
            c.Transformby(m);
            ents.Add(c);
         }
         return ents;
      }
      public override void Transformby(Matrix m)
      {
         gPoint x = m.Transform(InsertionPoint.Polar(Rotation, 1)), y = m.Transform(InsertionPoint.Polar(Rotation + Math.PI / 2, 1));
         InsertionPoint = m.Transform(InsertionPoint);
         Xscale *= InsertionPoint.Distance2D(x); Yscale *= InsertionPoint.Distance2D(y); Rotation = InsertionPoint.GetAngle(x);
      }
      public override object Clone(vdDocument doc)
      {
         if (doc != null && Block != null && doc != Document && doc.Blocks.FindName(Block.Name) == null)
            doc.Blocks.AddCopy(Block);
         return base.Clone(doc);
      }

      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         if (Block != null) w.WriteAttributeString("block", Block.Name);
         w.WriteAttributeString("ins", P(InsertionPoint)); w.WriteAttributeString("rot", D(Rotation));
         w.WriteAttributeString("scale", D(Xscale) + "," + D(Yscale) + "," + D(Zscale));
         foreach (vdAttrib a in Attributes)
         {
            w.WriteStartElement("att");
            w.WriteAttributeString("tag", a.TagString);
            w.WriteAttributeString("val", a.ValueString ?? "");
            w.WriteEndElement();
         }
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         Block = (e.HasAttribute("block") ? Document?.Blocks.FindName(e.GetAttribute("block")) : null) ?? (m_CloneSource as vdInsert)?.Block;
         InsertionPoint = P(e, "ins"); Rotation = D(e, "rot");
         gPoint s = e.HasAttribute("scale") ? P(e, "scale") : new gPoint(1, 1, 1);
         Xscale = s.x; Yscale = s.y; Zscale = s.z;
         Attributes.Clear();
         foreach (XmlElement a in e.SelectNodes("att"))
            Attributes.Add(new vdAttrib { TagString = a.GetAttribute("tag"), ValueString = a.GetAttribute("val") });
      }
   }

   /// <summary>Mesh of faces: FaceList holds five numbers per face, four 1-based vertex indices (negative = hidden edge, 0 = none) and a colour.</summary>
   public class vdPolyface : vdFigure
   {
      public vdPolyface() { }
      public vdPolyface(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }

      public gPoints VertexList { get; set; } = new gPoints();
      public Int32Array FaceList { get; set; } = new Int32Array();

      internal void AddFace(int a, int b, int c) { FaceList.AddRange(new[] { a + 1, b + 1, c + 1, 0, -1 }); }
      IEnumerable<gPoints> Faces()
      {
         for (int i = 0; i + 4 < FaceList.Count; i += 5)
            yield return new gPoints(FaceList.Skip(i).Take(4).Where(k => k != 0 && Math.Abs(k) <= VertexList.Count).Select(k => VertexList[Math.Abs(k) - 1]));
      }
      /// <summary>Total area of the faces in space.</summary>
      public double Area()
      {
         double a = 0;
         foreach (gPoints f in Faces())
         {
            Vector s = new Vector(0, 0, 0);
            for (int i = 1; i + 1 < f.Count; i++)
            {
               Vector c = new Vector(f[0], f[i]).Cross(new Vector(f[0], f[i + 1]));
               s = new Vector(s.x + c.x, s.y + c.y, s.z + c.z);
            }
            a += s.Length / 2;
         }
         return a;
      }
      public override Box BoundingBox { get { return VertexList.GetBox(); } }
      public override void Transformby(Matrix m) { m.Transform(VertexList); }
      public override double DistanceTo(gPoint pt) { return Faces().Any(f => f.Count > 2 && f.IsInside(pt)) ? 0 : double.MaxValue; }
      public override void Draw(Graphics g, Matrix toPixels, Color byBlock)
      {
         using (Pen pen = MakePen(DrawColor(byBlock)))
            foreach (gPoints f in Faces())
               if (f.Count > 1)
                  g.DrawPolygon(pen, f.Select(p => Px(toPixels, p)).ToArray());
      }
      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         w.WriteAttributeString("v", string.Join(";", VertexList.Select(P)));
         w.WriteAttributeString("f", string.Join(",", FaceList));
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         VertexList = new gPoints(e.GetAttribute("v").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray()).Select(a => new gPoint(a[0], a[1], a[2])));
         FaceList = new Int32Array();
         FaceList.AddRange(e.GetAttribute("f").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
      }
   }

   /// <summary>A raster image placed in the drawing (the stand-in keeps no picture).</summary>
   public class vdImage : vdFigure
   {
   }
}
