using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace ILVSLib
{
   /// <summary>Progress window: a message and a Cancel button that sets DialogResult to Cancel.</summary>
   public class ilWaitFrm : XtraForm
   {
      public delegate int ProgressCallback(ilWaitFrm sender, ref object cbData);

      private readonly Label m_Msg = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

      public ilWaitFrm()
      {
         ButtonCancel = new SimpleButton { Text = "Cancel", Dock = DockStyle.Bottom, Visible = false };
         ButtonCancel.Click += (s, e) => DialogResult = DialogResult.Cancel;
         Controls.Add(m_Msg);
         Controls.Add(ButtonCancel);
         FormBorderStyle = FormBorderStyle.FixedDialog;
         StartPosition = FormStartPosition.CenterScreen;
         ControlBox = false;
         ShowInTaskbar = false;
         ClientSize = new Size(360, 100);
      }

      public SimpleButton ButtonCancel { get; private set; }

      /// <summary>The message shown; setting it lets the window repaint and take a Cancel click.</summary>
      public string Msg
      {
         get { return m_Msg.Text; }
         set
         {
            m_Msg.Text = value;
            if (Visible)
               Application.DoEvents();
         }
      }

      /// <summary>
      /// Runs callback(window, ref cbData) and returns its result; the window is shown meanwhile only while a UI runs.
      /// </summary>
      public static int ShowProgress(ProgressCallback callback, ref object cbData, IWin32Window owner = null)
      {
         using (ilWaitFrm frm = new ilWaitFrm())
         {
            if (Application.MessageLoop || Application.OpenForms.Count > 0)
            {
               if (owner == null)
                  frm.Show();
               else
                  frm.Show(owner);
               Application.DoEvents();
            }
            return callback(frm, ref cbData);
         }
      }
   }
}
