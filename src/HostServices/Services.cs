using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ILVSLib.Notifications;

namespace HostServices
{
   /// <summary>
   /// The project store. A project is one XML file holding a DataSet whose schema ships as Resources/Project.xsd
   /// (tables named as DataItem). LoadData hands out copies, SaveData merges the changed rows back by primary key
   /// and writes the file.
   /// </summary>
   public class Services
   {
      /// <summary>A save done by the caller inside SaveData(OnSaveData, prms): one file write, rolled back on an exception.</summary>
      public delegate void OnSaveData(object prms);

      private readonly string m_FileName;
      private readonly DataSet m_Data;
      private int m_SaveDepth;

      internal Services(string fileName)
      {
         m_FileName = fileName;
         m_Data = NewStore();
         // IgnoreSchema reads the file against the shipped schema only, so elements the schema
         // does not know are dropped.
         m_Data.ReadXml(fileName, XmlReadMode.IgnoreSchema);
         // Marks the loaded rows Unchanged. RejectChanges in SaveData relies on this to fall back
         // to the state of the last save rather than lose every row.
         m_Data.AcceptChanges();
         ProjectsHostServices = new ProjectsHostServices(this);
      }

      public ProjectsHostServices ProjectsHostServices { get; private set; }

      internal Guid ProjGID
      {
         // Takes the first ProjectData row, so it throws when that table is empty.
         get { return (Guid)Table(DataItem.ProjectData).Rows[0]["ProjGID"]; }
      }

      /// <summary>An empty store with the shipped schema.</summary>
      internal static DataSet NewStore()
      {
         DataSet ds = new DataSet();
         ds.ReadXmlSchema(Path.Combine(Path.GetDirectoryName(typeof(Services).Assembly.Location), "Resources", "Project.xsd"));
         return ds;
      }

      /// <summary>The store's own table (not a copy): read it, change it only through SaveData.</summary>
      internal DataTable Table(DataItem item)
      {
         return m_Data.Tables[item.ToString()];
      }

      /// <summary>
      /// Loads a copy of each item into ds (a new DataSet when null), as a table named item.ToString(), replacing a
      /// table of that name. keys[i]: null or the project's GID = all rows, otherwise the value of the table's first key
      /// column (the measurement for the measurement tables, the sheet, the WBS item, the category, the setting name).
      /// prms[i]: MsrmntsLoadParams/DrawingsLoadParams (FieldsToLoad, LoadEmpty, SkipTreeEx), WBSLoadParams (WPId), or the
      /// measurement's Guid for MeasurementWBSItems. filter: a DataTable.Select expression on the stored tables' rows.
      /// </summary>
      public DataSet LoadData(Guid operationId, DataSet ds, DataItem[] items, string[] keys, object[] prms, ObjectUseMode useMode = ObjectUseMode.Normal, string filter = null)
      {
         if (ds == null)
            ds = new DataSet();
         for (int i = 0; i < items.Length; i++)
         {
            // keys and prms may be shorter than items or null; missing entries count as null.
            DataTable t = Load(items[i], (keys != null && i < keys.Length) ? keys[i] : null, (prms != null && i < prms.Length) ? prms[i] : null, filter);
            // Tables.Add throws on a duplicate name, so an older table of the same item is taken
            // out first.
            ds.FreeTable(items[i]);
            ds.Tables.Add(t);
         }
         return ds;
      }

      private DataTable Load(DataItem item, string key, object prm, string filter)
      {
         if ((item == DataItem.WBSMeasurementsTree) || (item == DataItem.MeasurementWBSItems))
            return WBSMeasurementsTree(item, prm is Guid ? (Guid)prm : Guid.Empty);

         DataTable src = Table(item);
         List<string> where = new List<string>();
         // An empty key or the project's GID (compared case-insensitively) loads all rows. A quote
         // in the key is doubled for the Select expression.
         if (!string.IsNullOrEmpty(key) && !string.Equals(key, ProjGID.ToString(), StringComparison.OrdinalIgnoreCase))
            where.Add(string.Format("{0} = '{1}'", src.PrimaryKey[0].ColumnName, key.Replace("'", "''")));
         if ((prm is DrawingsLoadParams) && ((DrawingsLoadParams)prm).SkipTreeEx)
            where.Add(string.Format("ObjType <> '{0}'", CommonInfo.GetObjectTypeDesc(PageTreeNodeType.PageFolder)));
         if ((prm is WBSLoadParams) && (((WBSLoadParams)prm).WPId != Guid.Empty))
            where.Add(string.Format("WPGID = '{0}'", ((WBSLoadParams)prm).WPId));
         if (!string.IsNullOrEmpty(filter))
            where.Add("(" + filter + ")");

         LoadParams lp = prm as LoadParams;
         DataTable t = src.Clone();
         // LoadEmpty gives the schema with no rows. Rows come sorted by ObjPos when the table has
         // that column.
         if ((lp == null) || !lp.LoadEmpty)
            foreach (DataRow dr in src.Select(string.Join(" AND ", where), src.Columns.Contains("ObjPos") ? "ObjPos" : ""))
               t.ImportRow(dr);
         if ((lp != null) && !string.IsNullOrEmpty(lp.FieldsToLoad))
         {
            // ToTable turns every row into an Added row. AcceptChanges makes them Unchanged again,
            // so saving an untouched copy writes nothing.
            t = new DataView(t).ToTable(t.TableName, false, lp.FieldsToLoad.Split(',').Select(s => s.Trim()).ToArray());
            t.AcceptChanges();
         }
         return t;
      }

      /// <summary>The WBS items (MSRMNTGID empty, Qnt = their measurements' sum) and below each one its measurements (a new WPGID each, ObjParentGID = the item, WPDescr = the measurement's description).</summary>
      private DataTable WBSMeasurementsTree(DataItem item, Guid msrmntId)
      {
         DataTable t = new DataTable(item.ToString());
         foreach (string c in new[] { "WPGID", "ObjParentGID", "MSRMNTGID" })
            t.Columns.Add(c, typeof(Guid));
         foreach (string c in new[] { "WPDescr", "WPUnit", "MSRMNTLabel" })
            t.Columns.Add(c, typeof(string));
         t.Columns.Add("WPPrice", typeof(double));
         t.Columns.Add("Qnt", typeof(double));
         t.Columns.Add("MSRMNTColor", typeof(int));

         DataTable wbs = Table(DataItem.WBS);
         DataTable msrmnts = Table(DataItem.Measurements);
         Dictionary<Guid, double> qnts = new Dictionary<Guid, double>();
         List<object[]> msrmntRows = new List<object[]>();
         foreach (DataRow dr in Table(DataItem.MeasurementWPs).Rows)
         {
            DataRow wp = wbs.Rows.Find(dr["WPGID"]);
            DataRow m = msrmnts.Rows.Find(dr["MSRMNTGID"]);
            // Links whose WP or measurement no longer exists are skipped. MeasurementWBSItems
            // keeps only the links of msrmntId.
            if ((wp == null) || (m == null) || ((item == DataItem.MeasurementWBSItems) && ((Guid)dr["MSRMNTGID"] != msrmntId)))
               continue;
            double q = Convert.ToDouble(dr["Value"]), sum;
            // Sums the link values per WBS item. For example, two links to one item with values 2
            // and 3.5 give Qnt 5.5.
            qnts[(Guid)wp["WPGID"]] = (qnts.TryGetValue((Guid)wp["WPGID"], out sum) ? sum : 0) + q;
            msrmntRows.Add(new object[] { Guid.NewGuid(), wp["WPGID"], m["MSRMNTGID"], m["MSRMNTDescr"], wp["WPUnit"], m["MSRMNTLabel"], wp["WPPrice"], q, m["MSRMNTColor"] });
         }
         if (item == DataItem.WBSMeasurementsTree)
            foreach (DataRow wp in wbs.Rows)
            {
               double q;
               t.Rows.Add(wp["WPGID"], wp["ObjParentGID"], DBNull.Value, wp["WPDescr"], wp["WPUnit"], DBNull.Value, wp["WPPrice"],
                  (qnts.TryGetValue((Guid)wp["WPGID"], out q) && (q != 0)) ? (object)q : DBNull.Value, DBNull.Value);
            }
         // Measurement rows follow all WBS item rows. For MeasurementWBSItems they are the only
         // rows.
         foreach (object[] r in msrmntRows)
            t.Rows.Add(r);
         t.AcceptChanges();
         return t;
      }

      /// <summary>
      /// Merges the changed rows of ds into the store by primary key (added and modified rows are written with the columns
      /// ds holds, over the stored row of the original key or as a new row; deleted rows are removed) and writes the file.
      /// Derived tables and the tables named in tablesToIgnore (';' or ',' separated) are skipped. ds itself is left as it is;
      /// when a row cannot be merged, the store is left as it was and the exception is passed on.
      /// </summary>
      public void SaveData(Guid operationId, DataSet ds, string tablesToIgnore)
      {
         string[] ignore = (tablesToIgnore ?? "").Split(';', ',');
         bool wbsChanged = false;
         try
         {
            foreach (DataTable t in ds.Tables)
            {
               DataTable st = m_Data.Tables[t.TableName];
               // Tables the store does not have, ignored tables and tables without changes are
               // skipped.
               if ((st == null) || ignore.Contains(t.TableName) || (t.GetChanges() == null))
                  continue;
               foreach (DataRow dr in t.Rows)
                  Merge(st, dr);
               wbsChanged |= st == Table(DataItem.WBS);
            }
         }
         catch
         {
            // Undoes this call's merges only, back to the last AcceptChanges. Earlier nested saves
            // are restored by SaveData(OnSaveData).
            m_Data.RejectChanges();
            throw;
         }
         m_Data.AcceptChanges();
         // Inside SaveData(OnSaveData) the write is left to the outer call.
         if (m_SaveDepth == 0)
            m_Data.WriteXml(m_FileName);
         // Sent after the changes are accepted, also for a nested save.
         if (wbsChanged)
            NotificationsManager.SendNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.MeasurementsWBSChanged, ProjGID));
      }

      /// <summary>Runs onSave(prms), whose SaveData calls are written to the file once at the end; on an exception the store goes back to its state before and the exception is passed on.</summary>
      public void SaveData(OnSaveData onSave, object prms)
      {
         // Only the outermost call takes the snapshot and writes the file; nested calls only count
         // the depth.
         bool outer = m_SaveDepth++ == 0;
         DataSet before = outer ? m_Data.Copy() : null;
         try
         {
            onSave(prms);
         }
         catch
         {
            if (outer)
            {
               // Clear, Merge and AcceptChanges bring back the snapshot as the unchanged state.
               m_Data.Clear();
               m_Data.Merge(before);
               m_Data.AcceptChanges();
            }
            throw;
         }
         finally
         {
            // Runs on an exception too, so later saves are written to the file again.
            m_SaveDepth--;
         }
         if (outer)
            m_Data.WriteXml(m_FileName);
      }

      private static void Merge(DataTable st, DataRow dr)
      {
         if ((dr.RowState == DataRowState.Unchanged) || (dr.RowState == DataRowState.Detached))
            return;
         // Modified and deleted rows are found by their original key, so a key changed in ds still
         // finds the stored row. Deleted rows only have an original version.
         DataRowVersion ver = (dr.RowState == DataRowState.Added) ? DataRowVersion.Current : DataRowVersion.Original;
         DataRow sr = st.Rows.Find(st.PrimaryKey.Select(c => dr[c.ColumnName, ver]).ToArray());
         if (dr.RowState == DataRowState.Deleted)
         {
            if (sr != null)
               sr.Delete();
            return;
         }
         if (sr == null)
            sr = st.NewRow();
         foreach (DataColumn c in dr.Table.Columns)
            if ((c.Expression == "") && st.Columns.Contains(c.ColumnName))
               sr[c.ColumnName] = dr[c];
         // A new row is added only once all its values are set, so the table's constraints check
         // the whole row.
         if (sr.RowState == DataRowState.Detached)
            st.Rows.Add(sr);
      }
   }

   public class ProjectsHostServices
   {
      private readonly Services m_Services;

      internal ProjectsHostServices(Services services)
      {
         m_Services = services;
      }

      /// <summary>The largest ObjPos of the sheets and measurements under parentId, 0 when it has none.</summary>
      public int GetMaxBranchPos(Guid parentId)
      {
         return new[] { DataItem.Drawings, DataItem.Measurements }
            .SelectMany(i => m_Services.Table(i).Select(string.Format("ObjParentGID = '{0}'", parentId)))
            .Select(dr => dr["ObjPos"] as int? ?? 0).DefaultIfEmpty(0).Max();
      }

      /// <summary>The instance WPs matching keys, tokens "column=value" separated by ';' (e.g. "MSRMNTGID=…").</summary>
      public DataTable LoadMeasurementInstancesWPs(Guid operationId, string keys, DataSet ds)
      {
         // Every token must hold '='; a token without one throws. Values are written in quotes as
         // given.
         string filter = string.Join(" AND ", keys.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(k => k.Split('=')).Select(kv => string.Format("{0} = '{1}'", kv[0].Trim(), kv[1].Trim())));
         return m_Services.LoadData(operationId, ds, new[] { DataItem.MeasurementInstancesWPs }, null, null, ObjectUseMode.View, filter)
            .Tables[DataItem.MeasurementInstancesWPs.ToString()];
      }
   }

   public static class DataSetExt
   {
      /// <summary>Takes the table of item out of the DataSet, if it holds one.</summary>
      public static void FreeTable(this DataSet ds, DataItem item)
      {
         if (ds.Tables.Contains(item.ToString()))
            ds.Tables.Remove(item.ToString());
      }
   }
}
