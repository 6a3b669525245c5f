/*
 * Runs the move and copy operations that take a measurement figure, or one of its sides, to
 * another 2D measurement on the same sheet. DoAction checks the source figure and lets the user
 * choose a compatible destination or a new one. It then builds the concrete action from
 * FigureActionType, executes it, saves, and opens the destination for editing. Subclass Execute
 * methods prepare Fig2Move, using SourceFigToPolyline and SplitPolyline for side actions, then
 * call ToNewMsrmnt or ToExistingMsrmnt; both end in MoveFigure. All state passes through one
 * FigureActionInfo, filled in step by step, and DoSave expects SourceMsrmnt, DestinationMsrmnt and
 * DestinationMsrmntAction to be set by then. Failures send a figure-action-failed notification and
 * rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ILVSLib;
using HostServices;
using bririzoLib;
using bririzoMsrmntsBase;

using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdFigures;
using System.Data;
using Constants = VectorDraw.Professional.Constants;
using Notifications = ILVSLib.Notifications;


namespace alsaNex
{
    #region FigureAction

    ///	Class:	FigureAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// The action of figure's operation.
    /// </summary>
    /// ***********************************************************************************************
    public class FigureAction: DocAction
    {
        #region Fields

        /// <summary>
        /// This object is shared by reference with DoAction's caller, and every step reads earlier
        /// results from it and writes its own results back.
        /// </summary>
        protected FigureActionInfo m_FigureActionInfo;

        #endregion


        #region Static Methods

        ///	Procedure: DoAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Performs the action.
        /// </summary>
        /// <param name="proj">The project.</param>
        /// <param name="figureActionInfo">The figure action's information.</param>
        /// ***********************************************************************************************
        public static bool DoAction(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
        {
            // Only figures on a measurement layer can be moved or copied; any other figure returns
            // false before any dialog is shown.
            if(figureActionInfo.SourceFig == null || !bririzoLibExt.IsMeasurementLayer(figureActionInfo.SourceFig.Layer))
                return false;

            // A cancelled destination dialog ends the operation with false.
            if(!SelectDestinationMsrmnt(proj, figureActionInfo))
                return false;

            FigureAction action = null;

            Type actionsListType = null;

            switch (figureActionInfo.ActionType)
            {
                // Side moves are allowed only for rectangles and for open polylines with more than
                // two vertices. Closed polylines, and open polylines with a single segment, get a
                // message and leave action null, so the method returns false. A figure without
                // sides also leaves action null, without a message.
                case FigureActionType.fatMoveFigureSide:
                    if (vdFigureExt.HasSides(figureActionInfo.SourceFig))
                    {
                        bool isRect = figureActionInfo.SourceFig is vdRect;
                        bool isOpenPolyline = figureActionInfo.SourceFig is vdPolyline && (figureActionInfo.SourceFig as vdPolyline).Flag == Constants.VdConstPlineFlag.PlFlagOPEN;

                        if (isOpenPolyline | isRect)
                        {
                            // For example, an open polyline with two vertices has one side, so
                            // splitting off that side would leave nothing behind.
                            if (isOpenPolyline && !((figureActionInfo.SourceFig as vdPolyline).VertexList.Count > 2))
                                ilLIB.MsgBoxRsrc("CannotSplitOneSide");
                            else
                                action = new MoveFigureSideAction(proj, figureActionInfo);
                        }
                        else
                            ilLIB.MsgBoxRsrc("CannotSplitClosedPolyline");
                    }

                    actionsListType = typeof(MoveFigureActionsList);
                    break;
                case FigureActionType.fatMoveFigure:
                    action = new MoveFigureAction(proj, figureActionInfo);
                    actionsListType = typeof(MoveFigureActionsList);
                    break;
                case FigureActionType.fatCopyFigureSide:
                    action = new CopyFigureSideAction(proj, figureActionInfo);
                    actionsListType = typeof(CopyFigureActionsList);
                    break;
                case FigureActionType.fatCopyFigure:
                    action = new CopyFigureAction(proj, figureActionInfo);
                    actionsListType = typeof(CopyFigureActionsList);
                    break;
            }

            if (action != null)
            {
                try
                {
                    // The actions list is created before Execute because DoSave attaches it to the
                    // source and destination action records. It is added to its parent list only
                    // after a successful run.
                    figureActionInfo.Actions = ActionsList.CreateActionList(actionsListType, figureActionInfo.DocCtrl.m_ActionsList);

                    if (action.Execute())
                    {
                        action.DoSave(proj, figureActionInfo);

                        (proj.ProjUI.ActiveModule as IProjectModuleMsrmnts2dUI).CurDocCtrl.DrngOperations.EditMeasurement(
                            string.Format("MeasurementGid={0};InstanceNo={1}",
                                figureActionInfo.DestinationMsrmnt.MSRMNTGID.ToString(),
                                figureActionInfo.DestinationMsrmnt.MsrmntMaxInstncNo),
                            figureActionInfo.Actions);

                        // This runs only when Execute succeeded, after the save and after the
                        // destination's newest instance was opened for editing.
                        figureActionInfo.Actions.ParentActionsList.Add(figureActionInfo.Actions);
                    }
                }

                catch
                {
                    // Any failure during execute, save or edit reports the failure for the active
                    // sheet. The exception is then rethrown to the caller.
                    SheetNotificationMessage ntfMsg = new SheetNotificationMessage()
                    {
                        Code = DrawingNotificationCode.drfFigureActionFailed,
                        ProjId = proj.ProjGID,
                        SheetSpec = new SheetSpecNtfMsg() { SheetDoc = (proj.ProjUI.ActiveModule as IProjectModuleMsrmnts2dUI).CurDoc },
                        Data = null
                    };

                    Notifications.NotificationsManager.SendNotification(ntfMsg);
                    
                    throw;
                }
            }

            return action != null;
        }


        /// <summary>
        /// The dialog is offered only the measurement ids that GetCompatibleMsrmnts returns. A
        /// result of Guid.Empty means the user chose to create a new measurement.
        /// </summary>
        private static bool SelectDestinationMsrmnt(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
        {
            List<Guid> compatibleMsrmnts = GetCompatibleMsrmnts(proj, figureActionInfo);
            Guid destinationMsrmntId = Guid.Empty;

            if(!SelectMsrmntFrm.SelectMsrmnt(proj, compatibleMsrmnts, ref destinationMsrmntId))
                return false;

            figureActionInfo.DestinationMsrmntId = destinationMsrmntId;
            figureActionInfo.DestinationMsrmntIsNew = destinationMsrmntId == Guid.Empty;

            return true;
        }


        /// <summary>
        /// Finds the source measurement's row from the figure's layer, records its sheet, and
        /// decides whether the destination must match the source's type. It then lists the other
        /// measurements on that sheet that pass the resulting filter.
        /// </summary>
        private static List<Guid> GetCompatibleMsrmnts(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
        {
            Guid currentMsrmntId = new Guid(vdLayerExt.MeasurementGID(figureActionInfo.SourceFig.Layer));

            DataTable tblMsrmnts = proj.MdtrExec(ProjMdtrActions.GetMeasurements2dTable, null, false /*readOnly*/) as DataTable;
            // msrmnts[0] is read below without a check, so the source measurement must have a row
            // in this table.
            DataRow[] msrmnts = tblMsrmnts.Select(string.Format("MSRMNTGID = '{0}'", currentMsrmntId));

            figureActionInfo.SheetId = ilLIB.GetGuid(msrmnts[0]["MSRMNTDRNGGID"]);

            // The destination counts as compatible when the source is an open polyline, or when
            // the whole figure is moved or copied. Side actions on rectangles and closed polylines
            // are not compatible: the split piece is an open line, so only Length measurements are
            // offered.
            figureActionInfo.DestinationMsrmntCompatibleWithSource = (((figureActionInfo.SourceFig is vdPolyline) && ((figureActionInfo.SourceFig as vdPolyline).Flag == Constants.VdConstPlineFlag.PlFlagOPEN)) || (figureActionInfo.ActionType == FigureActionType.fatCopyFigure)) || (figureActionInfo.ActionType == FigureActionType.fatMoveFigure);

            string sql = "";

            if (figureActionInfo.DestinationMsrmntCompatibleWithSource)
            {
                Guid customMsrmntId = ilLIB.GetGuid(msrmnts[0]["MSRMNTCustomMeasurementGID"]);

                // Without a custom measurement, destinations must have the same type and no custom
                // id; with one, they must share that custom id, whatever their type.
                sql = customMsrmntId == Guid.Empty
                    ? string.Format("(MSRMNTType = {0}) and (MSRMNTCustomMeasurementGID = '{1}')",
                                    ilLIB.ToInt(msrmnts[0]["MSRMNTType"]),
                                    Guid.Empty)
                    : string.Format("(MSRMNTCustomMeasurementGID = '{0}')",
                                    customMsrmntId);
            }

            else
            {
                sql = string.Format("(MSRMNTType = {0})", (int)Msrmnt2dType.Length);
            }

            List<Guid> compatibleMsrmnts = new List<Guid>();

            if (!string.IsNullOrEmpty(sql))
                msrmnts = tblMsrmnts.Select(string.Format("{0} and (MSRMNTDRNGGID = '{1}')", sql, figureActionInfo.SheetId));

            foreach (DataRow row in msrmnts)
            {
                Guid msrmntId = ilLIB.GetGuid(row["MSRMNTGID"]);

                // The source measurement itself is never offered, so a figure cannot be moved or
                // copied into its own measurement.
                if (msrmntId != currentMsrmntId)
                    compatibleMsrmnts.Add(msrmntId);
            }

            return compatibleMsrmnts;
        }

        #endregion


        #region Properties & Indexers

        /// <summary>
        /// This is null in the base class; each concrete action overrides it with the action record
        /// type that the destination measurement gets.
        /// </summary>
        protected virtual Type FigActionType
        {
            get { return null; }
        }

        #endregion


        #region Constructors

        public FigureAction(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
            : base(proj)
        {
            m_FigureActionInfo = figureActionInfo;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Splits the source polyline into pieces so that the segment containing the point closest
        /// to Pt stands alone. For example, in an open polyline v0-v1-v2-v3 with a click on the
        /// middle segment, the pieces are [v0,v1], [v1,v2] and [v2,v3], and plSelectedId is 1. If
        /// the point is a vertex shared by two segments, each of them becomes its own piece, and
        /// plSelectedId ends at the later one. The method returns null for non-polylines.
        /// </summary>
        protected List<vdPolyline> SplitPolyline(ref int plSelectedId)
        {
            if (!(m_FigureActionInfo.SourceFig is vdPolyline))
                return null;

            vdPolyline plOriginal = m_FigureActionInfo.SourceFig as vdPolyline;

            string figureDataPropName = null;
            bool hasFigureStatusData = true;

            // figureData holds one status string per vertex, indexed like VertexList, and
            // figureDataPropName receives the name of the property it came from.
            string[] figureData = vdPolylineExt.GetFigureData(plOriginal, ref figureDataPropName, ref hasFigureStatusData);

            // Snapping the clicked point onto the polyline lets a click slightly off a segment
            // still select it.
            gPoint ptSplit = plOriginal.getClosestPointTo(m_FigureActionInfo.Pt);
            List<vdPolyline> plList = new List<vdPolyline>();
            List<string> plStatusList = new List<string>();
            
            plSelectedId = -1;
            vdPolyline plCurrent = null;

            // An open polyline with n vertices has n-1 segments. A closed one has n segments, and
            // the last one wraps back to vertex 0 (see nextVertex).
            int count = plOriginal.Flag == Constants.VdConstPlineFlag.PlFlagOPEN 
                      ? plOriginal.VertexList.Count - 1
                      : plOriginal.VertexList.Count;

            for (int i = 0; i < count; i++)
            {
                int nextVertex;

                if (plOriginal.Flag == Constants.VdConstPlineFlag.PlFlagOPEN)
                    nextVertex = i + 1;
                else
                    if (i == count - 1)
                        nextVertex = 0;
                    else
                        nextVertex = i + 1;

                vdCurve fig = plOriginal.GetFigureAtSegmentIndex(i);

                bool isSelected = fig.PointOnCurve(ptSplit, false);

                // A new piece starts at the first segment, at the selected segment, and at the
                // segment right after it, because plCurrent is reset below.
                if (isSelected || plCurrent == null)
                {
                    plCurrent = new vdPolyline(vdDoc);
                    plCurrent.Layer = plOriginal.Layer;
                    plCurrent.LineType = plOriginal.LineType;

                    vdPrimaryExt.CopyXProps(plCurrent, plOriginal, false);
                    plCurrent.VertexList.Add(plOriginal.VertexList[i]);

                    // Each piece gets one status entry, seeded with its start vertex's data.
                    if (figureData != null)
                        plStatusList.Add(figureData[i]);

                    plList.Add(plCurrent);

                    if (isSelected)
                        plSelectedId = plList.Count - 1;
                }


                gPoint center;
                double startAngle, sweepAngle, radius;

                // The start vertex's bulge is copied onto the piece's last vertex only when
                // Bulge2Arc succeeds for this segment's vertex pair.
                bool ok = Globals.Bulge2Arc(plOriginal.VertexList[i], plOriginal.VertexList[nextVertex],
                                      out center, out startAngle, out sweepAngle, out radius);

                if (ok)
                    plCurrent.VertexList[plCurrent.VertexList.Count-1].Bulge = plOriginal.VertexList[i].Bulge;

                // Consecutive segments in one piece share vertices, so each segment adds only its
                // end vertex.
                plCurrent.VertexList.Add(plOriginal.VertexList[nextVertex]);

                // For the index-list property the vertex data accumulates with slashes, e.g.
                // "d0/d1/d2" for a piece spanning v0 to v2. Other properties keep only the start
                // vertex's data.
                if (figureData != null && figureDataPropName == FigureStatus.FigIdxListPropName)
                    plStatusList[plStatusList.Count-1] += "/" + figureData[nextVertex];
                    

                // Clearing plCurrent closes the selected piece, so the next segment opens a new
                // one.
                if (isSelected)
                    plCurrent = null;
            }

            // Each piece gets "name=data" in its figure data property. The value is empty when
            // there was no figure data, or when both the name and the data are empty.
            for (int j = 0; j < plList.Count; j++)
            {
                string status = "";

                if (plStatusList.Count > j && (!string.IsNullOrEmpty(figureDataPropName) || !string.IsNullOrEmpty(plStatusList[j])))
                    status = figureDataPropName + "=" + plStatusList[j];

                vdPrimaryExt.SetXProp(plList[j], FigureStatus.FigDataPropName, status);
            }

            return plList;
        }


        /// <summary>
        /// After a true result SourceFig is a polyline, which SplitPolyline requires. A rectangle
        /// is replaced by an equivalent polyline added to the layout. Any other figure type returns
        /// false.
        /// </summary>
        protected bool SourceFigToPolyline(bool delOriginal)
        {
            if(m_FigureActionInfo.SourceFig is vdPolyline)
                return true;

            if (m_FigureActionInfo.SourceFig is vdRect)
            {
                vdRect srcRect = m_FigureActionInfo.SourceFig as vdRect;

                m_FigureActionInfo.SourceFig = srcRect.AsPolyline();
                vdDoc.ActiveLayOut.Entities.Add(m_FigureActionInfo.SourceFig);

                if(delOriginal)
                {
                    vdFigureExt.Delete(srcRect);
                    vdDoc.ClearEraseItems();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The order matters: the figure moves to the destination layer first, then AddInstance
        /// reads and rewrites its instance number, and the destination is recalculated last.
        /// </summary>
        private void MoveFigure()
        {
            FigToLayer(m_FigureActionInfo.Fig2Move, m_FigureActionInfo.DestinationMsrmnt.MSRMNTLayer);

            AddInstance();

            m_FigureActionInfo.DestinationMsrmnt.Calculate(false, false, true, false, null);
        }


        protected void AddInstance()        
        {   
            // This is the figure's measurement instance number in the source, or 0 when the
            // property is missing.
            int miNo = ilLIB.ToInt(vdPrimaryExt.GetXPropStr(m_FigureActionInfo.Fig2Move, MsrmntBase.FigMINoPropName), 0);
            // The new instance takes the next number after the destination's highest; a maximum of
            // 3 gives instance 4.
            int instanceNo = m_FigureActionInfo.DestinationMsrmnt.MsrmntMaxInstncNo + 1;

            // A figure with a source instance keeps that instance's sign; its job type, data and
            // params are copied only when the destination is compatible. The description gets "_4"
            // for instance 4, and no suffix for instance 1. Figures without a source instance get
            // a task job, plus sign and the plain description.
            if (miNo > 0)
                m_FigureActionInfo.DestinationMsrmnt.NewMeasurementInstance(
                    instanceNo,
                    m_FigureActionInfo.DestinationMsrmntCompatibleWithSource ? m_FigureActionInfo.SourceMsrmnt.MIJobType(miNo) : (int)IncrementJobType.ijtTask,
                    m_FigureActionInfo.SourceMsrmnt.MISign(miNo),
                    m_FigureActionInfo.DestinationMsrmntCompatibleWithSource ? m_FigureActionInfo.SourceMsrmnt.MIData(miNo) : string.Empty,
                    m_FigureActionInfo.DestinationMsrmntCompatibleWithSource ? m_FigureActionInfo.SourceMsrmnt.MIParams(miNo) : string.Empty,
                    m_FigureActionInfo.DestinationMsrmnt.MSRMNTDescr + (instanceNo == 1 ? "" : "_" + instanceNo.ToString()));
            else
                m_FigureActionInfo.DestinationMsrmnt.NewMeasurementInstance(
                    instanceNo,
                    (int)IncrementJobType.ijtTask,
                    (int)IncrementSign.isPlus,
                    string.Empty,
                    string.Empty, 
                    m_FigureActionInfo.DestinationMsrmnt.MSRMNTDescr);

            // Tagging the figure with the new number links it to the instance just created.
            vdPrimaryExt.SetXProp(m_FigureActionInfo.Fig2Move, MsrmntBase.FigMINoPropName, instanceNo); 
        }


        /// <summary>
        /// Creates the destination action record and a new measurement, then moves the figure into
        /// it.
        /// </summary>
        protected void ToNewMsrmnt()
        {
            m_FigureActionInfo.DestinationMsrmntAction = ActionsList.CreateAction(FigActionType, new MsrmntActionParams());

            if (m_FigureActionInfo.DestinationMsrmntCompatibleWithSource)
            {
                // A compatible destination starts as a duplicate of the source with its own layer.
                // Its analysis, instance and instance WP tables and its layer contents are then
                // cleared, so only the moved figure ends up in it.
                m_FigureActionInfo.DestinationMsrmnt = m_FigureActionInfo.SourceMsrmnt.Duplicate
                (
                    new MsrmntDuplicateInfo() { ParentId = m_FigureActionInfo.SourceMsrmnt.MSRMNTDRNGGID, AddLayer = true }
                ) as Msrmnt2d;

                m_FigureActionInfo.DestinationMsrmnt.TblMeasurementFigureAnalysis.Clear();
                m_FigureActionInfo.DestinationMsrmnt.TblMeasurementInstances.Clear();
                m_FigureActionInfo.DestinationMsrmnt.TblMeasurementInstancesWPs.Clear();
                 
                vdLayerExt.Clear(m_FigureActionInfo.DestinationMsrmnt.MSRMNTLayer);
            }
            else
            {
                m_FigureActionInfo.DestinationMsrmnt = MsrmntBase.AddMeasurement(
                    m_Proj.OperationId, 
                    m_Proj, m_FigureActionInfo.SheetId, m_FigureActionInfo.SheetId, 
                    MsrmntClassType.Msrmnt2d,
                    "B003",null,vdDoc, (int)IncrementJobType.ijtTask,
                    vdDocumentExt.GetLayerName(vdDoc, null)) as Msrmnt2d;

                // An incompatible destination becomes a new Length measurement on the source's
                // sheet.
                m_FigureActionInfo.DestinationMsrmnt.InitNewMsrmnt(vdDoc, (int)Msrmnt2dType.Length);                    
                // The line weight is read before MoveFigure puts Fig2Move on the new layer.
                m_FigureActionInfo.DestinationMsrmnt.MSRMNTLayer.LineWeight = m_FigureActionInfo.Fig2Move.Layer.LineWeight;
                // Removing the instance number makes AddInstance use default values for this
                // figure.
                vdPrimaryExt.DeleteXProp(m_FigureActionInfo.Fig2Move, MsrmntBase.FigMINoPropName);
            }


            MoveFigure();
        }


        protected void ToExistingMsrmnt()
        {
            // Loads the measurement the user picked in SelectDestinationMsrmnt.
            m_FigureActionInfo.DestinationMsrmnt = MsrmntBase.LoadMeasurement(m_Proj.OperationId,
                                                                                m_Proj,
                                                                                m_FigureActionInfo.DestinationMsrmntId,
                                                                                MsrmntClassType.Msrmnt2d,
                                                                                vdDoc, null, null) as Msrmnt2d;

            m_FigureActionInfo.DestinationMsrmntAction = ActionsList.CreateAction(FigActionType, new MsrmntActionParams() { Info = m_FigureActionInfo.DestinationMsrmnt });

            MoveFigure();
        }


        /// <summary>
        /// Saves the destination, and the source when it has an action record, in one SaveData
        /// call. Both records share the operation's actions list.
        /// </summary>
        private void DoSave(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
        {
            // Deleted here means a move emptied the source layer and UpdateSourceMsrmnt deleted
            // the measurement. The sheet's measurements are then renumbered after a successful
            // save.
            bool needToRenumberSheet = figureActionInfo.SourceMsrmnt.MsrmntRowState == DataRowState.Deleted;

            MsrmntSaveParams prms = new MsrmntSaveParams();

            if (figureActionInfo.SourceMsrmntAction != null)
            {
                figureActionInfo.SourceMsrmntAction.Actions = figureActionInfo.Actions;
                prms.MsrmntActionSets.Add(new MsrmntActionSet(figureActionInfo.SourceMsrmnt, figureActionInfo.SourceMsrmntAction));
            }

            figureActionInfo.DestinationMsrmntAction.Actions = figureActionInfo.Actions;
            prms.MsrmntActionSets.Add(new MsrmntActionSet(figureActionInfo.DestinationMsrmnt, figureActionInfo.DestinationMsrmntAction));

            try
            {
                proj.Services.SaveData(new HostServices.Services.OnSaveData(MsrmntBase.ExecSave), prms);

                if (needToRenumberSheet)
                    MsrmntBase.RenumberSheetMsrmnts(proj, figureActionInfo.SheetId);
            }
            catch
            {
                SheetNotificationMessage ntfMsg = new SheetNotificationMessage()
                {
                    Code = DrawingNotificationCode.drfFigureActionFailed,
                    ProjId = proj.ProjGID,
                    SheetSpec = new SheetSpecNtfMsg() { SheetDoc = figureActionInfo.SourceMsrmnt.Document },
                    Data = null
                };
                Notifications.NotificationsManager.SendNotification(ntfMsg);
                
                // On failure, the source layer is made visible again, both through a notification
                // and directly on the current document control, before rethrowing.
                ProjectViewNotificationMessage viewNtfMsg = new ProjectViewNotificationMessage(ProjectViewNotificationCode.ProjectViewSetLayerVisibility,
                    proj.ProjGID,
                    string.Format("MSRMNTGID={0};IsVisible=1", figureActionInfo.SourceMsrmnt.MsrmntIdOriginal));
                Notifications.NotificationsManager.SendNotification(viewNtfMsg);

                (proj.ProjUI.ActiveModule as IProjectModuleMsrmnts2dUI).CurDocCtrl.SetLayerVisibility(figureActionInfo.SourceMsrmnt.MsrmntIdOriginal.ToString(), true);

                throw;
            }

            // UpdateAux runs on each saved measurement only after SaveData succeeded.
            foreach (MsrmntActionSet ma in prms.MsrmntActionSets)
                ma.Msrmnt.UpdateAux(Guid.Empty, null);

            // Only measurements that still have at least one row in TblMsrmnt get a show-layer
            // notification.
            foreach (MsrmntActionSet ma in prms.MsrmntActionSets)
                if (ma.Msrmnt.TblMsrmnt.Rows.Count > 0)
                {
                    ProjectViewNotificationMessage viewNtfMsg = new ProjectViewNotificationMessage(ProjectViewNotificationCode.ProjectViewSetLayerVisibility,
                        proj.ProjGID,
                        string.Format("MSRMNTGID={0};IsVisible=1", ma.Msrmnt.MSRMNTGID));

                    Notifications.NotificationsManager.SendNotification(viewNtfMsg);
                }
        }


        #endregion

    }

    #endregion
}
