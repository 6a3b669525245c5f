using System;

using ILVSLib;
using HostServices;
using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dContinueAction

    ///	Class:	Msrmnt2dContinueAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action for continue polyline 2d.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dContinueAction: Msrmnt2dBaseAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dContinueAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters</param>
        /// ***********************************************************************************************
        public Msrmnt2dContinueAction(MsrmntActionParams prms)
            : base(prms)
        { }
        
        #endregion

    }


    #endregion
}
