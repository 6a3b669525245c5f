/*
 * Holds the per-instance results of a 2D measurement calculation: three-slot arrays of result,
 * length and area values with their expression strings, plus counters, a shared parameter value
 * and the figure sets that belong to the instance.
 */
using System.Collections.Generic;
using HostServices;

namespace alsaNex
{
    public class Msrmnt2dInstncCalcResV2
    {     
        public int InstncId            { get; set; }
        public double[] InstncResult { get; set; }
        public string[] InstncResultExpr { get; set; }
        public double[] InstncLength { get; set; }
        public string[] InstncLengthExpr { get; set; }
        public double[] InstncArea { get; set; }
        public string[] InstncAreaExpr { get; set; }

        public int InstncJt            { get; set; }
        public int InstncFs            { get; set; }
        public int InstncCount         { get; set; }
        public bool InstncSameParam     { get; set; }
        public double InstncParamVal    { get; set; }
        public bool InstncMeasureByCountingFigs { get; set; }
        public List<Msrmnt2dFigSet> InstnceFigsSets { get; set; }

        /// <summary>
        /// Every array starts with three zero or empty entries and the figure-set list starts
        /// empty, so callers can index slots 0 to 2 without null checks. InstncJt and InstncFs keep
        /// their default of 0.
        /// </summary>
        public Msrmnt2dInstncCalcResV2(int instnceId)
        {
            InstncId = instnceId;
            InstncResultExpr = new string[3] { string.Empty, string.Empty, string.Empty };
            InstncResult = new double[3] { 0, 0, 0 };
            InstncLengthExpr = new string[3] { string.Empty, string.Empty, string.Empty };
            InstncLength = new double[3] { 0, 0, 0 };
            InstncAreaExpr = new string[3] { string.Empty, string.Empty, string.Empty };
            InstncArea = new double[3] { 0, 0, 0 };
            InstncParamVal = 0;
            InstncSameParam = false;
            InstncMeasureByCountingFigs = false;
            InstncCount = 0;
            InstnceFigsSets = new List<Msrmnt2dFigSet>();
        }
    }
}
