using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraTreeList;

namespace ILVSLib
{
   /// <summary>
   /// Base form of the program: the operation it belongs to, the common tooltips, the standard bar items
   /// (collapse/expand tree, export form to XLS) and the standard context menu item ResetLayout.
   /// </summary>
   public class ilForm : XtraForm
   {
      protected ToolTipController ttcCommon = new ToolTipController();
      private Rectangle m_DefaultBounds = Rectangle.Empty;

      public ilForm() : this(Guid.Empty)
      {
      }

      public ilForm(Guid operationId)
      {
         OperationId = operationId;
      }

      public Guid OperationId { get; private set; }

      /// <summary>Version of the saved layout; a saved layout of another version is not restored.</summary>
      public string FrmLayoutVersion { get; set; }

      public virtual void SetControlsLayoutVersion()
      {
      }

      protected override void OnLoad(EventArgs e)
      {
         SetControlsLayoutVersion();
         base.OnLoad(e);
      }

      /// <summary>
      /// Keeps the form's bounds for ResetLayout, adds ResetLayout to layoutControl's menu, wires the bar manager's
      /// bbiCollapse__Tree/bbiExpand__Tree to the form's trees and, unless noStandardItems, adds "Export form to XLS"
      /// (when the form exports) to the bar (default: the first visible bar).
      /// </summary>
      public void PrepareControls(BarManager barManager, Bar bar, Control layoutControl, bool noStandardItems)
      {
         m_DefaultBounds = Bounds;
         if (layoutControl != null)
            PrepareDXPopupMenuItem(layoutControl, "ResetLayout");
         if (barManager == null)
            return;
         foreach (BarItem item in barManager.Items.Where(i => i.Name == "bbiCollapse__Tree" || i.Name == "bbiExpand__Tree"))
         {
            bool expand = item.Name == "bbiExpand__Tree";
            item.ItemClick += (s, e) => ExpandTrees(this, expand);
         }
         bar = bar ?? barManager.Bars.FirstOrDefault(b => b.Visible);
         if (noStandardItems || bar == null || GetType().GetMethod("ExportFormToXLS").DeclaringType == typeof(ilForm))
            return;
         BarButtonItem xls = new BarButtonItem { Caption = "Export form to XLS", Name = "bbiExportFormToXLS" };
         xls.ItemClick += (s, e) =>
         {
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", DefaultExt = "xlsx" })
               if (dlg.ShowDialog(this) == DialogResult.OK)
                  ExportFormToXLS(dlg.FileName);
         };
         barManager.Items.Add(xls);
         bar.AddItem(xls);
      }

      private static void ExpandTrees(Control parent, bool expand)
      {
         foreach (Control c in parent.Controls)
         {
            TreeList tl = c as TreeList;
            if (tl != null && expand)
               tl.ExpandAll();
            else if (tl != null)
               tl.CollapseAll();
            ExpandTrees(c, expand);
         }
      }

      /// <summary>Adds a standard item (e.g. "ResetLayout") to the control's context menu.</summary>
      public void PrepareDXPopupMenuItem(Control control, string itemName)
      {
         if (control.ContextMenuStrip == null)
            control.ContextMenuStrip = new ContextMenuStrip();
         ToolStripItem item = control.ContextMenuStrip.Items.Add(Regex.Replace(itemName, "(?<=[a-z])(?=[A-Z])", " "));
         item.Name = itemName;
         item.Click += (s, e) => HandleDXItemOnClick(s, e);
      }

      /// <summary>Standard menu items: ResetLayout puts the form back where PrepareControls found it.</summary>
      protected virtual void HandleDXItemOnClick(object sender, EventArgs args)
      {
         ToolStripItem item = sender as ToolStripItem;
         if (item != null && item.Name == "ResetLayout" && !m_DefaultBounds.IsEmpty)
         {
            WindowState = FormWindowState.Normal;
            Bounds = m_DefaultBounds;
         }
      }

      /// <summary>Fits the form to its screen's working area, margin pixels in from each side.</summary>
      public void AdjustScreenSize(int margin)
      {
         Rectangle area = Screen.FromControl(this).WorkingArea;
         area.Inflate(-margin, -margin);
         Bounds = area;
      }

      /// <summary>Writes the form's data to an XLS file; forms that can export override it.</summary>
      public virtual void ExportFormToXLS(string XLSFilename)
      {
      }
   }
}
