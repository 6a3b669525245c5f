using System;

using ILVSLib;
using HostServices;
using bririzoLib;
using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dDuplicateFiguresAction

    ///	Class:	Msrmnt2dDuplicateFiguresAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action for duplicating figures.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dDuplicateFiguresAction: MsrmntAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dDuplicateFiguresAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dDuplicateFiguresAction(MsrmntActionParams prms)
            : base(prms)
        { }
        
        #endregion
    }


    #endregion
}
