/*
 * Builds a dialog base form with OK and Cancel in a bottom panel, set as accept and cancel buttons
 * so Enter or Escape closes it with that result; AdjustStandardButtonsPositions right-aligns the
 * wanted buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace ILVSLib
{
   /// <summary>Dialog form: OK and Cancel in a panel at the bottom, closing with their DialogResult.</summary>
   public class ilFormDialog : ilForm
   {
      protected PanelControl pcDialog = new PanelControl { Dock = DockStyle.Bottom, Height = 43 };
      protected SimpleButton btnOk = new SimpleButton { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(18, 8), Size = new Size(93, 27) };
      protected SimpleButton btnCancel = new SimpleButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(117, 8), Size = new Size(93, 27) };

      /// <summary>
      /// Same as the operation-id constructor with Guid.Empty.
      /// </summary>
      public ilFormDialog() : this(Guid.Empty)
      {
      }

      public ilFormDialog(Guid operationId) : base(operationId)
      {
         pcDialog.Controls.Add(btnOk);
         pcDialog.Controls.Add(btnCancel);
         Controls.Add(pcDialog);
         AcceptButton = btnOk;
         CancelButton = btnCancel;
      }

      /// <summary>Shows the wanted buttons at the right of the panel, Cancel rightmost.</summary>
      public void AdjustStandardButtonsPositions(bool showOk, bool showCancel)
      {
         // With a 400-wide panel x starts at 396; Cancel (93 wide) goes to 295, OK to 194, leaving
         // 8 pixels between buttons.
         int x = pcDialog.ClientSize.Width - 4;
         // Cancel comes first so it takes the rightmost place.
         foreach (SimpleButton btn in new[] { btnCancel, btnOk })
         {
            btn.Visible = btn == btnOk ? showOk : showCancel;
            if (btn == btnOk ? !showOk : !showCancel)
               continue;
            x -= btn.Width + 8;
            btn.Location = new Point(x, (pcDialog.ClientSize.Height - btn.Height) / 2);
            // Keeps the buttons at the right when the panel widens.
            btn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
         }
      }
   }
}
