/*
 * Computes the values and formula text of a 2D measurement from the figures on its drawing layer,
 * then writes them back to the measurement's instances and totals. Calculate is the entry point
 * and calls PerformCalculation, which calls CalcInstances. CalcInstances sends each undeleted
 * instance row to CalcCount or DoCalc, depending on the measurement type. DoCalc passes each
 * figure and its auxiliary polylines to CalcLengthFig or CalcAreaVolumeFig, which use the geometry
 * helpers in the Calc Lib region. Each result has three value slots (main, then L and R), summed
 * into the totals, scaled by the coefficient and saved; CalcExtraResults then fills the count,
 * length and area fields for each instance.
 */
using System;
using System.Windows.Forms;
using System.Data;

using FlexCel.Core;
using FlexCel.XlsAdapter;
using FlexCel.Render;

using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Geometry;
using Constants = VectorDraw.Professional.Constants;

using DevExpress.XtraEditors;

using ILVSLib;
using ILStandardLIB;

using bririzoLib;
using Extensions;
using bririzoMsrmntsBase;
using HostServices;

namespace alsaNex
{
    /// <summary>
    /// Wraps one Msrmnt2d for a single calculation pass; every helper reads the layer, project,
    /// decimals and instance data through m_Msrmnt.
    /// </summary>
    public class MeasurementCalculation
    {
        /// <summary>
        /// Set by the constructor and set to null in Calculate's finally block, so an instance
        /// serves one Calculate call; after that, the properties below have no measurement to read.
        /// </summary>
        private Msrmnt2d m_Msrmnt = null;
        /// <summary>
        /// Number of value slots per result: index 0 is the main value, and 1 and 2 go to the L and
        /// R fields (MIValueL/MIValueR and MSRMNTValueL/MSRMNTValueR).
        /// </summary>
        private const int ValuesCount= 3;

        private vdLayer m_MeasurementLayer
        {
            get { return m_Msrmnt.MSRMNTLayer; }
        }

        /// <summary>
        /// When set, GetPolylineArea appends one row per polyline area with three comparison
        /// values: the absolute polyline area, the shapes area, and the triangles area (9999 when
        /// the polyline has bulges).
        /// </summary>
        public ExcelFile XlsForDebug { get; set; }

        /// <summary>
        /// Read from the drawing properties of the sheet for this layer's document and project on
        /// every access; every Rnd call and every ROUND expression in this class uses it.
        /// </summary>
        private short DecimalPlaces
        {
            get
            {
                return vdDocumentExt.DrawingPropsOfSheet(m_MeasurementLayer.Document, m_Msrmnt.Proj).DecimalsNo;
            }
        }

        public MeasurementCalculation(Msrmnt2d msrmnt)
        {
            m_Msrmnt = msrmnt;
        }

        /// <summary>
        /// The flags go straight into MsrmntSaveParams, and ClearInstances is always true. Returns
        /// without saving when the document refuses measurement calculation or the layer is not a
        /// measurement layer. A calculation exception is shown in a message box, not rethrown, and
        /// the save still runs, so values set before the failure are saved.
        /// </summary>
        public void Calculate(bool notifyAfterSave, bool saveDoc, bool skipLabelling, bool doSave = true, IAction action = null)
        {
            if (!m_MeasurementLayer.Document.CanCalculateMeasurements())
                return;

            if (!m_MeasurementLayer.IsMeasurementLayer())
                return;

            // Saved so that the finally block restores the caller's cursor even if the save
            // throws.
            Cursor currentCursor = Cursor.Current;

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    // Totals come first; the extra per-instance fields computed below are separate
                    // columns and do not feed into the totals.
                    PerformCalculation();

                    // Deleted rows are skipped because their field values cannot be read through
                    // the DataRow indexer.
                    foreach (DataRow mir in m_Msrmnt.TblMeasurementInstances.Rows)
                        if (mir.RowState != DataRowState.Deleted)
                            CalcExtraResults(mir[HostServices.MsrmntInstncFields.MIId.ToString()].ToInt(0));

                }
                catch (Exception eCalc)
                {
                    // The message joins the layer name and the exception text; exceptions from
                    // CalcInstances already carry the instance description in front.
                    XtraMessageBox.Show(string.Format("Problem in calculation({0}/{1}) (SNH)", 
                        m_MeasurementLayer.Name, eCalc.Message));
                }

                m_Msrmnt.Save(new MsrmntSaveParams()
                {
                    NotifyAfterSave = notifyAfterSave,
                    SaveMeasurementDoc = saveDoc,
                    SkipLabelling = skipLabelling,
                    ClearInstances=true,
                    Action = action,
                    DoSave = doSave
                });

            }
            finally
            {
                // Cleared after the save, which makes this object unusable for further
                // calculation, since m_MeasurementLayer and DecimalPlaces depend on it.
                m_Msrmnt = null;
                Cursor.Current = currentCursor;
            }
        }

        /// <summary>
        /// Adds the length and area of each auxiliary polyline of fig, multiplied by fs, into
        /// lengths and areas at the same index, so the entries accumulate across all figures of an
        /// instance. Returns the polylines, or null when fig has none. The arrays need at least as
        /// many entries as the returned array; the only caller passes two. Example: fs = -1 and an
        /// auxiliary length of 3.5 lower lengths[i] by 3.5.
        /// </summary>
        private vdPolyline[] CalcAuxLines(int instanceNo, vdFigure fig, decimal[] areas, decimal[] lengths, int fs)
        {
            vdPolyline[] auxLines =  AlcMultiline.GetAuxPolylines(m_Msrmnt.MSRMNTLinePosition, fig);
             if (auxLines != null)
            {
                // The formula text produced by the helpers is not needed here and is discarded.
                string expr = string.Empty;
                for (int i = 0; i < auxLines.Length; i++)
                    if (auxLines[i] != null) 
                    {
                        areas[i] = areas[i] + (fs * GetCurveArea(instanceNo, auxLines[i], false, ref expr));
                        lengths[i] = lengths[i] + (fs * GetCurveLength(auxLines[i], ref expr));
                    }
                        
            }
            return auxLines;
        }

        /// <summary>
        /// Recomputes MICount, MILength or MIArea for one instance from every figure that
        /// Msrmnt2dUtils.CalcFig assigns to it. Lengths and areas are multiplied by the instance's
        /// MISign value before summing, and a figure adds to MICount only when that value is 1. The
        /// L/R fields receive the auxiliary sums, falling back to the main value when a sum is zero
        /// within 1e-9. Example: two figures of lengths 4 and 6 with no auxiliary lines give
        /// MILength = MILengthL = MILengthR = 10.
        /// </summary>
        private void CalcExtraResult(HostServices.MsrmntInstncFields fld, int instanceNo)
        {
            decimal value = 0;
            string expr = string.Empty;
            decimal[] areas = new decimal[2];
            decimal[] lengths = new decimal[2];

            vdEntities ents = m_MeasurementLayer.GetReferenceObjects();

            // Read once per field; the same multiplier applies to every figure of the instance.
            int fs = m_Msrmnt.MISign(instanceNo);
            int jt = m_Msrmnt.MIJobType(instanceNo);
            vdPolyline[] auxPls = null;
            
            foreach (vdFigure fig in ents)
            {
                if (!Msrmnt2dUtils.CalcFig(fig, instanceNo))
                    continue;

                decimal res = 0;
                string locExpr = string.Empty;

                switch (fld)
                {
                    case HostServices.MsrmntInstncFields.MICount:
                        if (fs==1)
                            value = value + 1;
                        break;
                    case HostServices.MsrmntInstncFields.MILength:
                        res = GetCurveLength(fig as vdCurve, ref locExpr);
                        value = value + (fs * res);
                        auxPls = CalcAuxLines(instanceNo, fig, areas, lengths, fs);
                        break;
                    case HostServices.MsrmntInstncFields.MIArea:
                        res = GetCurveArea(instanceNo, fig, false, ref locExpr);
                        value = value + (fs * res);
                        auxPls = CalcAuxLines(instanceNo, fig, areas, lengths, fs);
                        break;
                }
            }

            m_Msrmnt.SetInstanceValue(fld, value, null, instanceNo);

            switch (fld)
            {
                case HostServices.MsrmntInstncFields.MILength:
                    // The tolerance test treats "no auxiliary line" and "auxiliary lines summing
                    // to zero" alike: both store the main value.
                    m_Msrmnt.SetInstanceValue(HostServices.MsrmntInstncFields.MILengthL, lengths[0].IsZero(0.000000001M) ? value : lengths[0], null, instanceNo);
                    m_Msrmnt.SetInstanceValue(HostServices.MsrmntInstncFields.MILengthR, lengths[1].IsZero(0.000000001M) ? value : lengths[1], null, instanceNo);
                    break;
                case HostServices.MsrmntInstncFields.MIArea:
                    m_Msrmnt.SetInstanceValue(HostServices.MsrmntInstncFields.MIAreaL, areas[0].IsZero(0.000000001M) ? value : areas[0], null, instanceNo);
                    m_Msrmnt.SetInstanceValue(HostServices.MsrmntInstncFields.MIAreaR, areas[1].IsZero(0.000000001M) ? value : areas[1], null, instanceNo);
                    break;
            }
        }
        /// <summary>
        /// Runs only for measurement types whose integer value is above Msrmnt2dType.Count; for the
        /// other types no count, length or area fields are written. Each field is computed in its
        /// own pass over the layer's reference objects.
        /// </summary>
        private void CalcExtraResults(int instanceNo)
        {
            int msrmntType = m_Msrmnt.MSRMNTType;

            if (msrmntType > (int)Msrmnt2dType.Count)
            {
                CalcExtraResult(HostServices.MsrmntInstncFields.MICount, instanceNo);
                CalcExtraResult(HostServices.MsrmntInstncFields.MILength, instanceNo);
                CalcExtraResult(HostServices.MsrmntInstncFields.MIArea, instanceNo);
            }
        }

        /// <summary>
        /// Walks the undeleted instance rows in table order. For each one it writes MIValue with
        /// its expression, plus MIValueL and MIValueR, then adds all three slots to
        /// ret.MsrmntValue. Count measurements use CalcCount; length, area and volume go through
        /// DoCalc, which also appends formula text straight into ret.MsrmntExpr. An exception for
        /// one instance is rethrown with the instance description in front, which ends the loop at
        /// that instance.
        /// </summary>
        private Msrmnt2dCalcRes CalcInstances()
        {
            Msrmnt2dCalcRes ret = new Msrmnt2dCalcRes();

            // Fetched once for all instances; each computation filters these figures per instance
            // through Msrmnt2dUtils.CalcFig.
            vdEntities ents = m_MeasurementLayer.GetReferenceObjects();

            foreach (DataRow mir in m_Msrmnt.TblMeasurementInstances.Rows)
            {
                if (mir.RowState == DataRowState.Deleted)
                    continue;

                int instanceId = mir[HostServices.MsrmntInstncFields.MIId.ToString()].ToInt(0);

                try
                {

                    MsrmntInstncCalcRes miCalcRes = null;

                    switch (m_Msrmnt.MSRMNTType)
                    {
                        case (int)Msrmnt2dType.Count:
                            miCalcRes = new MsrmntInstncCalcRes();
                            // Count results only fill slot 0; slots 1 and 2 are not set here, so
                            // when they read as zero the fallback below copies slot 0 into them.
                            miCalcRes.InstncValue[0] = CalcCount(instanceId, ents);
                            miCalcRes.InstncExpr[0] = miCalcRes.InstncValue[0].ToString();
                            break;
                        case (int)Msrmnt2dType.Length:
                        case (int)Msrmnt2dType.Area:
                        case (int)Msrmnt2dType.Volume:
                            miCalcRes = DoCalc(instanceId, ents, ret);
                            break;
                    }

                    m_Msrmnt.SetInstanceValue(HostServices.MsrmntInstncFields.MIValue, miCalcRes.InstncValue[0], miCalcRes.InstncExpr[0], instanceId);

                    // L and R fall back to the main value when zero within 1e-9, and the
                    // substituted value is written back into miCalcRes so the totals include it.
                    // Example: slots 12, 0, 5 become 12, 12, 5, and the totals grow by 12, 12 and
                    // 5.
                    miCalcRes.InstncValue[1] = miCalcRes.InstncValue[1].IsZero(0.000000001M) ? miCalcRes.InstncValue[0] : miCalcRes.InstncValue[1];
                    m_Msrmnt.SetInstanceValue(HostServices.MsrmntInstncFields.MIValueL, miCalcRes.InstncValue[1], null, instanceId);

                    miCalcRes.InstncValue[2] = miCalcRes.InstncValue[2].IsZero(0.000000001M) ? miCalcRes.InstncValue[0] : miCalcRes.InstncValue[2];
                    m_Msrmnt.SetInstanceValue(HostServices.MsrmntInstncFields.MIValueR, miCalcRes.InstncValue[2], null, instanceId);

                    // These sums are unscaled; PerformCalculation applies MSRMNTCoef afterwards.
                    for (int k =0; k<ValuesCount; k++)
                        ret.MsrmntValue[k] = ret.MsrmntValue[k] + miCalcRes.InstncValue[k];
                }
                catch(Exception e)
                {
                    throw new Exception(string.Format("{0}/{1}", m_Msrmnt.MIDescr(instanceId), e.Message));
                }
            }
            // Only Count totals get their expression here, and only when the total is positive;
            // the other types built their expressions during DoCalc.
            switch (m_Msrmnt.MSRMNTType)
            {
                case (int)Msrmnt2dType.Count:
                    if (ret.MsrmntValue[0] > 0.000M)
                        ret.MsrmntExpr[0] = ret.MsrmntValue[0].ToString();
                    break;
                case (int)Msrmnt2dType.Length:
                    break;
                case (int)Msrmnt2dType.Area:
                    break;
                case (int)Msrmnt2dType.Volume:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Produces MSRMNTValue, MSRMNTValueL/R and MSRMNTExpr from CalcInstances, applies
        /// MSRMNTCoef when it is not 1, and copies the main value into the layer's Measurement
        /// property. With no instance rows it returns before touching anything, leaving the stored
        /// values and the figure analysis table as they were. On an exception the layer property is
        /// set to 0 before the exception is rethrown.
        /// </summary>
        private void PerformCalculation()
        {
            if (!m_MeasurementLayer.IsMeasurementLayer())
                return;

            try
            {
                if (m_Msrmnt.TblMeasurementInstances.Rows.Count == 0) return;
                // Calculate measurement
                m_Msrmnt.TblMeasurementFigureAnalysis.DeleteRows();

                // The figure analysis rows are cleared before this call because area computations
                // that store shapes add fresh rows during it.
                Msrmnt2dCalcRes m2dCalcRes = CalcInstances();

                decimal msrmntCoef = (decimal)m_Msrmnt.MSRMNTCoef;

                // Each scaled total passes through Rnd(DecimalPlaces); with a coefficient of
                // exactly 1 the totals are left as summed.
                if (msrmntCoef != 1)
                {
                    for (int i = 0; i < ValuesCount; i++)
                        m2dCalcRes.MsrmntValue[i] = (m2dCalcRes.MsrmntValue[i] * msrmntCoef).Rnd(DecimalPlaces);
                    decimal dummy;
                    // Brackets are added only when the expression is not a plain number, so the
                    // factor applies to the whole sum. Example: coefficient 2 turns 3+4 into
                    // 2*(3+4), while a plain 7 becomes 2*7.
                    if (!decimal.TryParse(m2dCalcRes.MsrmntExpr[0], out dummy))
                        m2dCalcRes.MsrmntExpr[0] = string.Format("({0})", m2dCalcRes.MsrmntExpr[0]);
                    m2dCalcRes.MsrmntExpr[0] = string.Format("{0}*{1}", ilLIB.Num2Calc(msrmntCoef.ToString()), m2dCalcRes.MsrmntExpr[0]);
                }

                // Stored as double on the measurement, although all the arithmetic above is done
                // in decimal.
                m_Msrmnt.MSRMNTValue = (double)m2dCalcRes.MsrmntValue[0];
                m_Msrmnt.MSRMNTValueL = (double)m2dCalcRes.MsrmntValue[1];
                m_Msrmnt.MSRMNTValueR = (double)m2dCalcRes.MsrmntValue[2];

                m_Msrmnt.MSRMNTExpr = ilLIB.Num2Calc(m2dCalcRes.MsrmntExpr[0]);

                MsrmntXProps.SetMsrmntXProp(m_MeasurementLayer, MsrmntXPropsEnum.Measurement, m_Msrmnt.MSRMNTValue);
            }
            catch
            {
                MsrmntXProps.SetMsrmntXProp(m_MeasurementLayer, MsrmntXPropsEnum.Measurement, 0);
                throw;
            }
        }
#region Calc Lib

        /// <summary>
        /// Formats a value as one expression term. A value within 1e-9 of zero gives an empty
        /// string, a negative value is put in brackets, and charInFront is prepended only when a
        /// term is produced. Example: -2.5 with '+' gives '+(-2.5)'.
        /// </summary>
        private string Val2Expr(decimal val, string charInFront)
        {
            if (val.IsZero(0.000000001M)) return "";
            string ret = val.ToString();
            if (val < 0)
                ret = "(" + ret + ")";
            return charInFront + ret;
        }

        /// <summary>
        /// Counts segments: a closed polyline has as many sides as vertices, and any other flag
        /// gives one fewer. Example: 4 vertices give 4 sides when closed and 3 when open.
        /// </summary>
        private int SidesNo(vdPolyline pl)
        {
            int ret = pl.VertexList.Count;
            if (pl.Flag != Constants.VdConstPlineFlag.PlFlagCLOSE)
                ret--;
            return ret;
        }

        /// <summary>
        /// True when every consecutive pair of entries differs by zero according to ilLIB.IsZero;
        /// false for null. An empty or single-entry array counts as common.
        /// </summary>
        private bool CommonHeightInArea(double[] VertexData)
        {
            if (VertexData == null) return false;
            for (int i = 0; i < VertexData.Length - 1; i++)
                if (!ilLIB.IsZero(VertexData[i] - VertexData[i + 1]))
                    return false;
            return true;
        }

        /// <summary>
        /// Builds a temporary polyface from the arc's sample points, with heights from
        /// vdArcExt.GetArcHeights between the two node heights. It takes the polyface area,
        /// adjusted by AdjustMeasurement for the project, then marks the face deleted and clears
        /// erased items. Returns 0 when the arc gives fewer than two sample points.
        /// </summary>
        private decimal CalcArcArea(vdArc arc, double startNodeHeight, double endNodeHeight)
        {
            decimal ret = 0;
            gPoints samplePoints = arc.GetSamplePoints(0, 0);
            if (samplePoints.Count > 1)
            {
                // The sample points are moved through the arc's ECS matrix and then the document's
                // world-to-view matrix before the face is built.
                arc.ECSMatrix.Transform(samplePoints);
                arc.Document.World2ViewMatrix.Transform(samplePoints);

                vdPolyface pf = arc.Document.AddPolyface(arc.Layer, samplePoints, vdArcExt.GetArcHeights(samplePoints.Count, startNodeHeight, endNodeHeight), 0);

                ret = m_MeasurementLayer.Document.AdjustMeasurement((decimal)pf.Area(), m_Msrmnt.Proj);
                pf.Deleted = true;

                arc.Document.ClearEraseItems();
            }
            return ret;
        } 

        /// <summary>
        /// Appends val as a term, with a '+' separator only after existing text; a zero value adds
        /// no term.
        /// </summary>
        private void PrepExpr(decimal val, ref string aExpr)
        {
            aExpr = aExpr + Val2Expr(val, aExpr == "" ? "" : ("+"));
        }

        /// <summary>
        /// Sums the polyline's line and arc segments according to param and the per-vertex data it
        /// names. With 'ExtraLen' (case-insensitive), each segment adds its start value plus its
        /// length, and an open polyline's last segment also adds its end value. Otherwise uniform
        /// data is dropped and plain lengths are summed, while varying data gives per-segment
        /// products, trapezoids or arc polyface areas. The text is bracketed when not empty; a null
        /// polyline returns 0 with empty text.
        /// </summary>
        private decimal GetPolylineMeasurement(vdPolyline pl, string param, ref string aExpr)
        {
            aExpr = "";
            if (pl == null) return 0;

            bool extraLen = String.Compare(param, "ExtraLen", true) == 0;

            double[] VertexData = pl.GetVertexesData(param);

            decimal ret = 0; 

            // Uniform heights are dropped so the caller can multiply the plain length by one
            // height; ExtraLen data is kept even when it is uniform.
            if (!extraLen && CommonHeightInArea(VertexData)) VertexData = null;

            int sidesN = SidesNo(pl);

            for (int i = 0; i < sidesN; i++)
            {
                vdFigure fig = pl.GetFigureAtSegmentIndex(i);

                // Segments other than lines and arcs are skipped, as are segments whose adjusted
                // length is not positive; a NaN length counts as 0.
                if (((fig is vdLine) || (fig is vdArc)) == false)
                    continue;
                double curveLen = (fig as vdCurve).Length();
                if (double.IsNaN(curveLen)) curveLen = 0;
                decimal len = m_MeasurementLayer.Document.AdjustMeasurement((decimal)curveLen, m_Msrmnt.Proj);
                if (len <= 0) continue;

                if (VertexData != null)
                {
                    decimal h1 = (decimal)VertexData[i];
                    decimal h2 = 0;

                    // On a closed polyline the last segment ends at the first vertex, so its end
                    // value comes from index 0; for example, with 4 vertices, segment 3 reads
                    // VertexData[0].
                    if ((i == (sidesN - 1)) && (pl.Flag == Constants.VdConstPlineFlag.PlFlagCLOSE))
                        h2 = (decimal)VertexData[0];
                    else
                        h2 = (decimal)VertexData[i + 1];

                    // Example: an open polyline with values 1, 2, 3 and segment lengths 5 and 4
                    // sums 1+5+2+4+3 = 15.
                    if (extraLen)
                    {
                        ret = ret + h1 + len;
                        PrepExpr(h1, ref aExpr);
                        PrepExpr(len, ref aExpr);
                        if ((i == (sidesN - 1)) && (pl.Flag == Constants.VdConstPlineFlag.PlFlagOPEN))
                        {
                            ret = ret + h2;
                            PrepExpr(h2, ref aExpr);
                        }
                    }
                    else
                    {
                        decimal tmp = 0;
                        string tmpExpr = "";
                        // Equal heights give h*len; different heights on a line give the
                        // trapezoid, so heights 2 and 4 over length 3 give (2+4)*3/2 = 9. Arcs use
                        // the polyface area instead.
                        if ((h1 - h2).IsZero(0.000000001M))
                        {
                            tmp = (h1 * len).Rnd(DecimalPlaces);
                            tmpExpr = string.Format("{0}*{1}", ilLIB.d2s((double)h1),
                                            ilLIB.d2s(
                                            (double)len));
                        }
                        else
                        {
                            if (fig is vdArc)
                            {
                                tmp = CalcArcArea(fig as vdArc, (double)h1, (double)h2);
                                tmpExpr = tmp.ToString();
                            }
                            else
                            {
                                tmp = ((h1 + h2) * len / 2).Rnd(DecimalPlaces);
                                // The stored expression uses ROUND with a semicolon argument
                                // separator and is passed through ilLIB.Func2Store.
                                tmpExpr = ilLIB.Func2Store(string.Format("ROUND(({0}+{1})*{2}/2;{3})",
                                    Val2Expr(h1, ""), Val2Expr(h2, ""), len.ToString(), DecimalPlaces)
                                    );
                            }
                        }
                        ret = ret + tmp;
                        aExpr = aExpr + (aExpr == "" ? "" : "+") + tmpExpr;
                    }
                }
                else
                {
                    ret = ret + len;
                    PrepExpr(len, ref aExpr);
                }
            }

            if (aExpr != "")
                aExpr = "(" + aExpr + ")";
            return ret; 
        }

        /// <summary>
        /// Returns the curve's length, adjusted for the project, and sets aExpr to its text. A null
        /// curve, or a non-positive or NaN length, gives 0 with empty text. Polylines whose spline
        /// flag is not SFlagSTANDARD are measured along sample points at the application's
        /// CurveResolution instead of by Length().
        /// </summary>
        private decimal  GetCurveLength(vdCurve crv, ref string aExpr)
        {
            aExpr = "";
            if (crv == null) return 0;

            double curveLen = 0;

            if ((crv is vdPolyline) && ((crv as vdPolyline).SPlineFlag != Constants.VdConstSplineFlag.SFlagSTANDARD))
                curveLen = crv.GetSamplePoints(ilAppSettings.AppSettings.CurveResolution, 0).Length();
            else
                curveLen = crv.Length();

            if (double.IsNaN(curveLen)) curveLen = 0;

            decimal len = m_MeasurementLayer.Document.AdjustMeasurement((decimal)curveLen, m_Msrmnt.Proj);
            if (len > 0)
            {
                aExpr = len.ToString();
                return len;
            }
            return 0;
        }

        /// <summary>
        /// When the application flag allows it, adds one figure analysis row per shape parameter
        /// set of obj. The rows are numbered 1, 2, 3 in order and carry the project, measurement,
        /// drawing handle, instance and analysis method.
        /// </summary>
        private void SetAreaAnalysis(int instanceId, vdALCObject obj)
        {
            if (!AppSpec.Flags.EnableMeasurementFigureAnalysis)
                return;
            int figId = 0;
            foreach (ShapeParameters sp in obj.ShapeParameters)
            {
                figId++;
                DataRow mfa = m_Msrmnt.TblMeasurementFigureAnalysis.NewRow();
                mfa["MFAProjGID"] = m_Msrmnt.MSRMNTProjGID;
                mfa["MFAMeasurementGID"] = m_Msrmnt.MSRMNTGID;
                mfa["MFADrawingHandle"] = obj.ReferenceFigure.HandleId;
                mfa["MFAFigureId"] = figId;
                mfa["MFAInstanceId"] = instanceId;
                mfa["MFAType"] = sp.FigType;
                mfa["MFAAnalysisMethod"] = m_Msrmnt.MSRMNTAnalysisInTriangles;
                mfa["MFADim1"] = sp.Dim1;
                mfa["MFADim2"] = sp.Dim2;
                mfa["MFADim3"] = sp.Dim3;
                m_Msrmnt.TblMeasurementFigureAnalysis.Rows.Add(mfa);
            }
        }

        /// <summary>
        /// Measures the figure through a temporary vdALCObject bound to the measurement document,
        /// with the AnalysisInTriangles property set on the figure while it runs. When the object
        /// shows its calculation, the text is the sum of one ROUND term per line of its area
        /// string; otherwise it is the number alone. The finally block removes the property and
        /// disposes the object, even when the calculation throws.
        /// </summary>
        private decimal GetPolylineArea(int instanceId, vdFigure pl, bool storeShapes, ref string expr)
        {
            decimal ret = 0;

            vdALCObject obj = new vdALCObject();
            try
            {
                vdPrimaryExt.SetXProp(pl, "AnalysisInTriangles", m_Msrmnt.MSRMNTAnalysisInTriangles);
                obj.ReferenceFigure = pl;
                obj.SetUnRegisterDocument(m_MeasurementLayer.Document);
                obj.setDocumentDefaults();

                obj.LengthTextsLinearUnits.Precision = this.DecimalPlaces;
                obj.ScaleLengths = 1;
                obj.AdjustTextPosition = false;
                ret = obj.GetArea2(-1);

                if (obj.ShowAreaCalculation)
                {
                    // Each non-empty line of the area string becomes one ROUND term, after
                    // StrUpToToken is applied with '=' and the spaces are removed.
                    string[] aStrs = obj.GetAreaString(1, true).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    expr = "";
                    for (int i = 0; i < aStrs.Length; i++)
                    {
                        string localExpr = aStrs[i];
                        ilStandardLIB.StrUpToToken(ref localExpr, "=");
                        localExpr = localExpr.Replace(" ", "");
                        localExpr = ilLIB.Func2Store(string.Format("ROUND({0};{1})", localExpr, DecimalPlaces));

                        expr = expr + (i == 0 ? "" : "+") + localExpr;
                    }
                    if (expr != "")
                        expr = "(" + expr + ")";
                }
                else
                    expr = ret.ToString();

                if (storeShapes)
                    SetAreaAnalysis(instanceId, obj);

                
                // Debug rows go one past the current last row, and only for true polylines.
                if ((XlsForDebug != null) && (pl is vdPolyline))
                {
                    int rowNo = XlsForDebug.RowCount + 1;

                    XlsForDebug.SetCellValue(rowNo, 1, Math.Abs((pl as vdPolyline).Area()));

                    double th = 0;
                    XlsForDebug.SetCellValue(rowNo, 2, obj.GetAreaOfShapes(1, ref th));
                    if (!(pl as vdPolyline).HasBulges())
                        XlsForDebug.SetCellValue(rowNo, 3, obj.GetAreaOfTriangles(1, ref th));
                    else
                        XlsForDebug.SetCellValue(rowNo, 3, 9999d);
                }
            }
            finally
            {
                vdPrimaryExt.DeleteXProp(pl, "AnalysisInTriangles");
                obj.ReferenceFigure = null;
                obj.Dispose();
            }
            return ret;
        }

        // If slope=0 then the area is not eddited
        private decimal CalcAreaInSlope(int instanceNo, vdFigure fig, double slope, bool storeShapes, ref string aExpr)
        {
            // Divides the plan area by cos(slope), rounds to DecimalPlaces, and wraps the formula
            // the same way; for example, plan area 10 at slope 60 gives about 20. A non-positive
            // plan area returns unchanged with empty text.
            decimal ret = 0;

            ret = GetPolylineArea(instanceNo, fig, storeShapes, ref aExpr);
            if (ret > 0)
            {
                aExpr = ilLIB.Func2Store(string.Format("ROUND(({0})*(1/COS(RADIANS({1})));{2})", aExpr, slope, DecimalPlaces));
                ret = (ret * 1 / (decimal)Math.Cos(Globals.DegreesToRadians(slope))).Rnd(DecimalPlaces);
            }
            else
                aExpr = "";
            return ret;
        }
        
        /// <summary>
        /// The slope is read from the instance's 'Slope' token only when calcR is true; otherwise
        /// the slope is 0 and the plain area is returned. calcR also decides whether shapes are
        /// stored in the figure analysis table. A non-positive area keeps its value but gets empty
        /// text.
        /// </summary>
        private decimal GetCurveArea(int instanceNo, vdFigure fig, bool calcR, ref string aExpr)
        {
            aExpr = "";
            if (fig == null) return 0;

            decimal ret = 0;
            string figSlope = ilLIB.ReadToken("Slope", m_Msrmnt.MIData(instanceNo), ";");
            double slope = calcR ? figSlope.GetSlope() : 0;
            if (!ilLIB.IsZero(slope))
                ret = CalcAreaInSlope(instanceNo , fig, slope, calcR, ref aExpr);
            else
            {
                ret = GetPolylineArea(instanceNo, fig, calcR, ref aExpr);
                if (ret <= 0) aExpr = "";
            }
            return ret;

        }
        
        /// <summary>
        /// Reads ParamName from the figure's FigData. When the value is absent or contains '/', it
        /// uses the data of the instance number stored in the figure's FigMINo property, or nothing
        /// when that number is not positive.
        /// </summary>
        private decimal GetFigVal(vdFigure fig, string ParamName, ref bool found)
        {
            found = false;
            string sVal = ilLIB.ReadToken(ParamName, vdFigureExt.FigXProp(fig, "FigData"), ";");

            if (String.IsNullOrEmpty(sVal) || (sVal.IndexOf('/') >= 0))
            {

                int FigMno = ilLIB.ToInt(fig.FigXProp("FigMINo"), 0);

                if (FigMno > 0)
                    sVal = ilLIB.ReadToken(ParamName, m_Msrmnt.MIData(FigMno), ";");
                else
                    sVal = string.Empty;

            }
            // An empty value or '?' returns 0 with found false; otherwise the value is parsed with
            // s2d and found is set to true.
            if (string.IsNullOrEmpty(sVal) || (sVal.ToString() == "?"))
                return 0;

            found = true;
            return (decimal)sVal.s2d();
        }

        /// <summary>
        /// Counts the figures that Msrmnt2dUtils.CalcFig assigns to the instance, without applying
        /// the instance's MISign value.
        /// </summary>
        private decimal CalcCount(int instanceId, vdEntities ents)
        {
            decimal ret = 0;
            foreach (vdFigure fig in ents)
            {
                if (!Msrmnt2dUtils.CalcFig(fig, instanceId)) continue;
                ret++;
            }
            return ret;
        }

        /// <summary>
        /// Joins a term onto an expression. A sign of -1 prefixes '-', other values prefix '+' only
        /// when inExpr already has text, and an empty term leaves inExpr unchanged. Example: ('3',
        /// -1, '') gives '-3', and ('4', 1, '-3') gives '-3+4'.
        /// </summary>
        private string AppendExpr(string aStr, int fs, string inExpr)
        {
            string ret = inExpr;
            if (aStr != "")
            {
                if (fs == -1)
                    aStr = "-" + aStr;
                else
                    if (inExpr != "")
                    aStr = "+" + aStr;
                ret += aStr;
            }
            return ret;
        }

        /// <summary>
        /// Sums the '/'-separated entries of the figure's Length token, one per segment: one for a
        /// line, the vertex count for a polyline, and one fewer when it is open, capped at the
        /// number of entries. Example: an open 4-vertex polyline with '2/3/4/5' gives 9 and
        /// '(2+3+4)'. Other figure types read no entries and return 0.
        /// </summary>
        private decimal GetManualFigureLength(vdFigure fig, ref string expr)
        { 
            double len = 0;
            expr = "";

            string fData = ilLIB.ReadToken("Length", fig.GetXPropStr("FigData").Trim(), ";");

            int vertCount = 0;// Is number of Vertex for closed plines and number of Vertex-1 for Open plines

            if (fig is vdLine)
                vertCount = 1;
            else if (fig is vdPolyline)
            {
                vertCount = (fig as vdPolyline).VertexList.Count;
                if ((fig as vdPolyline).Flag == Constants.VdConstPlineFlag.PlFlagOPEN)
                    vertCount--;
            }

            string[] values = fData.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (vertCount > values.Length)
                vertCount = values.Length;

            for (int i = 0; i < vertCount; i++)
            {
                double l = values[i].s2d();
                len = len + l;
                if (i > 0) expr = expr + "+";
                expr = expr + l.ToString();
            }

            if (expr != "")
                expr = "(" + expr + ")";

            return (decimal)len;
        }
        /// <summary>
        /// Adds one figure's contribution to slot valueId, chosen by the instance's job type read
        /// as lenMeasuremenstTypes. Point types use ExtraLen polyline data, manual types use typed
        /// lengths, and the co types handle inserts only. With varying parameters each insert adds
        /// its own Length; otherwise inserts are counted and the first one's value is kept for
        /// CountAdjustment. All other job types use GetCurveLength.
        /// </summary>
        private void CalcLengthFig(Msrmnt2dCalcRes msrmnt2DCalcRes, MsrmntInstncCalcRes msrmntInstncCalcRes,  vdFigure fig, int valueId)
        {
            if (fig == null) return;
            string locExpr = "";
            decimal calcRes = 0;

            switch ((lenMeasuremenstTypes)msrmntInstncCalcRes.InstncJt)
            {
                case lenMeasuremenstTypes.lmtSelectPoints:
                case lenMeasuremenstTypes.lmtSelectPointsAndExtraLength:
                    calcRes = GetPolylineMeasurement(fig as vdPolyline, "ExtraLen", ref locExpr);
                    break;
                case lenMeasuremenstTypes.lmtSelectPointsAndManualLengthInput:
                case lenMeasuremenstTypes.lmtSelectObjectsAndManualLengthInput:
                    calcRes = GetManualFigureLength(fig, ref locExpr);
                    break;
                case lenMeasuremenstTypes.coByMarking:
                case lenMeasuremenstTypes.coBySelectingObjectsVD:
                case lenMeasuremenstTypes.coByBlock:
                case lenMeasuremenstTypes.coByLocatingObjectsInImage:
                    if (fig is vdInsert)
                        if (!msrmntInstncCalcRes.InstncSameParam)
                        {
                            msrmntInstncCalcRes.InstncParamVal = (decimal)ilLIB.ReadToken("Length", vdFigureExt.FigXProp(fig, "FigData"), ";").s2d();
                            msrmntInstncCalcRes.InstncValue[valueId] = msrmntInstncCalcRes.InstncValue[valueId] + (msrmntInstncCalcRes.InstncFs * msrmntInstncCalcRes.InstncParamVal);
                            locExpr = ilLIB.d2s((double)msrmntInstncCalcRes.InstncParamVal);
                        }
                        else
                        {
                            msrmntInstncCalcRes.InstncCount++;
                            if (msrmntInstncCalcRes.InstncCount == 1)
                            {
                                bool found = true;
                                msrmntInstncCalcRes.InstncParamVal = GetFigVal(fig, "Length", ref found);
                            }
                        }
                    break;
                default:
                    calcRes = GetCurveLength(fig as vdCurve, ref locExpr);
                    break;
            }

            // Value and text are added only when formula text was produced, and AppendExpr puts
            // '-' in front of the text when the sign is -1.
            if (locExpr != "")
            {
                msrmntInstncCalcRes.InstncValue[valueId] += msrmntInstncCalcRes.InstncFs * calcRes;

                msrmnt2DCalcRes.MsrmntExpr[valueId] = AppendExpr(locExpr, msrmntInstncCalcRes.InstncFs, msrmnt2DCalcRes.MsrmntExpr[valueId]);
                msrmntInstncCalcRes.InstncExpr[valueId] = AppendExpr(locExpr, msrmntInstncCalcRes.InstncFs, msrmntInstncCalcRes.InstncExpr[valueId]);    
            }
        }

        /// <summary>
        /// Computes one instance of a length, area or volume measurement. InstncSameParam is true
        /// when the instance data contains no '?'. In UserDefinedVariable line mode, slots 1 and 2
        /// receive each figure's auxiliary polylines when it has them; the per-figure methods skip
        /// null slots. Counted inserts are folded in at the end by CountAdjustment.
        /// </summary>
        private MsrmntInstncCalcRes DoCalc(int instanceId, vdEntities ents, Msrmnt2dCalcRes msrmnt2DCalcRes)
        {
            MsrmntInstncCalcRes miCalcRes = new MsrmntInstncCalcRes();

            miCalcRes.InstncSameParam = m_Msrmnt.MIData(instanceId).IndexOf("?") < 0;
            miCalcRes.InstncFs = m_Msrmnt.MISign(instanceId);
            miCalcRes.InstncJt = m_Msrmnt.MIJobType(instanceId);

            foreach (vdFigure fig in ents)
            {
                if (!Msrmnt2dUtils.CalcFig(fig, instanceId)) continue;
                vdFigure[] figs = new vdFigure[3] { fig, null, null };
                if (m_Msrmnt.MSRMNTLineMode == LineMode.UserDefinedVariable)
                {
                    vdPolyline[] vpls = AlcMultiline.GetAuxPolylines(m_Msrmnt.MSRMNTLinePosition, fig);
                    if (vpls != null)
                    {
                        figs[1] = vpls[0];
                        figs[2] = vpls[1];
                    }
                }
                for (int j = 0; j < figs.Length; j++)
                {
                    if (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Length)
                        CalcLengthFig(msrmnt2DCalcRes, miCalcRes, figs[j], j);
                    else
                        CalcAreaVolumeFig(msrmnt2DCalcRes, miCalcRes, instanceId, figs[j], j);
                }
            }
            CountAdjustment(msrmnt2DCalcRes, miCalcRes);
            return miCalcRes;
        }

        /// <summary>
        /// When inserts were counted, adds count times the parameter value, with the sign applied,
        /// to all three slots, and appends one bracketed term to the slot-0 expressions. Example: 5
        /// inserts with parameter 2.4 and sign -1 subtract 12 from each slot and append '-(5*2.4)'.
        /// </summary>
        private void CountAdjustment(Msrmnt2dCalcRes msrmnt2DCalcRes, MsrmntInstncCalcRes msrmntInstncCalcRes)
        {
            if (msrmntInstncCalcRes.InstncCount> 0)
            {
                for (int i = 0; i < ValuesCount ; i++)
                    msrmntInstncCalcRes.InstncValue[i] = msrmntInstncCalcRes.InstncValue[i] + (msrmntInstncCalcRes.InstncFs * msrmntInstncCalcRes.InstncCount * msrmntInstncCalcRes.InstncParamVal) ;

                string v = ilLIB.d2s((double)msrmntInstncCalcRes.InstncParamVal);
                if (msrmntInstncCalcRes.InstncParamVal < 0) v = "(" + v + ")";
                string locExpr = string.Format("({0}*{1})", msrmntInstncCalcRes.InstncCount.ToString(), v);

                msrmnt2DCalcRes.MsrmntExpr[0] = AppendExpr(locExpr, msrmntInstncCalcRes.InstncFs, msrmnt2DCalcRes.MsrmntExpr[0]);
                msrmntInstncCalcRes.InstncExpr[0] = AppendExpr(locExpr, msrmntInstncCalcRes.InstncFs, msrmntInstncCalcRes.InstncExpr[0]);
            }
        }

        /// <summary>
        /// Adds one figure's area or volume to slot valueId, chosen by the job type read as
        /// avMeasurementTypes. The ds types use the possibly sloped figure area, multiplied by
        /// Height for volume. The vds types use a length or height-weighted polyline sum,
        /// multiplied by one height when the heights are uniform and by Width for volume. The co
        /// types handle inserts as CalcLengthFig does.
        /// </summary>
        private void CalcAreaVolumeFig(Msrmnt2dCalcRes msrmnt2DCalcRes, MsrmntInstncCalcRes msrmntInstncCalcRes, int instanceId, vdFigure fig, int valueId)
        {
            if (fig == null) return;

            // For inserts, volume measurements read the 'Volume' parameter and all other types
            // read 'Area'.
            string paramName = m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Volume ? "Volume" : "Area";
            string expr = "";
            decimal calcResult;
            bool found = true;
            decimal valueToStore = 0;

            decimal h, w;


            switch ((avMeasurementTypes)msrmntInstncCalcRes.InstncJt)
            {
                case avMeasurementTypes.dsSelectPoints: // Area In Slope
                case avMeasurementTypes.dsSelectObjectsVD: // Area In Horizontal
                case avMeasurementTypes.dsPolylineFromPointVD:
                case avMeasurementTypes.dsPolylineFromRectangle:
                    {
                        calcResult = GetCurveArea(instanceId , fig as vdCurve, true, ref expr);
                        if (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Volume)
                        {
                            h = GetFigVal(fig, "Height", ref found);
                            expr = string.Format("{0}*{1}", ilLIB.d2s((double)h), expr);
                            // Example: area 12.5 and height 2 store 25, with text '2*' followed by
                            // the area text.
                            valueToStore = msrmntInstncCalcRes.InstncFs * (calcResult * h).Rnd(DecimalPlaces);
                            msrmntInstncCalcRes.InstncValue[valueId] = msrmntInstncCalcRes.InstncValue[valueId] + valueToStore;
                        }
                        else
                        {
                            valueToStore = msrmntInstncCalcRes.InstncFs * calcResult;
                            msrmntInstncCalcRes.InstncValue[valueId] = msrmntInstncCalcRes.InstncValue[valueId] + valueToStore;
                        }
                    }
                    break;
                case avMeasurementTypes.vdsSelectPoints: // Perimeter
                case avMeasurementTypes.vdsSelectObjectsVD: // Linear In Direction 
                case avMeasurementTypes.vdsPolylineFromPointVD:
                case avMeasurementTypes.vdsPolylineFromRectangle:
                    {
                        bool sameHeightInArea = true;

                        if (fig is vdPolyline)
                        {
                            calcResult = GetPolylineMeasurement(fig as vdPolyline, "Height", ref expr);
                            double[] VertexData = (fig as vdPolyline).GetVertexesData("Height");
                            sameHeightInArea = VertexData == null || this.CommonHeightInArea(VertexData);
                        }
                        else
                            calcResult = GetCurveLength(fig as vdCurve, ref expr);

                        // A single height applies only when the heights are uniform or absent;
                        // with varying vertex heights the polyline sum already contains the
                        // products.
                        if (expr != "" & sameHeightInArea)
                        {
                            h = GetFigVal(fig, "Height", ref found);
                            // When no Height value is found, a polyline uses its first vertex
                            // height instead.
                            if (!found && (fig is vdPolyline))
                            {
                                double[] VertexData = (fig as vdPolyline).GetVertexesData("Height");
                                if (VertexData != null)
                                    h = (decimal)VertexData[0];
                            }

                            expr = string.Format("{0}*{1}", ilLIB.d2s((double)h), expr);
                            calcResult = (calcResult * h).Rnd(DecimalPlaces);
                        }

                        if (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Volume)
                        {
                            w = GetFigVal(fig, "Width", ref found);
                            expr = string.Format("{0}*{1}", ilLIB.d2s((double)w), expr);
                            valueToStore = msrmntInstncCalcRes.InstncFs * (calcResult * w).Rnd(DecimalPlaces);
                            msrmntInstncCalcRes.InstncValue[valueId] = msrmntInstncCalcRes.InstncValue[valueId] + valueToStore;
                        }
                        else
                        {
                            valueToStore = msrmntInstncCalcRes.InstncFs * calcResult;
                            msrmntInstncCalcRes.InstncValue[valueId] = msrmntInstncCalcRes.InstncValue[valueId] + valueToStore;
                        }
                    }
                    break;
                case avMeasurementTypes.coByMarking:
                case avMeasurementTypes.coBySelectingObjectsVD:
                case avMeasurementTypes.coByBlock:
                case avMeasurementTypes.coByLocatingObjectsInImage:
                    if (fig is vdInsert)
                        if (!msrmntInstncCalcRes.InstncSameParam)
                        {
                            msrmntInstncCalcRes.InstncParamVal = (decimal)ilLIB.ReadToken(paramName, vdFigureExt.FigXProp(fig, "FigData"), ";").s2d();

                            valueToStore = msrmntInstncCalcRes.InstncFs * msrmntInstncCalcRes.InstncParamVal;
                            msrmntInstncCalcRes.InstncValue[valueId] = msrmntInstncCalcRes.InstncValue[valueId] + valueToStore;
                            expr = ilLIB.d2s((double)msrmntInstncCalcRes.InstncParamVal);
                        }
                        else
                        {
                            msrmntInstncCalcRes.InstncCount++;
                            if (msrmntInstncCalcRes.InstncCount == 1)
                                msrmntInstncCalcRes.InstncParamVal = GetFigVal(fig, paramName, ref found);
                        }
                    break;
            }

            // Runs for every job type; AppendExpr leaves both expressions unchanged when expr is
            // empty.
            msrmnt2DCalcRes.MsrmntExpr[valueId] = AppendExpr(expr, msrmntInstncCalcRes.InstncFs, msrmnt2DCalcRes.MsrmntExpr[valueId]);
            msrmntInstncCalcRes.InstncExpr[valueId] = AppendExpr(expr, msrmntInstncCalcRes.InstncFs, msrmntInstncCalcRes.InstncExpr[valueId]);
        }

#endregion
    }
}
