// Stand-in for the DevExpress WinForms controls: bars become ToolStrips of clickable (and checkable) buttons.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace DevExpress.XtraBars
{
   public enum BarDockStyle { None, Left, Top, Right, Bottom }

   [Flags]
   public enum BarCanDockStyle { Left = 1, Top = 2, Right = 4, Bottom = 8 }

   public enum BarItemVisibility { Always, Never }

   public enum BarButtonStyle { Default, Check }

   public enum BarItemPaintStyle { Standard, CaptionGlyph }

   public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

   public class ItemClickEventArgs : EventArgs
   {
      public ItemClickEventArgs(BarItem item)
      {
         Item = item;
      }
      public BarItem Item { get; }
   }

   public class BarItemImageOptions
   {
      /// <summary>
      /// The stub never draws this image, so buttons show only text. In DevExpress, ImageIndex
      /// picks an image from the manager's Images.
      /// </summary>
      public int ImageIndex { get; set; } = -1;
   }

   // A command; its ToolStripButton is what the bar shows.
   public class BarItem
   {
      internal readonly ToolStripButton Button = new ToolStripButton();
      private BarItemVisibility m_Visibility;

      public BarItem()
      {
         Button.Click += (s, e) => OnClick();
      }

      public string Caption { get { return Button.Text; } set { Button.Text = value; } }
      public string Hint { get { return Button.ToolTipText; } set { Button.ToolTipText = value; } }
      public string Name { get { return Button.Name; } set { Button.Name = value; } }
      public bool Enabled { get { return Button.Enabled; } set { Button.Enabled = value; } }
      public int Id { get; set; }
      /// <summary>
      /// Ignored in this stub, unlike DevExpress, where CaptionGlyph shows both the caption and the
      /// image.
      /// </summary>
      public BarItemPaintStyle PaintStyle { get; set; }
      public BarItemImageOptions ImageOptions { get; } = new BarItemImageOptions();

      public BarItemVisibility Visibility
      {
         get { return m_Visibility; }
         set { m_Visibility = value; Button.Visible = value != BarItemVisibility.Never; }
      }

      public event ItemClickEventHandler ItemClick;

      internal virtual void OnClick()
      {
         if (ItemClick != null)
            ItemClick(this, new ItemClickEventArgs(this));
      }
   }

   public class BarButtonItem : BarItem
   {
      public BarButtonStyle ButtonStyle { get; set; }

      // Pressed state of a check button; a click toggles it before ItemClick.
      public bool Down { get { return Button.Checked; } set { Button.Checked = value; } }

      internal override void OnClick()
      {
         if (ButtonStyle == BarButtonStyle.Check)
            Down = !Down;
         base.OnClick();
      }
   }

   public class LinkPersistInfo
   {
      public LinkPersistInfo(BarItem item, bool beginGroup = false)
      {
         Item = item;
         BeginGroup = beginGroup;
      }
      public BarItem Item { get; }
      public bool BeginGroup { get; }
   }

   public class BarOptions
   {
      public bool AllowQuickCustomization { get; set; }
      public bool DrawDragBorder { get; set; }
      public bool MultiLine { get; set; }
      public bool UseWholeRow { get; set; }
   }

   public class Bar
   {
      internal ToolStrip Strip;

      public string BarName { get; set; }
      public string Text { get; set; }
      public bool Visible { get; set; } = true;
      public BarDockStyle DockStyle { get; set; } = BarDockStyle.Top;
      public BarCanDockStyle CanDockStyle { get; set; }
      public int DockCol { get; set; }
      public int DockRow { get; set; }
      public BarOptions OptionsBar { get; } = new BarOptions();
      public List<LinkPersistInfo> LinksPersistInfo { get; } = new List<LinkPersistInfo>();

      // Appends an item at the end of the bar, also once the bar is shown.
      public void AddItem(BarItem item)
      {
         LinksPersistInfo.Add(new LinkPersistInfo(item));
         if (Strip != null)
            Strip.Items.Add(item.Button);
      }

      internal ToolStrip Build()
      {
         Strip = new ToolStrip { Text = Text, GripStyle = ToolStripGripStyle.Hidden };
         foreach (LinkPersistInfo link in LinksPersistInfo)
         {
            if (link.BeginGroup && Strip.Items.Count > 0)
               Strip.Items.Add(new ToolStripSeparator());
            Strip.Items.Add(link.Item.Button);
         }
         return Strip;
      }
   }

   // The strip where the bars docked on one side of the form go.
   public class BarDockControl : Panel
   {
      public BarManager Manager { get; set; }
   }

   public class BarManager : Component, ISupportInitialize
   {
      public BarManager()
      {
      }

      public BarManager(IContainer container)
      {
         container.Add(this);
      }

      public Form Form { get; set; }
      public Bar MainMenu { get; set; }
      public Bar StatusBar { get; set; }
      public int MaxItemId { get; set; }
      public ImageList Images { get; set; } = new ImageList();
      public List<Bar> Bars { get; } = new List<Bar>();
      public List<BarItem> Items { get; } = new List<BarItem>();
      public List<BarDockControl> DockControls { get; } = new List<BarDockControl>();

      public void BeginInit()
      {
      }

      // Puts each visible bar, as a ToolStrip, into the dock control of its side (or on the form).
      public void EndInit()
      {
         // A bar docked Left or Right is placed at the top here, and DockCol, DockRow and
         // CanDockStyle are not used. DevExpress docks each bar on its own side, at its row and
         // column.
         foreach (Bar bar in Bars.Where(b => b.Visible && b.Strip == null))
         {
            ToolStrip ts = bar.Build();
            DockStyle side = bar.DockStyle == BarDockStyle.Bottom ? DockStyle.Bottom : DockStyle.Top;
            Control host = DockControls.FirstOrDefault(d => d.Dock == side);
            ts.Dock = host == null ? side : DockStyle.Top;
            (host ?? Form)?.Controls.Add(ts);
         }
         foreach (BarDockControl dc in DockControls)
         {
            int size = dc.Controls.OfType<ToolStrip>().Sum(t => t.Height);
            if (dc.Dock == DockStyle.Top || dc.Dock == DockStyle.Bottom)
               dc.Height = size;
            else
               dc.Width = size;
         }
      }
   }
}
