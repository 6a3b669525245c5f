/*
 * Keeps the flat list of nodes behind the 2D measurements tree: page folders, drawings and
 * measurement records, linked to each other through ParentId. LoadTreeData rebuilds the list from
 * the sheet and measurement tables. Update keeps the list in step after one measurement is saved,
 * deleted or duplicated. GetSheetMsrmntsTreeNodes returns the measurement records directly under
 * one drawing. Both of these work on MsrmntsTreeNodes, which LoadTreeData sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.ComponentModel;
using ilLIB = ILVSLib.ilLIB;
using bririzoLib;
using bririzoMsrmntsBase;
using HostServices;
using flexCelMisc;
using ILVSLib;

namespace alsaNex
{
   public class Msrmnts2dTree : MsrmntsTree, IMsrmnts2dTree
   {
      #region Properties
      public BindingList<IMsrmnt2dTreeNode> MsrmntsTreeNodes { get; set; }
      #endregion

      #region Construction, initialization and destruction

      public Msrmnts2dTree(IProjectDomainExt proj)
         : base(proj)
      {
      }
      #endregion

      #region Public methods

      public void Update(IMsrmntBase msrmnt)
      {
         if (msrmnt == null)
            return;
         // update the tree node
         var srchNode = MsrmntsTreeNodes.Where(s => s.Id == msrmnt.MsrmntIdOriginal);
         // With a single row, a deleted row removes its node, a known id updates the node, and an
         // unknown id appends a new node.
         if (msrmnt.TblMsrmnt.Rows.Count == 1)
         {
            if (msrmnt.TblMsrmnt.Rows[0].RowState == DataRowState.Deleted)
               MsrmntsTreeNodes.Remove(srchNode.First());
            else if (srchNode.Count() > 0)
               srchNode.First().UpdateNode(msrmnt as Msrmnt2d, null);
            else
            {
               // A new node takes all its values from UpdateNode rather than from a DataRow.
               Msrmnt2dTreeNode child = new Msrmnt2dTreeNode();
               child.UpdateNode(msrmnt as Msrmnt2d, null);
               MsrmntsTreeNodes.Add(child);
            }
         }
         // renumber
         else if (msrmnt.OperationMode == MeasurementOpMode.MasterDuplicateCreate)
         {
            // The parent is read before the removal, because afterwards the deferred query finds
            // no node; other row counts outside MasterDuplicateCreate leave the list unchanged.
            Guid parentId = srchNode.First().ParentId;
            MsrmntsTreeNodes.Remove(srchNode.First());

            // Renumber is then given the remaining list and the parent whose child was removed.
            Renumber(MsrmntsTreeNodes, parentId);
         }
      }


      public List<IMsrmnt2dTreeNode> GetSheetMsrmntsTreeNodes(Guid sheetId)
      {
         // Returns only measurement records directly under sheetId and skips folders and drawings;
         // the result is a new list, so changing it leaves the tree untouched.
         List<IMsrmnt2dTreeNode> srchNodes = MsrmntsTreeNodes.ToList().FindAll(
            delegate(IMsrmnt2dTreeNode node)
            {
               return (node.NodeType == (int)PageTreeNodeType.MsrmntRecord) && (node.ParentId == sheetId);
            });

         return srchNodes.ToList();
      }

      public int LoadTreeData(DataTable tblSheet, DataTable tblMsrmnt, DataTable tblMsrmnts2d)
      {
         int retVal = 0;
         // get all page folders 
         List<Msrmnt2dTreeNode> folders = tblSheet.AsEnumerable().Where(r =>
            r.Field<string>("ObjType") == CommonInfo.GetObjectTypeDesc(PageTreeNodeType.PageFolder)).Select(folder =>
               new Msrmnt2dTreeNode
               {
                  Id = folder.Field<Guid>("ObjGID"),
                  ParentId = folder.Field<Guid>("ObjParentGID"),
                  Code = "",
                  Descr = folder.Field<string>("FldrDescr"),
                  Pos = folder.Field<int>("ObjPos"),
                  NodeType = (int)PageTreeNodeType.PageFolder
               }).ToList();

         // get all drawings 
         var qrySheets = (from sheet in tblSheet.AsEnumerable() where
                         sheet.Field<string>("ObjType") == CommonInfo.GetDrawingTreeNodeTypeStr(DrawingTreeNodeType.Page) ||
                         sheet.Field<string>("ObjType") == CommonInfo.GetDrawingTreeNodeTypeStr(DrawingTreeNodeType.Rebars)
                         select new Msrmnt2dTreeNode
                         {
                            // Both Page and Rebars drawings become drawing nodes, titled by
                            // DRNGTitle and typed PageDrawing or RebarsDrawing.
                            Id = sheet.Field<Guid>("ObjGID"),
                            ParentId = sheet.Field<Guid>("ObjParentGID"),
                            Code = "",
                            Descr = sheet.Field<string>("DRNGTitle"),
                            Pos = sheet.Field<int>("ObjPos"),
                            NodeType = sheet.Field<string>("ObjType") == CommonInfo.GetDrawingTreeNodeTypeStr(DrawingTreeNodeType.Page) ?
                              (int)PageTreeNodeType.PageDrawing : (int)PageTreeNodeType.RebarsDrawing,
                         }).ToList();

         // Each measurement row goes through the DataRow constructor, so tblMsrmnt must carry
         // every MSRMNT column that constructor reads.
         var qryMsrmnts = (from msrmnt in tblMsrmnt.AsEnumerable() select new Msrmnt2dTreeNode(msrmnt)).ToList();

         // A new list replaces any previous one, so handlers bound to the old BindingList don't
         // see the reload; nodes are added folders first, then drawings, then measurements.
         MsrmntsTreeNodes = new BindingList<IMsrmnt2dTreeNode>();
         foreach (Msrmnt2dTreeNode node in folders)
         {
            MsrmntsTreeNodes.Add(node);
         }

         foreach (Msrmnt2dTreeNode node in qrySheets)
         {
            MsrmntsTreeNodes.Add(node);
         }

         foreach (Msrmnt2dTreeNode node in qryMsrmnts)
         {
            MsrmntsTreeNodes.Add(node);
         }

         return retVal;
      }


      #endregion
   }
}
