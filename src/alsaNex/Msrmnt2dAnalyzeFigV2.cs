/*
 * Splits one measured drawing figure into analysis items, one each for a side, the enclosed area
 * or a block, each with its length, area and result expressions and its drawn label. The
 * constructor reads the figure's stored expressions, then derives per-side result expressions,
 * then collects labels, and finally builds Items, so each step relies on fields filled by the ones
 * before it. Expressions are handled as text: ROUND wrappers and outer parentheses are stripped
 * and sums are split on their operators. The item for side i therefore pairs the i-th length term
 * with the i-th result term and the i-th length label.
 */
using bririzoLib;
using bririzoMsrmntsBase;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using VectorDraw.Professional.ActionUtilities;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.Utilities;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Serialize;

namespace alsaNex
{
  public class Msrmnt2dAnalyzeFigV2
  {
    /// <summary>
    /// Filled once by the constructor: rectangles give two side items and an area item, other
    /// polylines give one item per side plus an area item, and circles, ellipses, lines, arcs and
    /// inserts give one item.
    /// </summary>
    public List<Msrmnt2dFigAnalysisV2> Items;
    Msrmnt2d m_Msrmnt;
    vdFigure m_Fig;
    int m_InstncJt;

    /// <summary>
    /// Length labels in FigLabelIds order; stays null when the figure has none, and every use
    /// checks for that.
    /// </summary>
    List<vdInsert> m_SideLabels;
    List<string> m_SidesResultExprs;
    vdInsert m_AreaLabel;
    vdInsert m_BlockLabel;

    string m_R;
    string m_L;
    string m_A;

    /// <summary>
    /// True for length measurements, or for any measurement whose instance was drawn by selecting
    /// points or objects, or as a polyline from a point or a rectangle; such figures carry their
    /// results on the sides rather than on the area.
    /// </summary>
    private bool m_InstncTypeIsLinear
    {
      get
      {
        return m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Length ||
          (
            m_InstncJt == (int)avMeasurementTypes.vdsSelectPoints || m_InstncJt == (int)avMeasurementTypes.vdsSelectObjectsVD ||
            m_InstncJt == (int)avMeasurementTypes.vdsPolylineFromPointVD || m_InstncJt == (int)avMeasurementTypes.vdsPolylineFromRectangle
          );
      }
    }

    public Msrmnt2dAnalyzeFigV2(Msrmnt2d msrmnt, vdFigure fig)
    {
      m_Fig = fig;
      m_Msrmnt = msrmnt;
      int miNo = ilLIB.s2i(bririzoLib.vdPrimaryExt.GetXPropStr(fig, "FigMINo"), 0);
      m_InstncJt = msrmnt.MIJobType(miNo);

      Items = new List<Msrmnt2dFigAnalysisV2>();
      // Count measurements always yield 1 per figure, whatever ResultExpr holds.
      m_R = msrmnt.MSRMNTType == (int)Msrmnt2dType.Count ? "1" : GetVal(MsrmntXPropsEnum.ResultExpr);
      m_L = GetVal(MsrmntXPropsEnum.LengthExpr);
      m_A = GetVal(MsrmntXPropsEnum.AreaExpr);

      // Must follow the reads of m_R, m_L and m_A, which it splits; labels are collected before
      // Analyze so that each item can take its label.
      GetSidesResultExprs();

      GetLabels();

      Analyze();
    }

    private void Analyze()
    {
      // Rectangular polylines are tested before the general polyline branch, so they get two side
      // items instead of one per vertex.
      if (m_Fig is vdRect || (m_Fig is vdPolyline && (m_Fig as vdPolyline).IsRect()))
        HandleRect();
      else if (m_Fig is vdPolyline)
        HandlePolyline();
      else if (m_Fig is vdCircle || m_Fig is vdEllipse)
        Items.Add(
          new Msrmnt2dFigAnalysisV2(
            (!m_InstncTypeIsLinear ?
              FigItemAnalysisType.Area :
              FigItemAnalysisType.Lineal)
            , m_Msrmnt.DecimalsNo
            )
          {
            ExprL = m_L,
            ExprA = m_A,
            ExprR = m_InstncTypeIsLinear ? m_SidesResultExprs[0] : m_R,
            Label = m_SideLabels == null ? null : m_SideLabels[0],
          });
      else if (m_Fig is vdLine || m_Fig is vdArc)
        Items.Add(
          new Msrmnt2dFigAnalysisV2(
            (!m_InstncTypeIsLinear ?
             FigItemAnalysisType.Area :
             FigItemAnalysisType.Lineal)
            , m_Msrmnt.DecimalsNo
           )
          {
            ExprL = m_L,
            ExprA = m_A,
            ExprR = m_InstncTypeIsLinear ? m_SidesResultExprs[0] : string.Empty,
            Label = m_SideLabels == null ? null : m_SideLabels[0],
          });
      else if (m_Fig is vdInsert)
        Items.Add(
          new Msrmnt2dFigAnalysisV2(
            FigItemAnalysisType.Block
            , m_Msrmnt.DecimalsNo
            )
          {
            ExprR = m_R,
            Label = m_BlockLabel,
          });
    }

    private void HandleRect()
    {
      // For m_L = "ROUND(2*(3+4);2)", RemoveRound gives "2*(3+4)" and the split gives ["3", "4"],
      // so the two side items get "2*3" and "2*4".
      string[] sides = RemoveRound(m_L).Split(new string[] { "2*(", "+", ")" }, StringSplitOptions.RemoveEmptyEntries);
      Items.Add(new Msrmnt2dFigAnalysisV2(FigItemAnalysisType.Lineal, m_Msrmnt.DecimalsNo) { ExprL = "2*" + sides[0], ExprR = m_InstncTypeIsLinear ? m_SidesResultExprs[0] : string.Empty, Label = m_SideLabels == null ? null : m_SideLabels[0] });
      Items.Add(new Msrmnt2dFigAnalysisV2(FigItemAnalysisType.Lineal, m_Msrmnt.DecimalsNo) { ExprL = "2*" + sides[1], ExprR = m_InstncTypeIsLinear ? m_SidesResultExprs[1] : string.Empty, Label = m_SideLabels == null ? null : m_SideLabels[1] });
      Items.Add(new Msrmnt2dFigAnalysisV2(FigItemAnalysisType.Area, m_Msrmnt.DecimalsNo) { ExprA = m_A, ExprR = m_InstncTypeIsLinear ? string.Empty : m_R, Label = m_AreaLabel });
    }

    private void HandlePolyline()
    {
      vdPolyline f = m_Fig as vdPolyline;
      // A closed polyline has as many sides as vertices and an open one has one fewer, so 4
      // vertices give 4 or 3 sides.
      int sidesNo = f.VertexList.Count;
      if (f.Flag == VdConstPlineFlag.PlFlagOPEN)
        sidesNo--;

      string[] sides = RemoveRound(m_L).Split(new string[] { "(", "+", ")" }, StringSplitOptions.RemoveEmptyEntries);
      sidesNo = Math.Min(sidesNo, sides.Length);
      for (int i = 0; i < sidesNo; i++)
      {
        // An index past the end of m_SidesResultExprs or m_SideLabels throws here; that side's
        // item is skipped and later sides are still tried.
        try
        {
          Items.Add(new Msrmnt2dFigAnalysisV2(FigItemAnalysisType.Lineal, m_Msrmnt.DecimalsNo) { ExprL = sides[i], ExprR = m_InstncTypeIsLinear ? m_SidesResultExprs[i] : string.Empty, Label = m_SideLabels == null ? null : m_SideLabels[i] });
        }
        catch { }
      }
      Items.Add(new Msrmnt2dFigAnalysisV2(FigItemAnalysisType.Area, m_Msrmnt.DecimalsNo) { ExprA = m_A, ExprR = m_InstncTypeIsLinear ? string.Empty : m_R, Label = m_AreaLabel });
    }

    /// <summary>
    /// Cuts m_R into one result per side, in the same order as the length terms that HandleRect and
    /// HandlePolyline split from m_L.
    /// </summary>
    private void GetSidesResultExprs()
    {
      if (m_Msrmnt.MSRMNTType == (int)Msrmnt2dType.Count) return;
      if (m_Fig is vdInsert) return;

      if (!m_InstncTypeIsLinear) return;
      m_SidesResultExprs = new List<string>();
      string figR = m_R;    // no need to check if MSRMNTs is area or volume, area and volume are handled as multiple Lineal m
      if (m_Fig is vdRect || (m_Fig is vdPolyline && (m_Fig as vdPolyline).IsRect()))
      {
        // Reads m_R as a prefix, "2*(", the width, "+", the length, ")" and a rest, then builds
        // one expression per side that keeps the prefix and the rest around "2*" and that side.
        string st1 = ilStandardLIB.StrUpToToken(ref figR, "2*(");
        string w = ilStandardLIB.StrUpToToken(ref figR, "+");
        string l = ilStandardLIB.StrUpToToken(ref figR, ")");
        m_SidesResultExprs.Add(st1 + "2*" + w + figR);
        m_SidesResultExprs.Add(st1 + "2*" + l + figR);
      }
      else if (m_Fig is vdPolyline)
      {
        switch (m_Msrmnt.MSRMNTType)
        {
          case (int)Msrmnt2dType.Length:  // Lineal
            GetSidesOfLengthR();
            break;
          case (int)Msrmnt2dType.Area: // linear area ... (3 για την ακρίβεια)
            GetSidesOfLinearAreaR(figR);
            break;
          case (int)Msrmnt2dType.Volume: // linear volume ...
            GetSidesOfLinearVolumdR();
            break;
        }
      }
      else if (m_Fig is vdCircle || m_Fig is vdEllipse || m_Fig is vdLine || m_Fig is vdArc)
      {
        // Linear μέτρηση ελλειπτικής ή κυκλικής ακμής ή γραμμής ή τόξου
        m_SidesResultExprs.Add(m_R);
      }
    }

    /// <summary>
    /// With lmtSelectPointsAndExtraLength each side is a parenthesised group, so "(a+e)+(b+e)"
    /// yields "a+e" and "b+e"; otherwise every "+" separates sides.
    /// </summary>
    private void GetSidesOfLengthR()
    {
      string figR = m_R;
      string[] results = null;
      if (m_InstncJt == (int)lenMeasuremenstTypes.lmtSelectPointsAndExtraLength)
        results = figR.Split(new string[] { "(", ")+", ")" }, StringSplitOptions.RemoveEmptyEntries);
      else
        results = figR.Split(new string[] { "+" }, StringSplitOptions.RemoveEmptyEntries);

      foreach (string result in results)
        m_SidesResultExprs.Add(result);
    }

    private void GetSidesOfLinearAreaR(string figR)
    {
      // The leading "+" lets the first term split like the rest: "ROUND(a;2)+ROUND(b;2)" gives
      // "(a;2)" and "(b;2)", and ROUND is put back on each.
      string[] results = ("+" + figR).Split(new string[] { "+ROUND" }, StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < results.Length; i++)
        m_SidesResultExprs.Add("ROUND" + results[i]);
    }

    /// <summary>
    /// Expects m_R as a factor, "*", then a parenthesised sum of ROUND terms; the factor is
    /// everything before the first "*", so "h*(ROUND(a;2)+ROUND(b;2))" yields "h*ROUND(a;2)" and
    /// "h*ROUND(b;2)".
    /// </summary>
    private void GetSidesOfLinearVolumdR()
    {
      string figR = m_R;
      int pos = figR.IndexOf("*");
      string volFactor = figR.Substring(0, pos);
      figR = RemoveStartEndParentheses(figR.Remove(0, pos + 1));
      string[] results = ("+" + figR).Split(new string[] { "+ROUND" }, StringSplitOptions.RemoveEmptyEntries);

      for (int i = 0; i < results.Length; i++)
        results[i] = "ROUND" + results[i];
      foreach (string result in results)
        m_SidesResultExprs.Add(volFactor + "*" + result);
    }

    private string GetVal(MsrmntXPropsEnum xprop)
    {
      return RemoveStartEndParentheses(MsrmntXProps.GetMsrmntXPropStr(m_Fig, xprop, "0"));
    }

    private string RemoveStartEndParentheses(string s)
    {
      if (s.StartsWith("(") && s.EndsWith(")"))
        s = s.Remove(s.Length - 1, 1).Remove(0, 1);
      return s;
    }

    /// <summary>
    /// Removes six characters for "ROUND(" and three starting at the next ";", which fits a
    /// one-digit decimals argument; for example "ROUND(a+b;2)" becomes "a+b".
    /// </summary>
    private string RemoveRound(string s)
    {
      while (true)
      {
        int start = s.IndexOf("ROUND");
        if (start < 0) break;
        s = s.Remove(start, 6);
        s = s.Remove(s.IndexOf(";"), 3);
      }
      return s;
    }

    /// <summary>
    /// Looks up each id in FigLabelIds on the figure's own layer; length labels are kept in order,
    /// a count label becomes the block label and any other label becomes the area label, with the
    /// last match winning.
    /// </summary>
    private void GetLabels()
    {
      string[] lblLrFigs = MsrmntXProps.GetMsrmntXPropStr(m_Fig, MsrmntXPropsEnum.FigLabelIds, null).Trim().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
      if (lblLrFigs.Length == 0) return;

      foreach (string lblLrFig in lblLrFigs)
      {
        vdInsert lbl = m_Fig.Layer.GetFigByLrFigId(lblLrFig.ToULong(0)) as vdInsert;

        if (lbl != null)
          if (MlLabelSheet.FigLabelType(lbl) == FigDtlType.length)
          {
            if (m_SideLabels == null)
              m_SideLabels = new List<vdInsert>();
            m_SideLabels.Add(lbl);
          }
          else if (MlLabelSheet.FigLabelType(lbl) == FigDtlType.count)
            m_BlockLabel = lbl;
          else 
            m_AreaLabel = lbl;
      }
    }
  }
}
