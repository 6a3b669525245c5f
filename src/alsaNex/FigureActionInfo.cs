using System;

using VectorDraw.Geometry;
using VectorDraw.Professional.vdPrimaries;

using bririzoLib;


namespace alsaNex
{
    #region FigureActionInfo

    ///	Class:	FigureActionInfo
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// The information of a figure's action.
    /// </summary>
    /// ***********************************************************************************************

    public class FigureActionInfo
    {
        #region Properties & Indexers

		///	Property: DocCtrl
		///-------------------------------------------------------------------------------------------
		/// <summary>
        /// The controller of the document.
      	/// </summary>
		/// ***********************************************************************************************
        public IDocMsrmnts2dCtrl DocCtrl { get; set; }


        ///	Property: ActionType
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// The type of the action.
        /// </summary>
        /// ***********************************************************************************************
        public FigureActionType ActionType { get; set; }


        ///	Property: SourceFig
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// The source figure.
        /// </summary>
        /// ***********************************************************************************************
        public vdFigure SourceFig { get; set; }


        ///	Property: Fig2Move
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// The figure that is to be moved.
        /// </summary>
        /// ***********************************************************************************************
        public vdFigure Fig2Move { get; set; }


		///	Property: Pt
		///-------------------------------------------------------------------------------------------
		/// <summary>
        /// The point where the action took place.
      	/// </summary>
		///
		/// ***********************************************************************************************
        public gPoint Pt { get; set; }


        ///	Property: SourceMsrmnt
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// The source measurement.
        /// </summary>
        /// ***********************************************************************************************
        public Msrmnt2d SourceMsrmnt { get; set; }


        ///	Property: SourceMsrmntAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// The source measurement's action.
        /// </summary>
        /// ***********************************************************************************************
        public IAction SourceMsrmntAction { get; set; }


        ///	Property: DestinationMsrmntId
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// The destination measurement's id.
        /// </summary>
        /// ***********************************************************************************************
        public Guid DestinationMsrmntId { get; set; }


        ///	Property: DestinationMsrmntIsNew
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Value indicating if the destination measurement is a new one.
        /// </summary>
        /// ***********************************************************************************************
        public bool DestinationMsrmntIsNew { get; set; }


        ///	Property: DestinationMsrmntCompatibleWithSource
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Value indicating if the destination measurement is compatible with the source one.
        /// </summary>
        /// ***********************************************************************************************
        public bool DestinationMsrmntCompatibleWithSource { get; set; }


        ///	Property: DestinationMsrmnt
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// The destination measurement.
        /// </summary>
        /// ***********************************************************************************************
        public Msrmnt2d DestinationMsrmnt { get; set; }


        ///	Property: DestinationMsrmntAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// The destination measurement's action.
        /// </summary>
        /// ***********************************************************************************************
        public IAction DestinationMsrmntAction { get; set; }

        ///	Property: SheetId
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// The destination measurement's sheet id.
        /// </summary>
        /// ***********************************************************************************************
        public Guid SheetId { get; set; }

        /// <summary>
        /// The copy and move actions shown here never read or write this list. They use
        /// DocCtrl.m_ActionsList as the parent list instead.
        /// </summary>
        public ActionsList Actions { get; set; }

        #endregion
    }

    #endregion
}
