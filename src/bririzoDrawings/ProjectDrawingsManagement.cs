using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using bririzoLib;
using HostServices;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoDrawings
{
   /// <summary>
   /// The sheets of a project. A sheet is a row of the Drawings table; its drawing is the VectorDraw stand-in's XML text
   /// in DRNGDoc. The sheet's settings live in its row (DRNGUnit, DRNGUnitType, DRNGDecimals); a document loaded from a
   /// sheet carries them as XProperties of the same names, with DRNGGID (the sheet), OperationMode ("File" or
   /// "Measurement") and, when loaded read only, ReadOnly.
   /// </summary>
   public class ProjectDrawingsManagement
   {
      private readonly IProjectDomainExt m_Proj;
      public readonly Drawings m_Drawings = new Drawings();

      public ProjectDrawingsManagement(IProjectDomainExt proj)
      {
         m_Proj = proj;
      }

      /// <summary>The sheet's row of the Drawings table, with its drawing text when withDoc.</summary>
      public DataTable LoadDoc(Guid sheetId, bool withDoc)
      {
         DataTable t = m_Proj.Services.LoadData(m_Proj.OperationId, null, new[] { DataItem.Drawings }, new[] { sheetId.ToString() }, null).Tables[0];
         if (!withDoc)
            t.Columns.Remove("DRNGDoc");
         return t;
      }

      /// <summary>Loads the sheet's drawing into doc in operation mode File (fileMode) or Measurement (the sheet editor); false when there is no such sheet.</summary>
      public bool SheetFromDB(vdDocument doc, string sheetId, bool fileMode, bool readOnly)
      {
         DataTable t = LoadDoc(new Guid(sheetId), true);
         if (t.Rows.Count == 0)
            return false;
         m_Drawings.DocFromDataRow(t.Rows[0], fileMode ? "File" : "Measurement", doc);
         if (readOnly)
            Drawings.SetXProp(doc, "ReadOnly", 1);
         return true;
      }

      /// <summary>Writes doc's XML text into the sheet's row and saves the project; false for a document loaded read only or an unknown sheet.</summary>
      public bool DocToDB(Guid sheetId, vdDocument doc)
      {
         DataSet ds = m_Proj.Services.LoadData(m_Proj.OperationId, null, new[] { DataItem.Drawings }, new[] { sheetId.ToString() },
            new object[] { new DrawingsLoadParams() { FieldsToLoad = "DRNGGID,DRNGDoc" } });
         if ((doc.XProperties.FindName("ReadOnly") != null) || (ds.Tables[0].Rows.Count == 0))
            return false;
         using (MemoryStream ms = new MemoryStream())
         {
            doc.SaveToMemory(ms);
            ds.Tables[0].Rows[0]["DRNGDoc"] = Encoding.UTF8.GetString(ms.ToArray());
         }
         m_Proj.Services.SaveData(m_Proj.OperationId, ds, null);
         return true;
      }

      /// <summary>The layer is a measurement of this project (XProperty MSRMNTGID) on a 2-D page or a rebars sheet.</summary>
      public bool BelongsToOwner2dOrRebars(vdLayer lr)
      {
         object id = lr.XProperties.FindName("MSRMNTGID")?.PropValue;
         DataRow m = (id == null) ? null : m_Proj.Services.LoadData(m_Proj.OperationId, null, new[] { DataItem.Measurements }, new[] { id.ToString() }, null)
            .Tables[0].AsEnumerable().FirstOrDefault();
         if (m == null)
            return false;
         string type = LoadDoc((Guid)m["MSRMNTDRNGGID"], false).AsEnumerable().Select(dr => dr["ObjType"].ToString()).FirstOrDefault();
         return (type == CommonInfo.GetDrawingTreeNodeTypeStr(DrawingTreeNodeType.Page)) || (type == CommonInfo.GetDrawingTreeNodeTypeStr(DrawingTreeNodeType.Rebars));
      }
   }

   /// <summary>Turns sheet rows into documents.</summary>
   public class Drawings
   {
      /// <summary>A document (doc, or a new one) holding the row's drawing and settings, in operationMode ("" = "File").</summary>
      public vdDocument DocFromDataRow(DataRow dr, string operationMode, vdDocument doc = null)
      {
         if (doc == null)
            doc = new vdDocument();
         string text = dr["DRNGDoc"].ToString();
         if ((text == "") || !doc.LoadFromMemory(new MemoryStream(Encoding.UTF8.GetBytes(text))))
            doc.New();
         doc.FileName = dr["DRNGTitle"].ToString();
         SetXProp(doc, "DRNGGID", dr["DRNGGID"].ToString());
         SetXProp(doc, "OperationMode", (operationMode == "") ? "File" : operationMode);
         foreach (string c in new[] { "DRNGUnit", "DRNGUnitType", "DRNGDecimals" })
            SetXProp(doc, c, dr[c]);
         return doc;
      }

      internal static void SetXProp(vdPrimary obj, string name, object value)
      {
         (obj.XProperties.FindName(name) ?? obj.XProperties.Add(name)).PropValue = value;
      }
   }
}
