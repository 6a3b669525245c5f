using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using bririzoLib;
using bririzoLib.bririzoServices;
using bririzoMediatorLib;
using HostServices;
using ILStandardLIB;
using ILVSLib.Notifications;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoMsrmntsBase
{
   /// <summary>Recalculation of a project's measurements, sheet by sheet, then the ones without a drawing.</summary>
   public abstract class MsrmntsCalculation
   {
      protected Guid m_OperationId;
      protected IProjectDomainExt m_Proj;
      protected CalcMsrmntsPrms m_Prms;

      protected MsrmntsCalculation(Guid operationId, IProjectDomainExt proj, CalcMsrmntsPrms prms)
      {
         m_OperationId = operationId;
         m_Proj = proj;
         m_Prms = prms;
      }

      /// <summary>Loads every sheet for batch work (operation mode File) and calculates it; returns how many measurements were calculated.</summary>
      public int Execute()
      {
         int count = 0;
         DataTable sheets = m_Proj.Services.LoadData(m_OperationId, null, new[] { DataItem.Drawings }, null,
            new object[] { new DrawingsLoadParams() { SkipTreeEx = true, FieldsToLoad = "DRNGGID" } }).Tables[0];
         foreach (DataRow dr in sheets.Rows)
         {
            vdDocument doc = new vdDocument();
            if (m_Proj.ProjectDrawingsManagement.SheetFromDB(doc, dr["DRNGGID"].ToString(), true, false))
               count += CalcSheet((Guid)dr["DRNGGID"], doc);
         }
         return count + DoNonDrawingCalc();
      }

      /// <summary>Calculates the measurements of a sheet; returns how many.</summary>
      protected abstract int CalcSheet(Guid sheetId, vdDocument doc);

      /// <summary>Calculates the measurements without a drawing; returns how many.</summary>
      protected abstract int DoNonDrawingCalc();
   }

   /// <summary>Outcome of asking for a sheet to edit.</summary>
   public enum SheetOpRes
   {
      OperationOk,
      SheetNotFound,
      /// <summary>Another operation holds the sheet.</summary>
      SheetLocked
   }

   public class SheetOperationRes
   {
      public Guid SheetId { get; set; }
      public SheetOpRes SheetOpRes { get; set; }
      /// <summary>The sheet, when it may be edited.</summary>
      public vdDocument Document { get; set; }

      public string GetSheetOpResMsg()
      {
         switch (SheetOpRes)
         {
            case SheetOpRes.SheetNotFound: return string.Format("Sheet {0} not found", SheetId);
            case SheetOpRes.SheetLocked: return string.Format("Sheet {0} is being edited by another operation", SheetId);
         }
         return string.Empty;
      }
   }

   /// <summary>
   /// Sheets edited together by one operation: loaded and held (no other SheetsOperations gets them) until
   /// UnlockSheets; PrepareSheets puts the changed ones into a Drawings table for saving.
   /// </summary>
   public class SheetsOperations
   {
      private static readonly HashSet<Guid> s_Locked = new HashSet<Guid>();
      private readonly IProjectDomainExt m_Proj;
      private readonly Dictionary<Guid, SheetOperationRes> m_Sheets = new Dictionary<Guid, SheetOperationRes>();

      public SheetsOperations(IProjectDomainExt proj)
      {
         m_Proj = proj;
      }

      public void LoadSheets(List<Guid> sheetIds)
      {
         foreach (Guid id in sheetIds)
         {
            if (m_Sheets.ContainsKey(id))
               continue;
            SheetOperationRes res = new SheetOperationRes() { SheetId = id, SheetOpRes = SheetOpRes.SheetLocked };
            if (!s_Locked.Contains(id))
            {
               vdDocument doc = new vdDocument();
               res.SheetOpRes = m_Proj.ProjectDrawingsManagement.SheetFromDB(doc, id.ToString(), false, false) ? SheetOpRes.OperationOk : SheetOpRes.SheetNotFound;
               if (res.SheetOpRes == SheetOpRes.OperationOk)
               {
                  res.Document = doc;
                  s_Locked.Add(id);
               }
            }
            m_Sheets.Add(id, res);
         }
      }

      public SheetOperationRes GetEditableSheet(Guid sheetId)
      {
         LoadSheets(new List<Guid>() { sheetId });
         return m_Sheets[sheetId];
      }

      /// <summary>Adds the drawings of the sheets to tblDrawings (columns DRNGProjGID, DRNGGID, DRNGDoc) as changed rows.</summary>
      public void PrepareSheets(DataTable tblDrawings, List<Guid> sheetIds)
      {
         foreach (Guid id in sheetIds)
         {
            SheetOperationRes res;
            if (!m_Sheets.TryGetValue(id, out res) || (res.Document == null))
               continue;
            DataRow dr = tblDrawings.NewRow();
            dr["DRNGProjGID"] = m_Proj.ProjGID;
            dr["DRNGGID"] = id;
            using (MemoryStream ms = new MemoryStream())
            {
               res.Document.SaveToMemory(ms);
               dr["DRNGDoc"] = Encoding.UTF8.GetString(ms.ToArray());
            }
            tblDrawings.Rows.Add(dr);
            dr.AcceptChanges();
            dr.SetModified();
         }
      }

      /// <summary>Tells the project views to show the sheets again.</summary>
      public void RefreshSheets()
      {
         NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.RefreshViews, m_Proj.ProjGID,
            new pncRefreshViewsInfo() { Is2d = true }));
      }

      public void UnlockSheets()
      {
         foreach (KeyValuePair<Guid, SheetOperationRes> sheet in m_Sheets)
            if (sheet.Value.Document != null)
               s_Locked.Remove(sheet.Key);
         m_Sheets.Clear();
      }
   }

   /// <summary>Base of the tables drawn on sheets: sizes given in centimetres, placing.</summary>
   public class MsrmntsTable
   {
      public IProjectDomainExt Proj { get; private set; }

      public MsrmntsTable(IProjectDomainExt proj)
      {
         Proj = proj;
      }

      /// <summary>Centimetres in the sheet's drawing unit.</summary>
      public double cmTodu(vdDocument doc, double cm)
      {
         return cm * UnitsLIB.UnitToUnitCoef(BririzoAppServices.Lib.UnitAliases, "cm", doc.DrngUnit(Proj));
      }

      /// <summary>Where a new table goes: 1 m right of the top right corner of the drawing (of the layer's figures only, when layerOnly).</summary>
      public gPoint GetInsPoint(vdDocument doc, vdLayer lr, bool layerOnly)
      {
         Box box = layerOnly ? lr.GetReferenceObjects().GetBoundingBox(true) : doc.Model.Entities.GetBoundingBox(true);
         return box.IsEmpty ? new gPoint() : new gPoint(box.Right + cmTodu(doc, 100), box.Top);
      }
   }
}
