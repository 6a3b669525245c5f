/*
 * Evaluates measurement formulas with the EvalExp Expression engine and reports either the string
 * "NAN" or a result string. CheckFormula validates a formula: it first assigns placeholder values
 * to each parameter the formula may reference, then evaluates the formula and checks that the
 * result converts to a number. Calculate evaluates a bare expression and rounds it to a decimal
 * string. Both stop at the first expression whose Errors list is non-empty.
 */
using System;
using System.Collections.Generic;
using ILVSLib;
using EvalExp;
using System.Data;

namespace alsaNex
{
    public class EvaluateMeasurementExpr
    {
        /// <summary>
        /// Both public methods return this when parsing or evaluation fails, when the result is
        /// null, or when the result cannot become a finite number.
        /// </summary>
        public const string errNAN = "NAN";
        public const double errResult = -1;
         
        /// <summary>
        /// Adds a "name:=value" assignment. A blank name is skipped and a null or empty value
        /// becomes 0, so variable " W " with value null gives "W:=0".
        /// </summary>
        void AddAssignment(List<string> exprs, string variable, string value)
        {           
            if (variable.Trim() == "") return;
            if (value != null) value = ilLIB.Num2Calc(value.Trim());
            if (String.IsNullOrEmpty(value)) value = "0";
            exprs.Add(String.Format("{0}:={1}", variable.Trim(), value));
        }

        /// <summary>
        /// Returns "0" for an empty formula, "NAN" on any failure and "1" on success; the computed
        /// value itself is not returned.
        /// </summary>
        public string CheckFormula(string formula, string CustomMeasurementId, int  MeasurementType, string projectParams, bool useParams)
        {           
            string expr = ilLIB.Func2Calc(formula.Trim());
            if (expr == "") return "0";

            List<string> exprs = new List<string>();

            if (useParams)
            {
                foreach (DataRow r in bririzoLib.bririzoServices.BririzoAppServices.Lib.MeasurementsParams.Rows) AddAssignment(exprs, "P" + r["MPNo"].ToString(), Msrmnt2d.GetParamValue(r, projectParams).ToString());
                DataTable t = bririzoLib.bririzoServices.BririzoAppServices.Lib.CustomMeasurementTable(CustomMeasurementId, "MSRMNTParams", "");
                foreach (DataRow r in t.Rows) AddAssignment(exprs, r["Code"].ToString(), "1");
                AddAssignment(exprs, Msrmnt2d.MsrmntFactor, "1");
                // Positive measurement types define every key of Msrmnt2d.InstanceValues; any
                // other type defines only R.
                if (MeasurementType > 0)
                {
                    foreach (var kvp in Msrmnt2d.InstanceValues) AddAssignment(exprs, kvp.Key.ToString(), "1");                  
                }
                else AddAssignment(exprs, "R", "1");
            }

            // The formula is added after all assignments, so evaluation ends on it and val holds
            // its result.
            exprs.Add(expr);
             
            object val = null;
 

            for ( int i = 0 ; i < exprs.Count ; i++ )
            {
                Expression e = new Expression(exprs[i], i == 0, true);
                if (e.Errors.Count > 0)
                {
                    return EvaluateMeasurementExpr.errNAN;
                }
                val = e.Eval();
                if (e.Errors.Count > 0) {
                     return EvaluateMeasurementExpr.errNAN;
                }
            }

            if (val == null) return EvaluateMeasurementExpr.errNAN;
            try
            {
                Convert.ToDouble(val);
            }
            catch
            {
                return EvaluateMeasurementExpr.errNAN;
            }
             return "1";
             
        }

        /// <summary>
        /// Rounds to decimalsNo places when decimalsNo is below 10; 10 or more keeps the full
        /// decimal value.
        /// </summary>
        public string Calculate(string OriginalExpr, int decimalsNo)
        {            
            string expr = ilLIB.Func2Calc(OriginalExpr);
            if (expr == "") return "0";

            List<string> exprs = new List<string>();
            exprs.Add(expr); 

            object val = null;

            for (int i = 0; i < exprs.Count; i++)
            {
                Expression e = new Expression(exprs[i], i == 0, true);
                if (e.Errors.Count > 0)
                {
                    return EvaluateMeasurementExpr.errNAN;
                }
                val = e.Eval();
                if (e.Errors.Count > 0)
                {
                    return EvaluateMeasurementExpr.errNAN;
                }
            }

            if (val == null) return EvaluateMeasurementExpr.errNAN;
            try
            {
                double dval = Convert.ToDouble(val);
                // Infinities are rejected here. NaN, or a value outside the decimal range, makes
                // Convert.ToDecimal throw, and the empty catch turns that into "NAN".
                if (dval == Double.PositiveInfinity || dval == Double.NegativeInfinity) return EvaluateMeasurementExpr.errNAN;
                decimal d = Convert.ToDecimal(val);
                if (decimalsNo < 10) d = bririzoLib.numericExt.Rnd(d, decimalsNo);
                return d.ToString();
            }
            catch { }
            return EvaluateMeasurementExpr.errNAN;            
        }
    }
}
