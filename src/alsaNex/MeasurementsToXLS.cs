/*
 * Turns the 2D measurement figures of project drawings into laid-out pages and then into an Excel
 * workbook. AnalyzeMeasurements (one page per measurement instance, or per area figure) or
 * AnalyzeRegions (one page per rectangle on the regions layer) first fills fPages with one token
 * string per page. BuildPages then copies each page's figures into the global drawing and attaches
 * calculation objects, and CreateBlocks gathers each page into blocks placed side by side,
 * optionally filled into a template. XLSFlexCel reads those blocks back out as cells, formulas and
 * images. Loaded drawings, the page map and the wait form are instance state shared by these
 * steps.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.Components;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Serialize;
using EvalExp;
using ILVSLib;
using ILStandardLIB;
using bririzoLib;
using VectorDraw.Professional.GlobalFunctions;
using Extensions;
using HostServices;
using System.Drawing;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using DevExpress.XtraEditors;
using System;
using System.Windows.Forms;
using Licensing;
using System.IO;

namespace alsaNex
{
    public class MeasurementsToXLS
    {
        /// <summary>
        /// Loaded drawings keyed by document GID string. The Guid.Empty key holds the global
        /// drawing that receives every built page; every other key is a source drawing loaded from
        /// the database.
        /// </summary>
        private Dictionary<string, vdDocument> fOpenDocs = null;
        /// <summary>
        /// Page number to page data. Pages are numbered 1, 2, 3 … in the order InitFigsPage adds
        /// them. Each value is a ";"-separated token string such as
        /// "SourceDocGID=g;MSRMNTGID=m;PageBackgroundBoundingBox=l/b/w/h;PageFigs=[42/3/1/0][57/3/0/1]".
        /// ResetPages empties it at the start of each analysis run.
        /// </summary>
        private Dictionary<int, string> fPages = null;
        /// <summary>
        /// Backing field for TemplateSetupParams, created on first read of the property. Several
        /// methods read this field directly, so the property must have been read earlier in the
        /// run.
        /// </summary>
        private TemplateParams fTemplateSetupParams = null;
        private string fTemplateFilename = string.Empty;
        /// <summary>
        /// Running state for the table being built (previous measurement and type, totals, row
        /// counters, decimals). It exists only while GetMeasurementsText or GetWPTexts runs; their
        /// finally blocks set it back to null.
        /// </summary>
        private TextBuilderParams ftbParams = null;
        /// <summary>
        /// Set only while a progress callback runs. ShowWaitMsg does nothing while it is null.
        /// </summary>
        private ilWaitFrm fWaitFrm = null;
        private DataTable m_MeasurementInstances = null;
        /// <summary>
        /// Layer visibility string that GetDoc applies to each source drawing when it first loads
        /// it. AnalyzeRegions sets it, so drawings already cached before that keep their layers as
        /// they were.
        /// </summary>
        private string m_VisibleLayers = "";
        private DataTable m_MsrmntWPs = null;
        private DataTable m_Msrmnts2d = null;

        /// <summary>
        /// Page size used by PageWidth and PageHeight when no template block is loaded.
        /// </summary>
        private const double A4Height = 29.7; 
        private const double A4Width = 21.0;
        private const string XPROP_FIG_EXPR = "EXPR"; 
        private const string XPROP_TOTAL_AREA = "TotalArea"; 
        public const string XPROP_IS_PAGE_RECT = "IsPageRect"; 
        private const string XPROP_FIG_LABEL = "FigLabel"; 
        public const string XPROP_PAGE_NO = "PageNo"; 
        private const string XPROP_MSRMNT_INSTANCE_NO = "MeasurementInstanceNo"; 
        private const string XPROP_FIG_MSRMNT_INSTANCE_TYPE = "MeasurementInstanceType"; 
        private const string XPROP_FIG_SOURCE_FIG_ID = "SourceFigId";
        public const string XPROP_IS_PORTRAIT = "IsPortrait"; 
        public const string XPROP_FIG_IS_POSITIVE = "IsPositive"; 
        public const string XPROP_INS_ID = "InsId";
        public const string XPROP_ROW_NO = "RowNo"; 
        public const string XPROP_COLUMN_NO = "ColumnNo";
        /// <summary>
        /// Token key for per-cell type data. SetRowExtraInfo parses it, and XLSFlexCel reads the
        /// result back from the cells' CellType and CellTypeInfo XProps.
        /// </summary>
        private const string CELLS_XTRA_INFO = "CellsXtraInfo"; 
        private const string XPROP_TEXT_ROWS = "TextRows"; 
        public const string REGIONS_DOC_BLOCK = "RegionsDocBlock"; 
        private const string PAGE_FIGS = "PageFigs"; 
        private const string SOURCE_DOC_GID = "SourceDocGID"; 
        public const string LR_PAGE_PROTHEMA = "LR_PAGE_"; 
        public const string PAGE_TEMPLATE = "PageTemplate"; 
        public const string PAGE_BACKGROUND = "PageBackground"; 
        public const string PAGE_TEMPLATE_BLOCK_NAME = "PageTemplateBlock";
        private const string PAGE_TEXTS = "TEXTS"; 
        private const string PAGE_THUMBNAIL = "THUMBNAIL"; 
        private const string PAGE_THUMBNAIL_FIGURES = "THUMBNAIL_FIGURES"; 
        private const string FIGURES_SEPARATOR = "$$"; 
        private const string PAGE_BACKGROUND_BOUNDING_BOX = "PageBackgroundBoundingBox";
        public const string LABEL_IMAGE = "IMAGE"; 
        private const string LABEL_CALCULATIONS = "CALCULATIONS"; 
        private const string LABEL_PLAN = "PLAN"; 
        private const string LABEL_WPS = "WPS"; 
        private const string LABEL_PAGE_NO = "PageNo";

        /// <summary>
        /// Lists template files in Templates/2d/&lt;two-letter language&gt; under the executable's
        /// folder, and uses "en" when the language folder is missing. In dev mode every file is
        /// listed, otherwise only .dwg files. An empty result gets the single entry "&lt;No
        /// templates found&gt;", so callers always receive at least one item.
        /// </summary>
        public static List<string> GetTemplates()
        {
            List<string> l = null;
            string fn = Path.Combine(ilStandardLIB.ExecutingAssemblyFolder, "Templates", "2d") + Path.DirectorySeparatorChar;
            string fld = fn + ilLIB.LanguageTwoLetters;
            if (!Directory.Exists(fld))
                fld = fn + "en";
            if (Directory.Exists(fld))
            {
                if (ilLIB.DevMode)
                    l = Directory.GetFiles(fld, "*.*").ToList();
                else
                    l = Directory.GetFiles(fld, "*.dwg").ToList();
                l.Sort();
            }
            else
                l = new List<string>();
            if (l.Count == 0)
                l.Add("<No templates found>");
            l.Sort();
            return l;
        }

        /// <summary>
        /// Loads the measurement-to-work-package table and the 2D measurements table once through
        /// the project mediator. All later GID lookups filter these cached tables. Template
        /// printing is on whenever TemplateFilename is not empty.
        /// </summary>
        public MeasurementsToXLS(IProjectDomainExt Proj, string TemplateFilename, bool RegionsPrinting)
        {
            this.Proj = Proj;
            this.RegionsPrinting = RegionsPrinting;
            fTemplateFilename = TemplateFilename;
            m_MsrmntWPs = this.Proj.MdtrExec(ProjMdtrActions.GetMeasurementWPs, null) as DataTable;
            m_Msrmnts2d = this.Proj.MdtrExec(ProjMdtrActions.GetMeasurements2dTable, null) as DataTable;
        }

        #region Preparation
        private DataTable MeasurementInstances
        {
            get
            {
                // Loaded from the project services on first access and kept for the lifetime of
                // this object, so instances added later are not seen.
                if (m_MeasurementInstances == null)
                    m_MeasurementInstances = Proj.Services.LoadData(Proj.OperationId, null, new HostServices.DataItem[] { HostServices.DataItem.MeasurementInstances }, null, null).Tables[0];
                return m_MeasurementInstances;
            }
        }

        private DataRow MeasurementInstanceRow(string msrmntGID, int miId)
        {
            // The GID is placed inside quotes in a DataTable filter expression, and miId is
            // matched as a number.
            DataRow[] l = MeasurementInstances.Select(string.Format("(MIMeasurementGID = '{0}') and (MIId = {1})", msrmntGID, miId));
            // Zero matches, or more than one, are reported through ThrowExceptionSNH before the
            // first row is read.
            if (l.Length != 1) ilLIB.ThrowExceptionSNH("Measurement instance not found");
            return l[0];
        }

        private vdDocument GlobalDoc
        {
            get
            {
                // The global drawing is the Guid.Empty entry: GetDoc creates it empty and loads
                // nothing into it.
                return GetDoc(Guid.Empty.ToString());
            }
        }

        /// <summary>
        /// Returns the cached drawing for docGID, or creates one. Setup runs with undo disabled and
        /// the action stack frozen, and the two are popped in reverse order after EnsureDefaults.
        /// Every later call with the same GID returns the same instance, so ClearDoc and layer
        /// changes made on it persist for the rest of the run.
        /// </summary>
        private vdDocument GetDoc(string docGID)
        {
            if (fOpenDocs == null)
                fOpenDocs = new Dictionary<string, vdDocument>();
            vdDocument doc = null;
            if (!fOpenDocs.TryGetValue(docGID, out doc))
            {
                vdDocumentComponent dc = new vdDocumentComponent();
                doc = dc.Document;
                doc.UndoHistory.PushEnable(false);
                doc.ClearAll();
                doc.FreezeActionsStack.Push(true);
                if (docGID != Guid.Empty.ToString())
                {
                    try
                    {
                        // The DWG handlers are attached only around SheetFromDB, so the fallback
                        // loader applies to this load alone. The finally block detaches them even
                        // when loading throws.
                        doc.OnIsValidOpenFormat += doc_OnIsValidOpenFormat;
                        doc.OnLoadUnknownFileName += doc_OnLoadUnknownFileName;
                        Proj.ProjectDrawingsManagement.SheetFromDB(doc, docGID.ToString(), true, true);
                    }
                    finally
                    {
                        doc.OnIsValidOpenFormat -= doc_OnIsValidOpenFormat;
                        doc.OnLoadUnknownFileName -= doc_OnLoadUnknownFileName;
                    }
                }
                doc.EnsureDefaults();
                doc.FreezeActionsStack.Pop();
                doc.UndoHistory.PopEnable();
                // Layer visibility is applied only to source drawings, never to the global
                // drawing.
                if (m_VisibleLayers != "" && docGID != Guid.Empty.ToString())
                {
                    vdDocumentExt.SetLayersVisibility(doc, m_VisibleLayers, true);
                }
                fOpenDocs.Add(docGID, doc);
            }
            return doc;
        }

        /// <summary>
        /// Fallback loader for a file the document does not open itself. Only names ending in .dwg
        /// are tried, and only when the DWG feature is licensed; in any other case success stays
        /// false. Undo and the action stack are suspended around the open and restored in reverse
        /// order.
        /// </summary>
        private void doc_OnLoadUnknownFileName(object sender, string fileName, out bool success)
        {
            vdDocument doc = sender as vdDocument;
            success = false;
            if (fileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            {
                if (LicenseController.FeatureSupported(LicenseController.dwg))
                {
                    doc.UndoHistory.PushEnable(false);
                    doc.FreezeActionsStack.Push(true);
                    success = bririzoLibExt.OpenDwg(doc, fileName);
                    doc.FreezeActionsStack.Pop();
                    doc.UndoHistory.PopEnable();
                }
            }
        }

        private void doc_OnIsValidOpenFormat(object sender, string extension, ref bool success)
        {
            // Reports an extension as openable only when it ends in ".dwg", ignoring case.
            success = extension.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps page number to page rectangle for every vdRect in the active layout flagged
        /// IsPageRect = "1" whose layer is not frozen. The page number comes from the rectangle's
        /// PageNo XProp. Two rectangles with the same number make Dictionary.Add throw.
        /// </summary>
        public Dictionary<int, vdRect> GetVisiblePages(vdDocument doc)
        {
            Dictionary<int, vdRect> l = new Dictionary<int, vdRect>();
            foreach (vdFigure fg in doc.ActiveLayOut.Entities)
                if (fg is vdRect && fg.GetXPropStr(XPROP_IS_PAGE_RECT) == "1" && !fg.Layer.IsFrozen())
                    l.Add(Convert.ToInt32(fg.GetXPropStr(XPROP_PAGE_NO)), fg as vdRect);
            return l;
        }

        private vdLayer MainPageLayer(vdDocument doc, int pageNo)
        {
            // For example, page 3 gives layer "LR_PAGE_3_PageTemplate".
            return doc.GetLayer(LR_PAGE_PROTHEMA + pageNo + "_PageTemplate", false);
        }

        private bool RegionsPrinting { get; set; }
        #endregion

        #region Templates
        public TemplateParams TemplateSetupParams
        {
            get
            {
                if (fTemplateSetupParams == null)
                    fTemplateSetupParams = TemplateParams.GetParams(this.Proj.Services);
                return fTemplateSetupParams;
            }
        }

        private IProjectDomainExt Proj { get; set; }

        /// <summary>
        /// Template printing is on whenever a template file name was given, even if the file cannot
        /// be loaded. TemplateBlock is the check for whether a template actually loaded.
        /// </summary>
        private bool TemplatePrinting { get { return fTemplateFilename != string.Empty; } }
        #endregion

        #region Utilities
        /// <summary>
        /// Reuses the dictionary when it exists, so each analysis run starts numbering pages from 1
        /// again.
        /// </summary>
        private void ResetPages()
        {
            if (fPages == null)
                fPages = new Dictionary<int, string>();
            else
                fPages.Clear();
        }

        /// <summary>
        /// Scale that fits the block inside the box while keeping its aspect ratio. If the block is
        /// relatively wider than the box, width decides the scale; otherwise height does. Example:
        /// a block of 40×20 into a box of 10×10 gives 2 ≥ 1, so the scale is 10/40 = 0.25.
        /// </summary>
        private double CalcScale(vdBlock blk, Box bx)
        {
            double bxWidth = Math.Abs(bx.Width);
            double bxHeight = Math.Abs(bx.Height);
            double blkWidth = blk.BoundingBox().Width;
            double blkHeight = blk.BoundingBox().Height;
            return blkWidth / blkHeight >= bxWidth / bxHeight ? bxWidth / blkWidth : bxHeight / blkHeight;
        }

        /// <summary>
        /// Scales the insert uniformly to fit width×height. When ScaleAlways is false and the
        /// insert already fits, it is left unchanged and 1 is returned. Example: a 40×20 insert
        /// into 21×29.7 gives 2 ≥ 0.707, so both scales become 21/40 = 0.525 and the result is
        /// 21×10.5.
        /// </summary>
        private double ScaleBlock(vdInsert ins, double width, double height, bool ScaleAlways)
        {
            width = Math.Abs(width);
            height = Math.Abs(height);
            double wd = ins.BoundingBox.Width;
            double ht = ins.BoundingBox.Height;
            if (!ScaleAlways && width >= wd && height >= ht)
                return 1.0;
            else
            {
                ins.Xscale = wd / ht >= width / height ? width / wd : height / ht;
                ins.Yscale = ins.Xscale;
                ins.Update();
                return ins.Xscale;
            }
        }

        /// <summary>
        /// Adds one page to the drawing's strip of pages: a page rectangle on the page's main layer
        /// at x = Width, plus an insert of the block scaled to fit it. Landscape swaps width and
        /// height. Width is advanced past the page, so consecutive calls place pages side by side.
        /// A null block adds nothing and returns null.
        /// </summary>
        private vdInsert BlockToPage(vdDocument dc, vdBlock blk, bool isPortrait, bool ScaleAlways, ref double Width, int pageNo)
        {
            if (blk == null)
                return null;

            double pageWidth = isPortrait ? PageWidth : PageHeight;
            double pageHeight = isPortrait ? PageHeight : PageWidth;

            vdRect rc = new vdRect(dc, new gPoint(Width, 0), pageWidth, pageHeight, 0);
            rc.setDocumentDefaults();
            rc.Layer = MainPageLayer(dc, pageNo);
            // These XProps are what GetVisiblePages and SetPageRectsVisibility later look for.
            rc.UpdateXProp(XPROP_IS_PAGE_RECT, "1");
            rc.UpdateXProp(XPROP_PAGE_NO, pageNo);
            rc.UpdateXProp(XPROP_IS_PORTRAIT, isPortrait ? "1" : "0");
            dc.Model.Entities.AddItem(rc);

            vdInsert ins = new vdInsert(dc);
            ins.SetUnRegisterDocument(dc);
            ins.setDocumentDefaults();
            ins.Layer = rc.Layer;
            ins.Block = blk;
            ScaleBlock(ins, pageWidth, pageHeight, ScaleAlways);
            // The insertion point is the scaled block's lower-left corner, since block origins are
            // set to their lower-left. Raising it by pageHeight minus the insert height puts its
            // top edge on the page's top edge.
            ins.InsertionPoint = new gPoint(Width, pageHeight - ins.BoundingBox.Height);
            dc.ActiveLayOut.Entities.AddItem(ins);

            // Links the page rectangle to its insert through the insert's Id.
            rc.UpdateXProp(XPROP_INS_ID, ins.Id.ToString());

            // Example with A4 portrait: the first page occupies x 0 to 21, and the next one starts
            // at 21.5, leaving a 0.5 gap.
            Width += pageWidth + 0.5;

            return ins;
        }

        /// <summary>
        /// Reorders the block's entities in two passes: first the custom calculation objects, then
        /// inserts whose block name starts with PageBackground. The background pass runs second, so
        /// those inserts are reordered after the custom objects.
        /// </summary>
        private void SendCustomObjectsToBack(vdEntities ents)
        {
            foreach (vdFigure fig in ents)
                if (fig is vdALCObject)
                    ents.ChangeOrder(fig, true);
            foreach (vdFigure fig in ents)
                if (fig is vdInsert)
                    if ((fig as vdInsert).Block.Name.IndexOf(PAGE_BACKGROUND) == 0)
                        ents.ChangeOrder(fig, true);
        }

        private string Num2Str(double val, short decimalPlaces)
        {
            // Rounds first, then formats with exactly that many decimals. Example: 3.14159 with 2
            // gives "3.14", and 2 with 2 gives "2.00".
            return Math.Round(val, decimalPlaces).ToString(string.Format("F{0}", decimalPlaces));
        }

        /// <summary>
        /// Collects the page's measured figures from layer LR_PAGE_&lt;n&gt;, where n is the
        /// block's PageNo XProp. Deleted figures and figures without an EXPR XProp are skipped.
        /// Returns null when PageNo is missing or not numeric, or when the layer does not exist.
        /// </summary>
        private Dictionary<string, vdFigure> GetPageFigures(vdDocument doc, vdBlock blk)
        {
            int pn;
            if (!int.TryParse(blk.GetXPropStr(XPROP_PAGE_NO), out pn))
                return null;
            vdLayer lr = doc.Layers.FindName(LR_PAGE_PROTHEMA + pn);
            if (lr == null)
                return null;
            Dictionary<string, vdFigure> l = new Dictionary<string, vdFigure>();
            vdEntities ents = lr.GetReferenceObjects();
                        
            for (int i = 0; i < ents.Count; i++)
            {
                vdFigure fig = ents[i];
                if (fig.Deleted)
                    continue;
                string expr = fig.GetXPropStr(XPROP_FIG_EXPR);
                if (expr == string.Empty) continue;
                // Subtracting the type from 3 reverses its order, so once the keys are sorted a
                // higher type comes first within a measurement.
                int instanceType = 3 - Convert.ToInt32(fig.GetXPropStr(XPROP_FIG_MSRMNT_INSTANCE_TYPE));
                // The key sorts by measurement GID, then type, then label. The label is padded
                // with zeros so that "9" becomes "0000000009" and sorts before "0000000010". A
                // repeated key makes Add throw.
                string key = string.Format("{0}_{1}_{2}", fig.GetXPropStr("MSRMNTGID"), instanceType, fig.GetXPropStr(XPROP_FIG_LABEL).PadLeft(10, '0'));
                l.Add(key, fig);
            }
            return l;
        }

        /// <summary>
        /// Returns the work-package GIDs linked to the measurement, joined with ";". Deleted rows,
        /// empty GIDs and the empty Guid are left out. With no link the result is "".
        /// </summary>
        string GetMeasurementWPs(string MSRMNTGID)
        {
            string wpGIDs = "";

            DataRow[] rows = m_MsrmntWPs.Select(String.Format("MSRMNTGID = '{0}'", MSRMNTGID));
            foreach (DataRow row in rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                string s = row["WPGID"].ToString();
                if ((s != String.Empty) && (s != System.Guid.Empty.ToString()))
                    wpGIDs = (wpGIDs == String.Empty) ? s : wpGIDs + ";" + s;
            }
            return wpGIDs;
        }

        /// <summary>
        /// Styles the table's last row from a flag string such as "Align=1/L,3/R;Merge=1/2". Column
        /// numbers in the flags start at 1. Alignment letters other than C, R or L leave a cell as
        /// it is. A null text style leaves cell styles unchanged.
        /// </summary>
        private void FormatTableRow(vdAlcTable tbl, string flags, vdTextstyle txtStyle)
        {
            if (txtStyle != null)
                for (int i = 0; i < tbl.Columns; i++)
                    tbl.GetCell(tbl.Rows - 1, i).TxtStyle = txtStyle;

            string token = ilLIB.ReadToken("Align", flags, ";");
            while (token != string.Empty)
            {
                // StrUpToToken takes the text before the separator out of the ref string, so each
                // pass consumes one "col/value" entry until nothing is left.
                string colData = ilStandardLIB.StrUpToToken(ref token, ",");
                vdAlcCell cell = tbl.GetCell(tbl.Rows - 1, Convert.ToInt32(ilStandardLIB.StrUpToToken(ref colData, "/")) - 1);
                if (colData == "C") cell.HorAlignment = HorizontalAlignmentConstants.Center;
                else if (colData == "R") cell.HorAlignment = HorizontalAlignmentConstants.Right;
                else if (colData == "L") cell.HorAlignment = HorizontalAlignmentConstants.Left;
            }

            token = ilLIB.ReadToken("Merge", flags, ";");
            while (token != string.Empty)
            {
                string colData = ilStandardLIB.StrUpToToken(ref token, ",");
                vdAlcCell cell = tbl.GetCell(tbl.Rows - 1, Convert.ToInt32(ilStandardLIB.StrUpToToken(ref colData, "/")) - 1);
                // Merges the given cell using the number after the "/" in its "col/n" entry.
                tbl.Merge(cell, Convert.ToInt32(colData), true);
            }
        }

        /// <summary>
        /// Column widths are set only while the table has a single row, from a ";"-separated list.
        /// Later rows keep these widths.
        /// </summary>
        private void SetColsWidth(vdAlcTable tbl, string colWidths)
        {
            if (tbl.Rows == 1)
            {
                DoubleArray daCols = new DoubleArray();
                while (colWidths != string.Empty)
                    daCols.Add(ilLIB.s2d(ilStandardLIB.StrUpToToken(ref colWidths, ";")));
                tbl.CellWidthsArray = daCols;
                tbl.UseDifferentCells = true;
            }
        }

        /// <summary>
        /// Stores per-cell type data on the last row from "CellsXtraInfo=col/type[/info],…". For
        /// example, "3/&lt;Row&gt;/4" sets cell 3's CellType to the numeric Row value and its
        /// CellTypeInfo to "4". Everything after the second "/" goes into CellTypeInfo, slashes
        /// included.
        /// </summary>
        private void SetRowExtraInfo(vdAlcTable tbl, string flags)
        {
            string token = flags.ReadToken(CELLS_XTRA_INFO, ";");
            while (token != string.Empty)
            {
                string colData = ilStandardLIB.StrUpToToken(ref token, ",");
                vdAlcCell cell = tbl.GetCell(tbl.Rows - 1, Convert.ToInt32(ilStandardLIB.StrUpToToken(ref colData, "/")) - 1);
                cell.SetXProp("CellType", ilStandardLIB.StrUpToToken(ref colData, "/"));
                cell.SetXProp("CellTypeInfo", colData);
            }
        }

        /// <summary>
        /// Adds a two-column work-package row. Without an Align token it defaults to the first
        /// column left and the second right. It reads the fTemplateSetupParams field directly, so
        /// TemplateSetupParams must already have been read.
        /// </summary>
        private void AddWPTableRow(vdAlcTable tbl, string col1, string col2, string flags, vdTextstyle txtStyle)
        {
            StringArray row = new StringArray();
            row.AddItem(col1); row.AddItem(col2);
            tbl.AddRow(row);
            SetColsWidth(tbl, fTemplateSetupParams.WPsTableColumnWidths);
            if (flags.ReadToken("Align", ";") == string.Empty)
                flags = flags.WriteToken("Align", "1/L,2/R", ";");
            SetRowExtraInfo(tbl, flags);
            FormatTableRow(tbl, flags, txtStyle);
        }

        /// <summary>
        /// Adds a three-column measurement row, aligned left, left, right by default. It counts the
        /// row in PageMeasurementRowCount, which the Total rows later turn into a SUM range in
        /// Excel.
        /// </summary>
        private void AddMeasurementTableRow(vdAlcTable tbl, string col1, string col2, string col3, string flags, vdTextstyle txtStyle)
        {
            StringArray row = new StringArray();
            row.AddItem(col1); row.AddItem(col2); row.AddItem(col3);
            tbl.AddRow(row);
            SetColsWidth(tbl, fTemplateSetupParams.MeasuremntsTableColumnWidths);
            if (flags.ReadToken("Align", ";") == string.Empty)
                flags = flags.WriteToken("Align", "1/L,2/L,3/R", ";");
            SetRowExtraInfo(tbl, flags);
            FormatTableRow(tbl, flags, txtStyle);
            ftbParams.PageMeasurementRowCount++;
        }

        /// <summary>
        /// Called before each figure row and once more with null at the end. When the measurement
        /// GID changes, it closes the previous measurement with a footer and opens the new one with
        /// a header row. Totals and counters are reset on any GID change, and also when the type
        /// changes while a previous type is recorded.
        /// </summary>
        private void HandleHeaderFooterEx(vdAlcTable tbl, vdFigure fig)
        {
            int instanceType = 0;
            string msrmntGID = string.Empty;
            if (fig != null)
            {
                instanceType = Convert.ToInt32(fig.GetXPropStr(XPROP_FIG_MSRMNT_INSTANCE_TYPE));
                msrmntGID = fig.GetXPropStr("MSRMNTGID");
            }
            // When only the type changes within the same measurement, totals restart but no footer
            // or header is written.
            bool mustResetTotals = ((ftbParams.prevInstanceType > 0) && (ftbParams.prevInstanceType != instanceType));
            if (msrmntGID != ftbParams.prevMsrmntGID)
            {
                if (ftbParams.prevInstanceType > 0)
                { //Emit Footer
                    // The footer depends on the previous type. Count gets one row with the
                    // description and the number of figures. Length and Area/Volume get a Total
                    // row whose third cell is marked as a Row cell.
                    DataRow rw = MeasurementRowByGID(ftbParams.prevMsrmntGID);
                    vdTextstyle txtStyle = tbl.Document.alcTextDimStyle();
                    switch (ftbParams.prevInstanceType)
                    {
                        case (int)Msrmnt2dType.Count:
                            string flags = string.Format("Merge=1/1;{0}=3/{1}", CELLS_XTRA_INFO, (int)CellType.Figure);
                            // The third cell is typed Figure with no sign, so Excel receives the
                            // count as a positive number.
                            AddMeasurementTableRow(tbl, string.Format("{0}   ({1}) ", rw["MSRMNTDescr"].ToString(), rw["MSRMNTUnit"].ToString()), string.Empty, ftbParams.MeasurementTotCount.ToString(), flags, txtStyle);
                            break;
                        case (int)Msrmnt2dType.Length:
                            // The counter is reset on the first figure of a measurement and then
                            // grows by one for each later figure, including the closing call. With
                            // two length figures it reaches 2 and a Total row is written. With one
                            // figure it stays at 1, so no total appears.
                            if (ftbParams.MeasurementFigsCntr > 1)
                            {
                                // The Row info is the number of rows added since the header.
                                // XLSFlexCel turns it into a SUM over that many cells above in
                                // column C.
                                flags = string.Format("Align=1/L,2/R,3/R;{0}=3/{1}/{2}", CELLS_XTRA_INFO, (int)CellType.Row, ftbParams.PageMeasurementRowCount);
                                AddMeasurementTableRow(tbl, string.Empty, ilStandardLIB.RsrcMngr.GetStrRsrc("Total"), Num2Str(ftbParams.MeasurementTotLength, ftbParams.prc), flags, txtStyle);
                            }
                            break;
                        case (int)Msrmnt2dType.Area:
                        case (int)Msrmnt2dType.Volume:
                            {
                                flags = string.Format("Align=1/L,2/R,3/R;{0}=3/{1}/{2}", CELLS_XTRA_INFO, (int)CellType.Row, ftbParams.PageMeasurementRowCount);
                                AddMeasurementTableRow(tbl, string.Empty, ilStandardLIB.RsrcMngr.GetStrRsrc("Total"), Num2Str(ftbParams.MeasurementTotArea, ftbParams.prc), flags, txtStyle);
                            }
                            break;
                    }
                }
                // The header is one merged title row with the description and unit. The closing
                // null call has an empty GID, so it writes no header.
                if (msrmntGID != string.Empty)
                { //Emit Header
                    ftbParams.prevMsrmntGID = msrmntGID;
                    DataRow rw = MeasurementRowByGID(ftbParams.prevMsrmntGID);
                    string title = string.Format("{0}   ({1})", rw["MSRMNTDescr"].ToString(), rw["MSRMNTUnit"].ToString());
                    switch (Convert.ToInt32(rw["MSRMNTType"].ToString()))
                    {
                        case (int)Msrmnt2dType.Count:
                        case (int)Msrmnt2dType.Length:
                        case (int)Msrmnt2dType.Area:
                        case (int)Msrmnt2dType.Volume:
                            AddMeasurementTableRow(tbl, title, string.Empty, string.Empty, "Merge=1/2", tbl.Document.alcTextDimStyle());
                            break;
                    }
                    // The counter is reset after the header row has been counted, so the Total's
                    // SUM range covers only the rows below the header.
                    ftbParams.PageMeasurementRowCount = 0;
                }
                mustResetTotals = true;
            }
            if (mustResetTotals)
            {
                ftbParams.prevInstanceType = instanceType;
                ftbParams.MeasurementTotCount = 0;
                ftbParams.MeasurementTotLength = 0;
                ftbParams.MeasurementTotArea = 0;
                ftbParams.MeasurementFigsCntr = 0;
            }
        }

        /// <summary>
        /// Builds the block "&lt;page block&gt;_TEXTS", which holds one calculation table for the
        /// page. Figures are walked in sorted key order. Counts are tallied, lengths get one signed
        /// row each, and areas get a title row plus one row per sub-expression. Every value is also
        /// added to the running signed total. Returns null when the page has no figure data.
        /// </summary>
        private vdBlock GetMeasurementsText(vdDocument doc, vdBlock blk, Box bx, int pgNo)
        {
            Dictionary<string, vdFigure> l = GetPageFigures(doc, blk);
            if (l == null)
                return null;
            List<string> keys = l.Keys.ToList();
            keys.Sort();
            vdTextstyle txtStyle = doc.alcTextDimStyle();

            vdBlock blkTexts = doc.Blocks.Add(blk.Name + "_TEXTS");
            ftbParams = new TextBuilderParams();
            try
            {
                // The page's source drawing supplies the number of decimals. If GetDoc returns
                // null, 2 is used.
                vdDocument docSrc = GetDoc(fPages[Convert.ToInt32(blk.GetXPropStr(XPROP_PAGE_NO))].ReadToken(SOURCE_DOC_GID, ";"));
                ftbParams.prc = (short)(docSrc != null ? docSrc.DrawingPropsOfSheet(Proj).DecimalsNo : 2);
                ftbParams.blkTexts = blkTexts;
                ftbParams.PageNo = pgNo;

                vdAlcTable tbl = new vdAlcTable(doc);
                // The table goes on layer LR_PAGE_<n>_TEXTS, which PrepareBlock later gathers into
                // the page block with the other page layers.
                tbl.Layer = doc.GetLayer(LR_PAGE_PROTHEMA + ftbParams.PageNo + "_TEXTS", true);
                tbl.InsertionPoint = new gPoint(0, 0, 0);
                tbl.TextHeight = fTemplateSetupParams.duTextHeight;
                tbl.TextColor = Color.Gray;
                tbl.CellHeight = tbl.TextHeight + 0.05;
                
                foreach (string key in keys)
                {
                    vdFigure fig = l[key];
                    // The counter is incremented before the header and footer check, which is what
                    // gives the "more than one figure" test its meaning.
                    ftbParams.MeasurementFigsCntr++;
                    HandleHeaderFooterEx(tbl, fig);
                    // Any IsPositive value other than "1" marks the figure as a hole; holes
                    // subtract from the totals and are shown with "(-)".
                    bool isHole = fig.GetXPropStr(XPROP_FIG_IS_POSITIVE) != "1";
                    switch (Convert.ToInt32(fig.GetXPropStr(XPROP_FIG_MSRMNT_INSTANCE_TYPE)))
                    {
                        case (int)Msrmnt2dType.Count:
                            ftbParams.MeasurementTotCount++;
                            break;
                        case (int)Msrmnt2dType.Length:
                            {
                                // The length expression is converted with Num2Calc and evaluated.
                                // The plain result is shown, and it is added to or subtracted from
                                // the length total.
                                Expression exp = new Expression(fig.GetXPropStr(XPROP_FIG_EXPR).Num2Calc(), true);
                                double value = (double)exp.Eval();
                                ftbParams.MeasurementTotLength += (isHole ? -1 : 1) * value;
                                // For a hole the Figure cell info is "-", which makes XLSFlexCel
                                // write the number as negative.
                                string flags = string.Format("Merge=1/1;{0}=3/{1}/{2}", CELLS_XTRA_INFO, (int)CellType.Figure, isHole ? "-" : "");
                                AddMeasurementTableRow(tbl, string.Format("{0} {1} {2}",ilStandardLIB.RsrcMngr.GetStrRsrc("Figure"), fig.GetXPropStr(XPROP_FIG_LABEL), isHole ? "(-)" : string.Empty), string.Empty, value.ToString(), flags, txtStyle);
                            }
                            break;
                        case (int)Msrmnt2dType.Area:
                            AddMeasurementTableRow(tbl, string.Format("{0} {1} {2}",ilStandardLIB.RsrcMngr.GetStrRsrc("Figure"), fig.GetXPropStr(XPROP_FIG_LABEL), isHole ? "(-)" : string.Empty), string.Empty, string.Empty, "Merge=1/2", txtStyle);
                            // An area expression holds one "label = expression" per line. Empty
                            // lines are dropped by the split.
                            string[] exprs = fig.GetXPropStr(XPROP_FIG_EXPR).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < exprs.Length; i++)
                                if (exprs[i] != string.Empty)
                                {
                                    string token = exprs[i];
                                    string label = ilStandardLIB.StrUpToToken(ref token, "=").Trim();
                                    string expr = token.Trim().Num2Calc();
                                    Expression exp = new Expression(expr, true);
                                    // Each value is rounded to the page's decimals before it is
                                    // added, so the total matches the numbers shown in the rows.
                                    double value = (double)Convert.ToDecimal(exp.Eval()).Rnd((int)ftbParams.prc);
                                    ftbParams.MeasurementTotArea += (isHole ? -1 : 1) * value;
                                    string view = isHole ? "-(" + expr + ")" : expr;
                                    // Cell 2 is typed Stract (expression text). Cell 3 is typed
                                    // Column and carries the expression, wrapped as "-(…)" for
                                    // holes, which XLSFlexCel turns into a Round formula.
                                    string flags = string.Format("{0}=2/{1},3/{2}/{3}", CELLS_XTRA_INFO, (int)CellType.Stract, (int)CellType.Column, view);
                                    AddMeasurementTableRow(tbl, label, expr.Num2View(), Num2Str(value, ftbParams.prc), flags, null);
                                }
                            break;
                    }
                }
                // The closing call with null writes the footer of the last measurement.
                ftbParams.MeasurementFigsCntr++;
                HandleHeaderFooterEx(tbl, null);
                // The table is kept whole, not exploded, so XLSFlexCel can find it later with
                // GetTable.
                blkTexts.Entities.AddItem(tbl);
            }
            finally
            {
                ftbParams = null;
            }
            // The origin is moved to the lower-left of the contents, so inserts of this block are
            // placed by that corner.
            blkTexts.Origin = new gPoint(blkTexts.BoundingBox().Left, blkTexts.BoundingBox().Bottom);
            return blkTexts;
        }

        /// <summary>
        /// Builds the block "&lt;page block&gt;_WPS", listing the work packages linked to the
        /// page's measurements. A package used by one measurement gets a single row with its value.
        /// A package shared by several gets a title row followed by one right-aligned row per
        /// measurement, and the title row's value cell holds their sum.
        /// </summary>
        private vdBlock GetWPTexts(vdDocument doc, vdBlock blk, Box bx, int PageNo)
        {
            Dictionary<string, vdFigure> d = GetPageFigures(doc, blk);
            if (d == null)
                return null;

            vdBlock blkTexts = doc.Blocks.Add(blk.Name + "_WPS");
            ftbParams = new TextBuilderParams();
            try
            {
                ftbParams.blkTexts = blkTexts;
                ftbParams.PageNo = PageNo;

                // Work-package GID to the ";"-joined GIDs of the page measurements that use it.
                Dictionary<string, string> wpMeasurements = new Dictionary<string, string>(); //wps per measurement gid

                foreach (KeyValuePair<string, vdFigure> kv in d)
                {
                    vdFigure fig = kv.Value;
                    DataRow drMsrmnt = MeasurementRowByGID(fig.GetXPropStr("MSRMNTGID"));
                    if (drMsrmnt == null)
                        continue;
                    string msrmntGID = drMsrmnt["MSRMNTGID"].ToString();
                    string wps = GetMeasurementWPs(msrmntGID);
                    while (wps != string.Empty)
                    {
                        string wpGID = ilStandardLIB.StrUpToToken(ref wps, ";");
                        // A measurement GID is appended only if it is not already a substring of
                        // the list, so a measurement reached through several figures is listed
                        // once.
                        if (!wpMeasurements.ContainsKey(wpGID))
                            wpMeasurements.Add(wpGID, msrmntGID);
                        else if (wpMeasurements[wpGID].IndexOf(msrmntGID) < 0)
                            wpMeasurements[wpGID] = wpMeasurements[wpGID] + ";" + msrmntGID;
                    }
                }

                vdTextstyle txtStyle = doc.alcTextDimStyle();
                vdAlcTable tbl = new vdAlcTable(doc);
                tbl.Layer = doc.GetLayer(LR_PAGE_PROTHEMA + ftbParams.PageNo + "_TEXTS", true);
                tbl.InsertionPoint = new gPoint(0, 0, 0);
                tbl.TextHeight = fTemplateSetupParams.duTextHeight;
                tbl.TextColor = Color.Gray;
                tbl.CellHeight = tbl.TextHeight + 0.05;

                foreach (KeyValuePair<string, string> kv in wpMeasurements)
                {
                    DataRow wpRow = WPRow(kv.Key);
                    if (wpRow == null)
                        continue;
                    string msrmnts = kv.Value;
                    // A value without ";" means only one measurement on this page uses the
                    // package.
                    if (msrmnts.IndexOf(";") < 0)
                    { //Unique WP
                        // MeasurementWPRow reads the first matching row directly, so every listed
                        // pair must exist in the measurement-work-package table.
                        DataRow msrmntWPRow = MeasurementWPRow(msrmnts, kv.Key);
                        AddWPTableRow(tbl, string.Format("{0}   ({1})", wpRow["WPDescr"].ToString(), wpRow["WPUnit"].ToString()), msrmntWPRow["Value"].ToString(), string.Empty, txtStyle);
                    }
                    else
                    { //Shared WP
                        AddWPTableRow(tbl, string.Format("{0}   ({1})", wpRow["WPDescr"].ToString(), wpRow["WPUnit"].ToString()), string.Empty, string.Empty, txtStyle);
                        // The package's title row was just added, so its index is Rows - 1; its
                        // second cell later receives the total.
                        int srcTotalRow = tbl.Rows;
                        double sharedTotal = 0;
                        while (msrmnts != string.Empty)
                        {
                            string msrmntGID = ilStandardLIB.StrUpToToken(ref msrmnts, ";");
                            DataRow rwMeasurement = MeasurementRow(msrmntGID);
                            DataRow msrmntWPRow = MeasurementWPRow(msrmntGID, kv.Key);
                            // Each measurement's value is parsed with s2d and added to the shared
                            // total.
                            sharedTotal += msrmntWPRow["Value"].ToString().s2d();
                            AddWPTableRow(tbl, rwMeasurement["MSRMNTDescr"].ToString(), msrmntWPRow["Value"].ToString(), "Align=1/R", null);
                        }
                        vdAlcCell cell = tbl.GetCell(srcTotalRow - 1, 1);
                        cell.TextString = sharedTotal.ToString();
                    }
                }
                // Unlike the calculation table, this table is exploded into plain entities before
                // going into the block.
                vdEntities ents = tbl.Explode();
                foreach (vdFigure ent in ents)
                    blkTexts.Entities.AddItem(ent);
            }
            finally
            {
                ftbParams = null;
            }
            blkTexts.Origin = new gPoint(blkTexts.BoundingBox().Left, blkTexts.BoundingBox().Bottom);
            return blkTexts;
        }

        /// <summary>
        /// Places the block inside box bx, inset by margin on every side, with its top-left at the
        /// inset corner, on the page's main layer. Returns the scale applied, or 1 when the block
        /// or box is null. BlockToRect does not add a page rectangle and does not change any
        /// running width.
        /// </summary>
        public double BlockToRect(vdDocument doc, Box bx, vdBlock blk, bool ScaleAlways, double margin, int pageNo)
        {
            if (blk == null || bx == null)
                return 1;

            vdInsert ins = new vdInsert();
            ins.SetUnRegisterDocument(doc);
            ins.setDocumentDefaults();
            ins.Layer = MainPageLayer(doc, pageNo);
            ins.Block = blk;

            double sc = ScaleBlock(ins, bx.Width - 2 * margin, bx.Height - 2 * margin, ScaleAlways);
            // Top alignment: the insert's lower-left is placed one insert height and one margin
            // below the box's top edge.
            ins.InsertionPoint = new gPoint(bx.Left + margin, bx.Top - ins.BoundingBox.Height - margin);
            doc.ActiveLayOut.Entities.AddItem(ins);
            return sc;
        }

        /// <summary>
        /// Recolors a thumbnail's layers and their entities with template colors. Layer "0", layers
        /// whose names start with "LR_" and the grid layer are skipped.
        /// </summary>
        private void SetThumbnailBackgroundColor(vdBlock blk)
        {
            foreach (vdLayer lr in blk.Document.Layers)
            {
                if ((lr.Name == "0") || (lr.Name.IndexOf("LR_") == 0) || (lr.Name == SpecialLayers.GRID_LAYER.ToString()))
                    continue;
                TemplateSetupParams.DefineColor(lr, TemplateColors.Custom5);
                vdEntities ents = lr.GetReferenceObjects();
                foreach (vdFigure fig in ents)
                    TemplateSetupParams.DefineColor(fig, TemplateColors.Black, TemplateColors.Custom6);
            }
        }

        /// <summary>
        /// Creates, once per source drawing, the page-0 thumbnail block holding a copy of the whole
        /// drawing. It does nothing unless template printing is on, and nothing if the block
        /// already exists. Layer 0 is unfrozen and made active before the copy.
        /// </summary>
        private void CreateDocThumbnailBlock(vdDocument doc, vdDocument SourceDoc, string SourceDocGID)
        {
            if (!TemplatePrinting) return;
            string blkName = ThumbnailBlockName(0, SourceDocGID);
            vdBlock blk = doc.Blocks.FindName(blkName);
            if (blk == null)
            {
                if (SourceDoc.Layers[0].IsFrozen())
                    SourceDoc.Layers[0].SetFrozen(false);
                SourceDoc.ActiveLayer = SourceDoc.Layers[0];
                blk = doc.Blocks.AddFromDocument(blkName, SourceDoc, true);
                // ClearDoc runs on the block's owning document and deletes its measurement,
                // special and frozen layers.
                ClearDoc(blk.Document);
                SetThumbnailBackgroundColor(blk);
                blk.Origin = new gPoint(blk.BoundingBox().Left, blk.BoundingBox().Bottom);
            }
        }

        private string ThumbnailBlockName(int PageNo, string SourceDocGID)
        {
            // For example, source GID g and page 4 give "RegionsDocBlock_g_4". Page 0 names the
            // drawing-wide thumbnail.
            return string.Format("{0}_{1}_{2}", REGIONS_DOC_BLOCK, SourceDocGID, PageNo);
        }

        /// <summary>
        /// Clones the page's source figures into the thumbnail block on layer
        /// LR_PAGE_&lt;n&gt;_THUMBNAIL_FIGURES, colored black. Figure ids come from the page's
        /// PageFigs tokens. Ids that no longer exist in the source layout are skipped.
        /// </summary>
        private void DrawMeasuredFigures(vdBlock blk, int PageNo, vdDocument SourceDoc)
        {
            vdLayer lr = blk.Document.GetLayer(LR_PAGE_PROTHEMA + PageNo + "_" + PAGE_THUMBNAIL_FIGURES, true);
            TemplateSetupParams.DefineColor(lr, TemplateColors.Custom2);
            string PageData = fPages[PageNo];
            string figToken = PageData.ReadToken(PAGE_FIGS, ";");
            while (figToken != string.Empty)
            {
                // Each token looks like "[id/mi/pstv/hole]". Removing the first character drops
                // "[", and StrUpToToken then takes the text up to "]". Only the leading id is used
                // here.
                figToken = figToken.Remove(0, 1);
                string fd = ilStandardLIB.StrUpToToken(ref figToken, "]");
                int fId = Convert.ToInt32(ilStandardLIB.StrUpToToken(ref fd, "/"));

                vdFigure srcFig = SourceDoc.ActiveLayOut.Entities.FindFromId(fId);
                if (srcFig != null)
                {
                    vdFigure fig = srcFig.Clone(blk.Document) as vdFigure;
                    fig.setDocumentDefaults();
                    fig.Layer = lr;
                    TemplateSetupParams.DefineColor(fig, TemplateColors.Black, TemplateColors.Black);
                    blk.Entities.AddItem(fig);
                }
            }
        }

        /// <summary>
        /// Rebuilds the page's thumbnail block: an insert of the drawing-wide thumbnail (page 0)
        /// plus that page's measured figures drawn over it. Any earlier block with the same name is
        /// deleted first. The page-0 block must already exist, which CreateBlocks ensures by
        /// creating it for every open source drawing first.
        /// </summary>
        private void CreatePageThumbnailBlock(vdDocument doc, int PageNo, string SourceDocGID)
        {
            vdDocument SourceDoc = GetDoc(SourceDocGID);
            if (SourceDoc == null) return;
            vdBlock blk = doc.Blocks.FindName(ThumbnailBlockName(PageNo, SourceDocGID));
            if (blk != null)
                blk.DeleteBlock(true);

            vdInsert ins = new vdInsert(doc);
            ins.setDocumentDefaults();
            ins.Block = doc.Blocks.FindName(ThumbnailBlockName(0, SourceDocGID));
            ins.InsertionPoint = new gPoint(ins.Block.Origin);
            ins.Layer = doc.GetLayer(LR_PAGE_PROTHEMA + PageNo + "_" + PAGE_THUMBNAIL, true);
            TemplateSetupParams.DefineColor(ins.Layer, TemplateColors.Custom5);

            blk = doc.Blocks.Add(ThumbnailBlockName(PageNo, SourceDocGID));
            blk.Entities.AddItem(ins);

            DrawMeasuredFigures(blk, PageNo, SourceDoc);
            blk.Origin = new gPoint(blk.BoundingBox().Left, blk.BoundingBox().Bottom);
        }

        /// <summary>
        /// Returns the bounding box of the first template entity whose bririzo label equals label.
        /// Returns null when there is no template or no match.
        /// </summary>
        private Box GetTemplateBox(string label)
        {
            if (TemplateBlock == null)
                return null;
            foreach (vdFigure fig in TemplateBlock.Entities)
                if (fig.bririzoLabel() == label)
                    return fig.BoundingBox;
            return null;
        }        

        /// <summary>
        /// Applies a fit scale to the block's text. A zero scale is treated as 1. For custom
        /// objects the scale is either set as HeightScale with text repositioning, or passed to
        /// DefineTextHeight. Other entities are rescaled only when they carry a TextHeightId XProp.
        /// </summary>
        private void AdjustBlockTextSize(vdBlock blk, double scale, bool fixTextPositions)
        {
            if (scale.IsZero())
                scale = 1;

            foreach (vdFigure fig in blk.Entities)
            {
                if (fig is vdALCObject)
                {
                    if (fixTextPositions)
                    {
                        (fig as vdALCObject).HeightScale = scale;
                        (fig as vdALCObject).AdjustTextPosition = true;
                        (fig as vdALCObject).Update();
                    }
                    else
                        fTemplateSetupParams.DefineTextHeight(fig, scale);
                }
                else
                    if (fig.GetXPropStr("TextHeightId") != string.Empty)
                        fTemplateSetupParams.DefineTextHeight(fig, scale);
            }
        }

        /// <summary>
        /// Lays one page out in the template. The template is inserted as a portrait page, exploded
        /// onto the page's main layer, and each labelled area is filled. IMAGE receives the
        /// measurement block with a scale bar, CALCULATIONS the calculation table, PLAN the
        /// thumbnail and WPS the work-package table. A text labelled PageNo receives the page
        /// number.
        /// </summary>
        private void FillTemplate(vdDocument doc, vdBlock ImageBlock, ref double Width, int PageNo, string SourceDocGID)
        {
            if (TemplateBlock == null)
                return;

            vdInsert ins = BlockToPage(doc, TemplateBlock, true, true, ref Width, PageNo);
            if (ins == null)
                return;
            // The insert is moved to layer 0 before exploding. It is then marked deleted and
            // erased, so only the exploded template entities stay in the layout.
            ins.Layer = doc.Layers[0];
            vdEntities ents = ins.Explode();
            ins.Deleted = true;
            doc.ClearEraseItems();

            foreach (vdFigure fig in ents)
            {
                if (fig.Deleted) continue;
                fig.Layer = MainPageLayer(doc, PageNo);
                TemplateSetupParams.DefineColor(fig, TemplateColors.Black);
                doc.ActiveLayOut.Entities.AddItem(fig);

                if (fig.bririzoLabel() == LABEL_IMAGE)
                {
                    // The scale bar is added to the image block before fitting, so it is scaled
                    // together with the figures. The fit factor is then used to resize the text.
                    AddScale(ImageBlock, PageNo, SourceDocGID);
                    double f = BlockToRect(doc, fig.BoundingBox, ImageBlock, true, 0.1, PageNo);
                    AdjustBlockTextSize(ImageBlock, f, false);
                    SetEntitiesProps(ImageBlock.Entities);
                }
                else if (fig.bririzoLabel() == LABEL_CALCULATIONS)
                    BlockToRect(doc, fig.BoundingBox, GetMeasurementsText(doc, ImageBlock, fig.BoundingBox, PageNo), false, 0.1, PageNo);
                else if (fig.bririzoLabel() == LABEL_PLAN)
                    BlockToRect(doc, fig.BoundingBox, doc.Blocks.FindName(ThumbnailBlockName(PageNo, SourceDocGID)), true, 0.1, PageNo);
                else if (fig.bririzoLabel() == LABEL_WPS)
                    BlockToRect(doc, fig.BoundingBox, GetWPTexts(doc, ImageBlock, fig.BoundingBox, PageNo), false, 0.1, PageNo);
                else if (fig is vdText)
                {
                    if (fig.bririzoLabel() == LABEL_PAGE_NO)
                        (fig as vdText).TextString = PageNo.ToString();
                }
            } //end foreach
            // Erases items marked deleted during the fill, including entities exploded from
            // deleted ones.
            doc.ClearEraseItems();
        }

        /// <summary>
        /// Moves every visible entity on the page's layers from the active layout into one block.
        /// The page's layers are LR_PAGE_&lt;n&gt; and any LR_PAGE_&lt;n&gt;_* layer, such as TEXTS
        /// or PageBackground. The block is then placed either in the template or on plain pages.
        /// Nothing is placed when no entity qualifies.
        /// </summary>
        private void PrepareBlock(vdLayer lrSource, ref double Width, int PageNo, string SourceDocGID)
        {
            vdDocument doc = lrSource.Document;
            vdEntities ents = lrSource.GetReferenceObjects();

            foreach (vdLayer lr in doc.Layers)
                if (lr != lrSource && lr.Name.IndexOf(LR_PAGE_PROTHEMA + PageNo + "_") == 0)
                {
                    vdEntities ent = lr.GetReferenceObjects();
                    foreach (vdFigure fig in ent)
                        if (doc.ActiveLayOut.Entities.FindItem(fig))
                            ents.AddItem(fig);
                }

            vdBlock blk = null;
            for (int i = 0; i < ents.Count; i++)
            {
                vdFigure fig = ents[i];
                if (!doc.ActiveLayOut.Entities.FindItem(fig))
                    continue;
                if (fig.Deleted || fig.visibility == vdFigure.VisibilityEnum.Invisible)
                    continue;

                if (blk == null)
                {
                    // Drops the first two characters of the layer name, so "LR_PAGE_3" becomes
                    // "BLK_PAGE_3"; GetPageObject later finds the page by that name.
                    blk = doc.Blocks.Add("BLK" + lrSource.Name.Remove(0, 2));
                    // Copies the layer's PageNo and IsPortrait XProps to the block; GetPageFigures
                    // and BlockToPage read them from there.
                    blk.CopyXProps(lrSource, true);
                }

                // Figures that belong to a measurement get the template's measurement color.
                if (fig.XProperties.FindName("MSRMNTGID") != null)
                    TemplateSetupParams.DefineColor(fig, TemplateColors.Custom1);
                
                doc.ActiveLayOut.Entities.RemoveItem(fig);
                blk.Entities.AddItem(fig);
            }

            if (blk != null)
            {
                AdjustCustomObjectsReferenceFigure(blk.Entities);
                SendCustomObjectsToBack(blk.Entities);
                // The origin is moved to the lower-left of the contents, which BlockToPage and
                // BlockToRect place by.
                blk.Origin = new gPoint(blk.BoundingBox().Left, blk.BoundingBox().Bottom);
                if (TemplatePrinting && TemplateBlock != null)
                    FillTemplate(doc, blk, ref Width, PageNo, SourceDocGID);
                else
                {
                    BlockToPage(doc, blk, blk.XPropValStr(XPROP_IS_PORTRAIT) == "1", true, ref Width, PageNo);
                    // In this case the measurement page uses the block's own orientation, and the
                    // unscaled calculation table follows as its own portrait page.
                    if (TemplatePrinting) //no template => A4 page
                        BlockToPage(doc, GetMeasurementsText(doc, blk, new Box(new gPoint(0, 0), new gPoint(PageWidth, PageHeight)), PageNo), true, false, ref Width, PageNo);
                }
            }
            doc.ClearEraseItems();
        }

        /// <summary>
        /// Returns the global drawing's layer LR_PAGE_&lt;n&gt;, creating it on first use with a
        /// 0.30 line weight, the measurement color and a PageNo XProp. PrepareBlock later copies
        /// that XProp to the page block.
        /// </summary>
        private vdLayer GetPageFigLayer(int PageNo)
        {
            string lnm = LR_PAGE_PROTHEMA + PageNo.ToString();
            vdLayer lr = GlobalDoc.Layers.FindName(lnm);
            if (lr == null)
            {
                lr = GlobalDoc.Layers.Add(lnm);
                lr.LineWeight = VdConstLineWeight.LW_30;
                TemplateSetupParams.DefineColor(lr, TemplateColors.Custom1);
                lr.UpdateXProp(XPROP_PAGE_NO, PageNo);
            }
            return lr;
        }

        /// <summary>
        /// Clones polylines, circles, inserts, ellipses and lines into the active layer of the
        /// global drawing, colored black with by-layer weight. Any other figure type gives null,
        /// and AnalyseFigureOfPage then skips the figure.
        /// </summary>
        private vdFigure CopyFigure(vdFigure fig, string miData)
        {
            vdFigure newFig = null;
            if (fig is vdPolyline  
                || fig is vdCircle || fig is vdInsert
                || fig is vdEllipse || fig is vdLine
               )
                newFig = fig.Clone(GlobalDoc) as vdFigure;
            if (newFig == null)
                return null;
            GlobalDoc.ActiveLayOut.Entities.AddItem(newFig);
            newFig.Layer = GlobalDoc.ActiveLayer;
            newFig.LineWeight = VdConstLineWeight.LW_BYLAYER;
            TemplateSetupParams.DefineColor(newFig, TemplateColors.Black);

            return newFig;
        }

        private DataRow MeasurementRowByGID(string MeasurementLayerGID)
        {
            // An empty GID returns null without querying. Like MeasurementRow, it returns null
            // unless exactly one row matches.
            if (MeasurementLayerGID == "") return null;
            DataRow[] foundRows = m_Msrmnts2d.Select(String.Format("MSRMNTGID = '{0}'", MeasurementLayerGID));
            if (foundRows.Length == 1) return foundRows[0];
            else return null;
        }

        private DataRow MeasurementRow(string MeasurementGID)
        {
            DataRow[] foundRows = m_Msrmnts2d.Select(String.Format("MSRMNTGID = '{0}'", MeasurementGID));
            if (foundRows.Length == 1) return foundRows[0];
            else return null;
        }

        private DataRow WPRow(string WPGID)
        {
            // Looks the package up in the project's work breakdown table, and returns null unless
            // exactly one row matches.
            DataRow[] foundRows = Proj.WBS.Select(string.Format("WPGID = '{0}'", WPGID));
            if (foundRows.Length == 1) return foundRows[0];
            else return null;
        }

        private DataRow MeasurementWPRow(string MSRMNTGID, string WPGID)
        {
            DataRow[] foundRows = m_MsrmntWPs.Select(String.Format("WPGID = '{0}' AND MSRMNTGID = '{1}'", WPGID, MSRMNTGID));
            // Reads the first match directly; when no row matches, the array access throws.
            return foundRows[0];
        }

        /// <summary>
        /// Applies template colors and text heights. Custom objects take all template parameters at
        /// once; every other entity gets color and text height separately.
        /// </summary>
        private void SetEntitiesProps(vdEntities ents)
        {
            foreach (vdFigure fig in ents)
                if (fig is vdALCObject)
                    (fig as vdALCObject).UpdateParams(TemplateSetupParams);
                else
                {
                    TemplateSetupParams.SetColor(fig);
                    TemplateSetupParams.SetTextHeight(fig);
                }
        }

        /// <summary>
        /// Re-applies template settings to every layer, to the entities of every block and to the
        /// active layout, then redraws.
        /// </summary>
        public void SetDocProps(vdDocument doc)
        {
            foreach (vdLayer lr in doc.Layers)
                TemplateSetupParams.SetColor(lr);
            foreach (vdBlock blk in doc.Blocks)
                SetEntitiesProps(blk.Entities);
            SetEntitiesProps(doc.ActiveLayOut.Entities);
            doc.Redraw(true);
        }

        /// <summary>
        /// Lets each custom object re-link to its reference figure within the same collection.
        /// PrepareBlock calls this after moving entities into a new block.
        /// </summary>
        private void AdjustCustomObjectsReferenceFigure(vdEntities ents)
        {
            foreach (vdFigure fig in ents)
                if (fig is vdALCObject)
                    (fig as vdALCObject).AdjustReferenceFigure(ents);
        }        

        /// <summary>
        /// Copies one page layer of the global drawing into the form's drawing. Page 0 uses layer
        /// "LR_PAGE_0", every other page its main template layer. Returns false when the layer is
        /// missing.
        /// </summary>
        private bool GlobalDocPageToFormPage(MeasurementsImagesFrm imagesFrm, int pageNo)
        {
            vdLayer lr = GlobalDoc.Layers.FindName(LR_PAGE_PROTHEMA + pageNo + (pageNo == 0 ? string.Empty : "_" + PAGE_TEMPLATE));
            if (lr != null)
            {
                imagesFrm.MeasurementToForm(pageNo);
                imagesFrm.MeasurementsDoc.CopyLayer(lr);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Progress callback that sends pages to the form in page order, zooming and redrawing
        /// after each page copied. Cancel stops the loop, and the callback still returns 1. An
        /// exception is shown in a message box and returns 0.
        /// </summary>
        private int cbGlobalDocToFormEx(ilWaitFrm Sender, ref object cbData)
        {
            int result = 0;
            try
            {
                fWaitFrm = Sender;
                Sender.ButtonCancel.Visible = true;

                List<int> pgs = fPages.Keys.ToList();
                pgs.Sort();
                MeasurementsImagesFrm imagesFrm = cbData as MeasurementsImagesFrm;
                foreach (int pg in pgs)
                {
                    if (GlobalDocPageToFormPage(imagesFrm, pg))
                    {
                        imagesFrm.MeasurementsDoc.ZoomExtents();
                        imagesFrm.MeasurementsDoc.Redraw(true);
                    }
                    if (!ShowWaitMsg(string.Format(ilStandardLIB.RsrcMngr.GetStrRsrc("DisplayingPage"), pg, pgs.Count)))
                        break;
                } //end foreach
                result = 1;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message);
            }
            finally
            {
                fWaitFrm = null;
            }
            return result;
        }

        /// <summary>
        /// Runs the page transfer under the wait form and returns true only when the callback
        /// returned 1.
        /// </summary>
        public bool GlobalDocToFormEx(MeasurementsImagesFrm imagesFrm)
        {
            object data = imagesFrm;
            return ilWaitFrm.ShowProgress(cbGlobalDocToFormEx, ref data) == 1;
        }

        /// <summary>
        /// Returns false once Cancel has been pressed on the wait form, otherwise shows msg.
        /// Without a wait form it always returns true.
        /// </summary>
        private bool ShowWaitMsg(string msg)
        {
            if (fWaitFrm != null)
            {
                if (fWaitFrm.DialogResult == DialogResult.Cancel)
                    return false;
                fWaitFrm.Msg = msg;
            }
            return true;
        }

        /// <summary>
        /// Turns the analysed global drawing into placed pages. With template printing, a thumbnail
        /// of each open source drawing is made first, because page thumbnails insert it. Then each
        /// page in number order gets its thumbnail and its block. Width carries the running x
        /// position, so pages line up side by side. Cancel returns false.
        /// </summary>
        private bool CreateBlocks(vdDocument doc)
        {
            if (doc == null)
                return false;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                if (TemplatePrinting)
                {
                    foreach (KeyValuePair<string, vdDocument> kv in fOpenDocs)
                        if (kv.Key != Guid.Empty.ToString())
                            CreateDocThumbnailBlock(doc, kv.Value, kv.Key);
                }
                double Width = 0;
                List<int> pgs = fPages.Keys.ToList();
                pgs.Sort();
                foreach (int pageNo in pgs)
                {
                    if (!ShowWaitMsg(string.Format(ilStandardLIB.RsrcMngr.GetStrRsrc("CreatingPage"), pageNo, pgs.Count)))
                        return false;
                    // Pages that BuildPages skipped, or whose analysis failed, have no LR_PAGE_<n>
                    // layer and are passed over.
                    vdLayer lrSource = doc.Layers.FindName(LR_PAGE_PROTHEMA + pageNo.ToString());
                    if (lrSource == null)
                        continue;
                    string SourceDocGID = fPages[pageNo].ReadToken(SOURCE_DOC_GID, ";");

                    if (TemplatePrinting)
                        CreatePageThumbnailBlock(doc, pageNo, SourceDocGID);
                    PrepareBlock(lrSource, ref Width, pageNo, SourceDocGID);
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
            return true;
        }

        /// <summary>
        /// Pages are numbered 1 to Count with no gaps, so CurPage - 1 is the page added last.
        /// </summary>
        private int CurPage { get { return fPages.Count + 1; } }

        /// <summary>
        /// Opens a new page holding its source drawing, its measurement GID and an optional
        /// background box. The box is stored as "left/bottom/width/height" converted by Num2Calc,
        /// and AddPageBackground converts it back with Num2View.
        /// </summary>
        private void InitFigsPage(string SourceDocGID, string MsrmntGID, Box bx)
        {
            string bxScaledPts = string.Empty;
            if (bx != null)
                bxScaledPts = string.Format("{0}/{1}/{2}/{3}", bx.Left, bx.Bottom, bx.Width, bx.Height).Num2Calc();
            fPages.Add(fPages.Count + 1,
                       string.Format("{0}={1};{2}={3};{4}={5}", SOURCE_DOC_GID, SourceDocGID,
                                                                "MSRMNTGID", MsrmntGID,
                                                                PAGE_BACKGROUND_BOUNDING_BOX, bxScaledPts));
        }

        /// <summary>
        /// Appends "[id/mi/pstv/hole]" to the PageFigs token of the last page. Example: figure 42
        /// of instance 3, positive and not a hole, appends "[42/3/1/0]". InitFigsPage must have run
        /// first, or no page exists to append to.
        /// </summary>
        private void FigToPage(vdFigure fig, int MeasurementInstance, bool IsPstv, bool IsHole)
        {
            string PageData = fPages[CurPage - 1];
            PageData = PageData.WriteToken(PAGE_FIGS,
                                          PageData.ReadToken(PAGE_FIGS, ";") +
                                          string.Format("[{0}/{1}/{2}/{3}]", fig.Id, MeasurementInstance,
                                                        Convert.ToInt32(IsPstv), Convert.ToInt32(IsHole)),
                                          ";");
            fPages[CurPage - 1] = PageData;
        }

        /// <summary>
        /// For area measurements, rejects polylines that cannot enclose an area: one vertex, or two
        /// vertices with an open flag. Every other figure is accepted.
        /// </summary>
        private bool FigIsValid(vdFigure fig, bool IsArea)
        {
            vdPolyline pl = fig as vdPolyline;
            if (pl != null && (IsArea) &&
                (pl.VertexList.Count == 1 || (pl.VertexList.Count == 2 && pl.Flag == VdConstPlineFlag.PlFlagOPEN)))
                return false;
            return true;
        }

        /// <summary>
        /// Copies one source figure into the global drawing and tags it with label, source id,
        /// sign, measurement, type and triangle-analysis XProps. It then stores its calculation
        /// text in EXPR: "1" for Count, otherwise the custom object's area or length string.
        /// Figures without a numeric FigMINo, invalid area polylines and unsupported types are
        /// skipped without a label.
        /// </summary>
        private void AnalyseFigureOfPage(vdFigure sourceFig, bool IsPositive, bool IsHole, ref int StartingCounter, ref int figLabel)
        {
            int fmi;
            if (!Int32.TryParse(sourceFig.GetXPropStr("FigMINo"), out fmi))
                return;

            string msrmntGID = sourceFig.Layer.MeasurementGID();
            // The measurement's type and the instance's job type together give the primary type
            // that decides between area and length.
            int MeasType = Msrmnt2dUtils.MIPrimaryMeasurementType(MeasurementRow(msrmntGID)["MSRMNTType"].ToString().ToIntegerV2(),
                                                                  MeasurementInstanceRow(msrmntGID, fmi)["MIJobType"].ToString().ToIntegerV2());

            bool IsArea = (MeasType == (int)Msrmnt2dType.Area);
            if (!FigIsValid(sourceFig, IsArea))
                return;

            vdFigure fig = CopyFigure(sourceFig, MeasurementInstanceRow(msrmntGID, fmi)["MIData"].ToString());
            if (fig == null)
                return;

            // Labels are numbered per page in order of analysis, because figLabel starts at 0 in
            // AnalyzePage.
            fig.SetXProp(XPROP_FIG_LABEL, ++figLabel);
            fig.SetXProp(XPROP_FIG_SOURCE_FIG_ID, sourceFig.Id);
            fig.SetXProp(XPROP_FIG_IS_POSITIVE, IsPositive ? 1 : 0);
            fig.SetXProp("MSRMNTGID", sourceFig.Layer.MeasurementGID());
            fig.SetXProp(XPROP_FIG_MSRMNT_INSTANCE_TYPE, MeasType);
            fig.SetXProp("AnalysisInTriangles", MeasurementRow(msrmntGID)["MSRMNTAnalysisInTriangles"].ToString());
            
            if (IsHole)
            {
                // For a hole, a copy stays at the original position; the labelled figure is moved
                // aside below.
                vdFigure newFig = fig.Clone(GlobalDoc) as vdFigure;
                GlobalDoc.ActiveLayOut.Entities.AddItem(newFig);
            }

            string expr = string.Empty;
            if (MeasType == (int)Msrmnt2dType.Count)
                expr = "1";
            else
            {
                if (IsHole)
                {
                    vdEntities ents = GlobalDoc.ActiveLayer.GetReferenceObjects();
                    // Moves the hole figure so its upper-left sits at the right edge of everything
                    // on the active page layer, at the same height.
                    GlobalDoc.CommandAction.CmdMove(fig, fig.BoundingBox.UpperLeft, new gPoint(ents.GetBoundingBox(false).Right, fig.BoundingBox.UpperLeft.y));
                }
                // Attaches the calculation object and advances StartingCounter. The figure label
                // is passed as text only when template printing is on.
                vdALCObject alcFig = fig.AttachCO2Fig(TemplateSetupParams, IsArea, 1, sourceFig.Document.DrawingPropsOfSheet(Proj).DecimalsNo, TemplatePrinting ? figLabel.ToString() : string.Empty, ref StartingCounter, Proj);
                expr = IsArea ? alcFig.GetAreaString(1) : alcFig.GetLengthString();
                // When the object does not show its area calculation, the expression is written as
                // "AREA=<value>", which GetMeasurementsText reads as label "AREA".
                if (IsArea && !alcFig.ShowAreaCalculation)
                    expr = "AREA=" + expr;
            }

            fig.SetXProp(XPROP_FIG_EXPR, expr);
        }

        /// <summary>
        /// Deletes measurement layers, the regions, report-element, CUSTOM4 and sheet-related
        /// layers, and every frozen layer. Names are collected first and deleted afterwards, so the
        /// layer collection is not changed while it is being walked.
        /// </summary>
        private void ClearDoc(vdDocument doc)
        {
            List<string> toDel = new List<string>();
            foreach (vdLayer lr in doc.Layers)
                if ((lr.IsMeasurementLayer() || lr.LayerIs(SpecialLayers.REGIONS_LAYER) || 
                      lr.LayerIs(SpecialLayers.MSRMNT_REPORT_ELEMENTS_LAYER) || 
                      lr.LayerIs(SpecialLayers.CUSTOM4) || lr.LayerIs(SpecialLayers.SHEET_RELATED_ELEMENTS_LAYER)) 
                      || lr.IsFrozen())
                    toDel.Add(lr.Name);
            foreach (string nm in toDel)
                doc.Layers.FindName(nm).Delete();
            doc.ClearEraseItems();
        }

        /// <summary>
        /// Draws a scale bar with numbered ticks in the lower-left of the image block, plus a label
        /// with the drawing unit and the ratio. The bar's model length follows from the template's
        /// ScaleLineWidth and the scale at which the block will fit the IMAGE box. Nothing is drawn
        /// without an IMAGE box.
        /// </summary>
        private void AddScale(vdBlock blk, int pageNo, string SourceDocGID)
        {
            Box background = GetTemplateBox(LABEL_IMAGE);
            if (background == null)
                return;

            vdDocument doc = GetDoc(SourceDocGID);
            double docToM = 1;
            string drngUnit = doc.DrngUnit(Proj);

            #region Calculate_Scale_Line_Units
            // Paper units per model unit once the block is fitted into the IMAGE box. Dividing
            // paper sizes by it gives model sizes that print at those paper sizes.
            double page2ModelScale = CalcScale(blk, background);
            double scaleline_full_model = TemplateSetupParams.ScaleLineWidth / page2ModelScale;
            double line_height = 0.2 / page2ModelScale;
            double sub_line_height = 0.1 / page2ModelScale;
            double base_x = blk.Origin.x + line_height;
            double base_y = blk.Origin.y + line_height;

            double base_length = 1.0;
            // Picks a power of ten so that base_length × model bar length falls between 1 and 10.
            // Example: a model bar length of 0.25 moves base_length to 10, giving 2.5. The second
            // loop runs only when no upscaling happened, dividing by ten while the product exceeds
            // 10.
            while (base_length * scaleline_full_model / docToM < 1.0)
                base_length *= 10.0;
            if (base_length == 1.0)
                while (base_length * scaleline_full_model / docToM > 10.0)
                    base_length /= 10.0;

            // Example continued: 2.5 gives 2 panels and a bar of 2/10 = 0.2 model units, so each
            // panel is 0.1 long.
            double panel_count = Math.Truncate(base_length * scaleline_full_model / docToM);
            double page2unitlength = panel_count * docToM / base_length;
            #endregion
            double panel_length = page2unitlength / panel_count;

            vdLayer lrLabels = blk.Document.Layers.FindName(LR_PAGE_PROTHEMA + pageNo);
            
            // Each panel adds a polyline with a tick at its start and a base segment. The last
            // panel also gets an end tick and an extra number label. Ticks are numbered 0, 1, 2 ….
            for (int i = 0; i < panel_count; i++)
            {
                bool isLast = (i == panel_count - 1);
                vdPolyline Pline = new vdPolyline(blk.Document);
                Pline.setDocumentDefaults();                
                Pline.VertexList.Add(new gPoint(base_x + panel_length * i, base_y + sub_line_height));
                Pline.VertexList.Add(new gPoint(base_x + panel_length * i, base_y));
                Pline.VertexList.Add(new gPoint(base_x + panel_length * (i + 1), base_y));
                if (isLast)
                    Pline.VertexList.Add(new gPoint(base_x + panel_length * (i + 1), base_y + sub_line_height));
                Pline.Layer = lrLabels;
                Pline.PenColor = new vdColor(Color.Gray);
                Pline.LineWeight = VdConstLineWeight.LW_60;
                blk.Entities.AddItem(Pline);
                
                vdText textFig = new vdText(blk.Document);
                textFig.setDocumentDefaults();
                textFig.InsertionPoint = new gPoint(base_x + panel_length * i, base_y + sub_line_height);
                TemplateSetupParams.DefineTextHeight(textFig, 1);
                textFig.TextString = i.ToString();
                textFig.Layer = lrLabels;
                textFig.PenColor = new vdColor(Color.Gray);
                textFig.HorJustify = VdConstHorJust.VdTextHorCenter;
                blk.Entities.AddItem(textFig);

                if (isLast)
                {
                    textFig = new vdText(blk.Document);
                    textFig.setDocumentDefaults();
                    textFig.InsertionPoint = new gPoint(base_x + panel_length * (i + 1), base_y + sub_line_height);
                    TemplateSetupParams.DefineTextHeight(textFig, 1);
                    textFig.TextString = (i + 1).ToString();
                    textFig.Layer = lrLabels;
                    textFig.PenColor = new vdColor(Color.Gray);
                    textFig.HorJustify = VdConstHorJust.VdTextHorCenter;
                    blk.Entities.AddItem(textFig);
                }
            }

            vdText horLabel = new vdText(blk.Document);
            horLabel.setDocumentDefaults();
            horLabel.InsertionPoint = new gPoint(base_x + page2unitlength + 0.1 / page2ModelScale, base_y);
            TemplateSetupParams.DefineTextHeight(horLabel, 1);

            string mod2view;
            // Example continued: base_length 10 gives the label "1 : 10". A base_length below 1
            // prints the inverted ratio instead.
            if (base_length >= 1)
                mod2view = string.Format("1 : {0}", (int)base_length);
            else
                mod2view = string.Format("{0} : 1", (int)(1 / base_length));
            horLabel.TextString = drngUnit + " (" + mod2view + ")";
            horLabel.Layer = lrLabels;
            horLabel.PenColor = new vdColor(Color.Gray);
            horLabel.HorJustify = VdConstHorJust.VdTextHorLeft;
            blk.Entities.AddItem(horLabel);
        }

        /// <summary>
        /// Freezes every unfrozen measurement or special layer except the background layer, and
        /// returns them so the caller can unfreeze exactly those again. Layer 0 is unfrozen and
        /// made active first.
        /// </summary>
        private List<vdLayer> HideApplicationLayers(vdDocument doc)
        {
            List<vdLayer> layers = new List<vdLayer>();

            doc.Layers[0].SetFrozen(false);
            doc.ActiveLayer = doc.Layers[0];
            foreach (vdLayer lr in doc.Layers)
                if (!lr.IsFrozen() && (lr.IsMeasurementLayer() || lr.LayerIsSpecial()) && !lr.LayerIs(SpecialLayers.BACKGROUND_LAYER))                
                {
                    lr.SetFrozen(true);
                    layers.Add(lr);
                }
            
            return layers;
        }

        /// <summary>
        /// Puts a background picture of the source drawing under the page. The area is the page's
        /// stored box, or the figures' bounding box when none is stored; a zero width or height
        /// skips it. Vector drawings can be copied as trimmed gray vectors, and everything else is
        /// rendered as an image with application layers hidden.
        /// </summary>
        private void AddPageBackground(vdEntities ents, int pageNo)
        {
            string s = fPages[pageNo].ReadToken(PAGE_BACKGROUND_BOUNDING_BOX, ";").Num2View();
            Box bx;
            if (s != string.Empty)
            {
                double left = ilStandardLIB.StrUpToToken(ref s, "/").s2d();
                double bottom = ilStandardLIB.StrUpToToken(ref s, "/").s2d();
                // The stored values are left, bottom, width and height, so right and top are
                // rebuilt by adding.
                double right = left + ilStandardLIB.StrUpToToken(ref s, "/").s2d();
                double top = bottom + s.s2d();
                bx = new Box(new gPoint(left, bottom), new gPoint(right, top));
            }
            else
                bx = ents.GetBoundingBox(false, false);
            
            if (bx.Width.IsZero() || bx.Height.IsZero())
                return;
            string lrNm = LR_PAGE_PROTHEMA + pageNo + "_" + PAGE_BACKGROUND;

            string blkNm = string.Format("{0}_{1}", PAGE_BACKGROUND, pageNo);
            vdBlock blk = null;
            // The trimmed-vector copy is used only when the app setting allows it and the source
            // sheet is a vector drawing.
            if (ilAppSettings.AppSettings.TrimVectorForBackground && ents.Document.DrngOfSheetIsVector())
            {
                vdDocument doc = ents.Document.GetRegion(bx);
                ClearDoc(doc);
                vdLayer lr = doc.AllEntitiesToGray(lrNm);
                lr.LineWeight = VdConstLineWeight.LW_30;
                blk = GlobalDoc.Blocks.AddFromDocument(blkNm, doc, true);
                blk.Origin = new gPoint(bx.Left, bx.Bottom);
            }
            else
            {
                List<vdLayer> visibleLayers = null;
                try
                {
                    visibleLayers = HideApplicationLayers(ents.Document);

                    blk = GlobalDoc.GetRegionImageFromVector(ents, blkNm, bx);
                    if (blk == null)
                        return;
                }
                finally
                {
                    if (visibleLayers != null)
                        foreach (vdLayer lr in visibleLayers)
                            lr.SetFrozen(false);
                }
            }
    
            vdInsert d = new vdInsert(GlobalDoc);
            d.setDocumentDefaults();
            d.Block = blk;
            d.InsertionPoint = new gPoint(bx.Left, bx.Bottom);
            d.Layer = GlobalDoc.GetLayer(lrNm, true);
            // The background insert goes to index 0 of the layout, ahead of every entity already
            // there.
            if (GlobalDoc.ActiveLayOut.Entities.Count == 0)
                GlobalDoc.ActiveLayOut.Entities.AddItem(d);
            else
                GlobalDoc.ActiveLayOut.Entities.InsertAt(0, d);
        }

        /// <summary>
        /// Analyses one page: it parses each "[id/mi/pstv/hole]" token and copies the matching
        /// source figures into the global drawing on LR_PAGE_&lt;n&gt;. It collects those figures
        /// in a loose entity list for the background. Ids missing from the source layout are
        /// skipped.
        /// </summary>
        private void AnalyzePage(int pageNo, string SourceDocGID, string figs)
        {
            vdDocument doc = GetDoc(SourceDocGID);
            int startingCounter = 0;
            int figLabel = 0;
            vdEntities ents = new vdEntities();
            ents.SetUnRegisterDocument(doc);
            while (figs != string.Empty)
            {
                figs = figs.Remove(0, 1);

                string fd = ilStandardLIB.StrUpToToken(ref figs, "]");
                int sourceId = Convert.ToInt32(ilStandardLIB.StrUpToToken(ref fd, "/"));
                int miNo = Convert.ToInt32(ilStandardLIB.StrUpToToken(ref fd, "/"));
                bool isPstv = ilStandardLIB.StrUpToToken(ref fd, "/") == "1";
                bool isHole = ilStandardLIB.StrUpToToken(ref fd, "/") == "1";

                vdFigure fig = doc.ActiveLayOut.Entities.FindFromId(sourceId);
                if (fig != null)
                {
                    ents.AddItem(fig);
                    // Selects and marks the page layer while the counter is still 0, which always
                    // includes the first figure found. The instance number of that figure is
                    // stored on the layer.
                    if (startingCounter == 0)
                    {
                        GlobalDoc.ActiveLayer = GetPageFigLayer(pageNo);
                        GlobalDoc.ActiveLayer.UpdateXProp(XPROP_IS_PORTRAIT, "1");
                        GlobalDoc.ActiveLayer.UpdateXProp(XPROP_MSRMNT_INSTANCE_NO, miNo);
                    }
                    AnalyseFigureOfPage(fig, isPstv, isHole, ref startingCounter, ref figLabel);
                }
            }
            if (TemplatePrinting)
                AddPageBackground(ents, pageNo);
            // ClearDoc removes layers matching its rules from the global drawing after each page.
            ClearDoc(GlobalDoc);
        }

        /// <summary>
        /// Analyses every page in number order. Count-only pages are skipped unless template
        /// printing is on. A failing page is skipped, showing its message only in dev mode, so the
        /// run continues. Returns false only on cancel.
        /// </summary>
        private bool BuildPages()
        {
            List<int> pgs = fPages.Keys.ToList();
            pgs.Sort();
            foreach (int pageNo in pgs)
            {
                if (!ShowWaitMsg(string.Format(ilStandardLIB.RsrcMngr.GetStrRsrc("PreparingPage"), pageNo, pgs.Count)))
                    return false;
                DataRow rw = MeasurementRowByGID(fPages[pageNo].ReadToken("MSRMNTGID", ";"));
                int msrmntType = rw != null ? Convert.ToInt32(rw["MSRMNTType"].ToString()) : 0;
                if (msrmntType == (int)Msrmnt2dType.Count && !TemplatePrinting) //Only page for count without template
                    continue;
                try
                {
                    AnalyzePage(pageNo, fPages[pageNo].ReadToken(SOURCE_DOC_GID, ";"), fPages[pageNo].ReadToken(PAGE_FIGS, ";"));
                }
                catch (Exception ex)
                {
                    if (ilLIB.DevMode) MessageBox.Show(ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces every labelled rectangular polyline in the block with a vdRect that has the
        /// same box, layer and label. The search restarts after each replacement instead of
        /// changing the collection while walking it. It ends because replaced polylines are marked
        /// deleted and no longer match.
        /// </summary>
        private void PolylinesToRects(vdBlock blk)
        {
            while (true)
            {
                vdPolyline pl = null;
                foreach (vdFigure fig in blk.Entities)
                    if (!fig.Deleted && fig is vdPolyline && fig.bririzoLabel() != string.Empty && (fig as vdPolyline).IsRect())
                    {
                        pl = fig as vdPolyline;
                        break;
                    }

                if (pl == null)
                    break;

                vdRect rc = new vdRect();
                rc.SetUnRegisterDocument(blk.Document);
                rc.setDocumentDefaults();
                rc.Layer = pl.Layer;

                rc.SetXProp("BRIRIZO_LABEL", pl.bririzoLabel());
                rc.InsertionPoint = new gPoint(pl.BoundingBox.Left, pl.BoundingBox.Bottom);
                rc.Width = pl.BoundingBox.Width;
                rc.Height = pl.BoundingBox.Height;
                blk.Entities.AddItem(rc);
                pl.Deleted = true;
            } //end while
            if (blk.Document != null) blk.Document.ClearEraseItems();
        }

        /// <summary>
        /// Without a template block, the A4 size is used.
        /// </summary>
        private double PageWidth { get { return TemplateBlock != null ? Math.Abs(TemplateBlock.BoundingBox().Width) : A4Width; } }
        private double PageHeight { get { return TemplateBlock != null ? Math.Abs(TemplateBlock.BoundingBox().Height) : A4Height; } }
        
        /// <summary>
        /// Loads the template file into the global drawing as block "PageTemplateBlock" on first
        /// use, with rectangle polylines turned into vdRects. Returns null when no file name was
        /// given, or when the file does not exist; in that case every later access checks the file
        /// again.
        /// </summary>
        private vdBlock TemplateBlock
        {
            get
            {
                if (fTemplateFilename == string.Empty)
                    return null;
                vdBlock blk = GlobalDoc.Blocks.FindName(PAGE_TEMPLATE_BLOCK_NAME);
                if (blk == null)
                {
                    GlobalDoc.ActiveLayer = GlobalDoc.Layers[0];
                    if (System.IO.File.Exists(fTemplateFilename))
                    {
                        blk = GlobalDoc.LoadBlock(PAGE_TEMPLATE_BLOCK_NAME, fTemplateFilename);
                        PolylinesToRects(blk);
                    }    
                }
                return blk;
            }
        }

        /// <summary>
        /// For an area polyline, adds every figure of the same measurement that lies inside it and
        /// belongs to a hole instance (negative sign) to the current page as a hole. A figure whose
        /// containment check throws shows its handle id and is skipped.
        /// </summary>
        private void HandleHolesInPolylineEx(Msrmnt2d msrmnt, vdFigure fig)
        {
            if (!(fig is vdPolyline))
                return;

            vdEntities ents = msrmnt.MSRMNTLayer.GetReferenceObjects();
            foreach (DataRow row in msrmnt.TblMeasurementInstances.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                int mi = ilLIB.ToInt(row[MsrmntInstncFields.MIId.ToString()], 0);
                if (msrmnt.MISign(mi) < 0) //Is hole
                    foreach (vdFigure f in ents)
                        try
                        {
                            if (fig.HandleId != f.HandleId && (fig as vdPolyline).ContainsClosedPolyline(f as vdPolyline) && Msrmnt2dUtils.CalcFig(f, mi))
                                FigToPage(f, mi, false, true);
                        }
                        catch
                        { MessageBox.Show(f.HandleId.ToString()); }
            }
        }

        /// <summary>
        /// True if any page already lists the figure's id. Looking for "[42/" does not match
        /// "[142/". A match at index 0 is impossible because each page string starts with the
        /// SourceDocGID token.
        /// </summary>
        private bool FigExists(vdFigure fig)
        {
            foreach (KeyValuePair<int, string> kv in fPages)
                if (kv.Value.IndexOf(string.Format("[{0}/", fig.Id)) > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Adds the measurement's figures to pages, one sign at a time: the positive instances when
        /// PstvFigs is true, the negative ones otherwise. Figures already on a page are skipped. A
        /// new page opens for the first figure of each instance, and for every figure of an area
        /// instance.
        /// </summary>
        private void PerformDocMeasurementsAnalysis(string SourceDocGID, Msrmnt2d msrmnt, bool PstvFigs)
        {
            vdEntities ents = msrmnt.MSRMNTLayer.GetReferenceObjects();

            foreach (DataRow row in msrmnt.TblMeasurementInstances.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                int mi = ilLIB.ToInt(row[MsrmntInstncFields.MIId.ToString()], 0);
                bool fgOpened = false;
                bool isArea = (Msrmnt2dUtils.MIPrimaryMeasurementType(msrmnt.MSRMNTType, msrmnt.MIJobType(mi)) ==
                                        (int)Msrmnt2dType.Area);
                if ((PstvFigs && msrmnt.MISign(mi) > 0) || (!PstvFigs && msrmnt.MISign(mi) < 0)) //Is positive
                    foreach (vdFigure f in ents)
                        if (Msrmnt2dUtils.CalcFig(f, mi) && !FigExists(f))
                        {
                            if (!fgOpened || isArea)
                            {
                                fgOpened = true;
                                InitFigsPage(SourceDocGID, msrmnt.MSRMNTLayer.MeasurementGID(), null);
                            }

                            FigToPage(f, mi, PstvFigs, false);
                            // On the positive pass, when not printing by region, holes inside each
                            // area polyline join its page. FigExists then keeps the negative pass
                            // from adding them a second time.
                            if (PstvFigs && isArea && !RegionsPrinting)
                                HandleHolesInPolylineEx(msrmnt, f);
                        }
            }
        }

        /// <summary>
        /// Maps a measurement type to the template switch for showing that type; unknown types are
        /// excluded.
        /// </summary>
        private bool IncludeMeasurement(int MsrmntType)
        {
            switch (MsrmntType)
            {
                case (int)Msrmnt2dType.Count:
                    return TemplateSetupParams.ShowCount;
                case (int)Msrmnt2dType.Length:
                    return TemplateSetupParams.ShowLength;
                case (int)Msrmnt2dType.Area:
                    return TemplateSetupParams.ShowArea;
                case (int)Msrmnt2dType.Volume:
                    return TemplateSetupParams.ShowVolume;
            }
            return false;
        }

        /// <summary>
        /// Walks the 2D measurements in table order, skipping deleted rows, rows outside the
        /// optional GID filter, rows without a type and excluded types. Measurements without a
        /// layer in their drawing are skipped too. Each remaining measurement is collected in a
        /// positive pass and then a negative pass. Returns false on cancel.
        /// </summary>
        private bool CollectMeasurementsPages(List<string> MeasurementsFilter)
        {
            int cntr = 0;
            foreach (DataRow row in m_Msrmnts2d.Rows)
            {
                if (row.RowState == DataRowState.Deleted ||
                    (MeasurementsFilter != null && MeasurementsFilter.IndexOf(row["MSRMNTGID"].ToString()) < 0))
                    continue;
                if (row["MSRMNTType"] == DBNull.Value || !IncludeMeasurement(Convert.ToInt32(row["MSRMNTType"].ToString())))
                    continue;
                string SourceDocGID = row["MSRMNTDRNGGID"].ToString();
                vdDocument doc = GetDoc(SourceDocGID);
                vdLayer lr = doc.GetLayerOnXProp("MSRMNTGID", row["MSRMNTGID"].ToString());
                if (lr == null)
                    continue;

                if (!ShowWaitMsg(string.Format(ilStandardLIB.RsrcMngr.GetStrRsrc("CollectingMeasurementsPages"), cntr++)))
                    return false;
                Msrmnt2d msrmnt = bririzoMsrmntsBase.MsrmntBase.GetMeasurement(Proj, lr, Proj.OperationId) as Msrmnt2d;
                PerformDocMeasurementsAnalysis(SourceDocGID, msrmnt, true);
                PerformDocMeasurementsAnalysis(SourceDocGID, msrmnt, false);
            }
            return true;
        }

        /// <summary>
        /// Runs the whole measurement flow under the wait form: reset pages, collect, build, create
        /// blocks. It returns 1 only if every step succeeds; the finally block clears the wait
        /// form.
        /// </summary>
        private int cbAnalyzeMeasurements(ilWaitFrm Sender, ref object cbData)
        {
            int result = 0;
            try
            {
                fWaitFrm = Sender;
                ResetPages();
                Sender.ButtonCancel.Visible = true;
                if (CollectMeasurementsPages(cbData as List<string>) &&
                    BuildPages() &&
                    CreateBlocks(GlobalDoc))
                    result = 1;
            }
            finally
            {
                fWaitFrm = null;
            }
            return result;
        }

        /// <summary>
        /// Shows the wait form for the measurement flow; a null filter takes every measurement.
        /// </summary>
        public bool AnalyzeMeasurements(List<string> MeasurementsFilter)
        {
            
            object data = MeasurementsFilter;
            return ilWaitFrm.ShowProgress(cbAnalyzeMeasurements, ref data) == 1;
        }

        /// <summary>
        /// Puts every included measured figure inside the region rectangle on one new page whose
        /// measurement GID is the empty Guid. The page is opened only when the first figure
        /// qualifies, so a region without figures makes no page. Each figure is recorded as
        /// instance 1, positive when its instance's MISign is above 0, and never as a hole.
        /// </summary>
        private void AnalyzeFiguresInRegion(string SourceDocGID, vdRect rect)
        {
            bool fgOpened = false;
            vdSelection l = rect.AsPolyline().GetFiguresEnclosed();
            l.Reverse(); //To generate figures bottom up...
            foreach (vdFigure fig in l)
            {
                if (fig.Deleted)
                    continue;
                string fmi = fig.XPropValStr("FigMINo");
                if (fmi == string.Empty)
                    continue;
                string msrmntGID = fig.Layer.MeasurementGID();
                if (msrmntGID == string.Empty)
                    continue;
                if (!IncludeMeasurement(Convert.ToInt32(MeasurementRowByGID(msrmntGID)["MSRMNTType"].ToString())))
                    continue;

                if (!fgOpened)
                {
                    InitFigsPage(SourceDocGID, Guid.Empty.ToString(), rect.BoundingBox);
                    fgOpened = true;
                }
                FigToPage(fig, 1, MeasurementInstanceRow(fig.Layer.MeasurementGID(), fmi.ToIntegerV2())["MISign"].ToString().ToIntegerV2() > 0, false);
            }
        }

        private bool RegionFound(vdEntities ents)
        {
            // True if the collection holds any vdRect that is not deleted.
            foreach (vdFigure fig in ents)
                if (!fig.Deleted && fig is vdRect)
                    return true;
            return false;
        }

        /// <summary>
        /// Analyses each rectangle on the source drawing's regions layer as one page. When that
        /// layer is frozen or has no rectangle, a temporary rectangle around all entities, with a
        /// 0.1 margin, is used and deleted afterwards. Returns false on cancel.
        /// </summary>
        private bool CollectRegionsPages(string SourceDocGID)
        {
            vdDocument doc = GetDoc(SourceDocGID);
            vdLayer lr = doc.GetLayer(SpecialLayers.REGIONS_LAYER, true);

            vdEntities ents = lr.GetReferenceObjects();
            vdRect rect = null;
            if (lr.Frozen || !RegionFound(ents))
            {
                rect = new vdRect();
                rect.SetUnRegisterDocument(doc);
                rect.setDocumentDefaults();
                Box bx = doc.ActiveLayOut.Entities.GetBoundingBox(true, true);
                double margin = 0.1;
                rect.Height = bx.Height + 2 * margin; //0.1==> se qualche disegno no ha tutta l'estensione dell'immagine, ma è solo una rappresentazione è meglio aggiungere un pò di area alla regione per non tagliare nulla
                rect.Width = bx.Width + 2 * margin;
                rect.InsertionPoint = new gPoint(bx.Left - margin, bx.Bottom - margin);
                rect.Layer = lr;
                doc.ActiveLayOut.Entities.AddItem(rect);
                ents.RemoveAll();
                ents.Add(rect);
            }
            int cntr = 0;
            foreach (vdFigure fig in ents)
                if (!fig.Deleted && fig is vdRect)
                {
                    if (!ShowWaitMsg(string.Format(ilStandardLIB.RsrcMngr.GetStrRsrc("CollectingRegionPages") + " : {0}", cntr++)))
                        return false;
                    AnalyzeFiguresInRegion(SourceDocGID, fig as vdRect);
                }

            if (rect != null)
            { //deletes rectangle
                rect.Deleted = true;
                doc.ClearEraseItems();
            }
            return true;
        }

        /// <summary>
        /// Runs the region flow under the wait form in the same order as the measurement flow, with
        /// the source drawing's GID as callback data.
        /// </summary>
        private int cbAnalyzeRegions(ilWaitFrm Sender, ref object cbData)
        {
            int result = 0;
            try
            {
                fWaitFrm = Sender;
                ResetPages();
                Sender.ButtonCancel.Visible = true;
                if (CollectRegionsPages(cbData as string) &&
                    BuildPages() &&
                    CreateBlocks(GlobalDoc))
                    result = 1;
            }
            finally
            {
                fWaitFrm = null;
            }
            return result;
        }

        public bool AnalyzeRegions(string SourceDocGID, string visibleLayers)
        {
            // Set before the flow starts, so source drawings that load during this run get these
            // visible layers.
            m_VisibleLayers = visibleLayers;
            object data = SourceDocGID;
            return ilWaitFrm.ShowProgress(cbAnalyzeRegions, ref data) == 1;
        }

        /// <summary>
        /// Renders the page insert's area to a bitmap with a white background, using the template's
        /// image height. The bitmap is added at the given row in column 5, fixed in place with its
        /// aspect ratio locked and named after the block. A temporary rectangle the size of the
        /// insert gives the render area and is marked deleted after rendering. Returns the bitmap
        /// height in pixels.
        /// </summary>
        private int AddMeasurementImage(ExcelFile Xls, int row, vdInsert ins)
        {
            vdDocument doc = ins.Document;
            vdRect rect = new vdRect();
            rect.SetUnRegisterDocument(doc);
            rect.setDocumentDefaults();
            rect.Height = ins.BoundingBox.Height;
            rect.Width = ins.BoundingBox.Width;
            rect.InsertionPoint = new gPoint(ins.InsertionPoint);
            rect.Layer = ins.Layer;
            doc.ActiveLayOut.Entities.AddItem(rect);
            using Bitmap bmp = doc.GetBMPOfRect(rect.BoundingBox, TemplateSetupParams.XLSImageHeight, Color.White);
            rect.Deleted = true;

            Xls.AddImage(row, 5, bmp);
            // The image just added is the last object, so ObjectCount is its index.
            TImageProperties iip = Xls.GetImageProperties(Xls.ObjectCount);
            iip.Anchor.AnchorType = TFlxAnchorType.DontMoveAndDontResize;
            iip.ShapeName = ins.Block.Name;
            iip.LockAspectRatio = true;
            Xls.SetImageProperties(Xls.ObjectCount, iip);
            rect.Deleted = true;

            return bmp.Height;
        }

        /// <summary>
        /// Sets the visibility of every non-deleted page rectangle in model space, so page frames
        /// can be left out of rendered images and restored afterwards.
        /// </summary>
        private void SetPageRectsVisibility(vdDocument dc, vdFigure.VisibilityEnum visibilityFlag)
        {
            foreach (vdFigure fig in dc.Model.Entities)
                if (!fig.Deleted && fig.XPropValStr(XPROP_IS_PAGE_RECT) == "1")
                    fig.visibility = visibilityFlag;
        }

        /// <summary>
        /// Returns the workbook's index for the number format "0." followed by precision zeros,
        /// adding it only when missing. Example: precision 2 gives "0.00".
        /// </summary>
        private int FigFormat(ExcelFile Xls, short precision)
        {
            string s = "0.".PadRight(precision + 2, '0');
            for (int i = 0; i < Xls.FormatCount; i++)
            {
                TFlxFormat fmt = Xls.GetFormat(i);
                if (fmt.Format == s)
                    return i;
            }

            TFlxFormat nFmt = Xls.GetDefaultFormat;
            nFmt.Format = s;
            return Xls.AddFormat(nFmt);
        }

        /// <summary>
        /// Finds a page's insert by block name: "BLK_PAGE_3" for the page image, or
        /// "BLK_PAGE_3_TEXTS" with label TEXTS. Deleted inserts are ignored, and null is returned
        /// when none match.
        /// </summary>
        public vdInsert GetPageObject(vdDocument doc, int pageNo, string label)
        {
            string blkNm = "BLK_PAGE_" + pageNo;
            if (label != string.Empty)
                blkNm = blkNm + "_" + label;
            foreach (vdFigure fig in doc.ActiveLayOut.Entities)
                if (!fig.Deleted && fig is vdInsert && (fig as vdInsert).Block.Name == blkNm)
                    return fig as vdInsert;
            return null;
        }

        private Dictionary<string, vdText> GetCells(vdInsert ins)
        {
            Dictionary<string, vdText> l = new Dictionary<string, vdText>();
            foreach (vdFigure fig in ins.Block.Entities)
                if (fig is vdText && fig.GetXPropStr(XPROP_COLUMN_NO) != String.Empty)
                {
                    // The row and column are padded to ten digits so the keys sort as numbers. A
                    // repeated row and column pair makes Add throw.
                    string key = string.Format("{0}_{1}", fig.GetXPropStr(XPROP_ROW_NO).PadLeft(10, '0'), fig.GetXPropStr(XPROP_COLUMN_NO).PadLeft(10, '0'));
                    l.Add(key, fig as vdText);
                }

            return l;
        }

        /// <summary>
        /// Returns the first table in the insert's block, or null when the insert is null or holds
        /// no table.
        /// </summary>
        private vdAlcTable GetTable(vdInsert ins)
        {
            if (ins == null)
                return null;
            foreach (vdFigure fig in ins.Block.Entities)
                if (fig is vdAlcTable)
                    return fig as vdAlcTable;
            return null;
        }

        /// <summary>
        /// Writes one block of rows per visible page to a new workbook and saves it. Each block
        /// holds the page's calculation table from column 1, with the page image at column 5 of its
        /// first row. Page rectangles are hidden while the images render and shown again at the
        /// end. A null drawing means the global drawing. Pages without a calculation table are
        /// skipped.
        /// </summary>
        public void XLSFlexCel(vdDocument dc, string FileName)
        {
            if (dc == null) dc = GlobalDoc;

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                ExcelFile Xls = new XlsFile(true);
                Xls.NewFile(1);
                SetPageRectsVisibility(dc, vdFigure.VisibilityEnum.Invisible);

                double rowHeight = Xls.XlsInternalUnitsToPoints();

                Xls.SetColWidth(2, 7800);

                int cRow = 1;
                List<int> pgs = fPages.Keys.ToList();
                pgs.Sort();
                foreach (int pageNo in pgs)
                {
                    if (MainPageLayer(dc, pageNo).IsFrozen()) //If layer is frozen page must be hidden
                        continue;
                    vdDocument doc = GetDoc(fPages[pageNo].ReadToken(SOURCE_DOC_GID, ";"));

                    // The decimals of the page's source drawing set both the cell number format
                    // and the precision used in Round formulas, with 2 when GetDoc returns null.
                    short prec = (short)(doc != null ? doc.DrawingPropsOfSheet(Proj).DecimalsNo : 2);

                    int format = FigFormat(Xls, prec);

                    int startRow = cRow;

                    vdInsert insText = GetPageObject(dc, pageNo, PAGE_TEXTS);
                    vdAlcTable table = GetTable(insText);
                    if (table == null)
                        continue;

                    for (int r = 0; r < table.Rows; r++)
                        for (int c = 0; c < table.Columns; c++)
                        {
                            vdAlcCell cell = table.GetCell(r, c);
                            string tp = cell.GetXPropStr("CellType");
                            // A cell without a CellType XProp is written as plain text.
                            CellType cellType = (CellType)(tp == string.Empty ? (int)CellType.Normal : Convert.ToInt32(tp));
                            string cellTypeInfo = cell.GetXPropStr("CellTypeInfo");
                            cRow = startRow + r;
                            string text = cell.TextString;
                            // Figure cells become numbers that are negative when the info starts
                            // with "-". Stract cells hold the expression as view text.
                            if (cellType == CellType.Normal)
                                Xls.SetCellValue(cRow, c + 1, text);
                            else if (cellType == CellType.Figure)
                                Xls.SetCellValue(cRow, c + 1, (cellTypeInfo != string.Empty && cellTypeInfo[0] == '-' ? -1 : 1) * Convert.ToDouble(text), format);
                            else if (cellType == CellType.Stract)
                                Xls.SetCellValue(cRow, c + 1, text.Num2View());
                            else if (cellType == CellType.Column && cellTypeInfo != string.Empty)
                            {
                                // A hole's info has the form "-(expr)". Removing the first two
                                // characters and the last one leaves expr. Example: "-(2*3)" gives
                                // "2*3" and the formula "=-Round(2*3,2)" with 2 decimals.
                                bool isHole = (cellTypeInfo[0] == '-');
                                if (isHole)
                                {
                                    cellTypeInfo = cellTypeInfo.Remove(0, 2);
                                    cellTypeInfo = cellTypeInfo.Remove(cellTypeInfo.Length - 1, 1);
                                }
                                Xls.SetCellValue(cRow, c + 1, new TFormula(string.Format("={0}Round({1},{2})", isHole ? "-" : "", cellTypeInfo.Num2Calc(), prec)), format);
                            }
                            else if (cellType == CellType.Row)
                            {
                                // A Total row sums the jumps cells directly above it in column C,
                                // with at least 1. Example: a total on row 12 with info 4 writes
                                // "=Round(SUM(C8:C11),prec)".
                                int jumps = Math.Max(Convert.ToInt32(cellTypeInfo), 1);
                                string range = string.Format("SUM(C{0}:C{1})", cRow - jumps, cRow - 1);
                                Xls.SetCellValue(cRow, c + 1, new TFormula(string.Format("=Round({0},{1})", range, prec)), format);
                            }
                        }

                    // The page image is anchored to the first row of the page's block.
                    int imageHeight = AddMeasurementImage(Xls, startRow, GetPageObject(dc, pageNo, string.Empty));
                    // The next page starts one row below whichever ends lower: the table's last
                    // row, or the rows the image spans, estimated by dividing its height by
                    // rowHeight.
                    cRow = Math.Max(cRow + 1, startRow + (int)(imageHeight / rowHeight) + 1);
                } //end foreach

                // Erases the temporary rectangles marked deleted by AddMeasurementImage before the
                // page frames are shown again.
                dc.ClearEraseItems();
                SetPageRectsVisibility(dc, vdFigure.VisibilityEnum.Visible);
                dc.Redraw(true);

                Xls.Save(FileName);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion
    }
}
