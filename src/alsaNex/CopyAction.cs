/*
 * Moves a copy of a measurement figure, or of one of its sides, into another measurement and
 * leaves the source figure in its own measurement. CopyFigureAction clones the whole source figure
 * into the active layout. CopyFigureSideAction turns the source into a polyline, splits it, and
 * adds only the selected piece. Both then call DoCopy, which finds the source measurement from the
 * figure's layer. DoCopy then hands Fig2Move to the inherited ToNewMsrmnt or ToExistingMsrmnt,
 * according to the choice that DoAction stored earlier. DoCopy never sets SourceMsrmntAction.
 */
using System;
using System.Collections.Generic;

using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdObjects;

using bririzoLib;
using bririzoMsrmntsBase;
using ILVSLib;
using HostServices;


namespace alsaNex
{
    public class CopyAction: FigureAction
    {
        public CopyAction(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
            : base(proj, figureActionInfo)
        {
        }

        protected void DoCopy()
        {
            // SourceMsrmnt must be set before either destination path runs, because AddInstance
            // and the compatible branch of ToNewMsrmnt read it.
            m_FigureActionInfo.SourceMsrmnt = MsrmntBase.GetMeasurement(m_Proj, m_FigureActionInfo.SourceFig.Layer, m_Proj.OperationId) as Msrmnt2d;

            // DestinationMsrmntIsNew was set by SelectDestinationMsrmnt when the user picked no
            // existing measurement (Guid.Empty).
            if(m_FigureActionInfo.DestinationMsrmntIsNew)
                ToNewMsrmnt();
            else
                ToExistingMsrmnt();

        }
    }


    #region CopyFigureAction

    ///	Class:	CopyFigureAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// The copy figure action class.
    /// </summary>
    /// ***********************************************************************************************
    public class CopyFigureAction: CopyAction
    {
        /// <summary>
        /// ToNewMsrmnt and ToExistingMsrmnt pass this type to ActionsList.CreateAction to build the
        /// destination measurement's action record.
        /// </summary>
        protected override Type FigActionType
        {
            get { return typeof(Msrmnt2dCopyFigureAction); }
        }

        public CopyFigureAction(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
            : base(proj, figureActionInfo)
        {
        }


        public override bool Execute()
        {
            // With no source figure there is nothing to clone, so Execute returns false and
            // DoAction skips the save.
            if(m_FigureActionInfo.SourceFig == null)
                return false;

            m_FigureActionInfo.Fig2Move = m_FigureActionInfo.SourceFig.Clone(vdDoc) as vdFigure;            
            m_FigureActionInfo.Fig2Move.setDocumentDefaults();
            // The layer is assigned after setDocumentDefaults, so the default cannot override it.
            // FigToLayer moves the copy to the destination layer later.
            m_FigureActionInfo.Fig2Move.Layer = m_FigureActionInfo.SourceFig.Layer;
            vdDoc.ActiveLayOut.Entities.Add(m_FigureActionInfo.Fig2Move);


            DoCopy();
            return true;
        }

    }

    #endregion


    #region CopyFigureSideAction

    ///	Class:	CopyFigureSideAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// The copy figure side action class.
    /// </summary>
    /// ***********************************************************************************************
    public class CopyFigureSideAction: CopyAction
    {
        protected override Type FigActionType
        {
            get { return typeof(Msrmnt2dCopyFigureSideAction); }
        }

        public CopyFigureSideAction(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
            : base(proj, figureActionInfo)
        {
        }

        public override bool Execute()
        {
            // This is captured first because SourceFigToPolyline replaces SourceFig with a
            // polyline when the source is a rectangle.
            bool srcFigIsRect = m_FigureActionInfo.SourceFig is vdRect;

            // Passing false keeps the rectangle for now; it is deleted below only after the copy
            // has been made. Figures that are neither polylines nor rectangles fail here.
            if (!SourceFigToPolyline(false))
                return false;


            int plSelectedId = -1;
            // Only the selected piece is added to the layout. The other pieces are discarded, so
            // the source figure keeps its shape.
            List<vdPolyline> plResultList = SplitPolyline(ref plSelectedId);

            // The list is null when the source is not a polyline, and the index stays -1 when the
            // clicked point lies on no segment.
            if (plResultList == null || plSelectedId < 0)
                return false;
            
                vdDoc.ActiveLayOut.Entities.Add(plResultList[plSelectedId]);
                m_FigureActionInfo.Fig2Move = plResultList[plSelectedId];
                DoCopy();


            // SourceFigToPolyline already added an equivalent polyline to the layout. Deleting the
            // rectangle therefore leaves that polyline in its place on the source layer.
            if(srcFigIsRect)
            {
                vdFigureExt.Delete(m_FigureActionInfo.SourceFig);
                vdDoc.ClearEraseItems();
            }

            return true;
        }

    }

    #endregion

}
