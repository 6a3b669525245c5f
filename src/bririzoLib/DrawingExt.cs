using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using HostServices;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoLib
{
   /// <summary>Plain XProps of any drawing object (conventions: MsrmntXProps.cs).</summary>
   public static class vdPrimaryExt
   {
      public static string GetXPropStr(this vdPrimary prim, string name)
      {
         vdXProperty xp = prim == null ? null : prim.XProperties.FindName(name);
         return xp == null || xp.PropValue == null ? string.Empty : Convert.ToString(xp.PropValue, CultureInfo.InvariantCulture);
      }

      public static string XPropValStr(this vdPrimary prim, string name) { return prim.GetXPropStr(name); }

      /// <summary>Stores the value's invariant string (creates the XProp when missing).</summary>
      public static void SetXProp(this vdPrimary prim, string name, object value)
      {
         vdXProperty xp = prim.XProperties.FindName(name) ?? prim.XProperties.Add(name);
         xp.PropValue = value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
      }

      public static void UpdateXProp(this vdPrimary prim, string name, object value) { prim.SetXProp(name, value); }

      public static void DeleteXProp(this vdPrimary prim, string name)
      {
         vdXProperty xp;
         while ((xp = prim.XProperties.FindName(name)) != null) prim.XProperties.RemoveItem(xp);
      }

      /// <summary>Copies source's XProps to dest; existing ones are replaced only when overwrite.</summary>
      public static void CopyXProps(this vdPrimary dest, vdPrimary source, bool overwrite)
      {
         foreach (vdXProperty xp in source.XProperties)
            if (overwrite || dest.XProperties.FindName(xp.Name) == null)
               dest.SetXProp(xp.Name, xp.PropValue);
      }

      /// <summary>The label a template figure carries (XProp BRIRIZO_LABEL).</summary>
      public static string bririzoLabel(this vdPrimary prim) { return prim.GetXPropStr("BRIRIZO_LABEL"); }
   }

   /// <summary>Figures of measurements: ids, labels, deletion, line weight.</summary>
   public static class vdFigureExt
   {
      public static string FigXProp(this vdFigure fig, string name) { return fig.GetXPropStr(name); }

      /// <summary>Figures whose sides can be split off: polylines and rectangles.</summary>
      public static bool HasSides(this vdFigure fig)
      {
         return fig is vdRect || (fig is vdPolyline && (fig as vdPolyline).VertexList.Count > 1);
      }

      public static void Delete(this vdFigure fig) { fig.Deleted = true; }

      /// <summary>Erases the figure with its labels.</summary>
      public static void DeleteFig(this vdFigure fig)
      {
         foreach (vdInsert lbl in fig.GetFigureLabels()) lbl.Deleted = true;
         fig.Deleted = true;
      }

      /// <summary>The figure's id within its layer: its handle in the document.</summary>
      public static ulong LrFigId(this vdFigure fig) { return fig.HandleId; }

      /// <summary>The labels the figure lists in FigLabelIds that still exist.</summary>
      public static List<vdInsert> GetFigureLabels(this vdFigure fig)
      {
         List<vdInsert> res = new List<vdInsert>();
         if (fig.Layer == null) return res;
         foreach (string id in fig.GetMsrmntXPropStr(MsrmntXPropsEnum.FigLabelIds).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
         {
            ulong lid;
            vdInsert lbl = ulong.TryParse(id.Trim(), out lid) ? fig.Layer.GetFigByLrFigId(lid) as vdInsert : null;
            if (lbl != null && !lbl.Deleted) res.Add(lbl);
         }
         return res;
      }

      /// <summary>Erases the figure's labels of one kind and drops them from FigLabelIds.</summary>
      public static void ClearFigureLabels(this vdFigure fig, FigDtlType lt)
      {
         foreach (vdInsert lbl in fig.GetFigureLabels())
            if (lbl.GetMsrmntXPropInt(MsrmntXPropsEnum.FigType) == (int)lt) lbl.Deleted = true;
         fig.SetLabelIds(fig.GetFigureLabels());
      }

      /// <summary>Rebuilds FigLabelIds from the labels on the layer that name this figure as theirs.</summary>
      public static void ReplaceFigureLabelIds(this vdFigure fig)
      {
         if (fig.Layer == null || fig is vdInsert && fig.GetMsrmntXPropStr(MsrmntXPropsEnum.FigType) != string.Empty) return;
         ulong id = fig.LrFigId();
         fig.SetLabelIds(fig.Layer.GetReferenceObjects().OfType<vdInsert>()
            .Where(l => l.GetMsrmntXPropLong(MsrmntXPropsEnum.FigLrFigId) == id && l.GetMsrmntXPropStr(MsrmntXPropsEnum.FigType) != string.Empty));
      }

      static void SetLabelIds(this vdFigure fig, IEnumerable<vdInsert> labels)
      {
         string ids = string.Join(";", labels.Select(l => l.LrFigId().ToString(CultureInfo.InvariantCulture)));
         if (ids == string.Empty) fig.DeleteMsrmntXProp(MsrmntXPropsEnum.FigLabelIds);
         else fig.SetMsrmntXProp(MsrmntXPropsEnum.FigLabelIds, ids);
      }

      public static void SetLineWeight(this vdFigure fig, vdLayer lr) { fig.LineWeight = lr.LineWeight; }
   }

   /// <summary>Layers: measurement layers, special layers, freezing, copies.</summary>
   public static class vdLayerExt
   {
      public static string MeasurementGID(this vdLayer lr) { return lr.GetXPropStr("MSRMNTGID"); }

      public static bool IsMeasurementLayer(this vdLayer lr)
      {
         Guid id;
         return lr != null && !lr.Deleted && Guid.TryParse(lr.MeasurementGID(), out id) && id != Guid.Empty;
      }

      /// <summary>The measurement's result the calculation left on its layer.</summary>
      public static string MeasurementRes(this vdLayer lr) { return lr.GetMsrmntXPropStr(MsrmntXPropsEnum.Measurement); }

      public static bool LayerIs(this vdLayer lr, SpecialLayers sl) { return string.Equals(lr.Name, sl.ToString(), StringComparison.OrdinalIgnoreCase); }

      public static bool LayerIsSpecial(this vdLayer lr) { return Enum.GetValues(typeof(SpecialLayers)).Cast<SpecialLayers>().Any(lr.LayerIs); }

      public static bool IsFrozen(this vdLayer lr) { return lr.Frozen; }

      /// <summary>Freezes or thaws the layer, turns it off or on, and regenerates the sheet when regen.</summary>
      public static void SetFrozen(this vdLayer lr, bool frozen, bool off = false, bool regen = false)
      {
         lr.Frozen = frozen;
         lr._LayerOff = off;
         if (regen && lr.Document != null) lr.Document.CommandAction.RegenAll();
      }

      public static int GetLineWeight(this vdLayer lr) { return (int)lr.LineWeight; }

      public static void SetLineWeight(this vdLayer lr, int lineWeight) { lr.LineWeight = (VdConstLineWeight)lineWeight; }

      /// <summary>Erases the layer with its figures (both go at the document's ClearEraseItems).</summary>
      public static void Delete(this vdLayer lr)
      {
         foreach (vdFigure fig in lr.GetReferenceObjects()) fig.Deleted = true;
         lr.Deleted = true;
      }

      /// <summary>Erases the layer's figures.</summary>
      public static void Clear(this vdLayer lr)
      {
         foreach (vdFigure fig in lr.GetReferenceObjects()) fig.Deleted = true;
         lr.Document.ClearEraseItems();
      }

      /// <summary>A new layer (name made unique) with the layer's properties, XProps and copies of its figures.</summary>
      public static vdLayer Duplicate(this vdLayer lr)
      {
         vdDocument doc = lr.Document;
         string name;
         int n = 1;
         while (doc.Layers.FindName(name = lr.Name + "_" + n) != null) n++;
         vdLayer res = doc.Layers.Add(name);
         res.CopyFrom(lr);
         return res;
      }

      /// <summary>Gives the layer the other layer's properties and XProps and copies of its figures (the other may be of another document).</summary>
      public static void CopyFrom(this vdLayer dest, vdLayer lr)
      {
         vdDocument doc = dest.Document;
         dest.PenColor = new vdColor(lr.PenColor);
         dest.LineWeight = lr.LineWeight;
         dest.LineType = lr.LineType;
         dest.CopyXProps(lr, true);
         foreach (vdFigure fig in lr.GetReferenceObjects())
         {
            vdFigure copy = fig.Clone(doc) as vdFigure;
            copy.Layer = dest;
            doc.ActiveLayOut.Entities.AddItem(copy);
         }
      }

      public static vdFigure GetFigByLrFigId(this vdLayer lr, ulong id)
      {
         vdFigure fig = id == 0 || lr.Document == null ? null : lr.Document.ActiveLayOut.Entities.FirstOrDefault(f => f.HandleId == id);
         return fig != null && fig.Layer == lr ? fig : null;
      }

      /// <summary>Draws the layer's figures in penColor (hatches in fillColor); the layer too when withLayer.</summary>
      public static void AllEntitiesToGray(this vdLayer lr, Color penColor, Color fillColor, bool withLayer)
      {
         if (withLayer) lr.PenColor = new vdColor(penColor);
         foreach (vdFigure fig in lr.GetReferenceObjects())
         {
            fig.PenColor = new vdColor(penColor);
            IvdHatchFigure hf = fig as IvdHatchFigure;
            if (hf != null && hf.HatchProperties != null) hf.HatchProperties.FillColor = new vdColor(fillColor);
         }
      }
   }

   public static class vdBlockExt
   {
      /// <summary>Removes the block from its document; erases its inserts too when deleteInserts.</summary>
      public static void DeleteBlock(this vdBlock blk, bool deleteInserts)
      {
         vdDocument doc = blk == null ? null : blk.Document;
         if (doc == null) return;
         if (deleteInserts)
            foreach (vdInsert ins in doc.ActiveLayOut.Entities.OfType<vdInsert>().Concat(doc.Blocks.SelectMany(b => b.Entities.OfType<vdInsert>())))
               if (ins.Block == blk) ins.Deleted = true;
         doc.Blocks.RemoveItem(blk);
      }
   }

   public static class MsrmntLines
   {
      /// <summary>The line weights a measurement can be drawn with (value: the weight in 1/100 mm).</summary>
      public static void BuildLineWeights(RepositoryItemImageComboBox ri)
      {
         ri.Items.Clear();
         foreach (VdConstLineWeight lw in Enum.GetValues(typeof(VdConstLineWeight)))
            if (lw >= 0) ri.Items.Add(new ImageComboBoxItem(((int)lw / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " mm", (int)lw));
      }
   }
}
