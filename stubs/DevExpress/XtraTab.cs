// Stand-in for the DevExpress WinForms controls: a tab control of panels with a ToolStrip of page headers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.XtraTab
{
   public delegate void TabPageChangedEventHandler(object sender, TabPageChangedEventArgs e);

   public class TabPageChangedEventArgs : EventArgs
   {
      public TabPageChangedEventArgs(XtraTabPage prevPage, XtraTabPage page)
      {
         PrevPage = prevPage;
         Page = page;
      }
      public XtraTabPage PrevPage { get; }
      public XtraTabPage Page { get; }
   }

   public class XtraTabPage : Panel
   {
      internal readonly ToolStripButton Header = new ToolStripButton();
      private bool m_PageVisible = true;

      public XtraTabPage()
      {
         Dock = DockStyle.Fill;
         Visible = false;
      }

      public override string Text
      {
         get { return base.Text; }
         set { base.Text = value; Header.Text = value; }
      }

      // Whether the page has a header; a hidden selected page gives way to the first visible one.
      public bool PageVisible
      {
         get { return m_PageVisible; }
         set
         {
            m_PageVisible = value;
            Header.Visible = value;
            XtraTabControl tc = Parent as XtraTabControl;
            if (!value && tc != null && tc.SelectedTabPage == this)
               tc.SelectedTabPage = tc.TabPages.FirstOrDefault(p => p.PageVisible);
         }
      }
   }

   public class XtraTabPageCollection : IEnumerable<XtraTabPage>
   {
      private readonly List<XtraTabPage> m_Pages = new List<XtraTabPage>();
      private readonly XtraTabControl m_Owner;

      internal XtraTabPageCollection(XtraTabControl owner)
      {
         m_Owner = owner;
      }

      public int Count { get { return m_Pages.Count; } }

      public XtraTabPage this[int index] { get { return m_Pages[index]; } }

      public XtraTabPage Add()
      {
         XtraTabPage page = new XtraTabPage();
         Add(page);
         return page;
      }

      public void Add(XtraTabPage page)
      {
         m_Pages.Add(page);
         m_Owner.AddPage(page);
      }

      public IEnumerator<XtraTabPage> GetEnumerator()
      {
         return m_Pages.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }
   }

   public class XtraTabControl : Panel, ISupportInitialize
   {
      /// <summary>
      /// Page headers here are ToolStripButtons in a strip docked at the top, checked only for the
      /// selected page; DevExpress paints its own tab headers instead.
      /// </summary>
      private readonly ToolStrip m_Headers = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
      private XtraTabPage m_Selected;
      private DefaultBoolean m_ShowTabHeader;

      public XtraTabControl()
      {
         TabPages = new XtraTabPageCollection(this);
         Controls.Add(m_Headers);
      }

      public XtraTabPageCollection TabPages { get; }

      public event TabPageChangedEventHandler SelectedPageChanged;

      public DefaultBoolean ShowTabHeader
      {
         get { return m_ShowTabHeader; }
         set { m_ShowTabHeader = value; m_Headers.Visible = value != DefaultBoolean.False; }
      }

      // Shows the page alone and raises SelectedPageChanged.
      public XtraTabPage SelectedTabPage
      {
         get { return m_Selected; }
         set
         {
            if (value == m_Selected)
               return;
            XtraTabPage prev = m_Selected;
            m_Selected = value;
            foreach (XtraTabPage page in TabPages)
            {
               page.Visible = page == value;
               page.Header.Checked = page == value;
            }
            SelectedPageChanged?.Invoke(this, new TabPageChangedEventArgs(prev, value));
         }
      }

      internal void AddPage(XtraTabPage page)
      {
         Controls.Add(page);
         page.BringToFront();
         m_Headers.Items.Add(page.Header);
         page.Header.Click += (s, e) => SelectedTabPage = page;
         if (m_Selected == null)
            SelectedTabPage = page;
      }

      public void BeginInit()
      {
      }

      public void EndInit()
      {
      }
   }
}
