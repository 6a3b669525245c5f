using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HostServices;
using Licensing;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using vdControls;

namespace bririzoLib
{
   /// <summary>The drawing properties of a sheet.</summary>
   public class DrawingProps
   {
      public short DecimalsNo { get; set; }
   }

   /// <summary>Sheets: their settings, layers, regions, blocks. A sheet loaded from the store carries its row's settings
   /// (DRNGUnit, DRNGUnitType, DRNGDecimals), its id (DRNGGID) and OperationMode as document XProps.</summary>
   public static class vdDocumentExt
   {
      /// <summary>The sheet's setting: the document XProp, else the sheet's row in the project, else empty.</summary>
      static string SheetProp(vdDocument doc, IProjectDomainExt proj, string name)
      {
         // The XProp wins. The store is read only when the XProp is empty and DRNGGID parses as a
         // Guid, and the result is empty without a row or column.
         string v = doc.GetXPropStr(name);
         Guid id;
         if (v == string.Empty && proj != null && Guid.TryParse(doc.GetXPropStr("DRNGGID"), out id))
         {
            DataTable t = proj.ProjectDrawingsManagement.LoadDoc(id, false);
            // Invariant culture keeps numeric settings parseable whatever the machine's culture.
            if (t.Rows.Count > 0 && t.Columns.Contains(name)) v = Convert.ToString(t.Rows[0][name], CultureInfo.InvariantCulture);
         }
         return v;
      }

      /// <summary>What the sheet was opened for (File when not said).</summary>
      public static DrawingOperationMode OperationMode(this vdDocument doc)
      {
         DrawingOperationMode mode;
         // A missing or unknown value counts as File.
         return Enum.TryParse(doc.GetXPropStr("OperationMode"), out mode) ? mode : DrawingOperationMode.File;
      }

      /// <summary>The sheet's measurements may be calculated: in the sheet editor (Measurement) and in batch work (File).</summary>
      public static bool CanCalculateMeasurements(this vdDocument doc)
      {
         DrawingOperationMode mode = doc.OperationMode();
         return (mode == DrawingOperationMode.Measurement) || (mode == DrawingOperationMode.File);
      }

      /// <summary>The unit the sheet is drawn in ("m" when not set).</summary>
      public static string DrngUnit(this vdDocument doc, IProjectDomainExt proj)
      {
         string unit = SheetProp(doc, proj, "DRNGUnit");
         return unit == string.Empty ? "m" : unit;
      }

      public static int UnitType(this vdDocument doc, IProjectDomainExt proj)
      {
         int t;
         // The type is 0 when unset or not a number.
         return int.TryParse(SheetProp(doc, proj, "DRNGUnitType"), out t) ? t : 0;
      }

      public static DrawingProps DrawingPropsOfSheet(this vdDocument doc, IProjectDomainExt proj)
      {
         short dec;
         // The sheet uses 2 decimals when the setting is unset or not a number.
         return new DrawingProps { DecimalsNo = short.TryParse(SheetProp(doc, proj, "DRNGDecimals"), out dec) ? dec : (short)2 };
      }

      /// <summary>A value measured on the sheet, rounded to the sheet's decimals.</summary>
      public static decimal AdjustMeasurement(this vdDocument doc, decimal value, IProjectDomainExt proj)
      {
         // Math.Round rounds a midpoint to even, so 1.125 with 2 decimals gives 1.12. Decimals
         // outside 0 to 28 throw ArgumentOutOfRangeException.
         return Math.Round(value, doc.DrawingPropsOfSheet(proj).DecimalsNo);
      }

      public static double AdjustMeasurement(this vdDocument doc, double value, IProjectDomainExt proj)
      {
         // For double the decimals must lie within 0 to 15, or Math.Round throws.
         return Math.Round(value, doc.DrawingPropsOfSheet(proj).DecimalsNo);
      }

      /// <summary>The layer of that name (made when missing); it becomes the active layer when setActive.</summary>
      public static vdLayer GetLayer(this vdDocument doc, string name, bool setActive = false)
      {
         vdLayer lr = doc.Layers.Add(name);
         if (setActive)
            doc.ActiveLayer = lr;
         return lr;
      }

      public static vdLayer GetLayer(this vdDocument doc, SpecialLayers layer, bool setActive = false) { return doc.GetLayer(layer.ToString(), setActive); }

      public static vdLayer GetLayerOnXProp(this vdDocument doc, string name, string value)
      {
         // This returns the first non-deleted layer whose XProp matches ignoring case, so upper-
         // and lower-case Guid text both match. It returns null when none does.
         return doc.Layers.FirstOrDefault(l => !l.Deleted && string.Equals(l.GetXPropStr(name), value, StringComparison.OrdinalIgnoreCase));
      }

      /// <summary>A layer name not yet used in the document: prefix (default "Measurement") and a number.</summary>
      public static string GetLayerName(this vdDocument doc, string prefix)
      {
         // The default prefix ends in a space ("Measurement 1"), while a given prefix is used as
         // is ("Wall" gives "Wall1"). The lowest free number is taken, so gaps are reused.
         prefix = string.IsNullOrEmpty(prefix) ? "Measurement " : prefix;
         int n = 1;
         while (doc.Layers.FindName(prefix + n) != null) n++;
         return prefix + n;
      }

      /// <summary>Shows the layers named in layerNames (separated by ';') and hides the others; the reverse when !visible.</summary>
      public static void SetLayersVisibility(this vdDocument doc, string layerNames, bool visible)
      {
         // Names are trimmed and compared ignoring case, and every layer not named gets the
         // opposite state.
         HashSet<string> names = new HashSet<string>(layerNames.Split(';').Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
         foreach (vdLayer lr in doc.Layers) lr.Frozen = names.Contains(lr.Name) ? !visible : visible;
      }

      /// <summary>A vertical surface standing on the points (at z = baseZ) with the given heights, added to the sheet.</summary>
      public static vdPolyface AddPolyface(this vdDocument doc, vdLayer lr, gPoints pts, double[] heights, double baseZ)
      {
         vdPolyface pf = new vdPolyface(doc);
         pf.Layer = lr;
         for (int i = 0; i < pts.Count; i++)
         {
            // With fewer heights than points the last height repeats, and with none the surface is
            // flat.
            double h = heights == null || heights.Length == 0 ? 0 : heights[Math.Min(i, heights.Length - 1)];
            // Each point gets two vertices, bottom then top, so point i's bottom is vertex 2i+1
            // and its top 2i+2, counted from 1.
            pf.VertexList.Add(new gPoint(pts[i].x, pts[i].y, baseZ));
            pf.VertexList.Add(new gPoint(pts[i].x, pts[i].y, baseZ + h));
         }
         for (int i = 0; i + 1 < pts.Count; i++)
            pf.FaceList.AddRange(new[] { 2 * i + 1, 2 * i + 3, 2 * i + 4, 2 * i + 2, -1 });
         doc.ActiveLayOut.Entities.AddItem(pf);
         return pf;
      }

      /// <summary>Copies a layer of another document (properties, XProps and figures) into this one.</summary>
      public static void CopyLayer(this vdDocument doc, vdLayer lr)
      {
         vdLayer dest = doc.GetLayer(lr.Name);
         dest.CopyFrom(lr);
         dest.Frozen = lr.Frozen;
      }

      /// <summary>
      /// Boxes touching only at an edge count as meeting, and an empty box meets nothing.
      /// </summary>
      static bool Meets(Box a, Box b) { return !a.IsEmpty && !b.IsEmpty && a.Left <= b.Right && a.Right >= b.Left && a.Bottom <= b.Top && a.Top >= b.Bottom; }

      /// <summary>A new document with copies of the sheet's figures that reach into box.</summary>
      public static vdDocument GetRegion(this vdDocument doc, Box box)
      {
         vdDocument res = new vdDocument();
         foreach (vdFigure fig in doc.ActiveLayOut.Entities)
            if (!fig.Deleted && Meets(fig.BoundingBox, box)) res.ActiveLayOut.Entities.AddItem(fig.Clone(res) as vdFigure);
         return res;
      }

      /// <summary>The picture of the region box of ents' drawing (its layers as shown now): block blkName of this document with copies of the shown figures there.</summary>
      public static vdBlock GetRegionImageFromVector(this vdDocument doc, vdEntities ents, string blkName, Box box)
      {
         if (box == null || box.IsEmpty) return null;
         // Calling again with the same name replaces the block's contents. Its origin is the box's
         // lower-left corner.
         vdBlock blk = doc.Blocks.Add(blkName);
         blk.Entities.RemoveAll();
         blk.Origin = new gPoint(box.Left, box.Bottom);
         foreach (vdFigure fig in ents.Document.ActiveLayOut.Entities)
            if (!fig.Deleted && fig.visibility == vdFigure.VisibilityEnum.Visible && (fig.Layer == null || !fig.Layer.Frozen && !fig.Layer._LayerOff) && Meets(fig.BoundingBox, box))
               blk.Entities.AddItem(fig.Clone(doc) as vdFigure);
         return blk;
      }

      /// <summary>True when the sheet is drawn with vectors only (no raster picture).</summary>
      public static bool DrngOfSheetIsVector(this vdDocument doc) { return !doc.ActiveLayOut.Entities.Any(f => f is vdImage && !f.Deleted); }

      /// <summary>Puts every figure on layer lrName, drawn in that layer's gray.</summary>
      public static vdLayer AllEntitiesToGray(this vdDocument doc, string lrName)
      {
         vdLayer lr = doc.GetLayer(lrName);
         lr.PenColor = new vdColor(Color.Gray);
         foreach (vdFigure fig in doc.ActiveLayOut.Entities)
         {
            fig.Layer = lr;
            fig.PenColor = new vdColor();
         }
         return lr;
      }

      /// <summary>The text style of the analysis figures' texts.</summary>
      public static vdTextstyle alcTextDimStyle(this vdDocument doc)
      {
         vdTextstyle st = doc.TextStyles.FindName("AlcText");
         // The style is made once with Arial, and later calls return the existing style.
         if (st == null) { st = doc.TextStyles.Add("AlcText"); st.FontFile = "Arial"; }
         return st;
      }

      /// <summary>Removes the row blocks of split legend tables (named "M2dTblRowBlock…") that no insert shows any more.</summary>
      public static void ClearRowBlocks(this vdDocument doc)
      {
         // Blocks are copied to a list before deleting so the collection is not changed while it
         // is enumerated. A block stays while any live insert uses it.
         foreach (vdBlock blk in doc.Blocks.Where(b => b.Name.StartsWith("M2dTblRowBlock", StringComparison.OrdinalIgnoreCase)).ToList())
            if (!doc.ActiveLayOut.Entities.OfType<vdInsert>().Any(i => !i.Deleted && i.Block == blk))
               blk.DeleteBlock(false);
         doc.ClearEraseItems();
      }

      /// <summary>Lets a user action go on: no key or command stops it here.</summary>
      public static void HandleDocOnActionJobLoopExEvent(object sender, object action, VectorDraw.WinMessages.MessageManager.MSG msg, ref bool cancel, string command)
      {
      }

      /// <summary>Block blockName made of the figures of a drawing file.</summary>
      public static vdBlock LoadBlock(this vdDocument doc, string blockName, string fileName)
      {
         vdDocument src = new vdDocument();
         // The result is null when the file cannot be opened, and the document's blocks are
         // untouched then.
         if (!src.Open(fileName)) return null;
         vdBlock blk = doc.Blocks.Add(blockName);
         blk.Entities.RemoveAll();
         foreach (vdFigure fig in src.ActiveLayOut.Entities) blk.Entities.AddItem(fig.Clone(doc) as vdFigure);
         return blk;
      }

      public static bool OpenDwg(this vdDocument doc, string fileName) { return bririzoLibExt.OpenDwg(doc, fileName); }
   }

   public static class vdFramedControlExt
   {
      /// <summary>Shows or hides the frame's bars around the drawing surface.</summary>
      public static void HideStyles(this vdFramedControl ctrl, bool visible)
      {
         foreach (Control c in ctrl.Controls) if (c != ctrl.BaseControl) c.Visible = visible;
      }
   }

   public static class bririzoLibExt
   {
      public static bool IsMeasurementLayer(vdLayer lr) { return lr.IsMeasurementLayer(); }

      /// <summary>Reads a DWG file into doc; only with the licensed DWG reader, which this installation lacks.</summary>
      public static bool OpenDwg(vdDocument doc, string fileName)
      {
         // Without the DWG feature the file is not opened at all.
         if (!LicenseController.FeatureSupported(LicenseController.dwg)) return false;
         using (FileStream s = File.OpenRead(fileName)) return doc.LoadFromMemory(s);
      }

      /// <summary>Asks for a drawing file to open or to save; empty when cancelled.</summary>
      public static string GetDocName(string title, bool open, IWin32Window owner, bool mustExist)
      {
         using (FileDialog dlg = open ? (FileDialog)new OpenFileDialog() : new SaveFileDialog())
         {
            dlg.Title = title;
            dlg.Filter = "Drawings (*.dwg)|*.dwg|All files (*.*)|*.*";
            dlg.CheckFileExists = mustExist;
            return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : string.Empty;
         }
      }

      /// <summary>The middle of side v0-v1 (on the arc when v0 has a bulge) in pt, transformed by m; returns the side's
      /// angle, turned to the outer side of a counterclockwise figure and, when readable, kept upright.</summary>
      public static double GetMidPosition(Vertex v0, Vertex v1, ref gPoint pt, bool readable, bool clockwise, Matrix m)
      {
         pt = gPoint.MidPoint(v0, v1);
         double c = v0.Distance2D(v1);
         // Bulges below 1e-12 and zero-length sides count as straight. Otherwise the point moves
         // across the chord by the arc's height: from (0,0) to (2,0) with bulge 1 it moves from
         // (1,0) to (1,-1).
         if (Math.Abs(v0.Bulge) > 1e-12 && c > 0)
            pt = new gPoint(pt.x + (v1.y - v0.y) * v0.Bulge / 2, pt.y - (v1.x - v0.x) * v0.Bulge / 2, pt.z);
         gPoint p0 = v0, p1 = v1;
         // The midpoint is found in drawing coordinates and transformed afterwards.
         if (m != null) { pt = m.Transform(pt); p0 = m.Transform(v0); p1 = m.Transform(v1); }
         // Counterclockwise figures turn the angle by π, so side (0,0) to (2,0) gives π.
         double angle = Math.Atan2(p1.y - p0.y, p1.x - p0.x) + (clockwise ? 0 : Math.PI);
         // This brings the angle into the range -π to π.
         angle = Math.IEEERemainder(angle, 2 * Math.PI);
         // Readable text never points left. Angles past ±π/2 turn by π, so π becomes 0, and the
         // result lies in (-π/2, π/2].
         if (readable && (angle > Math.PI / 2 + 1e-9 || angle <= -Math.PI / 2 + 1e-9)) angle += angle > 0 ? -Math.PI : Math.PI;
         return angle;
      }
   }

   public static class bririzoLibUtils
   {
      /// <summary>True for a tree row of a measurement (node type PageTreeNodeType.MsrmntRecord = 3).</summary>
      public static bool IsMeasurementRow(string nodeType) { return nodeType != null && nodeType.Trim() == ((int)PageTreeNodeType.MsrmntRecord).ToString(); }
   }
}
