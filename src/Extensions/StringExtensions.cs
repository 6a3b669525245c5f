using System;
using System.Data;
using System.Globalization;
using System.Linq;
using ILVSLib;

namespace Extensions
{
   // Helpers on strings, objects and tables (token strings with the string first: see ilLIB).
   public static class StringExtensions
   {
      public static string ReadToken(this string str, string name, string sep)
      {
         return ilLIB.ReadToken(name, str, sep);
      }

      public static string WriteToken(this string str, string name, string value, string sep)
      {
         return ilLIB.WriteToken(name, str, value, sep);
      }

      // A number in stored or view form; 0 when it is not a number.
      public static double ToDoubleV2(this string s)
      {
         return s.s2d();
      }

      // An integer; 0 when it is not a number.
      public static int ToIntegerV2(this string s)
      {
         return s.ToInt(0);
      }

      // An integer; throws when it is not one.
      public static int toInt(this string s)
      {
         return Convert.ToInt32(s.Trim(), CultureInfo.InvariantCulture);
      }

      public static string ReverseStr(this string s)
      {
         char[] a = s.ToCharArray();
         Array.Reverse(a);
         return new string(a);
      }

      public static Guid o2g(this object o)
      {
         return ilLIB.GetGuid(o);
      }

      // Deletes every row (the rows stay as deleted rows until the changes are accepted).
      public static void DeleteRows(this DataTable dt)
      {
         foreach (DataRow dr in dt.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).ToList())
            dr.Delete();
      }
   }
}
