/*
 * Moves a measurement figure, or one of its sides, out of its measurement into another. DoMove
 * finds the source measurement and creates a source action record under the document's actions
 * list. It asks the subclass for the figure to move, sends that figure to the new or existing
 * destination, and then updates the source. MoveFigureAction moves the source figure itself.
 * MoveFigureSideAction turns a rectangle into a polyline, splits it, re-adds every piece as a
 * separate figure, and moves only the selected piece. UpdateSourceMsrmnt then deletes the original
 * and either deletes the source measurement or recalculates it.
 */
using System;
using System.Collections.Generic;

using VectorDraw.Serialize;
using VectorDraw.Professional.vdFigures;

using bririzoLib;
using bririzoMsrmntsBase;



namespace alsaNex
{
    public class MoveAction: FigureAction
    {
        public MoveAction(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
            : base(proj, figureActionInfo)
        {
        }


        /// <summary>
        /// The base returns false, so DoMove stops after creating the source action record unless a
        /// subclass supplies the figure.
        /// </summary>
        virtual protected bool SetFig2Move()
        {
            return false;
        }

        
        protected void DoMove()
        {
            m_FigureActionInfo.SourceMsrmnt = MsrmntBase.GetMeasurement(m_Proj, m_FigureActionInfo.SourceFig.Layer, m_Proj.OperationId) as Msrmnt2d;

            // A side move gets a move-side record and every other move gets a move record; DoSave
            // later saves the source with it.
            m_FigureActionInfo.SourceMsrmntAction = (m_FigureActionInfo.ActionType == FigureActionType.fatMoveFigureSide)
                                  ? ActionsList.CreateAction(typeof(Msrmnt2dMoveFigureSideAction), new MsrmntActionParams() { ParentActionsList = m_FigureActionInfo.DocCtrl.m_ActionsList, Info = m_FigureActionInfo.SourceMsrmnt })
                                  : ActionsList.CreateAction(typeof(Msrmnt2dMoveFigureAction), new MsrmntActionParams() { ParentActionsList = m_FigureActionInfo.DocCtrl.m_ActionsList, Info = m_FigureActionInfo.SourceMsrmnt });

            // Without a figure to move, no destination is touched and the source is left
            // unchanged.
            if (!SetFig2Move())
                return;

            if (m_FigureActionInfo.DestinationMsrmntIsNew)
                ToNewMsrmnt();
            else
                ToExistingMsrmnt();

            // The source is updated only after the figure has reached its destination, so the
            // emptiness check below sees the figure gone.
            UpdateSourceMsrmnt();
        }        


        private void UpdateSourceMsrmnt()
        {
            // In a side move the split pieces replace the original polyline, so the original is
            // deleted. In a whole-figure move Fig2Move is the source figure itself, now on the
            // destination layer, and is kept.
            if (m_FigureActionInfo.Fig2Move != m_FigureActionInfo.SourceFig)
                AlcMultiline.DeleteFig(m_FigureActionInfo.SourceFig);

            // If no objects remain on the source layer, the measurement is deleted. DoSave then
            // sees its Deleted row state and renumbers the sheet.
            if (m_FigureActionInfo.SourceMsrmnt.MSRMNTLayer.GetReferenceObjects().Count == 0)
                m_FigureActionInfo.SourceMsrmnt.Delete(false, null);
            else
            {
                m_FigureActionInfo.SourceMsrmnt.Calculate(false, false, false, false, null);
            }
        }
    }


    #region MoveFigureAction

    ///	Class:	MoveFigureAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// The move figure action class.
    /// </summary>
    /// ***********************************************************************************************
    public class MoveFigureAction: MoveAction
    {
        protected override Type FigActionType
        {
            get { return typeof(Msrmnt2dMoveFigureAction); }
        }

        public MoveFigureAction(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
            : base(proj, figureActionInfo)
        {
        }

        public override bool Execute()
        {
            DoMove();
            return true;
        }

        /// <summary>
        /// The whole source figure is the figure to move; a null source stops DoMove.
        /// </summary>
        protected override bool SetFig2Move()
        {
            m_FigureActionInfo.Fig2Move = m_FigureActionInfo.SourceFig;

            if (m_FigureActionInfo.Fig2Move == null)
                return false;

            return true;
        }
    }

    #endregion


    #region MoveFigureSideAction

    ///	Class:	MoveFigureSideAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// The move figure side action class.
    /// </summary>
    /// ***********************************************************************************************
    public class MoveFigureSideAction: MoveAction
    {
        protected override Type FigActionType
        {
            get { return typeof(Msrmnt2dMoveFigureSideAction); }
        }

        public MoveFigureSideAction(IProjectDomainExt proj, FigureActionInfo figureActionInfo)
            : base(proj, figureActionInfo)
        {
        }

        public override bool Execute()
        {
            // Passing true deletes a rectangle right away; the polyline that replaces it becomes
            // SourceFig, and UpdateSourceMsrmnt deletes it later.
            if (!SourceFigToPolyline(true))
                return false;


            DoMove();
            return true;
        }

        protected override bool SetFig2Move()
        {
            int plSelectedId = -1;
            List<vdPolyline> plResultList = SplitPolyline(ref plSelectedId);

            if (plResultList == null || plSelectedId < 0)
                return false;

            // All pieces are added as separate figures on the source layer, including the selected
            // one, which MoveFigure then takes to the destination layer.
            for (int i = 0; i < plResultList.Count; i++)
                if (plResultList[i] != null)
                    AlcMultiline.AddFigure(m_Proj, vdDoc, plResultList[i]);

            m_FigureActionInfo.Fig2Move = plResultList[plSelectedId];
            
            return true;
        }
    }

    #endregion
}
