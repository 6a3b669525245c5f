/*
 * Displays measurement pages of one VectorDraw document in tabs, one tab per page number, and lets
 * the user print, export, plot and edit them. A single vdFramedControl is moved into whichever tab
 * is selected, and layer freezing decides which page's content shows. Tab 0 stands for all pages
 * together, and the "Show all pages" toggle switches between tab 0 and the numbered tabs. Pages
 * are filled after Load by passing this form to MeasurementsToXLS.GlobalDocToFormEx. Through
 * IDrawingIO, the selected page's insert is copied into an editor document and later rebuilt from
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using VectorDraw.Geometry;
using VectorDraw.Professional.Control;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.ActionUtilities;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Serialize;
using ILStandardLIB;
using ilStandardLIB = ILStandardLIB.ilStandardLIB;

using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using DevExpress.XtraBars;

using vdControls;
using ILVSLib;
using alsaNex;
using bririzoMsrmntsBase;
using bririzoLib;

namespace alsaNex
{
	/// <summary>
	/// Tab form over one shared measurement document; the selected tab's Tag holds its page number.
	/// </summary>
	public class MeasurementsImagesFrm : ILVSLib.ilForm, IDrawingIO
	{
		private DevExpress.XtraTab.XtraTabControl xtc;
		private DevExpress.XtraBars.BarManager bmMeasurementImages;
		private DevExpress.XtraBars.Bar bar1;
		private DevExpress.XtraBars.BarButtonItem bbiXLS;
		private DevExpress.XtraBars.Bar bar2;
		private DevExpress.XtraBars.Bar bar3;
		private DevExpress.XtraBars.BarDockControl barDockControlTop;
		private DevExpress.XtraBars.BarDockControl barDockControlBottom;
		private DevExpress.XtraBars.BarDockControl barDockControlLeft;
		private DevExpress.XtraBars.BarDockControl barDockControlRight;
		private DevExpress.XtraBars.BarButtonItem bbiTest;
		private DevExpress.XtraBars.BarButtonItem bbiPrint;
		private DevExpress.XtraBars.BarButtonItem bbiPlot;
		private DevExpress.XtraBars.BarButtonItem bbiShowAllPages;
		private DevExpress.XtraBars.BarButtonItem bbiEdit__Image;
		private DevExpress.XtraBars.BarButtonItem bbiEdit2__Params;
		private DevExpress.XtraBars.BarButtonItem bbiExport;
		private DevExpress.XtraBars.BarButtonItem bbiExit;

		/// <summary>
		/// Supplies page lookup, page placement, printing pages, XLS output and template parameters
		/// for the document shown here.
		/// </summary>
		private MeasurementsToXLS	m_MeasurementsToXLS = null;
		/// <summary>
		/// The one drawing control; it is created once and re-parented between tabs instead of
		/// being copied.
		/// </summary>
		private vdFramedControl		m_VDFControl = null;
		private IProjectDomainExt	m_Proj = null;

		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// InitializeComponent must run first because it creates bmMeasurementImages, which
		/// PrepareControls receives; the drawing control is created last but gets no parent until
		/// vdfToPage.
		/// </summary>
		public MeasurementsImagesFrm(IProjectDomainExt proj, MeasurementsToXLS aMeasurementsToXLS) : base(proj.OperationId)
		{
			InitializeComponent();
			m_Proj = proj;
			PrepareControls(bmMeasurementImages, null, null, false);
			m_MeasurementsToXLS = aMeasurementsToXLS;
			CreateVDFControl();
		}

		override public void ExportFormToXLS(string XLSFilename)
		{
			ilLIB.ExportFormControls(XLSFilename, this, bmMeasurementImages);
		}

		/// <summary>
		/// Creates the control only once; when its document initializes, the hooked handler gives
		/// it a white background and routes action loops to the shared handler. The Test button is
		/// hidden outside DevMode.
		/// </summary>
		private void CreateVDFControl()
		{
			if (m_VDFControl == null)
			{
				m_VDFControl = new vdFramedControl();
				m_VDFControl.BaseControl.InitializeDocument += new InitializeDocumentEventHandler(BaseControl_InitializeDocument);

				vdFramedControlExt.HideStyles(m_VDFControl, false);
				if (!ilLIB.DevMode)
					bbiTest.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
			}
		}

		private void BaseControl_InitializeDocument(vdDocument document)
		{
			if (document != null)
			{
				document.Palette.Background = Color.White;
				document.OnActionJobLoopEx += new VectorDraw.Professional.vdObjects.vdDocument.ActionJobLoopExEventHandler(Doc_OnActionJobLoopEx);
			}
		}
		private void Doc_OnActionJobLoopEx(object sender, object action, VectorDraw.WinMessages.MessageManager.MSG msg, ref bool cancel)
		{
			vdDocumentExt.HandleDocOnActionJobLoopExEvent(sender, action, msg, ref cancel, "");
		}


		/// <summary>
		/// Layer 0 is thawed and made active before the loop. Each layer is tested in order: "0",
		/// "LR_PAGE_0", layers named Name or starting with Name + "_", and every LR_PAGE_ layer
		/// while the toggle is down are thawed. Measurement, object, template, legend and column
		/// layers and other page layers are frozen, and the rest are thawed. For example, with Name
		/// "LR_PAGE_2" and the toggle up, "LR_PAGE_2_x" is thawed and "LR_PAGE_3" is frozen.
		/// </summary>
		private void SetLayer(string Name)
		{
			vdDocument doc = m_VDFControl.BaseControl.ActiveDocument;
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				vdLayerExt.SetFrozen(doc.Layers[0], false, false, false);
				doc.ActiveLayer = doc.Layers[0];
				foreach (vdLayer lr in doc.Layers)
					if (lr.Name == "0" || lr.Name == "LR_PAGE_0" ||
						lr.Name.IndexOf(Name + "_") == 0 ||
						lr.Name == Name ||
						((lr.Name.IndexOf("LR_PAGE_") == 0) && bbiShowAllPages.Down))
						vdLayerExt.SetFrozen(lr, false, false, false);
					else if (lr.IsMeasurementLayer() || lr.LayerIs(SpecialLayers.Object) || lr.LayerIs(SpecialLayers.Template) ||
						lr.LayerIs(SpecialLayers.Legend) || lr.LayerIs(SpecialLayers.Columns) || (lr.Name.IndexOf("LR_PAGE_") == 0))
						vdLayerExt.SetFrozen(lr, true, false, false);
					else
						vdLayerExt.SetFrozen(lr, false, false, false);
				doc.ZoomExtents();
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}
		private void xtc_SelectedPageChanged(object sender, TabPageChangedEventArgs e)
		{
			vdfToPage(e.Page);
		}

		public VectorDraw.Professional.vdObjects.vdDocument MeasurementsDoc
		{
			get { return (m_VDFControl != null) ? m_VDFControl.BaseControl.ActiveDocument : null; }
		}

		/// <summary>
		/// Returns the first tab whose Tag converts to PageNo, or null when no tab has that number.
		/// </summary>
		private XtraTabPage GetMeasurementPage(int PageNo)
		{
			foreach (XtraTabPage pg in xtc.TabPages)
				if (Convert.ToInt32(pg.Tag) == PageNo)
					return pg;
			return null;
		}

		/// <summary>
		/// Grips are cleared before any early return, so switching tabs drops the current
		/// selection.
		/// </summary>
		private void vdfToPage(XtraTabPage pg)
		{
			MeasurementsDoc.ClearAllGrips(MeasurementsDoc.GetGripsCollection(false));

			if ((pg == null) || (pg.Name == string.Empty))
				return;

			if (m_VDFControl == null)
				return;

			if (xtc.SelectedTabPage != pg)
				xtc.SelectedTabPage = pg;

			// On tab 0 the tab strip is hidden; on other tabs it is shown and tab 0's visibility
			// follows the toggle.
			if (Convert.ToInt32(pg.Tag) == 0)
				xtc.ShowTabHeader = DevExpress.Utils.DefaultBoolean.False;
			else
			{
				foreach (XtraTabPage p in xtc.TabPages)
					if (Convert.ToInt32(p.Tag) == 0)
					{
						p.PageVisible = bbiShowAllPages.Down;
						break;
					}
				xtc.ShowTabHeader = DevExpress.Utils.DefaultBoolean.True;
			}

			// When the control already sits in this tab, the method returns here and SetLayer is
			// not run again.
			if (m_VDFControl.Parent == pg)
				return;
			
			// Assumes the drawing control is the first child of its old tab and removes it from
			// there.
			if (m_VDFControl.Parent != null && m_VDFControl.Parent.Controls.Count > 0)
			{
				m_VDFControl.Parent.Controls.RemoveAt(0);
				m_VDFControl.Parent = null;
			}
			pg.Controls.Add(m_VDFControl);
			m_VDFControl.Dock = DockStyle.Fill;

			// The tab name equals the page layer name (for example "LR_PAGE_3"), so SetLayer thaws
			// that page's layers.
			SetLayer(pg.Name);
		}

		/// <summary>
		/// Reuses the tab for PageNo, or creates one named "LR_PAGE_" + PageNo and tagged with
		/// PageNo, then shows it. For PageNo 3 the caption is the "Page" resource followed by 3.
		/// </summary>
		public XtraTabPage MeasurementToForm(int PageNo)
		{
			XtraTabPage pg = GetMeasurementPage(PageNo);
			if (pg == null)
			{
				pg = xtc.TabPages.Add();
				pg.Name			= "LR_PAGE_" + PageNo.ToString();
				pg.Text			= string.Format("{0} {1}", ilStandardLIB.RsrcMngr.GetStrRsrc("Page"), PageNo);
				pg.Tag			= PageNo;
			}
			vdfToPage(pg);
			return pg;
		}

		private void MeasurementsImagesFrm_Load(object sender, EventArgs e)
		{
			// Queues PreparePages to the message loop so that it runs after the Load handler has
			// returned.
			this.BeginInvoke(new MethodInvoker(PreparePages));
		}

		/// <summary>
		/// Tab 0 is created before the pages are filled. If GlobalDocToFormEx returns false, the
		/// form closes at once. With at most two tabs (tab 0 plus one page), the toggle is hidden
		/// and the view zooms to extents.
		/// </summary>
		private void PreparePages()
		{
			AdjustScreenSize(0);
			MeasurementToForm(0);
			if (!m_MeasurementsToXLS.GlobalDocToFormEx(this))
			{
				Cursor.Current = Cursors.Default;
				Close();
				return;
			}
			SetPagesMode();
			if (xtc.TabPages.Count <= 2)
			{
				bbiShowAllPages.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
				MeasurementsDoc.ZoomExtents();
				MeasurementsDoc.Redraw(true);
			}
		}

		private void bbiExportToXLS_ItemClick(object sender, ItemClickEventArgs e)
		{
			// In DevMode a fixed default path is offered; an empty result means the user
			// cancelled.
			string filename = ilLIB.GetFileToSave(MsgsConsts.XLSFileFilter, ilLIB.DevMode ? "c:\\0_c\\Msrmnts.xlsx" : string.Empty, null);
			if (filename == string.Empty)
				return;

			// Writing is refused while the target file is open elsewhere.
			if (File.Exists(filename) && ilLIB.IsFileOpen(filename))
			{
				ilLIB.MsgBoxRsrc("FileIsOpen", false);
				return;
			}


			try
			{
				m_MeasurementsToXLS.XLSFlexCel(MeasurementsDoc, filename);
			}
			catch (System.Exception ex)
			{
				XtraMessageBox.Show(ilStandardLIB.RsrcMngr.GetStrRsrc("ProblemCreatingDocument") + string.Format("\n{0}", ex.Message));
				return;
			}

			if (XtraMessageBox.Show(ilStandardLIB.RsrcMngr.GetStrRsrc("AskOpenXLS"),
				ilStandardLIB.RsrcMngr.GetStrRsrc("OpenXLS"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				ilLIB.OpenFile(filename);
		}

		private void bbiTest_ItemClick(object sender, ItemClickEventArgs e)
		{
		}

		/// <summary>
		/// All pages go into a single job: the print controller is started by hand, each page is
		/// sent with PrintOutPage, and the job is ended once after the loop.
		/// </summary>
		private void bbiPrint_ItemClick(object sender, ItemClickEventArgs e)
		{
			vdPrint print = new vdPrint();
			print.SetUnRegisterDocument(MeasurementsDoc);

			if (print.PrinterSetup() != DialogResult.OK)
				return;

			System.Drawing.Printing.PrintDocument printDoc = print.UpdatePrinterFromProperties();

			System.Drawing.Printing.PrintEventArgs printArgs = new System.Drawing.Printing.PrintEventArgs();

			printDoc.DocumentName = "Measurements";
			print.UpdatePropertiesFromPrinter(printDoc);
			// A printer without colour gets a gray palette.
			if (!printDoc.DefaultPageSettings.Color)
			{
				print.ColorPalette = VectorDraw.Render.vdRender.ColorDisplay.Gray;
				print.Update();
			}

			printDoc.PrintController = new System.Drawing.Printing.StandardPrintController();
			printDoc.PrintController.OnStartPrint(printDoc, printArgs);

			print.SetLayout(MeasurementsDoc.ActiveLayOut);

			// Pages are printed in ascending page-number order.
			Dictionary<int, vdRect> allPages = m_MeasurementsToXLS.GetVisiblePages(MeasurementsDoc);
			List<int> pageNos = allPages.Keys.ToList();
			pageNos.Sort();
			print.PrintScale = new VectorDraw.Professional.vdObjects.PrinterScale(1, 0.1);

			foreach (int pg in pageNos)
			{
				vdRect Rect = allPages[pg];
				// A page is treated as landscape unless its IsPortrait property is "1". A
				// landscape page that has an InsId has both its rectangle and its insert rotated
				// by π/2 for printing and set back to 0 afterwards.
				bool isLandscape = Rect.XPropValStr("IsPortrait") != "1";
				vdInsert Ins = null;
				if (isLandscape && Rect.XPropValStr("InsId") != string.Empty)
				{
					Rect.Rotation = Math.PI / 2;
					Ins = MeasurementsDoc.ActiveLayOut.Entities.FindFromId(Convert.ToInt32(Rect.XPropValStr("InsId"))) as vdInsert;
					Ins.Rotation = Math.PI / 2;
				}
				Box b = Rect.BoundingBox;

				// Each page is printed from its rectangle's bounding box.
				print.PrintWindow = new Box(b);

				print.PrintOutPage();
				if (Ins != null)
				{
					Rect.Rotation = 0;
					Ins.Rotation = 0;
				}
			}
			printDoc.PrintController.OnEndPrint(printDoc, printArgs);
		}


		private void bbiPlot_ItemClick(object sender, ItemClickEventArgs e)
		{
			if (MeasurementsDoc != null)
			{
				vdCommandAction.PrintEx(MeasurementsDoc);
			}
		}

		/// <summary>
		/// Cancels the running command, then cancels active actions until no command loops are
		/// open.
		/// </summary>
		private void MeasurementsImagesFrm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (MeasurementsDoc == null)
				return;
			MeasurementsDoc.CommandAction.Cancel();
			while (MeasurementsDoc.CommandAction.OpenLoops > 0)
			{
				MeasurementsDoc.ActiveLayOut.ActiveAction.CancelAction(MeasurementsDoc.ActiveLayOut.ActiveAction);
			}
		}

		/// <summary>
		/// With the toggle down, only tab 0 is visible and shown. Otherwise, only the numbered tabs
		/// are visible and page 1 is shown. Image editing is disabled in all-pages mode because
		/// LoadDrawing and SaveDrawing work on the selected tab's page number.
		/// </summary>
		private void SetPagesMode()
		{
			foreach (XtraTabPage pg in xtc.TabPages)
				if (Convert.ToInt32(pg.Tag) == 0)
					pg.PageVisible = bbiShowAllPages.Down;
				else
					pg.PageVisible = !bbiShowAllPages.Down;
			if (bbiShowAllPages.Down)
				vdfToPage(GetMeasurementPage(0));
			else
				vdfToPage(GetMeasurementPage(1));
			bbiEdit__Image.Enabled = !bbiShowAllPages.Down;
		}

		private void bbiAllPages_ItemClick(object sender, ItemClickEventArgs e)
		{
			SetPagesMode();
		}

		/// <summary>
		/// Grips are cleared first; the editor receives this form, which implements IDrawingIO.
		/// </summary>
		private void bbiEditImage_ItemClick(object sender, ItemClickEventArgs e)
		{
			MeasurementsDoc.ClearAllGrips(MeasurementsDoc.GetGripsCollection(false));
			using (EditDrawingFrm frm = new EditDrawingFrm(OperationId, m_Proj, this))
			{
				frm.ShowDialog();
			}
		}

		#region IDrawingIO Members
		/// <summary>
		/// Copies the selected page's insert into doc. The target layer is created with the same
		/// name and pen colour when missing. The clone is set to unit scale and exploded; ALC
		/// objects are adjusted and exploded once more. Every figure is put on that layer and
		/// coloured from the template parameters. Afterwards the clone's block is deleted.
		/// </summary>
		public void LoadDrawing(vdDocument doc)
		{
			if (xtc.SelectedTabPage == null)
				return;
			vdInsert ins = m_MeasurementsToXLS.GetPageObject(MeasurementsDoc, Convert.ToInt32(xtc.SelectedTabPage.Tag), string.Empty);
			if (ins == null)
				return;

			vdLayer lr = doc.Layers.FindName(ins.Layer.Name);
			if (lr == null)
			{
				lr = doc.GetLayer(ins.Layer.Name, true);
				lr.PenColor = new vdColor(ins.Layer.PenColor.SystemColor);
			}
			vdInsert newIns = ins.Clone(doc) as vdInsert;
			newIns.Xscale = 1;
			newIns.Yscale = 1;
			vdBlock block = newIns.Block;
			vdEntities entExploded = newIns.Explode();
			foreach (vdFigure fig in entExploded)
			{
				if (fig is vdALCObject)
				{
					(fig as vdALCObject).AdjustReferenceFigure(entExploded);
					vdEntities figExploded = (fig as vdALCObject).Explode();
					foreach (vdFigure innerFig in figExploded)
					{
						innerFig.setDocumentDefaults();
						innerFig.Layer = lr;
						m_MeasurementsToXLS.TemplateSetupParams.SetColor(innerFig);
						doc.ActiveLayOut.Entities.AddItem(innerFig);
					}
				}
				else
				{
					fig.setDocumentDefaults();
					fig.Layer = lr;
					m_MeasurementsToXLS.TemplateSetupParams.SetColor(fig);

					// Prepei to Image na ypaxthei sto telos gia na fainetai kai to header => Sortentity...
					if ((fig is vdImage) && MeasurementsDoc.Model.Entities.Count > 0)
						doc.ActiveLayOut.Entities.InsertAt(0, fig);// Image twra to prwto Entity
					else
						doc.ActiveLayOut.Entities.AddItem(fig);
				}
			}

			vdBlockExt.DeleteBlock(block, true);
			doc.Palette.Background = Color.White;
			doc.ZoomExtents();
			doc.Redraw(true);
		}

		/// <summary>
		/// Returns the bounding box of the first vdRect referenced by the layer with the given
		/// label, or null when none matches.
		/// </summary>
		private Box GetPageBox(vdLayer lr, string labelName)
		{
			vdEntities ents = lr.GetReferenceObjects();
			foreach (vdFigure fig in ents)
				if (fig is vdRect && fig.bririzoLabel() == labelName)
					return fig.BoundingBox;
			return null;
		}

		/// <summary>
		/// Replaces the selected page's insert with the edited drawing. The old insert is marked
		/// deleted and its block is removed, then a block with the same name is built from doc.
		/// That block's origin is moved to its lower-left corner, and it is placed into the page's
		/// "IMAGE" rectangle.
		/// </summary>
		public void SaveDrawing(vdDocument doc)
		{
			if (xtc.SelectedTabPage == null)
				return;

			vdInsert ins = m_MeasurementsToXLS.GetPageObject(MeasurementsDoc, Convert.ToInt32(xtc.SelectedTabPage.Tag), string.Empty);
			if (ins == null)
				return;
			vdLayer lr = ins.Layer;
			string block = ins.Block.Name;
			ins.Deleted = true;
			vdBlockExt.DeleteBlock(ins.Block, true);

			vdBlock newBlock = MeasurementsDoc.Blocks.AddFromDocument(block, doc, true);
			newBlock.Origin = new VectorDraw.Geometry.gPoint(newBlock.BoundingBox().Left, newBlock.BoundingBox().Bottom);
			m_MeasurementsToXLS.BlockToRect(MeasurementsDoc, GetPageBox(lr, "IMAGE"), newBlock, true, 0, Convert.ToInt32(xtc.SelectedTabPage.Tag.ToString()));

			MeasurementsDoc.ZoomExtents();
			MeasurementsDoc.Redraw(true);
		}
		#endregion

		/// <summary>
		/// Only on OK are the parameters saved to the project services and applied again to the
		/// document's properties.
		/// </summary>
		private void bbiEditParams_ItemClick(object sender, ItemClickEventArgs e)
		{
			using (MeasurementDrngParamsFrm frm = new MeasurementDrngParamsFrm(OperationId, m_MeasurementsToXLS.TemplateSetupParams, true))
			{
				if (frm.ShowDialog() == DialogResult.OK)
				{
					try
					{
						Cursor.Current = Cursors.WaitCursor;
						m_MeasurementsToXLS.TemplateSetupParams.SaveParams(m_Proj.Services);
						m_MeasurementsToXLS.SetDocProps(MeasurementsDoc);
					}
					finally
					{
						Cursor.Current = Cursors.Default;
					}
				}
			}
		}

		/// <summary>
		/// An empty name from GetDocName cancels the save.
		/// </summary>
		private void bbiExport_ItemClick(object sender, ItemClickEventArgs e)
		{
			string filename = bririzoLibExt.GetDocName(Text, false, this, false);
			if (filename != string.Empty)
				MeasurementsDoc.SaveAsEx(filename);
		}

		private void bbiExit_ItemClick(object sender, ItemClickEventArgs e)
		{
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// bar1 is the only visible toolbar, while bar2 and bar3 are hidden. bbiShowAllPages uses
		/// check style, so its Down state is the all-pages flag read throughout the form.
		/// </summary>
		private void InitializeComponent()
		{
			this.xtc = new DevExpress.XtraTab.XtraTabControl();
			this.bmMeasurementImages = new DevExpress.XtraBars.BarManager();
			this.bar1 = new DevExpress.XtraBars.Bar();
			this.bbiXLS = new DevExpress.XtraBars.BarButtonItem();
			this.bbiExport = new DevExpress.XtraBars.BarButtonItem();
			this.bbiPrint = new DevExpress.XtraBars.BarButtonItem();
			this.bbiPlot = new DevExpress.XtraBars.BarButtonItem();
			this.bbiEdit__Image = new DevExpress.XtraBars.BarButtonItem();
			this.bbiEdit2__Params = new DevExpress.XtraBars.BarButtonItem();
			this.bbiShowAllPages = new DevExpress.XtraBars.BarButtonItem();
			this.bbiTest = new DevExpress.XtraBars.BarButtonItem();
			this.bar2 = new DevExpress.XtraBars.Bar();
			this.bar3 = new DevExpress.XtraBars.Bar();
			this.barDockControlTop = new DevExpress.XtraBars.BarDockControl();
			this.barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
			this.barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
			this.barDockControlRight = new DevExpress.XtraBars.BarDockControl();
			this.bbiExit = new DevExpress.XtraBars.BarButtonItem();
			((System.ComponentModel.ISupportInitialize)(this.xtc)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.bmMeasurementImages)).BeginInit();
			this.SuspendLayout();
			// 
			// ttcCommon
			// 
			this.ttcCommon.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(161)));
			this.ttcCommon.Appearance.Options.UseFont = true;
			// 
			// xtc
			// 
			this.xtc.Dock = System.Windows.Forms.DockStyle.Fill;
			this.xtc.Location = new System.Drawing.Point(0, 49);
			this.xtc.Name = "xtc";
			this.xtc.Size = new System.Drawing.Size(954, 496);
			this.xtc.TabIndex = 10;
			this.xtc.SelectedPageChanged += new DevExpress.XtraTab.TabPageChangedEventHandler(this.xtc_SelectedPageChanged);
			// 
			// bmMeasurementImages
			// 
			this.bmMeasurementImages.Bars.AddRange(new DevExpress.XtraBars.Bar[] {
			this.bar1,
			this.bar2,
			this.bar3});
			this.bmMeasurementImages.DockControls.Add(this.barDockControlTop);
			this.bmMeasurementImages.DockControls.Add(this.barDockControlBottom);
			this.bmMeasurementImages.DockControls.Add(this.barDockControlLeft);
			this.bmMeasurementImages.DockControls.Add(this.barDockControlRight);
			this.bmMeasurementImages.Form = this;
			this.bmMeasurementImages.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
			this.bbiXLS,
			this.bbiTest,
			this.bbiPrint,
			this.bbiPlot,
			this.bbiShowAllPages,
			this.bbiEdit__Image,
			this.bbiEdit2__Params,
			this.bbiExport,
			this.bbiExit});
			this.bmMeasurementImages.MainMenu = this.bar2;
			this.bmMeasurementImages.MaxItemId = 12;
			this.bmMeasurementImages.StatusBar = this.bar3;
			// 
			// bar1
			// 
			this.bar1.BarName = "Tools";
			this.bar1.DockCol = 0;
			this.bar1.DockRow = 0;
			this.bar1.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
			this.bar1.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
			new DevExpress.XtraBars.LinkPersistInfo(this.bbiXLS),
			new DevExpress.XtraBars.LinkPersistInfo(this.bbiExport),
			new DevExpress.XtraBars.LinkPersistInfo(this.bbiPrint),
			new DevExpress.XtraBars.LinkPersistInfo(this.bbiPlot),
			new DevExpress.XtraBars.LinkPersistInfo(this.bbiEdit__Image, true),
			new DevExpress.XtraBars.LinkPersistInfo(this.bbiEdit2__Params),
			new DevExpress.XtraBars.LinkPersistInfo(this.bbiShowAllPages, true),
			new DevExpress.XtraBars.LinkPersistInfo(this.bbiExit, true),
			new DevExpress.XtraBars.LinkPersistInfo(this.bbiTest)});
			this.bar1.OptionsBar.AllowQuickCustomization = false;
			this.bar1.OptionsBar.DrawDragBorder = false;
			this.bar1.OptionsBar.UseWholeRow = true;
			this.bar1.Text = "Tools";
			// 
			// bbiXLS
			// 
			this.bbiXLS.Caption = "Export to XLS";
			this.bbiXLS.Id = 0;
			this.bbiXLS.Name = "bbiXLS";
			this.bbiXLS.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiExportToXLS_ItemClick);
			// 
			// bbiExport
			// 
			this.bbiExport.Caption = "Export";
			this.bbiExport.Id = 10;
			this.bbiExport.Name = "bbiExport";
			this.bbiExport.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiExport_ItemClick);
			// 
			// bbiPrint
			// 
			this.bbiPrint.Caption = "Print";
			this.bbiPrint.Id = 3;
			this.bbiPrint.Name = "bbiPrint";
			this.bbiPrint.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiPrint_ItemClick);
			// 
			// bbiPlot
			// 
			this.bbiPlot.Caption = "Plot";
			this.bbiPlot.Id = 4;
			this.bbiPlot.Name = "bbiPlot";
			this.bbiPlot.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiPlot_ItemClick);
			// 
			// bbiEdit__Image
			// 
			this.bbiEdit__Image.Caption = "Edit image";
			this.bbiEdit__Image.Id = 8;
			this.bbiEdit__Image.Name = "bbiEdit__Image";
			this.bbiEdit__Image.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiEditImage_ItemClick);
			// 
			// bbiEdit2__Params
			// 
			this.bbiEdit2__Params.Caption = "Edit params";
			this.bbiEdit2__Params.Id = 9;
			this.bbiEdit2__Params.Name = "bbiEdit2__Params";
			this.bbiEdit2__Params.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiEditParams_ItemClick);
			// 
			// bbiShowAllPages
			// 
			this.bbiShowAllPages.ButtonStyle = DevExpress.XtraBars.BarButtonStyle.Check;
			this.bbiShowAllPages.Caption = "Show all pages";
			this.bbiShowAllPages.Id = 7;
			this.bbiShowAllPages.Name = "bbiShowAllPages";
			this.bbiShowAllPages.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiAllPages_ItemClick);
			// 
			// bbiTest
			// 
			this.bbiTest.Caption = "Test";
			this.bbiTest.Id = 2;
			this.bbiTest.Name = "bbiTest";
			this.bbiTest.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiTest_ItemClick);
			// 
			// bar2
			// 
			this.bar2.BarName = "Main menu";
			this.bar2.DockCol = 0;
			this.bar2.DockRow = 1;
			this.bar2.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
			this.bar2.OptionsBar.MultiLine = true;
			this.bar2.OptionsBar.UseWholeRow = true;
			this.bar2.Text = "Main menu";
			this.bar2.Visible = false;
			// 
			// bar3
			// 
			this.bar3.BarName = "Status bar";
			this.bar3.CanDockStyle = DevExpress.XtraBars.BarCanDockStyle.Bottom;
			this.bar3.DockCol = 0;
			this.bar3.DockRow = 0;
			this.bar3.DockStyle = DevExpress.XtraBars.BarDockStyle.Bottom;
			this.bar3.OptionsBar.AllowQuickCustomization = false;
			this.bar3.OptionsBar.DrawDragBorder = false;
			this.bar3.OptionsBar.UseWholeRow = true;
			this.bar3.Text = "Status bar";
			this.bar3.Visible = false;
			// 
			// barDockControlTop
			// 
			this.barDockControlTop.CausesValidation = false;
			this.barDockControlTop.Dock = System.Windows.Forms.DockStyle.Top;
			this.barDockControlTop.Location = new System.Drawing.Point(0, 0);
			this.barDockControlTop.Size = new System.Drawing.Size(954, 49);
			// 
			// barDockControlBottom
			// 
			this.barDockControlBottom.CausesValidation = false;
			this.barDockControlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.barDockControlBottom.Location = new System.Drawing.Point(0, 545);
			this.barDockControlBottom.Size = new System.Drawing.Size(954, 23);
			// 
			// barDockControlLeft
			// 
			this.barDockControlLeft.CausesValidation = false;
			this.barDockControlLeft.Dock = System.Windows.Forms.DockStyle.Left;
			this.barDockControlLeft.Location = new System.Drawing.Point(0, 49);
			this.barDockControlLeft.Size = new System.Drawing.Size(0, 496);
			// 
			// barDockControlRight
			// 
			this.barDockControlRight.CausesValidation = false;
			this.barDockControlRight.Dock = System.Windows.Forms.DockStyle.Right;
			this.barDockControlRight.Location = new System.Drawing.Point(954, 49);
			this.barDockControlRight.Size = new System.Drawing.Size(0, 496);
			// 
			// bbiExit
			// 
			this.bbiExit.Caption = "Exit";
			this.bbiExit.Id = 11;
			this.bbiExit.Name = "bbiExit";
			this.bbiExit.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiExit_ItemClick);
			// 
			// MeasurementsImagesFrm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(954, 568);
			this.Controls.Add(this.xtc);
			this.Controls.Add(this.barDockControlLeft);
			this.Controls.Add(this.barDockControlRight);
			this.Controls.Add(this.barDockControlBottom);
			this.Controls.Add(this.barDockControlTop);
			this.Name = "MeasurementsImagesFrm";
			this.ShowInTaskbar = false;
			this.Text = "MeasurementsImagesFrm";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MeasurementsImagesFrm_FormClosing);
			this.Load += new System.EventHandler(this.MeasurementsImagesFrm_Load);
			((System.ComponentModel.ISupportInitialize)(this.xtc)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.bmMeasurementImages)).EndInit();
			this.ResumeLayout(false);
		}

		#endregion
	}
}
