using System.Data;
using System.IO;
using System.Linq;
using ILStandardLIB;
using ILVSLib;

namespace bririzoLib.bririzoServices
{
   public class BririzoAppServices
   {
      static AppLibrary m_Lib;

      // The application library, loaded once from Resources/Library.xml.
      public static AppLibrary Lib => m_Lib ?? (m_Lib = new AppLibrary(Path.Combine(ilStandardLIB.ExecutingAssemblyFolder, "Resources", "Library.xml")));
   }

   // The application library: units, measurement parameters and custom measurements (CustomMeasurements with their
   // MSRMNTParams (Code, Descr, Value) and MSRMNTFuncs (Func) rows by CMGID).
   public class AppLibrary
   {
      readonly DataSet m_Data = new DataSet("Library");

      public AppLibrary(string fileName)
      {
         m_Data.ReadXml(fileName);
      }

      public DataTable UnitAliases => m_Data.Tables["UnitAliases"];
      public DataTable BaseToDisplayUnit => m_Data.Tables["BaseToDisplayUnit"];
      public DataTable MeasurementsParams => m_Data.Tables["MeasurementsParams"];

      // A copy of the custom measurement's rows of the table; when it has none, rows made from def ("Code=Value;…").
      public DataTable CustomMeasurementTable(string customMeasurementId, string tableName, string def)
      {
         DataTable src = m_Data.Tables[tableName];
         DataTable res = src.Clone();
         foreach (DataRow dr in src.Rows.Cast<DataRow>().Where(r => string.Equals(r["CMGID"].ToString(), customMeasurementId, System.StringComparison.OrdinalIgnoreCase)))
            res.ImportRow(dr);
         if ((res.Rows.Count == 0) && !string.IsNullOrEmpty(def))
            while (def != "")
            {
               DataRow dr = res.NewRow();
               dr["CMGID"] = customMeasurementId;
               dr["Code"] = ilStandardLIB.StrUpToToken(ref def, "=").Trim();
               dr["Value"] = ilStandardLIB.StrUpToToken(ref def, ";");
               res.Rows.Add(dr);
            }
         return res;
      }
   }
}
