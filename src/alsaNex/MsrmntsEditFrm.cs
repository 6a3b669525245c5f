/*
 * A modal dialog edits measurement nodes in a DevExpress TreeList, which turns the flat
 * MsrmntsTreeNodes list into a hierarchy through Id and ParentId. EditMsrmnts creates the form,
 * shows it over the main form and reports whether it closed with OK. Load restores the saved
 * layout, fills the line-weight combo and images, hooks the tree events and binds the data through
 * RefreshTree. Only measurement-record rows can be edited; the other rows show blank cells except
 * Description. Save, Fill down and Renumber commit any open cell edit or clear sorting, then run a
 * node operation across the whole tree.
 */
using DevExpress.XtraBars;
using DevExpress.XtraTreeList.Nodes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;

namespace alsaNex
{
  public partial class MsrmntsEditFrm : ILVSLib.ilForm
  {
    #region Construction
    /// <summary>
    /// Leaves m_Proj and m_Msrmnts2dEditTree null; the tree data arrives only through the other
    /// constructor.
    /// </summary>
    public MsrmntsEditFrm() : base()
    {
      InitializeComponent();
    }
    /// <summary>
    /// proj.OperationId goes to the base form. msrmnts2dTree is kept, and its MsrmntsTreeNodes
    /// becomes the tree's data source in RefreshTree. The tree also gets a ResetLayout popup item.
    /// </summary>
    public MsrmntsEditFrm(bririzoLib.IProjectDomainExt proj, Msrmnts2dEditTree msrmnts2dTree) : base(proj.OperationId)
    {
      InitializeComponent();
      m_Proj = proj;
      m_Msrmnts2dEditTree = msrmnts2dTree;

      PrepareDXPopupMenuItem(tlMsrmntsEdit, "ResetLayout");

    }
    public override void SetControlsLayoutVersion()
    {
      // The base call comes first, so these two version strings replace any value it sets.
      base.SetControlsLayoutVersion();
      FrmLayoutVersion = "109FFF88-FAD1-446F-A444-CAD3A3FE7645";
      tlMsrmntsEdit.OptionsLayout.LayoutVersion = "A89118E9-3668-45EF-B901-6094E29123DA";
    }
    #endregion
    #region Properties
    /// <summary>
    /// True only when the focused row is a measurement record and the focused column is Line weight
    /// or Color. SetButtons uses it to enable the button, and bbiFillDown_ItemClick checks it again
    /// before running.
    /// </summary>
    private bool EnableFillDown 
    {
      get 
      {
                  return NodeType(tlMsrmntsEdit.FocusedNode) == (int)HostServices.PageTreeNodeType.MsrmntRecord
                 && (tlMsrmntsEdit.FocusedColumn == tlcLineWeight || tlMsrmntsEdit.FocusedColumn == tlcClr);
      }
    }
    #endregion
    /// <summary>
    /// Image-list indices stay -1 until SetupImages runs. IndexOfKey also returns -1 for a missing
    /// key, and that leaves the node without an image.
    /// </summary>
    int m_FolderImageId = -1;
    int m_DrawingImageId = -1;
    int m_MeasurementImageId = -1;
    int m_MeasurementsSheetImageId = -1;

    public bririzoLib.IProjectDomainExt m_Proj;

    public Msrmnts2dEditTree m_Msrmnts2dEditTree;

    #region Έκθεση εξισώσεων σε Excel
    private List<EvaluateOnXls.EvalOnXlsAppFld> m_Fields = null;

    /// <summary>
    /// Built on first access and cached afterwards. It holds one field per resource string in
    /// category 'Fields', sorted by Name. Code is the resource name, and Name is the text resolved
    /// from that row.
    /// </summary>
    public List<EvaluateOnXls.EvalOnXlsAppFld> Fields
    {
      get
      {
        if (m_Fields == null)
        {
          m_Fields = new List<EvaluateOnXls.EvalOnXlsAppFld>();
          DataRow[] rows = ILStandardLIB.ilStandardLIB.RsrcMngr.ResourceStrings.Select("Categ = 'Fields'", "Name Asc");
          foreach (DataRow row in rows)
            m_Fields.Add(new EvaluateOnXls.EvalOnXlsAppFld() { Code = row["Name"].ToString(), Name = ILStandardLIB.ilStandardLIB.RsrcMngr.rsrcGetFromRow(row) });
        }
        return m_Fields;
      }
    }
    #endregion
    #region Implementation

    public static bool EditMsrmnts(bririzoLib.IProjectDomainExt proj, Msrmnts2dEditTree msrmnts2dEditTree)
    {
      // The using block disposes the form after ShowDialog returns. Only bbiSave_ItemClick sets
      // OK, and only after CheckDescriptions passes.
      using (MsrmntsEditFrm frm = new MsrmntsEditFrm(proj, msrmnts2dEditTree))
        return frm.ShowDialog(ILVSLib.ilLIB.MainForm) == DialogResult.OK;
    }

    protected override void HandleDXItemOnClick(object sender, EventArgs args)
    {
      // Any popup item click, such as ResetLayout, is followed by a full rebind of the tree.
      base.HandleDXItemOnClick(sender, args);
      RefreshTree();
    }

    private void MsrmntsEditFrm_Load(object sender, EventArgs e)
    {
      ILVSLib.ilLIB.RestoreControlLayout(this, "Extraxion");

      // The order matters. SetupImages must run before SetupTree, because the GetSelectImage
      // handler reads the indices. RefreshTree binds the data last, once all handlers are
      // attached.
      PrepareControls(bmMsrmntsEdit, null, null, false);
      tlMsrmntsEdit.OptionsMenu.ShowExpandCollapseItems = false;

      tlMsrmntsEdit.KeyDown += TlMsrmntsEdit_KeyDown;

      bririzoLib.MsrmntLines.BuildLineWeights(riLineWeights);

      SetupImages();
      SetupTree();
      RefreshTree();
    }

    /// <summary>
    /// Enter on a read-only row skips to the next visible column. For example, with four visible
    /// columns and focus on index 3 (3 == 4 - 1), focus moves to the next node and back to column
    /// 0. When no node is focused, CellIsReadOnly returns false and nothing happens.
    /// </summary>
    private void TlMsrmntsEdit_KeyDown(object sender, KeyEventArgs e)
    {
      DevExpress.XtraTreeList.TreeList tl = sender as DevExpress.XtraTreeList.TreeList;
      if (e.KeyData == Keys.Return)
        if (CellIsReadOnly(tl.FocusedNode))
        {
          int colIndex = tl.FocusedColumn.VisibleIndex;
          if (colIndex == tl.VisibleColumns.Count - 1)
          {
            tl.MoveNext();
            tl.FocusedColumn = tl.VisibleColumns[0];
          }
          else
            tl.FocusedColumn = tl.VisibleColumns[colIndex + 1];
        }
    }

    private void MsrmntsEditFrm_FormClosing(object sender, FormClosingEventArgs e)
    {
      ILVSLib.ilLIB.SaveControlLayout(this, "Extraxion", null);
    }

    private void SetupImages()
    {
      ImageList il = bmMsrmntsEdit.Images as ImageList;
      // The four images are loaded into the bar manager's image list by name, and their indices
      // are then looked up by the same keys.
      ILStandardLIB.ilStandardLIB.RsrcMngr.LoadImages(il, "FolderDrawing_16;MeasurementItem_16;SheetNode_16;DrawingNode_16");

      m_FolderImageId = il.Images.IndexOfKey("FolderDrawing_16");
      m_DrawingImageId = il.Images.IndexOfKey("DrawingNode_16");
      m_MeasurementsSheetImageId = il.Images.IndexOfKey("SheetNode_16");
      m_MeasurementImageId = il.Images.IndexOfKey("MeasurementItem_16");
    }

    #region Tree
    private void SetupTree()
    {
      // Rows whose ParentId equals Guid.Empty become root nodes.
      tlMsrmntsEdit.KeyFieldName = "Id";
      tlMsrmntsEdit.ParentFieldName = "ParentId";
      tlMsrmntsEdit.RootValue = Guid.Empty;

      tlMsrmntsEdit.GetSelectImage += new DevExpress.XtraTreeList.GetSelectImageEventHandler(tlMsrmntsEdit_GetSelectImage);

      tlMsrmntsEdit.CustomNodeCellEdit += TlMsrmntsEdit_CustomNodeCellEdit;
      tlMsrmntsEdit.NodeCellStyle += tlMsrmntsEdit_NodeCellStyle;
      tlMsrmntsEdit.ShowingEditor += tlMsrmntsEdit_ShowingEditor;

      tlMsrmntsEdit.FocusedNodeChanged += tlMsrmntsEdit_FocusedNodeChanged;
      tlMsrmntsEdit.FocusedColumnChanged += tlMsrmntsEdit_FocusedColumnChanged;

    }

    private void tlMsrmntsEdit_FocusedColumnChanged(object sender, DevExpress.XtraTreeList.FocusedColumnChangedEventArgs e)
    {
      SetButtons();
    }

    private void tlMsrmntsEdit_FocusedNodeChanged(object sender, DevExpress.XtraTreeList.FocusedNodeChangedEventArgs e)
    {
      SetButtons();
    }

    /// <summary>
    /// A null node counts as editable. Any other node is read-only unless its type is MsrmntRecord.
    /// </summary>
    private bool CellIsReadOnly(TreeListNode nd) 
    {
      if (nd != null)
        return NodeType(nd) != (int)HostServices.PageTreeNodeType.MsrmntRecord;
      else
        return false;
    }

    private void TlMsrmntsEdit_CustomNodeCellEdit(object sender, DevExpress.XtraTreeList.GetCustomNodeCellEditEventArgs e)
    {
      if (CellIsReadOnly(e.Node))
      {
        // Every column except Descr gets riDisabledCell on read-only rows. Its CustomDisplayText
        // handler empties the text, so those cells show nothing.
        if (e.Column.FieldName != "Descr")
       e.RepositoryItem = riDisabledCell;
      }
    }

    private void tlMsrmntsEdit_ShowingEditor(object sender, CancelEventArgs e)
    {
      // This also blocks the Descr column on read-only rows, so only measurement records can be
      // edited.
      e.Cancel = CellIsReadOnly(tlMsrmntsEdit.FocusedNode);
    }

    private void tlMsrmntsEdit_NodeCellStyle(object sender, DevExpress.XtraTreeList.GetCustomNodeCellStyleEventArgs e)
    {
      if (CellIsReadOnly(e.Node))
        e.Appearance.BackColor = ILVSLib.ilLIB.MainFrmIntfc.DefAppearance.BackColor;
    }

    private void riDisabledCell_CustomDisplayText(object sender, DevExpress.XtraEditors.Controls.CustomDisplayTextEventArgs e)
    {
      e.DisplayText = String.Empty;
    }

    private void RefreshTree()
    {
      try
      {
        tlMsrmntsEdit.BeginUpdate();
        // The old data source is detached and the nodes cleared before rebinding, so no nodes from
        // the previous binding remain.
        ILVSLib.ilUIUtils.AssignDataSource(tlMsrmntsEdit, (object)null);
        tlMsrmntsEdit.ClearNodes();
        tlMsrmntsEdit.KeyFieldName = "Id";
        tlMsrmntsEdit.ParentFieldName = "ParentId";
        tlMsrmntsEdit.RootValue = Guid.Empty;

        ILVSLib.ilUIUtils.AssignDataSource(tlMsrmntsEdit, m_Msrmnts2dEditTree.MsrmntsTreeNodes);

        // Siblings are shown in Pos order. ForceInitialize builds the nodes now, so ExpandAll has
        // nodes to expand inside the same update block.
        tlcPos.SortOrder = SortOrder.Ascending;
        tlMsrmntsEdit.ForceInitialize();
        tlMsrmntsEdit.ExpandAll();
        tlMsrmntsEdit.EndUpdate();

        tlMsrmntsEdit.OptionsNavigation.EnterMovesNextColumn = true;
        tlMsrmntsEdit.OptionsNavigation.AutoMoveRowFocus = true;
        tlMsrmntsEdit.OptionsNavigation.UseTabKey = true;

        tlMsrmntsEdit.OptionsSelection.InvertSelection = true;

        tlcNodeType.OptionsColumn.ShowInCustomizationForm = false;
        tlcMsrmntType.OptionsColumn.ShowInCustomizationForm = false;
      }
      finally
      {
      }

    }

    private void tlMsrmntsEdit_GetSelectImage(object sender, DevExpress.XtraTreeList.GetSelectImageEventArgs e)
    {
      if (e.Node != null)
      {
        // An unreadable NodeType becomes -1 and falls to default, so no image is set. A record
        // gets the measurement image only when its type lies in the inclusive range Count..Volume.
        switch (ILVSLib.ilLIB.ToInt(e.Node.GetValue(tlcNodeType), -1))
        {
          case (int)HostServices.PageTreeNodeType.PageFolder:
            e.NodeImageIndex = m_FolderImageId;
            break;
          case (int)HostServices.PageTreeNodeType.PageDrawing:
            e.NodeImageIndex = m_DrawingImageId;
            break;
          case (int)HostServices.PageTreeNodeType.RebarsDrawing:
            e.NodeImageIndex = m_MeasurementsSheetImageId;
            break;
          case (int)HostServices.PageTreeNodeType.MsrmntRecord:
            int msrmntType = ILVSLib.ilLIB.ToInt(e.Node.GetValue(tlcMsrmntType), 0);
            if (msrmntType >= (int)HostServices.Msrmnt2dType.Count && msrmntType <= (int)HostServices.Msrmnt2dType.Volume)
              e.NodeImageIndex = m_MeasurementImageId;
            break;
          default:
            break;
        }
      }
    }

    #endregion

    #region Common methods launched by the members
    /// <summary>
    /// Returns 0 for a null node or a value that cannot be converted.
    /// </summary>
    public int NodeType(TreeListNode nd)
    {
      if (nd != null)
        return ILVSLib.ilLIB.ToInt(nd.GetValue(tlcNodeType), 0);
      return 0;
    }

    #endregion

    #region Check for same description in same parent
    private bool CheckDescriptions()
    {
      string sameDescr = String.Empty;
      // Records are grouped by upper-cased Descr and ParentId. For example, "Wall" and "WALL"
      // under the same parent form one group of Count 2, which is reported as "Wall". If that
      // group's Descr is null or empty, sameDescr stays empty and checking continues.
      var duplicateGroups =
        from msrmnt in m_Msrmnts2dEditTree.MsrmntsTreeNodes.ToList().FindAll(msrmnt=>msrmnt.NodeType == (int)HostServices.PageTreeNodeType.MsrmntRecord)
        group msrmnt by new { Descr = msrmnt.Descr?.ToUpper(), msrmnt.ParentId} into g
        select new { Descr = g.First().Descr, ParentId = g.Key.ParentId, Count = g.Count() };

      foreach (var duplicate in duplicateGroups)
        if (duplicate.Count > 1)
        {
          sameDescr = duplicate.Descr;
          break;
        }

      // CheckMsrmntNames walks all nodes only when no duplicate was found. Any exception it throws
      // becomes the reported text, so the method returns false.
      if (String.IsNullOrEmpty(sameDescr))
        try
        {
          tlMsrmntsEdit.BeginUpdate();
          Cursor.Current = Cursors.WaitCursor;
          var op = new CheckMsrmntNames(this);
          tlMsrmntsEdit.NodesIterator.DoOperation(op);
        }
        catch (Exception ex)
        {
          sameDescr = ex.Message;
        }
        finally
        {
          Cursor.Current = Cursors.Default;
          tlMsrmntsEdit.EndUpdate();
        }

      if (!String.IsNullOrEmpty(sameDescr))
      {
        // The message is the resource text followed by the offending name or error in parentheses.
        ILVSLib.ilLIB.MsgBox(ILStandardLIB.ilStandardLIB.RsrcMngr.GetStrRsrc("SameMsrmntsDescription") + " (" + sameDescr + ")");
        return false;
      }
      return true;

    }
    #endregion
    #endregion


    private void bbiSave_ItemClick(object sender, ItemClickEventArgs e)
    {
      // PostEditor writes the open cell's value to the data before CheckDescriptions reads
      // MsrmntsTreeNodes. Setting DialogResult then closes the modal form.
      tlMsrmntsEdit.PostEditor();
      tlMsrmntsEdit.CloseEditor();
      if (CheckDescriptions())
        DialogResult = DialogResult.OK;
    }

    private void bbiFillDown_ItemClick(object sender, ItemClickEventArgs e)
    {
      if (!EnableFillDown)
        return;
      tlMsrmntsEdit.PostEditor();
      tlMsrmntsEdit.CloseEditor();
      try
      {
        Cursor.Current = Cursors.WaitCursor;
        // FillDownValues receives the focused node and column, the starting point and the field to
        // copy.
        FillDownValues op = new FillDownValues(this,
          tlMsrmntsEdit.FocusedNode,
          tlMsrmntsEdit.FocusedColumn
          );
        tlMsrmntsEdit.BeginUpdate();
        tlMsrmntsEdit.NodesIterator.DoOperation(op);
        tlMsrmntsEdit.EndUpdate();
      }
      finally
      {
        Cursor.Current = Cursors.Default;
      }
    }

    private void SetButtons()
    {
      bbiFillDown.Enabled = EnableFillDown;
    }

    private void bbiRenumber_ItemClick(object sender, ItemClickEventArgs e)
    {
      // A null or empty formula means the user gave none, and nothing changes.
      string formula = ILVSLib.EvalOnXlsFrm.GetXlsFormula(Guid.Empty, "Extraxion", Fields);
      if (!String.IsNullOrEmpty(formula))
      {
        // Sorting is cleared before MsrmntEditRenumber walks every node with the Description
        // column and the formula. It is not restored afterwards.
        tlMsrmntsEdit.ClearSorting();
        var op = new MsrmntEditRenumber(this, tlcDescr, formula);
        tlMsrmntsEdit.BeginUpdate();
        try
        {
          tlMsrmntsEdit.NodesIterator.DoOperation(op);
        }
        finally
        {
          tlMsrmntsEdit.EndUpdate();
        }
      }
    }

  }
}
