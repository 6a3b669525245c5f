/*
 * Two tree walk operations that run over the measurement edit form's tree, and both use the form's
 * NodeType to decide which nodes they act on. FillDownValues copies one column value from a chosen
 * source node into every measurement record node visited after it. CheckMsrmntNames acts at each
 * drawing node. It compares the descriptions of the edited measurement records under that sheet
 * with the sheet's other stored measurements. The comparison ignores case, and any clash is passed
 * to ilLIB.ThrowException.
 */
namespace alsaNex
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Windows.Forms;
    using DevExpress.LookAndFeel;
    using DevExpress.Utils;
    using DevExpress.XtraBars;
    using DevExpress.XtraEditors;
    using DevExpress.XtraEditors.Controls;
    using DevExpress.XtraEditors.Repository;
    using DevExpress.XtraTreeList;
    using DevExpress.XtraTreeList.Nodes;
    using DevExpress.XtraTreeList.Nodes.Operations;
    using bririzoLib;
    using bririzoLibrary;
    using bririzoMsrmntsBase;
    using ILStandardLIB;
    using ILVSLib;

    /// <summary>
    /// Попълване с числена стойност надолу
    /// </summary>
    public class FillDownValues : TreeListOperation
    {
        private MsrmntsEditFrm m_MsrmntsEditFrm;
        private TreeListNode m_ValueNode;
        private DevExpress.XtraTreeList.Columns.TreeListColumn m_UpdateClmn;
        /// <summary>
        /// Starts false and is set only in the else branch, so it becomes true once the source node
        /// is reached and then stays true. For nodes visited as A, V (the source), B, C: A is
        /// untouched, V turns the flag on, and B and C get V's value.
        /// </summary>
        private bool doUpdate = false;

        /// <summary>Конструктор</summary>
        public FillDownValues(MsrmntsEditFrm frm, TreeListNode valueNode, DevExpress.XtraTreeList.Columns.TreeListColumn updateClmn)
        {
            m_MsrmntsEditFrm = frm;
            m_ValueNode = valueNode;
            m_UpdateClmn = updateClmn;
        }

        /// <summary>Изпълнява се при всеки възел, обхождащ се.</summary>
        /// <param name="node"></param>
        public override void Execute(TreeListNode node)
        {
            if (doUpdate)
            {
                // Only measurement record nodes are written. Nodes of other types are skipped but
                // do not stop the fill, and the source node itself is never rewritten.
                if (m_MsrmntsEditFrm.NodeType(node) == (int)HostServices.PageTreeNodeType.MsrmntRecord)
                    node.SetValue(m_UpdateClmn, m_ValueNode.GetValue(m_UpdateClmn));
            }
            else
                doUpdate = node == m_ValueNode;
            // The pending edit is ended on every visited node, whether or not it was written.
            node.TreeList.EndCurrentEdit();
        }
    }

    public class CheckMsrmntNames : TreeListOperation
    {
        private MsrmntsEditFrm m_MsrmntsEditFrm;

        /// <summary>Конструктор</summary>
        public CheckMsrmntNames(MsrmntsEditFrm frm)
        {
            m_MsrmntsEditFrm = frm;
        }

        /// <summary>Изпълнява се при всеки възел, обхождащ се.</summary>
        /// <param name="node"></param>
        public override void Execute(TreeListNode node)
        {
            if (m_MsrmntsEditFrm.NodeType(node) == (int)HostServices.PageTreeNodeType.PageDrawing)
            {
                // The sheet id is read as text from the form's tlcId column. The Guid constructor
                // throws if that text is not a Guid.
                Guid sheetId = new Guid(node.GetValue(m_MsrmntsEditFrm.tlcId).ToString());
                // These are the records being edited in the form that belong to this sheet.
                List<IMsrmnt2dTreeNode> editedMsrmnts = m_MsrmntsEditFrm.m_Msrmnts2dEditTree.MsrmntsTreeNodes.ToList().FindAll(
                    msrmnt => msrmnt.NodeType == (int)HostServices.PageTreeNodeType.MsrmntRecord && msrmnt.ParentId == sheetId);
                // These are the sheet's stored measurements, minus any whose Id is also in the
                // edited set, so each edited record is matched against the stored rows it does not
                // replace.
                List<IMsrmnt2dTreeNode> listedMsrmnts = Msrmnts2dIntfc.Msrmnts2dTree(m_MsrmntsEditFrm.m_Proj).GetSheetMsrmntsTreeNodes(sheetId).FindAll(
                    msrmnt => editedMsrmnts.Find(mm => msrmnt.Id == mm.Id) == null);
                foreach (Msrmnt2dTreeNode editedMsrmnt in editedMsrmnts)
                {
                    // Finds stored measurements with a different Id whose description matches the
                    // edited one, ignoring case.
                    List<IMsrmnt2dTreeNode> existMsrmnts = listedMsrmnts.ToList().FindAll(
                        msrmnt => editedMsrmnt.Id != msrmnt.Id && string.Compare(editedMsrmnt.Descr, msrmnt.Descr, true) == 0);
                    // The first clash found is reported with the edited record's description.
                    if (existMsrmnts.Count > 0)
                        ilLIB.ThrowException(editedMsrmnt.Descr);
                }
            }
        }
    }
}
