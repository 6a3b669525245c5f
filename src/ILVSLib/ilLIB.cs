using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using DevExpress.XtraBars;
using FlexCel.XlsAdapter;
using ILStandardLIB;

namespace ILVSLib
{
   // The program's base library.
   // Token strings: "name=value;name=value" (the separator may be another string).
   // Number and formula forms: the stored and calculation forms use '.' as decimal separator and ';' between function
   // arguments; the view forms use the current culture's decimal separator and list separator.
   public static class ilLIB
   {
      const double Epsilon = 1e-9;
      static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
      static readonly Random m_Random = new Random();

      // Set by the main window.
      public static Form MainForm { get; set; }
      public static IMainFrm MainFrmIntfc { get; set; }

      public static bool DevMode => ilAppSettings.AppSettings.DevMode;
      public static string LanguageTwoLetters => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

      #region Tokens

      static string[] Tokens(string str, string sep)
      {
         // A null string has no tokens. Empty tokens are dropped, so "a=1;;b=2" holds two.
         return (str ?? "").Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries);
      }

      static bool IsToken(string token, string name)
      {
         int eq = token.IndexOf('=');
         // Names are compared case-sensitively after trimming both sides. A token without '='
         // matches by its whole text.
         return string.Equals((eq < 0 ? token : token.Substring(0, eq)).Trim(), name.Trim(), StringComparison.Ordinal);
      }

      // The value of the token, "" when there is none.
      public static string ReadToken(string name, string str, string sep = ";")
      {
         string token = Tokens(str, sep).FirstOrDefault(t => IsToken(t, name));
         // The first matching token wins. The value is not trimmed: ReadToken("b", "a=1; b = 2")
         // gives " 2".
         return (token == null) || (token.IndexOf('=') < 0) ? "" : token.Substring(token.IndexOf('=') + 1);
      }

      public static bool TokenExists(string name, string str, string sep = ";")
      {
         return Tokens(str, sep).Any(t => IsToken(t, name));
      }

      // Returns str with the token set to value: an existing token is replaced, else the token is appended.
      public static string WriteToken(string name, string str, string value, string sep = ";")
      {
         List<string> tokens = Tokens(str, sep).ToList();
         // Only the first matching token is replaced. Empty tokens are not kept in the result.
         string token = name.Trim() + "=" + value;
         int i = tokens.FindIndex(t => IsToken(t, name));
         if (i < 0)
            tokens.Add(token);
         else
            tokens[i] = token;
         return string.Join(sep, tokens);
      }

      #endregion Tokens

      #region Conversions

      public static bool IsNull(object o)
      {
         return (o == null) || (o is DBNull);
      }

      public static bool IsZero(this double d, double tolerance = Epsilon)
      {
         // Strictly less, so a value of exactly the tolerance is not zero.
         return Math.Abs(d) < tolerance;
      }

      public static bool IsZero(this decimal d, decimal tolerance = (decimal)Epsilon)
      {
         return Math.Abs(d) < tolerance;
      }

      // A number in stored or view form; 0 when it is not a number.
      public static double s2d(this string s)
      {
         double d;
         // The view form is converted first, so "1,5" in a culture with ',' decimals gives 1.5.
         // Float does not allow thousands separators, so "1,000" gives 0.
         return double.TryParse(Num2Calc((s ?? "").Trim()), NumberStyles.Float, Inv, out d) ? d : 0;
      }

      public static bool IsNumeric(this string s)
      {
         double d;
         return double.TryParse(Num2Calc((s ?? "").Trim()), NumberStyles.Float, Inv, out d);
      }

      // A number in stored form.
      public static string d2s(this double d)
      {
         return d.ToString(Inv);
      }

      public static double o2d(this object o)
      {
         if (IsNull(o)) return 0;
         // Non-string values go through Convert, which throws for types it cannot convert, such as
         // DateTime.
         if ((o is IConvertible) && !(o is string)) return Convert.ToDouble(o, Inv);
         return s2d(o.ToString());
      }

      public static int ToInt(this object o, int def = 0)
      {
         if (IsNull(o)) return def;
         // Convert rounds half to even (2.5 gives 2, 3.5 gives 4) and throws outside the int
         // range. The string path below truncates instead ("2.7" gives 2).
         if ((o is IConvertible) && !(o is string)) return Convert.ToInt32(o, Inv);
         int i;
         string s = o.ToString().Trim();
         if (int.TryParse(s, NumberStyles.Integer, Inv, out i)) return i;
         return s.IsNumeric() ? (int)s.s2d() : def;
      }

      public static int o2i(object o, int def = 0)
      {
         return ToInt(o, def);
      }

      public static int s2i(string s, int def = 0)
      {
         return ToInt(s, def);
      }

      public static ulong ToULong(this string s, ulong def = 0)
      {
         ulong u;
         return ulong.TryParse((s ?? "").Trim(), NumberStyles.Integer, Inv, out u) ? u : def;
      }

      public static Guid GetGuid(object o)
      {
         Guid g;
         if (o is Guid) return (Guid)o;
         // Guid.Empty for null, DBNull and anything Guid.TryParse rejects.
         return !IsNull(o) && Guid.TryParse(o.ToString(), out g) ? g : Guid.Empty;
      }

      public static bool IsGuid(string s)
      {
         Guid g;
         return Guid.TryParse(s, out g);
      }

      #endregion Conversions

      #region Number and formula forms

      static string DecSep => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
      static string ListSep => CultureInfo.CurrentCulture.TextInfo.ListSeparator;

      // Replaces the decimal separator "from" by "to" where it stands between digits.
      static string SwapDecSep(string s, string from, string to)
      {
         // A null s gives "".
         if (string.IsNullOrEmpty(s) || (from == to)) return s ?? "";
         // Only a separator with a digit on both sides is swapped, so "a,b" and "5," stay as they
         // are.
         return Regex.Replace(s, @"(?<=\d)" + Regex.Escape(from) + @"(?=\d)", to);
      }

      // View form -> calculation form (the numbers in s, e.g. a whole token string).
      public static string Num2Calc(this string s)
      {
         return SwapDecSep(s, DecSep, ".");
      }

      // Stored/calculation form -> view form.
      public static string Num2View(this string s)
      {
         return SwapDecSep(s, ".", DecSep);
      }

      // View form of a formula -> calculation form ('.' decimals, ';' between arguments).
      public static string Func2Calc(this string s)
      {
         // Decimals are converted before the list separator is replaced. In a culture with '.'
         // decimals and ',' lists, "MAX(1.5,2)" gives "MAX(1.5;2)".
         s = Num2Calc(s);
         return ListSep == ";" ? s : s.Replace(ListSep, ";");
      }

      // A formula built or typed in the current culture -> the stored form (the calculation form).
      public static string Func2Store(this string s)
      {
         return Func2Calc(s);
      }

      // Stored form of a formula -> view form.
      public static string Func2View(this string s)
      {
         // Reverses Func2Calc: "MAX(1.5;2)" gives "MAX(1.5,2)" in that culture.
         s = Num2View(s);
         return ListSep == ";" ? s : s.Replace(";", ListSep);
      }

      #endregion Number and formula forms

      #region Exceptions and messages

      public static void ThrowException(string msg)
      {
         throw new Exception(msg);
      }

      // A condition that should not happen.
      public static void ThrowExceptionSNH(string msg)
      {
         throw new InvalidOperationException("Should not happen: " + msg);
      }

      // True while a user interface runs; otherwise messages go to the error output.
      static bool UIRunning => Application.MessageLoop || (Application.OpenForms.Count > 0);

      public static DialogResult MsgBox(string text, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Information)
      {
         if (!UIRunning)
         {
            // Without a user interface the text goes out on one line and the result is None.
            Console.Error.WriteLine((text ?? "").Replace("\r", "").Replace('\n', ' '));
            return DialogResult.None;
         }
         return MessageBox.Show(MainForm, text, Application.ProductName, buttons, icon);
      }

      // The message of the resource key; an error unless isError is false (then a warning).
      public static DialogResult MsgBoxRsrc(string key, bool isError = true)
      {
         return MsgBox(ilStandardLIB.RsrcMngr.rsrcGetMessage(key), MessageBoxButtons.OK, isError ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
      }

      #endregion Exceptions and messages

      #region Files

      // The file name the user chooses to save to, or "" when cancelled.
      public static string GetFileToSave(string filter, string fileName, string initialDir)
      {
         using (SaveFileDialog dlg = new SaveFileDialog { Filter = filter, FileName = fileName ?? "", InitialDirectory = initialDir ?? "" })
            return dlg.ShowDialog(MainForm) == DialogResult.OK ? dlg.FileName : string.Empty;
      }

      // True when another process holds the file open.
      public static bool IsFileOpen(string fileName)
      {
         if (!File.Exists(fileName))
            return false;
         try
         {
            // FileShare.None fails while any handle is open, this process's own included. Errors
            // other than IOException are passed on.
            using (new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
               return false;
         }
         catch (IOException)
         {
            return true;
         }
      }

      // Opens the file with the system's program for it.
      public static void OpenFile(string fileName)
      {
         try
         {
            // UseShellExecute is needed to open a document rather than start a program. Errors are
            // shown and not passed on.
            Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
         }
         catch (Exception ex)
         {
            MsgBox(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
         }
      }

      // Writes the form's caption, its bars and bar items and its named controls (kind, name, caption) to an xlsx file.
      public static void ExportFormControls(string fileName, Form form, BarManager barManager)
      {
         XlsFile xls = new XlsFile(true);
         xls.NewFile(1);
         int row = 0;
         Action<string, string, string> add = (kind, name, caption) =>
         {
            row++;
            xls.SetCellValue(row, 1, kind);
            xls.SetCellValue(row, 2, name ?? "");
            xls.SetCellValue(row, 3, caption ?? "");
         };
         // Row 1 holds the headings; rows count from 1.
         add("Kind", "Name", "Caption");
         add("Form", form.Name, form.Text);
         if (barManager != null)
         {
            foreach (Bar bar in barManager.Bars)
               add("Bar", bar.BarName, bar.Text);
            foreach (BarItem item in barManager.Items)
               add("BarItem", item.Name, item.Caption);
         }
         Action<Control> addControls = null;
         addControls = parent =>
         {
            foreach (Control c in parent.Controls)
            {
               // Unnamed controls are left out, but their children are still listed.
               if (c.Name != "")
                  add(c.GetType().Name, c.Name, c.Text);
               addControls(c);
            }
         };
         addControls(form);
         xls.Save(fileName);
      }

      #endregion Files

      #region Layouts

      // The forms' sizes and positions: <Layouts><Layout Key="type|key" X Y W H Max /></Layouts>
      static string LayoutFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Measurements2d", "layout.xml");

      static XElement Layout(XDocument doc, Control ctrl, string key)
      {
         // The type's full name is part of the key, so equal keys of different control types do
         // not clash.
         string k = ctrl.GetType().FullName + "|" + key;
         return doc.Root.Elements("Layout").FirstOrDefault(e => (string)e.Attribute("Key") == k);
      }

      static XDocument Layouts()
      {
         return File.Exists(LayoutFile) ? XDocument.Load(LayoutFile) : new XDocument(new XElement("Layouts"));
      }

      public static void RestoreControlLayout(Control ctrl, string key)
      {
         XElement e = Layout(Layouts(), ctrl, key);
         if (e == null) return;
         Rectangle r = new Rectangle((int)e.Attribute("X"), (int)e.Attribute("Y"), (int)e.Attribute("W"), (int)e.Attribute("H"));
         // A rectangle that meets no screen's working area, such as one from a monitor no longer
         // attached, is ignored.
         if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r))) return;
         Form frm = ctrl as Form;
         // Manual, or the form's start position would override the bounds when it is shown.
         if (frm != null) frm.StartPosition = FormStartPosition.Manual;
         ctrl.Bounds = r;
         // Bounds are set before maximizing, so restoring the window returns to the saved size.
         if ((frm != null) && (bool)e.Attribute("Max")) frm.WindowState = FormWindowState.Maximized;
      }

      // extra: layout data the caller may keep with the form's (none is kept).
      public static void SaveControlLayout(Control ctrl, string key, object extra)
      {
         Form frm = ctrl as Form;
         bool normal = (frm == null) || (frm.WindowState == FormWindowState.Normal);
         // A maximized or minimized form saves its normal bounds.
         Rectangle r = normal ? ctrl.Bounds : frm.RestoreBounds;
         XDocument doc = Layouts();
         // The old entry is removed so each key is held once.
         Layout(doc, ctrl, key)?.Remove();
         doc.Root.Add(new XElement("Layout", new XAttribute("Key", ctrl.GetType().FullName + "|" + key),
            new XAttribute("X", r.X), new XAttribute("Y", r.Y), new XAttribute("W", r.Width), new XAttribute("H", r.Height),
            new XAttribute("Max", (frm != null) && (frm.WindowState == FormWindowState.Maximized))));
         Directory.CreateDirectory(Path.GetDirectoryName(LayoutFile));
         doc.Save(LayoutFile);
      }

      #endregion Layouts

      public static Color GetRandomColor()
      {
         // Next(256) gives 0 to 255 per channel; alpha is 255.
         return Color.FromArgb(m_Random.Next(256), m_Random.Next(256), m_Random.Next(256));
      }

      public static bool IsASCIILetter(char c)
      {
         return ((c >= 'a') && (c <= 'z')) || ((c >= 'A') && (c <= 'Z'));
      }
   }
}
