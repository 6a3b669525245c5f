/*
 * Legend categories with explicit codes: none is 0, a work item is 1, and measurement and label
 * kinds take 100 to 104.
 */
namespace alsaNex
{
    public enum LegendType
    {
        ltNone =0,
        ltWorkItem = 1,
        ltCountMeasurement = 100,
        ltLengthMeasurement = 101,
        ltAreaMeasurement = 102,
        ltVolumeMeasurement = 103,
        ltLabel = 104
    }
}
