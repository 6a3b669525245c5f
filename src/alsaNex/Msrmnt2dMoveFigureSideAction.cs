using System;

using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dMoveFigureSideAction

    ///	Class:	Msrmnt2dMoveFigureSideAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
	/// Action when a figure side is moved.
    /// </summary>
    /// ***********************************************************************************************
	public class Msrmnt2dMoveFigureSideAction: Msrmnt2dBaseAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dMoveFigureSideAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dMoveFigureSideAction(MsrmntActionParams prms)
            : base(prms)
        { }

        #endregion

    }
    #endregion
}
