/*
 * Msrmnt2d holds one 2D measurement as a dataset: a single measurement row plus child tables for
 * instances, WP links, per-instance WP values and figure analysis. Its typed properties and
 * per-instance getters read and write those rows. Calculation goes to MeasurementCalculation or
 * Msrmnt2dCalcV2 depending on UseCalcV1, while the totals are summed here using each instance's
 * MISign. On save, BeforeSave prunes unused instances and aggregates totals,
 * UpdateMeasurementChildren evaluates each WP function per instance into the instance-WP table,
 * and UpdateDBdata pushes the row into the project tables and moves WBS quantities from the old
 * rows to freshly loaded ones. The class also builds 3D faces from the layer's polylines and
 * writes totals, instances and figure calculations to a spreadsheet.
 */
using Activatar;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using HostServices;
using Extensions;
using ILStandardLIB;
using ILVSLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using bririzoLib;
using bririzoLibrary;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using bririzoMsrmntsBaseUI;
using bririzoProject;
using BririzoAppServices = bririzoLib.bririzoServices.BririzoAppServices;

namespace alsaNex
{
    public class Msrmnt2d : MsrmntBase, IMsrmnt2d
    {
        /// <summary>
        /// Built on the first read of InstanceValues. It maps each per-instance result code that WP
        /// formulas can use to the instance column holding it. V, VL and VR are not keys, so
        /// GetInstanceValue returns 0 for them and GetInstanceValues derives them separately.
        /// </summary>
        private static Dictionary<Msrmnt2dRes, MsrmntInstncFields> m_InstanceValues = null;
        public static Dictionary<Msrmnt2dRes, MsrmntInstncFields> InstanceValues
        {
            get
            {
                if (m_InstanceValues == null)
                {
                    m_InstanceValues = new Dictionary<Msrmnt2dRes, MsrmntInstncFields>();
                    m_InstanceValues.Add(Msrmnt2dRes.R, MsrmntInstncFields.MIValue);
                    m_InstanceValues.Add(Msrmnt2dRes.RL, MsrmntInstncFields.MIValueL);
                    m_InstanceValues.Add(Msrmnt2dRes.RR, MsrmntInstncFields.MIValueR);
                    m_InstanceValues.Add(Msrmnt2dRes.C, MsrmntInstncFields.MICount);
                    m_InstanceValues.Add(Msrmnt2dRes.L, MsrmntInstncFields.MILength);
                    m_InstanceValues.Add(Msrmnt2dRes.LL, MsrmntInstncFields.MILengthL);
                    m_InstanceValues.Add(Msrmnt2dRes.LR, MsrmntInstncFields.MILengthR);
                    m_InstanceValues.Add(Msrmnt2dRes.A, MsrmntInstncFields.MIArea);
                    m_InstanceValues.Add(Msrmnt2dRes.AL, MsrmntInstncFields.MIAreaL);
                    m_InstanceValues.Add(Msrmnt2dRes.AR, MsrmntInstncFields.MIAreaR);
                }
                return m_InstanceValues;
            }
        }

        /// <summary>
        /// Selects the path in Calculate: true runs MeasurementCalculation and returns null, false
        /// runs Msrmnt2dCalcV2 and returns its CalcRes.
        /// </summary>
        public bool UseCalcV1 { get; set; }

        public override MsrmntClassType MsrmntClassType
        {
            get { return MsrmntClassType.Msrmnt2d; }
        }

        public override DataTable TblMsrmnt
        {
            // Returns null when the dataset has no Measurements table; MsrmntRow and IsValid both
            // read this table.
            get { return MsrmntDataset.Tables[DataItem.Measurements.ToString()]; }
        }

        public override DataRow MsrmntRow
        {
            // Every typed property below reads and writes this row, so the dataset must hold
            // exactly one measurement row. Otherwise ilLIB.ThrowExceptionSNH is called, with the
            // actual row count in the message.
            get
            {
                if (TblMsrmnt == null)
                    ilLIB.ThrowExceptionSNH("Measurement table not found");
                else if (TblMsrmnt.Rows.Count != 1)
                    ilLIB.ThrowExceptionSNH(string.Format("Measurement not found ({0})", TblMsrmnt.Rows.Count));
                return TblMsrmnt.Rows[0];
            }
        }

        /// <summary>
        /// Loads each listed measurement twice and writes it to two sheets. The first copy is
        /// calculated on the V1 path and written to sheet 1 without figure detail; the second uses
        /// V2 and goes to sheet 2 with its calculation result. Calculate runs without notification,
        /// document save, labelling or dataset save. Each sheet keeps its own row counter, passed
        /// by ref, so successive StoreToXls calls append below each other.
        /// </summary>
        public static void Test(XlsFile xls, IProjectDomainExt proj, List<Guid> msrmnts, vdDocument doc)
        {
            int row = 1;
            int row2 = 1;
            foreach (Guid guid in msrmnts)
            {
                var m1 = MsrmntBase.LoadMeasurement(Guid.Empty, proj, guid, MsrmntClassType.Msrmnt2d, doc, null, null) as Msrmnt2d;
                m1.UseCalcV1 = true;
                m1.Calculate(false, false, true, false);
                m1.StoreToXls(xls, 1, null, ref row);

                // The separate load gives this pass its own Msrmnt2d with UseCalcV1 left false, so
                // its Calculate returns the V2 result object that StoreToXls needs for figure
                // rows.
                var m2 = MsrmntBase.LoadMeasurement(Guid.Empty, proj, guid, MsrmntClassType.Msrmnt2d, doc, null, null) as Msrmnt2d;
                m2.StoreToXls(xls, 2, m2.Calculate(false, false, true, false) as Msrmnt2dCalcResV2, ref row2);
            }
        }

        /// <summary>
        /// Builds a semicolon-separated token string keyed by WPGID, with each WP's function
        /// converted by ilLIB.Func2Calc. Rows marked Deleted are skipped because their current
        /// values cannot be read.
        /// </summary>
        public string GetMeasurementWPs()
        {
            string res = "";
            foreach (DataRow dr in this.TblMeasurementWPs.Rows)
                if (dr.RowState != DataRowState.Deleted)
                    res = ilLIB.WriteToken(dr["WPGID"].ToString(), res, ilLIB.Func2Calc(dr["Func"].ToString()), ";");

            return res;
        }

        /// <summary>
        /// Returns every InstanceValues key followed by ';', after a leading ';', so the string
        /// starts and ends with a semicolon and contains entries such as ';R;' and ';AL;'.
        /// </summary>
        public static string GetInstanceResParams()
        {
            string res = ";";
            foreach (KeyValuePair<Msrmnt2dRes, MsrmntInstncFields> pair in InstanceValues)
                res += pair.Key.ToString() + ";";
            return res;
        }

        /// <summary>
        /// A project-level token named by the library row's MPNo overrides the library default
        /// MPValue. The project value goes through ilLIB.Num2View before parsing; the library value
        /// is parsed as stored.
        /// </summary>
        public static double GetParamValue(DataRow libParam, string projectParams)
        {
            string s;
            if (ilLIB.TokenExists(libParam["MPNo"].ToString(), projectParams))
                s = ilLIB.Num2View(ilLIB.ReadToken(libParam["MPNo"].ToString(), projectParams));
            else
                s = libParam["MPValue"].ToString();
            return s.ToDoubleV2();
        }

        /// <summary>
        /// Returns an empty string for a null figure and for every case without data, and null only
        /// when the figure's layer is not a measurement layer, so the two outcomes differ. A
        /// FigData extended property short-circuits the lookup. Otherwise the measurement is loaded
        /// by the layer's measurement GID and the data of the instance named by FigMINo is
        /// returned, or only its Height token when returnValue is set.
        /// </summary>
        public static string GetFigureData(Guid operationId, IProjectDomainExt proj, vdFigure fig, bool returnValue)
        {
            if (fig == null)
                return "";
            if (!fig.Layer.IsMeasurementLayer())
                return null;

            string data = fig.GetXPropStr("FigData");
            if (data != "")
                return data;

            Msrmnt2d msrmnt = MsrmntBase.LoadMeasurement(operationId, proj, new Guid(fig.Layer.MeasurementGID()), MsrmntClassType.Msrmnt2d, fig.Document, null, null) as Msrmnt2d;
            if (msrmnt == null)
                return "";

            // The layer is attached before the type checks and instance reads, tying the loaded
            // measurement to this figure's layer.
            msrmnt.MSRMNTLayer = fig.Layer;
            // Count and Length measurements, and figures other than vdPolyline, yield no figure
            // data.
            if ((msrmnt.MSRMNTType == (Int32)Msrmnt2dType.Count) || (msrmnt.MSRMNTType == (Int32)Msrmnt2dType.Length))
                return "";
            if (!(fig is vdPolyline))
                return "";

            try
            {
                // A missing or non-numeric FigMINo becomes 0; the instance lookup then goes
                // through MeasurementInstanceRow, and any exception it raises is swallowed below.
                int instanceNo = ilLIB.ToInt(fig.GetXPropStr("FigMINo"), 0);
                data = msrmnt.MIData(instanceNo);
                // For Volume measurements, instances created by dsSelectPoints, dsSelectObjectsVD
                // or dsPolylineFromPointVD return empty, as do instances whose data already has a
                // non-empty Height token. A non-empty Height result under returnValue can
                // therefore only come from other types.
                if (msrmnt.MSRMNTType == (Int32)Msrmnt2dType.Volume)
                {
                    int jobType = msrmnt.MIJobType(instanceNo);
                    if ((jobType == (int)avMeasurementTypes.dsSelectPoints) || (jobType == (int)avMeasurementTypes.dsSelectObjectsVD) || (jobType == (int)avMeasurementTypes.dsPolylineFromPointVD))
                        return "";
                    if (StringExtensions.ReadToken(data, "Height", ";") != "")
                        return "";
                }
                if (returnValue)
                    data = StringExtensions.ReadToken(data, "Height", ";");
            }
            catch
            {
            }
            // Reached after the try block or after a swallowed exception. In the second case data
            // holds its last value: empty if MIData failed, or the full instance data if a later
            // step failed.
            return data;
        }

        public int CurInstanceNo { get; set; }
        public Guid MsrmntGID4Save { get; set; }

        /// <summary>
        /// Multiplier that ApplyCoefToExpr applies to the L and R expressions, and that WP formulas
        /// see as the MFactor variable; InitNewMsrmnt sets it to 1 for drawing-based types.
        /// </summary>
        public double MSRMNTCoef
        {
            get { return MsrmntRow["MSRMNTCoef"].ToString().ToDoubleV2(); }
            set { MsrmntRow["MSRMNTCoef"] = value; }
        }

        /// <summary>
        /// Value of a Composite measurement: UpdateNonMeasurementInstance copies it into
        /// MSRMNTValue and into instance 1 before save.
        /// </summary>
        public double MSRMNTNonDrngValue
        {
            get { return MsrmntRow["MSRMNTNonDrngValue"].ToString().ToDoubleV2(); }
            set { MsrmntRow["MSRMNTNonDrngValue"] = value; }
        }

        /// <summary>
        /// Parameter definition string handed to CustomMeasurementTable when LoadMeasurementParams
        /// builds the parameter table.
        /// </summary>
        public string MSRMNTParamsDef
        {
            get { return MsrmntRow["MSRMNTParamsDef"].ToString(); }
            set { MsrmntRow["MSRMNTParamsDef"] = value; }
        }

        /// <summary>
        /// Holds the string form of a Guid. Any value that ilLIB.IsGuid rejects is replaced by
        /// Guid.Empty's string, which AddWP compares against to decide whether a custom measurement
        /// supplies the WP function.
        /// </summary>
        public string MSRMNTCustomMeasurementGID
        {
            get { return MsrmntRow["MSRMNTCustomMeasurementGID"].ToString(); }
            set { MsrmntRow["MSRMNTCustomMeasurementGID"] = ilLIB.IsGuid(value) ? value : Guid.Empty.ToString(); }
        }

        /// <summary>
        /// InitNewMsrmnt sets this to 0.
        /// </summary>
        public int MSRMNTAnalysisInTriangles
        {
            get { return MsrmntRow["MSRMNTAnalysisInTriangles"].ToString().ToIntegerV2(); }
            set { MsrmntRow["MSRMNTAnalysisInTriangles"] = value; }
        }

        /// <summary>
        /// MSRMNTCount through MSRMNTAreaR are overwritten on each non-Composite save by
        /// UpdataMeasurementAuxRes with signed sums over the instances.
        /// </summary>
        public override double MSRMNTCount
        {
            get { return MsrmntRow["MSRMNTCount"].ToString().ToDoubleV2(); }
            set { MsrmntRow["MSRMNTCount"] = value; }
        }

        public override double MSRMNTLength
        {
            get { return MsrmntRow["MSRMNTLength"].ToString().ToDoubleV2(); }
            set { MsrmntRow["MSRMNTLength"] = value; }
        }

        public override double MSRMNTArea
        {
            get { return MsrmntRow["MSRMNTArea"].ToString().ToDoubleV2(); }
            set { MsrmntRow["MSRMNTArea"] = value; }
        }

        /// <summary>
        /// The L and R variants address their columns through MsrmntFields member names, so those
        /// enum names must match the column names exactly.
        /// </summary>
        public override double MSRMNTLengthL
        {
            get { return MsrmntRow[MsrmntFields.MSRMNTLengthL.ToString()].ToString().ToDoubleV2(); }
            set { MsrmntRow[MsrmntFields.MSRMNTLengthL.ToString()] = value; }
        }

        public override double MSRMNTAreaL
        {
            get { return MsrmntRow[MsrmntFields.MSRMNTAreaL.ToString()].ToString().ToDoubleV2(); }
            set { MsrmntRow[MsrmntFields.MSRMNTAreaL.ToString()] = value; }
        }

        public override double MSRMNTValueL
        {
            get { return MsrmntRow[MsrmntFields.MSRMNTValueL.ToString()].ToString().ToDoubleV2(); }
            set { MsrmntRow[MsrmntFields.MSRMNTValueL.ToString()] = value; }
        }

        public override double MSRMNTLengthR
        {
            get { return MsrmntRow[MsrmntFields.MSRMNTLengthR.ToString()].ToString().ToDoubleV2(); }
            set { MsrmntRow[MsrmntFields.MSRMNTLengthR.ToString()] = value; }
        }

        public override double MSRMNTAreaR
        {
            get { return MsrmntRow[MsrmntFields.MSRMNTAreaR.ToString()].ToString().ToDoubleV2(); }
            set { MsrmntRow[MsrmntFields.MSRMNTAreaR.ToString()] = value; }
        }

        public override double MSRMNTValueR
        {
            get { return MsrmntRow[MsrmntFields.MSRMNTValueR.ToString()].ToString().ToDoubleV2(); }
            set { MsrmntRow[MsrmntFields.MSRMNTValueR.ToString()] = value; }
        }

        /// <summary>
        /// The setter routes through SetExpr, which stores the expression in storage form or, above
        /// 4000 characters, the current MSRMNTValue instead.
        /// </summary>
        public string MSRMNTExpr
        {
            get { return MsrmntRow[MsrmntFields.MSRMNTExpr.ToString()].ToString(); }
            set { SetExpr(MsrmntFields.MSRMNTExpr, value); }
        }

        /// <summary>
        /// Returns empty when no category is set, or when the category GID does not match exactly
        /// one row of Proj.Categories.
        /// </summary>
        public override string MeasurementCategDescr
        {
            get
            {
                if (MsrmntRow["MSRMNTMCGID"] == DBNull.Value)
                    return "";
                DataRow[] rows = Proj.Categories.Select(string.Format("MCGID = '{0}'", MsrmntRow["MSRMNTMCGID"].ToString()));
                return (rows.Length == 1) ? rows[0]["MCDescr"].ToString() : "";
            }
        }

        #region Instance Values

        /// <summary>
        /// True only while the dataset holds exactly one measurement row that is neither deleted
        /// nor detached.
        /// </summary>
        public bool IsValid
        {
            get { return (this.TblMsrmnt.Rows.Count == 1) && (this.MsrmntRowState != DataRowState.Deleted) && (this.MsrmntRowState != DataRowState.Detached); }
        }

        /// <summary>
        /// Joins one expression column from every live instance into a single signed expression.
        /// MISign 1 prefixes '+', any other sign prefixes '-', and rows whose column is DBNull are
        /// left out. For expressions '2*3' (sign 1) and '4' (sign -1) the loop builds '+(2*3)-(4)',
        /// and the leading '+' is then dropped to give '(2*3)-(4)'. The result is empty when no row
        /// contributes. Every contributing row must hold an integer string in MISign, or
        /// Convert.ToInt32 throws.
        /// </summary>
        private string MsrmntValExpr(MsrmntInstncFields fld)
        {
            string res = string.Empty;
            foreach (DataRow dr in this.TblMeasurementInstances.Rows)
            {
                if (dr.RowState == DataRowState.Deleted)
                    continue;
                if (dr[fld.ToString()] == DBNull.Value)
                    continue;
                string op = (Convert.ToInt32(dr[MsrmntInstncFields.MISign.ToString()].ToString()) == 1) ? "+" : "-";
                res += op + "(" + dr[fld.ToString()].ToString() + ")";
            }

            if (!string.IsNullOrEmpty(res) && (res[0] == '+'))
                res = res.Remove(0, 1);

            // Only the L and R expression totals get the coefficient applied; the other columns
            // are returned as summed.
            if ((fld == MsrmntInstncFields.MILExpr) || (fld == MsrmntInstncFields.MIRExpr))
                res = ApplyCoefToExpr(res);

            return res;
        }

        /// <summary>
        /// Returns the expression unchanged when the coefficient is 1 or the expression is empty.
        /// Otherwise a non-numeric expression is parenthesised so the product covers all of it, and
        /// the coefficient is prefixed in calc number form. With coefficient 2, 'a+b' becomes the
        /// coefficient followed by '*(a+b)'. With 1.5 the same product is also wrapped as
        /// ROUND(product;DecimalsNo).
        /// </summary>
        public string ApplyCoefToExpr(string expr)
        {
            if (!MSRMNTCoef.IsEqual(1d) && !string.IsNullOrEmpty(expr))
            {
                double dbl;
                if (!double.TryParse(expr, out dbl))
                    expr = "(" + expr + ")";
                expr = ilLIB.Num2Calc(MSRMNTCoef.ToString()) + "*" + expr;
                // MSRMNTCoef % 1.0 isolates the fractional part: 2.0 gives 0 and skips rounding,
                // 1.5 gives 0.5 and rounds. Taking the magnitude makes negative coefficients
                // behave the same way.
                if (Math.Abs(MSRMNTCoef % 1.0) >= Double.Epsilon)
                    expr = string.Format("ROUND({0};{1})", expr, DecimalsNo);
            }
            return expr;
        }

        /// <summary>
        /// Expressions longer than 4000 characters are not stored. The numeric MSRMNTValue in calc
        /// form takes their place, so the column then holds a plain number.
        /// </summary>
        private void SetExpr(MsrmntFields fld, string value)
        {
            if (value.Length <= 4000)
                MsrmntRow[fld.ToString()] = ilLIB.Func2Store(value);
            else
                MsrmntRow[fld.ToString()] = ilLIB.Num2Calc(MSRMNTValue.ToString());
        }

        public DataTable TblMeasurementInstances
        {
            get { return MsrmntDataset.Tables[DataItem.MeasurementInstances.ToString()]; }
        }

        /// <summary>
        /// Unlike the other child-table properties, a missing WP table is reported through
        /// ilLIB.ThrowExceptionSNH instead of returning null.
        /// </summary>
        public DataTable TblMeasurementWPs
        {
            get
            {
                DataTable dt = MsrmntDataset.Tables[DataItem.MeasurementWPs.ToString()];
                if (dt == null)
                    ilLIB.ThrowExceptionSNH("Measurement WPs not found");
                return dt;
            }
        }

        /// <summary>
        /// Returns the smallest MIId among live instance rows, or 0 when there are none; ids 3, 1
        /// and 5 give 1. Because 0 also means 'not yet set', an id that converts to 0 is treated as
        /// unset and replaced by the next row's id.
        /// </summary>
        private int GetFirstInstance()
        {
            int res = 0;
            foreach (DataRow dr in TblMeasurementInstances.Rows)
            {
                if (dr.RowState == DataRowState.Deleted)
                    continue;
                int miNo = ilLIB.o2i(dr[MsrmntInstncFields.MIId.ToString()], 0);
                if (res == 0)
                    res = miNo;
                else
                    res = Math.Min(res, miNo);
            }
            return res;
        }

        /// <summary>
        /// Builds the parameter table for the custom measurement definition and fills its Value
        /// column from a token string. A given prms string is used as is. Otherwise the parameters
        /// of instance instId are read, except for Count measurements, which always read their
        /// first instance. Returns null when there is neither a positive instance id nor an
        /// explicit string.
        /// </summary>
        public DataTable LoadMeasurementParams(int instId, string prms)
        {
            if ((instId <= 0) && (prms == null))
                return null;

            DataTable dt = BririzoAppServices.Lib.CustomMeasurementTable(MSRMNTCustomMeasurementGID, "MSRMNTParams", MSRMNTParamsDef);

            string measurementParams = prms;
            if (measurementParams == null)
            {
                if (MSRMNTType == (Int32)Msrmnt2dType.Count)
                    instId = GetFirstInstance();
                measurementParams = MIParams(instId);
            }
            // Stored parameter strings are in calc number form, so Num2View converts them for
            // display before copying. Tokens that are missing or empty keep the table's default
            // Value.
            measurementParams = ilLIB.Num2View(measurementParams);
            foreach (DataRow drPrm in dt.Rows)
            {
                string val = ilLIB.ReadToken(drPrm["Code"].ToString(), measurementParams);
                if (val != "")
                    drPrm["Value"] = val;
            }
            return dt;
        }

        /// <summary>
        /// Inverse of LoadMeasurementParams: writes each Code/Value row as a token and converts the
        /// result to calc number form for storage. A null table gives an empty string.
        /// </summary>
        public string PrepareMeasurementParams(DataTable dt)
        {
            if (dt == null)
                return "";
            string s = "";
            foreach (DataRow dr in dt.Rows)
                s = ilLIB.WriteToken(dr["Code"].ToString(), s, dr["Value"].ToString());
            return ilLIB.Num2Calc(s);
        }

        /// <summary>
        /// Sums the drawing-adjusted lengths of non-deleted vdDimension figures on the layer whose
        /// ParamFig equals pname and miNo joined by '_', compared case-insensitively. Parameter 'H'
        /// of instance 2 matches ParamFig 'H_2' or 'h_2'. Returns 0 when no dimension matches.
        /// </summary>
        public double GetInstanceParamValue(vdLayer lr, String pname, int miNo)
        {
            double res = 0;
            vdEntities ents = lr.GetReferenceObjects();
            string paramFigPart = string.Format("{0}_{1}", pname, miNo);
            foreach (vdFigure fig in ents)
            {
                string data = fig.GetXPropStr("ParamFig");
                if (fig.Deleted || !(fig is vdDimension) || !string.Equals(data, paramFigPart, StringComparison.OrdinalIgnoreCase))
                    continue;
                res += lr.Document.AdjustMeasurement(((vdDimension)fig).DimLength, this.Proj);
            }
            return res;
        }

        /// <summary>
        /// Writes or replaces one name token in the instance's MIParams, in calc number form. An
        /// empty name is ignored; a missing instance is reported by MeasurementInstanceRow.
        /// </summary>
        public void UpdateParameterValue(string name, double value, int miNo)
        {
            if (name == "")
                return;
            DataRow drInstance = MeasurementInstanceRow(miNo);
            string prms = drInstance[MsrmntInstncFields.MIParams.ToString()].ToString();
            drInstance[MsrmntInstncFields.MIParams.ToString()] = ilLIB.WriteToken(name, prms, ilLIB.Num2Calc(value.ToString()));
        }

        /// <summary>
        /// Adds and returns a new instance row with the caller's id. MeasurementInstanceRow needs
        /// exactly one row per MIId, so ids must be unique among live rows.
        /// </summary>
        public DataRow NewMeasurementInstance(int id, int jobType, int sign, string data, string prms, string descr)
        {
            DataRow dr = this.TblMeasurementInstances.NewRow();
            dr["MIProjGID"] = MSRMNTProjGID;
            dr["MIMeasurementGID"] = MSRMNTGID;
            dr[MsrmntInstncFields.MIId.ToString()] = id;
            dr["MIJobType"] = jobType;
            dr["MISign"] = sign;
            dr["MIData"] = data;
            dr["MIParams"] = prms;
            dr["MIDescr"] = descr;
            this.TblMeasurementInstances.Rows.Add(dr);
            return dr;
        }

        /// <summary>
        /// Stores value for instances with MISign 1 and its magnitude for all others, because
        /// GetResult and MsrmntValExpr apply the sign when summing; storing -5 on a minus instance
        /// would otherwise sum as +5. When expr is given, up to 4000 characters go into MIExpr in
        /// storage form. Longer text is replaced by the row's MIValue column, whichever fld was
        /// written.
        /// </summary>
        public void SetInstanceValue(MsrmntInstncFields fld, decimal value, string expr, int miNo)
        {
            DataRow dr = MeasurementInstanceRow(miNo);
            if (MISign(miNo) == 1)
                dr[fld.ToString()] = value;
            else
                dr[fld.ToString()] = Math.Abs(value);

            if (expr != null)
            {
                if (expr.Length <= 4000)
                    dr[MsrmntInstncFields.MIExpr.ToString()] = ilLIB.Func2Store(expr);
                else
                    dr[MsrmntInstncFields.MIExpr.ToString()] = ilLIB.Num2Calc(dr[MsrmntInstncFields.MIValue.ToString()].ToString());
            }
        }

        /// <summary>
        /// Writes a measurement-level value, and its expression only when an expression column is
        /// named and expr is non-empty; otherwise the previous expression stays. Expressions over
        /// 4000 characters are replaced by the value itself in calc number form.
        /// </summary>
        public void SetMsrmntValueV2(MsrmntFields valueFld, MsrmntFields exprFld, double value, string expr)
        {
            this.MsrmntRow[valueFld.ToString()] = value;

            if ((exprFld != MsrmntFields.NA) && !string.IsNullOrEmpty(expr))
            {
                if (expr.Length <= 4000)
                    this.MsrmntRow[exprFld.ToString()] = ilLIB.Func2Store(expr);
                else
                    this.MsrmntRow[exprFld.ToString()] = ilLIB.Num2Calc(value.ToString());
            }
        }

        /// <summary>
        /// Instance-level twin of SetMsrmntValueV2. Minus instances store the magnitude, and an
        /// expression is written only for a named column with non-empty text, falling back to the
        /// number above 4000 characters.
        /// </summary>
        public void SetInstanceValueV2(MsrmntInstncFields valueFld, MsrmntInstncFields exprFld, double value, string expr, int miNo)
        {
            DataRow drInstnc = this.MeasurementInstanceRow(miNo);
            if (this.MISign(miNo) == 1)
                drInstnc[valueFld.ToString()] = value;
            else
                drInstnc[valueFld.ToString()] = Math.Abs(value);

            if ((exprFld != MsrmntInstncFields.NA) && !string.IsNullOrEmpty(expr))
            {
                if (expr.Length <= 4000)
                    drInstnc[exprFld.ToString()] = ilLIB.Func2Store(expr);
                else
                    drInstnc[exprFld.ToString()] = ilLIB.Num2Calc(value.ToString());
            }
        }

        /// <summary>
        /// Highest MIId in the table, reading deleted rows through their Original version because
        /// the current version of a deleted row throws on access. The result is therefore at least
        /// any id whose row is pending deletion.
        /// </summary>
        public int MsrmntMaxInstncNo
        {
            get
            {
                int maxId = 0;
                foreach (DataRow dr in this.TblMeasurementInstances.Rows)
                    maxId = Math.Max(maxId, ilLIB.o2i(dr.RowState == DataRowState.Deleted ? dr[MsrmntInstncFields.MIId.ToString(), DataRowVersion.Original] : dr[MsrmntInstncFields.MIId.ToString()], 0));

                return maxId;
            }
        }

        /// <summary>
        /// DataTable.Select returns only non-deleted rows, so an id whose row was deleted counts as
        /// missing. Anything other than exactly one match gives null when returnNull is set and is
        /// otherwise reported through ilLIB.ThrowExceptionSNH; a duplicate id is handled like a
        /// missing one.
        /// </summary>
        public DataRow MeasurementInstanceRow(int MINo, bool returnNull = false)
        {
            DataRow[] drs = TblMeasurementInstances.Select(string.Format("MIId = {0}", MINo));
            if (drs.Length != 1)
            {
                if (returnNull)
                    return null;
                ilLIB.ThrowExceptionSNH("Measurement instance not found");
            }

            return drs[0];
        }

        public DataTable TblMeasurementInstancesWPs
        {
            get { return MsrmntDataset.Tables[DataItem.MeasurementInstancesWPs.ToString()]; }
        }

        /// <summary>
        /// Each MI accessor runs its own Select through MeasurementInstanceRow, so all of them fail
        /// the same way for a missing id. The numeric ones parse the column's string form, which is
        /// empty for DBNull.
        /// </summary>
        public string MIDescr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIDescr.ToString()].ToString();
        }

        public int MIJobType(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIJobType.ToString()].ToString().ToIntegerV2();
        }

        public int MISign(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MISign.ToString()].ToString().ToIntegerV2();
        }

        public string MIData(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIData.ToString()].ToString();
        }

        public string MIParams(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIParams.ToString()].ToString();
        }

        public string MIExpr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIExpr.ToString()].ToString();
        }

        public double MIValue(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIValue.ToString()].ToString().ToDoubleV2();
        }

        public double MIValueL(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIValueL.ToString()].ToString().ToDoubleV2();
        }

        public double MIValueR(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIValueR.ToString()].ToString().ToDoubleV2();
        }

        public double MICount(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MICount.ToString()].ToString().ToDoubleV2();
        }

        public double MILength(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MILength.ToString()].ToString().ToDoubleV2();
        }

        public double MIArea(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIArea.ToString()].ToString().ToDoubleV2();
        }

        public double MILengthL(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MILengthL.ToString()].ToString().ToDoubleV2();
        }

        public double MILengthR(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MILengthR.ToString()].ToString().ToDoubleV2();
        }

        public double MIAreaL(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIAreaL.ToString()].ToString().ToDoubleV2();
        }

        public double MIAreaR(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIAreaR.ToString()].ToString().ToDoubleV2();
        }


        public string MILExpr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MILExpr.ToString()].ToString();
        }

        public string MIRExpr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIRExpr.ToString()].ToString();
        }

        public string MILengthExpr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MILengthExpr.ToString()].ToString();
        }

        public string MILengthLExpr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MILengthLExpr.ToString()].ToString();
        }

        public string MILengthRExpr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MILengthRExpr.ToString()].ToString();
        }

        public string MIAreaExpr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIAreaExpr.ToString()].ToString();
        }

        public string MIAreaLExpr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIAreaLExpr.ToString()].ToString();
        }

        public string MIAreaRExpr(int MINo)
        {
            return MeasurementInstanceRow(MINo)[MsrmntInstncFields.MIAreaRExpr.ToString()].ToString();
        }

        #endregion Instance Values

        public DataTable TblMeasurementFigureAnalysis
        {
            get { return this.MsrmntDataset.Tables[DataItem.MeasurementFigureAnalysis.ToString()]; }
        }

        /// <summary>
        /// Resolved from Msrmnts2dIntfc on every access rather than stored.
        /// </summary>
        private IMsrmnts2dTree m_Msrmnts2dTree { get { return Msrmnts2dIntfc.Msrmnts2dTree(this.Proj); } }

        #region Constructor

        public Msrmnt2d(Guid operationId, IProjectDomainExt proj, MsrmntCallbackFunc msrmntCallBack)
            : base(operationId, proj, msrmntCallBack)
        {
        }

        #endregion Constructor

        #region MSRMNT WPS

        /// <summary>
        /// Adds a link row from this measurement to a WP; a blank or empty-Guid WPGID is ignored.
        /// An explicit func wins. Otherwise a custom measurement with exactly one MSRMNTFuncs row
        /// supplies its Func, converted to calc form unless fromView. A plain measurement of a type
        /// above Composite gets 'MFactor*R' when useCoef is set and the global UseMFactor setting
        /// is 1. Otherwise the function stays empty, which GetMSRMNTWPValue treats as the signed
        /// instance result.
        /// </summary>
        public void AddWP(string WPGID, bool useCoef, bool fromView, string func = "")
        {
            if ((WPGID.Trim() == "") || (WPGID == Guid.Empty.ToString()))
                return;

            DataRow dr = this.TblMeasurementWPs.NewRow();
            dr["WPGID"] = WPGID;
            dr["MSRMNTGID"] = this.MSRMNTGID;
            // ProjGID is optional in this table's schema, so it is filled only when the column
            // exists.
            if (this.TblMeasurementWPs.Columns["ProjGID"] != null)
                dr["ProjGID"] = this.Proj.ProjGID.ToString();
            string function = func;
            if (string.IsNullOrEmpty(function))
            {
                if (this.MSRMNTCustomMeasurementGID != Guid.Empty.ToString())
                {
                    DataTable dt = BririzoAppServices.Lib.CustomMeasurementTable(this.MSRMNTCustomMeasurementGID.ToString(), "MSRMNTFuncs", "");
                    if (dt.Rows.Count == 1)
                    {
                        function = dt.Rows[0]["Func"].ToString();
                        if (!fromView)
                            function = ilLIB.Func2Calc(function);
                    }
                }
                else
                    if ((this.MSRMNTType > (int)Msrmnt2dType.Composite) &&  useCoef && (ilAppSettingsGlobal.AppSettingsGlobal.UseMFactor == 1)) 
                        function = string.Format("{0}*R",Msrmnt2d.MsrmntFactor);
            }
            // ConvertToWPUnit is 1 for every link added here, so UpdateMeasurementChildren
            // converts instance values to the WP's unit for these links.
            dr["Func"] = function;
            dr["ConvertToWPUnit"] = 1;
            this.TblMeasurementWPs.Rows.Add(dr);
        }

        #endregion MSRMNT WPS

        #region Calculation Functions

        /// <summary>
        /// Signed total of one instance column: each live, non-null value is multiplied by its
        /// MISign. Lengths 10 (sign 1) and 4 (sign -1) give 6.
        /// </summary>
        private double GetResult(MsrmntInstncFields fld)
        {
            double res = 0;

            foreach (DataRow dr in this.TblMeasurementInstances.Rows)
            {
                if (dr.RowState == DataRowState.Deleted)
                    continue;
                if (dr[fld.ToString()] == DBNull.Value)
                    continue;

                res += Convert.ToInt32(dr[MsrmntInstncFields.MISign.ToString()].ToString()) * dr[fld.ToString()].ToString().ToDoubleV2();
            }

            return res;
        }

        /// <summary>
        /// Returns the MISign of the instance named by the figure's FigMINo. Returns 0 for a null
        /// figure and whenever the lookup throws, such as for a missing instance.
        /// </summary>
        public int FigType(vdFigure fig)
        {
            if (fig == null)
                return 0;

            try
            {
                return MISign(fig.GetXPropStr("FigMINo").toInt());
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Records the drawing unit when a layer is attached and recomputes the seven total columns
        /// from the instances. MSRMNTValue and its L and R parts are not touched here.
        /// </summary>
        private void UpdataMeasurementAuxRes()
        {
            if (this.MSRMNTLayer != null)
                this.MsrmntRow[MsrmntFields.MDRDrgUnit.ToString()] = this.MSRMNTLayer.Document.DrngUnit(Proj);

            this.MSRMNTCount = GetResult(MsrmntInstncFields.MICount);
            this.MSRMNTLength = GetResult(MsrmntInstncFields.MILength);
            this.MSRMNTLengthL = GetResult(MsrmntInstncFields.MILengthL);
            this.MSRMNTLengthR = GetResult(MsrmntInstncFields.MILengthR);
            this.MSRMNTArea = GetResult(MsrmntInstncFields.MIArea);
            this.MSRMNTAreaL = GetResult(MsrmntInstncFields.MIAreaL);
            this.MSRMNTAreaR = GetResult(MsrmntInstncFields.MIAreaR);
        }

        #endregion Calculation Functions

        /// <summary>
        /// Collects the variables a WP formula may reference: the instance's own parameters (only
        /// for a positive instanceNo), every library parameter as 'P' plus its MPNo with the
        /// project override applied, and MFactor bound to MSRMNTCoef. MIParams is parsed as
        /// name=value pairs ending in ';', so 'H=2.5;W=3;' yields H = 2.5 and W = 3. StrUpToToken
        /// consumes prms by ref, which ends the loop.
        /// </summary>
        public List<MsrmntFuncVar> GetMsrmntFuncParams(int instanceNo)
        {
            List<MsrmntFuncVar> msrmntFuncVars = new List<MsrmntFuncVar>();
            if (instanceNo > 0)
            {
                string prms = MIParams(instanceNo);
                while (prms != "")
                {
                    string varName = ilStandardLIB.StrUpToToken(ref prms, "=").Trim();
                    string prmValue = ilStandardLIB.StrUpToToken(ref prms, ";");
                    msrmntFuncVars.Add(new MsrmntFuncVar(varName, prmValue.ToDoubleV2(), false));
                }
            }

            string projMeasurementParamsTable = this.Proj.ProjParameters;
            foreach (DataRow drParam in BririzoAppServices.Lib.MeasurementsParams.Rows)
                msrmntFuncVars.Add(new MsrmntFuncVar(string.Format("P{0}", drParam["MPNo"].ToString()), GetParamValue(drParam, projMeasurementParamsTable), false));

            msrmntFuncVars.Add(new MsrmntFuncVar(MsrmntFactor, this.MSRMNTCoef, false));

            return msrmntFuncVars;
        }

        /// <summary>
        /// Reads one result of an instance, giving 0 for codes absent from InstanceValues and for
        /// DBNull. Conversion to the WP unit applies only when requested, for types past Count, for
        /// non-count codes, and when the WP unit is known; R codes convert only when the WP unit's
        /// type equals MSRMNTType. The first letter picks a type whose enum value minus one is the
        /// power applied to the unit coefficient, then the result is rounded to DecimalsNo. With
        /// power 2 and coefficient 0.01, an area of 50000 becomes 5.
        /// </summary>
        private double GetInstanceValue(Msrmnt2dRes entry, int miNo, string wpUnit, bool convertToWPUnit)
        {
            MsrmntInstncFields fld;
            if (!InstanceValues.TryGetValue(entry, out fld))
                return 0;

            string fldName = fld.ToString();
            // Only the first letter is compared below: RL and RR act like R, LL and LR like L, AL
            // and AR like A.
            string entryName = entry.ToString().Substring(0, 1);
            DataRow dr = MeasurementInstanceRow(miNo);
            if (dr[fldName] == DBNull.Value)
                return 0;

            double value = dr[fldName].ToString().ToDoubleV2();
            if (convertToWPUnit && (MSRMNTType > (Int32)Msrmnt2dType.Count) && (entryName != "C") && !string.IsNullOrEmpty(wpUnit))
            {
                if ((entryName != "R") || (MSRMNTType == UnitsLIB.UnitType(BririzoAppServices.Lib.UnitAliases, wpUnit)))
                {
                    double coef = UnitsLIB.UnitToUnitCoef(BririzoAppServices.Lib.UnitAliases, MSRMNTUnit, wpUnit);
                    // A coefficient equal to 1 within ilLIB.IsZero's tolerance leaves the value
                    // neither scaled nor rounded.
                    if (!ilLIB.IsZero(coef - 1))
                    {
                        int dimension = (entryName == "R") ? MSRMNTType : (entryName == "L") ? (int)Msrmnt2dType.Length : (entryName == "A") ? (int)Msrmnt2dType.Area : (int)Msrmnt2dType.Volume;
                        value = numericExt.Rnd(value * Math.Pow(coef, dimension - 1), DecimalsNo);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Appends every InstanceValues code as a variable, then V, VL and VR. These copy R, RL and
        /// RR for Volume measurements and are 0 for every other type.
        /// </summary>
        private void GetInstanceValues(List<MsrmntFuncVar> msrmntFuncVars, int instanceNo, string wpUnit, bool convertToWPUnit)
        {
            double volume = 0, volumeL = 0, volumeR = 0;
            foreach (KeyValuePair<Msrmnt2dRes, MsrmntInstncFields> pair in InstanceValues)
            {
                double value = GetInstanceValue(pair.Key, instanceNo, wpUnit, convertToWPUnit);
                msrmntFuncVars.Add(new MsrmntFuncVar(pair.Key.ToString(), value, true));

                if ((pair.Key == Msrmnt2dRes.R) && (MSRMNTType == (Int32)Msrmnt2dType.Volume))
                {
                    volume = value;
                }
                if ((pair.Key == Msrmnt2dRes.RL) && (MSRMNTType == (Int32)Msrmnt2dType.Volume))
                    volumeL = value;
                if ((pair.Key == Msrmnt2dRes.RR) && (MSRMNTType == (Int32)Msrmnt2dType.Volume))
                    volumeR = value;
            }

            msrmntFuncVars.Add(new MsrmntFuncVar(Msrmnt2dRes.V.ToString(), volume, true));
            msrmntFuncVars.Add(new MsrmntFuncVar(Msrmnt2dRes.VL.ToString(), volumeL, true));
            msrmntFuncVars.Add(new MsrmntFuncVar(Msrmnt2dRes.VR.ToString(), volumeR, true));
        }

        /// <summary>
        /// Evaluates a WP formula for one instance. It builds the variable list, lets
        /// MeasurementsAnalysis.ReplaceVariables substitute them into formula and report the
        /// parameters used, converts to calc form, negates the whole formula for minus instances,
        /// and evaluates to DecimalsNo places. formula comes back by ref in its substituted form,
        /// for storage. The result string is 'NAN' on failure; only on success are the used
        /// parameters merged into MIParamsUsed and copied into instanceWPParams.
        /// </summary>
        private string GetInstanceWPValue(int instanceNo, bool instanceIsMinus, ref string formula, ref string instanceWPParams, string wpUnit, bool convertToWPUnit)
        {
            instanceWPParams = "";
            List<MsrmntFuncVar> msrmntFuncVars = GetMsrmntFuncParams(instanceNo);
            GetInstanceValues(msrmntFuncVars, instanceNo, wpUnit, convertToWPUnit);
            string paramsUsed = "";
            MeasurementsAnalysis.ReplaceVariables(msrmntFuncVars, ref formula, ref paramsUsed);

            formula = ilLIB.Func2Calc(formula);
            if (instanceIsMinus)
                formula = "-(" + formula + ")";
            string value = new EvaluateMeasurementExpr().Calculate(formula, DecimalsNo);
            if (value != "NAN")
            {
                DataRow dr = MeasurementInstanceRow(instanceNo);
                if (paramsUsed != "")
                {
                    string prms = dr["MIParamsUsed"].ToString();
                    // paramsUsed holds name=value pairs separated by ';'. Each pair is split and
                    // written as a token into both the instance's string and instanceWPParams.
                    while (paramsUsed != "")
                    {
                        string var = ilStandardLIB.StrUpToToken(ref paramsUsed, ";");
                        string varName = ilStandardLIB.StrUpToToken(ref var, "=");
                        prms = ilLIB.WriteToken(varName, prms, var);
                        instanceWPParams = ilLIB.WriteToken(varName, instanceWPParams, var);
                    }

                    dr["MIParamsUsed"] = ilLIB.Num2Calc(prms);
                    instanceWPParams = ilLIB.Num2Calc(instanceWPParams);
                }
            }
            return value;
        }

        #region Measurement WPs

        /// <summary>
        /// Computes one WP link's value as a sum over live instances and stores each instance's
        /// share in the instance-WP table. An empty function takes the signed R result. Otherwise
        /// only instances with an expression, or every instance of a Composite measurement,
        /// evaluate the formula; the rest contribute 0 and store an empty formula. A failed
        /// evaluation returns -1 at once, leaving rows already written for earlier instances in
        /// place.
        /// </summary>
        private double GetMSRMNTWPValue(Guid wpId, string wpFunc, bool convertToWPUnit)
        {
            double R = MSRMNTValue;
            string wpUnit = this.GetWPUnit(wpId);

            R = 0;
            foreach (DataRow drInstance in this.TblMeasurementInstances.Rows)
            {
                if (drInstance.RowState == DataRowState.Deleted)
                    continue;
                int instanceNo = ilLIB.ToInt(drInstance[MsrmntInstncFields.MIId.ToString()], 0);
                // Skips ids that do not resolve to exactly one row, such as duplicates or ids that
                // convert to 0, so the MI lookups below find their row.
                if (this.MeasurementInstanceRow(instanceNo, true) == null)
                    continue;

                double instanceValue = 0;

                // formula is reset for each instance because GetInstanceWPValue replaces it by ref
                // with the substituted text.
                string formula = wpFunc;
                string instanceWPParams = "";
                // Blank function: the instance's R value, unit-converted as requested, with its
                // sign applied by multiplication.
                if (formula == "")
                    instanceValue = MISign(instanceNo) * GetInstanceValue(Msrmnt2dRes.R, instanceNo, wpUnit, convertToWPUnit);
                else
                {
                    if (MIExpr(instanceNo) != "" || MSRMNTType == (Int32)Msrmnt2dType.Composite)
                    {
                        string val = GetInstanceWPValue(instanceNo, (MISign(instanceNo) < 0), ref formula, ref instanceWPParams, wpUnit, convertToWPUnit);
                        if (val == "NAN")
                            return -1;
                        instanceValue = Convert.ToDouble(val);
                    }
                    else
                    {
                        formula = "";
                        instanceValue = 0;
                    }
                }

                R += instanceValue;

                // Upserts the instance-WP row keyed by instance id and WP id. Select skips deleted
                // rows, so a row deleted earlier is not revived; a new row is added instead.
                DataRow[] drs = TblMeasurementInstancesWPs.Select(string.Format("(InstanceId = {0}) and (WPGID = '{1}')", instanceNo, wpId));
                bool addRow = drs.Length == 0;
                DataRow drIst = null;
                if (addRow)
                {
                    drIst = TblMeasurementInstancesWPs.NewRow();
                    drIst["ProjGID"] = this.MSRMNTProjGID;
                    drIst["MSRMNTGID"] = this.MSRMNTGID;
                    drIst["InstanceId"] = instanceNo;
                    drIst["WPGID"] = wpId;
                    this.TblMeasurementInstancesWPs.Rows.Add(drIst);
                }
                else
                    drIst = drs[0];
                drIst["Value"] = instanceValue;
                drIst["Params"] = instanceWPParams;
                // The substituted formula is stored in storage form; it is empty for instances
                // that did not evaluate it.
                drIst["Func"] = ilLIB.Func2Store(formula);
            }

            return R;
        }

        /// <summary>
        /// Unit of the WP from the project's WBS table, empty when the WPGID does not match exactly
        /// one row. An empty unit disables conversion in GetInstanceValue.
        /// </summary>
        private string GetWPUnit(Guid wpId)
        {
            string un = "";
            DataRow[] drs = this.Proj.WBS.Select(string.Format("WPGID = '{0}'", wpId.ToString()));
            if (drs.Length == 1)
                un = drs[0]["WPUnit"].ToString();
            return un;
        }

        #endregion Measurement WPs

        #region Save

        /// <summary>
        /// Subtracts (addQnt false) or adds each row's Qnt to the WBS tree row whose WPGID equals
        /// its ObjParentGID. A WP total of 10 with an old row of 4 falls to 6, and adding a new row
        /// of 5 gives 11. A total that reaches zero within ilLIB.IsZero's tolerance is stored as
        /// DBNull. Rows whose parent is not found exactly once are ignored.
        /// </summary>
        private void UpdateWPQnts(DataRow[] drs, bool addQnt)
        {
            DataTable tblWBSTree = this.Proj.MdtrExec(ProjMdtrActions.GetWBSMeasurementsTree, null, false) as DataTable;
            double sign = addQnt ? 1 : -1;
            foreach (DataRow dr in drs)
            {
                DataRow[] drsWP = tblWBSTree.Select(string.Format("WPGID = '{0}'", dr["ObjParentGID"]));
                if (drsWP.Length == 1)
                {
                    double qnt = ilLIB.s2d(drsWP[0]["Qnt"].ToString()) + sign * ilLIB.s2d(dr["Qnt"].ToString());
                    if (ilLIB.IsZero(qnt))
                        drsWP[0]["Qnt"] = DBNull.Value;
                    else
                        drsWP[0]["Qnt"] = qnt;
                }
            }
        }

        /// <summary>
        /// Pushes the saved measurement into the project's cached tables. The old WBS rows for this
        /// measurement are subtracted from their WPs before UpdateTable replaces them with a fresh
        /// load from the services, and the new rows are added afterwards. WP totals thus move from
        /// the old links to the new ones without counting either twice. The cached MeasurementWPs
        /// table is cleared last.
        /// </summary>
        public override void UpdateDBdata()
        {
            DataTable tblWBSTree = this.Proj.MdtrExec(ProjMdtrActions.GetWBSMeasurementsTree, null, false) as DataTable;
            DataTable tblMsrmnts = this.Proj.MdtrExec(ProjMdtrActions.GetMeasurements2dTable, null, false) as DataTable;
            m_Msrmnts2dTree.Update(this);
            // Replaces this measurement's row in the cached 2D measurements table with the current
            // TblMsrmnt contents.
            this.Proj.UpdateTable(tblMsrmnts, tblMsrmnts.Select(string.Format("MSRMNTGID = '{0}'", this.MsrmntIdOriginal)), this.TblMsrmnt);

            DataRow[] drsOld = tblWBSTree.Select(string.Format("MSRMNTGID = '{0}'", this.MsrmntIdOriginal));
            UpdateWPQnts(drsOld, false);

            DataTable tblNew = this.Proj.Services.LoadData(this.OperationId, null,
                new DataItem[] { DataItem.MeasurementWBSItems },
                new string[] { this.Proj.ProjGID.ToString() },
                new object[] { this.MsrmntIdOriginal },
                default(ObjectUseMode), null).Tables[0];
            this.Proj.UpdateTable(tblWBSTree, drsOld, tblNew);
            UpdateWPQnts(tblNew.Select(), true);

            this.Proj.MdtrExec(ProjMdtrActions.ClearTable, DataItem.MeasurementWPs, false);
        }

        /// <summary>
        /// Names the instance-WP table to the base class through this override.
        /// </summary>
        protected override string GetTables2Ignore()
        {
            return DataItem.MeasurementInstancesWPs.ToString();
        }

        /// <summary>
        /// Lists every WP link row with its state. Deleted rows supply only OriginalId and
        /// OriginalValue from their Original version, since their current values cannot be read;
        /// every other row supplies only Id and Value.
        /// </summary>
        protected override void GetWBSItemsAffected()
        {
            WBSItemsAffected = new List<MsrmntWBSItem>();
            foreach (DataRow dr in this.TblMeasurementWPs.Rows)
                WBSItemsAffected.Add(
                    new MsrmntWBSItem()
                    {
                        OriginalId = dr.RowState == DataRowState.Deleted ? dr["WPGID", DataRowVersion.Original].o2g() : Guid.Empty,
                        Id = dr.RowState != DataRowState.Deleted ? dr["WPGID"].o2g() : Guid.Empty,
                        OriginalValue = dr.RowState == DataRowState.Deleted ? dr["Value", DataRowVersion.Original].o2d() : 0.0,
                        Value = dr.RowState != DataRowState.Deleted ? dr["Value"].o2d() : 0.0,
                        State = dr.RowState
                    }
                );
        }

        /// <summary>
        /// For a deleted measurement, every child row is deleted too. Otherwise MIParamsUsed is
        /// cleared on all live instances before each WP value is recalculated, so it ends up
        /// listing only parameters used by the current formulas. The save callback runs after all
        /// WP values are written.
        /// </summary>
        protected override void UpdateMeasurementChildren()
        {
            if (MsrmntRowState == DataRowState.Deleted)
            {
                TblMeasurementWPs.DeleteRows();
                TblMeasurementFigureAnalysis.DeleteRows();
                TblMeasurementInstances.DeleteRows();
                this.TblMeasurementInstancesWPs.DeleteRows();
            }
            else
            {
                // Measurement WPS
                foreach (DataRow dr in this.TblMeasurementInstances.Rows)
                    if (dr.RowState != DataRowState.Deleted)
                        dr["MIParamsUsed"] = "";
                foreach (DataRow dr in this.TblMeasurementWPs.Rows)
                    if (dr.RowState != DataRowState.Deleted)
                        dr["Value"] = GetMSRMNTWPValue(new Guid(dr["WPGID"].ToString()), dr["Func"].ToString(), dr["ConvertToWPUnit"].ToString() == "1");
                DoCallBack(MsrmntCallbackType.MeasurementSave);
            }
        }

        /// <summary>
        /// Removes instances that no figure on the layer is counted for, per Msrmnt2dUtils.CalcFig,
        /// deleting their figures and rows through DeleteInstance. It does nothing when there is
        /// exactly one instance row (deleted rows included in the count), when there is no layer,
        /// or unless the save parameters set ClearInstances.
        /// </summary>
        private void CleanMsrmntInstances()
        {
            if (TblMeasurementInstances.Rows.Count == 1)
                return;

            if (MSRMNTLayer == null)
                return;

            if (!m_MsrmntSaveParams.ClearInstances)
                return;

            vdEntities ents = MSRMNTLayer.GetReferenceObjects();

            List<int> deleteList = new List<int>();
            bool someoneIsUsed = false;
            foreach (DataRow dr in TblMeasurementInstances.Rows)
            {
                if (dr.RowState == DataRowState.Deleted)
                    continue;

                int instanceNo = ilLIB.ToInt(dr[MsrmntInstncFields.MIId.ToString()], 0);
                bool currInstanceUsed = false;

                // One counted figure is enough to keep an instance, so the scan stops at the first
                // match.
                foreach (vdFigure fig in ents)
                    if (Msrmnt2dUtils.CalcFig(fig, instanceNo))
                    {
                        someoneIsUsed = true;
                        currInstanceUsed = true;
                        break;
                    }

                if (!currInstanceUsed)
                    deleteList.Add(instanceNo);
            }

            for (int i = 0; i < deleteList.Count; i++)
            {
                // Equivalent to 'someoneIsUsed or i > 0': when no instance has a figure, the first
                // unused id survives so one instance remains. For ids 1, 2 and 3, all unused, only
                // 2 and 3 are deleted.
                if (someoneIsUsed || (!someoneIsUsed && (i != 0)))
                    DeleteInstance(deleteList[i]);
            }
        }

        /// <summary>
        /// Composite measurements have no drawing, so a single instance 1 carries
        /// MSRMNTNonDrngValue as its value, created when the table is empty. If rows exist but none
        /// has MIId 1, MeasurementInstanceRow reports the instance as missing.
        /// </summary>
        private void UpdateNonMeasurementInstance()
        {
            if (TblMeasurementInstances.Rows.Count == 0)
                NewMeasurementInstance(1, 0, 1, "", "", this.MSRMNTDescr);
            MSRMNTValue = MSRMNTNonDrngValue;
            MeasurementInstanceRow(1)[MsrmntInstncFields.MIValue.ToString()] = MSRMNTValue;
        }

        /// <summary>
        /// Before the base save, recomputes totals unless the save parameters skip the calculation
        /// or the measurement is deleted. Non-Composite measurements are pruned and aggregated;
        /// Composite ones get their single value instance. The base result decides the outcome
        /// otherwise.
        /// </summary>
        protected override bool BeforeSave()
        {
            if (!m_MsrmntSaveParams.SkipMeasurementValuesCalculation && (MsrmntRowState != DataRowState.Deleted))
            {
                if (MSRMNTType != (Int32)Msrmnt2dType.Composite)
                {
                    CleanMsrmntInstances();

                    // Rows.Count includes rows marked Deleted, so the save is refused only when
                    // the table has no rows at all.
                    if (TblMeasurementInstances.Rows.Count == 0)
                        return false;

                    if (MsrmntRowState != DataRowState.Deleted)
                        UpdataMeasurementAuxRes();
                }
                else
                    UpdateNonMeasurementInstance();
            }

            return base.BeforeSave();
        }

        #endregion Save

        #region Data

        #region Primaries

        /// <summary>
        /// Deletes every figure on the layer that belongs to an instance, then its instance row and
        /// its instance-WP rows. A figure belongs by FigMINo or, when that is empty, by ParamFig,
        /// whose id is the text after its last '_'. Modify events are frozen while figures are
        /// deleted and the erase list is cleared. The freeze is popped in finally, so an exception
        /// does not leave the document frozen.
        /// </summary>
        public void DeleteInstance(int inst2DelId)
        {
            try
            {
                this.MSRMNTLayer.Document.FreezeModifyEvents.Push(true);

                //Delete Figures
                vdEntities ents = this.MSRMNTLayer.GetReferenceObjects();
                for (int i = 0; i < ents.Count; i++)
                {
                    vdFigure ent = ents[i];
                    string instanceNo = "";
                    if ((instanceNo = ent.GetXPropStr("FigMINo")) != "")
                    {
                        int instId = instanceNo.toInt();
                        if (instId == inst2DelId)
                            ent.DeleteFig();
                    }
                    else
                        if ((instanceNo = ent.GetXPropStr("ParamFig")) != "")
                        {
                            // Reversing makes IndexOf find the last '_': 'H_12' reverses to
                            // '21_H', the part before '_' is '21', and reversing that gives 12.
                            instanceNo = instanceNo.ReverseStr();
                            int instId = instanceNo.Substring(0, instanceNo.IndexOf("_")).ReverseStr().toInt();
                            if (instId == inst2DelId)
                                ent.DeleteFig();
                        }
                }
                this.MSRMNTLayer.Document.ClearEraseItems();
            }
            finally
            {
                this.MSRMNTLayer.Document.FreezeModifyEvents.Pop();
            }

            //MeasurementInstances
            DataRow drInst2Del = MeasurementInstanceRow(inst2DelId, true);
            // MeasurementInstanceRow returns null here for a missing id, so calling this twice for
            // the same id does not fail on the instance row.
            if ((drInst2Del != null) && (drInst2Del.RowState != DataRowState.Deleted))
                drInst2Del.Delete();

            // Select returns only non-deleted rows, so Delete is not applied twice to the same
            // row.
            DataRow[] drsInstWPs = TblMeasurementInstancesWPs.Select(string.Format("(InstanceId = {0})", inst2DelId));
            foreach (DataRow dr in drsInstWPs)
                dr.Delete();
        }

        #endregion Primaries

        /// <summary>
        /// Creates a new Msrmnt2d over a copy of this dataset. The measurement row is marked Added
        /// and given a new GID unless KeepSameId is set, plus the requested parent. Its position is
        /// the given one, or one past the parent's highest position when ObjPos is 0.
        /// DuplicateTable then re-keys each child table to the new GID. The layer, by priority, is
        /// this same layer, a duplicate of it, or a supplied new layer. With a layer set, the
        /// description follows its name, the layer is tagged with the new GID, labels are cleared
        /// unless it is the same layer, and the multiline is updated.
        /// </summary>
        public override IMsrmntBase Duplicate(IMsrmntDuplicateInfo msrmntDuplicateInfo)
        {
            Msrmnt2d NewMsrmnt = new Msrmnt2d(OperationId, Proj, m_MsrmntCallBack);
            NewMsrmnt.m_MsrmntDataset = this.MsrmntDataset.Copy();

            DataRow msrmntRow = NewMsrmnt.TblMsrmnt.Rows[0];
            // DataRow.SetAdded only accepts a row in Unchanged state, and DataSet.Copy keeps row
            // states, so the source row must have no pending changes.
            msrmntRow.SetAdded();

            NewMsrmnt.MSRMNTGID = msrmntDuplicateInfo.KeepSameId ? this.MSRMNTGID : Guid.NewGuid();
            msrmntRow["ObjGID"] = NewMsrmnt.MSRMNTGID;
            msrmntRow["ObjParentGID"] = msrmntDuplicateInfo.ParentId;
            msrmntRow["ObjPos"] = (msrmntDuplicateInfo.ObjPos == 0) ? Proj.Services.ProjectsHostServices.GetMaxBranchPos(msrmntDuplicateInfo.ParentId) + 1 : msrmntDuplicateInfo.ObjPos;

            DuplicateTable(NewMsrmnt.TblMeasurementWPs, "MSRMNTGID", NewMsrmnt.MSRMNTGID);
            DuplicateTable(NewMsrmnt.TblMeasurementFigureAnalysis, "MFAMeasurementGID", NewMsrmnt.MSRMNTGID);
            DuplicateTable(NewMsrmnt.TblMeasurementInstances, "MIMeasurementGID", NewMsrmnt.MSRMNTGID);
            DuplicateTable(NewMsrmnt.TblMeasurementInstancesWPs, "MSRMNTGID", NewMsrmnt.MSRMNTGID);

            if (msrmntDuplicateInfo.KeepSameLayer)
                NewMsrmnt.MSRMNTLayer = this.MSRMNTLayer;
            else
            {
                if (msrmntDuplicateInfo.AddLayer && (this.MSRMNTLayer != null))
                    NewMsrmnt.MSRMNTLayer = this.MSRMNTLayer.Duplicate();
                else
                {
                    if (msrmntDuplicateInfo.NewLayer != null)
                        NewMsrmnt.MSRMNTLayer = msrmntDuplicateInfo.NewLayer;
                }
            }

            if (NewMsrmnt.MSRMNTLayer != null)
            {
                NewMsrmnt.MSRMNTDescr = NewMsrmnt.MSRMNTLayer.Name;
                NewMsrmnt.MSRMNTLayer.UpdateXProp("MSRMNTGID", NewMsrmnt.MSRMNTGID.ToString());
                if (!msrmntDuplicateInfo.KeepSameLayer)
                    new MlLabelSheet(this.Proj as ProjectDomain).ClearLayerLabels(NewMsrmnt.MSRMNTLayer);
                AlcMultiline.UpdateMsrmnt(NewMsrmnt);
            }

            return NewMsrmnt;
        }

        /// <summary>
        /// Sets defaults for a new measurement of the given type. Types above Composite are
        /// drawing-based. They require a document and get the 'Items' resource string as unit for
        /// Count, or otherwise the standard unit for the document's unit type and drawing unit.
        /// They also get coefficient 1 and the layer name as description, so MSRMNTLayer must
        /// already be set. Other types get unit '-', a zero non-drawing value and an empty
        /// description.
        /// </summary>
        public override void InitNewMsrmnt(vdDocument doc, int msrmntType)
        {
            bool isMeasurementType = msrmntType > (int)Msrmnt2dType.Composite;
            if (isMeasurementType && (doc == null))
                ilLIB.ThrowExceptionSNH("InitNewMsrmnt Document is null");

            this.MSRMNTType = msrmntType;
            this.MSRMNTColor = ilLIB.GetRandomColor().ToArgb();

            this.MSRMNTAnalysisInTriangles = 0;
            if (this.Proj.Categories.Rows.Count > 0)
            {
                // An empty filter with sort 'MCDescr' returns all categories ordered by
                // description, so the first by that order becomes the default.
                DataRow[] drs = this.Proj.Categories.Select("", "MCDescr");
                this.MSRMNTMCGID = drs[0]["MCGID"].o2g();
            }
            else
                this.MSRMNTMCGID = Guid.Empty;

            if (isMeasurementType)
            {
                if (this.MSRMNTType == (Int32)Msrmnt2dType.Count)
                    this.MSRMNTUnit = ilStandardLIB.RsrcMngr.GetStrRsrc("Items");
                else
                    this.MSRMNTUnit = UnitsLIB.StandardUnit(BririzoAppServices.Lib.UnitAliases, BririzoAppServices.Lib.BaseToDisplayUnit, (Int32)doc.UnitType(this.Proj), doc.DrngUnit(this.Proj), this.MSRMNTType);
                this.MSRMNTCoef = 1;
                this.MSRMNTDescr = this.MSRMNTLayer.Name;
            }
            else
            {
                this.MSRMNTUnit = "-";
                this.MSRMNTNonDrngValue = 0;
                this.MSRMNTDescr = string.Empty;
            }
        }

        /// <summary>
        /// Swaps the dataset table of the same name for a copy of sourceTable and disposes the old
        /// one; nothing happens when no such table exists. The copy keeps the caller's table
        /// independent of the dataset.
        /// </summary>
        public void ReplaceTable(DataTable sourceTable)
        {
            DataTable wpTable = this.MsrmntDataset.Tables[sourceTable.TableName];
            if (wpTable == null)
                return;
            this.MsrmntDataset.Tables.Remove(wpTable);
            wpTable.Dispose();
            wpTable = sourceTable.Copy();
            this.MsrmntDataset.Tables.Add(wpTable);
        }

        #endregion Data

        /// <summary>
        /// Runs the calculation chosen by UseCalcV1 with the caller's flags. Only the V2 path
        /// returns a result, which Test casts to Msrmnt2dCalcResV2; the V1 path returns null.
        /// </summary>
        public override object Calculate(bool notifyAfterSave, bool saveDoc, bool skipLabelling, bool doSave = true, IAction action = null)
        {
            if (this.UseCalcV1)
                new MeasurementCalculation(this).Calculate(notifyAfterSave, saveDoc, skipLabelling, doSave, action);
            else
            {
                Msrmnt2dCalcV2 calc2d = new Msrmnt2dCalcV2(this);
                calc2d.Calculate(notifyAfterSave, saveDoc, skipLabelling, doSave, action);
                return calc2d.CalcRes;
            }
            return null;
        }

        /// <summary>
        /// Variable name bound to MSRMNTCoef in GetMsrmntFuncParams and used by AddWP to build the
        /// default 'MFactor*R' function, so both read the same text.
        /// </summary>
        public static string MsrmntFactor = "MFactor";

        #region 3D
        /// <summary>
        /// Builds 3D faces from the layer's figures; Count and Length measurements are skipped. For
        /// each live instance, coByMarking, coBySelectingObjectsVD, coByBlock and
        /// coByLocatingObjectsInImage job types are skipped. The four ds job types are turned into
        /// faces at once. Figures of other job types are split into walls (sign 1) and openings
        /// (any other sign) for DoWalls. Curves are converted to polylines that are also added to
        /// tempPolylines for the caller.
        /// </summary>
        public override void Prepare3dObjects(vdLayer lr, List<vdPolyline> tempPolylines)
        {
            if ((this.MSRMNTType == (Int32)Msrmnt2dType.Count) || (this.MSRMNTType == (Int32)Msrmnt2dType.Length))
                return;

            vdEntities ents = lr.GetReferenceObjects();
            List<vdPolyline> walls = new List<vdPolyline>();
            List<vdPolyline> openings = new List<vdPolyline>();
            foreach (DataRow dr in TblMeasurementInstances.Rows)
            {
                if (dr.RowState == DataRowState.Deleted)
                    continue;

                int i = ilLIB.o2i(dr[MsrmntInstncFields.MIId.ToString()], 0);

                int jobType = MIJobType(i);
                int sign = MISign(i);
                if ((jobType == (int)avMeasurementTypes.coByMarking) || (jobType == (int)avMeasurementTypes.coBySelectingObjectsVD) || (jobType == (int)avMeasurementTypes.coByBlock) || (jobType == (int)avMeasurementTypes.coByLocatingObjectsInImage))
                    continue;

                // BaseOffset from the instance data is the base z used for every face built from
                // this instance.
                double baseOffset = StringExtensions.ReadToken(MIData(i), "BaseOffset", ";").ToDoubleV2();
                bool modify3dNow = (jobType == (int)avMeasurementTypes.dsSelectPoints) || (jobType == (int)avMeasurementTypes.dsSelectObjectsVD) || (jobType == (int)avMeasurementTypes.dsPolylineFromPointVD) || (jobType == (int)avMeasurementTypes.dsPolylineFromRectangle);
                foreach (vdFigure fig in ents)
                {
                    if (!Msrmnt2dUtils.CalcFig(fig, i))
                        continue;

                    vdPolyline pl = fig as vdPolyline;
                    // A non-polyline curve is converted so one code path handles both. Figures
                    // that are neither polylines nor curves are skipped.
                    if (pl == null && fig is vdCurve)
                    {
                        pl = (fig as vdCurve).ToPolyline(fig.Document);
                        tempPolylines.Add(pl);
                    }

                    if (pl == null)
                        continue;

                    if (modify3dNow)
                    {
                        // Area instances with zero slope get every vertex set to z = baseOffset
                        // and a flat mesh. With a slope, only polylines without bulges are meshed,
                        // through a sloped copy from GetPolylineInSlope. Other types get vertical
                        // faces per segment from the node heights in MIData.
                        if (this.MSRMNTType == (int)Msrmnt2dType.Area)
                        {
                            string slopeStr = ilLIB.ReadToken("Slope", MIData(i));
                            double slope = numericExt.GetSlope(slopeStr);
                            if (ilLIB.IsZero(slope))
                            {
                                foreach (Vertex vr in pl.VertexList)
                                    vr.z = baseOffset;
                                this.DoSlopePolyface(this.Document, pl);
                            }
                            else if (!pl.HasBulges())
                                this.DoSlopePolyface(this.Document, vdPolylineExt.GetPolylineInSlope(pl, slope, baseOffset, true));
                        }
                        else
                            this.DoPolyline(this.Document, pl, pl.GetNodesHeights(MIData(i)), baseOffset);
                    }
                    else
                    {
                        if (sign == 1)
                            walls.Add(pl);
                        else
                            openings.Add(pl);
                    }
                }
            }
            DoWalls(walls, openings);
        }

        /// <summary>
        /// Extrudes each wall polyline segment by segment, using the node heights from its instance
        /// data and passing all openings to Wall.BuildWall. Walls without a FigMINo are skipped. A
        /// polyline counts as closed if its last vertex repeats the first (the repeat is then not
        /// counted) or if it has the CLOSE flag. Closed polylines get one segment per vertex; open
        /// ones get one fewer.
        /// </summary>
        private void DoWalls(List<vdPolyline> walls, List<vdPolyline> openings)
        {
            if (walls == null || walls.Count == 0)
                return;

            vdLayer wallFaceLayer = GetLayer(this.Document, this.MSRMNTLayer);
            foreach (vdPolyline pl in walls)
            {
                if (pl.Deleted)
                    continue;
                int instNo = ilLIB.ToInt(pl.GetXPropStr("FigMINo"), 0);
                if (instNo == 0)
                    continue;
                double[] heights = pl.GetNodesHeights(this.MIData(instNo));

                bool IsClose = pl.VertexList[0] == pl.VertexList[pl.VertexList.Count - 1];
                int vertexCount = IsClose ? pl.VertexList.Count - 1 : pl.VertexList.Count;
                int segmentCount = IsClose || (pl.Flag == VdConstPlineFlag.PlFlagCLOSE) ? vertexCount : vertexCount - 1;

                for (int i = 0; i < segmentCount; ++i)
                {
                    double h1 = heights[i];
                    // The end height wraps to heights[0] on the last entry. A closed square of
                    // four vertices gives segments 0 to 3, and segment 3 pairs heights[3] with
                    // heights[0].
                    double h2 = i < heights.Length - 1 ? heights[i + 1] : heights[0];
                    vdCurve segmentCurve = pl.GetFigureAtSegmentIndex(i);
                    Wall.BuildWall(this, instNo, wallFaceLayer, segmentCurve, pl.VertexList[i], h1, h2, openings);
                }
            }
        }

        /// <summary>
        /// Sets a solid fill on the polyline only for ToMesh, then removes it and updates the
        /// polyline. The mesh, if one is produced, goes onto the faces layer of the polyline's
        /// layer in the active layout.
        /// </summary>
        private void DoSlopePolyface(vdDocument doc, vdPolyline plInSlope)
        {
            plInSlope.HatchProperties = new vdHatchProperties(VdConstFill.VdFillModeSolid);
            vdPolyface srf = plInSlope.ToMesh(0);
            if (srf != null)
            {
                srf.Layer = GetLayer(doc, plInSlope.Layer);
                doc.ActiveLayOut.Entities.AddItem(srf);
            }
            plInSlope.HatchProperties = null;
            plInSlope.Update();
        }

        /// <summary>
        /// Finds or creates the layer named 'FacesLayer_' plus the measurement layer name. A new
        /// layer takes the measurement layer's pen color with alpha blending 120 and the
        /// transparency flags; an existing layer is returned unchanged.
        /// </summary>
        private vdLayer GetLayer(vdDocument doc, vdLayer msrmntLayer)
        {
            string wallFaceLayerName = "FacesLayer_" + msrmntLayer.Name;
            vdLayer wallFaceLayer = doc.Layers.FindName(wallFaceLayerName);
            if (wallFaceLayer == null)
            {
                wallFaceLayer = doc.Layers.Add(wallFaceLayerName);
                wallFaceLayer.PenColor = msrmntLayer.PenColor;
                wallFaceLayer.PenColor.AlphaBlending = 120;
                wallFaceLayer.PenColor.ColorFlag = VectorDraw.Professional.vdObjects.vdColor.ColorType.colorFlagTransparent | VectorDraw.Professional.vdObjects.vdColor.ColorType.colorFlagTransparencyABlend;
            }
            return wallFaceLayer;
        }

        /// <summary>
        /// Builds a vertical face for each segment, between the start and end node heights, at
        /// xyLevelHeight. Unlike DoWalls, a repeated last vertex does not close the polyline on its
        /// own; the segment count follows only the CLOSE flag.
        /// </summary>
        private void DoPolyline(vdDocument doc, vdPolyline pl, double[] h, double xyLevelHeight)
        {
            int vertexCount = (pl.VertexList[0] == pl.VertexList[pl.VertexList.Count - 1]) ? pl.VertexList.Count - 1 : pl.VertexList.Count;
            int segmentCount = (pl.Flag == VdConstPlineFlag.PlFlagCLOSE) ? vertexCount : vertexCount - 1;
            for (int i = 0; i < segmentCount; ++i)
            {
                vdCurve cur = pl.GetFigureAtSegmentIndex(i);
                // Sample points are transformed by the curve's ECSMatrix before use. Segments
                // yielding fewer than two points are skipped.
                gPoints pts = cur.GetSamplePoints(0, 0);
                cur.ECSMatrix.Transform(pts);
                if (pts.Count < 2)
                    continue;

                double h1 = h[i];
                double h2 = i < h.Length - 1 ? h[i + 1] : h[0];
                // Straight segments use their two points with h1 and h2. Curved ones are also
                // transformed by World2ViewMatrix and take one height per sample point from
                // GetArcHeights between h1 and h2.
                if (pts.Count == 2)
                    doc.AddPolyface(GetLayer(doc, pl.Layer), pts, new double[] { h1, h2 }, xyLevelHeight);
                else
                {
                    cur.Document.World2ViewMatrix.Transform(pts);
                    doc.AddPolyface(GetLayer(doc, pl.Layer), pts, pts.Count.GetArcHeights(h1,h2), xyLevelHeight);
                }
            }
        }
        #endregion 3D

        protected override void SetMsrmntLabels(MsrmntBase msrmntBase, bool isModify, int msrmntCntr, ref int figCntr)
        {
            // Ignores the base arguments and labels this measurement through MlLabelSheet with
            // fixed flags.
            new MlLabelSheet(this.Proj as ProjectDomain).SetMsrmntLabels(this, true, false, ref figCntr);
        }

        /// <summary>
        /// Writes this measurement to the given sheet starting from row. Then comes a '&gt;' row of
        /// measurement totals with expressions and a '&gt;&gt;' row per live instance. When calcRes
        /// has exactly one entry for an instance, a '&gt;&gt;&gt;' row per figure follows, plus a
        /// '&gt;&gt;&gt;&gt;' row per length calculation. row ends on the last written row, so the
        /// next call continues below it.
        /// </summary>
        public void StoreToXls(XlsFile xls, int sheetNo, Msrmnt2dCalcResV2 calcRes, ref int row)
        {
            xls.ActiveSheet = sheetNo;
            int cl = 1;
            // Only a call starting at row 1 writes the header of 21 column titles.
            if (row == 1)
            {
                xls.SetCellValue(row, cl++, "");
                xls.SetCellValue(row, cl++, "Descr");
                xls.SetCellValue(row, cl++, "Result");
                xls.SetCellValue(row, cl++, "ResultExpr");
                xls.SetCellValue(row, cl++, "ResultL");
                xls.SetCellValue(row, cl++, "ResultLExpr");
                xls.SetCellValue(row, cl++, "ResultR");
                xls.SetCellValue(row, cl++, "ResultRExpr");
                xls.SetCellValue(row, cl++, "Count");
                xls.SetCellValue(row, cl++, "Length");
                xls.SetCellValue(row, cl++, "LengthExpr");
                xls.SetCellValue(row, cl++, "LengthL");
                xls.SetCellValue(row, cl++, "LengthLExpr");
                xls.SetCellValue(row, cl++, "LengthR");
                xls.SetCellValue(row, cl++, "LengthRExpr");
                xls.SetCellValue(row, cl++, "Area");
                xls.SetCellValue(row, cl++, "AreaExpr");
                xls.SetCellValue(row, cl++, "AreaL");
                xls.SetCellValue(row, cl++, "AreaLExpr");
                xls.SetCellValue(row, cl++, "AreaR");
                xls.SetCellValue(row, cl++, "AreaRExpr");
            }
            else
                ++row;
            // With row 1 the summary goes to row 2. After a previous call ending on row 5, the
            // else branch moves to 6 and the summary lands on row 7, leaving row 6 empty.
            ++row;
            cl = 1;
            xls.SetCellValue(row, cl++, ">");
            xls.SetCellValue(row, cl++, this.MSRMNTDescr);
            xls.SetCellValue(row, cl++, this.MSRMNTValue);
            xls.SetCellValue(row, cl++, this.MSRMNTExpr.Func2View());
            xls.SetCellValue(row, cl++, this.MSRMNTValueL);
            // Measurement-level L and R expressions are rebuilt from the instances by
            // MsrmntValExpr, which applies the coefficient. The main expression column is shown as
            // stored.
            xls.SetCellValue(row, cl++, this.MsrmntValExpr(MsrmntInstncFields.MILExpr).Func2View());
            xls.SetCellValue(row, cl++, this.MSRMNTValueR);
            xls.SetCellValue(row, cl++, this.MsrmntValExpr(MsrmntInstncFields.MIRExpr).Func2View());
            xls.SetCellValue(row, cl++, this.MSRMNTCount);
            xls.SetCellValue(row, cl++, this.MSRMNTLength);
            xls.SetCellValue(row, cl++, this.MsrmntValExpr(MsrmntInstncFields.MILengthExpr).Func2View());
            xls.SetCellValue(row, cl++, this.MSRMNTLengthL);
            xls.SetCellValue(row, cl++, this.MsrmntValExpr(MsrmntInstncFields.MILengthLExpr).Func2View());
            xls.SetCellValue(row, cl++, this.MSRMNTLengthR);
            xls.SetCellValue(row, cl++, this.MsrmntValExpr(MsrmntInstncFields.MILengthRExpr).Func2View());
            xls.SetCellValue(row, cl++, this.MSRMNTArea);
            xls.SetCellValue(row, cl++, this.MsrmntValExpr(MsrmntInstncFields.MIAreaExpr).Func2View());
            xls.SetCellValue(row, cl++, this.MSRMNTAreaL);
            xls.SetCellValue(row, cl++, this.MsrmntValExpr(MsrmntInstncFields.MIAreaLExpr).Func2View());
            xls.SetCellValue(row, cl++, this.MSRMNTAreaR);
            xls.SetCellValue(row, cl++, this.MsrmntValExpr(MsrmntInstncFields.MIAreaRExpr).Func2View());

            foreach (DataRow dr in TblMeasurementInstances.Rows)
                if (dr.RowState != DataRowState.Deleted)
                {
                    ++row;
                    cl = 1;
                    int miId = ilLIB.ToInt(dr[MsrmntInstncFields.MIId.ToString()], 0);
                    xls.SetCellValue(row, cl++, ">>");
                    xls.SetCellValue(row, cl++, this.MIDescr(miId));
                    xls.SetCellValue(row, cl++, this.MIValue(miId));
                    xls.SetCellValue(row, cl++, this.MIExpr(miId).Func2View());
                    xls.SetCellValue(row, cl++, this.MIValueL(miId));
                    xls.SetCellValue(row, cl++, this.MILExpr(miId).Func2View());
                    xls.SetCellValue(row, cl++, this.MIValueR(miId));
                    xls.SetCellValue(row, cl++, this.MIRExpr(miId).Func2View());
                    xls.SetCellValue(row, cl++, this.MICount(miId));
                    xls.SetCellValue(row, cl++, this.MILength(miId));
                    xls.SetCellValue(row, cl++, this.MILengthExpr(miId).Func2View());
                    xls.SetCellValue(row, cl++, this.MILengthL(miId));
                    xls.SetCellValue(row, cl++, this.MILengthLExpr(miId).Func2View());
                    xls.SetCellValue(row, cl++, this.MILengthR(miId));
                    xls.SetCellValue(row, cl++, this.MILengthRExpr(miId).Func2View());
                    xls.SetCellValue(row, cl++, this.MIArea(miId));
                    xls.SetCellValue(row, cl++, this.MIAreaExpr(miId).Func2View());
                    xls.SetCellValue(row, cl++, this.MIAreaL(miId));
                    xls.SetCellValue(row, cl++, this.MIAreaLExpr(miId).Func2View());
                    xls.SetCellValue(row, cl++, this.MIAreaR(miId));
                    xls.SetCellValue(row, cl++, this.MIAreaRExpr(miId).Func2View());

                    if (calcRes != null)
                    {
                        List<Msrmnt2dInstncCalcResV2> lst = calcRes.MsrmntInstncs.Where(p => p.InstncId == miId).ToList();
                        if (lst.Count == 1)
                        {
                            foreach (Msrmnt2dFigSet figSet in lst[0].InstnceFigsSets)
                            {
                                string description = string.Empty;
                                foreach (Msrmnt2dFig fig in figSet.Figs)
                                {
                                    if ((fig != null) && (fig.Fig != null))
                                    {
                                        ++row;
                                        cl = 1;
                                        xls.SetCellValue(row, cl++, ">>>");
                                        string figGuidDescr = fig.Fig.GetMsrmntXPropStr(MsrmntXPropsEnum.FigureDescr);
                                        // A figure without its own FigureDescr reuses the
                                        // description of the previous figure in the same set.
                                        description = string.IsNullOrEmpty(figGuidDescr) ? description : figGuidDescr;
                                        xls.SetCellValue(row, cl++, fig.FigType.ToString() + " : " + description);
                                        foreach (FigureCalculation calc in fig.FigAnal.Calcs)
                                        {
                                            // Only calculations flagged FigIsLen get a detail row.
                                            if (calc.FigIsLen)
                                            {
                                                ++row;
                                                cl = 1;
                                                xls.SetCellValue(row, cl++, ">>>>" + fig.FigType.ToString());
                                                xls.SetCellValue(row, cl++, calc.FigType);
                                                xls.SetCellValue(row, cl++, calc.Value);
                                                xls.SetCellValue(row, cl++, calc.Expression.Func2View());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
        }
    }
}
