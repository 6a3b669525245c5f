using System;

using ILVSLib;
using HostServices;
using bririzoMsrmntsBase;



namespace alsaNex
{
    #region Msrmnt2dEditFigureDataAction

    ///	Class:	Msrmnt2dEditFigureDataAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action for editing figure's data.
    /// </summary>
    /// ***********************************************************************************************
	public class Msrmnt2dEditFigureDataAction: Msrmnt2dEditAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dEditFigureDataAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dEditFigureDataAction(MsrmntActionParams prms)
            : base(prms)
        { }
        
        #endregion

    }


    #endregion
}
