/*
 * Builds the analysis tree for one 2D measurement within a work package: WBS rows, measurement
 * rows, instance rows and, for non-composite measurements, per-figure analyses. Build is the only
 * entry point and its order matters: it sets Proj, fills the WBS, measurement and instance lists,
 * then PrepareFormulae reads the last two to attach formulas and work-package values. Drawings are
 * loaded on demand by GetDoc and cached per drawing id in m_Docs, so figure counting and figure
 * extraction share loaded sheets. Figure extraction runs either inside a wait form that shows
 * progress and allows cancelling, or directly without images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HostServices;
using bririzoLib;
using ILVSLib;
using System.Data;
using System.Diagnostics;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace alsaNex
{
    /// <summary>
    /// Every list exposed here is null until Build fills it, and FiguresList stays null for
    /// composite measurements.
    /// </summary>
    public class MeasurementsAnalysis : HostServices.IMeasurementsAnalysis
    {
        private DataTable m_MsrmntWPs;

        /// <summary>
        /// One WBSNode row per non-deleted work package except the project root row.
        /// </summary>
        private List<MeasurementsAnalysisRow> m_WBSList = null;
        /// <summary>
        /// The properties hand out the live lists, so callers see and can change the same row
        /// objects this class fills in.
        /// </summary>
        public List<MeasurementsAnalysisRow> MeasurementsList { get { return m_MeasurementsList; } }
        public List<MeasurementsAnalysisRow> InstancesList { get { return m_InstancesList; } }
        public List<MeasurementsAnalysisRow> WBSList { get { return m_WBSList; } }
        public List<MeasurementFigure> FiguresList { get { return m_MeasurementFiguresList; } }

        private List<MeasurementsAnalysisRow> m_MeasurementsList = null;
        private List<MeasurementsAnalysisRow> m_InstancesList = null;
        private List<MeasurementFigure> m_MeasurementFiguresList = null;
        /// <summary>
        /// Cache of loaded drawing documents keyed by drawing GID. GetDoc creates it on first use
        /// and adds to it; nothing in this class removes entries.
        /// </summary>
        Dictionary<Guid, vdDocument> m_Docs = null;

        public MeasurementsAnalysis(System.Guid operationId)
        {
            m_OperationId = operationId;
        }
        /// <summary>
        /// Set by Build from the measurement. GetWBSList, PrepareFormulae, GetDoc and
        /// TemplateSetupParams all read it, so they only work after Build has assigned it.
        /// </summary>
        IProjectDomainExt Proj { get; set; }

        /// <summary>
        /// Returns the formula of the link between a work package and a measurement, converted for
        /// display by Func2View. The result is empty when either id is empty, or when the link has
        /// no row or more than one row.
        /// </summary>
        private string GetFormula(Guid wpGID, Guid msrmntGID, DataTable msrmntsWPs)
        {
            if ((wpGID == Guid.Empty) || (msrmntGID == Guid.Empty)) return "";
            DataRow[] drs = msrmntsWPs.Select(string.Format("WPGID = '{0}' AND MSRMNTGID = '{1}'", wpGID, msrmntGID));
            if (drs.Length == 1) return ilLIB.Func2View(drs[0]["Func"].ToString());
            return "";
        }
        /// <summary>
        /// Overwrites the ref outputs only when exactly one row matches the work package and
        /// instance number. Otherwise the caller's values stay, which is why PrepareFormulae seeds
        /// them with 0 and empty strings.
        /// </summary>
        void GetInstanceWPValue(DataTable dt, Guid wpId, int instanceId, ref double val, ref string formulaNoParams, ref string prms)
        {
            DataRow[] drs = dt.Select(string.Format("(WPGID = '{0}') and (InstanceId = {1})", wpId, instanceId));
            if (drs.Length == 1)
            {
                val = Convert.ToDouble(drs[0]["Value"].ToString());
                formulaNoParams = drs[0]["Func"].ToString();
                prms = drs[0]["Params"].ToString();
            }
        }
        /// <summary>
        /// For each measurement row this counts its instance rows, sets the measurement's formula
        /// for the work package, and copies each instance's value, formula and parameters from the
        /// instance-WP table. It must run after GetMeasurementsList and GetInstancesList, because
        /// it reads both lists.
        /// </summary>
        private void PrepareFormulae(Guid wpGID, DataTable msrmntsWPs, bool appendInstanceDescriptionToMeasurementDescription, Msrmnt2d msrmnt)
        {
            if (wpGID == Guid.Empty) return;
            foreach (MeasurementsAnalysisRow msrmntAnalysisRow in MeasurementsList)
            {
                // Instance rows for this measurement, ordered by instance number so a single
                // instance is always at index 0.
                List<MeasurementsAnalysisRow> instances = (from i in InstancesList where i.RowType == MeasurementsAnalysisRowType.InstanceNode && i.ParentId == msrmntAnalysisRow.Id orderby i.InstanceNo select i).ToList<MeasurementsAnalysisRow>();
                DataTable dtInstanceVariables = null;
                // Without a measurement object, the instance-WP rows are loaded per measurement
                // through host services. With one, the measurement's own table is used for every
                // row.
                if (msrmnt == null)
                {
                    dtInstanceVariables = Proj.Services.ProjectsHostServices.LoadMeasurementInstancesWPs(Guid.Empty, string.Format("MSRMNTGID={0}", msrmntAnalysisRow.Id), null);
                }
                else
                {
                    dtInstanceVariables = msrmnt.TblMeasurementInstancesWPs;
                }
                msrmntAnalysisRow.MsrmntInstancesNo = instances.Count;

                // With exactly one instance, its description is appended, e.g. "Wall" and "north
                // side" give "Wall (north side)". Build passes false, so this only happens for
                // other callers.
                if ((appendInstanceDescriptionToMeasurementDescription) && (msrmntAnalysisRow.MsrmntInstancesNo == 1))
                    msrmntAnalysisRow.Description += string.Format(" ({0})", instances[0].Description);
                msrmntAnalysisRow.Formula = GetFormula(wpGID, msrmntAnalysisRow.Id, msrmntsWPs);
                foreach (MeasurementsAnalysisRow item in instances)
                {
                    double val = 0;
                    string func = "";
                    string prms = "";
                    GetInstanceWPValue(dtInstanceVariables, wpGID, item.InstanceNo, ref val, ref func, ref prms);
                    item.WPValue = val;
                    item.FormulaNoSymbols = func;
                    item.InstanceParams = prms;
                    // A single instance lets the measurement row show that instance's formula
                    // (passed through Num2View) and parameters directly. With several instances
                    // the parent row keeps neither.
                    if (msrmntAnalysisRow.MsrmntInstancesNo == 1)
                    {
                        msrmntAnalysisRow.FormulaNoSymbols = ilLIB.Num2View(item.FormulaNoSymbols);
                        msrmntAnalysisRow.InstanceParams = item.InstanceParams;
                    }
                }
            }
        }
        /// <summary>
        /// Chooses the main quantity column by measurement type: Count reads MSRMNTCount, Length
        /// reads MSRMNTLength, Area reads MSRMNTArea, and Volume or any other type reads
        /// MSRMNTValue. A null cell gives 0, and Field&lt;double&gt; needs the column to hold
        /// doubles.
        /// </summary>
        private double GetR(DataRow dr)
        {
            string colName = "";
            switch (Convert.ToInt32(dr["MSRMNTType"].ToString()))
            {
                case (int)Msrmnt2dType.Count:
                    colName = "Count";
                    break;
                case (int)Msrmnt2dType.Length:
                    colName = "Length";
                    break;
                case (int)Msrmnt2dType.Area:
                    colName = "Area";
                    break;
                case (int)Msrmnt2dType.Volume:
                    colName = "Value";
                    break;
                default:
                    colName = "Value";
                    break;
            }
            return ilLIB.IsNull(dr["MSRMNT" + colName]) ? 0 : dr.Field<double>("MSRMNT" + colName);
        }
        /// <summary>
        /// Sums Value over the link rows of a work package, narrowed to one measurement when its id
        /// is not empty. For example, two matching rows of 3.5 and 1.5 give 5. An empty
        /// work-package id or no matching rows gives 0.
        /// </summary>
        private double GetWPValue(DataTable msrmntsWPs, Guid wpGID, Guid msrmntGID)
        {
            if (wpGID == Guid.Empty) return 0;
            string query = string.Format("(WPGID = '{0}')", wpGID);
            if (msrmntGID != Guid.Empty) query += string.Format(" and (MSRMNTGID = '{0}')", msrmntGID);
            DataRow[] drs = msrmntsWPs.Select(query);
            double val = 0;
            foreach (DataRow dr in drs)
            {
                val += Convert.ToDouble(dr["Value"]);
            }
            return val;
        }
        private void GetWBSList(DataTable dt, DataTable msrmntsWPs)
        {
            // Deleted rows are skipped because reading their fields throws. The project's own root
            // row is excluded. WPValue is the work package's total across all measurements, and
            // WIType falls back to 0 when the column is missing or null.
            var dtls = from dr in dt.AsEnumerable()
                       where ((dr.RowState != DataRowState.Deleted) && (dr.Field<Guid>("WPGID") != Proj.ProjGID))
                       select new MeasurementsAnalysisRow
                       {
                           Id = dr.Field<Guid>("WPGID"),
                           ParentId = Guid.Empty,
                           RowType = MeasurementsAnalysisRowType.WBSNode,
                           Description = dr.Field<string>("WPDescr"),
                           Unit = dr.Field<string>("WPUnit"),
                           WPValue = GetWPValue(msrmntsWPs, dr.Field<Guid>("WPGID"), Guid.Empty),
                           WIType = ((dt.Columns["WIType"] != null) && !ilLIB.IsNull(dr["WIType"])) ? Convert.ToInt32(dr["WIType"].ToString()) : 0
                       };
            // The query is deferred, so the GetWPValue lookups run here, during ToList.
            m_WBSList = dtls.ToList<MeasurementsAnalysisRow>();
        }
        /// <summary>
        /// Each non-deleted measurement row becomes a MsrmntNode under the requested work package.
        /// R is the type-selected main quantity from GetR, C, L and A are 0 when null, and WPValue
        /// sums only this measurement's links to the work package.
        /// </summary>
        private void GetMeasurementsList(Guid wpGID, DataTable dt, DataTable msrmntsWPs)
        {
            var dtls = from dr in dt.AsEnumerable()
                       where !(dr.RowState == DataRowState.Deleted)
                       select new MeasurementsAnalysisRow
                       {
                           Id = dr.Field<Guid>("MSRMNTGID"),
                           ParentId = wpGID,
                           RowType = MeasurementsAnalysisRowType.MsrmntNode,
                           Description = dr.Field<string>("MSRMNTDescr"),
                           DrngGID = dr.Field<Guid>("MSRMNTDRNGGID"),
                           MsrmntAnalysisInTriangles = Convert.ToInt16(dr["MSRMNTAnalysisInTriangles"].ToString()),
                           MsrmntType = Convert.ToInt32(dr["MSRMNTType"].ToString()),
                           Value = ilLIB.IsNull(dr["MSRMNTValue"]) ? 0 : Convert.ToDouble(dr["MSRMNTValue"].ToString()),
                           Unit = dr.Field<string>("MSRMNTUnit"),
                           R = GetR(dr),
                           C = ilLIB.IsNull(dr["MSRMNTCount"]) ? 0 : Convert.ToDouble(dr["MSRMNTCount"].ToString()),
                           L = ilLIB.IsNull(dr["MSRMNTLength"]) ? 0 : Convert.ToDouble(dr["MSRMNTLength"].ToString()),
                           A = ilLIB.IsNull(dr["MSRMNTArea"]) ? 0 : Convert.ToDouble(dr["MSRMNTArea"].ToString()),
                           Expression = ilLIB.IsNull(dr["MSRMNTExpr"]) ? "" : ilLIB.Num2View(dr.Field<string>("MSRMNTExpr")),
                           WPValue = GetWPValue(msrmntsWPs, wpGID, dr.Field<Guid>("MSRMNTGID")),
                       };
            m_MeasurementsList = dtls.ToList<MeasurementsAnalysisRow>();
        }

        /// <summary>
        /// Keeps an instance when it has an expression or a value that IsZero treats as non-zero.
        /// Blank instances are therefore left out of the lists and do not count toward
        /// MsrmntInstancesNo.
        /// </summary>
        private bool InstanceHasData(DataRow dr)
        {
            double value = ilLIB.IsNull(dr["MIValue"]) ? 0 : Convert.ToDouble(dr["MIValue"]);
            return !string.IsNullOrEmpty(dr["MIExpr"].ToString()) || !ilLIB.IsZero(value);
        }
        /// <summary>
        /// Instance rows get a fresh Guid on every build, so their Ids are not stable between
        /// builds. They link to measurement rows through ParentId, R equals Value, and the formula,
        /// parameter and WPValue fields are placeholders that PrepareFormulae fills in later.
        /// </summary>
        private void GetInstancesList(DataTable dt, DataTable msrmnts)
        {
            var dtls = from dr in dt.AsEnumerable()
                       where dr.RowState != DataRowState.Deleted && InstanceHasData(dr)
                       select new MeasurementsAnalysisRow
                       {
                           Id = Guid.NewGuid(),
                           ParentId = dr.Field<Guid>("MIMeasurementGID"),
                           RowType = MeasurementsAnalysisRowType.InstanceNode,
                           Description = dr["MIDescr"].ToString(),
                           InstanceType = Convert.ToInt32(dr["MIJobType"].ToString()),
                           InstanceNo = Convert.ToInt32(dr[MsrmntInstncFields.MIId.ToString()].ToString()),
                           Value = ilLIB.IsNull(dr["MIValue"]) ? 0 : Convert.ToDouble(dr["MIValue"]),
                           R = ilLIB.IsNull(dr["MIValue"]) ? 0 : Convert.ToDouble(dr["MIValue"]),
                           C = ilLIB.IsNull(dr["MICount"]) ? 0 : Convert.ToDouble(dr["MICount"]),
                           L = ilLIB.IsNull(dr["MILength"]) ? 0 : Convert.ToDouble(dr["MILength"]),
                           A = ilLIB.IsNull(dr["MIArea"]) ? 0 : Convert.ToDouble(dr["MIArea"]),
                           Expression = ilLIB.IsNull(dr["MIExpr"]) ? "" : ilLIB.Func2View(dr.Field<string>("MIExpr")),
                           InstanceSign = Convert.ToInt32(dr["MISign"]),
                           FormulaNoSymbols = "",
                           InstanceParams = "",
                           InstanceData = dr["MIData"].ToString(),
                           WPValue = 0
                       };
            m_InstancesList = dtls.ToList<MeasurementsAnalysisRow>();
        }
        /// <summary>
        /// The fill order is required: PrepareFormulae reads the measurement and instance lists,
        /// and GetFigures reads both lists along with Proj.
        /// </summary>
        public void Build(IMeasurement msrmnt, System.Guid wpGID, bool createImages)
        {
            // The measurement must be a Msrmnt2d. Otherwise msrmnt2d is null and the next line
            // throws.
            Msrmnt2d msrmnt2d = msrmnt as Msrmnt2d;
            Proj = msrmnt2d.Proj;
            m_MsrmntWPs = Proj.MdtrExec(ProjMdtrActions.GetMeasurementWPs, null, false) as DataTable;
            // Loads WBS data limited to wpGID, in Update mode under this analysis's operation id.
            DataSet dsWBS = Proj.Services.LoadData(m_OperationId, null, new DataItem[] { DataItem.WBS }, null, new object[] { 
                                              new WBSLoadParams()
                                                { WPId = wpGID} }, ObjectUseMode.Update,
                                                null);
            GetWBSList(dsWBS.Tables[DataItem.WBS.ToString()], msrmnt2d.TblMeasurementWPs);
            GetMeasurementsList(wpGID, msrmnt2d.TblMsrmnt, msrmnt2d.TblMeasurementWPs);
            GetInstancesList(msrmnt2d.TblMeasurementInstances, msrmnt2d.TblMsrmnt);
            PrepareFormulae(wpGID, msrmnt2d.TblMeasurementWPs, false, msrmnt2d);
            // Composite measurements skip figure extraction, so FiguresList keeps its initial
            // null.
            if (msrmnt2d.MSRMNTType != (int)Msrmnt2dType.Composite)
                GetFigures(createImages, null);
        }

        /// <summary>
        /// Loads a drawing sheet once per drawing id. Undo is disabled and the action stack is
        /// frozen during the load, then both are restored in reverse order. The DWG handlers are
        /// attached only for the SheetFromDB call.
        /// </summary>
        private vdDocument GetDoc(Guid DocGID)
        {
            if (m_Docs == null)
                m_Docs = new Dictionary<Guid, vdDocument>();

            vdDocument doc = null;
            if (!m_Docs.TryGetValue(DocGID, out doc))
            {
                VectorDraw.Professional.Components.vdDocumentComponent docComponent = 
                    new VectorDraw.Professional.Components.vdDocumentComponent();
                doc = docComponent.Document;
                doc.UndoHistory.PushEnable(false);
                doc.ClearAll();
                doc.FreezeActionsStack.Push(true);
                try
                {
                    doc.OnIsValidOpenFormat += new VectorDraw.Professional.vdObjects.vdDocument.IsValidOpenFormatEventHandler(doc_OnIsValidOpenFormat);
                    doc.OnLoadUnknownFileName += new VectorDraw.Professional.vdObjects.vdDocument.LoadUnknownFileName(doc_OnLoadUnknownFileName);
                    Proj.ProjectDrawingsManagement.SheetFromDB(doc, DocGID.ToString(), true, true);
                }
                finally
                {
                    doc.OnIsValidOpenFormat -= new VectorDraw.Professional.vdObjects.vdDocument.IsValidOpenFormatEventHandler(doc_OnIsValidOpenFormat);
                    doc.OnLoadUnknownFileName -= new VectorDraw.Professional.vdObjects.vdDocument.LoadUnknownFileName(doc_OnLoadUnknownFileName);
                }
                doc.EnsureDefaults();
                doc.FreezeActionsStack.Pop();
                doc.UndoHistory.PopEnable();
                // The document is cached before layer styling, and the styled document is what
                // later calls get back.
                m_Docs.Add(DocGID, doc);
                // Layer 0 is unfrozen and made active before the loop below turns every entity
                // gray.
                doc.Layers[0].SetFrozen(false, false, false);
                doc.ActiveLayer = doc.Layers[0];
                foreach (vdLayer item in doc.Layers)
                {
                    item.AllEntitiesToGray(System.Drawing.Color.Gray, System.Drawing.Color.LightGray, true);
                    // Freezes layers tagged with a measurement GID and special layers other than
                    // ExplodeFigs.
                    if (((item.MeasurementGID() != "")
                            || (item.LayerIsSpecial() && (!item.LayerIs(SpecialLayers.ExplodeFigs)))))
                        item.SetFrozen(true, false, false);
                }
            }
            return doc;
        }
        /// <summary>
        /// Opens a .dwg file only when the license includes DWG support, with undo and actions
        /// suspended as in GetDoc. In every other case success stays false.
        /// </summary>
        private void doc_OnLoadUnknownFileName(object sender, string fileName, out bool success)
        {
            vdDocument doc = (sender as vdDocument);
            success = false;
            if (fileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) &&
                Licensing.LicenseController.FeatureSupported(Licensing.LicenseController.dwg))
            {
                doc.UndoHistory.PushEnable(false);
                doc.FreezeActionsStack.Push(true);
                success = doc.OpenDwg(fileName);
                doc.FreezeActionsStack.Pop();
                doc.UndoHistory.PopEnable();
            }
        }
        /// <summary>
        /// Accepts only extensions ending in ".dwg", with any letter case.
        /// </summary>
        private void doc_OnIsValidOpenFormat(object sender, string extension, ref bool success)
        {
            success = extension.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loaded from Proj.Services on first use and reused after that.
        /// </summary>
        private TemplateParams TemplateSetupParams
        {
            get
            {
                if (m_TemplateSetupParams == null)
                    m_TemplateSetupParams = TemplateParams.GetParams(Proj.Services);
                return m_TemplateSetupParams;
            }
        }
        TemplateParams m_TemplateSetupParams = null;
        /// <summary>
        /// Non-null only while cbGetFigures runs, so DoGetFigures reports progress and checks for
        /// cancel only in the image-creating path.
        /// </summary>
        ilWaitFrm m_WaitFrm = null;
        private System.Guid m_OperationId = System.Guid.Empty;

        /// <summary>
        /// Replaces each whole-token occurrence of a variable name, matched without regard to case,
        /// with the variable's value. Each non-result variable is recorded once in prms as
        /// "Name=Value", and AlreadyAdded stays set on the item afterwards. For example, with L=2.5
        /// the formula "L*WL+L" becomes "2.5*WL+2.5", the L inside WL is skipped, and prms becomes
        /// "L=2.5".
        /// </summary>
        public static void ReplaceVariables(List<MsrmntFuncVar> instanceVariables, ref string formula, ref string prms)
        {
            foreach (var item in instanceVariables)
            {
                int startingPos = 0;
                while (true)
                {
                    int index = formula.IndexOf(item.Name, startingPos, StringComparison.InvariantCultureIgnoreCase);
                    if (index == -1)
                        break;
                    bool doReplaceIt = true;
                    int lastPos = index + item.Name.Length;
                    // A match touching a letter or digit on either side belongs to a longer name
                    // and is left unchanged.
                    if (((index > 0) && Char.IsLetterOrDigit(formula, index - 1)) || ((lastPos < formula.Length) && Char.IsLetterOrDigit(formula, lastPos)))
                        doReplaceIt = false;
                    if (doReplaceIt)
                    {
                        formula = formula.Remove(index, item.Name.Length);
                        string valForReplace = item.Value.ToString();
                        if (index == 0)
                            formula = valForReplace + formula;
                        else
                            formula = formula.Insert(index, valForReplace);
                        // Searching resumes after the inserted value, so a value that contains the
                        // name cannot be matched again.
                        startingPos = index + valForReplace.Length;
                        if ((!item.IsResult) && (!item.AlreadyAdded))
                        {
                            string varPrm = string.Format("{0}={1}", item.Name, item.Value);
                            prms = ((prms == "") ? varPrm : prms + ";" + varPrm);
                            item.AlreadyAdded = true;
                        }
                    }
                    else
                        startingPos = index + item.Name.Length;
                }
            }
        }

        /// <summary>
        /// Returns false only when the form's DialogResult is Cancel. With no form it always
        /// returns true.
        /// </summary>
        private bool ShowWaitMsg(ilWaitFrm waitFrm, string msg)
        {
            if (waitFrm != null)
            {
                if (waitFrm.DialogResult == System.Windows.Forms.DialogResult.Cancel)
                    return false;
                waitFrm.Msg = msg;
            }
            return true;
        }

        /// <summary>
        /// Walks the same measurements, instances and figures as DoGetFigures to get the progress
        /// total. Only types numerically above Count are included, and a figure counts when CalcFig
        /// accepts the instance number. The GetDoc calls here also fill the document cache before
        /// extraction.
        /// </summary>
        private int CountTotalFigures()
        {
            int totFigures = 0;
            foreach (var msrmnt in MeasurementsList)
            {
                if (msrmnt.MsrmntType > (int)Msrmnt2dType.Count)
                {
                    vdDocument msrmntDoc = GetDoc(msrmnt.DrngGID);
                    vdLayer msrmntLayer = msrmntDoc.GetLayerOnXProp("MSRMNTGID", msrmnt.Id.ToString());
                    if (msrmntLayer != null)
                    {
                        var figs = msrmntLayer.GetReferenceObjects();
                        foreach (var instance in m_InstancesList)
                        {
                            if (instance.ParentId == msrmnt.Id)
                            {
                                foreach (VectorDraw.Professional.vdPrimaries.vdFigure fig in figs)
                                {
                                    if (fig.CalcFig(instance.InstanceNo)) totFigures++;
                                }
                            }
                        }
                    }
                }
            }
            return totFigures;
        }
        /// <summary>
        /// Builds a MeasurementFigure for each figure and instance pair that CalcFig accepts, using
        /// one Msrmnt2dFigsAnalysis per measurement configured with the sheet's decimals and the
        /// triangle setting.
        /// </summary>
        private void DoGetFigures(int totFigures, bool createImages, vdDocument msrmntDoc)
        {
            int figNo = 0;
            foreach (var msrmnt in MeasurementsList)
            {
                if (msrmnt.MsrmntType > (int)Msrmnt2dType.Count)
                {
                    // When a document is passed in, it is used for every measurement; otherwise
                    // each measurement's own drawing is loaded.
                    vdDocument msrmntDoc1 = (msrmntDoc == null) ? GetDoc(msrmnt.DrngGID) : msrmntDoc;
                    vdLayer msrmntLayer = msrmntDoc1.GetLayerOnXProp("MSRMNTGID", msrmnt.Id.ToString());
                    if (msrmntLayer != null)
                    {
                        var figs = msrmntLayer.GetReferenceObjects();
                        var instances = (from i in InstancesList where i.ParentId == msrmnt.Id orderby i.InstanceNo select i).ToList<MeasurementsAnalysisRow>();

                        Msrmnt2dFigsAnalysis msrmntFigsAnalysis = new Msrmnt2dFigsAnalysis(Proj, TemplateSetupParams, msrmntDoc1.DrawingPropsOfSheet(Proj).DecimalsNo, msrmnt.MsrmntAnalysisInTriangles, createImages);
                        foreach (var instance in instances)
                        {
                            foreach (VectorDraw.Professional.vdPrimaries.vdFigure fig in figs)
                            {
                                if (fig.CalcFig(instance.InstanceNo))
                                {
                                    figNo++;
                                    var figure = new MeasurementFigure();
                                    figure.MsrmntId = msrmnt.Id;
                                    figure.InstanceNo = instance.InstanceNo;
                                    figure.Handle = fig.HandleId;
                                    figure.DecimalsNo = msrmntDoc1.DrawingPropsOfSheet(Proj).DecimalsNo;
                                    // Any sign other than 1 marks the figure as negative.
                                    figure.IsNegative = (instance.InstanceSign != 1);
                                    figure.FigAnalysis = msrmntFigsAnalysis.GetFigureAnalysis(fig);
                                    // A figure with no analysis is not added, but figNo has
                                    // already counted it, so progress still tracks the total.
                                    if (figure.FigAnalysis != null)
                                        m_MeasurementFiguresList.Add(figure);
                                    // On cancel the method returns at once and leaves the figures
                                    // gathered so far in the list.
                                    if (m_WaitFrm != null)
                                        if (!ShowWaitMsg(m_WaitFrm, string.Format(ILStandardLIB.ilStandardLIB.RsrcMngr.GetStrRsrc("CreatingImages"), figNo, totFigures)))
                                            return;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Callback run by the wait form. The cancel button is hidden during counting and shown
        /// again for the extraction pass, and m_WaitFrm is cleared even if either pass throws. It
        /// always returns 0.
        /// </summary>
        private int cbGetFigures(ilWaitFrm Sender, ref object cbData)
        {
            try
            {
                m_WaitFrm = Sender;
                int totalFigs = 0;
                ShowWaitMsg(Sender, ILStandardLIB.ilStandardLIB.RsrcMngr.rsrcGetMessage("PleaseWait"));
                Sender.ButtonCancel.Visible = false;
                totalFigs = CountTotalFigures();
                Sender.ButtonCancel.Visible = true;
                DoGetFigures(totalFigs, true, null);
            }
            finally
            {
                m_WaitFrm = null;
            }
            return 0;
        }
        /// <summary>
        /// Resets the figure list on each call. With images, extraction runs through the wait form;
        /// without them it runs directly, and the -1 total is never shown because m_WaitFrm is
        /// null.
        /// </summary>
        private void GetFigures(bool createImages, vdDocument msrmntDoc)
        {
            m_MeasurementFiguresList = new List<MeasurementFigure>();
            object data = null;
            if (createImages)
                ilWaitFrm.ShowProgress(cbGetFigures, ref data, null);
            else
                DoGetFigures(-1, false, msrmntDoc);
        }
    }
}
