// Stand-in for the VectorDraw CAD engine: the document (layers, blocks, text styles, model figures) and its XML file format.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdPrimaries;

namespace VectorDraw.Professional.vdObjects
{
   // The document's XML text (numbers invariant, points "x,y,z", colours "flag,argb,alpha", line weights in 1/100 mm, -1 = by layer):
   //   <vd handle="last handle given" active="active layer name">
   //     <xp n="name" t="System.Int32">value</xp>      XProperties (t = .NET type of the value); also the last children of every element below
   //     <layer name="0" frozen="1" off="1" color="" lw="" lt=""/>
   //     <style name="" font="Arial" italic="1" bold="1" underline="1" strikeout="1"/>
   //     <block name="" origin="x,y,z"> <e …/>… </block>
   //     <e type="full .NET type name" h="handle" layer="" color="" lw="" lt="" vis="0" del="1" …geometry…/>   model figures in drawing order
   //   </vd>
   // Geometry: closed figures with a solid hatch fill="colour"; vdPolyline flag spline v="x,y,z,bulge;…"; vdLine, vdDimension p1 p2;
   // vdArc c r sa ea (radians, counterclockwise); vdCircle c r; vdEllipse c a b ang; vdRect ins w ht rot; vdText, vdAttribDef text ins ht rot hj style (tag);
   // vdInsert block ins rot scale="x,y,z" with <att tag val/> children; vdPolyface v="x,y,z;…" f="i,i,i,i,colour,…".
   // Absent attributes take defaults (layer "0", by-layer colour, scale 1 …). Figure types are found by name in the loaded
   // assemblies, so figures derived in other assemblies are saved and loaded through their WriteXml/ReadXml overrides.
   /// <summary>A drawing: layers, text styles, blocks and the model's figures.</summary>
   public class vdDocument : vdPrimary
   {
      public delegate void IsValidOpenFormatEventHandler(object sender, string extension, ref bool success);
      public delegate void LoadUnknownFileName(object sender, string fileName, out bool success);
      public delegate void ActionJobLoopExEventHandler(object sender, object action, WinMessages.MessageManager.MSG msg, ref bool cancel);

      public event IsValidOpenFormatEventHandler OnIsValidOpenFormat;
      public event LoadUnknownFileName OnLoadUnknownFileName;
      /// <summary>Raised in user action loops; the stand-in runs no user actions, so handlers are not kept.</summary>
      public event ActionJobLoopExEventHandler OnActionJobLoopEx { add { } remove { } }
      /// <summary>Raised by Redraw and ZoomExtents, so that views repaint.</summary>
      public event EventHandler Redrawn;

      ulong m_Handle;

      public vdDocument() { SetUnRegisterDocument(this); New(); }

      public string FileName { get; set; } = "";
      public vdLayers Layers { get; private set; }
      public vdBlocks Blocks { get; private set; }
      public vdTextstyles TextStyles { get; private set; }
      public vdLayout Model { get; private set; }
      public vdLayout ActiveLayOut { get { return Model; } }
      public vdLayer ActiveLayer { get; set; }
      public vdCommandAction CommandAction { get; private set; }
      public vdFreezeStack FreezeActionsStack { get; } = new vdFreezeStack();
      public vdFreezeStack FreezeModifyEvents { get; } = new vdFreezeStack();
      public vdUndoHistory UndoHistory { get; } = new vdUndoHistory();
      public vdPalette Palette { get; } = new vdPalette();
      /// <summary>World to view coordinates: drawings are seen from above, so the identity.</summary>
      public Matrix World2ViewMatrix { get { return new Matrix(); } }
      /// <summary>The part of the drawing a view shows (set by ZoomExtents).</summary>
      public Box ViewBox { get; set; } = new Box();

      /// <summary>Empties the document: layer "0" (active), text style "Standard", no blocks, no figures.</summary>
      public void New()
      {
         Layers = new vdLayers(this);
         Blocks = new vdBlocks(this);
         TextStyles = new vdTextstyles(this);
         Model = new vdLayout(this);
         CommandAction = new vdCommandAction(this);
         XProperties.Clear();
         m_Handle = 0;
         FileName = "";
         EnsureDefaults();
         ActiveLayer = Layers[0];
      }
      public void ClearAll() { New(); }
      /// <summary>Adds layer "0" and text style "Standard" when missing.</summary>
      public void EnsureDefaults()
      {
         if (Layers.FindName("0") == null) Layers.Add("0");
         if (TextStyles.FindName("Standard") == null) TextStyles.Add("Standard");
         if (ActiveLayer == null) ActiveLayer = Layers.FindName("0");
      }
      /// <summary>Gives a figure without a handle the next one; keeps the counter past the handles already given.</summary>
      internal void Register(vdFigure f) { if (f.HandleId == 0) f.HandleId = ++m_Handle; else m_Handle = Math.Max(m_Handle, f.HandleId); }

      /// <summary>Removes erased figures from the model and the blocks, and erased layers.</summary>
      public void ClearEraseItems()
      {
         foreach (vdEntities ents in new[] { Model.Entities }.Concat(Blocks.Select(b => b.Entities)))
            foreach (vdFigure f in ents)
               if (f.Deleted) ents.RemoveItem(f);
         foreach (vdLayer l in Layers)
            if (l.Deleted && l != ActiveLayer) Layers.RemoveItem(l);
      }
      /// <summary>
      /// This stub keeps no grips or selection: every call gives a new empty selection and both
      /// clearing methods do nothing, unlike VectorDraw, which keeps them in the document.
      /// </summary>
      public vdSelection GetGripsCollection(bool create) { return new vdSelection(); }
      public void ClearAllGrips(vdSelection grips) { }
      public void ClearSelection() { }

      public void Redraw(bool force) { Redrawn?.Invoke(this, EventArgs.Empty); }
      public void ZoomExtents()
      {
         Box b = Model.Entities.GetBoundingBox(true);
         double m = Math.Max(b.Width, b.Height) * 0.03;
         ViewBox = b.IsEmpty ? new Box(new gPoint(0, 0), new gPoint(100, 100)) : new Box(new gPoint(b.Left - m, b.Bottom - m), new gPoint(b.Right + m, b.Top + m));
         Redraw(true);
      }

      /// <summary>Paints the shown figures; toPixels maps world coordinates to pixels.</summary>
      public void Render(Graphics g, Matrix toPixels)
      {
         g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
         foreach (vdFigure f in Model.Entities)
            if (vdEntities.IsShown(f)) f.Draw(g, toPixels, Color.Black);
      }
      /// <summary>World to pixels so that box fits (centred, y up) in a width x height picture.</summary>
      public static Matrix FitMatrix(Box box, double width, double height)
      {
         Matrix m = new Matrix();
         if (box == null || box.IsEmpty) return m;
         double s = Math.Min(width / Math.Max(box.Width, 1e-9), height / Math.Max(box.Height, 1e-9));
         m.TranslateMatrix(-box.MidPoint.x, -box.MidPoint.y, 0);
         m.ScaleMatrix(s, -s, 1);
         m.TranslateMatrix(width / 2, height / 2, 0);
         return m;
      }
      /// <summary>A picture, height pixels high, of the drawing inside rect.</summary>
      public Bitmap GetBMPOfRect(Box rect, double height, Color background)
      {
         int h = Math.Max(1, (int)height), w = Math.Max(1, (int)Math.Round(h * rect.Width / Math.Max(rect.Height, 1e-9)));
         Bitmap bmp = new Bitmap(w, h);
         using (Graphics g = Graphics.FromImage(bmp))
         {
            g.Clear(background);
            Render(g, FitMatrix(rect, w, h));
         }
         return bmp;
      }

      // ---- persistence ----
      public bool SaveAs(string fileName)
      {
         using (FileStream s = File.Create(fileName))
            if (!SaveToMemory(s)) return false;
         FileName = fileName;
         return true;
      }
      public bool SaveAsEx(string fileName) { return SaveAs(fileName); }
      public bool SaveToMemory(Stream s)
      {
         using (XmlWriter w = XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false }))
            Write(w, "vd");
         return true;
      }
      /// <summary>
      /// Reads only this stub's XML format itself; any other file loads only through
      /// OnLoadUnknownFileName, after OnIsValidOpenFormat accepts its extension. VectorDraw reads
      /// its own drawing formats without these events.
      /// </summary>
      public bool Open(string fileName)
      {
         if (!File.Exists(fileName)) return false;
         using (FileStream s = File.OpenRead(fileName))
            if (LoadFromMemory(s)) { FileName = fileName; return true; }
         bool valid = false, success = false;
         OnIsValidOpenFormat?.Invoke(this, Path.GetExtension(fileName), ref valid);
         if (valid && OnLoadUnknownFileName != null) OnLoadUnknownFileName(this, fileName, out success);
         return success;
      }
      public bool LoadFromMemory(Stream s)
      {
         XmlDocument x = new XmlDocument();
         try { x.Load(s); }
         catch (XmlException) { return false; }
         if (x.DocumentElement == null || x.DocumentElement.Name != "vd") return false;
         New();
         Layers.RemoveAll();
         TextStyles.RemoveAll();
         ActiveLayer = null;
         Read(x.DocumentElement);
         return true;
      }

      protected override void WriteXml(XmlWriter w)
      {
         w.WriteAttributeString("handle", m_Handle.ToString(CultureInfo.InvariantCulture));
         if (ActiveLayer != null) w.WriteAttributeString("active", ActiveLayer.Name);
         base.WriteXml(w);
         foreach (vdLayer l in Layers) l.Write(w, "layer");
         foreach (vdTextstyle t in TextStyles) t.Write(w, "style");
         foreach (vdBlock b in Blocks) b.Write(w, "block");
         foreach (vdFigure f in Model.Entities) f.Write(w, "e");
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         m_Handle = e.HasAttribute("handle") ? ulong.Parse(e.GetAttribute("handle"), CultureInfo.InvariantCulture) : 0;
         foreach (XmlElement l in e.SelectNodes("layer")) { vdLayer layer = new vdLayer(); layer.SetUnRegisterDocument(this); layer.Read(l); Layers.Add(layer); }
         foreach (XmlElement t in e.SelectNodes("style")) { vdTextstyle st = new vdTextstyle(); st.SetUnRegisterDocument(this); st.Read(t); TextStyles.Add(st); }
         foreach (XmlElement b in e.SelectNodes("block")) Blocks.Add(b.GetAttribute("name"));   // names first: blocks may insert each other
         foreach (XmlElement b in e.SelectNodes("block")) Blocks.FindName(b.GetAttribute("name")).Read(b);
         foreach (XmlElement f in e.SelectNodes("e"))
         {
            vdFigure fig = ReadFigure(this, f);
            if (fig != null) Model.Entities.Add(fig);
         }
         EnsureDefaults();
         ActiveLayer = Layers.FindName(e.GetAttribute("active")) ?? Layers.FindName("0");
      }
      /// <summary>A type by its full name, searched in the loaded assemblies.</summary>
      internal static Type FindType(string name)
      {
         Type t;
         lock (s_Types)
            if (!s_Types.TryGetValue(name, out t) || t == null)
               s_Types[name] = t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(x => x != null);
         return t;
      }
      static readonly System.Collections.Generic.Dictionary<string, Type> s_Types = new System.Collections.Generic.Dictionary<string, Type>();
      /// <summary>Creates the figure of an &lt;e&gt; element (null for a type not loaded).</summary>
      internal static vdFigure ReadFigure(vdDocument doc, XmlElement e)
      {
         Type t = FindType(e.GetAttribute("type"));
         if (t == null || !typeof(vdFigure).IsAssignableFrom(t)) return null;
         vdFigure f = (vdFigure)Activator.CreateInstance(t, true);
         f.SetUnRegisterDocument(doc);
         f.Read(e);
         return f;
      }
   }
}

namespace VectorDraw.Professional.Components
{
   /// <summary>Holds a document without a view.</summary>
   public class vdDocumentComponent : Component
   {
      public VectorDraw.Professional.vdObjects.vdDocument Document { get; } = new VectorDraw.Professional.vdObjects.vdDocument();
   }
}
