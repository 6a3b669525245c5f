/*
 * Measurement modes grouped by prefix, each with an explicit code; the codes are not in
 * declaration order.
 */
namespace alsaNex
{
    public enum avMeasurementTypes
    {
        notValid = 0,

        dsSelectPoints = 1,
        dsSelectObjectsVD = 2,
        /// <summary>
        /// Codes 8 to 12 are spread across the groups, so every value is unique but no group holds
        /// a contiguous range.
        /// </summary>
        dsPolylineFromPointVD = 8,
        dsPolylineFromRectangle = 11,

        vdsSelectPoints = 3,
        vdsSelectObjectsVD = 4,
        vdsPolylineFromPointVD = 9,
        vdsPolylineFromRectangle = 12,

        coByMarking = 5,
        coBySelectingObjectsVD = 6,
        coByBlock = 7,
        coByLocatingObjectsInImage = 10
    }
}
