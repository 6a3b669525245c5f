// Stand-in for the DevExpress WinForms controls: forms, panels, buttons, list box, message box and cell editors.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors
{
   public class XtraForm : Form
   {
   }

   public class PanelControl : Panel, ISupportInitialize
   {
      public void BeginInit()
      {
      }

      public void EndInit()
      {
      }
   }

   public class SimpleButton : Button
   {
   }

   public class ListBoxControl : ListBox, ISupportInitialize
   {
      /// <summary>A bound list opens with its first row selected (WinForms on Mono drops the row when the shown member is set).</summary>
      protected override void OnDisplayMemberChanged(EventArgs e)
      {
         base.OnDisplayMemberChanged(e);
         if ((Items.Count > 0) && (SelectedIndex < 0))
            SelectedIndex = 0;
      }

      public void BeginInit()
      {
      }

      public void EndInit()
      {
      }
   }

   // A real message box while a UI runs; otherwise the text goes, as one line, to the error output.
   public static class XtraMessageBox
   {
      public static DialogResult Show(string text)
      {
         return Show(text, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.None);
      }

      public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
      {
         if (Application.MessageLoop || Application.OpenForms.Count > 0)
            return MessageBox.Show(text, caption, buttons, icon);
         Console.Error.WriteLine(string.Join(" ", (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)));
         return DialogResult.None;
      }
   }
}

namespace DevExpress.XtraEditors.Controls
{
   public enum ButtonPredefines { Combo }

   public class EditorButton
   {
      public EditorButton(ButtonPredefines kind)
      {
         Kind = kind;
      }
      public ButtonPredefines Kind { get; }
   }

   public class ImageComboBoxItem
   {
      public ImageComboBoxItem(string description, object value, int imageIndex = -1)
      {
         Description = description;
         Value = value;
         ImageIndex = imageIndex;
      }
      public string Description { get; }
      public object Value { get; }
      public int ImageIndex { get; }
   }

   public delegate void CustomDisplayTextEventHandler(object sender, CustomDisplayTextEventArgs e);

   public class CustomDisplayTextEventArgs : EventArgs
   {
      public CustomDisplayTextEventArgs(object value, string displayText)
      {
         Value = value;
         DisplayText = displayText;
      }
      public object Value { get; }
      public string DisplayText { get; set; }
   }
}

namespace DevExpress.XtraEditors.Repository
{
   // How a TreeList cell shows and edits its value.
   public class RepositoryItem : ISupportInitialize
   {
      public string Name { get; set; }
      public bool AutoHeight { get; set; } = true;

      public void BeginInit()
      {
      }

      public void EndInit()
      {
      }

      internal virtual string GetDisplayText(object value, string text)
      {
         return text;
      }
   }

   // Plain text; CustomDisplayText may replace what the cell shows.
   public class RepositoryItemTextEdit : RepositoryItem
   {
      public event CustomDisplayTextEventHandler CustomDisplayText;

      internal override string GetDisplayText(object value, string text)
      {
         if (CustomDisplayText == null)
            return text;
         CustomDisplayTextEventArgs e = new CustomDisplayTextEventArgs(value, text);
         CustomDisplayText(this, e);
         return e.DisplayText;
      }
   }

   // A colour picked in a colour dialog; the cell shows the colour.
   public class RepositoryItemColorEdit : RepositoryItemTextEdit
   {
      public List<EditorButton> Buttons { get; } = new List<EditorButton>();
      public HorzAlignment ColorAlignment { get; set; }
      public bool StoreColorAsInteger { get; set; }
   }

   // A value picked from a list of items; the cell shows the item's description.
   public class RepositoryItemImageComboBox : RepositoryItemTextEdit
   {
      public List<EditorButton> Buttons { get; } = new List<EditorButton>();
      public List<ImageComboBoxItem> Items { get; } = new List<ImageComboBoxItem>();

      internal override string GetDisplayText(object value, string text)
      {
         foreach (ImageComboBoxItem item in Items)
            if (Key(item.Value) == Key(value))
               return base.GetDisplayText(value, item.Description);
         return base.GetDisplayText(value, text);
      }

      // Enum members and numbers match by number.
      private static string Key(object v)
      {
         return Convert.ToString(v is Enum ? Convert.ToInt64(v) : v, System.Globalization.CultureInfo.InvariantCulture);
      }
   }
}
