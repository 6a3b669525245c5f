/*
 * Serves 2D measurement requests for a project through the mediator: IntfcExec maps each
 * ProjMdtrActions value to a calculation, a lookup, an edit or one of four cached data sources.
 * The measurements table, WBS measurements tree, measurement work packages and sheets tree are
 * loaded lazily and reloaded only when the cache is null or reload is true. Refresh forces all
 * four to reload, ClearTable nulls one table so its next request reloads it, and a
 * MeasurementsWBSChanged notification reloads the WBS tree. Loading either tree also sends project
 * view notifications when the project enables them.
 */
using System;
using System.Data;
using bririzoMsrmntsBase;
using bririzoLib;
using bririzoMediatorLib;
using HostServices;
using bririzoMediatorLib.ParameterClasses;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Geometry;
using ILStandardLIB;
using ILVSLib;
using ILVSLib.Notifications;
using VectorDraw.Render;
using System.Windows.Forms;
using VectorDraw.Serialize;
using HostServices.ApplicationSettings;
using VectorDraw.Professional.vdCommandLine;
using VectorDraw.Professional.vdPaletteTools;
using VectorDraw.Professional.vdDatabase;
using VectorDraw.Professional.vdCommands;
using VectorDraw.Professional.vdToolPalette;
using VectorDraw.Professional.Control;
using Activatar;
using Licensing;
using VectorDraw.Professional.vdSheetInfo;
using VectorDraw.Professional.vdActions;
using VectorDraw.Professional.vdFiles;

namespace alsaNex
{
    public class Msrmnts2dIntfc : MsrmntsBaseIntfc
    {
        /// <summary>
        /// Cached data sources; null means the source is not yet loaded or was dropped by
        /// ClearTable.
        /// </summary>
        private IMsrmnts2dTree m_Msrmnts2dTree = null;
        private DataTable m_Msrmnts2d = null;
        private DataTable m_WbsMsrmnts2dTree = null;
        private DataTable m_MeasurementWPs = null;
        /// <summary>
        /// Reloads every cache unconditionally, which can also raise the refresh notifications of
        /// the tree loaders.
        /// </summary>
        protected override void Refresh()
        {
            GetMsrmnts2d(true);
            GetWBSMeasurementsTree(true);
            GetSheetsMeasurementsTree(true);
            GetMeasurementWPs(true);
        }
        /// <summary>
        /// These static helpers fetch the same cached objects through the project's mediator rather
        /// than from an instance; the as casts yield null if the mediator returns another type.
        /// </summary>
        public static DataTable Msrmnts2d(IProjectDomainExt proj)
        {
            return proj.MdtrExec(ProjMdtrActions.GetMeasurements2dTable, null, false) as DataTable; 
        }
        public static IMsrmnts2dTree Msrmnts2dTree(IProjectDomainExt proj)
        {
            return proj.MdtrExec(ProjMdtrActions.GetMsrmnts2dTree, null, false) as IMsrmnts2dTree;
        }
        public static DataTable WBSMeasurementsTree(IProjectDomainExt proj)
        {
            return proj.MdtrExec(ProjMdtrActions.GetWBSMeasurementsTree, null, false) as DataTable;
        }

        /// <summary>
        /// Actions that only modify state (ClearTable, UpdateMsrmntDescr, DuplicateMsrmnts,
        /// StoreMsrmntHyperlink) and any unlisted action return null.
        /// </summary>
        public override object IntfcExec(ProjMdtrActions actionId, object prms)
        {
            switch(actionId)
            {
                case ProjMdtrActions.CalcMsrmnts:
                    Msrmnts2dCalculation c = new Msrmnts2dCalculation(m_Proj.OperationId, m_Proj, prms as CalcMsrmntsPrms);
                    return c.Execute().ToString();

                case ProjMdtrActions.GetMeasurementAnalysis:
                    return GetMeasurementAnalysis(prms as MsrmntAnalysisParams);
                case ProjMdtrActions.GetMeasurementWPs:
                    GetMeasurementWPs(false);
                    return m_MeasurementWPs;
                case ProjMdtrActions.GetMeasurements2dTable:
                    return MsrmntsDt;
                case ProjMdtrActions.GetWBSMeasurementsTree:
                    GetWBSMeasurementsTree(false);
                    return m_WbsMsrmnts2dTree;                   
                case ProjMdtrActions.GetMsrmnts2dTree:
                    return GetMsrmnts2dTree;
               
                case ProjMdtrActions.ClearTable:
                    ClearTable(prms);                                            
                    break;
                case ProjMdtrActions.UpdateMsrmntDescr:
                    UpdateDescr(prms as UpdateMsrmntPrms);
                    break;
                case ProjMdtrActions.DuplicateMsrmnts:
                    Duplicate(prms as PasteMsrmntsPrms);
                    break;
                case ProjMdtrActions.CreateMeasurementObj:
                    MsrmntCreatePrms mp = prms as MsrmntCreatePrms;
                    // The callback is cast with as, so a callback of another type reaches Msrmnt2d
                    // as null.
                    return new Msrmnt2d(mp.OperationId, mp.Proj, mp.MsrmntCallBack as MsrmntBase.MsrmntCallbackFunc);
                case ProjMdtrActions.GetMsrmntHyperlink:                   
                    // prms must be a boxed Guid; unboxing null or another type throws.
                    return GetMsrmntHyperlink((Guid) prms);              
                case ProjMdtrActions.StoreMsrmntHyperlink:
                    StoreMsrmntHyperlink(prms as HyperlinkPrms);
                    break;
                case ProjMdtrActions.ViewProject2D:
                    CreateProjectModulePrms cpmp = prms as CreateProjectModulePrms;
                    return new bririzoProject.ProjectModule(cpmp.Proj, lncModules.UIProject2D) ;
            }
            return null;
        }

        public Msrmnts2dIntfc(bririzoMediatorLib.MediatorBase mediatorBase, IProjectDomainExt proj)
            : base(mediatorBase, proj)
        {
        }

        /// <summary>
        /// Each read calls GetSheetsMeasurementsTree(false), which builds the tree only while it is
        /// null, so repeated reads, as in UpdateDescr, share one instance.
        /// </summary>
        private IMsrmnts2dTree GetMsrmnts2dTree
        {
            get
            { 
                GetSheetsMeasurementsTree(false);                
                return m_Msrmnts2dTree;
            }
        }

        /// <summary>
        /// Overrides the base table accessor so that the 2D measurements table loads on first use.
        /// </summary>
        protected override DataTable MsrmntsDt
        {
            get
            {
                GetMsrmnts2d(false);                
                return m_Msrmnts2d;
            }
        } 

        /// <summary>
        /// Copies the measurement on prms.SourceLayer onto prms.NewLayer under the sheet of
        /// prms.DocCtrl, inside a paste action created from prms.ActionsList. With
        /// ClearMsrmntFigures set, the new layer is emptied and a Msrmnt2d copy is recalculated
        /// before Save, so the save follows the recalculation. UpdateAux runs last, after the save.
        /// </summary>
        private void Duplicate( PasteMsrmntsPrms prms)
        {
            IAction act = ActionsList.CreateAction(typeof(Msrmnt2dPasteAction), new MsrmntActionParams() { ParentActionsList = prms.ActionsList });
            IMsrmntBase m = MsrmntBase.GetMeasurement(m_Proj, prms.SourceLayer, m_Proj.OperationId);
            MsrmntBase newM = m.Duplicate(new MsrmntDuplicateInfo() {ParentId =  new Guid(prms.DocCtrl.SheetGID),  NewLayer = prms.NewLayer}) as MsrmntBase;
            newM.MSRMNTDRNGGID = new Guid(prms.DocCtrl.SheetGID);
            if (prms.ClearMsrmntFigures)
            {
                prms.NewLayer.Clear();
                if (newM is Msrmnt2d) (newM as Msrmnt2d).Calculate(false, false, true, false, null);
            }
            newM.Save(new MsrmntSaveParams() { Action = act});
            newM.UpdateAux(Guid.Empty, null);
        }

        
        private void UpdateDescr(UpdateMsrmntPrms prms)
        {           
            GetMsrmnts2dTree.UpdateDescr(GetMsrmnts2dTree.MsrmntsTreeNodes, prms.MsrmntId, prms.Descr);             
        }

        private void ClearTable(object prms)
        {            
            // prms must be a boxed int holding a DataItem value. Other items are ignored, and the
            // sheets tree is not cleared here.
            DataItem d = (DataItem)(int)prms;
            if (d == DataItem.Measurements)  m_Msrmnts2d = null;
            else if (d == DataItem.MeasurementWPs) m_MeasurementWPs = null;
            else if (d == DataItem.WBSMeasurementsTree) m_WbsMsrmnts2dTree = null;
        }

        IMeasurementsAnalysis GetMeasurementAnalysis(MsrmntAnalysisParams prms)
        {
            // A new analysis object is built on every request; nothing is cached.
            MeasurementsAnalysis ma = new MeasurementsAnalysis(m_Proj.OperationId);
            ma.Build(prms.Msrmnt, prms.WBSItemId, false);
            return ma;
        }
               
        void GetMsrmnts2d(bool reload)
        {
            // The non-short-circuit | still evaluates reload after the null check. Either
            // condition frees the Measurements table in the shared data set and loads it again for
            // this project with default MsrmntsLoadParams.
            if (m_Msrmnts2d == null | reload)
            {
                m_DataSet.FreeTable(DataItem.Measurements); 
                m_Proj.Services.LoadData(m_Proj.OperationId, m_DataSet, new DataItem[] { DataItem.Measurements }, new string[] { m_Proj.ProjGID.ToString() }, new object[] { new MsrmntsLoadParams() }, ObjectUseMode.Normal, null);
                m_Msrmnts2d = m_DataSet.Tables[DataItem.Measurements.ToString()];
            }
        }        
       
        void GetWBSMeasurementsTree(bool reload)
        {
            if (m_WbsMsrmnts2dTree == null | reload)
            {
                m_DataSet.FreeTable(DataItem.WBSMeasurementsTree);
                m_Proj.Services.LoadData(m_Proj.OperationId, m_DataSet, new DataItem[] { DataItem.WBSMeasurementsTree }, new string[] { m_Proj.ProjGID.ToString() }, null, ObjectUseMode.Normal, null);
                m_WbsMsrmnts2dTree = m_DataSet.Tables[DataItem.WBSMeasurementsTree.ToString()];
                // After each load, a computed Cost column and an unfilled Locked column are added.
                // DataTable evaluates Cost as WPPrice times Qnt, so 12.5 and 4 give 50.
                m_WbsMsrmnts2dTree.Columns.Add("Cost", typeof(double));
                m_WbsMsrmnts2dTree.Columns["Cost"].Expression = "WPPrice * Qnt";
                m_WbsMsrmnts2dTree.Columns.Add("Locked", typeof(bool));                    
                if (m_Proj.EnableNotifications)  NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.RefreshPrj, m_Proj.ProjGID, null));
            }
        }
          
        void GetSheetsMeasurementsTree(bool reload)
        {
            if (m_Msrmnts2dTree == null | reload)
            {
                // A fresh tree object replaces the old one on every reload. With notifications
                // enabled, the views refresh as 2D and a sheet selection is announced.
                m_Msrmnts2dTree = new Msrmnts2dTree(m_Proj);
                m_Msrmnts2dTree.Load(0, false);
                if (m_Proj.EnableNotifications)
                {
                    NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.RefreshViews, m_Proj.ProjGID, new pncRefreshViewsInfo() { Is2d = true }));
                    NotificationsManager.SendNotification(new SheetNotificationMessage(DrawingNotificationCode.SelectSheet, m_Proj.ProjGID, null));
                }
            }
        }
        /// <summary>
        /// Follows the same reload rule as the other loaders, with no extra columns and no
        /// notification.
        /// </summary>
        void GetMeasurementWPs(bool reload)
        {
            if (m_MeasurementWPs == null | reload)
            {
                m_DataSet.FreeTable(DataItem.MeasurementWPs);
                m_Proj.Services.LoadData(m_Proj.OperationId, m_DataSet, new DataItem[] { DataItem.MeasurementWPs }, new string[] { m_Proj.ProjGID.ToString() }, null, ObjectUseMode.Normal, null);
                m_MeasurementWPs = m_DataSet.Tables[DataItem.MeasurementWPs.ToString()];                
            }
        }

        /// <summary>
        /// The base handler runs first. Only MeasurementsWBSChanged is handled here, by forcing a
        /// WBS tree reload, and the method reports true for every message.
        /// </summary>
        public override bool HandleNotification(INotificationMessage message)
        {            
            base.HandleNotification(message);
            if (message is ProjectDomainNotificationMessage)
            {
                switch ((message as ProjectDomainNotificationMessage).Code)
                {
                    case ProjectDomainNotificationCode.MeasurementsWBSChanged:
                        GetWBSMeasurementsTree(true);
                        break;
                    default: base.HandleNotification(message); break;
                }
            }
            return true;
        }
    } 
}
