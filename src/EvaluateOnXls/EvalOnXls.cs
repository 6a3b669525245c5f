using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace EvaluateOnXls
{
   // A field a formula may name by its Code; Name is what the user sees.
   public class EvalOnXlsAppFld
   {
      public string Code { get; set; }
      public string Name { get; set; }
      public object Value { get; set; }
   }

   // Evaluates a spreadsheet formula (stored form: "=" first, "." decimals, ";" or "," between arguments)
   // in which field codes stand for the fields' values.
   public class EvalOnXls
   {
      string m_Formula;
      List<EvalOnXlsAppFld> m_Fields;

      public EvalOnXls(string formula, List<EvalOnXlsAppFld> fields = null)
      {
         m_Formula = formula;
         m_Fields = fields;
      }

      public object Calc()
      {
         return Calc(null);
      }

      // A formula gives a TFormula whose Result is the value; any other text is returned as it is.
      public object Calc(List<EvalOnXlsAppFld> fields)
      {
         fields = fields ?? m_Fields;
         if (string.IsNullOrEmpty(m_Formula) || m_Formula[0] != '=') return m_Formula;
         XlsFile xls = new XlsFile(true);
         xls.NewFile(1);
         xls.SetCellValue(1, 1, new TFormula(Rewrite(m_Formula, ";", ",", fields, f => f.Code, f => Literal(f.Value))));
         return xls.GetCellValue(1, 1);
      }

      // The formula as the user writes it (current culture's separators, field names) into the stored form.
      public static string UI2Stored(string formula, List<EvalOnXlsAppFld> fields = null)
      {
         formula = (formula ?? "").Trim();
         if (formula == "") return formula;
         CultureInfo ci = CultureInfo.CurrentCulture;
         string stored = Rewrite(formula, ci.NumberFormat.NumberDecimalSeparator.Substring(0, 1) + ci.TextInfo.ListSeparator.Substring(0, 1), ".;", fields, f => f.Name, f => f.Code);
         return stored[0] == '=' ? stored : "=" + stored;
      }

      static string Literal(object v)
      {
         IConvertible c = v as IConvertible;
         if (c != null && c.GetTypeCode() >= TypeCode.SByte && c.GetTypeCode() <= TypeCode.Decimal) return c.ToString(CultureInfo.InvariantCulture);
         return "\"" + Convert.ToString(v, CultureInfo.InvariantCulture).Replace("\"", "\"\"") + "\"";
      }

      static bool IsNamePart(string s, int i)
      {
         return i >= 0 && i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_');
      }

      // Outside string literals: maps the characters of from to those of to, and replaces each whole
      // field key by its text, longer keys first.
      static string Rewrite(string formula, string from, string to, List<EvalOnXlsAppFld> fields, Func<EvalOnXlsAppFld, string> key, Func<EvalOnXlsAppFld, string> text)
      {
         var keys = (fields ?? new List<EvalOnXlsAppFld>()).Where(f => !string.IsNullOrEmpty(key(f))).OrderByDescending(f => key(f).Length).ToList();
         StringBuilder sb = new StringBuilder();
         bool inText = false;
         for (int i = 0; i < formula.Length; i++)
         {
            char c = formula[i];
            if (c == '"') inText = !inText;
            else if (!inText)
            {
               EvalOnXlsAppFld fld = keys.FirstOrDefault(f => string.CompareOrdinal(formula, i, key(f), 0, key(f).Length) == 0 && !IsNamePart(formula, i - 1) && !IsNamePart(formula, i + key(f).Length));
               if (fld != null)
               {
                  sb.Append(text(fld));
                  i += key(fld).Length - 1;
                  continue;
               }
               int k = from.IndexOf(c);
               if (k >= 0) c = to[k];
            }
            sb.Append(c);
         }
         return sb.ToString();
      }
   }
}
