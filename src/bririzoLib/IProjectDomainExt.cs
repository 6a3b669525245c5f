using System;
using System.Collections.Generic;
using System.Data;
using bririzoDrawings;
using HostServices;

namespace bririzoLib
{
   /// <summary>The mediator actions the module interfaces handle (Msrmnts2dIntfc.IntfcExec).</summary>
   public enum ProjMdtrActions
   {
      CalcMsrmnts,
      GetMeasurementAnalysis,
      GetMeasurementWPs,
      GetMeasurements2dTable,
      GetWBSMeasurementsTree,
      GetMsrmnts2dTree,
      ClearTable,
      UpdateMsrmntDescr,
      DuplicateMsrmnts,
      CreateMeasurementObj,
      GetMsrmntHyperlink,
      StoreMsrmntHyperlink,
      ViewProject2D
   }

   /// <summary>An open project: its store, mediator, drawings and the main window showing it.</summary>
   public interface IProjectDomainExt
   {
      Guid OperationId { get; }
      Guid ProjGID { get; }
      Services Services { get; }
      /// <summary>The store's categories (MCGID, MCDescr), WBS and project data row: read only.</summary>
      DataTable Categories { get; }
      DataTable WBS { get; }
      DataTable ProjectData { get; }
      /// <summary>The project's values of the library measurement parameters, tokens "MPNo=value;".</summary>
      string ProjParameters { get; }
      ProjectGroup ProjectGroup { get; }
      bool EnableNotifications { get; set; }
      IProjectUI ProjUI { get; set; }
      ProjectDrawingsManagement ProjectDrawingsManagement { get; }

      /// <summary>Asks the registered module interfaces in turn; the first non-null result wins. readOnly: a DataTable result is handed out as a copy.</summary>
      object MdtrExec(ProjMdtrActions actionId, object prms, bool readOnly = false);

      /// <summary>Replaces oldRows of table (a cached copy) with the rows of newRows.</summary>
      void UpdateTable(DataTable table, DataRow[] oldRows, DataTable newRows);
   }

   /// <summary>The main window of a project.</summary>
   public interface IProjectUI
   {
      object ActiveModule { get; }
   }

   /// <summary>A set of items (measurements) a tree can be loaded for; group 0 means the whole project.</summary>
   public class ProjectGroup
   {
      public int Id { get { return 1; } }
      public List<Guid> Items { get; } = new List<Guid>();

      public void AddItems(IEnumerable<Guid> items, bool clear)
      {
         if (clear)
            Items.Clear();
         foreach (Guid id in items)
            if (!Items.Contains(id))
               Items.Add(id);
      }
   }
}
