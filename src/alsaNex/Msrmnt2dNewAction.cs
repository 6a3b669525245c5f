using System;

using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dNewAction

    ///	Class:	Msrmnt2dNewAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action for a new 2d measurement.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dNewAction: Msrmnt2dBaseAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dNewAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dNewAction(MsrmntActionParams prms)
            : base(prms)
        { }
        
        #endregion

    }


    #endregion
}
