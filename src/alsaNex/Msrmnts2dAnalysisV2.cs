/*
 * Builds a flat analysis list that links work-breakdown items to 2D measurements, their instances
 * and the measured figures, giving each node a quantity and a spreadsheet-style expression.
 * AnalyseWBSItems runs cbAnalyseWBSItems under a wait form. For each measurement-to-work-item row,
 * that callback adds the work-item root node once and then analyses the measurement. A measurement
 * is loaded once, together with its drawing sheet and layer. A composite measurement is computed
 * directly; a drawing measurement is calculated, cached by id and decimal count, and walked
 * instance by instance over the figures on its layer. Formulas are built by putting values or
 * expressions in place of the R, C, L and A variables, evaluated through an Excel-style evaluator
 * and scaled to the work item's unit. Msrmnt2dCalcResV2 is a separate holder for main, left and
 * right line results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using HostServices;

using ILVSLib;
using ILStandardLIB;

using bririzoLib;
using bririzoLib.bririzoServices;

using bririzoMsrmnts;
using bririzoMsrmntsBase;
using bririzoMsrmntsBaseUI;


namespace alsaNex
{
  /// <summary>
  /// Instances keep caches of loaded measurements, sheets, calculated copies and figure analyses
  /// for their whole lifetime, so one instance serves one analysis run over one project.
  /// </summary>
  public class Msrmnts2dAnalysisV2 : IMsrmnts2dAnalysisV2
  {
    IProjectDomainExt m_Proj;
    Dictionary<Guid, vdDocument> m_Sheets;
    Dictionary<Guid, Msrmnt2d> m_MsrmntsLoaded;
    DataSet m_MsrmntDataset;
    /// <summary>
    /// Each access asks Msrmnts2dIntfc again rather than holding a table.
    /// </summary>
    DataTable m_Msrmnts { get { return Msrmnts2dIntfc.Msrmnts2d(m_Proj); } }
    DataSet m_MsrmntData;
    /// <summary>
    /// Tables of the dataset loaded once in the constructor; PrepareMsrmnt copies rows from them by
    /// measurement id.
    /// </summary>
    DataTable m_MsrmntsWPs { get { return m_MsrmntData.Tables[3]; } } // tblMeasurementsWPs
    DataTable m_Instncs { get { return m_MsrmntData.Tables[0]; } }
    DataTable m_InstncsWPs { get { return m_MsrmntData.Tables[1]; } }
    DataTable m_FigAnalysis { get { return m_MsrmntData.Tables[2]; } }
    BindingList<IMsrmnt2dTreeNode> m_Msrmnts2dTree { get { return Msrmnts2dIntfc.Msrmnts2dTree(m_Proj).MsrmntsTreeNodes; } }

    bool m_CheckSums;
    /// <summary>
    /// The list DoAnalyseMsrmnt is currently filling; AnalyseInstnc appends to it, so
    /// DoAnalyseMsrmnt must set it before any instance is analysed.
    /// </summary>
    List<IMsrmnts2dAnalysisNodeV2> m_MsrmntAnalysisTree;
    public List<IMsrmnts2dAnalysisNodeV2> AnalysisTree { get { return m_AnalysisTree; } }
    /// <summary>
    /// Result list in creation order; the hierarchy is rebuilt from ParentId, which points to a
    /// work item, a measurement node or an instance node.
    /// </summary>
    List<IMsrmnts2dAnalysisNodeV2> m_AnalysisTree;
    /// <summary>
    /// Keyed by "measurementId_decimals_figureHandle", so a figure is analysed once per precision
    /// and reused across instances and work-item rows.
    /// </summary>
    Dictionary<string, Msrmnt2dAnalyzeFigV2> m_MsrmntFigs;
    /// <summary>
    /// Keyed by "measurementId_decimals", so the normal pass and the 8-decimal check pass each get
    /// their own calculated copy.
    /// </summary>
    Dictionary<string, Msrmnt2d> m_MsrmntsCalced;

    /// <summary>
    /// The previous cursor is restored in finally, even when the progress callback throws.
    /// </summary>
    public void AnalyseWBSItems(bool checkSums)
    {
      m_CheckSums = checkSums;
      Cursor cursor = Cursor.Current;
      try
      {
        Cursor.Current = Cursors.WaitCursor;
        object cbData = null;
        ilWaitFrm.ShowProgress(cbAnalyseWBSItems, ref cbData);
      }
      finally
      {
        Cursor.Current = cursor;
      }
    }


    /// <summary>
    /// Progress callback: the message shows the current row and the total, e.g. "  3/12". The
    /// return value of 1 is fixed.
    /// </summary>
    public int cbAnalyseWBSItems(ilWaitFrm sender, ref object cbData)
    {
      string wait_msg = ilStandardLIB.RsrcMngr.rsrcGetMessage("PleaseWait");
      int rowN = 0;
      foreach (DataRow dr in m_MsrmntsWPs.Rows)
      {
        rowN++;
        sender.Msg = wait_msg + string.Format("  {0}/{1}", rowN, m_MsrmntsWPs.Rows.Count);

        Guid wbsItemId = new Guid(dr["WPGID"].ToString());

        string wpUnit = null;
        // If the WBS lookup matches zero rows or more than one, wpUnit stays null and no unit
        // conversion is applied.
        if (dr["ConvertToWPUnit"].ToString() == "1") // wbs item has ticked a specific measure type
        {
          DataRow[] wbsDr = m_Proj.WBS.Select(string.Format("WPGID = '{0}'", wbsItemId));
          if (wbsDr.Length == 1)
            wpUnit = wbsDr[0]["WPUnit"].ToString();
        }

        // The root node is added only the first time a work item appears, even when it has several
        // measurement rows.
        List<IMsrmnts2dAnalysisNodeV2> l = m_AnalysisTree.Where(p => p.Id == wbsItemId).ToList();
        if (l.Count == 0)
          m_AnalysisTree.Add(new Msrmnts2dAnalysisNodeV2() { Id = wbsItemId, NodeType = Msrmnts2dAnalysisNodeTypeV2.WPT, Sign = 1 });
        AnalyseMsrmnt(dr, wpUnit, m_CheckSums);
      }
      return 1;
    }


    void AnalyseMsrmnt(DataRow wbsMsrmntDr, string wpUnit, bool checkSums)
    {
      Guid msrmntId = new Guid(wbsMsrmntDr["MSRMNTGID"].ToString());
      Msrmnt2d msrmnt = GetMsrmnt(msrmntId);

      // A composite measurement has no layer to walk. Its expression comes from its stored value,
      // and it gets a coefficient of 1, so no unit conversion.
      if (msrmnt.MSRMNTType == (int)Msrmnt2dType.Composite) // custom measurement
      {
        Msrmnts2dAnalysisNodeV2 n = new Msrmnts2dAnalysisNodeV2() { Id = Guid.NewGuid(), ParentId = new Guid(wbsMsrmntDr["WPGID"].ToString()), NodeId = msrmnt.MSRMNTGID, NodeType = Msrmnts2dAnalysisNodeTypeV2.MSRMNTT, Sign = 1 };
        msrmnt.MSRMNTExpr = ilLIB.Num2Calc(msrmnt.MSRMNTValue.ToString());
        CalcMsrmnt(msrmnt, n, wbsMsrmntDr["Func"] == DBNull.Value ? string.Empty : wbsMsrmntDr["Func"].ToString(), 1);
        m_AnalysisTree.Add(n);
      }
      else // drawing measurement
      {
        List<IMsrmnts2dAnalysisNodeV2> msrmntAnalysisTree = new List<IMsrmnts2dAnalysisNodeV2>();
        DoAnalyseMsrmnt(msrmntAnalysisTree, msrmnt, wbsMsrmntDr, wpUnit, false);
        // The check pass repeats the analysis at 8 decimals. It sums the figure (MFI) quantities
        // and compares them with the measurement node, which is index 0. The difference is rounded
        // to the measurement's decimals: with 2 decimals, 0.004 rounds to 0 and nothing is
        // flagged, while 0.006 becomes 0.01 and flags the normal tree's node.
        if (checkSums)
        {
          List<IMsrmnts2dAnalysisNodeV2> checkSumsTree = new List<IMsrmnts2dAnalysisNodeV2>();
          DoAnalyseMsrmnt(checkSumsTree, msrmnt, wbsMsrmntDr, wpUnit, true);
          // Both passes must produce the same node count, because nodes are paired by index.
          if (msrmntAnalysisTree.Count != checkSumsTree.Count)
            ilLIB.ThrowExceptionSNH("DoCheckSums-1");
          double dSum = 0.0;
          for (int i2 = 0; i2 < msrmntAnalysisTree.Count; i2++)
            if (checkSumsTree[i2].NodeType == Msrmnts2dAnalysisNodeTypeV2.MFI)
              if (!ilLIB.IsZero(checkSumsTree[i2].WbsQnt))
                dSum += checkSumsTree[i2].WbsQnt;
          if (!ilLIB.IsZero(Math.Round(dSum - checkSumsTree[0].WbsQnt, msrmnt.DecimalsNo)))
            msrmntAnalysisTree[0].ChildrenSumDiffers = true;
        }
        m_AnalysisTree.AddRange(msrmntAnalysisTree);
      }
    }
    /// <summary>
    /// Works on a cached calculated duplicate. The decimals on the shared loaded measurement are
    /// changed only for the check pass and are restored in finally.
    /// </summary>
    void DoAnalyseMsrmnt(List<IMsrmnts2dAnalysisNodeV2> msrmntAnalysisTree, Msrmnt2d msrmnt, DataRow wbsMsrmntDr, string wpUnit, bool checkSums)
    {
      m_MsrmntAnalysisTree = msrmntAnalysisTree;
      // Saved because the check pass sets 8 decimals on the measurement that m_MsrmntsLoaded also
      // holds.
      int decimalsNoTmp = msrmnt.DecimalsNo;
      Msrmnt2d objPrev = null;
      try
      {
        if (checkSums)
          msrmnt.SetDecimalsNo(8);
        objPrev = msrmnt;
        // The key is built after SetDecimalsNo, so it carries the precision of this pass.
        string key = string.Format("{0}_{1}", msrmnt.MSRMNTGID, msrmnt.DecimalsNo);
        Msrmnt2d calcedMsrmnt = null;
        if (!m_MsrmntsCalced.TryGetValue(key, out calcedMsrmnt))
        {
          // The measurement is calculated and its changes are accepted before duplicating. The
          // copy keeps the same id and layer, and its decimals are set explicitly.
          msrmnt.Calculate(false, false, true, false);
          msrmnt.MsrmntDataset.AcceptChanges();
          calcedMsrmnt = msrmnt.Duplicate(new MsrmntDuplicateInfo() { ObjPos = 1, KeepSameId = true, KeepSameLayer = true}) as Msrmnt2d;
          calcedMsrmnt.SetDecimalsNo(msrmnt.DecimalsNo);
          m_MsrmntsCalced.Add(key, calcedMsrmnt);
        }
        // From here on only the calculated copy is used; objPrev still refers to the loaded
        // measurement.
        msrmnt = calcedMsrmnt;
        // get coef to convert measure unit to wbs item unit
        double convertToWPUnitCoef = GetConvertToWPUnitCoef(msrmnt, wpUnit);
        // An empty work-item function defaults to "R", the raw measured value.
        string nodeWbsFunc = wbsMsrmntDr["Func"] == DBNull.Value ? string.Empty : wbsMsrmntDr["Func"].ToString();
        if (string.IsNullOrEmpty(nodeWbsFunc))
          nodeWbsFunc = "R";
        // Set when the measurement refers to a custom measurement. The measurement node's quantity
        // then comes from the sum of the instance expressions instead of from CalcMsrmnt.
        bool replaceInstncsWithSummary = !(msrmnt.MSRMNTCustomMeasurementGID == System.Guid.Empty.ToString());
        Msrmnts2dAnalysisNodeV2 msrmntNode = new Msrmnts2dAnalysisNodeV2() { Id = Guid.NewGuid(), ParentId = new Guid(wbsMsrmntDr["WPGID"].ToString()), NodeId = msrmnt.MSRMNTGID, NodeType = Msrmnts2dAnalysisNodeTypeV2.MSRMNTT, Sign = 1, MsrmntPath = GetMsrmntPath(msrmnt.MSRMNTGID) };
        // calc measurement indepedently from instances calculation
        if (!replaceInstncsWithSummary)
          CalcMsrmnt(msrmnt, msrmntNode, nodeWbsFunc, convertToWPUnitCoef);
        // Added before its instances and figures, so it is index 0 of the per-measurement list
        // that the check-sum comparison reads.
        m_MsrmntAnalysisTree.Add(msrmntNode);

        string instncsWbsExpr = string.Empty;
        // read stamps/reference objects
        vdEntities referenceObjects = msrmnt.MSRMNTLayer.GetReferenceObjects();
        // Without reference objects no instance or figure nodes are produced, and instncsWbsExpr
        // stays empty.
        if (referenceObjects.Count > 0)
        {
          // calc instances
          foreach (DataRow dr in msrmnt.TblMeasurementInstances.Rows)
          {
            // Fields of a deleted DataRow cannot be read, so such rows are skipped.
            if (dr.RowState == DataRowState.Deleted)
              continue;
            string instncExpr = AnalyseInstnc(msrmnt, msrmntNode, nodeWbsFunc, referenceObjects, dr, convertToWPUnitCoef);
            // A negative instance expression already starts with "-(" and is appended as is; a
            // positive one is wrapped and joined with "+". For example, "a", then negated "b",
            // then "c" give "(a)-(b)+(c)".
            if (!string.IsNullOrEmpty(instncExpr))
              if (instncExpr[0] == '-') // sign negative
                instncsWbsExpr += instncExpr;
              else
                instncsWbsExpr += (string.IsNullOrEmpty(instncsWbsExpr) ? string.Empty : "+") + "(" + instncExpr + ")";
          } // read instance
        } // referenceObjects.Count > 0
        // replace instances value with summary
        if (replaceInstncsWithSummary)
        {
          double wbsQnt = 0;
          // If evaluation fails, the node keeps the values it was created with.
          if (DoCalc(instncsWbsExpr, msrmnt.DecimalsNo, ref wbsQnt))
          {
            msrmntNode.WbsQnt = wbsQnt;
            msrmntNode.WbsExpression = instncsWbsExpr;
          }
        }
      } // try
      finally
      {
        // Restores the decimals on the loaded measurement, not on the cached copy.
        msrmnt = objPrev;
        msrmnt.SetDecimalsNo(decimalsNoTmp);
      }
    }



    /// <summary>
    /// Conversion applies only to measurement types above Count, and only when the work-item unit
    /// has the same type. The unit coefficient is raised to the power type minus 1: a coefficient
    /// of 100 with type 3 gives 100^2 = 10000. Otherwise the result is 1.
    /// </summary>
    double GetConvertToWPUnitCoef(Msrmnt2d msrmnt, string wpUnit)
    {
      if (msrmnt.MSRMNTType > (int)Msrmnt2dType.Count && !string.IsNullOrEmpty(wpUnit))
        if (msrmnt.MSRMNTType == UnitsLIB.UnitType(BririzoAppServices.Lib.UnitAliases, wpUnit))
        {
          double unit2wpCoef = UnitsLIB.UnitToUnitCoef(BririzoAppServices.Lib.UnitAliases, msrmnt.MSRMNTUnit, wpUnit);
          if (!ilLIB.IsZero(unit2wpCoef - 1))	// wpUnit != msrmntUnit
            return Math.Pow(unit2wpCoef, msrmnt.MSRMNTType - 1);
        }
      return 1;
    }
    /// <summary>
    /// Instance id 0 selects the measurement-level function parameters. Values are passed in R, C,
    /// L, A order, the same order CalcFunc uses.
    /// </summary>
    void CalcMsrmnt(Msrmnt2d msrmnt, Msrmnts2dAnalysisNodeV2 msrmntNode, string wbsFunc, double convertToWPUnitCoef)
    {
      List<MsrmntFuncVar> msrmntFuncVars = msrmnt.GetMsrmntFuncParams(0);
      double[] dMsrmntVal = new double[] { msrmnt.MSRMNTValue, msrmnt.MSRMNTCount, msrmnt.MSRMNTLength, msrmnt.MSRMNTArea };
      string expression = "";
      double value = 0.0;
      CalcFunc(msrmntFuncVars, dMsrmntVal, msrmnt.MSRMNTExpr, wbsFunc, msrmnt.DecimalsNo, ref expression, ref value);

      msrmntNode.WbsQnt = GetVal(value, convertToWPUnitCoef, msrmnt.DecimalsNo, ref expression);
      msrmntNode.WbsExpression = expression;
    }
    /// <summary>
    /// Adds an instance node, then one MFI node per analysis item of each reference figure that
    /// belongs to this instance. It returns the joined item expressions, wrapped as "-(...)" for a
    /// negative instance so the caller can spot the sign.
    /// </summary>
    string AnalyseInstnc(Msrmnt2d msrmnt, Msrmnts2dAnalysisNodeV2 msrmntNode, string wbsFunc, vdEntities ents, DataRow instncRow, double convertToWPUnitCoef)
    {
      int instncId = ilLIB.s2i(instncRow["MIId"].ToString(), 0);
      int sign = msrmnt.MISign(instncId);
      List<MsrmntFuncVar> msrmntFuncVars = msrmnt.GetMsrmntFuncParams(instncId);
      Guid instanceId = Guid.NewGuid();
      Msrmnts2dAnalysisNodeV2 instanceNode = new Msrmnts2dAnalysisNodeV2() { Id = instanceId, ParentId = msrmntNode.Id, NodeType = Msrmnts2dAnalysisNodeTypeV2.ME, Sign = sign };
      CalcInstance(msrmnt, msrmntFuncVars, instanceNode, wbsFunc, instncRow, convertToWPUnitCoef);

      m_MsrmntAnalysisTree.Add(instanceNode);
      string wbsExpr = string.Empty;
      // Msrmnt2dUtils.CalcFig decides whether the figure belongs to this instance; the others are
      // skipped.
      foreach (vdFigure prim in ents)
        if (Msrmnt2dUtils.CalcFig(prim, instncId))
        {
          string figKey = string.Format("{0}_{1}_{2}", msrmnt.MSRMNTGID, msrmnt.DecimalsNo, prim.HandleId);
          Msrmnt2dAnalyzeFigV2 fig = null;
          if (!m_MsrmntFigs.TryGetValue(figKey, out fig))
          {
            fig = new Msrmnt2dAnalyzeFigV2(msrmnt, prim);
            m_MsrmntFigs.Add(figKey, fig);
          }
          foreach (Msrmnt2dFigAnalysisV2 item in fig.Items)
          {
            string itemExpression = string.Empty;
            double itemValue = 0.0;
            string wbsFormulaParams = string.Empty;
            CalcFigWbsFormula(msrmntFuncVars, item, wbsFunc, msrmnt.DecimalsNo, ref itemExpression, ref itemValue, ref wbsFormulaParams);
            // Initializer assignments run in order: WbsQnt calls GetVal, which may wrap
            // itemExpression in ROUND, before WbsExpression and the concatenation below read it.
            Msrmnts2dAnalysisNodeV2 measuredFigureNode = new Msrmnts2dAnalysisNodeV2() { Id = Guid.NewGuid(), ParentId = instanceId, NodeType = Msrmnts2dAnalysisNodeTypeV2.MFI,
              L = MsrmntXProps.GetMsrmntXPropStr(prim, MsrmntXPropsEnum.LengthExpr, "0"),
              LL = MsrmntXProps.GetMsrmntXPropStr(prim, MsrmntXPropsEnum.LengthExpr, "1"),
              LR = MsrmntXProps.GetMsrmntXPropStr(prim, MsrmntXPropsEnum.LengthExpr, "2"),
              Label = item.Label == null ? MsrmntXProps.GetMsrmntXPropStr(prim, MsrmntXPropsEnum.FigHatch) : MsrmntXProps.GetMsrmntXPropStr(item.Label, MsrmntXPropsEnum.LabelNo),
              MsrmnQnt = (sign == 1 ? item.ValueR : -1 * item.ValueR),
              MsrmntExpression = (sign == 1 ? item.ExprR : "-1*(" + item.ExprR + ")"),
              WbsQnt = sign * GetVal(itemValue , convertToWPUnitCoef , msrmnt.DecimalsNo , ref itemExpression),
              WbsExpression = (sign == 1 ? itemExpression : "-1*(" + itemExpression + ")"),
              WbsFormulaParams = wbsFormulaParams, FigItemAnlssType = item.FigItemAnlssType, Sign = sign };
            m_MsrmntAnalysisTree.Add(measuredFigureNode);
            wbsExpr += (string.IsNullOrEmpty(wbsExpr) ? string.Empty : "+") + itemExpression;
          }
        }
      // For example, items "x+y" with sign -1 become "-(x+y)".
      if (!string.IsNullOrEmpty(wbsExpr) && sign == -1)
        wbsExpr = "-(" + wbsExpr + ")";
      return wbsExpr;
    }
    /// <summary>
    /// The quantity is multiplied by the instance sign, but the expression is not; the sign is
    /// applied to expressions by AnalyseInstnc instead.
    /// </summary>
    void CalcInstance(Msrmnt2d msrmnt, List<MsrmntFuncVar> msrmntFuncVars, Msrmnts2dAnalysisNodeV2 instanceNode, string wbsFunc, DataRow instncRow, double convertToWPUnitCoef)
    {
      double[] msrmntVal = new double[] { ilLIB.o2d(instncRow["MIValue"]), ilLIB.o2d(instncRow["MICount"]), ilLIB.o2d(instncRow["MILength"]), ilLIB.o2d(instncRow["MIArea"]) };
      string expression = "";
      double value = 0.0;
      CalcFunc(msrmntFuncVars, msrmntVal, instncRow["MIExpr"].ToString(), wbsFunc, msrmnt.DecimalsNo, ref expression, ref value);
      instanceNode.WbsQnt = instanceNode.Sign * GetVal(value, convertToWPUnitCoef, msrmnt.DecimalsNo, ref expression);
      instanceNode.WbsExpression = expression;
    }

    /// <summary>
    /// The first request loads the measurement and links its layer from the drawing sheet. Sheets
    /// are cached by drawing id, so several measurements on one drawing share one loaded document.
    /// </summary>
    Msrmnt2d GetMsrmnt(Guid msrmntId)
    {
      Msrmnt2d msrmnt = null;

      if (!m_MsrmntsLoaded.TryGetValue(msrmntId, out msrmnt))
      {
        msrmnt = PrepareMsrmnt(msrmntId); // msrmnt has no layer - it is created here
        m_MsrmntsLoaded.Add(msrmntId, msrmnt);

        // load drawing - needed to link stamps (reference objects) with measurement
        vdDocument sheet = null;
        if (!m_Sheets.TryGetValue(msrmnt.MSRMNTDRNGGID, out sheet))
        {
          DataTable dTab = m_Proj.ProjectDrawingsManagement.LoadDoc(msrmnt.MSRMNTDRNGGID, true);
          // Only the first row of the loaded drawing table is used.
          sheet = m_Proj.ProjectDrawingsManagement.m_Drawings.DocFromDataRow(dTab.Rows[0], "");
          m_Sheets.Add(msrmnt.MSRMNTDRNGGID, sheet);
        }
        msrmnt.MSRMNTLayer = sheet.GetLayerOnXProp("MSRMNTGID", msrmnt.MSRMNTGID.ToString());
      }

      return msrmnt;
    }
    /// <summary>
    /// The first call loads one measurement only to obtain an empty-shaped dataset. Each call then
    /// refills that shared dataset with this measurement's rows and loads the measurement from it.
    /// </summary>
    Msrmnt2d PrepareMsrmnt(Guid msrmntId)
    {
      if (m_MsrmntDataset == null)
        m_MsrmntDataset = MsrmntBase.LoadMeasurement(Guid.Empty, m_Proj, msrmntId, MsrmntClassType.Msrmnt2d, null).MsrmntDataset; // create dataset
      

      // The order must match the table order of m_MsrmntDataset, because destination tables are
      // taken by index; each filter field pairs with the source table at the same position.
      DataTable[] dataTabs = { m_Msrmnts, m_MsrmntsWPs, m_Instncs, m_InstncsWPs, m_FigAnalysis };
      string[] fldNames = { "MSRMNTGID", "MSRMNTGID", "MIMeasurementGID", "MSRMNTGID", "MFAMeasurementGID" };
      for (int i = 0; i < dataTabs.Length; i++)
      {
        DataTable dataTabDst = m_MsrmntDataset.Tables[i];
        // Cleared first so rows of a previously prepared measurement are not mixed in.
        // AcceptChanges leaves the imported rows in the Unchanged state.
        dataTabDst.Clear();
        DataRow[] drSrc = dataTabs[i].Select(string.Format("{0} = '{1}'", fldNames[i], msrmntId));
        foreach (DataRow dr in drSrc)
          dataTabDst.ImportRow(dr);
        dataTabDst.AcceptChanges();
      }
      return MsrmntBase.LoadMeasurement(Guid.Empty, m_Proj, msrmntId, MsrmntClassType.Msrmnt2d, null, null, m_MsrmntDataset) as Msrmnt2d;
    }
    static TemplateParams m_TemplateParams = new TemplateParams();

    /// <summary>
    /// The measurement-to-work-item data is loaded once here; the measurement dataset is created on
    /// first use in PrepareMsrmnt.
    /// </summary>
    public Msrmnts2dAnalysisV2(IProjectDomainExt proj)
    {
      m_Proj = proj;
      m_Sheets = new Dictionary<Guid, vdDocument>();
      m_MsrmntsLoaded = new Dictionary<Guid, Msrmnt2d>();
      m_MsrmntDataset = null;
      m_AnalysisTree = new List<IMsrmnts2dAnalysisNodeV2>();
      m_MsrmntFigs = new Dictionary<string, Msrmnt2dAnalyzeFigV2>();
      m_MsrmntsCalced = new Dictionary<string, Msrmnt2d>();

      m_MsrmntData = Msrmnt2dUtils.SelectMsrmntsXWBSWPs(m_Proj, null).MsrmntDataset;
    }


    /// <summary>
    /// "R" (any case) or an empty function returns the raw value and expression, or the value's
    /// text if the expression is null. Otherwise R, C, L and A are either added as temporary
    /// variables or replaced textually with the measurement expression and the count, length and
    /// area values. The result is then evaluated.
    /// </summary>
    void CalcFunc(List<MsrmntFuncVar> msrmntFuncVars, double[] msrmntVal, string msrmntExpr, string wbsFunc, int decimalsNo, ref string expression, ref double value)
    {
      if (string.IsNullOrEmpty(wbsFunc) || string.Compare(wbsFunc, "R", true) == 0)
      {
        value = msrmntVal[0];
        expression = msrmntExpr == null ? value.ToString() : msrmntExpr;
      }
      else
      {
        bool addedMsrmntFuncVars = false;
        string dummy = string.Empty;
        try
        {
          string wfStr = wbsFunc;
          if (string.IsNullOrEmpty(msrmntExpr))
          {
            // These four variables are appended at the end and removed again in finally, so the
            // caller's list is left as it was.
            msrmntFuncVars.Add(new MsrmntFuncVar("R", msrmntVal[0], true));
            msrmntFuncVars.Add(new MsrmntFuncVar("C", msrmntVal[1], false));
            msrmntFuncVars.Add(new MsrmntFuncVar("L", msrmntVal[2], false));
            msrmntFuncVars.Add(new MsrmntFuncVar("A", msrmntVal[3], false));
            addedMsrmntFuncVars = true;
          }
          else
            wfStr = ReplaceVarsWithExpressions(wfStr, new string[] { msrmntExpr, msrmntVal[1].ToString(), msrmntVal[2].ToString(), msrmntVal[3].ToString() }, ref dummy);
          dummy = string.Empty;
          MeasurementsAnalysis.ReplaceVariables(msrmntFuncVars, ref wfStr, ref dummy);
          expression = ilLIB.Func2Calc(wfStr);
          // On a failed evaluation the expression is cleared, which signals failure to the caller.
          if (!DoCalc(expression, decimalsNo, ref value))
            expression = string.Empty;
        } // try
        finally
        {
          if (addedMsrmntFuncVars)
            for (int i = 0; i < 4; i++)
              msrmntFuncVars.RemoveAt(msrmntFuncVars.Count - 1);
        }
      }
    }


    /// <summary>
    /// Each figure item supplies its own R, C, L and A expressions. prms receives the letters that
    /// occurred in the function, e.g. "RA" for "R*A".
    /// </summary>
    void CalcFigWbsFormula(List<MsrmntFuncVar> msrmntFuncVars, Msrmnt2dFigAnalysisV2 msrmnt2DFigAnalysisV2, string wbsFunc, int decimalsNo, ref string expression, ref double value, ref string prms)
    {

      string wfStr = string.IsNullOrEmpty(wbsFunc) ? "R" : wbsFunc;
      prms = "";
      wfStr = ReplaceVarsWithExpressions(wfStr, new string[] { msrmnt2DFigAnalysisV2.ExprR, msrmnt2DFigAnalysisV2.ExprC, msrmnt2DFigAnalysisV2.ExprL, msrmnt2DFigAnalysisV2.ExprA }, ref prms);
      string wbsFormulaParams =  string.Empty;
      MeasurementsAnalysis.ReplaceVariables(msrmntFuncVars, ref wfStr , ref wbsFormulaParams);
      expression = ilLIB.Func2Calc(wfStr);

      if (!DoCalc(expression, decimalsNo, ref value))
        expression = string.Empty;
    }
    /// <summary>
    /// The formula is converted to stored form and evaluated; a formula result is unwrapped and
    /// rounded. The method returns true only for a double result. An exception yields 0 and false.
    /// </summary>
    bool DoCalc(string wbsFormula, int decimalsNo, ref double value)
    {
      try
      {
        var evalOnXlsApp = new EvaluateOnXls.EvalOnXls(EvaluateOnXls.EvalOnXls.UI2Stored(wbsFormula));
        object obj = evalOnXlsApp.Calc();
        if (obj is FlexCel.Core.TFormula)
          obj = (obj as FlexCel.Core.TFormula).Result;
        value = numericExt.Rnd(ilLIB.o2d(obj), decimalsNo);	// accuracy
        return obj is double;
      }
      catch
      {
        value = 0.0;
      }
      return false;
    }
    /// <summary>
    /// The formula is padded with '$' so neighbour checks at idx-1 and idx+1 stay in range. The
    /// first pass marks standalone letters with placeholders; the second pass replaces the
    /// placeholders, so letters inside inserted expressions are never substituted again. For
    /// example, "R*C" with expressions "2+3" and "4" becomes "$%*!$", then "(2+3)*(4)", with prms
    /// "RC". The R in "AREA" and the L in "L1" stay unchanged.
    /// </summary>
    string ReplaceVarsWithExpressions(string wbsFormula, string[] varsExprs, ref string prms)
    {
      prms = string.Empty;
      wbsFormula = '$' + wbsFormula + '$';
      string[] varNames = new string[] { "R", "C", "L", "A" };
      string[] binVarNames = new string[] { "%", "!", "#", "@" };
      for (int i = 0; i < varNames.Length; i++)
      {
        int startIndex = 0;
        int idx = 1;
        while (idx > 0)
        {
          idx = wbsFormula.IndexOf(varNames[i], startIndex, StringComparison.InvariantCultureIgnoreCase);
          if (idx < 0)
            break;
          startIndex = idx + 1;
          char nextCh = wbsFormula[idx + 1]; // no surrounding letter, no following digit
          // A letter is a variable only if it has no ASCII letter on either side and is not
          // followed by a digit.
          if (!ilLIB.IsASCIILetter(nextCh) && !ilLIB.IsASCIILetter(wbsFormula[idx - 1]) && ((nextCh < '0') || (nextCh > '9')))
          {
            wbsFormula = wbsFormula.Remove(idx, 1);
            wbsFormula = wbsFormula.Insert(idx, binVarNames[i]);
          }
        } // while
      }
      for (int i = 0; i < binVarNames.Length; i++)
        while (true)
        {
          int idx = wbsFormula.IndexOf(binVarNames[i]);
          if (idx < 0)
            break;
          wbsFormula = wbsFormula.Remove(idx, 1);
          // A variable whose expression is null or empty becomes "0".
          wbsFormula = wbsFormula.Insert(idx, !string.IsNullOrEmpty(varsExprs[i]) ? "(" + varsExprs[i] + ")" : "0");
          string varName = varNames[i];
          if (prms.IndexOf(varName) < 0)
            prms += varName;
        }

      // Removes the two '$' pads added at the start.
      wbsFormula = wbsFormula.Remove(wbsFormula.Length - 1, 1).Remove(0, 1);
      return wbsFormula;
    }

    /// <summary>
    /// With a coefficient of 10000, a value of 1.23456 and 2 decimals, the result is 12345.6 and
    /// the expression becomes "ROUND(10000*(expr);2)". A coefficient of 1 leaves both unchanged.
    /// </summary>
    double GetVal(double value, double convertToWPUnitCoef, int decimalsNo, ref string expression)
    {
      if (!ilLIB.IsZero(convertToWPUnitCoef - 1))
      {
        expression = string.Format("ROUND({0}*({1});{2})", convertToWPUnitCoef, expression, decimalsNo);
        return numericExt.Rnd(value * convertToWPUnitCoef, decimalsNo);
      }
      return value;
    }

    /// <summary>
    /// Walks up the measurement tree through ParentId. It joins the ancestors' descriptions with
    /// "\" and leaves out the measurement's own description: for A &gt; B &gt; M the result is
    /// "A\B".
    /// </summary>
    string GetMsrmntPath(Guid msrmntId)
    {
      string retval = string.Empty;
      IMsrmnt2dTreeNode item = m_Msrmnts2dTree.Where(s => s.Id == msrmntId).FirstOrDefault();
      while (item != null)
      {
        item = m_Msrmnts2dTree.Where(s => s.Id == item.ParentId).FirstOrDefault();
        if (item != null)
          retval = item.Descr + (string.IsNullOrEmpty(retval) ? string.Empty : "\\") + retval;
      }
      return retval;
    }
  }  //Msrmnts2dAnalysisV2



  /// <summary>
  /// Arrays hold three entries, indexed main, left and right line. The expressions start as empty
  /// strings rather than null.
  /// </summary>
  public class Msrmnt2dCalcResV2
  {
    public double[] MsrmntResult { get; set; } // 0 main, 1 left, 2 right line
    public string[] MsrmntExpr { get; set; } // 0->2
    public double[] MsrmntLength { get; set; } // 0 main, 1 left, 2 right line
    public double[] MsrmntArea { get; set; } // 0 main, 1 left, 2 right line
    public int MsrmntCount { get; set; }
    public List<Msrmnt2dInstncCalcResV2> MsrmntInstncs { get; set; }
    public Msrmnt2dCalcResV2()
    {
      MsrmntResult = new double[3];
      MsrmntExpr = new string[] { string.Empty, string.Empty, string.Empty };
      MsrmntLength = new double[3];
      MsrmntArea = new double[3];
      MsrmntCount = 0;
      MsrmntInstncs = new List<Msrmnt2dInstncCalcResV2>();
    }
  }  // Msrmnt2dCalcResV2
}
