using bririzoMsrmntsBase;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoLib
{
   /// <summary>
   /// Measurements drawn with a line width (line mode LineMode.UserDefinedVariable): each figure is the line of the
   /// measurement, and its left and right lines are the figure offset sideways. The width lives on the measurement layer
   /// (MsrmntXProp ALW, written by UpdateMsrmnt). The line position tells where the drawn line lies in the width:
   /// 0 its axis (left and right lines at +/- width/2), 1 its left edge, 2 its right edge. The left/right lines are
   /// built on demand, never added to the sheet, and carry Aux = 1 and ALW = their offset (positive = left).
   /// </summary>
   public static class AlcMultiline
   {
      public static bool FigIsAux(vdFigure fig) { return fig != null && fig.GetMsrmntXPropInt(MsrmntXPropsEnum.Aux) == 1; }

      /// <summary>The left [0] and right [1] lines of a figure of a measurement drawn with width; null without width.</summary>
      public static vdPolyline[] GetAuxPolylines(int linePosition, vdFigure fig)
      {
         vdCurve crv = fig as vdCurve;
         double width = fig == null || fig.Layer == null ? 0 : fig.Layer.GetMsrmntXPropDouble(MsrmntXPropsEnum.ALW);
         if (crv == null || width <= 0 || FigIsAux(fig)) return null;
         double left = linePosition == 1 ? 0 : linePosition == 2 ? width : width / 2;
         return new[] { AuxLine(crv, left), AuxLine(crv, left - width) };
      }

      static vdPolyline AuxLine(vdCurve crv, double offset)
      {
         vdCurves res = offset == 0 ? null : crv.getOffsetCurve(offset);
         vdPolyline pl = offset == 0 ? crv.AsPolyline() : res.Count > 0 ? res[0] as vdPolyline : null;
         if (pl == null) return null;
         pl.Layer = crv.Layer;
         pl.CopyXProps(crv, false);
         pl.DeleteMsrmntXProp(MsrmntXPropsEnum.FigLabelIds);
         pl.SetMsrmntXProp(MsrmntXPropsEnum.Aux, 1);
         pl.SetMsrmntXProp(MsrmntXPropsEnum.ALW, offset);
         return pl;
      }

      /// <summary>Adds a figure to the sheet in its measurement's line weight.</summary>
      public static void AddFigure(IProjectDomainExt proj, vdDocument doc, vdPolyline pl)
      {
         if (pl.Layer != null) pl.SetLineWeight(pl.Layer);
         doc.ActiveLayOut.Entities.AddItem(pl);
      }

      public static void DeleteFig(vdFigure fig) { fig.DeleteFig(); }

      /// <summary>Writes the measurement's line width to its layer (removes it when the measurement has no width).</summary>
      public static void UpdateMsrmnt(MsrmntBase msrmnt)
      {
         vdLayer lr = msrmnt.MSRMNTLayer;
         if (lr == null) return;
         if (msrmnt.MSRMNTLineMode == LineMode.UserDefinedVariable && msrmnt.MSRMNTLineWidth > 0)
            lr.SetMsrmntXProp(MsrmntXPropsEnum.ALW, msrmnt.MSRMNTLineWidth);
         else
            lr.DeleteMsrmntXProp(MsrmntXPropsEnum.ALW);
      }
   }
}
