using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using bririzoLib;
using HostServices;
using ILVSLib;

namespace bririzoMsrmntsBase
{
   /// <summary>A node of the sheets/measurements tree as the views and the tree dialog see it.</summary>
   public interface IMsrmnt2dTreeNode
   {
      Guid Id { get; }
      Guid ParentId { get; }
      int NodeType { get; }
      string Descr { get; set; }
      string Label { get; set; }
      int Clr { get; set; }
      void UpdateNode(IMsrmntBase msrmnt, DataRow drMsrmnt);
   }

   /// <summary>The tree of folders, sheets and their measurements of a project.</summary>
   public interface IMsrmnts2dTree
   {
      BindingList<IMsrmnt2dTreeNode> MsrmntsTreeNodes { get; set; }
      void Load(int groupId, bool clearSheets);
      /// <summary>Builds the nodes from the sheet tree and the measurements (tblMsrmnt: the ones to show, tblMsrmnts2d: all).</summary>
      int LoadTreeData(DataTable tblSheet, DataTable tblMsrmnt, DataTable tblMsrmnts2d);
      List<IMsrmnt2dTreeNode> GetSheetMsrmntsTreeNodes(Guid sheetId);
      void Update(IMsrmntBase msrmnt);
      void UpdateDescr(BindingList<IMsrmnt2dTreeNode> nodes, Guid msrmntId, string descr);
   }

   /// <summary>A node of the tree: a folder, a sheet or a measurement. Changing its description, colour, line weight or label marks it modified.</summary>
   public class MsrmntTreeNode
   {
      private string m_Descr, m_Label;
      private int m_Clr, m_LineWeight;

      public Guid Id { get; set; }
      public Guid ParentId { get; set; }
      public Guid SheetId { get; set; }
      public Guid OwnerId { get; set; }
      public string Code { get; set; }
      public int Pos { get; set; }
      public int NodeType { get; set; }
      public int LineMode { get; set; }
      public int LinePosition { get; set; }
      public double LineWidth { get; set; }
      public int LineColorTransparency { get; set; }
      public int Visible { get; set; }
      public int MsrmntType { get; set; }
      public Guid CategId { get; set; }
      public Guid CustomMsrmntId { get; set; }
      public double Value { get; set; }
      public string Comments { get; set; }
      public bool IsModified { get; set; }

      public string Descr { get { return m_Descr; } set { Modify(ref m_Descr, value); } }
      public string Label { get { return m_Label; } set { Modify(ref m_Label, value); } }
      public int Clr { get { return m_Clr; } set { Modify(ref m_Clr, value); } }
      public int LineWeight { get { return m_LineWeight; } set { Modify(ref m_LineWeight, value); } }

      private void Modify<T>(ref T field, T value)
      {
         if (!Equals(field, value))
         {
            field = value;
            IsModified = true;
         }
      }

      /// <summary>Takes the measurement's values: from drMsrmnt, or from its row.</summary>
      public virtual void UpdateNode(IMsrmntBase msrmnt, DataRow drMsrmnt)
      {
         DataRow dr = drMsrmnt ?? msrmnt.TblMsrmnt.Rows[0];
         Id = ilLIB.GetGuid(dr["MSRMNTGID"]);
         ParentId = ilLIB.GetGuid(dr["ObjParentGID"]);
         SheetId = ilLIB.GetGuid(dr["MSRMNTDRNGGID"]);
         OwnerId = ilLIB.GetGuid(dr["MSRMNTOwnerGID"]);
         CategId = ilLIB.GetGuid(dr["MSRMNTMCGID"]);
         Code = string.Empty;
         Descr = dr["MSRMNTDescr"].ToString();
         Label = dr["MSRMNTLabel"].ToString();
         Comments = dr["MSRMNTComments"].ToString();
         Pos = ilLIB.o2i(dr["ObjPos"]);
         Clr = ilLIB.o2i(dr["MSRMNTColor"]);
         MsrmntType = ilLIB.o2i(dr["MSRMNTType"]);
         Value = ilLIB.o2d(dr["MSRMNTValue"]);
         NodeType = (int)PageTreeNodeType.MsrmntRecord;
      }
   }

   /// <summary>The tree of a project's folders, sheets and measurements (built by the implementation's LoadTreeData).</summary>
   public class MsrmntsTree
   {
      protected IProjectDomainExt m_Proj;

      public MsrmntsTree(IProjectDomainExt proj)
      {
         m_Proj = proj;
      }

      /// <summary>
      /// Loads the tree: all measurements (groupId 0) or those of the project group groupId; clearSheets leaves out
      /// the folders and sheets without any of them.
      /// </summary>
      public virtual void Load(int groupId, bool clearSheets)
      {
         IMsrmnts2dTree tree = this as IMsrmnts2dTree;
         if (tree == null)
            return;
         DataSet ds = m_Proj.Services.LoadData(m_Proj.OperationId, null, new[] { DataItem.Drawings, DataItem.Measurements }, null,
            new object[] { new DrawingsLoadParams() { FieldsToLoad = "DRNGGID,ObjType,ObjGID,ObjParentGID,ObjPos,FldrDescr,DRNGTitle" } }, ObjectUseMode.View);
         DataTable tblMsrmnts2d = ds.Tables[DataItem.Measurements.ToString()];
         DataTable tblMsrmnt = tblMsrmnts2d;
         if ((groupId != 0) && (groupId == m_Proj.ProjectGroup.Id))
         {
            tblMsrmnt = tblMsrmnts2d.Clone();
            foreach (DataRow dr in tblMsrmnts2d.Rows)
               if (m_Proj.ProjectGroup.Items.Contains(ilLIB.GetGuid(dr["MSRMNTGID"])))
                  tblMsrmnt.ImportRow(dr);
         }
         tree.LoadTreeData(ds.Tables[DataItem.Drawings.ToString()], tblMsrmnt, tblMsrmnts2d);
         if (!clearSheets)
            return;

         HashSet<Guid> used = new HashSet<Guid>();
         Dictionary<Guid, Guid> parents = tree.MsrmntsTreeNodes.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First().ParentId);
         foreach (IMsrmnt2dTreeNode node in tree.MsrmntsTreeNodes.Where(n => n.NodeType == (int)PageTreeNodeType.MsrmntRecord))
            for (Guid id = node.ParentId; used.Add(id) && parents.ContainsKey(id); id = parents[id]) { }
         foreach (IMsrmnt2dTreeNode node in tree.MsrmntsTreeNodes.ToList())
            if ((node.NodeType != (int)PageTreeNodeType.MsrmntRecord) && !used.Contains(node.Id))
               tree.MsrmntsTreeNodes.Remove(node);
      }

      public void UpdateDescr(BindingList<IMsrmnt2dTreeNode> nodes, Guid msrmntId, string descr)
      {
         foreach (IMsrmnt2dTreeNode node in nodes.Where(n => n.Id == msrmntId))
            node.Descr = descr;
      }

      /// <summary>Numbers the children of parentId 1, 2, … in their order.</summary>
      public void Renumber(BindingList<IMsrmnt2dTreeNode> nodes, Guid parentId)
      {
         int pos = 0;
         foreach (MsrmntTreeNode node in nodes.Where(n => n.ParentId == parentId).OfType<MsrmntTreeNode>().OrderBy(n => n.Pos).ToList())
            node.Pos = ++pos;
      }
   }
}
