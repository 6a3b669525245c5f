using System;

using ILVSLib;
using HostServices;
using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dEditWBSAction

    ///	Class:	Msrmnt2dEditWBSAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action for editing measurement's work packages.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dEditWBSAction: Msrmnt2dEditAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dEditWBSAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dEditWBSAction(MsrmntActionParams prms)
            : base(prms)
        { }
        
        #endregion
    }


    #endregion
}
