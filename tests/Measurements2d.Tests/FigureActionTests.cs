/*
 * Runs FigureAction.DoAction to move or copy a whole figure, or one of its sides, to another
 * measurement, then checks the saved sheet and stored values. The constructor builds one sheet
 * with three measurements. xUnit creates the class anew for each test, and Dispose closes the
 * window and the project. Act opens the project window, picks the figure nearest a point, answers
 * the modal SelectMsrmntFrm from a timer and records the choices offered.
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
using bririzoMsrmntsBaseUI;
using bririzoProject;
using DevExpress.XtraEditors;
using HostServices;
using ILStandardLIB;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace Measurements2d.Tests
{
   /// <summary>Moving or copying a figure or one of its sides to another measurement (FigureAction.DoAction) on the sheet the window shows.</summary>
   public class FigureActionTests : IDisposable
   {
      /// <summary>
      /// In ordinal order '&lt;' sorts before letters, so this entry always leads m_Offered.
      /// </summary>
      private const string NewMsrmnt = "<New measurement>";
      private readonly TestProject m_Tp = new TestProject();
      private readonly Guid m_Sheet;
      private readonly TestProject.Msr m_L1, m_L2, m_A1;
      /// <summary>
      /// Set only when Act opens the window; Dispose closes it if set.
      /// </summary>
      private ProjectModule m_Win;
      /// <summary>
      /// The descriptions listed in the dialog, sorted ordinally; it stays null if no dialog
      /// appeared.
      /// </summary>
      private List<string> m_Offered;

      // L1 (length): a 3-side open polyline 4 + 3 + 4 = 11 (instance 1) and a 2 m line (instance 2); L2 (length): a 5 m line;
      // A1 (area): a 10 x 5 rectangle.
      public FigureActionTests()
      {
         m_Tp.Sheet(m_Tp.Folder("F"), "S", out m_Sheet);
         m_L1 = m_Tp.Msrmnt(m_Sheet, "L1", 2, "m");
         m_Tp.Instance(m_L1, 1, 1);
         m_Tp.Pl(m_L1, 1, false, 0, 0, 0, 4, 0, 0, 4, 3, 0, 8, 3, 0);
         m_Tp.Instance(m_L1, 2, 1);
         m_Tp.Pl(m_L1, 2, false, 0, 20, 0, 2, 20, 0);
         m_L2 = m_Tp.Msrmnt(m_Sheet, "L2", 2, "m");
         m_Tp.Instance(m_L2, 1, 1);
         m_Tp.Pl(m_L2, 1, false, 0, 10, 0, 5, 10, 0);
         m_A1 = m_Tp.Msrmnt(m_Sheet, "A1", 3, "m2");
         m_Tp.Instance(m_A1, 1, 2);
         m_Tp.Rect(m_A1, 1, 20, 0, 30, 5);
         m_Tp.Save();
      }

      public void Dispose()
      {
         if (m_Win != null)
         {
            m_Win.Close();
            m_Win.Dispose();
         }
         m_Tp.Dispose();
      }

      /// <summary>
      /// Runs the action on the layer's figure nearest to (x, y) and answers the SelectMsrmntFrm it shows with the entry
      /// pick, or with the row it opens with when pick is null (the entries offered go to m_Offered). With window, the sheet is
      /// the one the project window shows.
      /// </summary>
      private bool Act(FigureActionType type, string layer, double x, double y, string pick, bool window = true)
      {
         // Each windowed Act opens a new project window, and m_Win keeps only the last one.
         if (window)
         {
            m_Win = (ProjectModule)m_Tp.Proj.MdtrExec(ProjMdtrActions.ViewProject2D, new CreateProjectModulePrms { Proj = m_Tp.Proj });
            m_Win.Show();
            Application.DoEvents();
         }
         gPoint pt = new gPoint(x, y);
         // Finds the curve on the layer closest to (x, y) by 2D distance. With window false the
         // figure comes from a freshly opened copy of the stored sheet.
         vdFigure fig = (window ? m_Win.CurDoc : SheetDoc()).ActiveLayOut.Entities.OfType<vdCurve>()
            .Where(f => f.Layer.Name == layer).OrderBy(f => f.getClosestPointTo(pt).Distance2D(pt)).First();
         // DoAction shows the dialog modally, so the answer comes from a WinForms timer, whose
         // Tick still runs while the modal form pumps messages. Each 20 ms tick waits for a
         // visible dialog with a filled list.
         using (Timer timer = new Timer { Interval = 20 })
         {
            timer.Tick += (s, e) =>
            {
               SelectMsrmntFrm frm = Application.OpenForms.OfType<SelectMsrmntFrm>().FirstOrDefault(f => f.Visible);
               ListBoxControl list = frm == null ? null : frm.Controls.OfType<ListBoxControl>().First();
               if ((list == null) || (list.Items.Count == 0))
                  return;
               timer.Stop();
               // Recorded before selecting, so m_Offered holds every entry offered.
               m_Offered = list.Items.Cast<SelMsrmnt>().Select(i => i.Descr).OrderBy(d => d, StringComparer.Ordinal).ToList();
               // With pick null, the row selected when the dialog opens is accepted.
               if (pick != null)
                  list.SelectedIndex = list.Items.Cast<SelMsrmnt>().ToList().FindIndex(i => i.Descr == pick);
               ((Button)frm.AcceptButton).PerformClick();
            };
            timer.Start();
            return FigureAction.DoAction(m_Tp.Proj, new FigureActionInfo { DocCtrl = window ? m_Win.CurDocCtrl : null, ActionType = type, SourceFig = fig, Pt = pt });
         }
      }

      private vdDocument SheetDoc()
      {
         vdDocument doc = m_Tp.OpenSheet(m_Sheet);
         return doc;
      }

      /// <summary>The saved sheet's polylines on the layer, each as "x,y x,y …".</summary>
      private string[] Figs(string layer)
      {
         // Reads the sheet anew from the store on each call, so only saved figures appear. The
         // vertex strings are sorted ordinally for a stable order.
         return SheetDoc().ActiveLayOut.Entities.OfType<vdPolyline>().Where(p => !p.Deleted && p.Layer.Name == layer)
            .Select(p => string.Join(" ", p.VertexList.Cast<Vertex>().Select(v => v.x + "," + v.y))).OrderBy(s => s, StringComparer.Ordinal).ToArray();
      }

      private DataRow Stored(Guid msrmntId, int instance = 0)
      {
         // Instance 0 selects the measurement row; any other number selects that instance's row.
         return instance == 0 ? m_Tp.Stored(DataItem.Measurements, string.Format("MSRMNTGID = '{0}'", msrmntId))
            : m_Tp.Stored(DataItem.MeasurementInstances, string.Format("MIMeasurementGID = '{0}' AND MIId = {1}", msrmntId, instance));
      }

      private DataRow StoredNew()
      {
         // Returns the measurement the action created, that is, the one that is none of the three
         // built in the constructor.
         return m_Tp.Stored(DataItem.Measurements, string.Format("MSRMNTGID <> '{0}' AND MSRMNTGID <> '{1}' AND MSRMNTGID <> '{2}'", m_L1.Id, m_L2.Id, m_A1.Id));
      }

      private Guid Edited()
      {
         // The measurement the window's controller has open for editing after the action.
         return ((DocCtrl)m_Win.CurDocCtrl).EditedMsrmntId;
      }

      [Fact]
      public void MoveSide_SplitsTheOpenPolyline()
      {
         // (4, 1.5) lies on the middle side (4,0)-(4,3). Only L2 and the new entry are offered,
         // neither L1 itself nor the area A1.
         Assert.True(Act(FigureActionType.fatMoveFigureSide, "L1", 4, 1.5, "L2"));
         Assert.Equal(new[] { NewMsrmnt, "L2" }, m_Offered);
         Assert.Equal(m_L2.Id, Edited());
         m_Tp.Reopen();
         Assert.Equal(new[] { "0,0 4,0", "0,20 2,20", "4,3 8,3" }, Figs("L1"));
         Assert.Equal(new[] { "0,10 5,10", "4,0 4,3" }, Figs("L2"));
         // L1 keeps 4 + 4 of the split polyline plus its 2 m line, giving 10. L2 gets 5 + 3 = 8,
         // with the moved side as its instance 2 at 3.
         Assert.Equal(10.0, (double)Stored(m_L1.Id)["MSRMNTValue"], 6);
         Assert.Equal(8.0, (double)Stored(m_L2.Id)["MSRMNTValue"], 6);
         Assert.Equal(3.0, (double)Stored(m_L2.Id, 2)["MIValue"], 6);
      }

      [Fact]
      public void MoveSide_OfARectangleLeavesTheOtherSidesInItsInstance()
      {
         // Adds a 4 x 2 rectangle at (40, 0) to A1's instance 1; the point (44, 1) lies on its
         // right side, which is 2 long.
         m_Tp.Fig(m_A1, new vdRect(m_A1.Doc, new gPoint(40, 0), 4, 2, 0) { Layer = m_A1.Layer }, 1);
         m_Tp.Save();
         Assert.True(Act(FigureActionType.fatMoveFigureSide, "A1", 44, 1, "L1"));
         m_Tp.Reopen();
         Assert.Equal(54.0, (double)Stored(m_A1.Id)["MSRMNTValue"], 6);
         // L1 gains that side: 13 + 2 = 15.
         Assert.Equal(15.0, (double)Stored(m_L1.Id)["MSRMNTValue"], 6);
      }

      [Fact]
      public void MoveFigure_ToANewMeasurementWithTheSourceSettings()
      {
         // Accepting the dialog's default creates a new measurement.
         Assert.True(Act(FigureActionType.fatMoveFigure, "L1", 4, 1.5, null));
         m_Tp.Reopen();
         DataRow added = StoredNew();
         Assert.Equal(added["MSRMNTGID"], Edited());
         // The new measurement takes the source's type 2 and unit m, with label L, and holds the
         // whole polyline (11). Its layer is named after its description.
         Assert.Equal(new object[] { 2, "m", "L", 11.0 }, new[] { added["MSRMNTType"], added["MSRMNTUnit"], added["MSRMNTLabel"], added["MSRMNTValue"] });
         Assert.Equal(new[] { "0,0 4,0 4,3 8,3" }, Figs(added["MSRMNTDescr"].ToString()));
         Assert.Equal(new[] { "0,20 2,20" }, Figs("L1"));
         Assert.Equal(2.0, (double)Stored(m_L1.Id)["MSRMNTValue"], 6);
      }

      [Fact]
      public void CopyFigure_KeepsTheSource()
      {
         // L2 becomes 5 + 11 = 16, with the copy as instance 2 at 11, while L1 keeps both its
         // figures.
         Assert.True(Act(FigureActionType.fatCopyFigure, "L1", 4, 1.5, "L2"));
         m_Tp.Reopen();
         Assert.Equal(new[] { "0,0 4,0 4,3 8,3", "0,20 2,20" }, Figs("L1"));
         Assert.Equal(new[] { "0,0 4,0 4,3 8,3", "0,10 5,10" }, Figs("L2"));
         Assert.Equal(16.0, (double)Stored(m_L2.Id)["MSRMNTValue"], 6);
         Assert.Equal(11.0, (double)Stored(m_L2.Id, 2)["MIValue"], 6);
      }

      [Fact]
      public void CopySide_OfAnAreaGoesToALengthMeasurement()
      {
         // (25, 5) lies on the top side (30,5)-(20,5), which is 10 long. A side is offered to the
         // length measurements L1 and L2, and the new measurement is a length (type 2).
         Assert.True(Act(FigureActionType.fatCopyFigureSide, "A1", 25, 5, NewMsrmnt));
         Assert.Equal(new[] { NewMsrmnt, "L1", "L2" }, m_Offered);
         m_Tp.Reopen();
         DataRow added = StoredNew();
         Assert.Equal(2, added["MSRMNTType"]);
         Assert.Equal(10.0, (double)added["MSRMNTValue"], 6);
         Assert.Equal(new[] { "30,5 20,5" }, Figs(added["MSRMNTDescr"].ToString()));
         // A1's rectangle is still stored whole.
         Assert.Equal(new[] { "20,0 30,0 30,5 20,5" }, Figs("A1"));
      }

      [Fact]
      public void MovingTheLastFigure_DeletesTheSourceAndRenumbersTheSheet()
      {
         // L2's only figure moves into L1, giving 13 + 5 = 18.
         Assert.True(Act(FigureActionType.fatMoveFigure, "L2", 2, 10, "L1"));
         m_Tp.Reopen();
         Assert.Null(Stored(m_L2.Id));
         Assert.Null(Stored(m_L2.Id, 1));
         Assert.DoesNotContain(SheetDoc().Layers.Cast<vdLayer>(), l => !l.Deleted && l.Name == "L2");
         Assert.Equal(new[] { "0,0 4,0 4,3 8,3", "0,10 5,10", "0,20 2,20" }, Figs("L1"));
         Assert.Equal(18.0, (double)Stored(m_L1.Id)["MSRMNTValue"], 6);
         // With L2 gone, the positions close up: L1 is 1 and A1 is 2.
         Assert.Equal(new object[] { 1, 2 }, new[] { Stored(m_L1.Id)["ObjPos"], Stored(m_A1.Id)["ObjPos"] });
      }

      /// <summary>
      /// Runs without the window, on the stored sheet. Each refusal prints a resource message to
      /// standard error, which is captured and restored in finally.
      /// </summary>
      [Fact]
      public void SplittingAClosedPolylineOrASingleSide_IsRefused()
      {
         // The saved drawing text is taken first, to show afterwards that the refused actions
         // changed nothing.
         string doc = m_Tp.Stored(DataItem.Drawings, string.Format("DRNGGID = '{0}'", m_Sheet))["DRNGDoc"].ToString();
         TextWriter stdErr = Console.Error;
         StringWriter err = new StringWriter();
         Console.SetError(err);
         try
         {
            // This side of A1 belongs to a closed polyline.
            Assert.False(Act(FigureActionType.fatMoveFigureSide, "A1", 25, 5, "L1", false));
            Assert.Contains(ilStandardLIB.RsrcMngr.rsrcGetMessage("CannotSplitClosedPolyline"), err.ToString());
            // (1, 20) picks L1's 2 m line, which has only one side.
            Assert.False(Act(FigureActionType.fatMoveFigureSide, "L1", 1, 20, "L2", false));
            Assert.Contains(ilStandardLIB.RsrcMngr.rsrcGetMessage("CannotSplitOneSide"), err.ToString());
         }
         finally
         {
            Console.SetError(stdErr);
         }
         m_Tp.Reopen();
         Assert.Equal(doc, m_Tp.Stored(DataItem.Drawings, string.Format("DRNGGID = '{0}'", m_Sheet))["DRNGDoc"].ToString());
         // L2 still holds 0, so nothing recalculated it.
         Assert.Equal(0.0, (double)Stored(m_L2.Id)["MSRMNTValue"], 6);
      }
   }
}
