/*
 * Holds the expressions of one analysed figure part and evaluates them on demand: each Value
 * property recomputes its expression through the spreadsheet evaluator on every read and rounds it
 * to the decimals given at construction.
 */
using EvaluateOnXls;
using bririzoLib;
using HostServices;
using ILVSLib;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdFigures;

namespace alsaNex
{
  public class Msrmnt2dFigAnalysisV2 : IMsrmnt2dFigAnalysisV2
  {
    private  int m_DecimalsNo;

    public  FigItemAnalysisType FigItemAnlssType { get; set; }
    public  vdInsert Label { get; set; }
    public  string ExprC { get { return "1"; } }
    public  string ExprL { get; set; }
    public  string ExprA { get; set; }
    public  string ExprR { get; set; }
    public  double ValueC { get { return 1.0; } }
    public  double ValueL { get { return DoCalc(ExprL); } }
    public  double ValueA { get { return DoCalc(ExprA); } }
    public  double ValueR { get { return DoCalc(ExprR); } }

    public  Msrmnt2dFigAnalysisV2(FigItemAnalysisType figItemAnlssType, int decimalsNo)
    {
      FigItemAnlssType = figItemAnlssType;
      m_DecimalsNo = decimalsNo;
    }


    /// <summary>
    /// Null or empty expressions, and any failure in conversion, evaluation or number conversion,
    /// give 0; a formula result is unwrapped before rounding.
    /// </summary>
    private double DoCalc(string expr)
    {
      if (!string.IsNullOrEmpty(expr))
      {
        try
        {
          EvalOnXls evalOnXls = new EvalOnXls(EvalOnXls.UI2Stored(expr, null), null);
          object res = evalOnXls.Calc(null);
          if (res is FlexCel.Core.TFormula) res = ((FlexCel.Core.TFormula)res).Result;

          return bririzoLib.numericExt.Rnd(res.o2d(), m_DecimalsNo);
        }
        catch 
        {}
      }
      return 0.0;
    }

  }

}
