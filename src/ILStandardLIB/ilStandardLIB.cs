using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ILStandardLIB
{
   public class ilStandardLIB
   {
      public static string ExecutingAssemblyFolder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

      static ilRsrcMngr m_RsrcMngr;
      public static ilRsrcMngr RsrcMngr => m_RsrcMngr ?? (m_RsrcMngr = new ilRsrcMngr(Path.Combine(ExecutingAssemblyFolder, "Resources", "Strings.xml")));

      // Cuts the part of s before token and returns it; s keeps what follows the token (all of s, and s becomes "", when there is no token).
      public static string StrUpToToken(ref string s, string token)
      {
         int i = s.IndexOf(token, StringComparison.Ordinal);
         string res = i < 0 ? s : s.Substring(0, i);
         s = i < 0 ? "" : s.Substring(i + token.Length);
         return res;
      }

      // An enum value from its name or number.
      public static T ObjectToEnum<T>(object o) where T : struct
      {
         return (o == null) || (o is DBNull) ? default(T) : (T)Enum.Parse(typeof(T), o.ToString().Trim(), true);
      }
   }

   // The program's texts (ResourceStrings: Categ, Name, Text) and images.
   public class ilRsrcMngr
   {
      public DataTable ResourceStrings { get; }

      public ilRsrcMngr(string fileName)
      {
         DataSet ds = new DataSet();
         ds.ReadXml(fileName);
         ResourceStrings = ds.Tables["ResourceStrings"];
      }

      string Find(string categ, string key)
      {
         DataRow row = ResourceStrings.Rows.Cast<DataRow>().Where(r => (string)r["Name"] == key)
            .OrderBy(r => (string)r["Categ"] == categ ? 0 : 1).FirstOrDefault();
         return row == null ? key : rsrcGetFromRow(row);
      }

      public string GetStrRsrc(string key) => Find("Strings", key);

      public string rsrcGetMessage(string key) => Find("Messages", key);

      public string rsrcGetFromRow(DataRow row) => row["Text"].ToString();

      // Adds the images named in keys ("a;b;c") to the list; they are blank placeholders.
      public void LoadImages(ImageList il, string keys)
      {
         foreach (string key in keys.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            if (!il.Images.ContainsKey(key))
               il.Images.Add(key, new Bitmap(il.ImageSize.Width, il.ImageSize.Height));
      }
   }
}
