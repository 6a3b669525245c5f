using System;

using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dCopyFigureSideAction

    ///	Class:	Msrmnt2dCopyFigureSideAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action class for the copy figure side.
    /// </summary>
    /// ***********************************************************************************************
	public class Msrmnt2dCopyFigureSideAction: Msrmnt2dBaseAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dCopyFigureSideAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dCopyFigureSideAction(MsrmntActionParams prms)
            : base(prms)
        { }

        #endregion
    }
    #endregion

}
