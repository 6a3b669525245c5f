/*
 * Tests for the legend tables that Msrmnts2dTables puts on a sheet. SmallSheet builds the sheet:
 * it adds measurements, figures and work item links, saves, runs the calculation command, reloads,
 * and sets labels. The tests then build a table with a spec code and read it back as rows of cell
 * texts. Further tests cover rebuilding after recalculation, splitting a table into row blocks, a
 * missing spec, text style names, and block scaling when a table is transformed. Load here opens
 * the sheet without reopening the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using alsaNex;
using bririzoLib;
using bririzoMediatorLib;
using HostServices;
using ILVSLib.TextStyles;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace Measurements2d.Tests
{
   /// <summary>Legend tables on sheets (Msrmnts2dTables: the window's Tables commands), with the shipped table specs.</summary>
   public class TablesTests
   {
      /// <summary>
      /// A calculated and labelled sheet: Floor (area, rects 4x3 and 2x5), Walls (area, length x height 2.5 along 4+3),
      /// Skirting (length 3+4), Doors (2 blocks), Zero (no figures); WBS items Tiles (Floor, Walls), Skirting boards, Doors.
      /// </summary>
      static vdDocument SmallSheet(TestProject p, out Guid sheet, out TestProject.Msr floor)
      {
         p.Sheet(p.Folder("F"), "S1", out sheet);
         TestProject.Msr a = p.Msrmnt(sheet, "Floor", 3, "m2"), w = p.Msrmnt(sheet, "Walls", 3, "m2"), l = p.Msrmnt(sheet, "Skirting", 2, "m"),
            c = p.Msrmnt(sheet, "Doors", 1, "pcs"), z = p.Msrmnt(sheet, "Zero", 2, "m");
         // The walls instance uses type 3 with height 2.5. Along 4 + 3 m of polyline this gives 7
         // × 2.5 = 17.5.
         p.Instance(a, 1, 1); p.Instance(w, 1, 3, 1, "Height=2.5"); p.Instance(l, 1, 1); p.Instance(c, 1, 1); p.Instance(z, 1, 1);
         p.Rect(a, 1, 0, 0, 4, 3);
         p.Rect(a, 1, 10, 0, 12, 5);
         p.Pl(w, 1, false, 0, 20, 0, 4, 20, 0, 4, 23, 0);
         p.Pl(l, 1, false, 0, 5, 0, 3, 5, 0, 3, 9, 0);
         p.Block(c, 1, 20, 0);
         p.Block(c, 1, 22, 0);
         Guid tiles = p.Wbs("Tiles", "m2");
         // Floor, Walls and Zero share Tiles. Zero has no figures, so Tiles totals 22 + 17.5 =
         // 39.5.
         p.WP(a, tiles, "R"); p.WP(w, tiles, "R"); p.WP(l, p.Wbs("Skirting boards", "m"), "R"); p.WP(c, p.Wbs("Doors", "pcs"), "C"); p.WP(z, tiles, "R");
         p.Save();
         // The calculation runs after saving, so the quantities exist before labels and tables
         // read them.
         p.Proj.MdtrExec(ProjMdtrActions.CalcMsrmnts, new CalcMsrmntsPrms());
         vdDocument doc = Load(p, sheet);
         new MlLabelSheet(p.Proj).SetDocLabels(doc, null);
         floor = a;
         return doc;
      }

      static vdDocument Load(TestProject p, Guid sheet)
      {
         vdDocument doc = p.OpenSheet(sheet);
         return doc;
      }

      static void Build(TestProject p, vdDocument doc, string specCode)
      {
         Msrmnts2dTables.BuildTables(p.Proj, new List<vdDocument> { doc }, specCode, null);
      }

      static vdAlcTable[] Tables(vdDocument doc)
      {
         // Deleted tables are skipped, because a rebuild may leave the old table in the entity
         // list marked deleted.
         return doc.ActiveLayOut.Entities.OfType<vdAlcTable>().Where(t => !t.Deleted).ToArray();
      }

      /// <summary>The table's rows: cell texts ("[block]" for a block cell) joined by '|'.</summary>
      static string[] Rows(vdAlcTable t)
      {
         // A cell holding a block shows as "[block name]" instead of its text.
         return Enumerable.Range(0, t.Rows).Select(r => string.Join("|", Enumerable.Range(0, t.Columns).Select(c => t.GetCell(r, c))
            .Select(c => c.CustomBlock != null ? "[" + c.CustomBlock.Name + "]" : c.TextString))).ToArray();
      }

      /// <summary>
      /// Each mode gives one row per table line with no header row. Zero, which has no figures,
      /// appears in no mode.
      /// </summary>
      [Theory]
      [InlineData("MSRMNTS", "[MARK]|D|Doors|2.00|pcs; [M2dLegendBlock3]|F|Floor|22.00|m2; [M2dLegendBlock2]|S|Skirting|7.00|m; [M2dLegendBlock3]|W|Walls|17.50|m2")]
      [InlineData("LABELS", "D|Doors|2.00|pcs; F|Floor|22.00|m2; S|Skirting|7.00|m; W|Walls|17.50|m2; |W1.1 : 4||; |W1.2 : 3||")]
      [InlineData("ITEMMSRMNTS", "||Doors|2.00|pcs; [MARK]|D|Doors|2.00|pcs; ||Skirting boards|7.00|m; [M2dLegendBlock2]|S|Skirting|7.00|m; " +
         "||Tiles|39.50|m2; [M2dLegendBlock3]|F|Floor|22.00|m2; [M2dLegendBlock3]|W|Walls|17.50|m2")]
      [InlineData("ITEMS", "Doors|2.00|pcs; Skirting boards|7.00|m; Tiles|39.50|m2")]
      public void EachBuildModeListsTheSheetsMeasurements(string specCode, string rows)
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            TestProject.Msr floor;
            vdDocument doc = SmallSheet(p, out sheet, out floor);
            Build(p, doc, specCode);
            vdAlcTable t = Tables(doc).Single();
            Assert.Equal(rows, string.Join("; ", Rows(t)));
            Assert.Equal(SpecialLayers.BririZoEtOuTblMsrmnts2d.ToString(), t.Layer.Name);
            // The spec code is stored on the table as a property, which a rebuild reads to keep
            // the same mode.
            Assert.Equal(specCode, t.GetXPropStr(Msrmnts2dTables.Msrmnts2dTableSpecCode));
         }
      }

      [Fact]
      public void LabelsTableListsARectangleWhoseOnlyLabelIsItsArea()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            p.Sheet(p.Folder("F"), "S1", out sheet);
            TestProject.Msr r = p.Msrmnt(sheet, "Rooms", 3, "m2");
            // The instance type is given as the MlItemTag value. The 2 x 5 rectangle below then
            // gets a single label, "R1 : 10".
            p.Instance(r, 1, (int)MlItemTag.ItemMeasurementValueS);
            p.Fig(r, new vdRect(r.Doc, new VectorDraw.Geometry.gPoint(0, 0), 2, 5, 0) { Layer = r.Layer }, 1);
            p.Save();
            p.Proj.MdtrExec(ProjMdtrActions.CalcMsrmnts, new CalcMsrmntsPrms());
            vdDocument doc = Load(p, sheet);
            new MlLabelSheet(p.Proj).SetDocLabels(doc, null);
            Build(p, doc, "LABELS");
            Assert.Equal("R|Rooms|10.00|m2; |R1 : 10||", string.Join("; ", Rows(Tables(doc).Single())));
         }
      }

      [Fact]
      public void RebuildAfterRecalculationShowsTheNewQuantities()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            TestProject.Msr floor;
            vdDocument doc = SmallSheet(p, out sheet, out floor);
            Build(p, doc, "MSRMNTS");
            // The table is stored with the sheet before the quantities change, so the reload below
            // contains it.
            p.Proj.ProjectDrawingsManagement.DocToDB(sheet, doc);
            // A coefficient of 2 is expected to double the floor after recalculation: 22 × 2 = 44.
            p.Ds.Tables[DataItem.Measurements.ToString()].Rows.Find(floor.Id)["MSRMNTCoef"] = 2;
            p.Proj.Services.SaveData(p.Proj.OperationId, p.Ds, null);
            p.Proj.MdtrExec(ProjMdtrActions.CalcMsrmnts, new CalcMsrmntsPrms());

            doc = Load(p, sheet);
            vdAlcTable old = Tables(doc).Single();
            // RebuildTable replaces the old table. The checks below find a single live table, at
            // the old table's y.
            Msrmnts2dTables.RebuildTable(p.Proj, doc, old);
            vdAlcTable t = Tables(doc).Single();
            Assert.Equal("[M2dLegendBlock3]|F|Floor|44.00|m2", Rows(t)[1]);
            Assert.Equal(old.InsertionPoint.y, t.InsertionPoint.y);
            Assert.Equal("MSRMNTS", t.GetXPropStr(Msrmnts2dTables.Msrmnts2dTableSpecCode));
         }
      }

      [Fact]
      public void SplitLeavesOneBlockInsertPerRowWhereTheTableWasAndALaterBuildKeepsThem()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            TestProject.Msr floor;
            vdDocument doc = SmallSheet(p, out sheet, out floor);
            Build(p, doc, "MSRMNTS");
            vdAlcTable tbl = Tables(doc).Single();
            Msrmnts2dTables.SplitTable(p.Proj, doc, tbl);
            Assert.Empty(doc.ActiveLayOut.Entities.OfType<vdAlcTable>());
            Build(p, doc, "ITEMS");
            vdInsert[] ins = doc.ActiveLayOut.Entities.OfType<vdInsert>().Where(i => !i.Deleted && i.Block.Name.StartsWith(Msrmnts2dTables.Msrmnts2dTableRowBlock)).ToArray();
            // The row number is taken from the block name after its first '_': "1" to "4" in row
            // order.
            string[] rows = ins.Select(i => i.Layer.Name + ":" + i.Block.Name.Split('_')[1] + ":" + string.Join("|", i.Block.Entities.OfType<vdText>().Select(x => x.TextString))).ToArray();
            // The inserts still hold the MSRMNTS rows, so the ITEMS build that followed left them
            // as they were.
            Assert.Equal(new[] { "BririZoEtOuTblMsrmnts2d:1:D|Doors|2.00|pcs", "BririZoEtOuTblMsrmnts2d:2:F|Floor|22.00|m2",
               "BririZoEtOuTblMsrmnts2d:3:S|Skirting|7.00|m", "BririZoEtOuTblMsrmnts2d:4:W|Walls|17.50|m2" }, rows);
            // one under the other from the table's corner, each no higher than a row (its legend block inside its cell)
            Assert.Equal(tbl.InsertionPoint.y, ins[0].BoundingBox.Top, 6);
            Assert.All(ins, i => Assert.Equal(tbl.InsertionPoint.x, i.BoundingBox.Left, 6));
            // Each insert must be exactly one cell height high, within 1e-6.
            Assert.All(ins, i => Assert.InRange(i.BoundingBox.Height, tbl.CellHeight - 1e-6, tbl.CellHeight + 1e-6));
         }
      }

      [Fact]
      public void MissingSpecShowsTableSpecNotFoundAndChangesNothing()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            TestProject.Msr floor;
            vdDocument doc = SmallSheet(p, out sheet, out floor);
            // The entity and layer counts are taken beforehand, to show that a failed build adds
            // nothing.
            int figures = doc.ActiveLayOut.Entities.Count, layers = doc.Layers.Count;
            TextWriter err = Console.Error;
            StringWriter msg = new StringWriter();
            // Console.Error is redirected to capture the message, and restored in finally even if
            // the build throws.
            Console.SetError(msg);
            try
            {
               Build(p, doc, "NOSUCH");
            }
            finally
            {
               Console.SetError(err);
            }
            Assert.Contains("The measurements table specification was not found.", msg.ToString());
            Assert.Equal(figures, doc.ActiveLayOut.Entities.Count);
            Assert.Equal(layers, doc.Layers.Count);
         }
      }

      [Fact]
      public void SpecTextStyleIsSavedWithItsUnderlineAndStrikeOut()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            vdDocument doc = p.Sheet(p.Folder("F"), "S1", out sheet);
            // The returned name is the given prefix, the font, and one letter for each style that
            // is set. Italic is off, so there is no I: "Legend_Arial_B_U_S".
            string name = new TextStyle { FontName = "Arial", IsBold = true, IsUnderline = true, IsStrikeOut = true }.GetVdTextStyle(doc, "Legend");
            p.Save();
            vdTextstyle ts = Load(p, sheet).TextStyles.FindName(name);
            Assert.Equal("Legend_Arial_B_U_S", name);
            // After saving and reloading, bold is read from Extra.Bold, and the other three flags
            // from the text style itself.
            Assert.Equal(new[] { true, false, true, true }, new[] { ts.Extra.Bold, ts.IsItalic, ts.IsUnderLine, ts.IsStrikeOut });
         }
      }

      [Fact]
      public void ScaledTableScalesItsFixedScaleBlocks()
      {
         // A standalone document with no project, so only the table and block code runs.
         vdDocument doc = new vdDocument();
         doc.New();
         vdBlock blk = doc.Blocks.Add("MARK");
         blk.Entities.AddItem(new vdLine(doc, new gPoint(0, 0), new gPoint(1, 0)));
         vdAlcTable tbl = new vdAlcTable(doc);
         tbl.AddRow(new StringArray { "" });
         tbl.GetCell(0, 0).CustomBlock = blk;
         // The cell's block gets a scale of 0.2. Scaling the table by 2 is then expected to give
         // the exploded insert an Xscale of 0.2 × 2 = 0.4.
         tbl.GetCell(0, 0).SetBlockProperties(0.2, System.Drawing.Color.Black);
         Matrix m = new Matrix();
         m.ScaleMatrix(2, 2, 1);
         tbl.Transformby(m);
         Assert.Equal(0.4, tbl.GetCell(0, 0).Explode().OfType<vdInsert>().Single().Xscale, 9);
      }
   }
}
