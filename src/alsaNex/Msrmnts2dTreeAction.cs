/*
 * Provides measurement actions for a DevExpress tree of drawings, sheets and measurement records.
 * MsrmntEditRenumber runs as a TreeListOperation: for each measurement record it visits, it fills
 * the edit form's shared fields, evaluates a formula over them and writes the result into the
 * description column. Msrmnts2dEditTree clears modified flags after every load.
 * Msrmnts2dTreeAction turns selected record nodes into info objects, which ConvertList copies into
 * MsrmntActionInfo items.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using HostServices; using Activatar;
using bririzoLib;
using bririzoProject;
using bririzoMsrmntsBase;
using bririzoDrawings;

using VectorDraw.Professional.ActionUtilities;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.PropertyWindows.TreeView;
using VectorDraw.Professional.Constants;
using VectorDraw.Geometry;
using VectorDraw.Serialize;

using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.Nodes.Operations;
using DevExpress.XtraTreeList.StyleFormatConditions;

namespace alsaNex
{
	/// <summary>
	/// Holds the sheet, identity, type and display text of one measurement, as filled by
	/// ConvertList.
	/// </summary>
	public class MsrmntActionInfo
	{
		public System.Guid SheetId { get; set; }
		public System.Guid MsrmntId { get; set; }
		public int MsrmntType { get; set; }
		public string MsrmntDescr { get; set; }
		public string MsrmntLabel { get; set; }
	}
	//------------------------------------------------------------
	public class Msrmnts2dEditAction : Msrmnts2dTreeAction
	{
		public Msrmnts2dEditAction(bririzoLib.IProjectDomainExt proj, TreeList treeList) : base (proj, treeList)
		{
		}
	}
	//------------------------------------------------------------	
	public class MsrmntEditRenumber : TreeListOperation
	{
		MsrmntsEditFrm m_MsrmntsEditFrm;
		TreeListColumn m_DescrClmn;
		EvaluateOnXls.EvalOnXls m_Eval;

		/// <summary>
		/// Counts only measurement record nodes, so the first record gets 1; it is never reset, so
		/// reusing an instance continues the numbering.
		/// </summary>
		int m_Counter = 0;

		public MsrmntEditRenumber(MsrmntsEditFrm frm, TreeListColumn descrClmn, string formula)
		{
			m_MsrmntsEditFrm = frm;
			m_DescrClmn = descrClmn;
			// The evaluator is built once over the form's Fields collection, which Execute refills
			// for each node before calling Calc.
			m_Eval = new EvaluateOnXls.EvalOnXls(formula, m_MsrmntsEditFrm.Fields);
		}

		public override void Execute(TreeListNode node) 
		{
			// Other node types return before the counter moves, so drawings and sheets do not use
			// up numbers.
			if (m_MsrmntsEditFrm.NodeType(node) != (int) PageTreeNodeType.MsrmntRecord) return;
			
			m_Counter++;

			DataTable msrmnts = m_MsrmntsEditFrm.m_Proj.MdtrExec(ProjMdtrActions.GetMeasurements2dTable, null, false) as DataTable;

			foreach (EvaluateOnXls.EvalOnXlsAppFld fld in m_MsrmntsEditFrm.Fields)
			{
				// The first matching rule wins: "Counter" must match exactly and by case, while
				// the other prefixes ignore case. Drng_ reads the grandparent's description and
				// Sheet_ the parent's, so a record must sit two levels below its drawing.
				if (string.Compare(fld.Code, "Counter") == 0) fld.Value = m_Counter;
				else if (fld.Code.IndexOf("Proj", StringComparison.InvariantCultureIgnoreCase) == 0)
					fld.Value = m_MsrmntsEditFrm.m_Proj.ProjectData.Rows[0][fld.Code];
				else if (fld.Code.IndexOf("Drng_", StringComparison.InvariantCultureIgnoreCase) == 0)
					fld.Value = node.ParentNode.ParentNode.GetValue("Descr");
				else if (fld.Code.IndexOf("Sheet_", StringComparison.InvariantCultureIgnoreCase) == 0)
					fld.Value = node.ParentNode.GetValue("Descr");
				else if (fld.Code.IndexOf("MSRMNT", StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					// The measurement row is looked up by the node's Id; anything other than
					// exactly one match sets the field to "MNF".
					var rows = msrmnts.Select("MSRMNTGID = '" + node.GetValue("Id").ToString() + "'");

					if (rows.Length == 1) 
					{
						fld.Value = rows[0][fld.Code];
						// The category id is replaced by its category description, or by an empty
						// string when exactly one match is not found.
						if (fld.Code == "MSRMNTMCGID")
						{
							rows = m_MsrmntsEditFrm.m_Proj.Categories.Select("MCGID = '" + fld.Value.ToString() + "'");
							if (rows.Length == 1) fld.Value = rows[0]["MCDescr"];
							else fld.Value = "";
						}
					}
					else fld.Value = "MNF";
				}
			}
			// The formula result is stored as the node's new description.
			node.SetValue(m_DescrClmn, m_Eval.Calc(m_MsrmntsEditFrm.Fields));
		}
	}
	//------------------------------------------------------------
	public class Msrmnts2dEditTree : Msrmnts2dTree
	{
		public Msrmnts2dEditTree(bririzoLib.IProjectDomainExt proj) : base(proj)
		{
		}

        public override void Load(int groupId, bool clearSheets)
        {
            base.Load(groupId, clearSheets);
            // Clearing the flags after loading keeps freshly loaded nodes from counting as
            // changed.
            ClearChanges();
        }

        public void ClearChanges()
		{
			foreach (Msrmnt2dTreeNode msrmnt in this.MsrmntsTreeNodes) msrmnt.IsModified = false;
		}
	}
	//------------------------------------------------------------
	//------------------------------------------------------------
	public class Msrmnts2dTreeAction : TreeAction
	{
		public Msrmnts2dTreeAction(bririzoLib.IProjectDomainExt proj, TreeList treeList) : base (proj, treeList)
		{
		}
        //--------------------------------------------------------------------
        public List<Msrmnt2dActionInfo> Select2dMsrmnts(SelectMsrmntsParams prms)
        {
            List<Msrmnt2dActionInfo> msrmnts = new List<Msrmnt2dActionInfo>();
            foreach (TreeListNode node in m_TreeList.Selection)
            {
                // Only selected nodes whose type column equals the record type are taken; any
                // other node is skipped.
                if (ObjType(node, prms.NodeTypeClmn) == ((int)PageTreeNodeType.MsrmntRecord).ToString())
                {
                    // A value that is not a valid Guid makes the Guid constructor throw, which
                    // stops the whole selection.
                    Guid msrmntId = new Guid(node.GetValue(prms.MsrmntIdClmn).ToString());

                    msrmnts.Add(new Msrmnt2dActionInfo()
                    {
                        SheetId = new Guid(node.GetValue(prms.SheetIdClmn).ToString()),
                        MsrmntId = msrmntId,
                        MsrmntDescr = node.GetValue(prms.DescrClmn).ToString(),
                        MsrmntLabel = node.GetValue(prms.LabelClmn) == null ? string.Empty : node.GetValue(prms.LabelClmn).ToString(),
                        MsrmntType = Convert.ToInt32(node.GetValue(prms.MsrmntTypeClmn).ToString())
                    });
                }
            }
            return msrmnts;   
        }

        public List<MsrmntActionInfo> ConvertList(List<Msrmnt2dActionInfo> msrmnts2d)
        {
            List<MsrmntActionInfo> msrmnts = new List<MsrmntActionInfo>();
            // Fields are copied one by one in the input order, so an empty input gives an empty
            // list.
            foreach (Msrmnt2dActionInfo msrmnt in msrmnts2d) msrmnts.Add(new MsrmntActionInfo()
            {
                SheetId = msrmnt.SheetId,
                MsrmntDescr = msrmnt.MsrmntDescr,
                MsrmntLabel = msrmnt.MsrmntLabel,
                MsrmntId = msrmnt.MsrmntId,
                MsrmntType = msrmnt.MsrmntType
            });
            return msrmnts;
        }
    }
}
