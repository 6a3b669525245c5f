/*
 * Computes the values of a 2D measurement. For each non-deleted instance row it takes the layer's
 * reference figures that the instance accepts and turns their geometric analysis into numbers and
 * formula strings in three slots: main, left and right. Calculate is the entry point. It runs
 * PerformCalculation, which drives DoCalc, CalcInstance and the per-type helpers. Instance totals
 * are then summed with each instance's sign, scaled by the measurement coefficient and written
 * back to the measurement, the instance rows and the figures' properties. All state comes through
 * m_Msrmnt, which Calculate clears at its end, so one object serves one calculation.
 */
using bririzoLib;
using Extensions;
using alsaNex;
using bririzoMsrmntsBase;
using HostServices;
using ILVSLib;
using System;
using System.Collections.Generic;
using System.Linq;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdFigures;
using System.Data;
using System.Windows.Forms;
using VectorDraw.Professional.vdCollections;
using DevExpress.XtraEditors;
using VectorDraw.Professional.Constants;
using VectorDraw.Geometry;

namespace alsaNex
{
    public class Msrmnt2dCalcV2
    {
        /// <summary>
        /// Number of result slots: index 0 is the main figure, 1 the left figure and 2 the right
        /// figure, matching the Figs array of Msrmnt2dFigSet and the L/R result fields.
        /// </summary>
        private const int ValuesCount = 3;

        /// <summary>
        /// Joins expr2Add onto existingExpr. An empty expr2Add returns existingExpr unchanged. With
        /// inBrackets, a non-numeric term is wrapped in parentheses. An fs of -1 prefixes "-" even
        /// to an empty existing expression; any other fs adds "+" only when something precedes it.
        /// Example: adding "4" with fs 1 to "" gives "4", and adding "3" with fs -1 to "4" gives
        /// "4-3".
        /// </summary>
        public static string AppendExpr(string expr2Add, int fs, string existingExpr, bool inBrackets)
        {
            string res = existingExpr;
            if (!string.IsNullOrEmpty(expr2Add))
            {
                expr2Add = inBrackets && !expr2Add.IsNumeric() ? "(" + expr2Add + ")" : expr2Add ?? "";
                if (fs == -1) expr2Add = "-" + expr2Add;
                else if (!string.IsNullOrEmpty(existingExpr)) expr2Add = "+" + expr2Add;
                res += expr2Add;
            }
            return res;
        }

        /// <summary>
        /// Lengths of vdRect figures, and terms without '*' or '/', are returned as they are.
        /// Everything else becomes "ROUND(expr;decPlaces)", so "2*1.5" with 2 places becomes
        /// "ROUND(2*1.5;2)". The ';' separator is the form the evaluator in Eval receives.
        /// </summary>
        public static string RoundExpr(string expr, vdFigure fig, bool isLen, int decPlaces)
        {
            if (isLen && fig is VectorDraw.Professional.vdFigures.vdRect) return expr;
            else if (expr.IndexOf('*') < 0 && expr.IndexOf('/') < 0) return expr;
            else return string.Format("ROUND({0};{1})", expr, decPlaces);
        }

        /// <summary>
        /// Static, so every calculator object hands the same parameters to each
        /// Msrmnt2dFigsAnalysis it creates.
        /// </summary>
        private static TemplateParams m_TemplateParams = new TemplateParams();

        /// <summary>
        /// Both properties read through m_Msrmnt and so depend on it not yet being cleared by
        /// Calculate.
        /// </summary>
        private vdLayer m_MeasurementLayer { get { return m_Msrmnt.MSRMNTLayer; } }
        private int DecimalPlaces { get { return m_Msrmnt.DecimalsNo; } }
        /// <summary>
        /// Set by PerformCalculation and already scaled by ApplyCoef when UpdateMsrmnt reads it; it
        /// stays available after Calculate returns.
        /// </summary>
        public Msrmnt2dCalcResV2 CalcRes { get; set; }

        private Msrmnt2d m_Msrmnt = null;
        public Msrmnt2dCalcV2(Msrmnt2d msrmnt) { m_Msrmnt = msrmnt; }

        /// <summary>
        /// Checks that the document allows calculation and that the layer is a measurement layer,
        /// then calculates under a wait cursor.
        /// </summary>
        public void Calculate(bool notifyAfterSave, bool saveDoc, bool skipLabelling, bool doSave = true, IAction action = null)
        {
            if (!m_MeasurementLayer.Document.CanCalculateMeasurements()) return;
            if (!m_MeasurementLayer.IsMeasurementLayer()) return;

            Cursor curCursor = Cursor.Current;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // A calculation error is only shown in a message box. Execution then falls
                // through, so Save below still runs, with ClearInstances always set.
                try { PerformCalculation(); }
                catch (Exception e) { XtraMessageBox.Show(string.Format("Problem in calculation({0}/{1}) (SNH)", m_MeasurementLayer.Name, e.Message)); }
                m_Msrmnt.Save(new MsrmntSaveParams() { NotifyAfterSave = notifyAfterSave, SaveMeasurementDoc = saveDoc, SkipLabelling = skipLabelling,
                    ClearInstances = true, Action = action, DoSave = doSave });
            }
            finally
            {
                // Clearing the reference in finally, even after a failed save, ends the object's
                // use; the cursor captured before the work is restored last.
                m_Msrmnt = null;
                Cursor.Current = curCursor;
            }
        }

        /// <summary>
        /// An empty instance table returns before the analysis rows are deleted, leaving CalcRes
        /// and the stored values as they were. The order matters: UpdateMsrmnt reads the CalcRes
        /// that DoCalc produced and ApplyCoef scaled.
        /// </summary>
        private void PerformCalculation()
        {
            if (!m_MeasurementLayer.IsMeasurementLayer()) return;

            try
            {
                if (m_Msrmnt.TblMeasurementInstances.Rows.Count == 0)
                    return;

                m_Msrmnt.TblMeasurementFigureAnalysis.DeleteRows();

                CalcRes = DoCalc();
                ApplyCoef(CalcRes);
                UpdateMsrmnt();
            }
            catch
            {
                // Any failure resets the layer's Measurement property to 0 before the exception is
                // rethrown to Calculate.
                m_MeasurementLayer.SetMsrmntXProp(MsrmntXPropsEnum.Measurement, 0, null);
                throw;
            }
        }

        private void UpdateMsrmnt()
        {
            // Only the main slot carries an expression into the measurement; the left and right
            // values, the count, the lengths and the areas are stored with empty expressions.
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTValue, MsrmntFields.MSRMNTExpr, CalcRes.MsrmntResult[0], CalcRes.MsrmntExpr[0]);
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTValueL, MsrmntFields.NA, CalcRes.MsrmntResult[1], string.Empty);
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTValueR, MsrmntFields.NA, CalcRes.MsrmntResult[2], string.Empty);
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTCount, MsrmntFields.NA, CalcRes.MsrmntCount, string.Empty);
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTLength, MsrmntFields.NA, CalcRes.MsrmntLength[0], string.Empty);
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTLengthL, MsrmntFields.NA, CalcRes.MsrmntLength[1], string.Empty);
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTLengthR, MsrmntFields.NA, CalcRes.MsrmntLength[2], string.Empty);
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTArea, MsrmntFields.NA, CalcRes.MsrmntArea[0], string.Empty);
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTAreaL, MsrmntFields.NA, CalcRes.MsrmntArea[1], string.Empty);
            m_Msrmnt.SetMsrmntValueV2(MsrmntFields.MSRMNTAreaR, MsrmntFields.NA, CalcRes.MsrmntArea[2], string.Empty);
            // Reads m_Msrmnt.MSRMNTValue after the field writes above, so this line must stay
            // last.
            m_MeasurementLayer.SetMsrmntXProp(MsrmntXPropsEnum.Measurement, m_Msrmnt.MSRMNTValue, null);
        }

        /// <summary>
        /// Loads the reference figures once and hands the same collection to every CalcInstance
        /// call. For Count measurements each slot adds the instance's slot 0 count with no sign,
        /// and the expression is just the running slot 0 total as text. For other types each slot
        /// adds InstncFs times the instance value and rounds after every step. Example: instances
        /// worth 2.5 with sign 1 and 1.0 with sign -1 give 1.5, and the second expression is
        /// appended with a leading minus.
        /// </summary>
        private Msrmnt2dCalcResV2 DoCalc()
        {
            var res = new Msrmnt2dCalcResV2();
            var ents = m_MeasurementLayer.GetReferenceObjects();
            foreach (DataRow dr in m_Msrmnt.TblMeasurementInstances.Rows)
                if (dr.RowState != DataRowState.Deleted)
                {
                    // An unreadable id becomes 0.
                    var instncId = ILVSLib.ilLIB.ToInt(dr[MsrmntInstncFields.MIId.ToString()], 0);

                    try
                    {
                        var instncCalcRes = CalcInstance(instncId, ents);
                        res.MsrmntInstncs.Add(instncCalcRes);

                        if (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Count)
                        {
                            for (int i = 0; i < ValuesCount; i++)
                            {
                                res.MsrmntResult[i] += instncCalcRes.InstncResult[0];
                                res.MsrmntExpr[i] = res.MsrmntResult[0].ToString();
                            }
                            res.MsrmntCount += instncCalcRes.InstncCount;
                        }
                        else
                        {
                            for (int i = 0; i < ValuesCount; i++)
                            {
                                res.MsrmntResult[i] = numericExt.Rnd(res.MsrmntResult[i] + instncCalcRes.InstncFs * instncCalcRes.InstncResult[i], DecimalPlaces);
                                res.MsrmntExpr[i] = AppendExpr(instncCalcRes.InstncResultExpr[i], instncCalcRes.InstncFs, res.MsrmntExpr[i], true);

                                res.MsrmntLength[i] = numericExt.Rnd(res.MsrmntLength[i] + instncCalcRes.InstncFs * instncCalcRes.InstncLength[i], DecimalPlaces);
                                res.MsrmntArea[i] = numericExt.Rnd(res.MsrmntArea[i] + instncCalcRes.InstncFs * instncCalcRes.InstncArea[i], DecimalPlaces);
                            }
                            res.MsrmntCount += instncCalcRes.InstncCount;
                        }
                    }
                    catch (Exception e)
                    { throw new Exception(string.Format("{0}/{1}", m_Msrmnt.MIDescr(instncId), e.Message)); }
                }
            return res;
        }

        /// <summary>
        /// Works out one instance. Each figure that CalcFig accepts for miId raises InstncCount.
        /// For non-count types the figure's slot figures are analysed, split into length and area
        /// terms and turned into a slot value by CalcLength or CalcAreaVolume. These results are
        /// summed into res and written as per-slot expressions onto the main figure's properties.
        /// Afterwards empty side slots borrow the main values, CountAdjustment may override the
        /// results, and everything is written to the instance row.
        /// </summary>
        private Msrmnt2dInstncCalcResV2 CalcInstance(int miId, vdEntities ents)
        {
            Msrmnt2dInstncCalcResV2 res = new Msrmnt2dInstncCalcResV2(miId);

            // InstncSameParam is true when the instance data holds no "?"; CalcFigureByCount uses
            // it to choose between per-figure and shared parameter values.
            res.InstncSameParam = m_Msrmnt.MIData(miId).IndexOf("?") < 0;
            res.InstncFs = m_Msrmnt.MISign(miId);
            res.InstncJt = m_Msrmnt.MIJobType(miId);

            // One analyser serves every figure of the instance, configured with the measurement's
            // decimals and its triangle-analysis setting.
            var figsAnal = new Msrmnt2dFigsAnalysis(m_Msrmnt.Proj, m_TemplateParams, (short)m_Msrmnt.DecimalsNo, (short)m_Msrmnt.MSRMNTAnalysisInTriangles, false);

            foreach (vdFigure fig in ents)
                if (Msrmnt2dUtils.CalcFig(fig, miId))
                {
                    res.InstncCount++;

                    if (m_Msrmnt.MSRMNTType != (int)Msrmnt2dType.Count)
                    {
                        Msrmnt2dFigSet figs = GetFigs(fig);
                        AdjustFigs(figs);
                        res.InstnceFigsSets.Add(figs);

                        for (int i = 0; i < ValuesCount; i++)
                        {
                            string idxStr = i.ToString();

                            // Old expressions are removed before the null check below, so a slot
                            // without a figure keeps no stale expression on the main figure.
                            fig.DeleteMsrmntXProp(MsrmntXPropsEnum.ResultExpr, idxStr);
                            fig.DeleteMsrmntXProp(MsrmntXPropsEnum.LengthExpr, idxStr);
                            fig.DeleteMsrmntXProp(MsrmntXPropsEnum.AreaExpr, idxStr);

                            //SNH If fig doesn't exist then it was not set during GetFigs due to some reason
                            if (figs.Figs[i] == null || figs.Figs[i].Fig == null)
                                continue;

                            // The analysis is kept on the slot entry, which is already held in
                            // InstnceFigsSets.
                            figs.Figs[i].FigAnal = figsAnal.GetFigureAnalysis(figs.Figs[i].Fig);

                            double length = 0;
                            string figLenExpr = string.Empty;
                            double area = 0;
                            string figAreaExpr = string.Empty;

                            // Each calculation goes to the length or area sum by FigIsLen, and its
                            // rounded term is joined with '+'. Length terms "3" and "2*1.5" give
                            // "(3+ROUND(2*1.5;2))" after the bracketing below. The outer brackets
                            // are required: CalcFigureLength and CalcFigureVerticalArea strip the
                            // first and last character and split on '+'.
                            foreach (FigureCalculation calc in figs.Figs[i].FigAnal.Calcs)
                                if (calc.FigIsLen)
                                {
                                    length += calc.Value;
                                    figLenExpr = AppendExpr(RoundExpr(calc.Expression, fig, true, DecimalPlaces), 1, figLenExpr, false);
                                }
                                else
                                {
                                    area += calc.Value;
                                    figAreaExpr = AppendExpr(RoundExpr(calc.Expression , fig, false, DecimalPlaces), 1, figAreaExpr, false);
                                }
                            if (!string.IsNullOrEmpty(figLenExpr)) figLenExpr = "(" + figLenExpr + ")";
                            if (!string.IsNullOrEmpty(figAreaExpr)) figAreaExpr = "(" + figAreaExpr + ")";

                            // Only polylines with more vertices than MaxPolylineNodes are treated
                            // as not simple. For them the instance expressions get the summed
                            // number instead of the per-segment formula, while the figure
                            // properties below still receive the full expressions.
                            bool simpleCalc = figs.Figs[i].Fig is vdPolyline ? (figs.Figs[i].Fig as vdPolyline).VertexList.Count <= ilAppSettings.AppSettings.MaxPolylineNodes : true;

                            res.InstncLength[i] += length;
                            res.InstncLengthExpr[i] = AppendExpr(simpleCalc ? figLenExpr : length.ToString().Num2Calc(), 1, res.InstncLengthExpr[i], false);

                            res.InstncArea[i] += area;
                            res.InstncAreaExpr[i] = AppendExpr(simpleCalc ? figAreaExpr : area.ToString().Num2Calc(), 1, res.InstncAreaExpr[i], false); 

                            double value = 0;
                            string expr = string.Empty;
                            string figResultByCountExpr = string.Empty;

                            // Length measurements go to CalcLength and every other type goes to
                            // CalcAreaVolume. mainFig is the drawn figure, while the slot figure
                            // may be a side polyline or an offset curve.
                            if (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Length) CalcLength(res, fig, figs.Figs[i].Fig, figLenExpr, ref value, ref expr, ref figResultByCountExpr);
                            else CalcAreaVolume(res, fig, figs.Figs[i].Fig, figLenExpr, figAreaExpr, ref value, ref expr, ref figResultByCountExpr);

                            res.InstncResult[i] += value;
                            res.InstncResultExpr[i] = AppendExpr(simpleCalc ? expr : value.ToString().Num2Calc(), 1, res.InstncResultExpr[i], false);

                            // By-count figures leave expr empty and supply figResultByCountExpr
                            // instead.
                            fig.SetMsrmntXProp(MsrmntXPropsEnum.ResultExpr, !string.IsNullOrEmpty(expr) ? expr : figResultByCountExpr, idxStr);
                            fig.SetMsrmntXProp(MsrmntXPropsEnum.LengthExpr, figLenExpr, idxStr);
                            fig.SetMsrmntXProp(MsrmntXPropsEnum.AreaExpr, figAreaExpr, idxStr);
                        }
                    }
                    else
                    {
                        // Overwritten on each counted figure, so slot 0 ends equal to the number
                        // of matching figures; slots 1 and 2 are filled by the fallback below.
                        res.InstncResult[0] = res.InstncCount;
                        res.InstncResultExpr[0] = res.InstncCount.ToString();
                    }
                }

            // A zero left or right value, whether from a missing side figure or a real zero, takes
            // the main value. Expressions are not copied, so a side slot may hold the main value
            // with an empty expression.
            for (int i = 1; i <= 2; i++)
            {
                if (res.InstncResult[i].IsZero()) res.InstncResult[i] = res.InstncResult[0];
                if (res.InstncLength[i].IsZero()) res.InstncLength[i] = res.InstncLength[0];
                if (res.InstncArea[i].IsZero()) res.InstncArea[i] = res.InstncArea[0];
            }

            // Runs after the fallback so that a by-count result replaces all three slots.
            CountAdjustment(res);

            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MIValue, MsrmntInstncFields.MIExpr, res.InstncResult[0], res.InstncResultExpr[0], miId);
            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MIValueL, MsrmntInstncFields.MILExpr, res.InstncResult[1], res.InstncResultExpr[1], miId);
            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MIValueR, MsrmntInstncFields.MIRExpr, res.InstncResult[2], res.InstncResultExpr[2], miId);
            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MICount, MsrmntInstncFields.NA, res.InstncCount, res.InstncCount.ToString(), miId);
            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MILength, MsrmntInstncFields.MILengthExpr, res.InstncLength[0], res.InstncLengthExpr[0], miId);
            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MILengthL, MsrmntInstncFields.MILengthLExpr, res.InstncLength[1], res.InstncLengthExpr[1], miId);
            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MILengthR, MsrmntInstncFields.MILengthRExpr, res.InstncLength[2], res.InstncLengthExpr[2], miId);
            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MIArea, MsrmntInstncFields.MIAreaExpr, res.InstncArea[0], res.InstncAreaExpr[0], miId);
            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MIAreaL, MsrmntInstncFields.MIAreaLExpr, res.InstncArea[1], res.InstncAreaExpr[1], miId);
            m_Msrmnt.SetInstanceValueV2(MsrmntInstncFields.MIAreaR, MsrmntInstncFields.MIAreaRExpr, res.InstncArea[2], res.InstncAreaExpr[2], miId);

            return res;
        }

        /// <summary>
        /// Chooses the length method by the instance job type. Geometric types use the analysed
        /// length, manual-input types use typed lengths, and counting types use block parameters.
        /// Any other type raises an exception.
        /// </summary>
        private void CalcLength(Msrmnt2dInstncCalcResV2 res, vdFigure mainFig, vdFigure fig, string figLenExpr, ref double value, ref string expr, ref string figResultByCountExpr)
        {
            switch ((lenMeasuremenstTypes)res.InstncJt)
            {
                case lenMeasuremenstTypes.lmtSelectPoints:
                case lenMeasuremenstTypes.lmtSelectObjects:
                case lenMeasuremenstTypes.lmtPolylineFromPoint:
                case lenMeasuremenstTypes.lmtSelectPointsAndExtraLength:
                case lenMeasuremenstTypes.lmtPolylineFromRectangle:
                    {
                        CalcFigureLength(mainFig, fig, figLenExpr, ref value, ref expr);
                        break;
                    }
                case lenMeasuremenstTypes.lmtSelectPointsAndManualLengthInput:
                case lenMeasuremenstTypes.lmtSelectObjectsAndManualLengthInput:
                    {
                        CalcUserInputLength(mainFig, ref value, ref expr);
                        break;
                    }
                case lenMeasuremenstTypes.coByMarking:
                case lenMeasuremenstTypes.coBySelectingObjectsVD:
                case lenMeasuremenstTypes.coByBlock:
                case lenMeasuremenstTypes.coByLocatingObjectsInImage:
                    {
                        CalcFigureByCount(res, mainFig, ref value, ref expr, ref figResultByCountExpr);
                        break;
                    }
                default:
                    { ilLIB.ThrowExceptionSNH(string.Format("Instance type not implmented (length) ({0})", res.InstncJt)); break; }
            }
        }

        /// <summary>
        /// For the horizontal (ds) types the value comes from the area expression; Volume then
        /// multiplies by Height, and every other type applies the slope factor instead. For the
        /// vertical (vds) types the length expression is multiplied by heights to give a wall area,
        /// and Volume multiplies that by Width. Counting types go to CalcFigureByCount, and unknown
        /// types throw.
        /// </summary>
        private void CalcAreaVolume(Msrmnt2dInstncCalcResV2 res, vdFigure mainFig, vdFigure fig, string figLenExpr, string figAreaExpr, ref double value, ref string expr, ref string figResultByCountExpr)
        {
            switch ((avMeasurementTypes)res.InstncJt)
            {
                case avMeasurementTypes.dsSelectPoints:
                case avMeasurementTypes.dsSelectObjectsVD:
                case avMeasurementTypes.dsPolylineFromPointVD:
                case avMeasurementTypes.dsPolylineFromRectangle:
                    {
                        expr = figAreaExpr;
                        value = Eval(expr);

                        if (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Volume) CalcFigureVolume("Height", mainFig, ref value, ref expr);
                        else CalcFigureSlope(res.InstncId, ref value, ref expr);

                        break;
                    }
                case avMeasurementTypes.vdsSelectPoints:
                case avMeasurementTypes.vdsSelectObjectsVD:
                case avMeasurementTypes.vdsPolylineFromPointVD:
                case avMeasurementTypes.vdsPolylineFromRectangle:
                    {
                        expr = figLenExpr;
                        CalcFigureVerticalArea(res, mainFig, fig, ref value, ref expr);
                        
                        if (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Volume) CalcFigureVolume("Width", mainFig, ref value, ref expr);

                        break;
                    }
                case avMeasurementTypes.coByMarking:
                case avMeasurementTypes.coBySelectingObjectsVD:
                case avMeasurementTypes.coByBlock:
                case avMeasurementTypes.coByLocatingObjectsInImage:
                    {
                        CalcFigureByCount(res, mainFig, ref value, ref expr, ref figResultByCountExpr);
                        break;
                    }
                default:
                    { ilLIB.ThrowExceptionSNH(string.Format("Instance type not implmented (area/volume) ({0})", res.InstncJt)); break; }
            }
        }

        /// <summary>
        /// Only block inserts produce a value; for any other figure value and expr stay at the
        /// caller's 0 and empty. The parameter name follows the measurement type: Length, Area, or
        /// Volume for anything else.
        /// </summary>
        private void CalcFigureByCount(Msrmnt2dInstncCalcResV2 res, vdFigure mainFig, ref double value, ref string expr, ref string figResultByCountExpr)
        {
            if (mainFig is vdInsert)
            {
                string paramName = (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Length) ? "Length" : (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Area) ? "Area" : "Volume";

                //All figs have the same FigData values so we can use a single value instead of summing up for every figs
                if (!res.InstncSameParam)
                {
                    // With "?" in the instance data, each insert supplies its own value from
                    // FigData and the expression is that number.
                    value = ilLIB.ReadToken(paramName, mainFig.FigXProp("FigData"), ";").s2d();
                    expr = value.d2s();
                }
                else
                {
                    // In the shared-value case value stays 0. The instance is marked so that
                    // CountAdjustment later sets the total to count times value.
                    res.InstncMeasureByCountingFigs = true;
                    // InstncCount has already been raised for this figure, so 1 means the first
                    // matching figure of the instance provides the shared value.
                    if (res.InstncCount == 1) res.InstncParamVal = GetFigVal(mainFig, paramName);
                    figResultByCountExpr = res.InstncParamVal.ToString().Func2Store();
                }
            }
        }

        /// <summary>
        /// An empty length expression gives 0. Otherwise the expression is evaluated, after extra
        /// per-vertex lengths from the main polyline's "ExtraLen" data have been worked in when
        /// both figures are polylines.
        /// </summary>
        private void CalcFigureLength(vdFigure mainFig, vdFigure fig, string figLenExpr, ref double value, ref string expr)
        {
            expr = figLenExpr;
            if (string.IsNullOrEmpty(expr))
            {
                expr = string.Empty;
                value = 0;
            }
            else
            {
                vdPolyline mpl = mainFig as vdPolyline;
                vdPolyline pl = fig as vdPolyline;

                //Adjust perimeter measurements for polylines (vertexes defined in 'ExtraLen' field of XProp 'FigData')
                if (mpl != null && pl != null)
                {
                    double[] extraLen = mpl.GetVertexesData("ExtraLen");
                    if (extraLen != null)
                    {
                        if (mpl.VertexList.Count == pl.VertexList.Count) //Vertex count should be equal
                        {
                            // Pairs each segment term with the extra length of its starting
                            // vertex. This relies on the terms containing no '+' of their own.
                            // Example: an open polyline with vertices 3, ExtraLen [0.5, 0, 1] and
                            // "(4+3)" becomes "(0.5+4)+(0+3+1)". The last vertex has no segment,
                            // so its extra length joins the last bracket.
                            figLenExpr = figLenExpr.Substring(1, figLenExpr.Length - 2);
                            string[] fle = figLenExpr.Split('+');
                            expr = string.Empty;
                            int len = Math.Min(fle.Length, extraLen.Length);
                            for (int i = 0; i < len; i++)
                                expr += (string.IsNullOrEmpty(expr) ? string.Empty : "+") + string.Format("({0}+{1})", extraLen[i], fle[i]);

                            if (mpl.Flag == VdConstPlineFlag.PlFlagOPEN) //not closed
                            {
                                expr = expr.Remove(expr.Length - 1, 1);
                                expr += string.Format("+{0})", extraLen[len]);
                            }

                            expr = "(" + expr + ")";
                        }
                        else  //There is no point to try to match vertexes - just add all extra lengths
                        {
                            // When vertex counts differ, for example with a side polyline, all
                            // extra lengths are added as one bracket: "(4+3)" with [0.5, 1]
                            // becomes "(4+3)+(0.5+1)".
                            string xpropExpr = "";
                            foreach (double el in extraLen)
                                xpropExpr += (string.IsNullOrEmpty(xpropExpr) ? string.Empty : "+") + string.Format("{0}", el);
                            expr = expr + "+(" + xpropExpr + ")";
                        }
                    }
                }

                value = Eval(expr);
            }
        }

        /// <summary>
        /// On entry expr is the slot's length expression; it is turned into length times height. If
        /// the figure has no Height value, per-vertex heights of the main polyline are used. When
        /// those are missing, or either figure is not a polyline, expr is emptied and value keeps
        /// the caller's 0.
        /// </summary>
        private void CalcFigureVerticalArea(Msrmnt2dInstncCalcResV2 res, vdFigure mainFig, vdFigure fig, ref double value, ref string expr)
        {
            if (string.IsNullOrEmpty(expr)) 
            {
                expr = string.Empty;
                value = 0;
            }
            else
            {
                double height = GetFigVal(mainFig, "Height");
                double[] auxHeights = null;

                if (height.IsZero())
                {
                    vdPolyline mpl = mainFig as vdPolyline;
                    vdPolyline pl = fig as vdPolyline;
                    if (mpl == null || pl == null) { expr = string.Empty; return; } //SNH

                    // Cases where heights are different - calculation should be parcial because there are rectangles as parts of area
                    auxHeights = mpl.GetVertexesData("Height");
                    if (auxHeights == null || auxHeights.Length == 0) { expr = string.Empty; return; }
                    // When segments cannot be matched to vertices, or the polyline is a rectangle,
                    // one average height is used: heights 2, 3 and 4 give 3.
                    if (mpl.VertexList.Count != pl.VertexList.Count || mpl.IsRect())
                    {
                        double avgH = 0;
                        foreach (double auxH in auxHeights) avgH += auxH;
                        avgH = avgH / auxHeights.Length;
                        height = avgH.Rnd(DecimalPlaces);
                    }
                }

                // Straight, round and rectangular figures multiply their whole length by a single
                // height.
                if (mainFig is vdLine || mainFig is vdCircle || mainFig is vdEllipse || mainFig is vdArc || 
                    (mainFig is vdPolyline && (mainFig as vdPolyline).IsRect()) || mainFig is VectorDraw.Professional.vdFigures.vdRect)
                    //For polylines calculations should be based on partial results - for every 'triangle'
                    expr = string.Format("ROUND({0}*{1};{2})", height, expr, DecimalPlaces);
                else
                {
                    // Other figures multiply each segment term separately. This allows a height
                    // that changes along the polyline.
                    expr = expr.Substring(1, expr.Length - 2);
                    string[] areaExpr = expr.Split('+');
                    expr = string.Empty;
                    for (int i = 0; i < areaExpr.Length; i++)
                    {
                        string expr1Area;
                        if (!height.IsZero()) expr1Area = string.Format("{0}*{1}", height, areaExpr[i]);
                        else
                        {
                            int heightIdx = i + 1;
                            // The segment's end vertex is the next one. For a closed polyline with
                            // 3 segments, i = 2 gives heightIdx 3, which equals 3 + 0 and wraps to
                            // vertex 0.
                            if (heightIdx == areaExpr.Length + ((mainFig as vdPolyline).Flag == VdConstPlineFlag.PlFlagOPEN ? 1 : 0)) heightIdx = 0;  // Polyline is opened and this is last part of dividing

                            // Equal end heights give a rectangle. Unequal heights give a
                            // trapezoid: heights 2 and 3 over a segment of 4 give "1/2*(2+3)*4" =
                            // 10.
                            if (auxHeights[i].IsEqual(auxHeights[heightIdx])) expr1Area = string.Format("{0}*{1}", auxHeights[i], areaExpr[i]);
                            else expr1Area = string.Format("1/2*({0}+{1})*{2}", auxHeights[i], auxHeights[heightIdx], areaExpr[i]);
                        }

                        expr1Area = string.Format("ROUND({0};{1})", expr1Area, DecimalPlaces);
                        expr += (string.IsNullOrEmpty(expr) ? string.Empty : "+") + expr1Area;
                    }
                }

                value = Eval(expr);
            }
        }

        /// <summary>
        /// Ignores the drawn geometry and sums the '/'-separated lengths typed into the figure's
        /// "Length" token, one per segment. A line takes 1 value and a polyline takes its vertex
        /// count, minus one when open; other figures take none. Example: an open polyline with 3
        /// vertices and "2.5/4/7" yields "(2.5+4)" and 6.5. The count is capped by the number of
        /// values given.
        /// </summary>
        private void CalcUserInputLength(vdFigure mainFig, ref double value, ref string expr)
        {
            value = 0;
            expr = string.Empty;

            string lenStr = ilLIB.ReadToken("Length", mainFig.GetXPropStr("FigData").Trim(), ";");
            int count = 0;
            if (mainFig is vdLine) count = 1;
            else if (mainFig is vdPolyline)
            {
                count = (mainFig as vdPolyline).VertexList.Count;
                if ((mainFig as vdPolyline).Flag == VdConstPlineFlag.PlFlagOPEN) count--;
            }

            string[] tks = lenStr.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (count > tks.Length) count = tks.Length;

            for (int i = 0; i < count; i++)
            {
                double v = tks[i].s2d();
                value += v;
                if (i > 0) expr += "+";
                expr += v.ToString();
            }

            if (expr != "") expr = "(" + expr + ")";
        }

        /// <summary>
        /// A zero or missing slope leaves value and expr untouched. Otherwise the area is divided
        /// by the cosine of the slope angle, which RADIANS takes in degrees, so an area of 10 at 60
        /// becomes 20.
        /// </summary>
        private void CalcFigureSlope(int instncId, ref double value, ref string expr)
        {
            string calcData = ilLIB.ReadToken("Slope", m_Msrmnt.MIData(instncId), ";");
            double slope = numericExt.GetSlope(calcData);
            if (!slope.IsZero())
            {
                expr = string.Format("ROUND(1/COS(RADIANS({0}))*({1});{2})", slope, expr, DecimalPlaces);
                value = Eval(expr);
            }
        }

        /// <summary>
        /// A missing parameter makes GetFigVal return 0, which turns the volume into 0.
        /// </summary>
        private void CalcFigureVolume(string paramName, vdFigure mainFig, ref double value, ref string expr)
        {
            double val = GetFigVal(mainFig, paramName);  
            expr = string.Format("({0}*({1}))", val, expr);
            value = Eval(expr);
        }

        /// <summary>
        /// For by-count instances, every slot's value is replaced by count times the shared value.
        /// The product is appended to the slot expression, with a negative value bracketed, so 3
        /// figures at -2 give "(3*(-2))" and -6.
        /// </summary>
        private void CountAdjustment(Msrmnt2dInstncCalcResV2 instncCalcRes)
        {
            if (instncCalcRes.InstncMeasureByCountingFigs)
            {
                string valExpr = instncCalcRes.InstncParamVal.d2s();
                if (instncCalcRes.InstncParamVal < 0) valExpr = "(" + valExpr + ")";
                string expr = string.Format("({0}*{1})", instncCalcRes.InstncCount, valExpr);
                for (int i = 0; i < ValuesCount; i++)
                {
                    instncCalcRes.InstncResult[i] = instncCalcRes.InstncCount * instncCalcRes.InstncParamVal;
                    instncCalcRes.InstncResultExpr[i] = AppendExpr(expr, 1, instncCalcRes.InstncResultExpr[i], false);
                }
            }
        }
        
        /// <summary>
        /// Reads a parameter from the figure's FigData. If the value is missing or is a '/' list of
        /// per-segment values, it falls back to the data of the instance numbered in FigMINo. An
        /// empty result or "?" counts as 0.
        /// </summary>
        private double GetFigVal(vdFigure fig, string ParamName)
        {
            string ParamVal = ilLIB.ReadToken(ParamName, fig.FigXProp("FigData"), ";");

            if (string.IsNullOrEmpty(ParamVal) || ParamVal.IndexOf('/') >= 0)
            {
                int MINo = (fig.FigXProp("FigMINo") as string).ToInt(0);
                if (MINo > 0) ParamVal = ilLIB.ReadToken(ParamName, m_Msrmnt.MIData(MINo), ";");
                else ParamVal = string.Empty;
            }
            if (string.IsNullOrEmpty(ParamVal) || ParamVal == "?") return 0;

            return ParamVal.s2d();
        }

        /// <summary>
        /// Slot 0 always holds the main figure. Left and right figures exist only in the
        /// user-defined variable line mode when auxiliary polylines are found; otherwise they stay
        /// null and CalcInstance skips those slots.
        /// </summary>
        private Msrmnt2dFigSet GetFigs(vdFigure mainFig)
        {
            var res = new Msrmnt2dFigSet(mainFig);

            if (m_Msrmnt.MSRMNTLineMode == LineMode.UserDefinedVariable)
            {
                var aux = AlcMultiline.GetAuxPolylines(m_Msrmnt.MSRMNTLinePosition, mainFig);
                if (aux != null)
                {
                    res.Figs[1] = new Msrmnt2dFig() { Fig = aux[0], FigType= Msrmnt2dFigType.ftLeft };
                    res.Figs[2] = new Msrmnt2dFig() { Fig = aux[1], FigType = Msrmnt2dFigType.ftRight };
                }
            }

            return res;
        }
        
        /// <summary>
        /// A coefficient of 1 changes nothing. Any other coefficient scales only the result totals,
        /// rounded again, so 10 with 1.1 becomes 11, and the expressions are rewritten to match.
        /// Lengths, areas and the count keep their unscaled values.
        /// </summary>
        private void ApplyCoef(Msrmnt2dCalcResV2 res)
        {
            double coef = m_Msrmnt.MSRMNTCoef;
            if (!coef.IsEqual(1))
                for (int i = 0; i < ValuesCount; i++)
                {
                    res.MsrmntResult[i] = numericExt.Rnd(res.MsrmntResult[i] * coef, DecimalPlaces);
                    res.MsrmntExpr[i] = m_Msrmnt.ApplyCoefToExpr(res.MsrmntExpr[i]);
                }
        }

        private double Eval(string expr)
        {
            string res = new EvaluateMeasurementExpr().Calculate(expr.Num2Calc(), m_Msrmnt.DecimalsNo);
            if (res == "NAN") return -1;
            return Convert.ToDouble(res);
        }

        /// <summary>
        /// For circles and ellipses each present side figure is replaced by an offset of the main
        /// curve, at the distance stored in the side figure's ALW property, so both sides follow
        /// the main shape exactly.
        /// </summary>
        private void AdjustFigs(Msrmnt2dFigSet fs)
        {
            if (fs.Figs[0].Fig is vdCircle || fs.Figs[0].Fig is vdEllipse)
                for (int i = 1; i <= 2; i++)
                    if ((fs.Figs[i] != null) && (fs.Figs[i].Fig != null))
                    {
                        double offset = fs.Figs[i].Fig.GetMsrmntXPropDouble(MsrmntXPropsEnum.ALW, null);
                        fs.Figs[i].Fig = ((fs.Figs[0].Fig as vdCurve).getOffsetCurve(offset)[0]);
                    }
        }
    }

    /// <summary>
    /// One slot of a figure set: the figure, its role and the analysis assigned during
    /// CalcInstance.
    /// </summary>
    public class Msrmnt2dFig
    {
        public vdFigure Fig { get; set; }
        public Msrmnt2dFigType FigType { get; set; }
        public FigureAnalysis FigAnal { get; set; }
    }

    /// <summary>
    /// Three slots indexed like the result arrays; left and right start empty until GetFigs fills
    /// them.
    /// </summary>
    public class Msrmnt2dFigSet
    {
        public Msrmnt2dFig[] Figs { get; set; }

        public Msrmnt2dFigSet(vdFigure mainFig)
        {
            Figs = new Msrmnt2dFig[] { new Msrmnt2dFig() { Fig = mainFig, FigType = Msrmnt2dFigType.ftMain }, null, null };
        }
    }
}
