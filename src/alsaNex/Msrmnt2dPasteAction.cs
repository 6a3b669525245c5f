using System;

using bririzoMsrmntsBase;
using HostServices;



namespace alsaNex
{
    #region Msrmnt2dPasteAction

    ///	Class:	Msrmnt2dPasteAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Action class representing the paste command.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dPasteAction: Msrmnt2dBaseAction
    {
        #region Constructors

        ///	Constructor: Msrmnt2dPasteAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dPasteAction(MsrmntActionParams prms)
            : base(prms)
        { }
        #endregion
    }

    #endregion
}
