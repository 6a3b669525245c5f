/*
 * Drives the project window's "Edit measurements..." command end to end through its real forms.
 * Make builds and saves a project with four measurements on two sheets. Edit opens the window,
 * selects tree nodes and clicks the menu item. Because the dialog blocks in its own modal loop, a
 * polling timer set up by When finds it and runs the test's actions inside that loop. Each test
 * then reopens the file and checks the stored rows, and the sheet drawings read back through
 * OpenSheet. A When must be created before the click that shows its form, and disposed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using alsaNex;
using bririzoLib;
using bririzoMediatorLib.ParameterClasses;
using bririzoProject;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using HostServices;
using ILVSLib;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace Measurements2d.Tests
{
   /// <summary>The window's "Edit measurements..." on A, B (sheet S1) and C (sheet S2), the dialog driven as a user does.</summary>
   public class TreeEditTests
   {
      /// <summary>
      /// The three measurements each test selects; X always stays out of the dialog.
      /// </summary>
      static readonly string[] ABC = { "A", "B", "C" };

      // Project P7, folder F: sheet S1 with A (area, category Walls, labelled, a green figure) and B (length);
      // sheet S2 with C (count) and X (never selected)
      static TestProject Make(out Dictionary<string, TestProject.Msr> ms)
      {
         TestProject tp = new TestProject();
         Guid f = tp.Folder("F"), s1, s2;
         tp.Sheet(f, "S1", out s1);
         tp.Sheet(f, "S2", out s2);
         ms = new Dictionary<string, TestProject.Msr>();
         ms["A"] = tp.Msrmnt(s1, "A", 3, "m2");
         tp.Instance(ms["A"], 1, 2);
         // A gets instance 1, whose only figure is a 4 by 3 rectangle coloured green.
         tp.Rect(ms["A"], 1, 0, 0, 4, 3).PenColor = new vdColor(Color.Green);
         ms["B"] = tp.Msrmnt(s1, "B", 2, "m");
         ms["C"] = tp.Msrmnt(s2, "C", 1, "Items");
         ms["X"] = tp.Msrmnt(s2, "X", 1, "Items");
         // The Walls category row and A's reference to it are written by the same Save.
         tp.Ds.Tables[DataItem.Measurements.ToString()].Rows.Find(ms["A"].Id)["MSRMNTMCGID"] = tp.Categ("Walls");
         // The project code P7 is what the renumber formula's first field yields.
         tp.Ds.Tables[DataItem.ProjectData.ToString()].Rows[0]["ProjCode"] = "P7";
         tp.Save();
         // Labels are placed on a copy of S1 read back from the store, after the first Save.
         new MlLabelSheet(tp.Proj).SetDocLabels(Sheet(tp, s1), null);
         return tp;
      }

      static vdDocument Sheet(TestProject tp, Guid id)
      {
         vdDocument doc = tp.OpenSheet(id);
         return doc;
      }

      static vdLayer Layer(TestProject tp, TestProject.Msr m)
      {
         // Looks the layer up by the MSRMNTGID XProp rather than by name, so it is still found
         // after the dialog renames it.
         return Sheet(tp, m.Sheet).GetLayerOnXProp("MSRMNTGID", m.Id.ToString());
      }

      static DataRow Row(TestProject tp, TestProject.Msr m)
      {
         // Gives null unless exactly one stored row has this id.
         return tp.Stored(DataItem.Measurements, "MSRMNTGID = '" + m.Id + "'");
      }

      static IEnumerable<TreeListNode> All(IEnumerable<TreeListNode> nodes)
      {
         // Pre-order walk: each node, then all of its descendants, so the order matches the tree
         // from top to bottom.
         return nodes.SelectMany(n => new[] { n }.Concat(All(n.Nodes)));
      }

      static TreeListNode Node(TreeList tl, string descr)
      {
         // Throws if no node carries the description, and takes the first when several do.
         return All(tl.Nodes).First(n => (string)n.GetValue("Descr") == descr);
      }

      static IEnumerable<Control> Controls(Control c)
      {
         return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));
      }

      static void Click(Form frm, string caption)
      {
         // Searches every tool strip in the form and clicks the first item with this caption.
         Controls(frm).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).First(i => i.Text == caption).PerformClick();
      }

      /// <summary>From now on, acts once on the first shown form that matches (dialogs run their own message loop).</summary>
      static Timer When(Func<Form, bool> match, Action<Form> act)
      {
         // A Windows Forms timer ticks on the UI thread's message loop, so it also fires while a
         // modal dialog's loop is running; it polls every 50 ms.
         Timer tm = new Timer { Interval = 50 };
         tm.Tick += (s, e) =>
         {
            Form frm = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
            if (frm == null)
               return;
            // Stopped before act runs, so a slow act or a form shown by act cannot trigger it a
            // second time.
            tm.Stop();
            act(frm);
         };
         tm.Start();
         // Returned so the caller can dispose it with using, which also stops it if it never
         // matched.
         return tm;
      }

      /// <summary>Save and close, refused: the message shown (closed by the user).</summary>
      static string SaveRefused(MsrmntsEditFrm frm)
      {
         string msg = null;
         // The message box is found by its type name, and its text is read from the private field
         // msgbox_text; closing it lets Click return.
         using (When(f => f.GetType().Name == "MessageBoxForm", f =>
         {
            msg = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            f.Close();
         }))
            Click(frm, "Save and close");
         // A refused save leaves the dialog open with DialogResult still None.
         Assert.Equal(DialogResult.None, frm.DialogResult);
         return msg;
      }

      /// <summary>Selects the measurements in the window's tree and runs its command, drive acting in the dialog (cancelled
      /// unless drive closes it); returns the descriptions the window's tree shows afterwards.</summary>
      static List<string> Edit(TestProject tp, string[] selected, Action<MsrmntsEditFrm> drive)
      {
         ProjectModule win = (ProjectModule)tp.Proj.MdtrExec(ProjMdtrActions.ViewProject2D, new CreateProjectModulePrms { Proj = tp.Proj });
         ilLIB.MainForm = win;
         ilLIB.MainFrmIntfc = win;
         win.Show();
         Application.DoEvents();
         TreeList tree = Controls(win).OfType<TreeList>().First();
         // Clears any existing selection so that only the listed nodes are selected.
         tree.Selection.Clear();
         foreach (string d in selected)
            tree.Selection.Add(Node(tree, d));
         // The dialog code runs inside a timer tick, so its exception would not reach this call
         // stack; it is kept here and rethrown after cleanup.
         Exception error = null;
         using (When(f => f is MsrmntsEditFrm, f =>
         {
            try
            {
               drive((MsrmntsEditFrm)f);
            }
            catch (Exception ex)
            {
               error = ex;
            }
            // If drive neither saved nor closed the dialog, or threw, the dialog is cancelled so
            // the modal loop ends and PerformClick returns.
            if (f.DialogResult == DialogResult.None)
               f.DialogResult = DialogResult.Cancel;
         }))
         {
            ToolStripMenuItem menu = win.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Measurements");
            // PerformClick returns only when the dialog closes, and the click happens inside the
            // using, so the timer is live the whole time the dialog is shown.
            menu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Edit measurements...").PerformClick();
         }
         // Read after the dialog has closed, so it shows the tree as the window shows it after the
         // edit.
         List<string> shown = All(tree.Nodes).Select(n => (string)n.GetValue("Descr")).ToList();
         win.Close();
         ilLIB.MainForm = null;
         ilLIB.MainFrmIntfc = null;
         // Rethrown only after the window is closed and the globals are cleared, so a failing test
         // leaves no window behind.
         if (error != null)
            throw error;
         return shown;
      }

      [Fact]
      public void EditedMeasurementsAreSavedWithTheirLayersFiguresLabelsAndTree()
      {
         Dictionary<string, TestProject.Msr> ms;
         using (TestProject tp = Make(out ms))
         {
            List<string> shown = Edit(tp, ABC, frm =>
            {
               // Changes A's description, label, colour and line weight, and C's description.
               TreeListNode a = Node(frm.tlMsrmntsEdit, "A");
               a.SetValue("Descr", "Slab");
               a.SetValue("Label", "S");
               a.SetValue("Clr", Color.Red.ToArgb());
               a.SetValue("LineWeight", (int)VdConstLineWeight.LW_30);
               Node(frm.tlMsrmntsEdit, "C").SetValue("Descr", "Posts");
               Click(frm, "Save and close");
            });
            // The window's tree, walked top to bottom, shows the new names in place of A and C.
            Assert.Equal(new[] { "F", "S1", "Slab", "B", "S2", "Posts", "X" }, shown);

            tp.Reopen();
            DataRow a = Row(tp, ms["A"]);
            Assert.Equal(new object[] { "Slab", "S", Color.Red.ToArgb() }, new[] { a["MSRMNTDescr"], a["MSRMNTLabel"], a["MSRMNTColor"] });
            Assert.Equal("Posts", Row(tp, ms["C"])["MSRMNTDescr"]);
            Assert.Equal("B", Row(tp, ms["B"])["MSRMNTDescr"]);

            vdLayer lr = Layer(tp, ms["A"]);
            Assert.Equal("Slab", lr.Name);
            Assert.Equal(Color.Red.ToArgb(), lr.PenColor.SystemColor.ToArgb());
            Assert.Equal(VdConstLineWeight.LW_30, lr.LineWeight);
            // A's layer is referenced by its rectangle and by the label insert placed in Make.
            List<vdFigure> figs = lr.GetReferenceObjects().Cast<vdFigure>().ToList();
            // The rectangle, green before, now has the colour chosen for its measurement.
            Assert.Equal(Color.Red.ToArgb(), figs.OfType<vdPolyline>().Single().PenColor.SystemColor.ToArgb());
            vdInsert label = figs.OfType<vdInsert>().Single();
            // Joins the label's No and Description attribute values in attribute order, giving the
            // sheet title and then the new description.
            Assert.Equal("S1|Slab", string.Join("|", label.Attributes.Cast<vdAttrib>().Where(t => t.TagString == "No" || t.TagString == "Description").Select(t => t.ValueString)));
            Assert.Equal("Posts", Layer(tp, ms["C"]).Name);
            Assert.Equal("B", Layer(tp, ms["B"]).Name);
         }
      }

      [Fact]
      public void SameDescriptionInOneSheetIsRefusedAndNothingSaved()
      {
         Dictionary<string, TestProject.Msr> ms;
         using (TestProject tp = Make(out ms))
         {
            List<string> msgs = new List<string>();
            // No step here saves, so the dialog is cancelled when drive returns.
            Edit(tp, ABC, frm =>
            {
               // two edited measurements of S1
               Node(frm.tlMsrmntsEdit, "A").SetValue("Descr", "Wall");
               Node(frm.tlMsrmntsEdit, "B").SetValue("Descr", "Wall");
               msgs.Add(SaveRefused(frm));
               // an edited one and one of S2 not in the dialog (case ignored)
               Node(frm.tlMsrmntsEdit, "Wall").SetValue("Descr", "A");
               Node(frm.tlMsrmntsEdit, "C").SetValue("Descr", "x");
               // C belongs to S2 together with X, which is not in the dialog; "x" still collides
               // with X, as case is ignored.
               msgs.Add(SaveRefused(frm));
               // two edited ones of S1 that differ in letter case only
               Node(frm.tlMsrmntsEdit, "x").SetValue("Descr", "C");
               Node(frm.tlMsrmntsEdit, "Wall").SetValue("Descr", "a");
               // "a" and "A" differ only in case and are refused; the message names the first of
               // the pair.
               msgs.Add(SaveRefused(frm));
            });
            Assert.Equal(new[] { "Measurements with the same description in the same sheet (Wall)",
               "Measurements with the same description in the same sheet (x)", "Measurements with the same description in the same sheet (A)" }, msgs);
            tp.Reopen();
            // Every refusal left the store untouched, so A, B and C keep their descriptions.
            Assert.Equal(new object[] { "A", "B", "C" }, ABC.Select(d => Row(tp, ms[d])["MSRMNTDescr"]));
            Assert.Equal("A", Layer(tp, ms["A"]).Name);
         }
      }

      [Fact]
      public void FillDownCopiesTheFocusedColourOrLineWeightToTheMeasurementsBelow()
      {
         Dictionary<string, TestProject.Msr> ms;
         using (TestProject tp = Make(out ms))
         {
            Edit(tp, ABC, frm =>
            {
               TreeList tl = frm.tlMsrmntsEdit;
               Node(tl, "A").SetValue("Clr", Color.Red.ToArgb());
               tl.FocusedNode = Node(tl, "A");
               tl.FocusedColumn = tl.Columns.First(c => c.FieldName == "Clr");
               // Copies A's colour in the focused Clr column to the nodes below it, B and C.
               Click(frm, "Fill down");
               Node(tl, "B").SetValue("LineWeight", (int)VdConstLineWeight.LW_60);
               tl.FocusedNode = Node(tl, "B");
               tl.FocusedColumn = tl.Columns.First(c => c.FieldName == "LineWeight");
               // Copies B's line weight to C only, the sole measurement below B.
               Click(frm, "Fill down");
               Click(frm, "Save and close");
            });
            tp.Reopen();
            // X was not in the dialog, so its colour stays 0.
            Assert.Equal(new object[] { Color.Red.ToArgb(), Color.Red.ToArgb(), Color.Red.ToArgb(), 0 },
               new[] { "A", "B", "C", "X" }.Select(d => Row(tp, ms[d])["MSRMNTColor"]));
            // A, above B, and X, outside the dialog, keep their line weight of -3.
            Assert.Equal(new[] { -3, 60, 60, -3 }, new[] { "A", "B", "C", "X" }.Select(d => (int)Layer(tp, ms[d]).LineWeight));
            // The fill-down colour also reaches C's layer in S2's drawing.
            Assert.Equal(Color.Red.ToArgb(), Layer(tp, ms["C"]).PenColor.SystemColor.ToArgb());
         }
      }

      [Fact]
      public void RenumberWritesEachDescriptionFromTheFormula()
      {
         Dictionary<string, TestProject.Msr> ms;
         using (TestProject tp = Make(out ms))
         {
            // B is shown before A when its key is the smaller one, so the order of the keys is not the order shown
            Guid a = ms["A"].Id, b = ms["B"].Id;
            DataTable t = tp.Ds.Tables[DataItem.Measurements.ToString()];
            // Whichever of A and B has the smaller Guid gets ObjPos 2.
            t.Rows.Find(a)["ObjPos"] = a.CompareTo(b) < 0 ? 2 : 1;
            t.Rows.Find(b)["ObjPos"] = a.CompareTo(b) < 0 ? 1 : 2;
            tp.Save();
            List<Guid> order = null;
            Edit(tp, ABC, frm =>
            {
               // counted in the order the dialog shows
               order = All(frm.tlMsrmntsEdit.Nodes).Where(n => frm.NodeType(n) == 3).Select(n => (Guid)n.GetValue("Id")).ToList();
               using (When(f => f is EvalOnXlsFrm, f =>
               {
                  // Fields are joined with & and quoted literals, so if A were counted first its
                  // description would be "P7/F/S1-1/Walls/m2".
                  Controls(f).OfType<TextBox>().Single().Text = "Project code&\"/\"&Drawing description&\"/\"&Sheet description&\"-\"&Counter&" +
                     "\"/\"&Measurement category&\"/\"&Measurement unit";
                  f.DialogResult = DialogResult.OK;
               }))
                  Click(frm, "Renumber");
               Click(frm, "Save and close");
            });
            tp.Reopen();
            // The counter is the one-based position of the measurement in the order the dialog
            // showed.
            Func<string, int> cntr = d => order.IndexOf(ms[d].Id) + 1;
            // B and C have no category, which leaves an empty field between two slashes; X was not
            // selected and keeps its description.
            Assert.Equal(new object[] { "P7/F/S1-" + cntr("A") + "/Walls/m2", "P7/F/S1-" + cntr("B") + "//m", "P7/F/S2-" + cntr("C") + "//Items", "X" },
               new[] { "A", "B", "C", "X" }.Select(d => Row(tp, ms[d])["MSRMNTDescr"]));
            // The three counters are exactly 1, 2 and 3, with no gap and no repeat.
            Assert.Equal(new[] { 1, 2, 3 }, ABC.Select(cntr).OrderBy(i => i));
         }
      }
   }
}
