/*
 * Runs Msrmnt2d.Test on a wide and a volume measurement, which writes one worksheet per engine
 * into a new two-sheet workbook, and reads the saved file back with ClosedXML. Column 1 marks each
 * row's depth with '>' characters, and the second sheet adds figure and figure-part rows. The
 * numeric cells of the measurement and instance rows must be equal on both sheets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using alsaNex;
using ClosedXML.Excel;
using FlexCel.XlsAdapter;
using VectorDraw.Professional.vdObjects;
using Xunit;

namespace Measurements2d.Tests
{
   public class CompareTests
   {
      [Fact]
      public void BothEnginesGoToTheirSheetWithTheSameValues()
      {
         using (TestProject tp = new TestProject())
         {
            Guid s = CalculateTests.Sheet(tp);
            TestProject.Msr w = CalculateTests.Wide(tp, s), v = CalculateTests.Volume(tp, s);
            tp.Save();
            vdDocument doc = tp.OpenSheet(s);
            string file = Path.Combine(Path.GetDirectoryName(tp.FileName), "compare.xlsx");
            XlsFile xls = new XlsFile(true);
            xls.NewFile(2);

            Msrmnt2d.Test(xls, tp.Proj, new List<Guid> { w.Id, v.Id }, doc);
            xls.Save(file);

            using (XLWorkbook wb = new XLWorkbook(file))
            {
               IXLWorksheet v1 = wb.Worksheet(1), v2 = wb.Worksheet(2);
               Assert.Equal(2, wb.Worksheets.Count);
               foreach (IXLWorksheet ws in wb.Worksheets)
                  Assert.Equal(new[] { "Descr", "Result", "ResultExpr", "ResultL" }, ws.Row(1).Cells(2, 5).Select(c => c.GetString()));
               // Sheet 1 holds only measurement and instance rows: Wide with one instance and
               // Volume with two.
               Assert.Equal(new[] { ">", ">>", ">", ">>", ">>" }, v1.Column(1).CellsUsed().Select(c => c.GetString()));
               Assert.Equal(new[] { ">", ">>", ">>>", ">>>>ftMain", ">>>", ">>>>ftLeft", ">>>", ">>>>ftRight", ">", ">>", ">>>", ">>>>ftMain", ">>", ">>>", ">>>>ftMain" },
                  v2.Column(1).CellsUsed().Select(c => c.GetString()));
               // the numbers of the measurement and instance rows, Result to AreaR
               Func<IXLWorksheet, double[]> values = ws => ws.RowsUsed(r => r.RowNumber() > 1 && r.Cell(1).GetString().Length <= 2)
                  .SelectMany(r => r.Cells(3, 20).Where(c => c.DataType == XLDataType.Number).Select(c => c.GetDouble())).ToArray();
               Assert.Equal(values(v1), values(v2));
               // On sheet 2, row 2 is the Wide measurement and row 7 is its left line, 14 as 9.5 +
               // 4.5.
               Assert.Equal(new[] { "Wide", "15", "14", "16", "ftLeft : ", ">>>>ftLeft", "LEN", "14", "9.5+4.5" },
                  new[] { v2.Cell(2, 2), v2.Cell(2, 3), v2.Cell(2, 5), v2.Cell(2, 7), v2.Cell(6, 2), v2.Cell(7, 1), v2.Cell(7, 2), v2.Cell(7, 3), v2.Cell(7, 4) }.Select(c => c.GetString()));
            }
         }
      }
   }
}
