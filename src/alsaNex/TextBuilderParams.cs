/*
 * Holds mutable state shared while building measurement text, where NewLine appends a numbered row
 * record to Rows and advances the height and row counter together.
 */
using VectorDraw.Professional.vdPrimaries;

namespace alsaNex
{
    public class TextBuilderParams
    {
        public vdBlock blkTexts = null;
        public short prc = 0;
        public double h = 0.0;
        public string prevMsrmntGID = string.Empty;
        public int prevInstanceType = 0;

        public int MeasurementTotCount = 0;
        public double MeasurementTotLength = 0;
        public double MeasurementTotArea = 0;
        public int PageMeasurementRowCount = 0;
        public int PageNo = 0;        
        public int MeasurementFigsCntr = 0; 
        public int RowNo = 1;

        public string Rows = string.Empty;

        public TextBuilderParams()
        {
        }

        public void NewLine(double hIncrement, RowType rt, string figIds)
        {
            // With RowNo 3, rt converting to 2 and figIds "a,b", the row is "3/2/[a,b]".
            string row = $"{RowNo}/{(int)rt}/[{figIds}]";
            // The first row is stored bare, so Rows never starts with a separator.
            Rows = Rows == string.Empty ? row : Rows + ";" + row;
            h += hIncrement;
            ++RowNo;
        }
    }
}
