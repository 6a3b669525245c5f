/*
 * Splits one 2D measurement into separate measurements, one for each of its non-deleted figures.
 * Execute loads the source and queues its deletion. It then builds a duplicate for each figure and
 * clears the old drawing. The deletion and all new measurements are saved in one SaveData call,
 * after which the sheet is renumbered. Figures are told apart by extended properties. "FigMINo"
 * marks a measurement figure and holds its instance number. "ParamFig" marks a parameter figure
 * whose value ends in "_" plus an instance number. BuildMsrmnt calls MoveFigure, which calls
 * AddInstance, so each new measurement ends up with one moved figure, a single instance numbered
 * 1, and copies of the matching parameter figures.
 */
namespace alsaNex
{
    using System;
    using System.Linq;
    using HostServices;
    using bririzoLib;
    using bririzoMsrmntsBase;
    using ILStandardLIB;
    using ILVSLib;
    using Notifications = ILVSLib.Notifications;
    using VectorDraw.Professional.vdCollections;
    using VectorDraw.Professional.vdObjects;
    using VectorDraw.Professional.vdPrimaries;

    /// <summary>
    /// Разбиване на измервания - по фигура
    /// </summary>
    public class SplitMsrmntFigures: DocAction
    {
        private Guid m_MsrmntId;
        private bririzoMsrmntsBaseUI.DocCtrl m_DocCtrl;

        public SplitMsrmntFigures(IProjectDomainExt proj, bririzoMsrmntsBaseUI.DocCtrl docCtrl, Guid msrmntId)
            : base(proj)
        {
            m_DocCtrl = docCtrl;
            m_MsrmntId = msrmntId;
        }

        /// <summary>Execute.</summary>
        public override bool Execute()
        {
            // This child actions list collects the delete and new actions. It is attached to the
            // parent list at the end only if it holds any items.
            ActionsList al = ActionsList.CreateActionList(typeof(SplitMsrmntFiguresActionsList), m_DocCtrl.m_ActionsList);
            MsrmntSaveParams saveParams = new MsrmntSaveParams();
            Msrmnt2d sourceMsrmnt = MsrmntBase.LoadMeasurement(m_Proj.OperationId, m_Proj, m_MsrmntId, MsrmntClassType.Msrmnt2d, vdDoc) as Msrmnt2d;
            IAction deleteAction = ActionsList.CreateAction(typeof(MsrmntDeleteAction), new MsrmntActionParams { Info = sourceMsrmnt, ParentActionsList = al });
            // The source's delete set goes into saveParams first, so the deletion is saved
            // together with the new measurements.
            saveParams.MsrmntActionSets.Add(new MsrmntActionSet(sourceMsrmnt, deleteAction));

            Guid sheetId = sourceMsrmnt.MSRMNTDRNGGID; // Данни за източника - измерване и др.
            vdEntities figs = null;
            vdEntities paramFigs = null;
            GetMsrmntFigures(sourceMsrmnt, out figs, out paramFigs);
            // With fewer than two live figures there is nothing to split, so a message is shown
            // and nothing is saved.
            if (figs.Count(f => !f.Deleted) < 2)
            {
                ilLIB.MsgBoxRsrc("CannotSplitSingleFigure", false);
                return false;
            }
            // New measurements take positions after the sheet's current maximum. For example, a
            // maximum of 5 and three live figures gives 6, 7 and 8.
            int objPos = m_Proj.Services.ProjectsHostServices.GetMaxBranchPos(sourceMsrmnt.MSRMNTDRNGGID);
            foreach (vdFigure fig in figs)
            {
                // Deleted figures are skipped before objPos is increased, so they use up no
                // position.
                if (fig.Deleted)
                    continue;
                objPos++;
                Msrmnt2d msrmnt = BuildMsrmnt(sourceMsrmnt, fig, objPos, paramFigs);
                if (msrmnt != null)
                    saveParams.MsrmntActionSets.Add(new MsrmntActionSet(msrmnt,
                            ActionsList.CreateAction(typeof(Msrmnt2dNewAction), new MsrmntActionParams { ParentActionsList = al })
                            ));
            }

            // Изтриване на стар чертеж
            vdDocument oldDoc = sourceMsrmnt.Document;
            // The source drawing is prepared for deletion, and the old document's erase items are
            // cleared, before the save.
            sourceMsrmnt.PrepareDelete();
            oldDoc.ClearEraseItems();

            // Записване
            try
            {
                // All action sets, both the delete and the new measurements, are saved in one
                // call, and the sheet's measurements are renumbered only after it succeeds.
                m_Proj.Services.SaveData(MsrmntBase.ExecSave, saveParams);
                MsrmntBase.RenumberSheetMsrmnts(m_Proj, sheetId);
            }
            catch
            {
                // If the save fails, a figure-action-failed notification is sent for the source's
                // document.
                SheetNotificationMessage msg = new SheetNotificationMessage
                {
                    Code = DrawingNotificationCode.drfFigureActionFailed,
                    ProjId = m_Proj.ProjGID,
                    SheetSpec = new SheetSpecNtfMsg { SheetDoc = sourceMsrmnt.Document },
                    Data = null
                };
                Notifications.NotificationsManager.SendNotification(msg);
                // Makes the source measurement's layer visible again, both through a notification
                // and directly on the active module's document control.
                Notifications.NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.ProjectViewSetLayerVisibility,
                    m_Proj.ProjGID, string.Format("MSRMNTGID={0};IsVisible=1", sourceMsrmnt.MsrmntIdOriginal)));
                (m_Proj.ProjUI.ActiveModule as IProjectModuleMsrmnts2dUI).CurDocCtrl.SetLayerVisibility(sourceMsrmnt.MsrmntIdOriginal.ToString(), true);
                // The original exception is rethrown after the visibility is restored.
                throw;
            }
            // UpdateAux runs for every action set, including the deleted source.
            foreach (MsrmntActionSet msrmnt in saveParams.MsrmntActionSets)
                msrmnt.Msrmnt.UpdateAux(Guid.Empty, null);
            // A layer is made visible only for measurements whose table still has rows.
            foreach (MsrmntActionSet msrmnt in saveParams.MsrmntActionSets)
                if (msrmnt.Msrmnt.TblMsrmnt.Rows.Count > 0)
                    Notifications.NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.ProjectViewSetLayerVisibility,
                        m_Proj.ProjGID, string.Format("MSRMNTGID={0};IsVisible=1", msrmnt.Msrmnt.MSRMNTGID)));
            if (al.Items.Count > 0)
                al.ParentActionsList.Add(al, null, false);

            return true;
        }

        /// <summary>GetMsrmntFigures.</summary>
        private void GetMsrmntFigures(Msrmnt2d sourceMsrmnt, out vdEntities msrmntFigs, out vdEntities paramFigs)
        {
            // Objects are sorted by their extended properties. "FigMINo" takes precedence over
            // "ParamFig", and objects with neither property are ignored.
            vdEntities msrmntObjs = sourceMsrmnt.MSRMNTLayer.GetReferenceObjects();
            msrmntFigs = new vdEntities();
            paramFigs = new vdEntities();
            foreach (vdFigure fig in msrmntObjs)
            {
                if (!string.IsNullOrEmpty(fig.GetXPropStr("FigMINo")))
                    msrmntFigs.Add(fig);
                else if (!string.IsNullOrEmpty(fig.GetXPropStr("ParamFig")))
                    paramFigs.Add(fig);
            }
        }

        /// <summary>BuildMsrmnt.</summary>
        private Msrmnt2d BuildMsrmnt(Msrmnt2d sourceMsrmnt, vdFigure fig, int objPos, vdEntities paramFigs)
        {
            // The duplicate keeps the source's sheet as its parent, gets its own layer, and takes
            // the given position.
            Msrmnt2d msrmnt = sourceMsrmnt.Duplicate(
                new MsrmntDuplicateInfo { ParentId = sourceMsrmnt.MSRMNTDRNGGID, AddLayer = true, ObjPos = objPos }
                ) as Msrmnt2d;
            // The copied instance tables and the layer are cleared, so only the moved figure and
            // its new instance remain.
            msrmnt.TblMeasurementFigureAnalysis.Clear();
            msrmnt.TblMeasurementInstances.Clear();
            msrmnt.TblMeasurementInstancesWPs.Clear();
            msrmnt.MSRMNTLayer.Clear();

            MoveFigure(sourceMsrmnt, msrmnt, fig, paramFigs);
            return msrmnt;
        }

        protected void AddInstance(Msrmnt2d sourceMsrmnt, Msrmnt2d msrmnt, vdFigure fig, vdEntities paramFigs)
        {
            // Reads the figure's old instance number, with 0 as the fallback argument for ToInt.
            int miNo = ilLIB.ToInt(fig.GetXPropStr("FigMINo"), 0); // Стария номер на екземпляр във фигурата
            // Each split measurement has exactly one instance, numbered 1.
            int instanceNo = 1;
            // The new instance copies the old instance's job type, sign, data and parameters.
            msrmnt.NewMeasurementInstance(instanceNo,
                sourceMsrmnt.MIJobType(miNo), sourceMsrmnt.MISign(miNo), sourceMsrmnt.MIData(miNo), sourceMsrmnt.MIParams(miNo), msrmnt.MSRMNTDescr);
            // The figure is renumbered to match the new single instance.
            fig.SetXProp("FigMINo", instanceNo.ToString());
            foreach (vdFigure paramFig in paramFigs)
            {
                string pData = paramFig.GetXPropStr("ParamFig");
                string instanceSuffix = "_" + miNo.ToString();
                // Only parameter figures of the old instance are copied. With miNo 3, a value
                // ending in "_3" matches, but a value ending in "_13" does not.
                if (pData.EndsWith(instanceSuffix, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The parameter figure is cloned rather than moved, so the original stays with
                    // the source measurement.
                    vdFigure paramFigCopy = paramFig.Clone(paramFig.Document) as vdFigure; // Клонираме линията параметър
                    paramFigCopy.setDocumentDefaults();
                    paramFigCopy.Layer = paramFig.Layer;
                    paramFig.Document.ActiveLayOut.Entities.Add(paramFigCopy);
                    // The old "_" plus number suffix is replaced with the new instance number, so
                    // a suffix of "_3" becomes "_1".
                    pData = pData.Remove(pData.Length - instanceSuffix.Length, instanceSuffix.Length);
                    paramFigCopy.SetXProp("ParamFig", pData + "_" + instanceNo.ToString());
                    FigToLayer(paramFigCopy, msrmnt.MSRMNTLayer);
                    paramFigCopy.LineWeight = paramFig.LineWeight;
                }
            }
        }

        /// <summary>MoveFigure.</summary>
        private void MoveFigure(Msrmnt2d sourceMsrmnt, Msrmnt2d msrmnt, vdFigure fig, vdEntities paramFigs)
        {
            // The measurement figure itself is moved, not copied, to the new layer before its
            // instance is created, and the measurement is recalculated afterwards.
            FigToLayer(fig, msrmnt.MSRMNTLayer);
            AddInstance(sourceMsrmnt, msrmnt, fig, paramFigs);
            msrmnt.Calculate(false, false, true, false, null);
        }
    }
}
