using System;

using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dMoveFigureAction

    ///	Class:	Msrmnt2dMoveFigureAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
	/// Action when a figure is moved.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dMoveFigureAction: Msrmnt2dBaseAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dMoveFigureAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dMoveFigureAction(MsrmntActionParams prms)
            : base(prms)
        { }

        #endregion
    }
    #endregion

}
