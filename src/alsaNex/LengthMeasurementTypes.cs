/*
 * Length-measurement and count modes, each with an explicit code; the codes do not follow
 * declaration order.
 */
namespace alsaNex
{
    public enum lenMeasuremenstTypes
    {
        notValid = 0,

        lmtSelectPoints = 1,
        lmtSelectObjects = 2,
        lmtPolylineFromPoint = 3,
        /// <summary>
        /// The code 7 lies outside this group's run of 1 to 3, after the manual-input codes 4 to 6.
        /// </summary>
        lmtPolylineFromRectangle = 7,

        lmtSelectPointsAndExtraLength = 4,
        lmtSelectPointsAndManualLengthInput = 5,
        lmtSelectObjectsAndManualLengthInput = 6,

        /// <summary>
        /// These count members share their names with avMeasurementTypes but take codes 8 to 11
        /// here.
        /// </summary>
        coByMarking = 8,
        coBySelectingObjectsVD = 9,
        coByBlock = 10,
        coByLocatingObjectsInImage = 11
    }
}
