/*
 * bmNone is set to -1 so that it stays below the valid modes 0 to 3.
 */
namespace alsaNex
{
    public enum MsvBuildMode
    {
        bmNone = -1,
        bmMeasurements = 0,
        bmMeasurementLabels = 1,
        bmItemMeasurements = 2,
        bmItems = 3
    }
}
