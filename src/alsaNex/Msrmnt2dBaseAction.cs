using VectorDraw.Professional.vdObjects;

using ILVSLib;
using HostServices;
using bririzoMsrmntsBase;
using bririzoLib;



namespace alsaNex
{
    #region Msrmnt2dBaseAction

    ///	Class:	Msrmnt2dBaseAction
    ///-------------------------------------------------------------------------------------------
    /// <summary>
    /// Base action class for a measurement 2d.
    /// </summary>
    /// ***********************************************************************************************
    public class Msrmnt2dBaseAction: MsrmntAction
	{
        #region Constructors

        ///	Constructor: Msrmnt2dBaseAction
        ///-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="prms">The parameters.</param>
        /// ***********************************************************************************************
        public Msrmnt2dBaseAction(MsrmntActionParams prms):base(prms)
        {}
                
        #endregion
    }


    #endregion
}
