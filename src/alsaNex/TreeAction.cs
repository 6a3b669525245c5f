/*
 * Runs the edit of selected measurements from a tree list. DoExecute loads the sheets of the
 * requested measurements, keeps the measurements whose sheet can be opened for editing, reports
 * the others, and passes the kept ones to DoEdit. When the edit form is accepted, UpdateMsrmnts
 * writes names, colours, line weights and labels onto the sheet layers and saves.
 * UpdateMsrmntsTrees then brings the project's cached tables and tree in line. Sheets are unlocked
 * in a finally block whether the edit succeeds, is cancelled or throws.
 */
using DevExpress.Data.Extensions;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using bririzoDrawings;
using bririzoLib;
using bririzoMsrmntsBase;
using bririzoProject;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;

namespace alsaNex
{
  public class TreeAction
  {
    protected TreeList m_TreeList;
    protected IProjectDomainExt m_Proj;

    public TreeAction(IProjectDomainExt proj, TreeList treeList)
    {
      m_TreeList = treeList;
      m_Proj = proj;
    }

    /// <summary>
    /// Collects each selected measurement row's id once, in selection order; rows of other types
    /// are skipped.
    /// </summary>
    private List<Guid> SelectedMsrmntIds(TreeListColumn msrmntIdClmn, TreeListColumn nodeTypeClmn)
    {
      List<Guid> res = new List<Guid>();
      foreach (TreeListNode nd in m_TreeList.Selection)
        if (bririzoLibUtils.IsMeasurementRow(ObjType(nd, nodeTypeClmn)))
        {
          Guid id = new Guid(nd.GetValue(msrmntIdClmn).ToString());
          if (res.IndexOf(id) < 0) res.Add(id);
        }

      return res;
    }

    /// <summary>
    /// Returns an empty string for a null node or an empty cell, so callers can compare without
    /// null checks.
    /// </summary>
    public string ObjType(TreeListNode nd, TreeListColumn nodeTypeClmn)
    {
      if (nd != null && nd.GetValue(nodeTypeClmn) != null)
        return nd.GetValue(nodeTypeClmn).ToString();
      else
        return "";
    }

    /// <summary>
    /// Copies the edited description, label and colour of each modified record into the project's
    /// cached WBS table, measurement tree and 2D measurement table; AcceptChanges leaves those
    /// tables with no pending edits, since UpdateMsrmnts has already saved the data.
    /// </summary>
    private void UpdateMsrmntsTrees(Msrmnts2dEditTree msrmnts2dEditTree)
    {
      DataTable tblMea = m_Proj.MdtrExec(ProjMdtrActions.GetMeasurements2dTable, null, false) as DataTable;
      DataTable tblMsrmnts = m_Proj.MdtrExec(ProjMdtrActions.GetWBSMeasurementsTree, null, false) as DataTable;

      IMsrmnts2dTree msrmnts2dTree = m_Proj.MdtrExec(ProjMdtrActions.GetMsrmnts2dTree, null, false) as IMsrmnts2dTree;

      foreach (IMsrmnt2dTreeNode msrMnt2dTreeNode in msrmnts2dEditTree.MsrmntsTreeNodes)
      {
        Msrmnt2dTreeNode msrmntTreeNode = (Msrmnt2dTreeNode)msrMnt2dTreeNode;
        if (msrmntTreeNode.NodeType == (int)PageTreeNodeType.MsrmntRecord && msrmntTreeNode.IsModified)
        {
          DataRow[] drsMsrmnts = tblMsrmnts.Select(string.Format("MSRMNTGID = '{0}'", msrmntTreeNode.Id));
          foreach (DataRow drMsrmnt in drsMsrmnts)
          {
            drMsrmnt["WPDescr"] = msrmntTreeNode.Descr;
            drMsrmnt["MSRMNTLabel"] = msrmntTreeNode.Label;
            drMsrmnt["MSRMNTColor"] = msrmntTreeNode.Clr;
          }
          tblMsrmnts.AcceptChanges();

          int msrmntInx = msrmnts2dTree.MsrmntsTreeNodes.FindIndex(s => s.Id == msrmntTreeNode.Id);
          if (msrmntInx >= 0)
          {
            msrmnts2dTree.MsrmntsTreeNodes[msrmntInx].Descr = msrmntTreeNode.Descr;
            msrmnts2dTree.MsrmntsTreeNodes[msrmntInx].Label = msrmntTreeNode.Label;
            msrmnts2dTree.MsrmntsTreeNodes[msrmntInx].Clr = msrmntTreeNode.Clr;
          }

          drsMsrmnts = tblMea.Select(string.Format("MSRMNTGID = '{0}'", msrmntTreeNode.Id));
          // Expects the 2D measurement table to hold a row for every modified record.
          drsMsrmnts[0]["MSRMNTDescr"] = msrmntTreeNode.Descr;
          drsMsrmnts[0]["MSRMNTLabel"] = msrmntTreeNode.Label;
          tblMea.AcceptChanges();
        }
      }
    }

    private void DoEdit(List<Guid> msrmntIds, SheetsOperations sheetsOperations)
    {
      // The ids are added to the project group first, because the edit tree is loaded by the
      // group's id.
      m_Proj.ProjectGroup.AddItems(msrmntIds, true);

      Msrmnts2dEditTree msrmnts2dEditTree = new Msrmnts2dEditTree(m_Proj);
      msrmnts2dEditTree.Load(m_Proj.ProjectGroup.Id, true);

      FillTree(msrmnts2dEditTree, sheetsOperations);
      // Clears change flags after FillTree so the line weights it copied do not count as edits;
      // only changes made in the form leave IsModified set.
      msrmnts2dEditTree.ClearChanges();

      if (MsrmntsEditFrm.EditMsrmnts(m_Proj, msrmnts2dEditTree))
        if (UpdateMsrmnts(msrmnts2dEditTree, sheetsOperations))
        {
          UpdateMsrmntsTrees(msrmnts2dEditTree);
          sheetsOperations.RefreshSheets();
        }
    }

    public void DoExecute(List<MsrmntActionInfo> msrmnts)
    {
      List<string> sheetOpRes = new List<string>();
      List<Guid> msrmntIds = new List<Guid>();

      SheetsOperations sheetsOperations = null;

      try
      {
        sheetsOperations = LoadSheets(msrmnts);

        // Each measurement is checked only once; a sheet that cannot be edited adds a message
        // naming the sheet result and the measurement.
        foreach (MsrmntActionInfo msrmntAction in msrmnts)
          if (msrmntIds.IndexOf(msrmntAction.MsrmntId) < 0)
          {
            // 20180223 enabling in use sheets editing
            SheetOperationRes sheetOperationRes = sheetsOperations.GetEditableSheet(msrmntAction.SheetId);

            if (sheetOperationRes.SheetOpRes == SheetOpRes.OperationOk)
              msrmntIds.Add(msrmntAction.MsrmntId);
            else
              sheetOpRes.Add(sheetOperationRes.GetSheetOpResMsg() + " (" + msrmntAction.MsrmntDescr + ")");
          }

        if (sheetOpRes != null)
        {
          StringBuilder sb = new StringBuilder();
          foreach (string s in sheetOpRes)
            sb.AppendLine(s);
          if (sb.Length > 0) ilLIB.MsgBox(sb.ToString());
        }

        // With nothing to edit it returns early, and the finally block still unlocks the sheets.
        if (msrmntIds.Count == 0) return;

        DoEdit(msrmntIds, sheetsOperations);
      }
      finally
      {
        if (sheetsOperations != null)
          sheetsOperations.UnlockSheets();
      }
    }

    /// <summary>
    /// Copies each record's current layer line weight into its node, so the form starts from the
    /// drawn value.
    /// </summary>
    private void FillTree(Msrmnts2dEditTree msrmnts2dEditTree, SheetsOperations sheetsOperations)
    {

      foreach (MsrmntTreeNode nd in msrmnts2dEditTree.MsrmntsTreeNodes)
        if (nd.NodeType == (int)PageTreeNodeType.MsrmntRecord)
        {
          SheetOperationRes sheetProps = sheetsOperations.GetEditableSheet(nd.SheetId);
          vdLayer msrmntLayer = sheetProps.Document.GetLayerOnXProp("MSRMNTGID", nd.Id.ToString());
          nd.LineWeight = msrmntLayer.GetLineWeight();
        }
    }

    /// <summary>
    /// Builds update rows only for modified records and applies the same edits to each
    /// measurement's layer and figures before saving.
    /// </summary>
    private bool UpdateMsrmnts(Msrmnts2dEditTree msrmnts2dEditTree, SheetsOperations sheetsOperations)
    {
      DataSet dsProjDrawings = m_Proj.Services.LoadData(Guid.Empty, null, new DataItem[] { DataItem.Drawings, DataItem.Measurements }, new string[] { m_Proj.ProjGID.ToString(), m_Proj.ProjGID.ToString() },
                                 new object[] { new DrawingsLoadParams() { SkipTreeEx = true, FieldsToLoad = "DRNGProjGID,DRNGGID,DRNGDoc", LoadEmpty = true }, new MsrmntsLoadParams() { FieldsToLoad = "MSRMNTProjGID,MSRMNTGID,MSRMNTDescr,MSRMNTLabel,MSRMNTColor", LoadEmpty = true } });

      DataTable tblMsrmnt = dsProjDrawings.Tables[1];

      MlLabelSheet mlLabelSheet = new MlLabelSheet(m_Proj as ProjectDomain);
      List<Guid> sheetsWithChanges = new List<Guid>();

      List<vdLayer> msrmntLayers = new List<vdLayer>();

      foreach (Msrmnt2dTreeNode msrmntTreeNode in msrmnts2dEditTree.MsrmntsTreeNodes)
        if (msrmntTreeNode.NodeType == (int)PageTreeNodeType.MsrmntRecord && msrmntTreeNode.IsModified)
        {
          // The row is added, accepted and then marked modified, so ADO.NET treats it as an update
          // of an existing measurement rather than an insert.
          DataRow dr = tblMsrmnt.NewRow();
          dr["MSRMNTProjGID"] = m_Proj.ProjGID;
          dr["MSRMNTGID"] = msrmntTreeNode.Id;
          dr["MSRMNTDescr"] = msrmntTreeNode.Descr;
          dr["MSRMNTLabel"] = msrmntTreeNode.Label;
          dr["MSRMNTColor"] = msrmntTreeNode.Clr;
          tblMsrmnt.Rows.Add(dr);
          dr.AcceptChanges();
          dr.SetModified();

          SheetOperationRes sheetOpRes = sheetsOperations.GetEditableSheet(msrmntTreeNode.SheetId);

          vdLayer msrmntLayer = sheetOpRes.Document.GetLayerOnXProp("MSRMNTGID", msrmntTreeNode.Id.ToString());

          // The layer gets a temporary name made of a Guid, an underscore and the new description.
          // After all edits, the loop below removes everything up to the first underscore, and
          // because a Guid string has no underscore only the description remains.
          msrmntLayer.Name = Guid.NewGuid().ToString() + "_" + msrmntTreeNode.Descr;

          msrmntLayers.Add(msrmntLayer);

          msrmntLayer.PenColor = new vdColor(Color.FromArgb(msrmntTreeNode.Clr));
          msrmntLayer.SetLineWeight(msrmntTreeNode.LineWeight);

          vdEntities lrFigures = msrmntLayer.GetReferenceObjects();

          // Auxiliary figures keep their look; the rest take the layer's line weight, its hatch
          // fill colour and, where their pen colour is not by layer, the new colour.
          foreach (vdFigure figure in lrFigures)
          {
            if (AlcMultiline.FigIsAux(figure)) continue;
            figure.SetLineWeight(msrmntLayer);
            IvdHatchFigure ihf = figure as IvdHatchFigure;
            if (ihf != null && ihf.HatchProperties != null)
              if (ihf.HatchProperties.FillColor != msrmntLayer.PenColor)
                ihf.HatchProperties.FillColor.CopyFrom(msrmntLayer.PenColor);

            if (!figure.PenColor.ByLayer)
              figure.PenColor = new vdColor(Color.FromArgb(msrmntTreeNode.Clr));
          }

          // Labels are rebuilt from a measurement object loaded from the layer and given the
          // edited values, so the labels show the new description, label and colour.
          if (mlLabelSheet.MsrmntHasLabels(msrmntLayer))
          {
            // ή όλη η μέτρηση με ολές τις ετικέτες ή καμμιά
            int figsNoMoved = 0;
            IMsrmntBase msrmnt = MsrmntBase.GetMeasurement(m_Proj, msrmntLayer, Guid.Empty);
            msrmnt.MSRMNTDescr = msrmntTreeNode.Descr;
            msrmnt.MSRMNTLabel = msrmntTreeNode.Label;
            msrmnt.MSRMNTColor = msrmntTreeNode.Clr;

            mlLabelSheet.SetMsrmntLabels(msrmnt as MsrmntBase, true, false, ref figsNoMoved);
          }
          // Each changed sheet is listed once for PrepareSheets.
          if (sheetsWithChanges.IndexOf(msrmntTreeNode.SheetId) < 0) sheetsWithChanges.Add(msrmntTreeNode.SheetId);
        }
      foreach (vdLayer msrmntLayer in msrmntLayers)
        msrmntLayer.Name = msrmntLayer.Name.Remove(0, msrmntLayer.Name.IndexOf("_") + 1);

      // 20180306 Enabling Project resources cancelling on error
      sheetsOperations.PrepareSheets(dsProjDrawings.Tables[0], sheetsWithChanges);

      // One SaveData call writes the prepared drawings and the measurement rows together.
      m_Proj.Services.SaveData(m_Proj.OperationId, dsProjDrawings, null);
      return true;
    }

    /// <summary>
    /// Gathers the sheet id of every action, duplicates included, and loads those sheets.
    /// </summary>
    protected SheetsOperations LoadSheets(List<MsrmntActionInfo> msrmnts)
    {
      List<Guid> msrmntIds = new List<Guid>();

      foreach (MsrmntActionInfo msrmnt in msrmnts)
        msrmntIds.Add(msrmnt.SheetId);

      SheetsOperations sheetsOperations = new SheetsOperations(m_Proj);

      sheetsOperations.LoadSheets(msrmntIds);

      return sheetsOperations;
    }
  }
}
