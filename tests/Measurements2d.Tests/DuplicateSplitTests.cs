/*
 * Exercises the duplicate and split operations on 2D measurements against a TestProject store.
 * Each test builds a measurement with instances, a WP and rectangle figures, saves it, optionally
 * calculates it, then duplicates or splits it; most results are read back after Reopen. Show
 * installs a small Window as the project's UI before the jobs run, because they reach the shown
 * sheet and its controller through it. The last test drives the real project window and its menus
 * instead. Calculated and Rows are the read helpers the tests share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using alsaNex;
using bririzoLib;
using bririzoMediatorLib.ParameterClasses;
using bririzoMsrmntsBase;
using bririzoMsrmntsBaseUI;
using bririzoProject;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using HostServices;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace Measurements2d.Tests
{
   public class DuplicateSplitTests
   {
      /// <summary>The window as the jobs see it: the sheet shown and its controller.</summary>
      private class Window : IProjectUI, IProjectModuleMsrmnts2dUI
      {
         /// <summary>
         /// Set by Show. CurDoc and CurDocCtrl both read through it, so it must be set before
         /// either is used.
         /// </summary>
         public DocCtrl Ctrl;
         /// <summary>
         /// The window answers as its own active module, so a request to the project UI for its
         /// module returns this object.
         /// </summary>
         public object ActiveModule { get { return this; } }
         public IDocMsrmnts2dCtrl CurDocCtrl { get { return Ctrl; } }
         public vdDocument CurDoc { get { return Ctrl.Doc; } }
      }

      /// <summary>
      /// Opens the sheet's drawing, wraps it in a DocCtrl keyed by the sheet id string, and makes
      /// the wrapper the project's UI. Each call replaces the last, so after Show(target) the
      /// project UI no longer points at the source sheet.
      /// </summary>
      private static Window Show(TestProject p, Guid sheet)
      {
         vdDocument doc = p.OpenSheet(sheet);
         Window w = new Window { Ctrl = new DocCtrl(doc, sheet.ToString()) };
         p.Proj.ProjUI = w;
         return w;
      }

      /// <summary>
      /// Loads the stored measurement against the given drawing and calculates it, so its stored
      /// value and instance rows are current before the test acts on it.
      /// </summary>
      private static Msrmnt2d Calculated(TestProject p, Guid id, vdDocument doc)
      {
         Msrmnt2d m = MsrmntBase.LoadMeasurement(p.Proj.OperationId, p.Proj, id, MsrmntClassType.Msrmnt2d, doc) as Msrmnt2d;
         m.Calculate(false, true, true);
         return m;
      }

      /// <summary>
      /// Loads the whole table for item and keeps the rows whose column holds the measurement row's
      /// MSRMNTGID. Instance rows are sorted by MIId so the joined strings compare in order; other
      /// tables come back unsorted.
      /// </summary>
      private static DataRow[] Rows(TestProject p, DataItem item, string column, DataRow msrmnt)
      {
         return p.Proj.Services.LoadData(p.Proj.OperationId, null, new[] { item }, null, null).Tables[0]
            .Select(string.Format("{0} = '{1}'", column, msrmnt["MSRMNTGID"]), item == DataItem.MeasurementInstances ? "MIId" : null);
      }

      /// <summary>
      /// Source Floor has instance 1 with rectangles 4x3 = 12 and 2x5 = 10, and instance 2, signed
      /// -1, with a 1x1 square. That gives 12 + 10 - 1 = 21, and the WP R*2 gives 42. It is pasted
      /// twice onto First floor: first keeping its figures, then clearing them.
      /// </summary>
      [Fact]
      public void DuplicateGoesOntoTheSheetWithOrWithoutFigures()
      {
         using (TestProject p = new TestProject())
         {
            Guid folder = p.Folder("Plans"), sheet, target;
            p.Sheet(folder, "Ground floor", out sheet);
            p.Sheet(folder, "First floor", out target);
            Guid wp = p.Wbs("Tiles", "m2");
            TestProject.Msr m = p.Msrmnt(sheet, "Floor", 3, "m2");
            p.Instance(m, 1, 1);
            p.Instance(m, 2, 1, -1);
            p.WP(m, wp, "R*2");
            p.Rect(m, 1, 0, 0, 4, 3);
            p.Rect(m, 1, 5, 0, 7, 5);
            p.Rect(m, 2, 0, 0, 1, 1);
            p.Save();
            vdDocument src = Show(p, sheet).CurDoc;
            Calculated(p, m.Id, src);
            vdLayer srcLr = src.GetLayerOnXProp("MSRMNTGID", m.Id.ToString());

            Window w = Show(p, target);
            // False runs first, and the assertions below expect the copy with figures ahead of the
            // cleared one in ObjPos order.
            foreach (bool clear in new[] { false, true })
            {
               // the paste: the source's figures on a new layer of the sheet shown
               vdLayer lr = w.CurDoc.Layers.Add("Floor " + clear);
               foreach (vdFigure f in srcLr.GetReferenceObjects())
               {
                  // Each figure is cloned into the target document and moved to the new layer, as
                  // a paste would leave them. The source layer keeps its originals.
                  vdFigure c = (vdFigure)f.Clone(w.CurDoc);
                  c.Layer = lr;
                  w.CurDoc.ActiveLayOut.Entities.AddItem(c);
               }
               // The job gets both layers and the target's controller. With ClearMsrmntFigures
               // true, the resulting copy has no numbered figures and a value of 0.
               p.Proj.MdtrExec(ProjMdtrActions.DuplicateMsrmnts, new PasteMsrmntsPrms { SourceLayer = srcLr, NewLayer = lr, ClearMsrmntFigures = clear,
                  ActionsList = w.Ctrl.m_ActionsList, DocCtrl = w.Ctrl });
            }
            // Writes the target document to the store so the figure checks after Reopen see the
            // pasted layers.
            p.Proj.ProjectDrawingsManagement.DocToDB(target, w.CurDoc);

            p.Reopen();
            DataRow[] rows = p.Proj.Services.LoadData(p.Proj.OperationId, null, new[] { DataItem.Measurements }, null, null)
               .Tables[0].Select(string.Format("ObjParentGID = '{0}'", target), "ObjPos");
            // Each duplicate takes its description from its new layer's name and is filed under
            // the target sheet.
            Assert.Equal(new[] { "Floor False", "Floor True" }, rows.Select(r => r["MSRMNTDescr"].ToString()));
            Assert.All(rows, r => Assert.Equal(target, (Guid)r["MSRMNTDRNGGID"]));
            // The copy with figures gets 21, as the source does; the cleared copy gets 0.
            Assert.Equal(new[] { 21.0, 0 }, rows.Select(r => Convert.ToDouble(r["MSRMNTValue"])));
            // WP values follow R*2: 2 x 21 = 42 and 2 x 0 = 0.
            Assert.Equal(new[] { 42.0, 0 }, rows.Select(r => Convert.ToDouble(p.Stored(DataItem.MeasurementWPs, string.Format("MSRMNTGID = '{0}'", r["MSRMNTGID"]))["Value"])));
            // without figures the calculation keeps the first instance only
            Assert.Equal(new[] { "1,1,22;2,-1,1", "1,1,0" }, rows.Select(r => string.Join(";", Rows(p, DataItem.MeasurementInstances, "MIMeasurementGID", r)
               .Select(i => i["MIId"] + "," + i["MISign"] + "," + i["MIValue"]))));
            // The copy with figures has one WP row for each of its two instances.
            Assert.Equal(2, Rows(p, DataItem.MeasurementInstancesWPs, "MSRMNTGID", rows[0]).Length);
            // The source still holds 21, so duplicating leaves it unchanged.
            Assert.Equal(21.0, Convert.ToDouble(p.Stored(DataItem.Measurements, string.Format("MSRMNTGID = '{0}'", m.Id))["MSRMNTValue"]));

            vdDocument doc = p.OpenSheet(target);
            // No target layer carries the source id, so the copies got ids of their own.
            Assert.Null(doc.GetLayerOnXProp("MSRMNTGID", m.Id.ToString()));
            // Counts the figures that carry an instance number on each copy's layer: all three
            // source rectangles arrive in the first copy, and none in the cleared one.
            Assert.Equal(new[] { 3, 0 }, rows.Select(r => doc.GetLayerOnXProp("MSRMNTGID", r["MSRMNTGID"].ToString()).GetReferenceObjects().Count(f => f.GetXPropStr("FigMINo") != "")));
         }
      }

      /// <summary>
      /// Floor has one rectangle and Walls has none. Execute must return false for both and print
      /// the refusal to standard error, which is captured and restored in finally even if the
      /// assertion throws.
      /// </summary>
      [Fact]
      public void SplitRefusesASingleFigureOrNone()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            p.Sheet(p.Folder("Plans"), "Ground floor", out sheet);
            TestProject.Msr m = p.Msrmnt(sheet, "Floor", 3, "m2");
            p.Instance(m, 1, 1);
            p.Rect(m, 1, 0, 0, 4, 3);
            TestProject.Msr none = p.Msrmnt(sheet, "Walls", 3, "m2");
            p.Instance(none, 1, 1);
            p.Save();
            Window w = Show(p, sheet);
            foreach (TestProject.Msr x in new[] { m, none })
            {
               StringWriter err = new StringWriter();
               TextWriter old = Console.Error;
               Console.SetError(err);
               try { Assert.False(new SplitMsrmntFigures(p.Proj, w.Ctrl, x.Id).Execute()); }
               finally { Console.SetError(old); }
               Assert.Contains("single figure cannot be split", err.ToString());
            }
            p.Reopen();
            // After Reopen both measurements are still stored, so a refused split deletes nothing.
            Assert.NotNull(p.Stored(DataItem.Measurements, string.Format("MSRMNTGID = '{0}'", m.Id)));
            Assert.NotNull(p.Stored(DataItem.Measurements, string.Format("MSRMNTGID = '{0}'", none.Id)));
         }
      }

      /// <summary>
      /// Other (1x1 = 1) is created first so it holds ObjPos 1. Floor has instance 1 with 12 and
      /// 10, and instance 2 with data BaseOffset=0.5, params H=2 and a 3x2 = 6 rectangle. It also
      /// has a dimension tagged H_2 and the WP R*2, for a total of 28.
      /// </summary>
      [Fact]
      public void SplitGivesOneMeasurementPerFigure()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            p.Sheet(p.Folder("Plans"), "Ground floor", out sheet);
            Guid wp = p.Wbs("Tiles", "m2");
            TestProject.Msr other = p.Msrmnt(sheet, "Other", 3, "m2");
            p.Instance(other, 1, 1);
            p.Rect(other, 1, 20, 0, 21, 1);
            TestProject.Msr m = p.Msrmnt(sheet, "Floor", 3, "m2");
            p.Instance(m, 1, 1);
            p.Instance(m, 2, 1, 1, "BaseOffset=0.5", "H=2");
            p.WP(m, wp, "R*2");
            p.Rect(m, 1, 0, 0, 4, 3);
            p.Rect(m, 1, 5, 0, 7, 5);
            p.Rect(m, 2, 0, 4, 3, 6);
            TestProject.SetXProp(p.Fig(m, new vdDimension(m.Doc) { Layer = m.Layer, DefPoint1 = new gPoint(0, 7), DefPoint2 = new gPoint(2, 7) }, 0), "ParamFig", "H_2");
            p.Save();

            Window w = Show(p, sheet);
            Calculated(p, other.Id, w.CurDoc);
            Assert.Equal(28, Calculated(p, m.Id, w.CurDoc).MSRMNTValue, 6);
            // The split works on the sheet and controller held by the Window; true means it went
            // ahead.
            Assert.True(new SplitMsrmntFigures(p.Proj, w.Ctrl, m.Id).Execute());

            p.Reopen();
            Assert.Null(p.Stored(DataItem.Measurements, string.Format("MSRMNTGID = '{0}'", m.Id)));
            DataRow[] rows = p.Proj.Services.LoadData(p.Proj.OperationId, null, new[] { DataItem.Measurements }, null, null)
               .Tables[0].Select(string.Format("ObjParentGID = '{0}'", sheet), "ObjPos");
            // The three new measurements take ObjPos 2 to 4 after Other, one per figure, with
            // values 12, 10 and 6.
            Assert.Equal(new[] { 1, 2, 3, 4 }, rows.Select(r => Convert.ToInt32(r["ObjPos"])));
            Assert.Equal(new[] { 1.0, 12, 10, 6 }, rows.Select(r => Convert.ToDouble(r["MSRMNTValue"])));
            Guid[] ids = rows.Skip(1).Select(r => (Guid)r["MSRMNTGID"]).ToArray();
            // The WPs follow each part: 2 x (12 + 10 + 6) = 56, the same as the source's 2 x 28.
            Assert.Equal(56.0, ids.Sum(id => Convert.ToDouble(p.Stored(DataItem.MeasurementWPs, string.Format("MSRMNTGID = '{0}'", id))["Value"])), 6);
            DataRow inst = p.Stored(DataItem.MeasurementInstances, string.Format("MIMeasurementGID = '{0}'", ids[2]));
            // The part made from instance 2 keeps its job type, sign, data and params but is
            // renumbered to instance 1.
            Assert.Equal("1,1,1,BaseOffset=0.5,H=2", string.Join(",", new[] { "MIId", "MIJobType", "MISign", "MIData", "MIParams" }.Select(c => inst[c])));

            vdDocument doc = p.OpenSheet(sheet);
            vdLayer lr = doc.GetLayerOnXProp("MSRMNTGID", ids[2].ToString());
            // On that part's layer the H_2 tag became H_1 and the rectangle's FigMINo is 1,
            // matching the renumbered instance.
            Assert.Equal("H_1", lr.GetReferenceObjects().OfType<vdDimension>().Single().GetXPropStr("ParamFig"));
            Assert.Equal("1", lr.GetReferenceObjects().OfType<vdPolyline>().Single().GetXPropStr("FigMINo"));
            Assert.Null(doc.GetLayerOnXProp("MSRMNTGID", m.Id.ToString()));
            Assert.Equal(3, Msrmnts2dIntfc.Msrmnts2dTree(p.Proj).MsrmntsTreeNodes.Count(n => ids.Contains(n.Id) && n.ParentId == sheet));
         }
      }

      /// <summary>
      /// Cover sits at ObjPos 0 under the project root. The checks show that focusing Floor brings
      /// its own sheet into the window, and that the split keeps that sheet shown.
      /// </summary>
      [Fact]
      public void SplitInTheWindowKeepsTheSheetShown()
      {
         using (TestProject p = new TestProject())
         {
            Guid cover, sheet;
            p.Sheet(p.ProjId, "Cover", out cover);
            p.Ds.Tables[DataItem.Drawings.ToString()].Rows.Find(cover)["ObjPos"] = 0;
            p.Sheet(p.Folder("Plans"), "Ground floor", out sheet);
            TestProject.Msr m = p.Msrmnt(sheet, "Floor", 3, "m2");
            p.Instance(m, 1, 1);
            p.Rect(m, 1, 0, 0, 4, 3);
            p.Rect(m, 1, 5, 0, 7, 5);
            p.Save();
            // ViewProject2D builds the window. Show and DoEvents let it load its tree and sheet
            // before the menus are used.
            ProjectModule win = (ProjectModule)p.Proj.MdtrExec(ProjMdtrActions.ViewProject2D, new CreateProjectModulePrms { Proj = p.Proj });
            try
            {
               win.Show();
               Application.DoEvents();
               TreeList tree = win.Controls.OfType<SplitContainer>().First().Panel1.Controls.OfType<TreeList>().First();
               ToolStripMenuItem menu = win.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Measurements");
               menu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Calculate project").PerformClick();
               // A local recursive function that flattens the tree depth first, each node before
               // its children, so nodes inside folders are found.
               IEnumerable<TreeListNode> all(IEnumerable<TreeListNode> ns) => ns.SelectMany(n => new[] { n }.Concat(all(n.Nodes)));
               tree.FocusedNode = all(tree.Nodes).First(n => (string)n.GetValue("Descr") == "Floor");
               // Focusing the measurement node has made the window show that measurement's sheet.
               Assert.Equal(sheet.ToString(), ((DocCtrl)win.CurDocCtrl).SheetGID);
               menu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Split measurement into figures").PerformClick();
               // The source row is gone from the store right after the click.
               Assert.Null(p.Stored(DataItem.Measurements, string.Format("MSRMNTGID = '{0}'", m.Id)));
               Assert.Equal(sheet.ToString(), ((DocCtrl)win.CurDocCtrl).SheetGID);
               // Focus moves to the sheet node itself, and the window still shows that sheet.
               Assert.Equal(sheet, (Guid)tree.FocusedNode.GetValue("Id"));
            }
            finally
            {
               // Closing in finally keeps a failed assertion from leaving the window open.
               win.Close();
            }
         }
      }
   }
}
