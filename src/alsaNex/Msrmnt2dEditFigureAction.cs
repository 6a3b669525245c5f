using System;

using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;

using ILVSLib;
using HostServices;
using bririzoLib;
using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dEditFigureAction

    ///	Class:	Msrmnt2dEditFigureAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action when a figure is edited.
    /// </summary>
    /// ***********************************************************************************************
	public class Msrmnt2dEditFigureAction: Msrmnt2dEditAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dEditFigureAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dEditFigureAction(MsrmntActionParams prms)
            : base(prms)
        { }
        
        #endregion

    }


    #endregion
}
