/*
 * Produces a length and area breakdown for one drawing figure by working on a temporary red copy
 * of it. GetFigureAnalysis freezes modify events and switches the document to the temp-figures
 * layer, then clones the figure there through CopyFigure. It attaches a calculation object to the
 * clone and turns its length and area strings into FigureCalculation entries, whose numbers come
 * from EvaluateMeasurementExpr.Calculate via GetExpressionValue. The temp layer is cleared
 * afterwards, and the original active layer and event state are restored even when an exception
 * occurs.
 */
using System;
using System.Linq;
using System.Drawing;
using VectorDraw.Professional.vdPrimaries;
using bririzoLib;
using VectorDraw.Professional.vdFigures;
using ILVSLib;
using bririzoMsrmntsBase;
using ILStandardLIB;
using VectorDraw.Geometry;
using HostServices;
using VectorDraw.Professional.Constants;

namespace alsaNex
{
    public class Msrmnt2dFigsAnalysis
    { 
        IProjectDomainExt m_Proj;
        short    m_DecimalPlaces;
        short m_AnalysisInTriangles;
        private bool m_CreateImage;
        TemplateParams m_TemplateParams;
        public Msrmnt2dFigsAnalysis(IProjectDomainExt proj, TemplateParams templateParams, short decimalPlaces, short analysisInTriangles, bool createImage)
        {
            m_Proj = proj;
            m_AnalysisInTriangles           = analysisInTriangles;
            m_DecimalPlaces = decimalPlaces;
            m_CreateImage = createImage;
            m_TemplateParams = templateParams;
        }
      
        /// <summary>
        /// Maps the "NAN" result to -1; any other result is parsed back to a double.
        /// </summary>
        double GetExpressionValue(string s, short decimalsNo)
        {
            s = new EvaluateMeasurementExpr().Calculate(ilLIB.Num2Calc(s), decimalsNo);
            if (s == EvaluateMeasurementExpr.errNAN) return -1; else return Convert.ToDouble(s);
        }
        /// <summary>
        /// Only lines, polylines, circles, inserts, ellipses, arcs and rectangles are cloned; other
        /// figure types give null. The clone is added to the active layout on the currently active
        /// layer, which GetFigureAnalysis has already switched to the temp layer.
        /// </summary>
        vdFigure CopyFigure(vdFigure fig)
        {
            vdFigure copyFig = null;
            if (fig is vdLine || fig is vdPolyline || fig is vdCircle || fig is vdInsert || fig is vdEllipse || fig is vdArc || fig is vdRect) copyFig = fig.Clone(fig.Document) as vdFigure;
            if (copyFig == null) return null;
            fig.Document.ActiveLayOut.Entities.AddItem(copyFig);
            copyFig.Layer = fig.Document.ActiveLayer;
            copyFig.PenColor = new VectorDraw.Professional.vdObjects.vdColor(System.Drawing.Color.Red);
            copyFig.LineWeight = VdConstLineWeight.LW_BYLAYER;
            return copyFig;
        }
        public HostServices.FigureAnalysis GetFigureAnalysis(vdFigure fig)
        {                     
            var doc = fig.Document;
            HostServices.FigureAnalysis res = null;
            vdLayer activeLayer = doc.ActiveLayer;
            try
            {
                doc.FreezeModifyEvents.Push(true);
                doc.ActiveLayer = doc.GetLayer(SpecialLayers.TempFigures);
                var copyFig = CopyFigure(fig);
                // Returning here still runs the finally block, so the layer and the event freeze
                // are restored.
                if (copyFig == null) return null;
                copyFig.SetXProp("AnalysisInTriangles", m_AnalysisInTriangles);
                int x = 0;

                vdALCObject alc = copyFig.AttachCO2Fig(m_TemplateParams, true, 1d, m_DecimalPlaces, "", ref x, m_Proj);

                res = new HostServices.FigureAnalysis(fig);

                if (m_CreateImage)
                {
                    // The image box is the union of both bounding boxes, so the copy and the
                    // original both fit in it.
                    Box wb = new Box(new gPoint(Math.Min(copyFig.BoundingBox.Left, fig.BoundingBox.Left),
                                                   Math.Min(copyFig.BoundingBox.Bottom, fig.BoundingBox.Bottom)),
                                       new gPoint(Math.Max(copyFig.BoundingBox.Right, fig.BoundingBox.Right),
                                       Math.Max(copyFig.BoundingBox.Top, fig.BoundingBox.Top)));
                    res.Image = doc.GetBMPOfRect(wb, m_TemplateParams.XLSImageHeight, Color.White);
                } 

                string lenStr = alc.GetLengthString(true);
                if (lenStr != "")
                    res.Calcs.Add(new HostServices.FigureCalculation(true, "LEN", lenStr, GetExpressionValue(lenStr, m_DecimalPlaces)));

                string[] areas = alc.GetAreaString(1, true).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < areas.Length; i++)
                {
                    string s = areas[i]; //up to token =
                    // When ShowAreaCalculation is set, StrUpToToken receives s by ref and supplies
                    // the label. Arguments are evaluated left to right, so the expression and
                    // value arguments read s after that call.
                    res.Calcs.Add(new HostServices.FigureCalculation(false, alc.ShowAreaCalculation ? ilStandardLIB.StrUpToToken(ref s, "=") : "AREA", s, GetExpressionValue(s, m_DecimalPlaces)));
                }

                doc.ActiveLayer.Clear();
                doc.CommandAction.RegenAll();
                
                 
            }
            finally
            {
                doc.ActiveLayer = activeLayer;
                doc.FreezeModifyEvents.Pop();
            }

            return res;
        }
    }
}
