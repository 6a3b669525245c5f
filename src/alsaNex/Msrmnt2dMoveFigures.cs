using System;

using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dMoveFigures

    ///	Class:	Msrmnt2dMoveFigures
    ///-------------------------------------------------------------------------------------------
    /// <summary>
	/// Action when figures are moved within a measurement or to another.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dMoveFigures: Msrmnt2dBaseAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dMoveFigures
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dMoveFigures(MsrmntActionParams prms)
            : base(prms)
        { }
    
        #endregion
    }


    #endregion
}
