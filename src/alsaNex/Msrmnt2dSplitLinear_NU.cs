using System;
using System.Windows.Forms;
using FlexCel.Report;
using HostServices; using Activatar;
using bririzoLib;
using bririzoProject;
using bririzoMsrmntsBase;
using bririzoDrawings;
using bririzoMediatorLib;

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
using DevExpress.XtraTreeList.StyleFormatConditions;

namespace alsaNex
{
    public class Msrmnt2dSplitLinear_NU : TreeAction
    {
		public static void Execute(bririzoLib.IProjectDomainExt proj, TreeList treeList, vdPolyline pl)
		{
			if (pl == null) return;

			Msrmnt2dSplitLinear_NU action = new Msrmnt2dSplitLinear_NU(proj, treeList);
			action.DoExecute(pl);
		}
		//--------------------------------------------------------------------
		public Msrmnt2dSplitLinear_NU(bririzoLib.IProjectDomainExt proj, TreeList treeList) : base (proj, treeList)
		{
		}
		//--------------------------------------------------------------------
		public void DoExecute(vdPolyline pl)
		{
			if (pl == null) return;

            // An open polyline with n vertices has n-1 segments; a closed one adds the closing
            // segment. With 4 vertices, that is 3 segments open and 4 closed.
            int cnt = pl.Flag == VdConstPlineFlag.PlFlagOPEN ? pl.VertexList.Count : pl.VertexList.Count + 1;

            for (int i = 0; i < cnt - 1; i++)
            {
                vdCurve curve = pl.GetFigureAtSegmentIndex(i);

                if (curve != null) 
                {
                    // Each segment becomes its own measurement; Guid.Empty is passed as the sheet
                    // id.
                    AddMsrmnt(curve, Guid.Empty);

                }
            }
		}
		//--------------------------------------------------------------------
        private void AddMsrmnt(vdCurve curve, Guid sheetId)
		{
			vdDocument doc = curve.Document;

			Msrmnt2d msrmnt = MsrmntBase.AddMeasurement(m_Proj.OperationId, m_Proj, 
					sheetId, sheetId, HostServices.MsrmntClassType.Msrmnt2d, "B003", null, null, 999, null) as Msrmnt2d;

			msrmnt.MSRMNTLayer = bririzoLib.vdLayerExt.Duplicate(curve.Layer);
			msrmnt.MSRMNTDescr = msrmnt.MSRMNTLayer.Name;

			vdPrimaryExt.UpdateXProp(msrmnt.MSRMNTLayer, "MSRMNTGID", msrmnt.MSRMNTGID.ToString());
			new MlLabelSheet(m_Proj as ProjectDomain).ClearLayerLabels(msrmnt.MSRMNTLayer);
					
			vdLayerExt.Clear(msrmnt.MSRMNTLayer);

			curve.setDocumentDefaults();
			curve.Layer = msrmnt.MSRMNTLayer;
			curve.LineWeight = msrmnt.MSRMNTLayer.LineWeight;
			curve.LineType = msrmnt.MSRMNTLayer.LineType;
			doc.ActiveLayOut.Entities.AddItem(curve);
		}
	}
}
