/*
 * Row kinds numbered 0 to 4; rtEmpty is 0, which is also the default value.
 */
namespace alsaNex
{
    public enum RowType
    {
        rtEmpty,
        rtMeasurementHeader,
        rtMeasurementDetail,
        rtMeasurementFooter,
        rtFigureHeader
    }
}
