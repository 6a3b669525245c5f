// Stand-in for the VectorDraw CAD engine: primaries (objects with XProperties), figures, curves, layers, blocks, text styles.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;

namespace VectorDraw.Professional.vdPrimaries
{
   /// <summary>Base of every document object: the owning document, the deleted flag and the named XProperties.</summary>
   public class vdPrimary
   {
      vdXProperties m_XProperties;

      public vdDocument Document { get; private set; }
      public virtual bool Deleted { get; set; }
      public vdXProperties XProperties { get { return m_XProperties ?? (m_XProperties = new vdXProperties()); } }

      public virtual void SetUnRegisterDocument(vdDocument doc) { Document = doc; }

      /// <summary>Writes the object's attributes, then its child elements; derived classes call base first and write attributes before children.</summary>
      protected virtual void WriteXml(XmlWriter w)
      {
         if (Deleted) w.WriteAttributeString("del", "1");
      }
      /// <summary>Reads what WriteXml wrote; derived classes call base first.</summary>
      protected virtual void ReadXml(XmlElement e)
      {
         Deleted = e.GetAttribute("del") == "1";
      }
      /// <summary>Writes the object as an element: WriteXml, then the XProperties as &lt;xp&gt; children.</summary>
      internal void Write(XmlWriter w, string element)
      {
         w.WriteStartElement(element);
         WriteXml(w);
         foreach (vdXProperty xp in XProperties)
         {
            w.WriteStartElement("xp");
            w.WriteAttributeString("n", xp.Name);
            if (xp.PropValue != null)
            {
               w.WriteAttributeString("t", xp.PropValue.GetType().FullName);
               w.WriteString(Convert.ToString(xp.PropValue, CultureInfo.InvariantCulture));
            }
            w.WriteEndElement();
         }
         w.WriteEndElement();
      }
      internal void Read(XmlElement e)
      {
         XProperties.Clear();
         foreach (XmlElement x in e.SelectNodes("xp"))
         {
            XProperties.Add(x.GetAttribute("n")).PropValue = x.HasAttribute("t") ? FromText(x.GetAttribute("t"), x.InnerText) : null;
         }
         ReadXml(e);
      }

      /// <summary>The value of type typeName written as text (the text itself when the type is not found or not convertible).</summary>
      static object FromText(string typeName, string s)
      {
         Type t = vdDocument.FindType(typeName);
         if (t == null) return s;
         if (t.IsEnum) return Enum.Parse(t, s);
         if (t == typeof(Guid)) return new Guid(s);
         return typeof(IConvertible).IsAssignableFrom(t) ? Convert.ChangeType(s, t, CultureInfo.InvariantCulture) : s;
      }
      internal static string D(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }
      internal static double D(XmlElement e, string name, double def = 0)
      {
         return e.HasAttribute(name) ? double.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture) : def;
      }
      internal static int I(XmlElement e, string name, int def = 0)
      {
         return e.HasAttribute(name) ? int.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture) : def;
      }
      internal static string P(gPoint p) { return p == null ? "" : D(p.x) + "," + D(p.y) + "," + D(p.z); }
      internal static gPoint P(XmlElement e, string name)
      {
         double[] a = e.GetAttribute(name).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
         return a.Length < 2 ? new gPoint() : new gPoint(a[0], a[1], a.Length > 2 ? a[2] : 0);
      }
   }

   /// <summary>A drawable entity of the document.</summary>
   public class vdFigure : vdPrimary
   {
      public enum VisibilityEnum { Visible = 0, Invisible = 1 }

      vdColor m_PenColor = new vdColor();

      public vdLayer Layer { get; set; }
      public vdColor PenColor { get { return m_PenColor; } set { m_PenColor = value ?? new vdColor(); } }
      public VdConstLineWeight LineWeight { get; set; } = VdConstLineWeight.LW_BYLAYER;
      public string LineType { get; set; } = "BYLAYER";
      public VisibilityEnum visibility { get; set; }
      public ulong HandleId { get; internal set; }
      /// <summary>The object's id in this run of the program, unique over all documents (not saved; a copy gets its own).</summary>
      public int Id { get; } = System.Threading.Interlocked.Increment(ref s_LastId);
      static int s_LastId;

      /// <summary>Takes the document's current layer and "by layer" colour, weight and line type.</summary>
      public virtual void setDocumentDefaults()
      {
         if (Document != null) Layer = Document.ActiveLayer;
         PenColor = new vdColor();
         LineWeight = VdConstLineWeight.LW_BYLAYER;
         LineType = "BYLAYER";
      }
      /// <summary>
      /// Does nothing in this stub. In VectorDraw, Update rebuilds the figure's drawing data after
      /// its properties change.
      /// </summary>
      public virtual void Update() { }

      /// <summary>The figure as plain figures (a figure that has no parts gives itself).</summary>
      public virtual vdEntities Explode() { vdEntities ents = new vdEntities(); ents.SetUnRegisterDocument(Document); ents.Add(this); return ents; }
      /// <summary>
      /// This stub's Transformby ignores the matrix and leaves the figure unchanged.
      /// </summary>
      public virtual void Transformby(Matrix m) { }
      public virtual Box BoundingBox { get { Box b = new Box(); vdEntities ents = Explode(); if (ents.Count != 1 || ents[0] != this) foreach (vdFigure f in ents) b.AddBox(f.BoundingBox); return b; } }

      /// <summary>A deep copy registered to doc (layers and blocks are matched by name there); it gets a new handle when added,
      /// and a layer that doc lacks is added to doc only when the copy is added on it.</summary>
      public virtual object Clone(vdDocument doc)
      {
         XmlDocument x = new XmlDocument();
         using (XmlWriter w = x.CreateNavigator().AppendChild())
            Write(w, "e");
         vdFigure f = (vdFigure)Activator.CreateInstance(GetType(), true);
         f.SetUnRegisterDocument(doc ?? Document);
         f.m_CloneSource = this;
         f.Read(x.DocumentElement);
         f.m_CloneSource = null;
         f.HandleId = 0;
         return f;
      }
      internal vdFigure m_CloneSource;

      /// <summary>The pen colour after "by layer"/"by block" are resolved.</summary>
      public Color DrawColor(Color byBlock)
      {
         if (PenColor.ByBlock) return byBlock;
         if (PenColor.ByLayer) return Layer != null ? Layer.PenColor.SystemColor : Color.Black;
         return PenColor.SystemColor;
      }
      /// <summary>Paints the figure; toPixels maps world coordinates to pixels.</summary>
      public virtual void Draw(Graphics g, Matrix toPixels, Color byBlock)
      {
         vdEntities ents = Explode();
         if (ents.Count == 1 && ents[0] == this) return;
         Color c = DrawColor(byBlock);
         foreach (vdFigure f in ents) f.Draw(g, toPixels, c);
      }
      /// <summary>Distance from pt to the figure's outline (0 inside a closed figure).</summary>
      public virtual double DistanceTo(gPoint pt)
      {
         vdEntities ents = Explode();
         if (ents.Count == 1 && ents[0] == this) { Box b = BoundingBox; return b.PointInBox(pt) ? 0 : double.MaxValue; }
         return ents.Count == 0 ? double.MaxValue : ents.Min(f => f.DistanceTo(pt));
      }

      protected override void WriteXml(XmlWriter w)
      {
         w.WriteAttributeString("type", GetType().FullName);
         w.WriteAttributeString("h", HandleId.ToString(CultureInfo.InvariantCulture));
         if (Layer != null) w.WriteAttributeString("layer", Layer.Name);
         w.WriteAttributeString("color", PenColor.ToString());
         w.WriteAttributeString("lw", ((int)LineWeight).ToString(CultureInfo.InvariantCulture));
         w.WriteAttributeString("lt", LineType);
         if (visibility != VisibilityEnum.Visible) w.WriteAttributeString("vis", "0");
         base.WriteXml(w);
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         HandleId = e.HasAttribute("h") ? ulong.Parse(e.GetAttribute("h"), CultureInfo.InvariantCulture) : 0;
         string layer = e.HasAttribute("layer") ? e.GetAttribute("layer") : "0";
         Layer = Document == null ? m_CloneSource?.Layer : m_CloneSource != null ? Document.Layers.FindName(layer) ?? m_CloneSource.Layer : Document.Layers.FindOrAdd(layer, null);
         PenColor = vdColor.Parse(e.GetAttribute("color"));
         LineWeight = (VdConstLineWeight)I(e, "lw", -1);
         LineType = e.HasAttribute("lt") ? e.GetAttribute("lt") : "BYLAYER";
         visibility = e.GetAttribute("vis") == "0" ? VisibilityEnum.Invisible : VisibilityEnum.Visible;
      }

      internal static Point Px(Matrix toPixels, gPoint p)
      {
         gPoint q = toPixels.Transform(p);
         return new Point((int)Math.Max(-1e6, Math.Min(1e6, q.x)), (int)Math.Max(-1e6, Math.Min(1e6, q.y)));
      }
      internal Pen MakePen(Color c)
      {
         int lw = (int)LineWeight;
         if (lw < 0 && Layer != null) lw = (int)Layer.LineWeight;
         return new Pen(c, Math.Max(1f, lw > 0 ? lw / 25f : 1f));
      }
   }

   /// <summary>A figure with an outline: lines, arcs, circles, polylines …</summary>
   public class vdCurve : vdFigure
   {
      /// <summary>The entity coordinate system; figures here keep world coordinates, so it is the identity.</summary>
      public Matrix ECSMatrix { get { return new Matrix(); } }

      /// <summary>Points along the curve (arcs split by the resolution: segments per full circle, 0 = default).</summary>
      public virtual gPoints GetSamplePoints(int curveResolution, int minPoints) { return new gPoints(); }
      internal static int Res(int curveResolution) { return curveResolution > 0 ? curveResolution : 72; }
      public virtual bool IsClosed { get { return false; } }
      public virtual double Length() { return GetSamplePoints(0, 0).Length(); }
      public virtual double Area() { gPoints p = GetSamplePoints(0, 0); return p.Count < 3 ? 0 : Math.Abs(p.SignedArea()); }
      public override Box BoundingBox { get { return GetSamplePoints(0, 0).GetBox(); } }

      /// <summary>The curve as a polyline (arcs as bulges) with the curve's XProperties.</summary>
      public virtual vdPolyline AsPolyline()
      {
         vdPolyline pl = new vdPolyline(Document);
         CopyStyle(pl);
         pl.XProperties.AddCopies(XProperties);
         foreach (gPoint p in GetSamplePoints(0, 0)) pl.VertexList.Add(new Vertex(p));
         if (IsClosed) { pl.VertexList.RemoveAt(pl.VertexList.Count - 1); pl.Flag = VdConstPlineFlag.PlFlagCLOSE; }
         return pl;
      }
      public vdPolyline ToPolyline(vdDocument doc) { vdPolyline pl = AsPolyline(); pl.SetUnRegisterDocument(doc); return pl; }
      internal void CopyStyle(vdFigure f)
      {
         f.Layer = Layer; f.PenColor = new vdColor(PenColor); f.LineWeight = LineWeight; f.LineType = LineType;
      }

      public virtual gPoint getClosestPointTo(gPoint pt) { return Globals.ClosestOnPoints(GetSamplePoints(0, 0), pt); }
      /// <summary>
      /// extendCurve is ignored here, so the point is tested only against the curve as sampled. In
      /// VectorDraw, true also accepts points on the curve's extension.
      /// </summary>
      public bool PointOnCurve(gPoint pt, bool extendCurve)
      {
         gPoint c = getClosestPointTo(pt);
         return c != null && c.Distance2D(pt) <= Globals.VD_ZERO5 * Math.Max(1, Math.Abs(pt.x) + Math.Abs(pt.y));
      }
      /// <summary>Offset copies of the curve (positive = to the left of its direction), as polylines.</summary>
      public virtual vdCurves getOffsetCurve(double dist)
      {
         vdCurves res = new vdCurves();
         vdPolyline pl = AsPolyline().OffsetBy(dist);
         if (pl != null) res.Add(pl);
         return res;
      }
      /// <summary>Figures of the active layout lying wholly inside this closed curve.</summary>
      public vdSelection GetFiguresEnclosed()
      {
         vdSelection sel = new vdSelection();
         gPoints outline = GetSamplePoints(0, 0);
         if (Document == null || outline.Count < 3) return sel;
         foreach (vdFigure f in Document.ActiveLayOut.Entities)
         {
            if (f == this || f.Deleted) continue;
            vdCurve c = f as vdCurve;
            gPoints pts = c != null ? c.GetSamplePoints(0, 0) : f.BoundingBox.Corners();
            if (pts.Count > 0 && pts.All(p => outline.IsInside(p) || Globals.ClosestOnPoints(outline, p).Distance2D(p) < Globals.VD_ZERO5))
               sel.Add(f);
         }
         return sel;
      }

      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         vdHatchProperties h = (this as IvdHatchFigure)?.HatchProperties;
         if (h != null) w.WriteAttributeString("fill", h.FillColor.ToString());
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         if (this is IvdHatchFigure)
            ((IvdHatchFigure)this).HatchProperties = e.HasAttribute("fill") ? new vdHatchProperties(VdConstFill.VdFillModeSolid) { FillColor = vdColor.Parse(e.GetAttribute("fill")) } : null;
      }
      public override void Draw(Graphics g, Matrix toPixels, Color byBlock)
      {
         gPoints pts = GetSamplePoints(0, 0);
         if (pts.Count < 2) return;
         vdHatchProperties h = (this as IvdHatchFigure)?.HatchProperties;
         if (h != null && IsClosed)
            using (Brush b = new SolidBrush(h.FillColor.ByLayer ? DrawColor(byBlock) : h.FillColor.SystemColor))
               g.FillPolygon(b, pts.Select(p => Px(toPixels, p)).ToArray());
         using (Pen pen = MakePen(DrawColor(byBlock)))
            g.DrawLines(pen, pts.Select(p => Px(toPixels, p)).ToArray());
      }
      public override double DistanceTo(gPoint pt)
      {
         gPoints pts = GetSamplePoints(0, 0);
         if (pts.Count == 0) return double.MaxValue;
         if (IsClosed && pts.IsInside(pt)) return 0;
         return Globals.ClosestOnPoints(pts, pt).Distance2D(pt);
      }
   }

   public class vdLayer : vdPrimary
   {
      vdColor m_PenColor = new vdColor(Color.Black);

      public vdLayer() { }
      public vdLayer(vdDocument doc, string name) { SetUnRegisterDocument(doc); Name = name; }

      public string Name { get; set; }
      public bool Frozen { get; set; }
      public bool _LayerOff { get; set; }
      public vdColor PenColor { get { return m_PenColor; } set { m_PenColor = value ?? new vdColor(Color.Black); } }
      public VdConstLineWeight LineWeight { get; set; } = VdConstLineWeight.LW_DEFAULT;
      public string LineType { get; set; } = "CONTINUOUS";

      /// <summary>The figures of the document's layout, then of its blocks, that lie on this layer (erased ones left out).</summary>
      public vdEntities GetReferenceObjects()
      {
         vdEntities ents = new vdEntities();
         ents.SetUnRegisterDocument(Document);
         if (Document != null)
            foreach (vdFigure f in Document.ActiveLayOut.Entities.Concat(Document.Blocks.SelectMany(b => b.Entities)))
               if (f.Layer == this && !f.Deleted) ents.Add(f);
         return ents;
      }

      protected override void WriteXml(XmlWriter w)
      {
         w.WriteAttributeString("name", Name);
         if (Frozen) w.WriteAttributeString("frozen", "1");
         if (_LayerOff) w.WriteAttributeString("off", "1");
         w.WriteAttributeString("color", PenColor.ToString());
         w.WriteAttributeString("lw", ((int)LineWeight).ToString(CultureInfo.InvariantCulture));
         w.WriteAttributeString("lt", LineType);
         base.WriteXml(w);
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         Name = e.GetAttribute("name");
         Frozen = e.GetAttribute("frozen") == "1";
         _LayerOff = e.GetAttribute("off") == "1";
         PenColor = vdColor.Parse(e.GetAttribute("color"));
         LineWeight = (VdConstLineWeight)I(e, "lw", -3);
         LineType = e.HasAttribute("lt") ? e.GetAttribute("lt") : "CONTINUOUS";
      }
      internal void CopyProps(vdLayer l)
      {
         Frozen = l.Frozen; _LayerOff = l._LayerOff; PenColor = new vdColor(l.PenColor); LineWeight = l.LineWeight; LineType = l.LineType;
         XProperties.AddCopies(l.XProperties);
      }
   }

   /// <summary>A named group of figures drawn through inserts; Origin is the block's base point.</summary>
   public class vdBlock : vdPrimary
   {
      vdEntities m_Entities;

      public vdBlock() { }
      public vdBlock(vdDocument doc, string name) { SetUnRegisterDocument(doc); Name = name; }

      public string Name { get; set; }
      public gPoint Origin { get; set; } = new gPoint();
      public vdEntities Entities { get { if (m_Entities == null) { m_Entities = new vdEntities { m_Registers = true }; m_Entities.SetUnRegisterDocument(Document); } return m_Entities; } }

      public override void SetUnRegisterDocument(vdDocument doc) { base.SetUnRegisterDocument(doc); Entities.SetUnRegisterDocument(doc); }
      public Box BoundingBox() { return Entities.GetBoundingBox(true, true); }

      protected override void WriteXml(XmlWriter w)
      {
         w.WriteAttributeString("name", Name);
         w.WriteAttributeString("origin", P(Origin));
         base.WriteXml(w);
         foreach (vdFigure f in Entities) f.Write(w, "e");
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         Name = e.GetAttribute("name");
         Origin = P(e, "origin");
         Entities.RemoveAll();
         foreach (XmlElement x in e.SelectNodes("e"))
            Entities.Add(vdDocument.ReadFigure(Document, x));
      }
   }

   public class vdTextstyle : vdPrimary
   {
      public class TextstyleExtra { public bool Bold { get; set; } }

      public vdTextstyle() { }
      public vdTextstyle(vdDocument doc, string name) { SetUnRegisterDocument(doc); Name = name; }

      public string Name { get; set; }
      public string FontFile { get; set; } = "Arial";
      public bool IsItalic { get; set; }
      public bool IsUnderLine { get; set; }
      public bool IsStrikeOut { get; set; }
      public TextstyleExtra Extra { get; } = new TextstyleExtra();

      protected override void WriteXml(XmlWriter w)
      {
         w.WriteAttributeString("name", Name);
         w.WriteAttributeString("font", FontFile);
         if (IsItalic) w.WriteAttributeString("italic", "1");
         if (Extra.Bold) w.WriteAttributeString("bold", "1");
         if (IsUnderLine) w.WriteAttributeString("underline", "1");
         if (IsStrikeOut) w.WriteAttributeString("strikeout", "1");
         base.WriteXml(w);
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         Name = e.GetAttribute("name");
         FontFile = e.HasAttribute("font") ? e.GetAttribute("font") : "Arial";
         IsItalic = e.GetAttribute("italic") == "1";
         Extra.Bold = e.GetAttribute("bold") == "1";
         IsUnderLine = e.GetAttribute("underline") == "1";
         IsStrikeOut = e.GetAttribute("strikeout") == "1";
      }
   }
}
