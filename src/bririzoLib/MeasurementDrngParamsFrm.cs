/*
 * Shows the report page settings in a property grid bound to a separate TemplateParams copy; only
 * when the dialog closes with OK are the edits copied back into prms.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ILVSLib;

namespace bririzoLib
{
   /// <summary>Edits the report page settings (TemplateParams) in a property grid; OK writes them into the given object.</summary>
   public class MeasurementDrngParamsFrm : ilFormDialog
   {
      public MeasurementDrngParamsFrm(Guid operationId, TemplateParams prms, bool reportParams)
         : base(operationId)
      {
         Text = "Report parameters";
         Size = new Size(460, 560);
         TemplateParams edited = new TemplateParams();
         // Copying goes through PropText's Name=Value text, so only writable public properties
         // carry over.
         PropText.SetAll(edited, PropText.GetAll(prms));
         PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = edited };
         Controls.Add(grid);
         grid.BringToFront();
         FormClosed += (s, e) =>
         {
            if (DialogResult == DialogResult.OK)
               PropText.SetAll(prms, PropText.GetAll(edited));
         };
      }
   }
}
