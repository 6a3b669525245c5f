/*
 * Creates and removes numbered label block inserts for the figures on measurement layers of a
 * VectorDraw document. A label is a vdInsert carrying measurement extended properties: its type,
 * the layer figure id of its owner, a side number, its value and its label number. A FigType that
 * maps to anything other than nothing is what marks an insert as a label, and the owner keeps the
 * label ids in FigLabelIds. SetDocLabels reloads settings, filters the selection and runs
 * cbSetLabels under a progress window; that walks each unfrozen measurement layer through
 * SetMsrmntLabels and SetFigLabels into a per-shape Update method, which clears old labels and
 * calls AddLabel. ClearDocLabels and ClearLayerLabels delete labels and strip the numbering
 * properties, and both paths save the document back through the project's drawing management.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.Constants;
using bririzoMsrmntsBase;
using bririzoLib;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using ILVSLib;
using ILStandardLIB;

namespace alsaNex
{
    public class MlLabelSheet
    {
        #region Static functions

        #region Multiline labels
        /// <summary>
        /// Reads the FigType extended property as an integer and casts it to FigDtlType. A null
        /// insert gives nothing, and callers pass `fig as vdInsert`, so any figure that is not an
        /// insert also counts as not being a label.
        /// </summary>
        public static HostServices.FigDtlType FigLabelType(vdInsert label)
        {
            if (label == null)
                return HostServices.FigDtlType.nothing;
            int labelType = ilLIB.ToInt(
                 MsrmntXProps.GetMsrmntXPropStr(label, MsrmntXPropsEnum.FigType));
            return (HostServices.FigDtlType)labelType;
        }

        /// <summary>
        /// Finds the figure a label belongs to by looking up its FigLrFigId on the label's layer.
        /// With getLabelSide set, a polyline owner and a FigSide above 0, it returns a new
        /// two-vertex polyline for just that side instead of the owner. A side beyond the
        /// polyline's side count falls back to the whole figure, and a null label gives null.
        /// </summary>
        public static vdFigure GetLabelFigure(vdInsert label, bool getLabelSide)
        {
            if (label == null)
                return null;
            vdFigure fig = null;
            ulong lrFigId = MsrmntXProps.GetMsrmntXPropLong(label, MsrmntXPropsEnum.FigLrFigId);
            // An id of 0 means no owner was recorded, so the result stays null.
            if (lrFigId != 0)
            {
                fig = label.Layer.GetFigByLrFigId(lrFigId);
                vdPolyline plFig = fig as vdPolyline;
                if (getLabelSide && plFig != null)
                {
                    int labelSide=MsrmntXProps.GetMsrmntXPropInt(label, MsrmntXPropsEnum.FigSide);
                    if (labelSide > 0)
                    {
                        vdPolyline sidePl = 
                            new vdPolyline(plFig.Document);

                        // An open polyline with n vertices has n-1 sides, and a closed one has n
                        // because its last side wraps back to vertex 0. For example, 4 vertices
                        // give 3 sides when open and 4 when closed.
                        int linesNo = (plFig.Flag ==
                                VdConstPlineFlag.PlFlagOPEN ?
                                plFig.VertexList.Count - 1 :
                                plFig.VertexList.Count);
                        // FigSide is 1-based, as UpdatePolylineSides numbers it, so any value
                        // above the side count returns the owner unchanged.
                        if (labelSide > linesNo)
                            return fig;
                        int labelSide0=labelSide - 1;
                        // Index of the side's end vertex, which wraps to 0 on the closing side of
                        // a closed polyline. Closed with 4 vertices, side 4 gives start 3 and end
                        // 0; open with 4 vertices, side 3 gives start 2 and end 3.
                        int labelSide2 = 
                            (plFig.Flag == VdConstPlineFlag.PlFlagOPEN ?
                                labelSide0 + 1 :
                                (labelSide0 == linesNo - 1 ?
                                    0 :
                                    labelSide0 + 1));

                        sidePl.VertexList.Add(plFig.VertexList[labelSide0]);
                        gPoint center; 
                        double startAngl, endAngl, radius;
                        // The start vertex's bulge is copied onto the side's first vertex only
                        // when Bulge2Arc reports the segment as an arc, so a curved side keeps its
                        // curve.
                        bool isArc = Globals.Bulge2Arc(plFig.VertexList[labelSide0],
                            plFig.VertexList[labelSide2], out center, out startAngl,
                            out endAngl, out radius);
                        if (isArc)
                            sidePl.VertexList[sidePl.VertexList.Count - 1].Bulge=
                                plFig.VertexList[labelSide0].Bulge;
                        sidePl.VertexList.Add(plFig.VertexList[labelSide2]);
                        MsrmntXProps.SetMsrmntXProp(sidePl, MsrmntXPropsEnum.Aux, 1);
                        return sidePl;
                    }
                }
            }
            return fig;
        }
        #endregion
        #endregion

        #region Variables
        /// <summary>
        /// Label settings drive the numbering, the block names, size, colour and display mode. They
        /// are loaded at construction and reloaded at the start of each SetDocLabels.
        /// </summary>
        MlProperties m_MlProperties = MlProperties.Load();
        bririzoProject.ProjectDomain m_Proj = null;
        /// <summary>
        /// Progress window, set only while cbSetLabels runs; SetMsrmntLabels writes progress only
        /// when it is non-null.
        /// </summary>
        ilWaitFrm m_WaitFrm = null;
        /// <summary>
        /// Total number of figures to label, used as the denominator of the "n/total" progress
        /// text.
        /// </summary>
        int m_FiguresNo = 0;
        /// <summary>
        /// Figure filter used by LabelFigure, where null or empty means every figure is labelled.
        /// It is set only for the duration of SetDocLabels.
        /// </summary>
        vdSelection m_FigureSelection = null; 
        #endregion

        #region Constructors
        public MlLabelSheet(bririzoProject.ProjectDomain proj)
        {
            m_Proj = proj;
        } // end constructor
        #endregion

        #region Preparation
        /// <summary>
        /// Chooses the block name by label type: the area, length and count names come from
        /// settings, and any other type (such as totals) uses "DimensionLabel". The block is reused
        /// when the document already has one by that name; otherwise it is loaded from a .dwg of
        /// that name in Images\Labels beside the executing assembly. Every entity is then set to
        /// the ByBlock pen colour so the insert's own PenColor (LabelColor, set in AddLabel)
        /// decides the colour. This happens on every call.
        /// </summary>
        private vdBlock LabelBlock(vdDocument doc, 
                HostServices.FigDtlType lt)
        {
            string path = System.IO.Path.Combine(ILStandardLIB.ilStandardLIB.ExecutingAssemblyFolder,
                "Images", "Labels") + System.IO.Path.DirectorySeparatorChar;
            string blkName = (
                    lt == HostServices.FigDtlType.area ?
                        m_MlProperties.AreaLabel :
                    lt == HostServices.FigDtlType.length ?
                        m_MlProperties.LengthLabel :
                    lt == HostServices.FigDtlType.count ?
                        m_MlProperties.CountLabel :
                        "DimensionLabel");
            vdBlock blk = doc.Blocks.FindName(blkName);
            if (blk==null)
                blk = doc.Blocks.AddFromFile(path + blkName + ".dwg", true);
            if (blk!=null)
                foreach (vdFigure fig in blk.Entities)
                    fig.PenColor = new vdColor(vdColor.ColorType.ByBlock);
            return blk;
        } // end function LabelBlock

        private void LoadMlProperties()
        {
            m_MlProperties = MlProperties.Load();
        } // end function LoadMlProperties
        #endregion

        #region Operational functions

        /// <summary>
        /// Clears labels on every unfrozen measurement layer. The document is saved under the
        /// drawing GUID of the first layer where labels were actually erased, so when nothing was
        /// erased nothing is saved.
        /// </summary>
        public void ClearDocLabels(VectorDraw.Professional.vdObjects.vdDocument doc)
        {
            Guid msrmntGuid = Guid.Empty;
            foreach (vdLayer lr in doc.Layers)
            {
                if (lr.IsFrozen() || !lr.IsMeasurementLayer())
                    continue;
                // The measurement is looked up only for the first layer that had labels; later
                // layers leave msrmntGuid unchanged.
                if (ClearLayerLabels(lr))
                    if (msrmntGuid == Guid.Empty)
                    {
                        Msrmnt2d msrmnt=MsrmntBase.GetMeasurement(m_Proj, lr, m_Proj.OperationId)
                                        as Msrmnt2d;
                        msrmntGuid = msrmnt.MSRMNTDRNGGID;
                    }
            } // end foreach
            // Runs once, after every layer has marked its labels Deleted.
            doc.ClearEraseItems();
            if (msrmntGuid != Guid.Empty)
                m_Proj.ProjectDrawingsManagement.DocToDB(msrmntGuid, doc);
        } // end function ClearDocLabels

        /// <summary>
        /// Marks every label insert on the layer Deleted and strips the number and label properties
        /// from all other figures, so a later full run starts numbering afresh. Returns true if any
        /// label was deleted. Modify events are frozen by a push that the finally block always
        /// pops, even if an exception is thrown.
        /// </summary>
        public bool ClearLayerLabels(vdLayer lr)
        {
            bool erased = false;
            try
            {
                lr.Document.FreezeModifyEvents.Push(true);
                vdEntities ents = lr.GetReferenceObjects();
                foreach (vdFigure fig in ents)
                {
                    if (FigLabelType(fig as vdInsert)!=HostServices.FigDtlType.nothing)
                    {
                        fig.Deleted = true;
                        erased = true;
                    } // end if
                    else
                    {
                        // Removes the properties that the labelling path writes onto owner
                        // figures: MsrmntCntr and FigLabelStrs in SetFigLabels, and FigLabelIds in
                        // SetFigLabelsHandles.
                        fig.DeleteMsrmntXProp(MsrmntXPropsEnum.FigNo);
                        fig.DeleteMsrmntXProp(MsrmntXPropsEnum.FigLabelIds);
                        fig.DeleteMsrmntXProp(MsrmntXPropsEnum.FigLabelStrs);
                        fig.DeleteMsrmntXProp(MsrmntXPropsEnum.MsrmntCntr);
                    }
                } // end foreach
            } // end try
            finally
            {
                lr.Document.FreezeModifyEvents.Pop();
            } // enf finally
            return erased;
        } // end function ClearLayerLabels

        /// <summary>
        /// Returns true at the first label insert found on the layer, and false for a null layer.
        /// ReplaceFigureLabelIds runs on each figure visited before that test, so figures after the
        /// first label are not visited.
        /// </summary>
        public bool MsrmntHasLabels(vdLayer lr)
        {
            if (lr == null)
                return false;
            vdEntities ents = lr.GetReferenceObjects();
            foreach (vdFigure fig in ents)
                {
                    fig.ReplaceFigureLabelIds();
                    if (FigLabelType(fig as vdInsert) != HostServices.FigDtlType.nothing)
                        return true;
                } // end foreach
            return false;
        } // end function MsrmntHasLabels

        /// <summary>
        /// Counts the non-deleted, non-label figures of the seven supported shape types that pass
        /// the selection filter on unfrozen measurement layers. The count is the denominator of the
        /// progress message.
        /// </summary>
        private int CountFigures(vdDocument doc)
        {
            int figNo = 0;
            foreach (vdLayer lr in doc.Layers)
            {
                if (lr.IsFrozen() || !lr.IsMeasurementLayer())
                    continue;
                vdEntities ents = lr.GetReferenceObjects();
                foreach (vdFigure fig in ents)
                {
                    if (fig.Deleted || FigLabelType(fig as vdInsert) !=
                            HostServices.FigDtlType.nothing)
                        continue;
                    if (LabelFigure(fig) && ((fig is vdPolyline) || (fig is vdInsert) || (fig is vdLine) ||
                            (fig is vdArc) || (fig is vdRect) || (fig is vdCircle) || (fig is vdEllipse)))
                        ++figNo;
                } // end foreach
            } // end foreach
            return figNo;
        } // end function CountFigures

        /// <summary>
        /// Callback run by ilWaitFrm.ShowProgress, with the document passed through cbData; it
        /// always returns 1. figCntr starts at LabelNoStart-1, so the first figure gets
        /// LabelNoStart. With UseMsrmntLabel the count restarts on each layer, because labels carry
        /// the measurement's own prefix; otherwise it runs on across layers. With LabelNoStart 1
        /// and two layers of 3 figures, the shared counter gives 1 to 6, while per-layer counting
        /// gives 1 to 3 twice.
        /// </summary>
        private int cbSetLabels(ilWaitFrm sender, ref object cbData)
        {
            vdDocument doc = cbData as vdDocument;
            m_WaitFrm = sender;
            m_FiguresNo = CountFigures(doc);
            Guid msrmntGuid = Guid.Empty;
            int figCntr = m_MlProperties.LabelNoStart - 1;
            foreach (vdLayer lr in doc.Layers)
            {
                if (lr.IsFrozen() || !lr.IsMeasurementLayer())
                    continue;
                if (m_MlProperties.UseMsrmntLabel)
                    figCntr = m_MlProperties.LabelNoStart - 1;
                Msrmnt2d msrmnt = MsrmntBase.GetMeasurement(m_Proj, lr, m_Proj.OperationId)
                                    as Msrmnt2d;
                // Overwritten on each layer, so the save uses the GUID of the last measurement
                // layer processed.
                msrmntGuid = msrmnt.MSRMNTDRNGGID;
                SetMsrmntLabels(msrmnt,false,false,ref figCntr);
            } // end foreach
            if (msrmntGuid != Guid.Empty)
                m_Proj.ProjectDrawingsManagement.DocToDB(msrmntGuid, doc);
            return 1;
        } // end function cbSetLabels

        /// <summary>
        /// Removes, in place, every selected figure that sits on a frozen or non-measurement layer.
        /// Enumeration restarts after each removal because the collection has changed, and the loop
        /// ends after a pass that removes nothing. A null selection is returned as is.
        /// </summary>
        private vdSelection SetSelection(vdSelection sel)
        {
            if (sel != null)
            {
                bool tryAgain = true;
                while (tryAgain)
                {
                    tryAgain = false;
                    foreach (vdFigure fig in sel)
                        if (fig.Layer.IsFrozen() || !fig.Layer.IsMeasurementLayer())
                        {
                            sel.RemoveItem(fig);
                            tryAgain = true;
                            break;
                        } // end foreach
                } // end while
            } // end if
            return sel;
        } // end function SetSelection

        /// <summary>
        /// Entry point for full labelling (isModify false). The finally block clears the filter and
        /// the progress window, so later ModifySelectionLabels calls run with no filter and no
        /// progress text, and it also clears the document's selection.
        /// </summary>
        public void SetDocLabels(vdDocument doc, vdSelection sel)
        {
            LoadMlProperties();
            try
            {
                m_FigureSelection = SetSelection(sel);
                object cbData = doc;
                ilWaitFrm.ShowProgress(cbSetLabels, ref cbData);
            } // end try
            finally
            {
                m_FigureSelection = null;
                m_WaitFrm = null;
                doc.ClearSelection();
            } // end finally
        }  //end function SetDocLabels

        /// <summary>
        /// With no filter every figure qualifies; otherwise only figures found in the filtered
        /// selection do.
        /// </summary>
        private bool LabelFigure(vdFigure fig)
        {
            if (m_FigureSelection == null || m_FigureSelection.Count == 0)
                return true;
            return m_FigureSelection.FindItem(fig);
        } //end function LabelFigure

        /// <summary>
        /// Gathers the distinct layers of the selected figures that have a measurement GID, then
        /// refreshes their existing labels in modify mode, where each figure keeps its stored
        /// MsrmntCntr number. Because m_FigureSelection is null outside SetDocLabels, every
        /// labelled figure on those layers is refreshed, not only the selected ones.
        /// </summary>
        public void ModifySelectionLabels(vdSelection sel)
        {
            List<vdLayer> msrmntLayers = new List<vdLayer>();
            foreach (vdFigure fig in sel)
            {
                vdLayer lr = fig.Layer;
                if (!string.IsNullOrEmpty(lr.MeasurementGID()) &&
                        msrmntLayers.IndexOf(lr) == -1)
                    msrmntLayers.Add(lr);
            }
            // Passed only because SetMsrmntLabels needs it; in modify mode SetFigLabels neither
            // reads nor advances it.
            int figCntr = 0;
            foreach (vdLayer lr in msrmntLayers)
            {
                Msrmnt2d msrmnt = MsrmntBase.GetMeasurement(m_Proj, lr, m_Proj.OperationId) as Msrmnt2d;
                SetMsrmntLabels(msrmnt, true,false,ref figCntr);
            }
        } // end function ModifySelectionLabels

        /// <summary>
        /// Labels every figure on the measurement's layer, advancing figCntr for new numbering. In
        /// modify mode without buildLabels, a layer that has no labels is skipped entirely;
        /// buildLabels lets such a layer through. Progress text is updated only when a figure was
        /// labelled and a wait form is active.
        /// </summary>
        public void SetMsrmntLabels(MsrmntBase msrmntBase, bool isModify,
                bool buildLabels,ref int figCntr)
        {
            Msrmnt2d msrmnt = msrmntBase as Msrmnt2d;
            vdLayer lr = msrmnt.MSRMNTLayer;
            if (lr==null)
                return;
            if (isModify && !MsrmntHasLabels(msrmnt.MSRMNTLayer) &&
                    !buildLabels)
                return;
            try
            {
                string waitmsg = ILStandardLIB.ilStandardLIB.RsrcMngr.
                        rsrcGetMessage("PleaseWait");
                lr.Document.FreezeModifyEvents.Push(true);

                vdEntities ents = lr.GetReferenceObjects();
                foreach (vdFigure fig in ents)
                    if (SetFigLabels(msrmnt, fig, isModify, buildLabels,ref figCntr) &&
                            m_WaitFrm!=null)
                        m_WaitFrm.Msg = waitmsg + 
                                string.Format("  {0}/{1}", figCntr, m_FiguresNo);
            } // end try
            finally
            {
                // Pops through msrmnt.MSRMNTLayer, the same layer as lr, matching the push in the
                // try block.
                msrmnt.MSRMNTLayer.Document.FreezeModifyEvents.Pop();
            }
        } // end function SetMsrmntLabels

        /// <summary>
        /// Skips deleted figures, aux figures, figures filtered out by the selection and label
        /// inserts themselves. In pure modify mode it also skips figures that have no labels yet. A
        /// new number is figCntr+1; in modify mode the number stored in MsrmntCntr is reused
        /// instead. For example, figCntr 4 gives figure 5, and the counter becomes 5 once the
        /// figure is labelled.
        /// </summary>
        private bool SetFigLabels(Msrmnt2d msrmnt, vdFigure fig, bool isModify,
                    bool buildLabels, ref int figCntr)
        {
            if (fig.Deleted || AlcMultiline.FigIsAux(fig) || !LabelFigure(fig) ||
                FigLabelType(fig as vdInsert)!=HostServices.FigDtlType.nothing)
                return false;
            if (isModify && !buildLabels)
            {
                var figLabels = fig.GetFigureLabels();
                if (figLabels == null || figLabels.Count == 0)
                    return false;
            }
            int figNo = (!isModify ? figCntr + 1 :
                MsrmntXProps.GetMsrmntXPropInt(fig, MsrmntXPropsEnum.MsrmntCntr));
            bool ok = true;
            if (fig is vdPolyline)
                UpdatePolyline(msrmnt, fig as vdPolyline, isModify, figNo);
            else if (fig is vdInsert)
                UpdateCount(msrmnt, fig as vdInsert, isModify, figNo);
            else if (fig is vdLine)
                UpdateLine(msrmnt, fig as vdLine, isModify, figNo);
            else if (fig is vdArc)
                UpdateArc(msrmnt, fig as vdArc, isModify, figNo);
            else if (fig is vdRect)
                UpdateRect(msrmnt, fig as vdRect, isModify, figNo);
            else if (fig is vdCircle)
                UpdateCircle(msrmnt, fig as vdCircle, isModify, figNo);
            else if (fig is vdEllipse)
                UpdateEllipse(msrmnt, fig as vdEllipse, isModify, figNo);
            else
                ok = false;
            
            // The counter and MsrmntCntr change only when the shape type matched, so unsupported
            // figures use up no number. FigLabelStrs receives the figure's label without a side
            // suffix.
            if (ok)
            {
                if (!isModify)
                {
                    figCntr = figNo;
                    MsrmntXProps.SetMsrmntXProp(fig, MsrmntXPropsEnum.MsrmntCntr, figNo);
                }
                MsrmntXProps.SetMsrmntXProp(fig, MsrmntXPropsEnum.FigLabelStrs,
                       GetFigLabel(msrmnt, fig, 
                            figNo));
            } // end if
            return ok;
        } // end function SetFigLabels

        /// <summary>
        /// Open polylines get side length labels only; closed ones get an area label and,
        /// optionally, side labels.
        /// </summary>
        private void UpdatePolyline(Msrmnt2d msrmnt, vdPolyline pl,
                 bool isModify, int figCntr)
        {
            if (pl.Flag==VdConstPlineFlag.PlFlagOPEN)
                UpdatePolylineSides(msrmnt, pl, 
                        HostServices.FigDtlType.length,isModify, figCntr);
            else
                UpdatePolylineArea(msrmnt, pl,isModify, figCntr);
        }

        /// <summary>
        /// A count label sits at the top centre of the insert's bounding box. An empty value is
        /// accepted because AddLabel exempts count labels from the empty-value check.
        /// </summary>
        private void UpdateCount(Msrmnt2d msrmnt, vdInsert ins,
                 bool isModify, int figCntr)
        {
            ins.ClearFigureLabels(HostServices.FigDtlType.count);
            gPoint insertionPoint = new gPoint(ins.BoundingBox.MidPoint.x, ins.BoundingBox.Top);
            AddLabel(ins, msrmnt, isModify,
                HostServices.FigDtlType.count,
                insertionPoint, "", figCntr, 0);
        } // end function UpdateCount

        private void UpdateLine(Msrmnt2d msrmnt, vdLine ln,
                bool isModify, int figCntr)
        {
            // The length is rounded to the measurement's decimals first. A value that formats as
            // "0" makes GetValue return empty, so AddLabel adds no label.
            double valLn = Math.Round(ln.Length(), msrmnt.DecimalsNo);
            Matrix invMatrix = ln.ECSMatrix.GetInvertion();
            gPoint insertionPoint =  null;
            // GetMidPosition fills insertionPoint by reference and returns the angle that is
            // applied later as the label's Rotation.
            double labelAngle = bririzoLibExt.GetMidPosition(
                new Vertex(ln.StartPoint), new Vertex(ln.EndPoint), 
                ref insertionPoint, true, true, invMatrix);
            ln.ClearFigureLabels(HostServices.FigDtlType.length);
            vdInsert lblIns = AddLabel(ln, msrmnt, isModify,
                HostServices.FigDtlType.length, insertionPoint,
                GetValue(msrmnt, ln, HostServices.FigDtlType.length, valLn.ToString()),
                figCntr, 0);
            // Rotation is set after AddLabel because AddLabel always inserts with rotation 0.
            if (lblIns!=null)
            {
                lblIns.Rotation = labelAngle;
                lblIns.UpdateEx();
            }
        } // end function UpdateLine

        private void UpdateArc(Msrmnt2d msrmnt, vdArc arc,
                bool isModify, int figCntr)
        {
            double valLn = Math.Round(arc.Length(),msrmnt.DecimalsNo);
            Matrix invMatrix = arc.ECSMatrix.GetInvertion();
            gPoint insertionPoint = null;
            // The label position and angle come from the first two vertices of the arc's polyline
            // form.
            double labelAngle = bririzoLibExt.GetMidPosition(
                arc.AsPolyline().VertexList[0], arc.AsPolyline().VertexList[1], 
                ref insertionPoint, true, true, invMatrix);
            arc.ClearFigureLabels(HostServices.FigDtlType.length);
            vdInsert lblIns=AddLabel(arc, msrmnt, isModify, 
                HostServices.FigDtlType.length, insertionPoint,
                GetValue(msrmnt, arc, HostServices.FigDtlType.length, valLn.ToString()), 
                figCntr, 0);
            if (lblIns!=null)
            {
                lblIns.Rotation = labelAngle;
                lblIns.UpdateEx();
            }
        } // end function UpdateArc

        /// <summary>
        /// A circle is labelled at its centre, with its rounded radius as the value.
        /// </summary>
        private void UpdateCircle(Msrmnt2d msrmnt, vdCircle circle,
                bool isModify, int figCntr)
        {
            circle.ClearFigureLabels(HostServices.FigDtlType.length);
            AddLabel(circle, msrmnt, isModify,
                HostServices.FigDtlType.length, circle.Center,
                GetValue(msrmnt, circle, HostServices.FigDtlType.length, 
                            Math.Round(circle.Radius, msrmnt.DecimalsNo).ToString()), 
                figCntr, 0);
        } // end function UpdateCircle

        private void UpdateRect(Msrmnt2d msrmnt, vdRect rect,
                bool isModify, int figCntr)
        {
            vdPolyline rectPl = rect.AsPolyline();
            Matrix invMatrix = rectPl.ECSMatrix.GetInvertion();
            gPoint insertionPoint=null;
            rect.ClearFigureLabels(HostServices.FigDtlType.length);
            rect.ClearFigureLabels(HostServices.FigDtlType.totals);
            rect.ClearFigureLabels(HostServices.FigDtlType.area);

            string valArea = rectPl.GetPolylineArea(msrmnt.DecimalsNo, 
                msrmnt.MSRMNTAnalysisInTriangles).ToString();
            AddLabel(rect, msrmnt, isModify,
                HostServices.FigDtlType.area, rectPl.BoundingBox.MidPoint,
                GetValue(msrmnt, rectPl, HostServices.FigDtlType.area, valArea), 
                figCntr, 0);
            // For Area and Volume measurements the side labels appear only when ShowAreaDimensions
            // is set; other measurement types always get them.
            if ((msrmnt.MSRMNTType == (int)HostServices.Msrmnt2dType.Area || msrmnt.MSRMNTType == (int)HostServices.Msrmnt2dType.Volume) &&
                    !m_MlProperties.ShowAreaDimensions)
                return;
            int sideCntr = 0;
            // Labels two adjacent sides, vertices 0 to 1 and 1 to 2, numbered .1 and .2.
            for (int cntr = 0; cntr <=1; cntr++)
            {
                double valSide = Math.Round(rectPl.VertexList[cntr].Distance3D(rectPl.VertexList[cntr + 1])
                    , msrmnt.DecimalsNo);
                double labelAngle=bririzoLibExt.GetMidPosition(rectPl.VertexList[cntr],
                    rectPl.VertexList[cntr + 1], ref insertionPoint,
                    true, true, invMatrix);
                ++sideCntr;
                vdInsert lblIns=AddLabel(rect, msrmnt, isModify,
                    HostServices.FigDtlType.length, insertionPoint,
                    GetValue(msrmnt, rect, HostServices.FigDtlType.length, valSide.ToString()), 
                    figCntr, sideCntr);
                if (lblIns != null)
                {
                    lblIns.Rotation = labelAngle;
                    lblIns.UpdateEx();
                }
            }
        } // end function UpdateRect

        private void UpdateEllipse(Msrmnt2d msrmnt, vdEllipse ellipse,
                bool isModify, int figCntr)
        {
            ellipse.ClearFigureLabels(HostServices.FigDtlType.length);
            // Minor and major lengths are joined with "/". A part that rounds to 0 becomes empty,
            // giving for example "/5.2".
            string valEl = GetValue(msrmnt, ellipse,
                    HostServices.FigDtlType.length, 
                    Math.Round(ellipse.MinorLength, msrmnt.DecimalsNo).ToString()) +
                "/" + GetValue(msrmnt, ellipse, HostServices.FigDtlType.length, 
                    Math.Round(ellipse.MajorLength, msrmnt.DecimalsNo).ToString());
            AddLabel(ellipse, msrmnt, isModify,
                HostServices.FigDtlType.length, ellipse.Center, valEl, 
                figCntr, 0);
        } // end function UpdateEllipse

        private void UpdatePolylineArea(Msrmnt2d msrmnt, vdPolyline pl,
            bool isModify, int figCntr)
        {
            // Old length, totals and area labels are cleared before new ones are added, so
            // repeated runs do not stack labels.
            pl.ClearFigureLabels(HostServices.FigDtlType.length);
            pl.ClearFigureLabels(HostServices.FigDtlType.totals);
            pl.ClearFigureLabels(HostServices.FigDtlType.area);

            string valArea = pl.GetPolylineArea(msrmnt.DecimalsNo,
                msrmnt.MSRMNTAnalysisInTriangles).ToString();
            AddLabel(pl, msrmnt, isModify,
                HostServices.FigDtlType.area, pl.BoundingBox.MidPoint,
                GetValue(msrmnt, pl, HostServices.FigDtlType.area, valArea), 
                figCntr, 0);
            if (m_MlProperties.ShowAreaDimensions)
                UpdatePolylineSides(msrmnt, pl,
                    HostServices.FigDtlType.length, isModify, figCntr);
        } // end function UpdatePolylineArea

        /// <summary>
        /// With LabelsForExtraResults, the first two aux polylines from GetAuxPolylines are
        /// labelled as well. Every label is attached to mainPl, and side numbers run on across all
        /// curves: a main polyline with 4 labelled sides gives .1 to .4, and the next curve's sides
        /// continue from .5.
        /// </summary>
        private void UpdatePolylineSides(Msrmnt2d msrmnt, vdPolyline mainPl, 
                HostServices.FigDtlType lt, bool isModify, int figCntr)
        {
            if (mainPl == null)
                return;
            vdPolyline[] auxPl = (m_MlProperties.LabelsForExtraResults ?
                    AlcMultiline.GetAuxPolylines(msrmnt.MSRMNTLinePosition, mainPl) : 
                    null);
            List<vdPolyline> pl = new List<vdPolyline>();
            pl.Add(mainPl);
            if (auxPl != null)
            {
                pl.Add(auxPl[0]);
                pl.Add(auxPl[1]);
            } // end if
            int sideCntr = 0;
            foreach (vdPolyline plCurve in pl)
            {
                if (plCurve == null)
                    continue;

                Matrix invMatrix = plCurve.ECSMatrix.GetInvertion();
                plCurve.ClearFigureLabels(lt);
                for (int cntr = 0; cntr < plCurve.VertexList.Count;cntr++)
                {
                    Vertex pl0 = plCurve.VertexList[cntr];
                    Vertex pl1 = null;
                    // On the last vertex, an open polyline has no further side; a closed one
                    // labels the closing side back to vertex 0.
                    if (cntr == (plCurve.VertexList.Count - 1))
                    {
                        if (plCurve.Flag == VdConstPlineFlag.PlFlagOPEN)
                            continue;
                        pl1 = plCurve.VertexList[0];
                    } // end if
                    else
                        pl1 = plCurve.VertexList[cntr + 1];
                    double valSide = Math.Round(plCurve.SideLength(pl0, pl1), msrmnt.DecimalsNo);
                    gPoint insertionPoint = null;
                    double labelAngle = bririzoLibExt.GetMidPosition(pl0, pl1, 
                        ref insertionPoint, true, 
                        plCurve.IsClockwise(), invMatrix);
                    // The side number is incremented before AddLabel and rolled back when no label
                    // is created (a zero value), so the visible numbers stay consecutive. Sides of
                    // 3, 0 and 4 give labels .1 and .2.
                    sideCntr++;
                    vdInsert lblIns = AddLabel(mainPl, msrmnt, isModify,
                        lt, insertionPoint,
                        GetValue(msrmnt, plCurve, lt, valSide.ToString()), 
                        figCntr, sideCntr);
                    if (lblIns != null)
                    {
                        lblIns.Rotation = labelAngle;
                        MsrmntXProps.SetMsrmntXProp(lblIns,
                            MsrmntXPropsEnum.FigSide, sideCntr);
                        lblIns.Update();
                    }
                    else
                        --sideCntr;
                } // end foreach vertex
            } // end foreach polyline
        } // end function UpdatePolylineSides

        /// <summary>
        /// An empty value or "0" returns an empty string, which makes AddLabel skip the label. Area
        /// and length values pass through unchanged, and every other type gets an empty string.
        /// </summary>
        private string GetValue(Msrmnt2d msrmnt, vdFigure fig,
            HostServices.FigDtlType lt, string value)
        {
            if (string.IsNullOrEmpty(value) || value.Trim() == "0")
                return string.Empty;
            string dim = "";
            if (lt == HostServices.FigDtlType.area)
                dim = value ?? "";
            else if (lt == HostServices.FigDtlType.length)
                dim = value ?? "";
            return dim;
        } // end function GetValue

        /// <summary>
        /// Label text is the measurement label, or the trimmed prefix from settings, followed by
        /// the figure number. Prefix "P" and number 7 give "P7".
        /// </summary>
        private string GetFigLabel(Msrmnt2d msrmnt, 
            vdFigure fig, int figCntr)
        {
            return (m_MlProperties.UseMsrmntLabel ?
                        msrmnt.MSRMNTLabel :
                        m_MlProperties.LabelNoPrefix.Trim()) + figCntr.ToString();
        } // end function GetFigLabel

        /// <summary>
        /// Adds ".side" when sideCntr is not 0, so figure 7 side 2 gives "P7.2", and side 0 gives
        /// just "P7".
        /// </summary>
        private string GetFigLabel(Msrmnt2d msrmnt, vdFigure fig,
            int figCntr, int sideCntr)
        {
            return GetFigLabel(msrmnt, fig, figCntr) +
                  (sideCntr == 0 ? string.Empty : "." + sideCntr.ToString());
        } // end function GetFigLabel

        /// <summary>
        /// Fills the label's No, Cntr, Value and Description attributes according to its type. For
        /// length, unless quantities are hidden, No becomes "P7.2 : 3.5", or just "3.5" with
        /// HideSideCntr, with the length unit added in the with-unit mode. For area, the value and
        /// unit go into Value and the measurement description into Description. Count keeps the
        /// plain number, and totals get a fixed text.
        /// </summary>
        private void UpdateLabelAttributes(Msrmnt2d msrmnt, vdFigure fig, vdInsert lbl,
                bool isModify, string val, HostServices.FigDtlType lt, 
                int figCntr, int sideCntr)
        {
            if (lbl != null)
            {
                // Value is first set to empty, and only the area case writes it again.
                lbl.AssignAttribute(LabelAttributte.Value.ToString(), string.Empty);
                string figLab= GetFigLabel(msrmnt, fig, figCntr, sideCntr);
                switch (lt)
                {
                    case HostServices.FigDtlType.length:
                        if (m_MlProperties.QuantitiesDisplayMode != (int)QuantityDisplayMode.qdmNoQuantity)
                        {
                            if (!m_MlProperties.HideSideCntr)
                                figLab += " : " + val;
                            else
                                figLab = val ?? "";
                            if (m_MlProperties.QuantitiesDisplayMode == (int)QuantityDisplayMode.qdmQuantityWithUnit)    
                                figLab += ILStandardLIB.UnitsLIB.UnitOfType(
                                    bririzoLib.bririzoServices.BririzoAppServices.Lib.UnitAliases,
                                     msrmnt.MSRMNTUnit,
                                    (int)HostServices.Msrmnt2dType.Length);
                        } // end if
                        break;
                    case HostServices.FigDtlType.area:
                        lbl.AssignAttribute(LabelAttributte.Description.ToString(), 
                            msrmnt.MSRMNTDescr);
                        string lbVal=string.Empty;
                        if (m_MlProperties.QuantitiesDisplayMode != (int)QuantityDisplayMode.qdmNoQuantity)
                        {
                                lbVal = val ?? "";
                                if (m_MlProperties.QuantitiesDisplayMode == (int)QuantityDisplayMode.qdmQuantityWithUnit)    
                                    lbVal += ILStandardLIB.UnitsLIB.UnitOfType(
                                        bririzoLib.bririzoServices.BririzoAppServices.Lib.UnitAliases,
                                         msrmnt.MSRMNTUnit, 
                                        (int)HostServices.Msrmnt2dType.Area);

                        } // end if
                        lbl.AssignAttribute(LabelAttributte.Value.ToString(),lbVal);
                        break;
                    case HostServices.FigDtlType.count:
                        break;
                    case HostServices.FigDtlType.totals:
                        figLab = "NU";
                        break;
                }
                lbl.AssignAttribute(LabelAttributte.No.ToString(), figLab);
                lbl.AssignAttribute(LabelAttributte.Cntr.ToString(), figCntr);
                lbl.Update();
            } //end if (lbl!=null)
        } // end function UpdateLabelAttributes

        /// <summary>
        /// Appends the new label id to the owner's semicolon-separated FigLabelIds list. "12;15"
        /// plus id 20 gives "12;15;20", and an empty list gives "20".
        /// </summary>
        private void SetFigLabelsHandles(vdFigure fig, ulong id)
        {
            string labelId = fig.GetMsrmntXPropStr(MsrmntXPropsEnum.FigLabelIds);
            fig.SetMsrmntXProp(MsrmntXPropsEnum.FigLabelIds,
                (string.IsNullOrEmpty(labelId) ? id.ToString() : 
                          labelId + ";" + id.ToString()));
        } // end function SetFigLabelsHandles

        /// <summary>
        /// Builds one label insert and returns it, or returns null without creating anything when
        /// fig is null or val is empty for a type other than count. mainFig defaults to fig; the
        /// label takes its document, layer and layer figure id. The properties are set, the label
        /// is added to the active layout, its id is recorded on the owner, the attributes are
        /// filled in, and then UpdateEx runs.
        /// </summary>
        private vdInsert AddLabel(vdFigure fig, Msrmnt2d msrmnt, 
                bool isModify, HostServices.FigDtlType lt,
                gPoint insertionPoint, string val, int figCntr, int sideCntr,
                vdFigure mainFig=null)
        {
            if (fig == null ||
                (string.IsNullOrEmpty(val) &&
                    lt != HostServices.FigDtlType.count))
                return null;
            if (mainFig == null)
                mainFig = fig;
            vdInsert lbl = new vdInsert();
            lbl.SetUnRegisterDocument(mainFig.Document);
            lbl.setDocumentDefaults();
            lbl.Block = LabelBlock(mainFig.Document, lt);
            lbl.InsertionPoint = new gPoint(insertionPoint);
            lbl.Xscale = m_MlProperties.LabelSize;
            lbl.Yscale = m_MlProperties.LabelSize;
            lbl.PenColor = new vdColor(m_MlProperties.LabelColor);
            lbl.Zscale = 1;
            lbl.Rotation = 0;
            lbl.Layer = mainFig.Layer;
            // Runs after the block is assigned and before UpdateLabelAttributes assigns No, Cntr,
            // Value and Description by name.
            lbl.CreateDefaultAttributes();
            lbl.SetMsrmntXProp(MsrmntXPropsEnum.FigLrFigId,
                        mainFig.LrFigId());
            lbl.SetMsrmntXProp(MsrmntXPropsEnum.FigType, 
                (int)lt);
            lbl.SetMsrmntXProp(MsrmntXPropsEnum.LabelCntr, figCntr);   
            lbl.SetMsrmntXProp(MsrmntXPropsEnum.FigSide, sideCntr);
            // FigValue stores the numeric form of val produced by ilLIB.Num2Calc.
            lbl.SetMsrmntXProp(MsrmntXPropsEnum.FigValue, ilLIB.Num2Calc(val));
            // LabelNo holds the same text as the label's number, for example "P7.2".
            lbl.SetMsrmntXProp(MsrmntXPropsEnum.LabelNo, GetFigLabel(msrmnt, fig, figCntr, sideCntr));
            mainFig.Document.ActiveLayOut.Entities.AddItem(lbl);
            SetFigLabelsHandles(mainFig, lbl.LrFigId());
            UpdateLabelAttributes(msrmnt, mainFig, lbl, isModify, val, lt, figCntr, sideCntr);

            lbl.UpdateEx();
            return lbl;
        }// end function AddLabel
        #endregion
    } // end class MlLabelSheet
} //end namespace
