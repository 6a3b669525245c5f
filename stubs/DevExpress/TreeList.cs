// Stand-in for the DevExpress WinForms controls: a tree grid over a bound list, shown in a DataGridView.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.Nodes.Operations;

namespace DevExpress.XtraTreeList
{
   public delegate void GetSelectImageEventHandler(object sender, GetSelectImageEventArgs e);
   public delegate void GetCustomNodeCellEditEventHandler(object sender, GetCustomNodeCellEditEventArgs e);
   public delegate void GetCustomNodeCellStyleEventHandler(object sender, GetCustomNodeCellStyleEventArgs e);
   public delegate void FocusedNodeChangedEventHandler(object sender, FocusedNodeChangedEventArgs e);
   public delegate void FocusedColumnChangedEventHandler(object sender, FocusedColumnChangedEventArgs e);

   public class NodeEventArgs : EventArgs
   {
      public NodeEventArgs(TreeListNode node)
      {
         Node = node;
      }
      public TreeListNode Node { get; }
   }

   public class GetSelectImageEventArgs : NodeEventArgs
   {
      public GetSelectImageEventArgs(TreeListNode node) : base(node)
      {
      }
      public int NodeImageIndex { get; set; } = -1;
   }

   public class GetCustomNodeCellEditEventArgs : NodeEventArgs
   {
      public GetCustomNodeCellEditEventArgs(TreeListNode node, TreeListColumn column, RepositoryItem item) : base(node)
      {
         Column = column;
         RepositoryItem = item;
      }
      public TreeListColumn Column { get; }
      public RepositoryItem RepositoryItem { get; set; }
   }

   public class GetCustomNodeCellStyleEventArgs : NodeEventArgs
   {
      public GetCustomNodeCellStyleEventArgs(TreeListNode node, TreeListColumn column) : base(node)
      {
         Column = column;
      }
      public TreeListColumn Column { get; }
      public AppearanceObject Appearance { get; } = new AppearanceObject();
   }

   public class FocusedNodeChangedEventArgs : NodeEventArgs
   {
      public FocusedNodeChangedEventArgs(TreeListNode oldNode, TreeListNode node) : base(node)
      {
         OldNode = oldNode;
      }
      public TreeListNode OldNode { get; }
   }

   public class FocusedColumnChangedEventArgs : EventArgs
   {
      public FocusedColumnChangedEventArgs(TreeListColumn oldColumn, TreeListColumn column)
      {
         OldColumn = oldColumn;
         Column = column;
      }
      public TreeListColumn OldColumn { get; }
      public TreeListColumn Column { get; }
   }

   public class TreeListOptionsLayout
   {
      public string LayoutVersion { get; set; }
   }

   public class TreeListOptionsMenu
   {
      public bool ShowExpandCollapseItems { get; set; } = true;
   }

   public class TreeListOptionsNavigation
   {
      public bool AutoMoveRowFocus { get; set; }
      public bool EnterMovesNextColumn { get; set; }
      /// <summary>
      /// In this stub UseTabKey is only stored and Tab keeps the grid's own behaviour. In
      /// DevExpress it makes Tab move focus from cell to cell.
      /// </summary>
      public bool UseTabKey { get; set; }
   }

   public class TreeListOptionsSelection
   {
      public bool InvertSelection { get; set; }
      public bool MultiSelect { get; set; }
   }

   public class TreeListColumnCollection : Collection<TreeListColumn>
   {
      private readonly TreeList m_Tree;

      internal TreeListColumnCollection(TreeList tree)
      {
         m_Tree = tree;
      }

      public void AddRange(TreeListColumn[] columns)
      {
         foreach (TreeListColumn c in columns)
            Add(c);
      }

      protected override void InsertItem(int index, TreeListColumn column)
      {
         column.TreeList = m_Tree;
         base.InsertItem(index, column);
         m_Tree.RefreshView();
      }
   }

   // The selected nodes; changes show in the grid.
   public class TreeListMultiSelection : Collection<TreeListNode>
   {
      private readonly TreeList m_Tree;

      internal TreeListMultiSelection(TreeList tree)
      {
         m_Tree = tree;
      }

      internal void Set(IEnumerable<TreeListNode> nodes)
      {
         List<TreeListNode> list = nodes.Where(n => n != null).Distinct().ToList();
         Items.Clear();
         foreach (TreeListNode n in list)
            Items.Add(n);
      }

      protected override void InsertItem(int index, TreeListNode node)
      {
         if (Contains(node))
            return;
         base.InsertItem(index, node);
         m_Tree.SelectionToGrid();
      }

      protected override void RemoveItem(int index)
      {
         base.RemoveItem(index);
         m_Tree.SelectionToGrid();
      }

      protected override void ClearItems()
      {
         base.ClearItems();
         m_Tree.SelectionToGrid();
      }
   }

   public class TreeListNodesIterator
   {
      private readonly TreeList m_Tree;

      internal TreeListNodesIterator(TreeList tree)
      {
         m_Tree = tree;
      }

      // Executes the operation on every node, in display order, collapsed ones included.
      public void DoOperation(TreeListOperation operation)
      {
         foreach (TreeListNode node in m_Tree.AllNodes())
            operation.Execute(node);
      }
   }

   // The grid the tree is shown in: Enter opens the editor, or closes it and moves on.
   internal class TreeGrid : DataGridView
   {
      internal TreeList Owner;

      protected override bool ProcessDialogKey(Keys keyData)
      {
         if ((keyData & Keys.KeyCode) == Keys.Enter)
            return Owner.HandleEnter(keyData, true);
         return base.ProcessDialogKey(keyData);
      }

      // Reached after KeyDown was raised, when Enter came as an input key.
      protected override bool ProcessDataGridViewKey(KeyEventArgs e)
      {
         if (e.KeyCode == Keys.Enter)
            return Owner.HandleEnter(e.KeyData, false);
         return base.ProcessDataGridViewKey(e);
      }
   }

   // The bound list (DataSource) becomes nodes: KeyFieldName and ParentFieldName give the hierarchy, items whose
   // parent is RootValue (or not in the list) are roots. Values are read and written through the items' properties.
   // The model works without the grid being shown; the grid (a first column for the tree, then the visible
   // columns) is refilled from it whenever it changes.
   public class TreeList : Control, ISupportInitialize
   {
      private static readonly Dictionary<string, PropertyInfo> s_Props = new Dictionary<string, PropertyInfo>();
      private readonly TreeGrid m_Grid;
      private readonly List<TreeListNode> m_Nodes = new List<TreeListNode>();
      private List<TreeListNode> m_Rows = new List<TreeListNode>();
      private List<TreeListNode> m_ById = new List<TreeListNode>();
      private HashSet<object> m_ExpandedKeys = new HashSet<object>();
      private object m_DataSource;
      private string m_KeyFieldName = "";
      private string m_ParentFieldName = "";
      private object m_RootValue;
      private bool m_Dirty;
      private bool m_Syncing;
      private int m_Lock;
      private TreeListNode m_Focused;
      private TreeListColumn m_FocusedColumn;
      private readonly TreeListMultiSelection m_Selection;

      public TreeList()
      {
         Columns = new TreeListColumnCollection(this);
         m_Selection = new TreeListMultiSelection(this);
         NodesIterator = new TreeListNodesIterator(this);
         m_Grid = new TreeGrid
         {
            Owner = this, Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
         };
         m_Grid.HandleCreated += (s, e) => RefreshView();
         m_Grid.KeyDown += (s, e) => OnKeyDown(e);
         m_Grid.CellClick += Grid_CellClick;
         m_Grid.CurrentCellChanged += Grid_CurrentCellChanged;
         m_Grid.SelectionChanged += (s, e) => { if (!m_Syncing) m_Selection.Set(m_Grid.SelectedRows.Cast<DataGridViewRow>().Select(r => m_Rows[r.Index])); };
         m_Grid.CellBeginEdit += Grid_CellBeginEdit;
         m_Grid.CellEndEdit += (s, e) => WriteCell(e.RowIndex, e.ColumnIndex);
         m_Grid.DataError += (s, e) => e.ThrowException = false;
         Controls.Add(m_Grid);
      }

      #region Properties
      public TreeListColumnCollection Columns { get; }
      public List<RepositoryItem> RepositoryItems { get; } = new List<RepositoryItem>();
      public TreeListMultiSelection Selection { get { EnsureNodes(); return m_Selection; } }
      public TreeListNodesIterator NodesIterator { get; }
      public TreeListOptionsLayout OptionsLayout { get; } = new TreeListOptionsLayout();
      public TreeListOptionsMenu OptionsMenu { get; } = new TreeListOptionsMenu();
      public TreeListOptionsNavigation OptionsNavigation { get; } = new TreeListOptionsNavigation();
      public TreeListOptionsSelection OptionsSelection { get; } = new TreeListOptionsSelection();

      public object DataSource
      {
         get { return m_DataSource; }
         set
         {
            if (m_DataSource is IBindingList)
               ((IBindingList)m_DataSource).ListChanged -= DataSource_ListChanged;
            m_DataSource = value;
            if (value is IBindingList)
               ((IBindingList)value).ListChanged += DataSource_ListChanged;
            DataChanged();
         }
      }

      public string KeyFieldName { get { return m_KeyFieldName; } set { m_KeyFieldName = value ?? ""; DataChanged(); } }
      public string ParentFieldName { get { return m_ParentFieldName; } set { m_ParentFieldName = value ?? ""; DataChanged(); } }
      public object RootValue { get { return m_RootValue; } set { m_RootValue = value; DataChanged(); } }

      // The root nodes.
      public List<TreeListNode> Nodes { get { EnsureNodes(); return m_Nodes; } }

      public List<TreeListColumn> VisibleColumns
      {
         get { return Columns.Where(c => c.Visible).OrderBy(c => c.m_VisibleIndex).ToList(); }
      }

      public TreeListNode FocusedNode
      {
         get { EnsureNodes(); return m_Focused; }
         set { EnsureNodes(); SetFocus(value, m_FocusedColumn, true, true); }
      }

      public TreeListColumn FocusedColumn
      {
         get { EnsureNodes(); return m_FocusedColumn; }
         set { EnsureNodes(); SetFocus(m_Focused, value, false, true); }
      }
      #endregion

      #region Events
      public event GetSelectImageEventHandler GetSelectImage;
      public event GetCustomNodeCellEditEventHandler CustomNodeCellEdit;
      public event GetCustomNodeCellStyleEventHandler NodeCellStyle;
      public event CancelEventHandler ShowingEditor;
      public event FocusedNodeChangedEventHandler FocusedNodeChanged;
      public event FocusedColumnChangedEventHandler FocusedColumnChanged;
      #endregion

      #region Methods
      public void BeginInit()
      {
         BeginUpdate();
      }

      public void EndInit()
      {
         EndUpdate();
      }

      public void BeginUpdate()
      {
         m_Lock++;
      }

      public void EndUpdate()
      {
         if (m_Lock > 0 && --m_Lock == 0)
            RefreshView();
      }

      // Builds the nodes from the data source now.
      public void ForceInitialize()
      {
         EnsureNodes();
      }

      public void ClearNodes()
      {
         m_Nodes.Clear();
         m_ById.Clear();
         m_Dirty = false;
         m_Selection.Set(new TreeListNode[0]);
         SetFocus(null, m_FocusedColumn, true, false);
         RefreshView();
      }

      public void ClearSorting()
      {
         foreach (TreeListColumn c in Columns)
            c.m_SortOrder = SortOrder.None;
         DataChanged();
      }

      public void ExpandAll()
      {
         foreach (TreeListNode n in AllNodes())
            n.m_Expanded = true;
         RefreshView();
      }

      public void CollapseAll()
      {
         foreach (TreeListNode n in AllNodes())
            n.m_Expanded = false;
         RefreshView();
      }

      // Focuses the next node on screen (expanded parents only).
      public void MoveNext()
      {
         List<TreeListNode> rows = VisibleNodes();
         int i = rows.IndexOf(FocusedNode);
         if (i + 1 < rows.Count)
            FocusedNode = rows[i + 1];
      }

      // Saves the value being edited to the node.
      public void PostEditor()
      {
         if (m_Grid.IsCurrentCellInEditMode)
            m_Grid.EndEdit();
      }

      public void CloseEditor()
      {
         PostEditor();
      }

      public void EndCurrentEdit()
      {
         PostEditor();
      }

      protected override void OnContextMenuStripChanged(EventArgs e)
      {
         base.OnContextMenuStripChanged(e);
         m_Grid.ContextMenuStrip = ContextMenuStrip;
      }
      #endregion

      #region Model
      internal List<TreeListNode> AllNodes()
      {
         List<TreeListNode> res = new List<TreeListNode>();
         AddNodes(res, Nodes, false);
         return res;
      }

      private List<TreeListNode> VisibleNodes()
      {
         List<TreeListNode> res = new List<TreeListNode>();
         AddNodes(res, Nodes, true);
         return res;
      }

      private static void AddNodes(List<TreeListNode> res, List<TreeListNode> nodes, bool expandedOnly)
      {
         foreach (TreeListNode n in nodes)
         {
            res.Add(n);
            if (!expandedOnly || n.m_Expanded)
               AddNodes(res, n.Nodes, expandedOnly);
         }
      }

      internal void DataChanged()
      {
         m_Dirty = true;
         RefreshView();
      }

      private void DataSource_ListChanged(object sender, ListChangedEventArgs e)
      {
         if (e.ListChangedType == ListChangedType.ItemChanged && !m_Dirty && e.NewIndex < m_ById.Count)
            RefreshNode(m_ById[e.NewIndex]);
         else if (e.ListChangedType != ListChangedType.ItemChanged)
            DataChanged();
      }

      private object KeyOf(TreeListNode n)
      {
         return (m_KeyFieldName.Length > 0 ? n.GetValue(m_KeyFieldName) : null) ?? n.Id;
      }

      // Rebuilds the nodes from the data source, keeping expanded, focused and selected nodes by key (a focused node gone: its parent).
      private void EnsureNodes()
      {
         if (!m_Dirty)
            return;
         m_Dirty = false;
         foreach (TreeListNode n in m_ById)
            if (n.m_Expanded)
               m_ExpandedKeys.Add(KeyOf(n));
            else
               m_ExpandedKeys.Remove(KeyOf(n));
         object focusKey = m_Focused == null ? null : KeyOf(m_Focused);
         object parentKey = m_Focused == null || m_Focused.ParentNode == null ? null : KeyOf(m_Focused.ParentNode);
         List<object> selKeys = m_Selection.Select(KeyOf).ToList();

         IEnumerable list = m_DataSource is IListSource ? ((IListSource)m_DataSource).GetList() : m_DataSource as IEnumerable;
         m_ById = (list ?? new object[0]).Cast<object>().Select((o, i) => new TreeListNode(this, o, i)).ToList();
         Dictionary<object, TreeListNode> byKey = new Dictionary<object, TreeListNode>();
         foreach (TreeListNode n in m_ById)
            if (!byKey.ContainsKey(KeyOf(n)))
               byKey.Add(KeyOf(n), n);
         m_Nodes.Clear();
         foreach (TreeListNode n in m_ById)
         {
            object p = m_ParentFieldName.Length > 0 ? n.GetValue(m_ParentFieldName) : null;
            TreeListNode parent;
            if (p != null && !Equals(p, m_RootValue) && byKey.TryGetValue(p, out parent) && parent != n)
            {
               n.ParentNode = parent;
               parent.Nodes.Add(n);
            }
            else
               m_Nodes.Add(n);
         }
         List<TreeListColumn> sortCols = Columns.Where(c => c.SortOrder != SortOrder.None).ToList();
         if (sortCols.Count > 0)
            Sort(m_Nodes, sortCols);
         foreach (TreeListNode n in m_ById)
            n.m_Expanded = m_ExpandedKeys.Contains(KeyOf(n));

         m_Selection.Set(m_ById.Where(n => selKeys.Contains(KeyOf(n))));
         TreeListNode focus = m_ById.FirstOrDefault(n => Equals(KeyOf(n), focusKey)) ?? m_ById.FirstOrDefault(n => Equals(KeyOf(n), parentKey)) ?? m_Nodes.FirstOrDefault();
         SetFocus(focus, m_FocusedColumn ?? VisibleColumns.FirstOrDefault(), m_Selection.Count == 0, false);
      }

      private static void Sort(List<TreeListNode> nodes, List<TreeListColumn> cols)
      {
         IOrderedEnumerable<TreeListNode> sorted = nodes.OrderBy(n => 0);
         foreach (TreeListColumn c in cols)
            sorted = c.SortOrder == SortOrder.Ascending ? sorted.ThenBy(n => n.GetValue(c), ValueComparer.Instance)
                                                        : sorted.ThenByDescending(n => n.GetValue(c), ValueComparer.Instance);
         List<TreeListNode> res = sorted.ToList();
         nodes.Clear();
         nodes.AddRange(res);
         foreach (TreeListNode n in nodes)
            Sort(n.Nodes, cols);
      }

      private class ValueComparer : IComparer<object>
      {
         public static readonly ValueComparer Instance = new ValueComparer();

         public int Compare(object a, object b)
         {
            if (a is IComparable && b != null && a.GetType() == b.GetType())
               return ((IComparable)a).CompareTo(b);
            return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCulture);
         }
      }

      private void SetFocus(TreeListNode node, TreeListColumn column, bool select, bool toGrid)
      {
         TreeListNode oldNode = m_Focused;
         TreeListColumn oldColumn = m_FocusedColumn;
         m_Focused = node;
         m_FocusedColumn = column;
         if (select)
            m_Selection.Set(new[] { node });
         if (toGrid)
         {
            bool hidden = false;
            for (TreeListNode p = node?.ParentNode; p != null; p = p.ParentNode)
               if (!p.m_Expanded)
                  hidden = p.m_Expanded = true;
            if (hidden)
               RefreshView();
            FocusToGrid();
            SelectionToGrid();
         }
         if (oldNode != node)
            FocusedNodeChanged?.Invoke(this, new FocusedNodeChangedEventArgs(oldNode, node));
         if (oldColumn != column)
            FocusedColumnChanged?.Invoke(this, new FocusedColumnChangedEventArgs(oldColumn, column));
      }

      private static PropertyInfo Property(Type type, string name)
      {
         string key = type.AssemblyQualifiedName + "|" + name;
         PropertyInfo p;
         if (!s_Props.TryGetValue(key, out p))
            s_Props[key] = p = new[] { type }.Concat(type.GetInterfaces())
               .SelectMany(t => t.GetProperties()).FirstOrDefault(x => x.Name == name && x.GetIndexParameters().Length == 0);
         return p;
      }

      internal object GetNodeValue(TreeListNode node, string field)
      {
         PropertyInfo p = node.m_Data == null || string.IsNullOrEmpty(field) ? null : Property(node.m_Data.GetType(), field);
         return p == null ? null : p.GetValue(node.m_Data, null);
      }

      internal void SetNodeValue(TreeListNode node, string field, object value)
      {
         PropertyInfo p = node.m_Data == null || string.IsNullOrEmpty(field) ? null : Property(node.m_Data.GetType(), field);
         if (p == null || !p.CanWrite)
            return;
         p.SetValue(node.m_Data, ConvertTo(value, p.PropertyType), null);
         RefreshNode(node);
      }

      private static object ConvertTo(object value, Type type)
      {
         Type t = Nullable.GetUnderlyingType(type) ?? type;
         if (value == null || value == DBNull.Value || ((value as string) == "" && t != typeof(string)))
            return type.IsValueType && t == type ? Activator.CreateInstance(type) : null;
         if (t.IsInstanceOfType(value))
            return value;
         if (t == typeof(string))
            return Convert.ToString(value, CultureInfo.CurrentCulture);
         if (t.IsEnum && !(value is string))
            return Enum.ToObject(t, value);
         TypeConverter conv = TypeDescriptor.GetConverter(t);
         if (conv.CanConvertFrom(value.GetType()))
            return conv.ConvertFrom(null, CultureInfo.CurrentCulture, value);
         return Convert.ChangeType(value, t, CultureInfo.CurrentCulture);
      }

      internal string FieldOf(object column)
      {
         if (column is TreeListColumn)
            return ((TreeListColumn)column).FieldName;
         if (column is int)
            return Columns[(int)column].FieldName;
         return column as string;
      }

      private RepositoryItem CellEdit(TreeListNode node, TreeListColumn column)
      {
         GetCustomNodeCellEditEventArgs e = new GetCustomNodeCellEditEventArgs(node, column, column.ColumnEdit);
         CustomNodeCellEdit?.Invoke(this, e);
         return e.RepositoryItem;
      }

      private static string Format(object value)
      {
         return value is IFormattable ? ((IFormattable)value).ToString(null, CultureInfo.CurrentCulture) : Convert.ToString(value);
      }
      #endregion

      #region Grid
      // Refills the grid from the nodes (unless updates are locked or the grid has no window yet).
      internal void RefreshView()
      {
         if (m_Lock > 0 || !m_Grid.IsHandleCreated)
            return;
         EnsureNodes();
         m_Syncing = true;
         try
         {
            m_Grid.Rows.Clear();
            m_Grid.Columns.Clear();
            m_Grid.MultiSelect = OptionsSelection.MultiSelect;
            m_Grid.Columns.Add(new DataGridViewTextBoxColumn { ReadOnly = true, FillWeight = 30, SortMode = DataGridViewColumnSortMode.NotSortable });
            foreach (TreeListColumn c in VisibleColumns)
               m_Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c.Caption, SortMode = DataGridViewColumnSortMode.NotSortable });
            foreach (TreeListNode n in m_ById)
               n.m_Row = -1;
            m_Rows = VisibleNodes();
            for (int i = 0; i < m_Rows.Count; i++)
            {
               m_Rows[i].m_Row = m_Grid.Rows.Add();
               FillRow(m_Rows[i]);
            }
         }
         finally
         {
            m_Syncing = false;
         }
         FocusToGrid();
         SelectionToGrid();
      }

      internal void RefreshNode(TreeListNode node)
      {
         if (m_Lock == 0 && node.m_Row >= 0 && node.m_Row < m_Grid.Rows.Count)
            FillRow(node);
      }

      private void FillRow(TreeListNode node)
      {
         bool syncing = m_Syncing;
         m_Syncing = true;
         DataGridViewRow row = m_Grid.Rows[node.m_Row];
         // This stub raises GetSelectImage but never reads NodeImageIndex, so no image appears
         // beside the node; DevExpress draws the image at that index from the tree's select image
         // list.
         GetSelectImage?.Invoke(this, new GetSelectImageEventArgs(node));
         // This stub draws the tree column as text: four spaces per level, then "[+]" or "[-]" for
         // a node with children. DevExpress draws tree lines and expand buttons instead.
         row.Cells[0].Value = new string(' ', 4 * node.Level) + (node.HasChildren ? (node.m_Expanded ? "[-]" : "[+]") : "");
         List<TreeListColumn> cols = VisibleColumns;
         for (int i = 0; i < cols.Count; i++)
         {
            DataGridViewCell cell = row.Cells[i + 1];
            RepositoryItem ri = CellEdit(node, cols[i]);
            object v = node.GetValue(cols[i]);
            GetCustomNodeCellStyleEventArgs st = new GetCustomNodeCellStyleEventArgs(node, cols[i]);
            NodeCellStyle?.Invoke(this, st);
            if (ri is RepositoryItemColorEdit && v != null)
               st.Appearance.BackColor = ToColor(v);
            string text = ri is RepositoryItemColorEdit ? "" : Format(v);
            cell.Value = ri == null ? text : ri.GetDisplayText(v, text);
            // Only the back and fore colours that NodeCellStyle handlers set on the appearance
            // reach the grid cell in this stub. DevExpress applies the whole appearance when it
            // paints the cell.
            cell.Style.BackColor = st.Appearance.BackColor;
            cell.Style.ForeColor = st.Appearance.ForeColor;
         }
         m_Syncing = syncing;
      }

      private static Color ToColor(object v)
      {
         Color c = v is Color ? (Color)v : Color.FromArgb(Convert.ToInt32(v));
         return Color.FromArgb(255, c);
      }

      private TreeListColumn GridColumn(int index)
      {
         List<TreeListColumn> cols = VisibleColumns;
         return index > 0 && index <= cols.Count ? cols[index - 1] : null;
      }

      private void FocusToGrid()
      {
         if (m_Syncing || m_Focused == null || m_Focused.m_Row < 0 || m_Focused.m_Row >= m_Grid.Rows.Count)
            return;
         int col = Math.Max(1, VisibleColumns.IndexOf(m_FocusedColumn) + 1);
         if (col >= m_Grid.ColumnCount)
            return;
         m_Syncing = true;
         try
         {
            m_Grid.CurrentCell = m_Grid[col, m_Focused.m_Row];
         }
         finally
         {
            m_Syncing = false;
         }
      }

      internal void SelectionToGrid()
      {
         if (m_Syncing || !m_Grid.IsHandleCreated || m_Lock > 0)
            return;
         m_Syncing = true;
         try
         {
            m_Grid.ClearSelection();
            foreach (TreeListNode n in m_Selection)
               if (n.m_Row >= 0 && n.m_Row < m_Grid.Rows.Count)
                  m_Grid.Rows[n.m_Row].Selected = true;
         }
         finally
         {
            m_Syncing = false;
         }
      }

      // A click on the first column opens or closes the node (after the click is done with the grid).
      private void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
      {
         if (e.ColumnIndex == 0 && e.RowIndex >= 0 && e.RowIndex < m_Rows.Count && m_Rows[e.RowIndex].HasChildren)
         {
            TreeListNode node = m_Rows[e.RowIndex];
            m_Grid.BeginInvoke((MethodInvoker)(() => node.Expanded = !node.Expanded));
         }
      }

      private void Grid_CurrentCellChanged(object sender, EventArgs e)
      {
         DataGridViewCell cell = m_Grid.CurrentCell;
         if (m_Syncing || cell == null || cell.RowIndex >= m_Rows.Count)
            return;
         SetFocus(m_Rows[cell.RowIndex], GridColumn(cell.ColumnIndex) ?? m_FocusedColumn, false, false);
      }

      // ShowingEditor may refuse; colours and combos are picked in a dialog or menu instead of typed.
      private void Grid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
      {
         TreeListNode node = e.RowIndex < m_Rows.Count ? m_Rows[e.RowIndex] : null;
         TreeListColumn col = GridColumn(e.ColumnIndex);
         CancelEventArgs ce = new CancelEventArgs(node == null || col == null);
         if (!ce.Cancel)
            ShowingEditor?.Invoke(this, ce);
         e.Cancel = true;
         if (ce.Cancel)
            return;
         RepositoryItem ri = CellEdit(node, col);
         if (ri is RepositoryItemColorEdit)
            using (ColorDialog dlg = new ColorDialog())
            {
               object v = node.GetValue(col);
               if (v != null)
                  dlg.Color = ToColor(v);
               if (dlg.ShowDialog(this) == DialogResult.OK)
                  node.SetValue(col, ((RepositoryItemColorEdit)ri).StoreColorAsInteger ? (object)dlg.Color.ToArgb() : dlg.Color);
            }
         else if (ri is RepositoryItemImageComboBox)
         {
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (ImageComboBoxItem item in ((RepositoryItemImageComboBox)ri).Items)
            {
               object value = item.Value;
               menu.Items.Add(item.Description, null, (s, a) => node.SetValue(col, value));
            }
            Rectangle r = m_Grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            menu.Show(m_Grid, r.Left, r.Bottom);
         }
         else
         {
            m_Syncing = true;
            m_Grid[e.ColumnIndex, e.RowIndex].Value = Format(node.GetValue(col));
            m_Syncing = false;
            e.Cancel = false;
         }
      }

      private void WriteCell(int row, int column)
      {
         TreeListColumn col = GridColumn(column);
         if (m_Syncing || col == null || row >= m_Rows.Count)
            return;
         TreeListNode node = m_Rows[row];
         string text = Convert.ToString(m_Grid[column, row].Value);
         // When the typed text can't be converted to the property's type, this stub drops it
         // silently and the row is refilled with the old value. DevExpress, by default, reports
         // the invalid value and keeps the editor open.
         try
         {
            if (text != Format(node.GetValue(col)))
               node.SetValue(col, text);
         }
         catch (Exception)
         {
         }
         RefreshNode(node);
      }

      // Enter: the form's KeyDown first; then, when editing, save and (EnterMovesNextColumn) go to the next
      // column, else open the editor.
      internal bool HandleEnter(Keys keyData, bool raiseKeyDown)
      {
         KeyEventArgs e = new KeyEventArgs(keyData);
         if (raiseKeyDown)
            OnKeyDown(e);
         if (e.Handled)
            return true;
         if (!m_Grid.IsCurrentCellInEditMode)
            m_Grid.BeginEdit(true);
         else
         {
            PostEditor();
            List<TreeListColumn> cols = VisibleColumns;
            int i = cols.IndexOf(FocusedColumn);
            if (!OptionsNavigation.EnterMovesNextColumn || cols.Count == 0)
               return true;
            if (i + 1 < cols.Count)
               FocusedColumn = cols[i + 1];
            else if (OptionsNavigation.AutoMoveRowFocus)
            {
               MoveNext();
               FocusedColumn = cols[0];
            }
         }
         return true;
      }
      #endregion
   }
}

namespace DevExpress.XtraTreeList.Columns
{
   public class TreeListOptionsColumn
   {
      public bool ShowInCustomizationForm { get; set; } = true;
      public bool ShowInExpressionEditor { get; set; } = true;
   }

   public class TreeListColumn
   {
      internal int m_VisibleIndex = -1;
      internal SortOrder m_SortOrder;
      private bool m_Visible;

      public string Name { get; set; }
      public string Caption { get; set; }
      public string FieldName { get; set; }
      public RepositoryItem ColumnEdit { get; set; }
      public TreeListOptionsColumn OptionsColumn { get; } = new TreeListOptionsColumn();
      public TreeList TreeList { get; internal set; }

      public bool Visible
      {
         get { return m_Visible; }
         set
         {
            m_Visible = value;
            if (value && m_VisibleIndex < 0)
               m_VisibleIndex = int.MaxValue;
            TreeList?.RefreshView();
         }
      }

      // Position among the tree's visible columns, -1 when hidden.
      public int VisibleIndex
      {
         get { return TreeList != null ? TreeList.VisibleColumns.IndexOf(this) : (m_Visible ? m_VisibleIndex : -1); }
         set
         {
            m_VisibleIndex = value;
            m_Visible = value >= 0;
            TreeList?.RefreshView();
         }
      }

      public SortOrder SortOrder
      {
         get { return m_SortOrder; }
         set { m_SortOrder = value; TreeList?.DataChanged(); }
      }
   }
}

namespace DevExpress.XtraTreeList.Nodes
{
   public class TreeListNode
   {
      internal readonly object m_Data;
      internal bool m_Expanded;
      internal int m_Row = -1;

      internal TreeListNode(TreeList tree, object data, int id)
      {
         TreeList = tree;
         m_Data = data;
         Id = id;
      }

      // Index of the node's item in the data source.
      public int Id { get; }
      public TreeList TreeList { get; }
      public TreeListNode ParentNode { get; internal set; }
      public List<TreeListNode> Nodes { get; } = new List<TreeListNode>();
      public bool HasChildren { get { return Nodes.Count > 0; } }
      public int Level { get { return ParentNode == null ? 0 : ParentNode.Level + 1; } }

      public bool Expanded
      {
         get { return m_Expanded; }
         set { m_Expanded = value; TreeList.RefreshView(); }
      }

      // By column, field name or column index.
      public object GetValue(object column)
      {
         return TreeList.GetNodeValue(this, TreeList.FieldOf(column));
      }

      // Writes to the bound item's property, converting the value to its type.
      public void SetValue(object column, object value)
      {
         TreeList.SetNodeValue(this, TreeList.FieldOf(column), value);
      }
   }
}

namespace DevExpress.XtraTreeList.Nodes.Operations
{
   public abstract class TreeListOperation
   {
      public abstract void Execute(TreeListNode node);
   }
}
