using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using EvaluateOnXls;

namespace ILVSLib
{
   /// <summary>
   /// Dialog where the user writes a spreadsheet formula over the offered fields (double click on a field puts its
   /// name at the cursor).
   /// </summary>
   public class EvalOnXlsFrm : ilFormDialog
   {
      private static readonly Dictionary<string, string> s_LastFormulas = new Dictionary<string, string>();
      private readonly ListBoxControl lbFields = new ListBoxControl { Dock = DockStyle.Fill };
      private readonly TextBox tbFormula = new TextBox { Dock = DockStyle.Top };

      public EvalOnXlsFrm(Guid operationId, List<EvalOnXlsAppFld> fields) : base(operationId)
      {
         Text = "Formula";
         ClientSize = new Size(420, 360);
         StartPosition = FormStartPosition.CenterParent;
         lbFields.DataSource = fields;
         lbFields.DisplayMember = "Name";
         lbFields.DoubleClick += (s, e) =>
         {
            EvalOnXlsAppFld fld = lbFields.SelectedItem as EvalOnXlsAppFld;
            if (fld != null)
               tbFormula.SelectedText = fld.Name;
         };
         Controls.Add(lbFields);
         Controls.Add(tbFormula);
         lbFields.BringToFront();
      }

      /// <summary>
      /// The formula the user writes (stored form, see EvalOnXls.UI2Stored), or empty on Cancel or when no UI runs.
      /// The last formula written under the same key is offered again.
      /// </summary>
      public static string GetXlsFormula(Guid id, string key, List<EvalOnXlsAppFld> fields)
      {
         if (!Application.MessageLoop && Application.OpenForms.Count == 0)
            return string.Empty;
         using (EvalOnXlsFrm frm = new EvalOnXlsFrm(id, fields))
         {
            string last;
            if (s_LastFormulas.TryGetValue(key ?? "", out last))
               frm.tbFormula.Text = last;
            if (frm.ShowDialog() != DialogResult.OK || frm.tbFormula.Text.Trim() == "")
               return string.Empty;
            s_LastFormulas[key ?? ""] = frm.tbFormula.Text;
            return EvalOnXls.UI2Stored(frm.tbFormula.Text, fields);
         }
      }
   }
}
