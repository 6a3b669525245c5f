using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using bririzoLib;
using bririzoMediatorLib.ParameterClasses;
using HostServices;
using ILVSLib;
using ILVSLib.Notifications;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoMsrmntsBase
{
   /// <summary>What a measurement reports to the one who created it.</summary>
   public enum MsrmntCallbackType
   {
      /// <summary>Its values were worked out for a save.</summary>
      MeasurementSave
   }

   /// <summary>Values of the MSRMNTLineMode column.</summary>
   public static class LineMode
   {
      /// <summary>The figures are drawn with a width of their own: their left and right lines are measured too.</summary>
      public const int UserDefinedVariable = 1;
   }

   /// <summary>How a measurement is saved.</summary>
   public class MsrmntSaveParams
   {
      /// <summary>Tell the project views (and the WBS tree, when WBS quantities changed) after the save.</summary>
      public bool NotifyAfterSave { get; set; }
      /// <summary>Write the measurement's sheet back to the store too.</summary>
      public bool SaveMeasurementDoc { get; set; }
      /// <summary>Leave the labels of the figures as they are.</summary>
      public bool SkipLabelling { get; set; }
      /// <summary>Drop the instances that no figure uses.</summary>
      public bool ClearInstances { get; set; }
      /// <summary>Keep the measurement's values as they are (no totals from the instances).</summary>
      public bool SkipMeasurementValuesCalculation { get; set; }
      /// <summary>The recorded action the save belongs to.</summary>
      public IAction Action { get; set; }
      /// <summary>False: work the values out only, write nothing.</summary>
      public bool DoSave { get; set; } = true;
      /// <summary>The measurements ExecSave saves, each with its action.</summary>
      public List<MsrmntActionSet> MsrmntActionSets { get; } = new List<MsrmntActionSet>();
   }

   /// <summary>A measurement and the action it is saved with.</summary>
   public class MsrmntActionSet
   {
      public MsrmntBase Msrmnt { get; private set; }
      public IAction Action { get; private set; }

      public MsrmntActionSet(MsrmntBase msrmnt, IAction action)
      {
         Msrmnt = msrmnt;
         Action = action;
      }
   }

   public class MsrmntDuplicateInfo : IMsrmntDuplicateInfo
   {
      public Guid ParentId { get; set; }
      public int ObjPos { get; set; }
      public bool KeepSameId { get; set; }
      public bool KeepSameLayer { get; set; }
      public bool AddLayer { get; set; }
      public vdLayer NewLayer { get; set; }
   }

   /// <summary>A WBS item whose quantity a save changes: the measurement's WP row before and after.</summary>
   public class MsrmntWBSItem
   {
      public Guid OriginalId { get; set; }
      public Guid Id { get; set; }
      public double OriginalValue { get; set; }
      public double Value { get; set; }
      public DataRowState State { get; set; }
   }

   /// <summary>
   /// A measurement: a DataSet (MsrmntDataset) of its row, WPs, instances, instance WPs and figure analysis, in this order,
   /// tables named by DataItem; on a sheet its figures are on its layer (MSRMNTLayer, XProp MSRMNTGID).
   /// The measurement objects are made by the module that owns them (mediator action CreateMeasurementObj).
   /// </summary>
   public abstract class MsrmntBase : IMsrmntBase, IMeasurement
   {
      public delegate void MsrmntCallbackFunc(MsrmntBase msrmnt, MsrmntCallbackType callbackType);

      /// <summary>XProp of a measured figure: the number (MIId) of the instance it belongs to.</summary>
      public const string FigMINoPropName = "FigMINo";

      /// <summary>
      /// The order must match the order of the tables in MsrmntDataset. LoadTables passes one id
      /// per item.
      /// </summary>
      private static readonly DataItem[] MsrmntItems = { DataItem.Measurements, DataItem.MeasurementWPs, DataItem.MeasurementInstances,
         DataItem.MeasurementInstancesWPs, DataItem.MeasurementFigureAnalysis };
      /// <summary>
      /// Static and shared by all measurements. While it is true, Save leaves UpdateAux to its
      /// caller.
      /// </summary>
      private static bool s_InExecSave;

      protected DataSet m_MsrmntDataset;
      protected MsrmntCallbackFunc m_MsrmntCallBack;
      protected MsrmntSaveParams m_MsrmntSaveParams = new MsrmntSaveParams();
      private vdLayer m_Layer;
      private vdDocument m_Document;
      /// <summary>
      /// -1 means not set; DecimalsNo then falls back to the sheet's value.
      /// </summary>
      private int m_DecimalsNo = -1;
      /// <summary>
      /// Set by a save that writes and cleared by UpdateAux, so the cache update, the notifications
      /// and AcceptChanges happen once per save.
      /// </summary>
      private bool m_AuxPending;

      protected MsrmntBase(Guid operationId, IProjectDomainExt proj, MsrmntCallbackFunc msrmntCallBack)
      {
         OperationId = operationId;
         Proj = proj;
         m_MsrmntCallBack = msrmntCallBack;
      }

      #region Properties

      public Guid OperationId { get; private set; }
      public IProjectDomainExt Proj { get; private set; }
      public MeasurementOpMode OperationMode { get; set; }
      public DataSet MsrmntDataset { get { return m_MsrmntDataset; } }
      public List<MsrmntWBSItem> WBSItemsAffected { get; protected set; }

      public abstract MsrmntClassType MsrmntClassType { get; }
      public abstract DataTable TblMsrmnt { get; }
      public abstract DataRow MsrmntRow { get; }
      public abstract double MSRMNTCount { get; set; }
      public abstract double MSRMNTLength { get; set; }
      public abstract double MSRMNTArea { get; set; }
      public abstract double MSRMNTLengthL { get; set; }
      public abstract double MSRMNTAreaL { get; set; }
      public abstract double MSRMNTValueL { get; set; }
      public abstract double MSRMNTLengthR { get; set; }
      public abstract double MSRMNTAreaR { get; set; }
      public abstract double MSRMNTValueR { get; set; }
      public abstract string MeasurementCategDescr { get; }

      /// <summary>The layer of the measurement's figures.</summary>
      public vdLayer MSRMNTLayer
      {
         get { return m_Layer; }
         set
         {
            m_Layer = value;
            // The layer's document is kept, so Document still returns it after the layer is set to
            // null.
            if (value != null)
               m_Document = value.Document;
         }
      }

      /// <summary>The sheet the measurement was loaded with.</summary>
      public vdDocument Document
      {
         get { return (m_Layer != null) ? m_Layer.Document : m_Document; }
      }

      /// <summary>Decimals of the values: the sheet's, unless set.</summary>
      public int DecimalsNo
      {
         // With no value set and no document, 2 is used.
         get { return (m_DecimalsNo >= 0) ? m_DecimalsNo : (Document != null) ? Document.DrawingPropsOfSheet(Proj).DecimalsNo : 2; }
      }

      public void SetDecimalsNo(int decimalsNo)
      {
         m_DecimalsNo = decimalsNo;
      }

      public DataRowState MsrmntRowState
      {
         // Detached when there is no table or the table does not hold exactly one row.
         get { return (TblMsrmnt != null) && (TblMsrmnt.Rows.Count == 1) ? TblMsrmnt.Rows[0].RowState : DataRowState.Detached; }
      }

      /// <summary>The id the store knows the measurement by (the row's original id).</summary>
      public Guid MsrmntIdOriginal
      {
         get
         {
            DataRow dr = MsrmntRow;
            // The original version is used when there is one, so a changed id still gives the
            // stored id.
            return (Guid)dr["MSRMNTGID", dr.HasVersion(DataRowVersion.Original) ? DataRowVersion.Original : DataRowVersion.Current];
         }
      }

      public Guid MSRMNTGID { get { return GuidFld("MSRMNTGID"); } set { MsrmntRow["MSRMNTGID"] = value; } }
      public Guid MSRMNTProjGID { get { return GuidFld("MSRMNTProjGID"); } }
      public Guid MSRMNTDRNGGID { get { return GuidFld("MSRMNTDRNGGID"); } set { MsrmntRow["MSRMNTDRNGGID"] = value; } }
      public Guid MSRMNTMCGID { get { return GuidFld("MSRMNTMCGID"); } set { MsrmntRow["MSRMNTMCGID"] = value; } }
      public int MSRMNTType { get { return ilLIB.o2i(Fld("MSRMNTType")); } set { MsrmntRow["MSRMNTType"] = value; } }
      public double MSRMNTValue { get { return ilLIB.o2d(Fld("MSRMNTValue")); } set { MsrmntRow["MSRMNTValue"] = value; } }
      public string MSRMNTDescr { get { return Fld("MSRMNTDescr").ToString(); } set { MsrmntRow["MSRMNTDescr"] = value; } }
      public string MSRMNTLabel { get { return Fld("MSRMNTLabel").ToString(); } set { MsrmntRow["MSRMNTLabel"] = value; } }
      public string MSRMNTUnit { get { return Fld("MSRMNTUnit").ToString(); } set { MsrmntRow["MSRMNTUnit"] = value; } }
      public int MSRMNTLineMode { get { return ilLIB.o2i(Fld("MSRMNTLineMode")); } }
      public int MSRMNTLinePosition { get { return ilLIB.o2i(Fld("MSRMNTLinePosition")); } }
      public double MSRMNTLineWidth { get { return ilLIB.o2d(Fld("MSRMNTLineWidth")); } }
      public int MSRMNTLineColorTransparency { get { return ilLIB.o2i(Fld("MSRMNTLineColorTransparency")); } }

      /// <summary>The measurement's colour (ARGB); its layer is drawn in it.</summary>
      public int MSRMNTColor
      {
         get { return ilLIB.o2i(Fld("MSRMNTColor")); }
         set
         {
            MsrmntRow["MSRMNTColor"] = value;
            // The layer's colour follows the measurement's colour.
            if (MSRMNTLayer != null)
               MSRMNTLayer.PenColor = new vdColor(System.Drawing.Color.FromArgb(value));
         }
      }

      /// <summary>A column of the row (its original value when the row is deleted).</summary>
      private object Fld(string name)
      {
         DataRow dr = MsrmntRow;
         // A deleted row's current values cannot be read, hence Original. Default is the proposed
         // value during an edit, else the current one.
         return dr[name, (dr.RowState == DataRowState.Deleted) ? DataRowVersion.Original : DataRowVersion.Default];
      }

      private Guid GuidFld(string name)
      {
         // DBNull, or any value that is not a Guid, gives Guid.Empty.
         return Fld(name) as Guid? ?? Guid.Empty;
      }

      #endregion

      #region Overridables

      public abstract IMsrmntBase Duplicate(IMsrmntDuplicateInfo msrmntDuplicateInfo);
      public abstract void InitNewMsrmnt(vdDocument doc, int msrmntType);
      public abstract object Calculate(bool notifyAfterSave, bool saveDoc, bool skipLabelling, bool doSave = true, IAction action = null);
      public abstract void Prepare3dObjects(vdLayer lr, List<vdPolyline> tempPolylines);

      /// <summary>Brings the project's cached data (tree, measurement list, WBS quantities) up to date after a save.</summary>
      public virtual void UpdateDBdata()
      {
      }

      /// <summary>The tables (';' separated) an action does not record: values worked out again at every save.</summary>
      protected virtual string GetTables2Ignore()
      {
         return string.Empty;
      }

      /// <summary>Fills WBSItemsAffected with the WBS items the save changes.</summary>
      protected virtual void GetWBSItemsAffected()
      {
         WBSItemsAffected = new List<MsrmntWBSItem>();
      }

      /// <summary>Works out the child rows (WPs …) of the measurement for a save.</summary>
      protected virtual void UpdateMeasurementChildren()
      {
      }

      /// <summary>Works out the measurement's values for a save; false stops the save.</summary>
      protected virtual bool BeforeSave()
      {
         return true;
      }

      /// <summary>Labels the measurement's figures.</summary>
      protected virtual void SetMsrmntLabels(MsrmntBase msrmntBase, bool isModify, int msrmntCntr, ref int figCntr)
      {
      }

      protected void DoCallBack(MsrmntCallbackType callbackType)
      {
         if (m_MsrmntCallBack != null)
            m_MsrmntCallBack(this, callbackType);
      }

      #endregion

      #region Load, add, duplicate, delete

      /// <summary>A new, empty measurement object of the kind (made by the module that owns the kind).</summary>
      private static MsrmntBase NewMeasurement(Guid operationId, IProjectDomainExt proj, MsrmntClassType classType, MsrmntCallbackFunc callBack)
      {
         MsrmntBase msrmnt = proj.MdtrExec(ProjMdtrActions.CreateMeasurementObj,
            new MsrmntCreatePrms() { OperationId = operationId, Proj = proj, MsrmntCallBack = callBack }) as MsrmntBase;
         // The mediator may make a measurement of another kind; a kind that does not match gives
         // null.
         return ((msrmnt != null) && (msrmnt.MsrmntClassType == classType)) ? msrmnt : null;
      }

      /// <summary>The measurement's tables from the store (empty ones for an id not stored).</summary>
      private static DataSet LoadTables(Guid operationId, IProjectDomainExt proj, Guid msrmntId)
      {
         return proj.Services.LoadData(operationId, null, MsrmntItems, MsrmntItems.Select(i => msrmntId.ToString()).ToArray(), null, ObjectUseMode.Update);
      }

      /// <summary>
      /// Loads a measurement: its rows from the store, or from ds when given (tables as MsrmntDataset holds them).
      /// With doc, its layer there is the measurement's. Null when there is no such measurement.
      /// </summary>
      public static MsrmntBase LoadMeasurement(Guid operationId, IProjectDomainExt proj, Guid msrmntId, MsrmntClassType classType, vdDocument doc,
         MsrmntCallbackFunc msrmntCallBack = null, DataSet ds = null)
      {
         MsrmntBase msrmnt = NewMeasurement(operationId, proj, classType, msrmntCallBack);
         if (msrmnt == null)
            return null;
         msrmnt.m_MsrmntDataset = ds ?? LoadTables(operationId, proj, msrmntId);
         // Only tables loaded from the store are checked; a given ds may hold no row.
         if ((ds == null) && (msrmnt.TblMsrmnt.Rows.Count != 1))
            return null;
         // The MSRMNTLayer setter below replaces this with the layer's document when a layer is
         // found.
         msrmnt.m_Document = doc;
         if (doc != null)
            msrmnt.MSRMNTLayer = doc.GetLayerOnXProp("MSRMNTGID", msrmntId.ToString());
         // Multilines are updated only for a measurement with a layer and exactly one row.
         if ((msrmnt.MSRMNTLayer != null) && (msrmnt.TblMsrmnt.Rows.Count == 1))
            AlcMultiline.UpdateMsrmnt(msrmnt);
         return msrmnt;
      }

      /// <summary>The measurement of a measurement layer.</summary>
      public static MsrmntBase GetMeasurement(IProjectDomainExt proj, vdLayer lr, Guid operationId)
      {
         if (!lr.IsMeasurementLayer())
            return null;
         // LoadMeasurement looks the layer up by XProp. Setting lr afterwards makes the given
         // layer the measurement's, whatever the lookup found.
         MsrmntBase msrmnt = LoadMeasurement(operationId, proj, new Guid(lr.MeasurementGID()), MsrmntClassType.Msrmnt2d, lr.Document);
         if (msrmnt != null)
            msrmnt.MSRMNTLayer = lr;
         return msrmnt;
      }

      /// <summary>
      /// A new measurement under parentId on the sheet sheetId, labelled label, with a first instance of jobType; with doc
      /// it gets a new layer there (layerName, or a free name). Not saved.
      /// </summary>
      public static MsrmntBase AddMeasurement(Guid operationId, IProjectDomainExt proj, Guid parentId, Guid sheetId, MsrmntClassType classType,
         string label, MsrmntCallbackFunc msrmntCallBack, vdDocument doc, int jobType, string layerName)
      {
         MsrmntBase msrmnt = NewMeasurement(operationId, proj, classType, msrmntCallBack);
         if (msrmnt == null)
            return null;
         Guid id = Guid.NewGuid();
         msrmnt.m_MsrmntDataset = LoadTables(operationId, proj, id);
         DataRow dr = msrmnt.TblMsrmnt.NewRow();
         // The measurement's id and its object id are the same new id.
         dr["MSRMNTGID"] = dr["ObjGID"] = id;
         dr["MSRMNTProjGID"] = proj.ProjGID;
         dr["ObjParentGID"] = parentId;
         // The new measurement comes after the last item under parentId.
         dr["ObjPos"] = proj.Services.ProjectsHostServices.GetMaxBranchPos(parentId) + 1;
         dr["MSRMNTDRNGGID"] = sheetId;
         dr["MSRMNTLabel"] = label ?? string.Empty;
         msrmnt.TblMsrmnt.Rows.Add(dr);

         DataTable tblInstances = msrmnt.MsrmntDataset.Tables[DataItem.MeasurementInstances.ToString()];
         DataRow drInstance = tblInstances.NewRow();
         drInstance["MIMeasurementGID"] = id;
         drInstance["MIProjGID"] = proj.ProjGID;
         // The first instance is numbered 1 (MIId, to which FigMINo of figures refers) and counts
         // with a plus sign.
         drInstance[MsrmntInstncFields.MIId.ToString()] = 1;
         drInstance[MsrmntInstncFields.MIJobType.ToString()] = jobType;
         drInstance[MsrmntInstncFields.MISign.ToString()] = (int)IncrementSign.isPlus;
         tblInstances.Rows.Add(drInstance);

         msrmnt.m_Document = doc;
         if (doc != null)
         {
            // The description takes the layer's actual name, which is layerName or a free name.
            vdLayer lr = doc.Layers.Add(string.IsNullOrEmpty(layerName) ? doc.GetLayerName(null) : layerName);
            lr.SetXProp("MSRMNTGID", id.ToString());
            msrmnt.MSRMNTLayer = lr;
            msrmnt.MSRMNTDescr = lr.Name;
            drInstance[MsrmntInstncFields.MIDescr.ToString()] = lr.Name;
         }
         return msrmnt;
      }

      /// <summary>Makes the rows of a copied table new rows of the measurement newId (fieldName: its measurement column).</summary>
      protected void DuplicateTable(DataTable dt, string fieldName, Guid newId)
      {
         // AcceptChanges on a deleted row removes it, so deleted rows are left out of the copy.
         // Select returns an array, so removing rows here is allowed. This comes first because a
         // deleted row's columns cannot be written in the loop below.
         foreach (DataRow dr in dt.Select(null, null, DataViewRowState.Deleted))
            dr.AcceptChanges();
         foreach (DataRow dr in dt.Rows)
         {
            // Rows already Added stay so. The others are made Unchanged first, because SetAdded is
            // only allowed on Unchanged rows; the save then inserts them.
            if (dr.RowState != DataRowState.Added)
            {
               dr.AcceptChanges();
               dr.SetAdded();
            }
            // Writing to an Added row keeps it Added.
            dr[fieldName] = newId;
         }
      }

      /// <summary>Erases the measurement's figures and layer and marks its row deleted (written by the next save).</summary>
      public void PrepareDelete()
      {
         if (MSRMNTLayer != null)
         {
            foreach (vdFigure fig in MSRMNTLayer.GetReferenceObjects())
               fig.Deleted = true;
            MSRMNTLayer.Deleted = true;
         }
         // Delete is not allowed on a row already deleted or detached.
         if ((MsrmntRowState != DataRowState.Deleted) && (MsrmntRowState != DataRowState.Detached))
            MsrmntRow.Delete();
      }

      /// <summary>Deletes the measurement; doSave: saves it now, with action.</summary>
      public void Delete(bool doSave, IAction action)
      {
         PrepareDelete();
         if (doSave)
            Save(new MsrmntSaveParams() { Action = action });
      }

      #endregion

      #region Save

      /// <summary>
      /// Works the measurement's values and children out (BeforeSave, UpdateMeasurementChildren), labels its figures unless
      /// SkipLabelling and, unless DoSave is false, writes its rows to the store (and its sheet with SaveMeasurementDoc), then
      /// updates the project's cached data and tells the views (UpdateAux). Inside ExecSave the update waits for UpdateAux.
      /// </summary>
      public void Save(MsrmntSaveParams prms)
      {
         // Null gives the defaults: DoSave is on and notifications are off. The parameters are
         // kept because UpdateAux reads NotifyAfterSave later.
         m_MsrmntSaveParams = prms ?? new MsrmntSaveParams();
         if (!BeforeSave())
            return;
         UpdateMeasurementChildren();
         if (!m_MsrmntSaveParams.SkipLabelling && (MSRMNTLayer != null) && (MsrmntRowState != DataRowState.Deleted))
         {
            int figCntr = 0;
            // Labels count as a modification unless the row is new; the counters start at 0.
            SetMsrmntLabels(this, MsrmntRowState != DataRowState.Added, 0, ref figCntr);
         }
         // Without DoSave the values and labels are worked out, but nothing is written and
         // m_AuxPending stays as it was.
         if (!m_MsrmntSaveParams.DoSave)
            return;

         GetWBSItemsAffected();
         MsrmntAction action = m_MsrmntSaveParams.Action as MsrmntAction;
         if (action != null)
         {
            action.Info = this;
            // Taken before SaveData and before AcceptChanges in UpdateAux, so it holds this save's
            // changes only; null when nothing changed.
            action.Data = MsrmntDataset.GetChanges();
            if (action.Data != null)
               foreach (string t in GetTables2Ignore().Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                  action.Data.Tables.Remove(t);
         }
         Proj.Services.SaveData(OperationId, MsrmntDataset, null);
         if (m_MsrmntSaveParams.SaveMeasurementDoc && (Document != null))
            Proj.ProjectDrawingsManagement.DocToDB(MSRMNTDRNGGID, Document);
         // Set before the check, so that UpdateAux called after ExecSave still finds it pending.
         m_AuxPending = true;
         if (!s_InExecSave)
            UpdateAux(Guid.Empty, null);
      }

      /// <summary>
      /// After the measurement was written: updates the project's cached data (UpdateDBdata) and, with NotifyAfterSave,
      /// tells the views. With doc, the sheet (sheetId, or the measurement's) is written back as well.
      /// </summary>
      public void UpdateAux(Guid sheetId, vdDocument doc)
      {
         if (doc != null)
            Proj.ProjectDrawingsManagement.DocToDB((sheetId == Guid.Empty) ? MSRMNTDRNGGID : sheetId, doc);
         // The sheet is written even when nothing is pending. All below runs once per save.
         if (!m_AuxPending)
            return;
         m_AuxPending = false;
         UpdateDBdata();
         if (m_MsrmntSaveParams.NotifyAfterSave && Proj.EnableNotifications)
         {
            // The WBS tree is told only when an item that is not Unchanged changed its value or
            // its id.
            if ((WBSItemsAffected != null) && WBSItemsAffected.Any(w => (w.State != DataRowState.Unchanged) && ((w.Value != w.OriginalValue) || (w.Id != w.OriginalId))))
               NotificationsManager.SendNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.MeasurementsWBSChanged, Proj.ProjGID));
            NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.RefreshViews, Proj.ProjGID,
               new pncRefreshViewsInfo() { Is2d = true }));
         }
         // Accepted last, after the views were told, so the next GetChanges starts from here.
         MsrmntDataset.AcceptChanges();
      }

      /// <summary>
      /// Saves the measurements of prms.MsrmntActionSets (a MsrmntSaveParams), each with its action, and writes their sheets back:
      /// the callback of Services.SaveData, so that all is written at once. UpdateAux of each measurement follows the save.
      /// </summary>
      public static void ExecSave(object prms)
      {
         // prms must be a MsrmntSaveParams; any other type throws.
         MsrmntSaveParams saveParams = (MsrmntSaveParams)prms;
         Dictionary<vdDocument, MsrmntBase> docs = new Dictionary<vdDocument, MsrmntBase>();
         // The finally block clears the flag even when a save throws.
         s_InExecSave = true;
         try
         {
            foreach (MsrmntActionSet set in saveParams.MsrmntActionSets)
            {
               // SaveMeasurementDoc is not passed, so no sheet is written per measurement; each
               // sheet is written once below.
               set.Msrmnt.Save(new MsrmntSaveParams()
               {
                  Action = set.Action,
                  NotifyAfterSave = saveParams.NotifyAfterSave,
                  SkipLabelling = saveParams.SkipLabelling,
                  SkipMeasurementValuesCalculation = saveParams.SkipMeasurementValuesCalculation
               });
               // The first measurement found on a sheet gives the sheet id it is written under.
               if ((set.Msrmnt.Document != null) && !docs.ContainsKey(set.Msrmnt.Document))
                  docs.Add(set.Msrmnt.Document, set.Msrmnt);
            }
            foreach (KeyValuePair<vdDocument, MsrmntBase> doc in docs)
               doc.Value.Proj.ProjectDrawingsManagement.DocToDB(doc.Value.MSRMNTDRNGGID, doc.Key);
         }
         finally
         {
            s_InExecSave = false;
         }
      }

      /// <summary>Numbers the measurements of a sheet 1, 2, … in their order (ObjPos), in the store and in the project's cached data.</summary>
      public static void RenumberSheetMsrmnts(IProjectDomainExt proj, Guid sheetId)
      {
         DataSet ds = proj.Services.LoadData(proj.OperationId, null, new[] { DataItem.Measurements }, null,
            new object[] { new MsrmntsLoadParams() { FieldsToLoad = "MSRMNTGID,ObjPos" } }, ObjectUseMode.Update, string.Format("ObjParentGID = '{0}'", sheetId));
         Dictionary<Guid, int> positions = new Dictionary<Guid, int>();
         foreach (DataRow dr in ds.Tables[0].Select(null, "ObjPos"))
         {
            // Positions run 1, 2, … in ObjPos order; Dictionary.Add throws on a repeated
            // MSRMNTGID.
            positions.Add((Guid)dr["MSRMNTGID"], positions.Count + 1);
            // Only rows whose position changes are modified, so SaveData writes only those.
            if (ilLIB.o2i(dr["ObjPos"]) != positions.Count)
               dr["ObjPos"] = positions.Count;
         }
         proj.Services.SaveData(proj.OperationId, ds, null);

         DataTable tblMsrmnts = proj.MdtrExec(ProjMdtrActions.GetMeasurements2dTable, null) as DataTable;
         if (tblMsrmnts != null)
            foreach (DataRow dr in tblMsrmnts.Rows)
               if ((dr.RowState != DataRowState.Deleted) && positions.ContainsKey(ilLIB.GetGuid(dr["MSRMNTGID"])))
                  dr["ObjPos"] = positions[ilLIB.GetGuid(dr["MSRMNTGID"])];
         IMsrmnts2dTree tree = proj.MdtrExec(ProjMdtrActions.GetMsrmnts2dTree, null) as IMsrmnts2dTree;
         if (tree != null)
            foreach (MsrmntTreeNode node in tree.MsrmntsTreeNodes.OfType<MsrmntTreeNode>())
               if (positions.ContainsKey(node.Id))
                  node.Pos = positions[node.Id];
      }

      #endregion
   }
}
