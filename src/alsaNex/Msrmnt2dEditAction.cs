using System;

using ILVSLib;
using HostServices;
using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dEditAction

    ///	Class:	Msrmnt2dEditAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action for editing a 2d measurement basic data.
    /// </summary>
    /// ***********************************************************************************************
	public class Msrmnt2dEditAction: Msrmnt2dBaseAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dEditAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dEditAction(MsrmntActionParams prms)
            : base(prms)
        { }

        #endregion

    }


    #endregion
}
