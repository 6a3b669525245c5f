using System;

using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dCopyFigureAction

    ///	Class:	Msrmnt2dCopyFigureAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action class for the copy figure action.
    /// </summary>
    /// ***********************************************************************************************
	public class Msrmnt2dCopyFigureAction: Msrmnt2dBaseAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dCopyFigureAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dCopyFigureAction(MsrmntActionParams prms)
            : base(prms)
        { }

        #endregion
    }
    #endregion
}
