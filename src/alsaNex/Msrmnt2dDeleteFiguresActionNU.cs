using System;

using ILVSLib;
using HostServices;
using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dDeleteFiguresActionNU

    ///	Class:	Msrmnt2dDeleteFiguresActionNU
    ///-------------------------------------------------------------------------------------------
    /// <summary>
	/// Action for deleting figures.
    /// Normally we should not use it.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dDeleteFiguresActionNU: Msrmnt2dBaseAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dDeleteFiguresActionNU
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dDeleteFiguresActionNU(MsrmntActionParams prms)
            : base(prms)
        { }
        
        #endregion
    }


    #endregion
}
