using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using bririzoLib;
using bririzoMediatorLib;
using bririzoMediatorLib.ParameterClasses;
using bririzoMsrmntsBase;
using bririzoMsrmntsBaseUI;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using FlexCel.XlsAdapter;
using HostServices;
using ILVSLib;
using ILVSLib.Notifications;
using vdControls;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoProject
{
   /// <summary>
   /// The 2D project window, the program's main window: the project's tree of folders, sheets and measurements (several
   /// nodes selectable), the sheet of the focused node in the view, and the menu commands. A click in the view selects the
   /// figure under the point (ClickedFigure, ClickedPoint: what the commands act on) and, for a measured figure, its
   /// measurement and instance. It answers the notifications: refresh the tree, show or hide a measurement's layer,
   /// select a sheet, reload a sheet after a failed figure action.
   /// </summary>
   public class ProjectModule : ilForm, IProjectUI, IProjectModuleMsrmnts2dUI, IMainFrm
   {
      private readonly IProjectDomainExt m_Proj;
      private readonly TreeList m_Tree = new TreeList { Dock = DockStyle.Fill };
      private readonly vdFramedControl m_View = new vdFramedControl { Dock = DockStyle.Fill };
      private readonly ToolStripStatusLabel m_Status = new ToolStripStatusLabel();
      private BindingList<IMsrmnt2dTreeNode> m_Nodes;
      private SheetCtrl m_DocCtrl;

      public ProjectModule(IProjectDomainExt proj, lncModules module)
         : base(proj.OperationId)
      {
         m_Proj = proj;
         proj.ProjUI = this;
         Text = proj.ProjectData.Rows[0]["ProjDescr"] + " - Measurements2d";
         Size = new Size(1200, 760);

         m_Tree.KeyFieldName = "Id";
         m_Tree.ParentFieldName = "ParentId";
         m_Tree.OptionsSelection.MultiSelect = true;
         foreach (string[] c in new[] { new[] { "Descr", "Description" }, new[] { "Label", "Label" }, new[] { "Value", "Value" }, new[] { "Unit", "Unit" } })
            m_Tree.Columns.Add(new TreeListColumn { FieldName = c[0], Caption = c[1], Visible = true });
         // These columns aren't made visible. Pos still orders the nodes ascending, and the others
         // exist so EditMeasurements can find them by field name; clmn throws if one is missing.
         m_Tree.Columns.Add(new TreeListColumn { FieldName = "Pos", SortOrder = SortOrder.Ascending });
         foreach (string c in new[] { "Id", "SheetId", "MsrmntType", "NodeType" })
            m_Tree.Columns.Add(new TreeListColumn { FieldName = c });
         m_Tree.NodeCellStyle += (s, e) =>
         {
            // Clr's alpha byte is replaced with 255, so a colour stored with a zero alpha still
            // shows. For example, Clr = 0x000000FF gives opaque blue rather than a transparent
            // one.
            if (Item(e.Node).NodeType == (int)PageTreeNodeType.MsrmntRecord)
               e.Appearance.ForeColor = Color.FromArgb(255, Color.FromArgb(Item(e.Node).Clr));
         };
         // A folder yields Guid.Empty, which ShowSheet ignores, so the previous sheet stays shown.
         m_Tree.FocusedNodeChanged += (s, e) => ShowSheet(SheetOf(e.Node), false);
         m_View.WorldClick += View_WorldClick;

         // Size is set before SplitterDistance in the initializer so that 520 lies inside the
         // control's width. FixedPanel keeps the tree's width when the window is resized.
         SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Size = ClientSize, FixedPanel = FixedPanel.Panel1, SplitterDistance = 520 };
         split.Panel1.Controls.Add(m_Tree);
         split.Panel2.Controls.Add(m_View);
         MenuStrip menu = new MenuStrip();
         AddCommands(menu);
         StatusStrip status = new StatusStrip();
         status.Items.Add(m_Status);
         // The split comes first in the collection: WinForms docks controls in reverse order, so
         // the Fill split gets what the top menu and bottom status strip leave.
         Controls.AddRange(new Control[] { split, menu, status });
         MainMenuStrip = menu;

         NotificationsManager.Register(HandleNotification);
         // Unregistering on close stops notifications from reaching a closed form.
         FormClosed += (s, e) => NotificationsManager.Unregister(HandleNotification);
         // The tree is first loaded when the window is shown, which also focuses and shows the
         // first sheet.
         Shown += (s, e) => RefreshTree();
      }

      #region What the code calls on the program's window
      public object ActiveModule { get { return this; } }
      public IDocMsrmnts2dCtrl CurDocCtrl { get { return m_DocCtrl; } }
      public vdDocument CurDoc { get { return m_DocCtrl == null ? null : m_DocCtrl.Doc; } }
      public AppearanceDefault DefAppearance { get; } = new AppearanceDefault();

      /// <summary>The figure under the last click in the view (null: none) and the clicked point.</summary>
      public vdFigure ClickedFigure { get; private set; }
      public gPoint ClickedPoint { get; private set; }
      #endregion

      #region Commands
      /// <summary>The menu commands, one line each: "menu/caption" and the handler.</summary>
      private void AddCommands(MenuStrip menu)
      {
         Tuple<string, Action>[] commands =
         {
            Tuple.Create<string, Action>("Project/Open project...", OpenProject),
            Tuple.Create<string, Action>("Project/Exit", Close),
            Tuple.Create<string, Action>("Measurements/Calculate measurement", CalculateMeasurement),
            Tuple.Create<string, Action>("Measurements/Calculate project", CalculateProject),
            Tuple.Create<string, Action>("Measurements/Duplicate measurement to sheet", () => DuplicateMeasurement(false)),
            Tuple.Create<string, Action>("Measurements/Duplicate measurement to sheet without figures", () => DuplicateMeasurement(true)),
            Tuple.Create<string, Action>("Measurements/Split measurement into figures", SplitMeasurement),
            Tuple.Create<string, Action>("Measurements/3D objects", Show3dObjects),
            ilLIB.DevMode ? Tuple.Create<string, Action>("Measurements/Compare engines to .xlsx...", CompareEngines) : null,
            Tuple.Create<string, Action>("Measurements/Edit measurements...", EditMeasurements),
            Tuple.Create<string, Action>("Analysis/Measurement analysis", MeasurementAnalysis),
            Tuple.Create<string, Action>("Analysis/WBS analysis", () => WBSAnalysis(false)),
            Tuple.Create<string, Action>("Analysis/WBS analysis, check of sums", () => WBSAnalysis(true)),
            Tuple.Create<string, Action>("Labels/Set labels", () => SheetJob(() => Labels().SetDocLabels(CurDoc, SelectedFigures()))),
            Tuple.Create<string, Action>("Labels/Clear labels", () => SheetJob(() => Labels().ClearDocLabels(CurDoc))),
            Tuple.Create<string, Action>("Labels/Modify labels", () => SheetJob(() => Labels().ModifySelectionLabels(SelectedFigures()))),
            Tuple.Create<string, Action>("Tables/Build legend table: measurements", () => BuildTable("MSRMNTS")),
            Tuple.Create<string, Action>("Tables/Build legend table: measurement labels", () => BuildTable("LABELS")),
            Tuple.Create<string, Action>("Tables/Build legend table: items with measurements", () => BuildTable("ITEMMSRMNTS")),
            Tuple.Create<string, Action>("Tables/Build legend table: items", () => BuildTable("ITEMS")),
            Tuple.Create<string, Action>("Tables/Rebuild table", () => SelectedTable(alsaNex.Msrmnts2dTables.RebuildTable)),
            Tuple.Create<string, Action>("Tables/Split table", () => SelectedTable(alsaNex.Msrmnts2dTables.SplitTable)),
            Tuple.Create<string, Action>("Figure/Move figure", () => MoveOrCopyFigure(alsaNex.FigureActionType.fatMoveFigure)),
            Tuple.Create<string, Action>("Figure/Move figure side", () => MoveOrCopyFigure(alsaNex.FigureActionType.fatMoveFigureSide)),
            Tuple.Create<string, Action>("Figure/Copy figure", () => MoveOrCopyFigure(alsaNex.FigureActionType.fatCopyFigure)),
            Tuple.Create<string, Action>("Figure/Copy figure side", () => MoveOrCopyFigure(alsaNex.FigureActionType.fatCopyFigureSide)),
            Tuple.Create<string, Action>("Reports/Measurement report pages", () => ReportPages(false, true)),
            Tuple.Create<string, Action>("Reports/Measurement report pages without template", () => ReportPages(false, false)),
            Tuple.Create<string, Action>("Reports/Region report pages", () => ReportPages(true, true)),
         };
         foreach (Tuple<string, Action> c in commands.Where(c => c != null))
         {
            string[] path = c.Item1.Split('/');
            ToolStripMenuItem top = menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == path[0]) ?? (ToolStripMenuItem)menu.Items.Add(path[0]);
            // Each iteration gets its own c (C# 5 foreach), so every item calls its own handler.
            // Top menus appear in the order of their first command.
            top.DropDownItems.Add(path[1], null, (s, e) => c.Item2());
         }
      }

      private void OpenProject()
      {
         string fileName = alsaNex.Program.AskProjectFile(this);
         // Nothing is opened for an empty name.
         if (fileName != "")
            alsaNex.Program.Open(fileName);
      }

      /// <summary>Calculates the focused measurement on the sheet shown and saves it with the sheet.</summary>
      private void CalculateMeasurement()
      {
         IMsrmnt2dTreeNode node = Item(m_Tree.FocusedNode);
         // A measurement is loaded only when a measurement node is focused and a sheet is shown.
         // MSRMNTLayer is null when it has no layer on that sheet.
         MsrmntBase msrmnt = (node == null) || (node.NodeType != (int)PageTreeNodeType.MsrmntRecord) || (CurDoc == null) ? null :
            MsrmntBase.LoadMeasurement(m_Proj.OperationId, m_Proj, node.Id, MsrmntClassType.Msrmnt2d, CurDoc);
         if ((msrmnt == null) || (msrmnt.MSRMNTLayer == null))
            return;
         msrmnt.Calculate(true, true, false);
         m_Status.Text = string.Format("{0} = {1} {2}", msrmnt.MSRMNTDescr, msrmnt.MSRMNTValue, msrmnt.MSRMNTUnit);
         RefreshTree();
         m_View.Invalidate(true);
      }

      /// <summary>Calculates every measurement of the project; the sheet shown is read again.</summary>
      private void CalculateProject()
      {
         object count = m_Proj.MdtrExec(ProjMdtrActions.CalcMsrmnts, new CalcMsrmntsPrms());
         RefreshTree();
         // reload re-reads the shown sheet so it shows the new values.
         if (m_DocCtrl != null)
            ShowSheet(new Guid(m_DocCtrl.SheetGID), true);
         m_Status.Text = string.Format("{0} measurements calculated", count);
      }

      /// <summary>
      /// The report pages in the images window: of the selected measurements (all when none is selected) or of the regions
      /// of the sheet shown; with the first template found, or none.
      /// </summary>
      private void ReportPages(bool regions, bool withTemplate)
      {
         string template = withTemplate ? alsaNex.MeasurementsToXLS.GetTemplates()[0] : "";
         // A template that doesn't exist on disk is replaced by "", meaning no template.
         alsaNex.MeasurementsToXLS m2x = new alsaNex.MeasurementsToXLS(m_Proj, System.IO.File.Exists(template) ? template : "", regions);
         List<string> ids = m_Tree.Selection.Select(Item).Where(n => n.NodeType == (int)PageTreeNodeType.MsrmntRecord).Select(n => n.Id.ToString()).ToList();
         // Regions need a shown sheet. A null list means every measurement.
         if (regions ? (m_DocCtrl != null) && m2x.AnalyzeRegions(m_DocCtrl.SheetGID, "") : m2x.AnalyzeMeasurements(ids.Count > 0 ? ids : null))
            new alsaNex.MeasurementsImagesFrm(m_Proj, m2x).Show(this);
      }

      /// <summary>
      /// Pastes the selected measurement onto the sheet shown (select it, then the target sheet): its figures are copied onto a
      /// new layer there (the measurement then loses them when withoutFigures), the measurement duplicated onto it, the sheet saved.
      /// </summary>
      private void DuplicateMeasurement(bool withoutFigures)
      {
         IMsrmnt2dTreeNode node = m_Tree.Selection.Select(Item).FirstOrDefault(n => n.NodeType == (int)PageTreeNodeType.MsrmntRecord);
         vdDocument src = CurDoc;
         if ((node == null) || (src == null))
            return;
         // For a measurement of another sheet, src becomes that sheet loaded into a new document.
         // Otherwise the shown sheet is both source and target.
         if (node.ParentId.ToString() != m_DocCtrl.SheetGID)
            m_Proj.ProjectDrawingsManagement.SheetFromDB(src = new vdDocument(), node.ParentId.ToString(), false, true);
         vdLayer srcLr = src.GetLayerOnXProp("MSRMNTGID", node.Id.ToString());
         if (srcLr == null)
            return;
         vdLayer lr = CurDoc.Layers.Add(CurDoc.GetLayerName(srcLr.Name + " "));
         lr.PenColor = new vdColor(srcLr.PenColor);
         foreach (vdFigure fig in srcLr.GetReferenceObjects())
         {
            vdFigure copy = (vdFigure)fig.Clone(CurDoc);
            copy.Layer = lr;
            CurDoc.ActiveLayOut.Entities.AddItem(copy);
            // The clone may come from another document, so a block an insert references is added
            // to the target's blocks when it has no block of that name.
            if ((copy is vdInsert) && (CurDoc.Blocks.FindName((copy as vdInsert).Block.Name) == null))
               CurDoc.Blocks.Add((copy as vdInsert).Block);
         }
         // The figures are copied first so that NewLayer already holds them. The sheet is saved
         // only after the mediator action.
         m_Proj.MdtrExec(ProjMdtrActions.DuplicateMsrmnts, new PasteMsrmntsPrms { SourceLayer = srcLr, NewLayer = lr, ClearMsrmntFigures = withoutFigures,
            ActionsList = m_DocCtrl.m_ActionsList, DocCtrl = m_DocCtrl });
         m_Proj.ProjectDrawingsManagement.DocToDB(new Guid(m_DocCtrl.SheetGID), CurDoc);
         RefreshTree();
         m_View.Invalidate(true);
      }

      /// <summary>
      /// Shows the 3D objects of the focused measurement: its faces, worked out on a read-only copy of its sheet, in the view
      /// (count and area in the status bar) until a node is focused again.
      /// </summary>
      private void Show3dObjects()
      {
         IMsrmnt2dTreeNode node = Item(m_Tree.FocusedNode);
         // The faces are worked out on a separate document that is never written back, so neither
         // the shown sheet nor the store gets the faces layer.
         vdDocument doc = new vdDocument();
         MsrmntBase msrmnt = (node == null) || (node.NodeType != (int)PageTreeNodeType.MsrmntRecord) ||
            !m_Proj.ProjectDrawingsManagement.SheetFromDB(doc, node.ParentId.ToString(), false, true) ? null :
            MsrmntBase.LoadMeasurement(m_Proj.OperationId, m_Proj, node.Id, MsrmntClassType.Msrmnt2d, doc);
         if ((msrmnt == null) || (msrmnt.MSRMNTLayer == null))
            return;
         msrmnt.Prepare3dObjects(msrmnt.MSRMNTLayer, new List<vdPolyline>());
         // When no faces layer exists, the count and area are both 0.
         vdLayer faces = doc.Layers.FindName("FacesLayer_" + msrmnt.MSRMNTLayer.Name);
         List<vdPolyface> pfs = faces == null ? new List<vdPolyface>() : faces.GetReferenceObjects().OfType<vdPolyface>().ToList();
         // With no controller, SheetJob, MoveOrCopyFigure and clicks do nothing on this copy, and
         // CurDoc is null. ShowSheet's same-sheet check then fails, so the next focused node loads
         // its sheet again.
         m_DocCtrl = null;
         m_View.BaseControl.ActiveDocument = doc;
         doc.ZoomExtents();
         m_Status.Text = string.Format("{0}: {1} faces, area {2:0.##}", msrmnt.MSRMNTDescr, pfs.Count, pfs.Sum(f => f.Area()));
      }

      /// <summary>Splits the focused measurement (on the sheet shown) into one measurement per figure.</summary>
      private void SplitMeasurement()
      {
         IMsrmnt2dTreeNode node = Item(m_Tree.FocusedNode);
         if ((node != null) && (node.NodeType == (int)PageTreeNodeType.MsrmntRecord) && (m_DocCtrl != null) && new alsaNex.SplitMsrmntFigures(m_Proj, m_DocCtrl, node.Id).Execute())
            RefreshTree();
         m_View.Invalidate(true);
      }

      /// <summary>Engine V1 (sheet 1) and V2 (sheet 2) results of the selected measurements of the sheet shown, to a workbook.</summary>
      private void CompareEngines()
      {
         List<Guid> ids = m_Tree.Selection.Cast<TreeListNode>().Select(Item)
            .Where(n => (n.NodeType == (int)PageTreeNodeType.MsrmntRecord) && (n.ParentId.ToString() == m_DocCtrl?.SheetGID)).Select(n => n.Id).ToList();
         string fileName = ids.Count == 0 ? "" : ilLIB.GetFileToSave(MsgsConsts.XLSFileFilter, "", null);
         if (fileName == "")
            return;
         XlsFile xls = new XlsFile(true);
         // This creates two sheets, one for each engine.
         xls.NewFile(2);
         alsaNex.Msrmnt2d.Test(xls, m_Proj, ids, CurDoc);
         xls.Save(fileName);
         m_Status.Text = fileName;
      }

      /// <summary>Edits the selected measurements in the tree dialog; the tree and the sheet shown are read again.</summary>
      private void EditMeasurements()
      {
         Func<string, TreeListColumn> clmn = f => m_Tree.Columns.First(c => c.FieldName == f);
         alsaNex.Msrmnts2dEditAction act = new alsaNex.Msrmnts2dEditAction(m_Proj, m_Tree);
         act.DoExecute(act.ConvertList(act.Select2dMsrmnts(new alsaNex.SelectMsrmntsParams { MsrmntIdClmn = clmn("Id"),
            MsrmntTypeClmn = clmn("MsrmntType"), SheetIdClmn = clmn("SheetId"), DescrClmn = clmn("Descr"), LabelClmn = clmn("Label"),
            NodeTypeClmn = clmn("NodeType") })));
         RefreshTree();
         if (m_DocCtrl != null)
            ShowSheet(new Guid(m_DocCtrl.SheetGID), true);
      }

      /// <summary>Analyses the focused measurement for the first WBS item it feeds: its rows and its figures in grids.</summary>
      private void MeasurementAnalysis()
      {
         IMsrmnt2dTreeNode node = Item(m_Tree.FocusedNode);
         MsrmntBase msrmnt = (node == null) || (node.NodeType != (int)PageTreeNodeType.MsrmntRecord) ? null :
            MsrmntBase.LoadMeasurement(m_Proj.OperationId, m_Proj, node.Id, MsrmntClassType.Msrmnt2d, null);
         // Only the first WBS item is analysed. With no measurement loaded, wp is null too.
         DataRow wp = msrmnt?.MsrmntDataset.Tables[DataItem.MeasurementWPs.ToString()].AsEnumerable().FirstOrDefault();
         if (wp == null)
         {
            m_Status.Text = "Select a measurement that feeds a WBS item";
            return;
         }
         IMeasurementsAnalysis ma = m_Proj.MdtrExec(ProjMdtrActions.GetMeasurementAnalysis, new MsrmntAnalysisParams { Msrmnt = msrmnt, WBSItemId = (Guid)wp["WPGID"] }) as IMeasurementsAnalysis;
         // Anonymous rows let the grid show the calculations as one joined text column.
         ShowRows("Measurement analysis - " + msrmnt.MSRMNTDescr, ma.WBSList.Concat(ma.MeasurementsList).Concat(ma.InstancesList).ToList(),
            ma.FiguresList.Select(f => new { f.InstanceNo, f.Handle, f.IsNegative, Analysis = string.Join("; ", f.FigAnalysis.Calcs.Select(c => c.FigType + ": " + c.Expression + " = " + c.Value)) }).ToList());
      }

      /// <summary>The analysis tree of the WBS items fed by measurements (with the check of sums: ChildrenSumDiffers marks a
      /// measurement whose figure items don't add up) in a grid.</summary>
      private void WBSAnalysis(bool checkSums)
      {
         alsaNex.Msrmnts2dAnalysisV2 analysis = new alsaNex.Msrmnts2dAnalysisV2(m_Proj);
         analysis.AnalyseWBSItems(checkSums);
         ShowRows(checkSums ? "WBS analysis, check of sums" : "WBS analysis", analysis.AnalysisTree.Cast<alsaNex.Msrmnts2dAnalysisNodeV2>().ToList(), null);
      }

      /// <summary>A window with the rows in a grid, and the more rows, when given, in a grid below.</summary>
      private void ShowRows(string title, object rows, object more)
      {
         Form frm = new Form { Text = title, Size = new Size(1100, 600) };
         Func<object, DataGridView> grid = l => new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, DataSource = l, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
         // The lower grid is collapsed when there are no more rows.
         SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel2Collapsed = more == null };
         split.Panel1.Controls.Add(grid(rows));
         split.Panel2.Controls.Add(grid(more));
         frm.Controls.Add(split);
         frm.Show(this);
      }

      /// <summary>The figures selected in the view: the clicked figure, else every figure of the sheet shown.</summary>
      private vdSelection SelectedFigures()
      {
         vdSelection sel = new vdSelection();
         // This is only evaluated inside a SheetJob job, after CurDoc has been checked for null.
         foreach (vdFigure fig in ClickedFigure != null ? new[] { ClickedFigure } : CurDoc.ActiveLayOut.Entities.ToArray())
            sel.AddItem(fig);
         return sel;
      }

      private alsaNex.MlLabelSheet Labels()
      {
         return new alsaNex.MlLabelSheet((ProjectDomain)m_Proj);
      }

      /// <summary>Builds a legend table on the sheet shown from the table specification specCode.</summary>
      private void BuildTable(string specCode)
      {
         SheetJob(() => alsaNex.Msrmnts2dTables.BuildTables(m_Proj, new List<vdDocument> { CurDoc }, specCode, null));
      }

      /// <summary>Rebuilds or splits the table selected in the view (the clicked figure, when a table).</summary>
      private void SelectedTable(Action<IProjectDomainExt, vdDocument, vdAlcTable> job)
      {
         // This does nothing unless the clicked figure is a table.
         vdAlcTable tbl = ClickedFigure as vdAlcTable;
         if (tbl != null)
            SheetJob(() => job(m_Proj, CurDoc, tbl));
      }

      /// <summary>Runs a job on the sheet shown, writes the sheet back and repaints.</summary>
      private void SheetJob(Action job)
      {
         if (CurDoc == null)
            return;
         job();
         // The sheet is written back after every job, including one that changes nothing.
         m_Proj.ProjectDrawingsManagement.DocToDB(new Guid(m_DocCtrl.SheetGID), CurDoc);
         // A job or action may delete the clicked figure. Dropping it keeps later commands from
         // acting on a deleted figure.
         if ((ClickedFigure != null) && ClickedFigure.Deleted)
            ClickedFigure = null;
         m_View.Invalidate(true);
      }

      /// <summary>Moves or copies the clicked figure, or its clicked side, to a measurement the user picks; the tree shows the new values
      /// with the target measurement selected (the clicked figure may be erased).</summary>
      private void MoveOrCopyFigure(alsaNex.FigureActionType actionType)
      {
         if ((ClickedFigure == null) || (m_DocCtrl == null))
            return;
         if (alsaNex.FigureAction.DoAction(m_Proj, new alsaNex.FigureActionInfo { DocCtrl = m_DocCtrl, ActionType = actionType, SourceFig = ClickedFigure, Pt = ClickedPoint }))
         {
            RefreshTree();
            SelectNode(n => n.Id == m_DocCtrl.EditedMsrmntId);
         }
         // This check runs whether or not the action succeeded.
         if ((ClickedFigure != null) && ClickedFigure.Deleted)
            ClickedFigure = null;
         m_View.Invalidate(true);
      }
      #endregion

      #region Tree
      private IMsrmnt2dTreeNode Item(TreeListNode node)
      {
         // TreeListNode.Id of a bound tree is the record's index in the data source, so this
         // lookup holds only while m_Nodes is the list bound to m_Tree; RefreshTree always sets
         // both together.
         return node == null ? null : m_Nodes[node.Id];
      }

      /// <summary>The tree's nodes: folders, sheets and measurements (the project's Msrmnts2dTree).</summary>
      private BindingList<IMsrmnt2dTreeNode> TreeNodes()
      {
         return alsaNex.Msrmnts2dIntfc.Msrmnts2dTree(m_Proj).MsrmntsTreeNodes;
      }

      /// <summary>Loads the tree again; the sheet shown stays focused (else the first sheet).</summary>
      private void RefreshTree()
      {
         // The shown sheet's id is read before rebinding, because a new DataSource may move the
         // focus, and FocusedNodeChanged would then show another sheet and replace m_DocCtrl.
         string sheetGID = m_DocCtrl == null ? null : m_DocCtrl.SheetGID;
         m_Nodes = TreeNodes();
         m_Tree.DataSource = m_Nodes;
         m_Tree.ExpandAll();
         if (sheetGID != null)
            SelectNode(n => n.Id.ToString() == sheetGID);
         else
            SelectNode(n => SheetOf(n) != Guid.Empty);
      }

      private static TreeListNode FindNode(IEnumerable<TreeListNode> nodes, Func<TreeListNode, bool> match)
      {
         foreach (TreeListNode n in nodes)
         {
            // The search is depth-first with the parent before its children, so the first match is
            // in tree order.
            TreeListNode res = match(n) ? n : FindNode(n.Nodes, match);
            if (res != null)
               return res;
         }
         return null;
      }

      /// <summary>Focuses and selects the first node that matches (its parents expanded), which shows its sheet.</summary>
      private void SelectNode(Func<IMsrmnt2dTreeNode, bool> match)
      {
         TreeListNode node = FindNode(m_Tree.Nodes, n => match(Item(n)));
         if (node != null)
            m_Tree.FocusedNode = node;
      }

      /// <summary>The sheet a node shows: a sheet node's own, a measurement's (its parent); empty for a folder.</summary>
      private static Guid SheetOf(IMsrmnt2dTreeNode node)
      {
         if (node == null)
            return Guid.Empty;
         // Any other node type has no sheet.
         switch ((PageTreeNodeType)node.NodeType)
         {
            case PageTreeNodeType.PageDrawing:
            case PageTreeNodeType.RebarsDrawing:
               return node.Id;
            case PageTreeNodeType.MsrmntRecord:
               return node.ParentId;
         }
         return Guid.Empty;
      }

      private Guid SheetOf(TreeListNode node)
      {
         return SheetOf(Item(node));
      }
      #endregion

      #region Sheet
      /// <summary>Shows the sheet (read again from the store when reload, else only when another one is shown).</summary>
      private void ShowSheet(Guid sheetId, bool reload)
      {
         // Without reload, focusing another node of the same sheet keeps the document, the
         // controller and the clicked figure and point.
         if ((sheetId == Guid.Empty) || (!reload && (m_DocCtrl != null) && (m_DocCtrl.SheetGID == sheetId.ToString())))
            return;
         vdDocument doc = new vdDocument();
         // If loading fails, the previous sheet and controller stay shown.
         if (!m_Proj.ProjectDrawingsManagement.SheetFromDB(doc, sheetId.ToString(), false, false))
            return;
         m_DocCtrl = new SheetCtrl(this, doc, sheetId.ToString());
         // The click state belonged to the previous document.
         ClickedFigure = null;
         ClickedPoint = null;
         doc.ZoomExtents();
         m_View.BaseControl.ActiveDocument = doc;
         m_Status.Text = doc.FileName;
      }

      /// <summary>Selects the figure under the point; a measured figure's measurement and instance become the edited ones.</summary>
      private void View_WorldClick(object sender, gPoint point, MouseButtons button)
      {
         // Clicks are ignored while no controller is set, for example while the 3D objects are
         // shown.
         if (m_DocCtrl == null)
            return;
         ClickedPoint = point;
         ClickedFigure = m_View.FigureAt(point);
         string msrmntId = (ClickedFigure == null) || (ClickedFigure.Layer == null) ? "" : ClickedFigure.Layer.MeasurementGID();
         m_Status.Text = string.Format("{0}  ({1:0.###}, {2:0.###})  {3}", CurDoc.FileName, point.x, point.y,
            ClickedFigure == null ? "" : ClickedFigure.GetType().Name + " on " + ClickedFigure.Layer?.Name);
         if (msrmntId != "")
            m_DocCtrl.DrngOperations.EditMeasurement(string.Format("MeasurementGid={0};InstanceNo={1}", msrmntId, ClickedFigure.GetXPropStr(MsrmntBase.FigMINoPropName)), null);
      }

      /// <summary>The controller of the sheet shown: editing a measurement also selects it in the tree.</summary>
      private class SheetCtrl : DocCtrl, IDrawingOperations
      {
         private readonly ProjectModule m_Owner;

         public SheetCtrl(ProjectModule owner, vdDocument doc, string sheetGID)
            : base(doc, sheetGID)
         {
            m_Owner = owner;
         }

         void IDrawingOperations.EditMeasurement(string prms, ActionsList actions)
         {
            // The base edit runs first because the tree selection reads EditedMsrmntId. If the
            // measurement's node lies under the shown sheet, ShowSheet returns early and the
            // clicked figure and point survive.
            EditMeasurement(prms, actions);
            m_Owner.SelectNode(n => n.Id == EditedMsrmntId);
            // This appends to the status text that View_WorldClick wrote just before the edit.
            m_Owner.m_Status.Text += string.Format("  instance {0}", EditedInstanceNo);
         }
      }
      #endregion

      #region Notifications
      private bool HandleNotification(INotificationMessage message)
      {
         ProjectViewNotificationMessage view = message as ProjectViewNotificationMessage;
         SheetNotificationMessage sheet = message as SheetNotificationMessage;
         // A view message of another project falls through, and with sheet null it returns false.
         if ((view != null) && (view.ProjId == m_Proj.ProjGID))
         {
            if (view.Code == ProjectViewNotificationCode.ProjectViewSetLayerVisibility)
            {
               string data = view.Data as string;
               // IsVisible "1" shows the layer, and any other value hides it. Nothing happens when
               // no sheet is shown.
               m_DocCtrl?.SetLayerVisibility(ilLIB.ReadToken("MSRMNTGID", data), ilLIB.ReadToken("IsVisible", data) == "1");
            }
            else
               RefreshTree();
            return true;
         }
         if ((sheet == null) || (sheet.ProjId != m_Proj.ProjGID))
            return false;
         vdDocument doc = sheet.SheetSpec == null ? null : sheet.SheetSpec.SheetDoc;
         // The sheet id comes from the message's document (its DRNGGID property), else the shown
         // sheet, else "".
         string sheetId = doc != null ? doc.GetXPropStr("DRNGGID") : m_DocCtrl == null ? "" : m_DocCtrl.SheetGID;
         if (sheet.Code == DrawingNotificationCode.SelectSheet)
            SelectNode(n => n.Id.ToString() == sheetId);
         else if ((sheet.Code == DrawingNotificationCode.drfFigureActionFailed) && (m_DocCtrl != null) && (sheetId == m_DocCtrl.SheetGID))
            ShowSheet(ilLIB.GetGuid(sheetId), true);
         else
            m_View.Invalidate(true);
         return true;
      }
      #endregion
   }
}
