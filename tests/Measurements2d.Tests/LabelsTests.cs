/*
 * Tests for the label commands. Each test builds a small sheet through TestProject, runs an
 * MlLabelSheet command on it, and compares one summary string per measured figure. Figs makes
 * those strings: either the full label text with the figure value, or the label number alone.
 * Props overwrites the label settings file that the commands read. Every test that calls Props
 * first reads the file's content and writes it back in a finally block. Load calls Reopen on the
 * project before opening the sheet; some assertions run on a document got through Load after a
 * command.
 */
using System;
using System.IO;
using System.Linq;
using alsaNex;
using bririzoLib;
using HostServices;
using ILStandardLIB;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace Measurements2d.Tests
{
   /// <summary>Labels on measured figures (MlLabelSheet: the window's Labels commands).</summary>
   public class LabelsTests
   {
      static vdDocument Load(TestProject p, Guid sheet)
      {
         // The project is reopened before the sheet is opened. Tests call Load after a label
         // command, so the figures they check come from this fresh open and not from the document
         // the command was given.
         p.Reopen();
         vdDocument doc = p.OpenSheet(sheet);
         return doc;
      }

      /// <summary>Per measured figure of the sheet: its FigLabelStrs, then its labels (attribute values, FigValue).</summary>
      static string[] Figs(vdDocument doc, bool numbersOnly = false)
      {
         // With numbersOnly, a label gives only its LabelNo property. Otherwise it gives its
         // non-empty attribute values joined by '|' and then its FigValue in parentheses. The 4 x
         // 3 rectangle, for example, gives "A1|Area|12|1 (12)". Empty values are filtered out so
         // that missing attributes leave no "||" behind.
         Func<vdInsert, string> text = l => numbersOnly ? l.GetMsrmntXPropStr(MsrmntXPropsEnum.LabelNo) :
            string.Join("|", l.Attributes.Select(a => a.ValueString).Where(v => v != "")) + " (" + l.GetMsrmntXPropStr(MsrmntXPropsEnum.FigValue) + ")";
         // The filter keeps only figures that are not deleted, lie on a measurement layer, and are
         // not labels themselves (FigLabelType is nothing), so the label inserts never count as
         // figures. The result keeps the order of the layout's entity list, one "FigLabelStrs:
         // label, label" string per figure.
         return doc.ActiveLayOut.Entities.Where(f => !f.Deleted && f.Layer.IsMeasurementLayer() && MlLabelSheet.FigLabelType(f as vdInsert) == FigDtlType.nothing)
            .Select(f => f.GetMsrmntXPropStr(MsrmntXPropsEnum.FigLabelStrs) + ": " + string.Join(", ", f.GetFigureLabels().Select(text))).ToArray();
      }

      /// <summary>The label settings file the program reads (attributes not given keep their defaults).</summary>
      static readonly string PropsFile = Path.Combine(ilStandardLIB.ExecutingAssemblyFolder, "Resources", "MlProperties.xml");

      /// <summary>
      /// The whole file is replaced by a single element holding only the given attributes. Any
      /// earlier settings are lost, which is why callers save the shipped content first.
      /// </summary>
      static void Props(string attributes) { File.WriteAllText(PropsFile, "<MlProperties " + attributes + " />"); }

      [Fact]
      public void SetLabelsOnEveryKindOfFigureThenClearThem()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            p.Sheet(p.Folder("F"), "S1", out sheet);
            // Three measurements on one sheet: Area, Length and Count, with the figures below
            // spread across them.
            TestProject.Msr a = p.Msrmnt(sheet, "Area", 3, "m2"), l = p.Msrmnt(sheet, "Length", 2, "m"), c = p.Msrmnt(sheet, "Count", 1, "Items");
            p.Rect(a, 1, 0, 0, 4, 3);
            p.Fig(a, new vdRect(a.Doc, new gPoint(10, 0), 2, 5, 0) { Layer = a.Layer }, 1);
            // After the instance number and the closed flag, the numbers are x, y, z triples. The
            // points (0,5), (3,5) and (3,9) give two segments of lengths 3 and 4, and these become
            // the labels L1.1 and L1.2.
            p.Pl(l, 1, false, 0, 5, 0, 3, 5, 0, 3, 9, 0);
            p.Fig(l, new vdLine(l.Doc, new gPoint(0, 20), new gPoint(6, 20)) { Layer = l.Layer }, 1);
            p.Fig(l, new vdArc(l.Doc, new gPoint(0, 30), 2, 0, Math.PI) { Layer = l.Layer }, 1);
            p.Fig(l, new vdCircle(l.Doc) { Center = new gPoint(20, 20), Radius = 1.5, Layer = l.Layer }, 1);
            p.Fig(l, new vdEllipse(l.Doc) { Center = new gPoint(30, 20), MajorLength = 3, MinorLength = 1, Layer = l.Layer }, 1);
            p.Block(c, 1, 10, 10);
            p.Save();

            // Labels are set on a freshly loaded document. The null second argument covers the
            // whole sheet, unlike the selection passed later in this file.
            new MlLabelSheet(p.Proj).SetDocLabels(Load(p, sheet), null);
            vdDocument doc = Load(p, sheet);
            // The expected values trace to the figures: 4 x 3 gives 12, the 2 x 5 vdRect gives 10,
            // the open polyline is labelled per segment (3 and 4), the 6 m line gives 6, and the
            // half arc of radius 2 gives 2π = 6.28. The count figure has an empty FigValue, hence
            // "()". The circle and ellipse show 1.5 and 1/3.
            Assert.Equal(new[] { "A1: A1|Area|12|1 (12)", "A2: A2|Area|10|2 (10)", "L1: L1.1 : 3|1 (3), L1.2 : 4|1 (4)", "L2: L2 : 6|2 (6)",
               "L3: L3 : 6.28|3 (6.28)", "L4: L4 : 1.5|4 (1.5)", "L5: L5 : 1/3|5 (1/3)", "C1: C1|1 ()" }, Figs(doc));

            new MlLabelSheet(p.Proj).ClearDocLabels(doc);
            doc = Load(p, sheet);
            // After clearing, no entity left on the layout is a label insert.
            Assert.DoesNotContain(doc.ActiveLayOut.Entities, f => MlLabelSheet.FigLabelType(f as vdInsert) != FigDtlType.nothing);
            // The three properties are concatenated, so an empty result means each one of them is
            // empty on every entity.
            Assert.All(doc.ActiveLayOut.Entities, f => Assert.Equal("", f.GetMsrmntXPropStr(MsrmntXPropsEnum.FigLabelIds) +
               f.GetMsrmntXPropStr(MsrmntXPropsEnum.FigLabelStrs) + f.GetMsrmntXPropStr(MsrmntXPropsEnum.MsrmntCntr)));
         }
      }

      [Fact]
      public void NumbersFollowPrefixStartAndMeasurementLabelOnTheSelectedFigures()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            p.Sheet(p.Folder("F"), "S1", out sheet);
            TestProject.Msr a = p.Msrmnt(sheet, "Area", 3, "m2"), l = p.Msrmnt(sheet, "Length", 2, "m");
            p.Rect(a, 1, 0, 0, 4, 3);
            p.Fig(l, new vdLine(l.Doc, new gPoint(0, 20), new gPoint(6, 20)) { Layer = l.Layer }, 1);
            vdLine second = p.Fig(l, new vdLine(l.Doc, new gPoint(0, 30), new gPoint(2, 30)) { Layer = l.Layer }, 1);
            p.Save();
            vdDocument doc = Load(p, sheet);
            string shipped = File.ReadAllText(PropsFile);
            try
            {
               // The prefix ' P ' is expected to come out as "P5", without its spaces. With
               // UseMsrmntLabel false, numbering runs across measurements: the area takes 5, and
               // the two lines take 6 and 7. ShowAreaDimensions adds the rectangle's four side
               // labels, P5.1 to P5.4.
               Props("LabelNoStart='5' UseMsrmntLabel='false' LabelNoPrefix=' P ' ShowAreaDimensions='true'");
               new MlLabelSheet(p.Proj).SetDocLabels(doc, null);
               Assert.Equal(new[] { "P5: P5, P5.1, P5.2, P5.3, P5.4", "P6: P6", "P7: P7" }, Figs(doc, true));

               // Only LabelNoStart is given, so the other settings fall back to their defaults.
               // Each measurement then counts from 5 under its own label letter (A5, L5, L6), and
               // the rectangle's side labels are gone.
               Props("LabelNoStart='5'");
               new MlLabelSheet(p.Proj).SetDocLabels(doc, null);
               Assert.Equal(new[] { "A5: A5", "L5: L5", "L6: L6" }, Figs(doc, true));

               Props("LabelNoStart='5' UseMsrmntLabel='false' LabelNoPrefix='P'");
               vdSelection sel = new vdSelection();
               // The line is found in the loaded document by handle, because the object `second`
               // belongs to the document as it was before saving.
               sel.AddItem(doc.ActiveLayOut.Entities.First(f => f.HandleId == second.HandleId));
               new MlLabelSheet(p.Proj).SetDocLabels(doc, sel);
               // Only the selected line is renumbered, and it starts again at LabelNoStart (P5).
               // The other figures keep their labels. The check runs on a reloaded sheet, so the
               // selection command's result is expected to be stored.
               Assert.Equal(new[] { "A5: A5", "L5: L5", "P5: P5" }, Figs(Load(p, sheet), true));
            }
            finally
            {
               // The shipped settings are written back even when an assertion fails, so that later
               // tests reading the same file see its usual content.
               File.WriteAllText(PropsFile, shipped);
            }
         }
      }

      [Fact]
      public void EachLabelLeadsBackToItsFigureAndSide()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            p.Sheet(p.Folder("F"), "S1", out sheet);
            // The walls measurement takes an extra argument, 0.2. Its polyline has two sides,
            // (0,0)-(3,0) and (3,0)-(3,4).
            TestProject.Msr w = p.Msrmnt(sheet, "Walls", 2, "m", 0.2), c = p.Msrmnt(sheet, "Count", 1, "Items");
            vdPolyline wall = p.Pl(w, 1, false, 0, 0, 0, 3, 0, 0, 3, 4, 0);
            vdLine line = p.Fig(w, new vdLine(w.Doc, new gPoint(0, 20), new gPoint(6, 20)) { Layer = w.Layer }, 1);
            vdInsert door = p.Block(c, 1, 10, 10);
            p.Save();
            vdDocument doc = Load(p, sheet);
            string shipped = File.ReadAllText(PropsFile);
            try
            {
               // This setting is what produces the wall's extra labels: six in all, as the check
               // below expects.
               Props("LabelsForExtraResults='true'");
               new MlLabelSheet(p.Proj).SetDocLabels(doc, null);
            }
            finally
            {
               File.WriteAllText(PropsFile, shipped);
            }
            // Each figure is looked up in the loaded document by handle. The local objects come
            // from before saving, so their own label lists would not reflect the command.
            Func<vdFigure, vdInsert[]> labels = f => doc.ActiveLayOut.Entities.First(x => x.HandleId == f.HandleId).GetFigureLabels().ToArray();
            // The line and the door each carry exactly one label, and Single throws if a figure
            // has more or none.
            Assert.Equal(line.HandleId, MlLabelSheet.GetLabelFigure(labels(line).Single(), false).HandleId);
            Assert.Equal(door.HandleId, MlLabelSheet.GetLabelFigure(labels(door).Single(), true).HandleId);
            // the sides of the wall give their own two points; those of its left and right lines the wall itself
            Assert.Equal(new[] { "1:0,0 3,0", "2:3,0 3,4", "3:" + wall.HandleId, "4:" + wall.HandleId, "5:" + wall.HandleId, "6:" + wall.HandleId },
               labels(wall).Select(l => l.GetMsrmntXPropStr(MsrmntXPropsEnum.FigSide) + ":" + Side(MlLabelSheet.GetLabelFigure(l, true))));
         }
      }

      static string Side(vdFigure f)
      {
         // The cast throws for any figure that is not a polyline, so Side is only used on the
         // wall's labels.
         vdPolyline pl = (vdPolyline)f;
         // A figure with a non-zero handle is shown by its handle. One with handle 0 is shown by
         // its vertices, e.g. "0,0 3,0" for the wall's first side.
         return pl.HandleId != 0 ? pl.HandleId.ToString() : string.Join(" ", pl.VertexList.Select(v => v.x + "," + v.y));
      }

      [Fact]
      public void ModifyRenumbersTheMeasurementAfterItsLabelChanged()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            p.Sheet(p.Folder("F"), "S1", out sheet);
            TestProject.Msr a = p.Msrmnt(sheet, "Area", 3, "m2"), l = p.Msrmnt(sheet, "Length", 2, "m");
            p.Rect(a, 1, 0, 0, 4, 3);
            // The second area rectangle, 2 x 5, is the figure selected later.
            vdPolyline second = p.Rect(a, 1, 10, 0, 12, 5);
            p.Fig(l, new vdLine(l.Doc, new gPoint(0, 20), new gPoint(6, 20)) { Layer = l.Layer }, 1);
            p.Save();
            vdDocument doc = Load(p, sheet);
            // Before the change the labels are A1, A2 and L1.
            new MlLabelSheet(p.Proj).SetDocLabels(doc, null);

            // The measurement's label is changed to W in the data set and saved. Rows.Find needs
            // the table to have a primary key on the measurement id.
            p.Ds.Tables[DataItem.Measurements.ToString()].Rows.Find(a.Id)["MSRMNTLabel"] = "W";
            p.Proj.Services.SaveData(p.Proj.OperationId, p.Ds, null);
            vdSelection sel = new vdSelection();
            sel.AddItem(doc.ActiveLayOut.Entities.First(f => f.HandleId == second.HandleId));
            // Only the second rectangle is selected, yet both area figures are expected to become
            // W1 and W2, while the line keeps L1.
            new MlLabelSheet(p.Proj).ModifySelectionLabels(sel);
            Assert.Equal(new[] { "W1: W1|Area|12|1 (12)", "W2: W2|Area|10|2 (10)", "L1: L1 : 6|1 (6)" }, Figs(doc));
            // Three labels remain, one per figure. The old A labels are expected to be replaced,
            // not joined by new ones.
            Assert.Equal(3, doc.ActiveLayOut.Entities.Count(f => !f.Deleted && MlLabelSheet.FigLabelType(f as vdInsert) != FigDtlType.nothing));
         }
      }
   }
}
