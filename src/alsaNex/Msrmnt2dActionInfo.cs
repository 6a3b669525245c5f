using HostServices;
using bririzoMsrmntsBase;


namespace alsaNex
{
    #region Msrmnt2dActionInfo

    ///	Class: Msrmnt2dActionInfo
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// The action information class for the measurements on sheets.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dActionInfo : MsrmntActionInfo
    {
        #region Public Methods

        ///	Constructor:	Msrmnt2dActionInfo
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// ***********************************************************************************************
        public Msrmnt2dActionInfo()
        {
        }

        #endregion

    }

    #endregion

}
