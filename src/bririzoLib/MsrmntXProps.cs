// Measurement conventions on the drawing (shared by the calculation engines, the labels, the store and the reports):
//
// * A measurement layer is a layer with the plain XProp "MSRMNTGID" = the measurement's Guid (IsMeasurementLayer,
//   MeasurementGID). Its figures are matched to instances through the plain XProp "FigMINo" (instance number).
// * Plain XProps hold strings: SetXProp/UpdateXProp store the value's invariant string (ints as "1", doubles with '.').
// * Measurement XProps (MsrmntXPropsEnum) are plain XProps named after the enum member; a slot index ("0" main figure,
//   "1" left, "2" right) is stored as "<member>_<idx>" (e.g. "ResultExpr_1"); a null/empty slot is the bare name.
// * Layer MsrmntXProps: Measurement = the measurement's result (MeasurementRes), ALW = the line width of a measurement
//   drawn with width (written by AlcMultiline.UpdateMsrmnt). Aux polylines carry Aux = 1 and ALW = their offset.
// * Figure MsrmntXProps: ResultExpr/LengthExpr/AreaExpr per slot (figure result, length and area expressions).
// * Labels are vdInserts on the figure's layer: FigLrFigId (owning figure), FigType (FigDtlType as int), LabelCntr,
//   FigSide, FigValue, LabelNo. The figure lists its labels in FigLabelIds (ids joined by ';'), its counter in
//   MsrmntCntr and its label text in FigLabelStrs. A figure's id (LrFigId) is its handle, kept by the document file.
// * Per-figure data: plain XProp "FigData" = "Name=value;Name=value", values of a polyline's vertices or sides joined
//   by '/' (Height and ExtraLen per vertex, Length per side).
// * Document XProps (written by the store when it loads a sheet, see ProjectDrawingsManagement): DRNGGID (the sheet),
//   OperationMode (a DrawingOperationMode name), DRNGUnit (drawing unit), DRNGUnitType, DRNGDecimals (decimals).
// * Special layers are named after the SpecialLayers member.
using System.Globalization;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoLib
{
   /// <summary>Names of the measurement XProps of figures, labels and measurement layers.</summary>
   public enum MsrmntXPropsEnum
   {
      ALW, AreaExpr, Aux, FigHatch, FigLabelIds, FigLabelStrs, FigLrFigId, FigNo, FigSide, FigType, FigureDescr, FigValue,
      LabelCntr, LabelNo, LengthExpr, Measurement, MsrmntCntr, ResultExpr
   }

   /// <summary>Reads and writes measurement XProps, optionally per slot ("0" main, "1" left, "2" right).</summary>
   public static class MsrmntXProps
   {
      public static string XPropName(MsrmntXPropsEnum p, string idx = null)
      {
         return string.IsNullOrEmpty(idx) ? p.ToString() : p + "_" + idx;
      }

      public static string GetMsrmntXPropStr(this vdPrimary prim, MsrmntXPropsEnum p, string idx = null)
      {
         return prim.GetXPropStr(XPropName(p, idx));
      }

      public static int GetMsrmntXPropInt(this vdPrimary prim, MsrmntXPropsEnum p, string idx = null)
      {
         int res;
         return int.TryParse(prim.GetMsrmntXPropStr(p, idx), NumberStyles.Integer, CultureInfo.InvariantCulture, out res) ? res : 0;
      }

      public static ulong GetMsrmntXPropLong(this vdPrimary prim, MsrmntXPropsEnum p, string idx = null)
      {
         ulong res;
         return ulong.TryParse(prim.GetMsrmntXPropStr(p, idx), NumberStyles.Integer, CultureInfo.InvariantCulture, out res) ? res : 0;
      }

      public static double GetMsrmntXPropDouble(this vdPrimary prim, MsrmntXPropsEnum p, string idx = null)
      {
         double res;
         return double.TryParse(prim.GetMsrmntXPropStr(p, idx), NumberStyles.Float, CultureInfo.InvariantCulture, out res) ? res : 0;
      }

      public static void SetMsrmntXProp(this vdPrimary prim, MsrmntXPropsEnum p, object value, string idx = null)
      {
         prim.SetXProp(XPropName(p, idx), value);
      }

      public static void DeleteMsrmntXProp(this vdPrimary prim, MsrmntXPropsEnum p, string idx = null)
      {
         prim.DeleteXProp(XPropName(p, idx));
      }
   }

   /// <summary>XProps that keep the per-vertex/per-side data of a figure.</summary>
   public static class FigureStatus
   {
      public const string FigDataPropName = "FigData";
      /// <summary>The FigData value that lists one value per vertex (the others list one per side).</summary>
      public const string FigIdxListPropName = "Height";
   }

   /// <summary>Layers the program keeps for itself; the layer's name is the member's name.</summary>
   public enum SpecialLayers
   {
      BACKGROUND_LAYER, BririZoEtOuTblMsrmnts2d, Columns, CUSTOM4, ExplodeFigs, GRID_LAYER, Legend, MSRMNT_REPORT_ELEMENTS_LAYER,
      Object, REGIONS_LAYER, SHEET_RELATED_ELEMENTS_LAYER, TempFigures, Template
   }
}
