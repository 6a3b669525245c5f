/*
 * Tests for the report pages and the Excel export, driven through the images window the way its
 * buttons are used. The constructor builds a sheet with doors, skirting, a floor with a hole, and
 * a slab, plus a work item on the floor. xUnit makes a new instance for each test and calls
 * Dispose, which closes the window and then disposes the project. Open builds MeasurementsToXLS,
 * runs either the measurement or the region analysis, shows the window, and clicks "show all
 * pages". The helpers then read tables, figures and texts from the shown document.
 * ClickWithDialogs answers modal dialogs from a timer so that button clicks can return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using alsaNex;
using bririzoLib;
using ClosedXML.Excel;
using HostServices;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace Measurements2d.Tests
{
   /// <summary>The report pages as the window's report commands open them: MeasurementsToXLS, then MeasurementsImagesFrm.</summary>
   public class ReportTests : IDisposable
   {
      private readonly TestProject m_Tp = new TestProject();
      private readonly Guid m_Sheet;
      private MeasurementsToXLS m_M2x;
      private MeasurementsImagesFrm m_Frm;

      // Count: 2 doors; length: 3 + 4; area: 5 x 4 with a 1 x 1 hole (instance 2, sign -1); volume: a 10 x 2 slab
      public ReportTests()
      {
         m_Sheet = CalculateTests.Sheet(m_Tp);
         TestProject.Msr doors = m_Tp.Msrmnt(m_Sheet, "Doors", 1, "pcs");
         m_Tp.Instance(doors, 1, 1);
         // Two door blocks. The count measurement's page later shows 2.
         m_Tp.Block(doors, 1, 1, 10);
         m_Tp.Block(doors, 1, 3, 10);
         TestProject.Msr skirting = m_Tp.Msrmnt(m_Sheet, "Skirting", 2, "m");
         m_Tp.Instance(skirting, 1, 1);
         m_Tp.Pl(skirting, 1, false, 0, 0, 0, 3, 0, 0);
         // The second skirting line runs from (0,1) to (0,5), a length of 4. With the first it
         // totals 7.
         m_Tp.Pl(skirting, 1, false, 0, 1, 0, 0, 5, 0);
         TestProject.Msr floor = m_Tp.Msrmnt(m_Sheet, "Floor", 3, "m2");
         m_Tp.Instance(floor, 1, 1);
         // Instance 2 has sign -1, so the 1 x 1 rectangle drawn with it below is subtracted: 5 x 4
         // − 1 = 19.
         m_Tp.Instance(floor, 2, 1, -1);
         m_Tp.Rect(floor, 1, 10, 0, 15, 4);
         m_Tp.Rect(floor, 2, 11, 1, 12, 2);
         TestProject.Msr slab = m_Tp.Msrmnt(m_Sheet, "Slab", 4, "m3");
         m_Tp.Instance(slab, 1, 1, 1, "Height=0.25");
         m_Tp.Rect(slab, 1, 20, 0, 30, 2);
         // This row links the floor measurement to a "Tiles" work item with the value 19.0. The
         // floor page later shows it in its WPS object.
         m_Tp.Row(DataItem.MeasurementWPs, "MSRMNTGID", floor.Id, "WPGID", m_Tp.Wbs("Tiles", "m2"), "ProjGID", m_Tp.ProjId, "Func", "R", "Value", 19.0);
         m_Tp.Save();
      }

      public void Dispose()
      {
         // m_Frm is null when a test never called Open. The window is closed before the project it
         // uses is disposed.
         m_Frm?.Close();
         m_Tp.Dispose();
      }

      /// <summary>The pages built and shown in the images window, all of them on one sheet ("show all pages").</summary>
      private vdDocument Open(bool template, bool regions = false)
      {
         // With a template, the first template from the list is used. Without one, an empty string
         // is passed.
         m_M2x = new MeasurementsToXLS(m_Tp.Proj, template ? MeasurementsToXLS.GetTemplates()[0] : "", regions);
         // The region analysis takes the sheet's id as a string. Either analysis must return true
         // before the window is built.
         Assert.True(regions ? m_M2x.AnalyzeRegions(m_Sheet.ToString(), "") : m_M2x.AnalyzeMeasurements(null));
         m_Frm = new MeasurementsImagesFrm(m_Tp.Proj, m_M2x);
         m_Frm.Show();
         // DoEvents lets the window finish showing before its toolbar is clicked.
         Application.DoEvents();
         Click("bbiShowAllPages");
         return m_Frm.MeasurementsDoc;
      }

      private static IEnumerable<Control> All(Control c)
      {
         // Depth-first: each child comes before its own descendants. The control passed in is not
         // included.
         return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
      }

      private void Click(string button)
      {
         // Buttons are searched by name across every ToolStrip in the window, and First throws if
         // none matches. The DoEvents after the click lets the window process what the click
         // queued.
         All(m_Frm).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).First(i => i.Name == button).PerformClick();
         Application.DoEvents();
      }

      /// <summary>Clicks the button: its file dialog gets fileName, its message boxes are answered No (or OK). Their texts.</summary>
      private List<string> ClickWithDialogs(string button, string fileName)
      {
         List<string> msgs = new List<string>();
         HashSet<Form> seen = new HashSet<Form>();
         // Click blocks while a modal dialog is open. The WinForms timer still ticks on the UI
         // thread, because modal dialogs pump messages, so the handler can answer the dialogs.
         using (Timer tm = new Timer { Interval = 50 })
         {
            tm.Tick += (s, e) =>
            {
               // `seen.Add` is false for a form already handled, so each dialog is answered once.
               // ToList takes a snapshot first, because answering dialogs changes
               // Application.OpenForms.
               foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && (f != m_Frm) && seen.Add(f)).ToList())
                  if (f.GetType().Name == "MessageBoxForm")
                  {
                     // The text and buttons are read through private fields by reflection, so this
                     // works only with a message box form that has these fields.
                     msgs.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                     bool yesNo = (MessageBoxButtons)f.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f) == MessageBoxButtons.YesNo;
                     // A Yes/No question is answered No, so the export's "Open it now?" does not
                     // start another program. Any other message box is answered OK.
                     f.DialogResult = yesNo ? DialogResult.No : DialogResult.OK;
                  }
                  else
                  {
                     // Any other form is taken to be the save dialog. Its first plain ComboBox
                     // with DropDown style receives the file name.
                     All(f).OfType<ComboBox>().First(c => (c.GetType() == typeof(ComboBox)) && (c.DropDownStyle == ComboBoxStyle.DropDown)).Text = fileName;
                     // The Save click is posted with BeginInvoke, so it runs after this Tick
                     // handler returns rather than inside it.
                     f.BeginInvoke((Action)All(f).OfType<Button>().First(b => b.Text == "Save").PerformClick);
                  }
            };
            tm.Start();
            Click(button);
         }
         // The messages come back in the order they appeared, so tests can check the last one.
         return msgs;
      }

      /// <summary>The calculations table of each page shown: its rows as "col1|col2|col3".</summary>
      private List<string[]> Calculations(vdDocument doc)
      {
         // For each visible page, the TEXTS object's block must hold exactly one table, or Single
         // throws. Each row is given as its first three cells joined by '|'.
         return m_M2x.GetVisiblePages(doc).Keys.Select(pg => m_M2x.GetPageObject(doc, pg, "TEXTS").Block.Entities.OfType<vdAlcTable>().Single())
            .Select(t => Enumerable.Range(0, t.Rows).Select(r => string.Join("|", Enumerable.Range(0, 3).Select(c => t.GetCell(r, c).TextString))).ToArray()).ToList();
      }

      /// <summary>The rows under the header of the page that starts with it.</summary>
      private static string[] Page(List<string[]> pages, string header)
      {
         // A header row has empty second and third cells, so it reads "header||". Exactly one page
         // may start with it.
         return pages.Single(p => p[0] == header + "||").Skip(1).ToArray();
      }

      /// <summary>A page's rows sorted, without the figure numbers (they follow the order the figures are found in).</summary>
      private static string[] Unnumbered(string[] rows)
      {
         // The number after "Figure " or a leading "R" is removed, together with one following
         // space: "Figure 1 ||3" becomes "Figure ||3" and "R1|5*4|20.00" becomes "R|5*4|20.00".
         // Ordinal sorting keeps the order independent of culture and puts '|' rows after letters.
         return rows.Select(r => Regex.Replace(r, @"^(Figure |R)\d+ ?", "$1")).OrderBy(r => r, StringComparer.Ordinal).ToArray();
      }

      /// <summary>The measured figures copied onto a page: areas of closed polylines, lengths of open ones.</summary>
      private double[] Figures(vdDocument doc, int page)
      {
         // Only polylines carrying a MSRMNTGID property count as measured figures. Each gives its
         // area if closed or its length if open, rounded to two decimals, in ascending order.
         return m_M2x.GetPageObject(doc, page, "").Block.Entities.OfType<vdPolyline>().Where(p => p.GetXPropStr("MSRMNTGID") != "")
            .Select(p => Math.Round(p.Flag == VectorDraw.Professional.Constants.VdConstPlineFlag.PlFlagCLOSE ? p.Area() : p.Length(), 2)).OrderBy(v => v).ToArray();
      }

      /// <summary>The texts of a page's analysis objects (the side lengths and labels) as the page's insert draws them.</summary>
      private string[] AnalysisTexts(vdDocument doc, int page)
      {
         // The page object is exploded, then each vdALCObject inside it, to reach the vdText items
         // these objects draw.
         return m_M2x.GetPageObject(doc, page, "").Explode().OfType<vdALCObject>().SelectMany(a => a.Explode().OfType<vdText>())
            .Select(t => t.TextString).OrderBy(s => s, StringComparer.Ordinal).ToArray();
      }

      [Fact]
      public void MeasurementPagesWithTemplate()
      {
         // an area measured as length by height: its lengths 3 and 4, and their total under them
         TestProject.Msr plaster = m_Tp.Msrmnt(m_Sheet, "Plaster", 3, "m2");
         // Instance 1 has type 3 and height 2.5. Its page lists the lengths 3 and 4, as the check
         // below expects.
         m_Tp.Instance(plaster, 1, 3, 1, "Height=2.5");
         m_Tp.Pl(plaster, 1, false, 60, 0, 0, 63, 0, 0);
         m_Tp.Pl(plaster, 1, false, 60, 1, 0, 60, 5, 0);
         m_Tp.Save();
         vdDocument doc = Open(true);
         List<string[]> pages = Calculations(doc);
         // Five pages, one each for plaster, doors, skirting, floor and slab.
         Assert.Equal(5, pages.Count);
         Assert.Equal(new[] { "Figure 1 ||3", "Figure 2 ||4", "|Total|7.00" }, Page(pages, "Plaster   (m2)"));
         Assert.Equal(new[] { "Doors   (pcs) ||2" }, Page(pages, "Doors   (pcs)"));
         Assert.Equal(new[] { "Figure 1 ||3", "Figure 2 ||4", "|Total|7.00" }, Page(pages, "Skirting   (m)"));
         // The hole's row shows 1.00 under "Figure 2 (-)". The total 19.00 subtracts it.
         Assert.Equal(new[] { "Figure 1 ||", "R1|5*4|20.00", "Figure 2 (-)||", "R2|1*1|1.00", "|Total|19.00" }, Page(pages, "Floor   (m2)"));
         Assert.Equal(new[] { "Figure 1 ||", "R1|10*2|20.00", "|Total|20.00" }, Page(pages, "Slab   (m3)"));
         foreach (int pg in m_M2x.GetVisiblePages(doc).Keys)
         {
            // The page number must appear among the texts on the page's template layer,
            // "LR_PAGE_<n>_PageTemplate".
            Assert.Contains(pg.ToString(), doc.ActiveLayOut.Entities.OfType<vdText>().Where(t => t.Layer.Name == "LR_PAGE_" + pg + "_PageTemplate").Select(t => t.TextString));
            Assert.NotEmpty(doc.ActiveLayOut.Entities.OfType<vdInsert>().Where(i => i.Block.Name.StartsWith(MeasurementsToXLS.REGIONS_DOC_BLOCK) && i.Layer.Name == "LR_PAGE_" + pg + "_PageTemplate"));
         }
         // the floor's page: the figure, the hole in it and the hole beside it; its work item
         int floor = m_M2x.GetVisiblePages(doc).Keys.Single(p => Figures(doc, p).Contains(20) && Figures(doc, p).Contains(1));
         Assert.Equal(new[] { 1.0, 1, 20 }, Figures(doc, floor));
         Assert.Equal(new[] { "Tiles   (m2)", "19" }, m_M2x.GetPageObject(doc, floor, "WPS").Block.Entities.OfType<vdText>().Select(t => t.TextString));
      }

      [Fact]
      public void MeasurementPagesWithoutTemplate()
      {
         vdDocument doc = Open(false);
         Dictionary<int, vdRect> pages = m_M2x.GetVisiblePages(doc);
         // no page for the count, no calculations: the figures alone on A4 pages
         Assert.Equal(new[] { "1,1,20", "20", "3,4" }, pages.Keys.Select(p => string.Join(",", Figures(doc, p))).OrderBy(f => f));
         // the skirting's side lengths as measured, whatever the page's scale
         Assert.Equal(new[] { "3", "4" }, AnalysisTexts(doc, pages.Keys.Single(p => Figures(doc, p).Contains(3))));
         foreach (KeyValuePair<int, vdRect> pg in pages)
         {
            // Without a template, no page has a TEXTS object.
            Assert.Null(m_M2x.GetPageObject(doc, pg.Key, "TEXTS"));
            Assert.Equal(21, pg.Value.Width, 6);
            Assert.Equal(29.7, pg.Value.Height, 6);
         }
      }

      [Fact]
      public void RegionPages()
      {
         // a region around the floor and one around the doors and the skirting; the slab lies in none
         vdDocument sheet = m_Tp.OpenSheet(m_Sheet);
         vdLayer regions = sheet.Layers.Add(SpecialLayers.REGIONS_LAYER.ToString());
         // The first region spans x 9 to 16 and y −1 to 5, which covers the floor at 10..15 by
         // 0..4. The second spans x −1 to 5 and y −1 to 12, which covers the skirting and the
         // doors at (1,10) and (3,10). The slab at x 20..30 is outside both.
         sheet.ActiveLayOut.Entities.AddItem(new vdRect(sheet, new VectorDraw.Geometry.gPoint(9, -1), 7, 6, 0) { Layer = regions });
         sheet.ActiveLayOut.Entities.AddItem(new vdRect(sheet, new VectorDraw.Geometry.gPoint(-1, -1), 6, 13, 0) { Layer = regions });
         // The sheet with its regions is stored so that the region analysis reads it.
         m_Tp.Proj.ProjectDrawingsManagement.DocToDB(m_Sheet, sheet);
         List<string[]> pages = Calculations(Open(true, true));
         Assert.Equal(2, pages.Count);
         Assert.Equal(new[] { "Figure (-)||", "Figure ||", "Floor   (m2)||", "R|1*1|1.00", "R|5*4|20.00", "|Total|19.00" }, Unnumbered(pages[0]));
         Assert.Equal(new[] { "Doors   (pcs) ||2", "Doors   (pcs)||", "Figure ||3", "Figure ||4", "Skirting   (m)||", "|Total|7.00" }, Unnumbered(pages[1]));

         // the regions layer frozen: the whole drawing is one region
         m_Frm.Close();
         regions.Frozen = true;
         m_Tp.Proj.ProjectDrawingsManagement.DocToDB(m_Sheet, sheet);
         pages = Calculations(Open(true, true));
         Assert.Single(pages);
         Assert.Equal(new[] { "Doors   (pcs) ||2", "Doors   (pcs)||", "Figure (-)||", "Figure ||", "Figure ||", "Figure ||3", "Figure ||4",
            "Floor   (m2)||", "R|1*1|1.00", "R|10*2|20.00", "R|5*4|20.00", "Skirting   (m)||", "Slab   (m3)||", "|Total|19.00", "|Total|20.00", "|Total|7.00" }, Unnumbered(pages[0]));
      }
   
      /// <summary>Column A, B, the value and the formula of column C of n rows from the one whose column A is header.</summary>
      private static string[] Rows(IXLWorksheet ws, string header, int n)
      {
         // The header must occur exactly once in column A.
         int h = ws.Column(1).CellsUsed().Single(c => c.GetString() == header).Address.RowNumber;
         // Column C gives its number in invariant culture, or "" when the cell is empty, followed
         // by its formula, which ClosedXML returns without the leading '='.
         return Enumerable.Range(h, n).Select(r => string.Join("|", ws.Cell(r, 1).GetString(), ws.Cell(r, 2).GetString(),
            ws.Cell(r, 3).IsEmpty() ? "" : ws.Cell(r, 3).Value.GetNumber().ToString(System.Globalization.CultureInfo.InvariantCulture), ws.Cell(r, 3).FormulaA1)).ToArray();
      }

      [Fact]
      public void XlsxContent()
      {
         Open(true);
         string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
         // Exactly one message is expected, the "open it now" question, which is answered No.
         Assert.Equal(new[] { "The file has been created. Open it now?" }, ClickWithDialogs("bbiXLS", file));
         using (XLWorkbook wb = new XLWorkbook(file))
         {
            IXLWorksheet ws = wb.Worksheet(1);
            Assert.Equal(new[] { "Doors   (pcs)|||", "Doors   (pcs) ||2|" }, Rows(ws, "Doors   (pcs)", 2));
            int h = ws.Column(1).CellsUsed().Single(c => c.GetString() == "Skirting   (m)").Address.RowNumber;
            // The total's formula sums the rows from just below the header to just above the total
            // row, e.g. C(h+1):C(h+2) for two figures.
            Assert.Equal(new[] { "Skirting   (m)|||", "Figure 1 ||3|", "Figure 2 ||4|", string.Format("|Total|7|Round(SUM(C{0}:C{1}),2)", h + 1, h + 2) },
               Rows(ws, "Skirting   (m)", 4));
            h = ws.Column(1).CellsUsed().Single(c => c.GetString() == "Floor   (m2)").Address.RowNumber;
            // The hole's row holds −1, produced by a negated formula, so the SUM over rows h+1 to
            // h+4 gives 20 − 1 = 19.
            Assert.Equal(new[] { "Floor   (m2)|||", "Figure 1 |||", "R1|5*4|20|Round(5*4,2)", "Figure 2 (-)|||", "R2|1*1|-1|-Round(1*1,2)",
               string.Format("|Total|19|Round(SUM(C{0}:C{1}),2)", h + 1, h + 4) }, Rows(ws, "Floor   (m2)", 6));
            h = ws.Column(1).CellsUsed().Single(c => c.GetString() == "Slab   (m3)").Address.RowNumber;
            Assert.Equal(new[] { "Slab   (m3)|||", "Figure 1 |||", "R1|10*2|20|Round(10*2,2)", string.Format("|Total|20|Round(SUM(C{0}:C{1}),2)", h + 1, h + 2) },
               Rows(ws, "Slab   (m3)", 4));
            Assert.Equal(4, ws.Pictures.Count());
         }
         File.Delete(file);
      }

      [Fact]
      public void XlsxPageLongerThanItsImageKeepsItsTotalRow()
      {
         // 30 kerbs of 1 m: a table of 32 rows beside an image of 400 pixels, then the page of the posts
         TestProject.Msr kerbs = m_Tp.Msrmnt(m_Sheet, "Kerbs", 2, "m");
         m_Tp.Instance(kerbs, 1, 1);
         for (int i = 0; i < 30; i++)
            m_Tp.Pl(kerbs, 1, false, 40, i, 0, 41, i, 0);
         TestProject.Msr posts = m_Tp.Msrmnt(m_Sheet, "Posts", 1, "pcs");
         m_Tp.Instance(posts, 1, 1);
         m_Tp.Block(posts, 1, 50, 0);
         m_Tp.Save();
         Open(true);
         string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
         ClickWithDialogs("bbiXLS", file);
         using (XLWorkbook wb = new XLWorkbook(file))
         {
            IXLWorksheet ws = wb.Worksheet(1);
            int h = ws.Column(1).CellsUsed().Single(c => c.GetString() == "Kerbs   (m)").Address.RowNumber;
            // Of the 33 rows from the header, skipping 31 leaves rows h+31 and h+32. These must be
            // the total right after the 30 figure rows, and then the next page's header.
            Assert.Equal(new[] { string.Format("|Total|30|Round(SUM(C{0}:C{1}),2)", h + 1, h + 30), "Posts   (pcs)|||" }, Rows(ws, "Kerbs   (m)", 33).Skip(31));
         }
         File.Delete(file);
      }

      [Fact]
      public void OpenFileRefused()
      {
         Open(true);
         string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
         File.WriteAllText(file, "kept");
         // FileShare.None keeps the file locked while the button is clicked.
         using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal("The file is open in another program. Close it and try again.", ClickWithDialogs("bbiXLS", file).Last());
         // The locked file's content is unchanged after the refusal.
         Assert.Equal("kept", File.ReadAllText(file));
         File.Delete(file);
      }
   }
}
