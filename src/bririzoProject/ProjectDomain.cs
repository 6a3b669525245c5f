/*
 * Opens or creates a project file and ties its data store, its mediator and its drawings
 * management together. Create writes a new XML file with one project data row and a WBS root row
 * that share one new Guid, and Open builds the domain over an existing file. Building the domain
 * hands the mediator and the domain to a new Msrmnts2dIntfc, then creates the drawings management,
 * then subscribes the mediator's HandleNotification to NotificationsManager. The table properties
 * go back to Services on each read, and ProjGID and ProjParameters read the first ProjectData row.
 */
using System;
using System.Data;
using System.IO;
using bririzoDrawings;
using bririzoLib;
using bririzoMediatorLib;
using HostServices;
using ILVSLib.Notifications;

namespace bririzoProject
{
   /// <summary>An open project file: its store, its mediator (the module interfaces register with Mediator), its sheets.</summary>
   public class ProjectDomain : IProjectDomainExt
   {
      private ProjectDomain(string fileName)
      {
         Services = new Services(fileName);
         Mediator = new MediatorBase();
         new alsaNex.Msrmnts2dIntfc(Mediator, this);
         ProjectDrawingsManagement = new ProjectDrawingsManagement(this);
         NotificationsManager.Register(Mediator.HandleNotification);
      }

      /// <summary>Writes a new, empty project file: the project data row and the WBS root (WPGID = ProjGID).</summary>
      public static void Create(string fileName)
      {
         DataSet ds = Services.NewStore();
         // One Guid is both ProjGID and the root's WPGID, so the WBS root is the project itself.
         Guid id = Guid.NewGuid();
         // For "Bridge.xml", "Bridge" becomes both descriptions.
         string descr = Path.GetFileNameWithoutExtension(fileName);
         DataRow dr = ds.Tables[DataItem.ProjectData.ToString()].NewRow();
         dr["ProjGID"] = id;
         dr["ProjDescr"] = descr;
         dr.Table.Rows.Add(dr);
         dr = ds.Tables[DataItem.WBS.ToString()].NewRow();
         dr["WPGID"] = id;
         dr["WPDescr"] = descr;
         dr.Table.Rows.Add(dr);
         ds.WriteXml(fileName);
      }

      public static ProjectDomain Open(string fileName)
      {
         return new ProjectDomain(fileName);
      }

      public Guid OperationId { get; } = Guid.NewGuid();
      /// <summary>
      /// Throws when ProjectData has no rows.
      /// </summary>
      public Guid ProjGID { get { return (Guid)ProjectData.Rows[0]["ProjGID"]; } }
      public Services Services { get; private set; }
      public MediatorBase Mediator { get; private set; }
      public DataTable Categories { get { return Services.Table(DataItem.Categories); } }
      public DataTable WBS { get { return Services.Table(DataItem.WBS); } }
      public DataTable ProjectData { get { return Services.Table(DataItem.ProjectData); } }
      public string ProjParameters { get { return ProjectData.Rows[0]["ProjParameters"].ToString(); } }
      public ProjectGroup ProjectGroup { get; } = new ProjectGroup();
      public bool EnableNotifications { get; set; } = true;
      public IProjectUI ProjUI { get; set; }
      public ProjectDrawingsManagement ProjectDrawingsManagement { get; private set; }

      public object MdtrExec(ProjMdtrActions actionId, object prms, bool readOnly = false)
      {
         object res = Mediator.IntfcExec(actionId, prms);
         // With readOnly set, a DataTable result is handed out as a copy, so the caller's edits
         // don't reach the table the mediator returned; other results pass through unchanged.
         return (readOnly && (res is DataTable)) ? (res as DataTable).Copy() : res;
      }

      public void UpdateTable(DataTable table, DataRow[] oldRows, DataTable newRows)
      {
         foreach (DataRow dr in oldRows)
            table.Rows.Remove(dr);
         foreach (DataRow src in newRows.Rows)
         {
            // A deleted row's current values can't be read, so it is skipped.
            if (src.RowState == DataRowState.Deleted)
               continue;
            DataRow dr = table.NewRow();
            foreach (DataColumn c in table.Columns)
               if ((c.Expression == "") && newRows.Columns.Contains(c.ColumnName))
                  dr[c] = src[c.ColumnName];
            table.Rows.Add(dr);
            // Each row is marked Unchanged, so the table doesn't see it as a pending addition.
            dr.AcceptChanges();
         }
      }
   }
}
