/*
 * Builds one project with a sheet of area, length, volume and count measurements that carry WBS
 * formulas. It calculates each measurement against the opened sheet, then reopens the project so
 * the tests read only stored results. Two analyses are checked against the stored Measurements,
 * MeasurementWPs, MeasurementInstances and MeasurementInstancesWPs rows. One is the
 * per-measurement analysis from the mediator. The other is the flat WBS tree from
 * Msrmnts2dAnalysisV2, walked by ParentId from WBS item to measurement, instance and figure item,
 * with its text expressions re-evaluated by the spreadsheet formula engine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using alsaNex;
using bririzoLib;
using bririzoMediatorLib.ParameterClasses;
using bririzoMsrmntsBase;
using bririzoProject;
using EvaluateOnXls;
using FlexCel.Core;
using HostServices;
using ILVSLib;
using VectorDraw.Professional.vdObjects;
using Xunit;

namespace Measurements2d.Tests
{
   /// <summary>The measurement analysis and the WBS analysis tree, on a project calculated as the window's command calculates.</summary>
   public class AnalysisTests : IDisposable
   {
      private readonly TestProject m_P = new TestProject();
      /// <summary>
      /// The project as read back by Reopen after the calculation; every analysis and every Saved
      /// read goes through it rather than through m_P.
      /// </summary>
      private readonly ProjectDomain m_Proj;
      private readonly Guid m_Tiling, m_Plaster, m_Skirting, m_Formwork;
      private readonly TestProject.Msr m_Floor, m_Rail, m_Slab, m_Edge;
      private readonly List<TestProject.Msr> m_All = new List<TestProject.Msr>();

      /// <summary>
      /// Floor (area, MFactor 1.1): 4x3 less 1x1; walls (area, job 3): 4+3 at 2.6 high less 0.9 at 2.1; rail (length, H=1.1):
      /// 5+2; slab (volume): 5x4 at 0.25; doors: 2 blocks; edge (length): three 1 m sides. WP formulas use R, C, L, A, P2,
      /// MFactor and the instance parameter H.
      /// </summary>
      public AnalysisTests()
      {
         Guid sheet;
         m_P.Sheet(m_P.Folder("Plans"), "Ground floor", out sheet);
         m_Tiling = m_P.Wbs("Tiling", "m2");
         m_Plaster = m_P.Wbs("Plaster", "m2");
         m_Skirting = m_P.Wbs("Skirting", "m");
         m_Formwork = m_P.Wbs("Formwork", "m2");
         Guid concrete = m_P.Wbs("Concrete", "m3"),
            doors = m_P.Wbs("Doors", "pcs"), rails = m_P.Wbs("Rails", "m");
         m_All.Add(m_Floor = m_P.Msrmnt(sheet, "Floor", 3, "m2", 0, 1.1));
         m_P.Instance(m_Floor, 1, 1);
         // Sign -1 makes the 1x1 rectangle a deduction, so in the tiling analysis its figure is
         // the one flagged IsNegative.
         m_P.Instance(m_Floor, 2, 1, -1);
         m_P.Rect(m_Floor, 1, 0, 0, 4, 3);
         m_P.Rect(m_Floor, 2, 1, 1, 2, 2);
         m_P.WP(m_Floor, m_Tiling, "A*MFactor");
         m_P.WP(m_Floor, m_Skirting, "L");
         TestProject.Msr walls = m_P.Msrmnt(sheet, "Walls", 3, "m2");
         m_All.Add(walls);
         m_P.Instance(walls, 1, 3, 1, "Height=2.6");
         m_P.Instance(walls, 2, 3, -1, "Height=2.1");
         m_P.Pl(walls, 1, false, 10, 0, 0, 14, 0, 0, 14, 3, 0);
         m_P.Pl(walls, 2, false, 10, 5, 0, 10.9, 5, 0);
         m_P.WP(walls, m_Plaster, "R");
         m_All.Add(m_Rail = m_P.Msrmnt(sheet, "Rail", 2, "m"));
         m_P.Instance(m_Rail, 1, 1, 1, "", "H=1.1");
         m_P.Pl(m_Rail, 1, false, 0, 10, 0, 5, 10, 0, 5, 12, 0);
         m_P.WP(m_Rail, rails, "R");
         // This is the only formula here that reads an instance parameter (H), so the sum check is
         // expected to flag exactly this measurement and WBS item pair.
         m_P.WP(m_Rail, m_Plaster, "L*H");
         m_All.Add(m_Slab = m_P.Msrmnt(sheet, "Slab", 4, "m3"));
         m_P.Instance(m_Slab, 1, 1, 1, "Height=0.25");
         m_P.Rect(m_Slab, 1, 20, 0, 25, 4);
         m_P.WP(m_Slab, concrete, "R");
         // Items checks this pair: each side's length times P2 gives 2 and 1.6, and a third item
         // is 0.
         m_P.WP(m_Slab, m_Formwork, "L*P2");
         TestProject.Msr door = m_P.Msrmnt(sheet, "Doors", 1, "pcs");
         m_All.Add(door);
         m_P.Instance(door, 1, 1);
         m_P.Block(door, 1, 1, 20);
         m_P.Block(door, 1, 3, 20);
         m_P.WP(door, doors, "C");
         m_All.Add(m_Edge = m_P.Msrmnt(sheet, "Edge", 2, "m"));
         m_P.Instance(m_Edge, 1, 1);
         m_P.Pl(m_Edge, 1, false, 30, 0, 0, 31, 0, 0, 31, 1, 0, 32, 1, 0);
         // R/3 splits the 3 m edge into figure items of 1/3, which are 0.33 each at two decimals
         // and add to 0.99. The sum check must still not flag it.
         m_P.WP(m_Edge, m_Skirting, "R/3");
         m_P.Save();

         // Calculation needs the opened sheet document, so each measurement is calculated against
         // it before Reopen; the tests then see the results only as stored rows.
         vdDocument doc = m_P.OpenSheet(sheet);
         foreach (TestProject.Msr m in m_All)
            MsrmntBase.LoadMeasurement(m_P.Proj.OperationId, m_P.Proj, m.Id, MsrmntClassType.Msrmnt2d, doc).Calculate(true, true, false);
         m_Proj = m_P.Reopen();
      }

      public void Dispose()
      {
         m_P.Dispose();
      }

      /// <summary>The value of a formula; fails unless it evaluates to a number.</summary>
      private static double Eval(string expr)
      {
         // UI2Stored converts the shown formula text to its stored form before FlexCel evaluates
         // it. IsType fails the test when Result is text or an error rather than a double.
         return Assert.IsType<double>((new EvalOnXls(EvalOnXls.UI2Stored(expr)).Calc() as TFormula).Result);
      }

      private DataRow[] Saved(DataItem item, string filter, string sort)
      {
         // Loads the whole DataItem table through the project's services and filters it with
         // DataTable.Select, so filter and sort use DataColumn expression syntax; an empty filter
         // returns every row.
         return m_Proj.Services.LoadData(m_Proj.OperationId, null, new[] { item }, null, null).Tables[0].Select(filter, sort);
      }

      private List<Msrmnts2dAnalysisNodeV2> Children(List<Msrmnts2dAnalysisNodeV2> tree, Msrmnts2dAnalysisNodeV2 n)
      {
         // The tree is a flat list, so children are the nodes whose ParentId equals the node's Id,
         // in list order.
         return tree.Where(c => c.ParentId == n.Id).ToList();
      }

      private List<Msrmnts2dAnalysisNodeV2> Analyse(bool checkSums)
      {
         // checkSums only adds the ChildrenSumDiffers flags; the last test checks that everything
         // else comes out the same either way.
         Msrmnts2dAnalysisV2 analysis = new Msrmnts2dAnalysisV2(m_Proj);
         analysis.AnalyseWBSItems(checkSums);
         return analysis.AnalysisTree.Cast<Msrmnts2dAnalysisNodeV2>().ToList();
      }

      /// <summary>The WBS quantities of the figure items of the measurement for the WBS item.</summary>
      private static IEnumerable<double> Items(List<Msrmnts2dAnalysisNodeV2> tree, Guid msrmnt, Guid wp)
      {
         // Single throws if the measurement has no node under that WBS item, or has several. From
         // that node the walk goes to its instances and then to each instance's figure items, in
         // tree order.
         Msrmnts2dAnalysisNodeV2 mn = tree.Single(n => (n.NodeType == Msrmnts2dAnalysisNodeTypeV2.MSRMNTT) && (n.NodeId == msrmnt) && (n.ParentId == wp));
         return tree.Where(i => i.ParentId == mn.Id).SelectMany(i => tree.Where(f => f.ParentId == i.Id)).Select(f => f.WbsQnt);
      }

      [Fact]
      public void MeasurementAnalysisAgreesWithTheSavedMeasurementAndWPs()
      {
         foreach (TestProject.Msr m in m_All)
         {
            DataRow dr = Saved(DataItem.Measurements, string.Format("MSRMNTGID = '{0}'", m.Id), null)[0];
            int type = Convert.ToInt32(dr["MSRMNTType"]);
            foreach (DataRow wp in Saved(DataItem.MeasurementWPs, string.Format("MSRMNTGID = '{0}'", m.Id), null))
            {
               // Loaded with a null document, so the analysis must come from stored data alone.
               MsrmntBase msrmnt = MsrmntBase.LoadMeasurement(m_Proj.OperationId, m_Proj, m.Id, MsrmntClassType.Msrmnt2d, null);
               IMeasurementsAnalysis ma = m_Proj.MdtrExec(ProjMdtrActions.GetMeasurementAnalysis, new MsrmntAnalysisParams { Msrmnt = msrmnt, WBSItemId = (Guid)wp["WPGID"] }) as IMeasurementsAnalysis;
               Assert.Equal((Guid)wp["WPGID"], ma.WBSList.Single().Id);
               Assert.Equal((double)wp["Value"], ma.WBSList[0].WPValue);
               MeasurementsAnalysisRow mr = ma.MeasurementsList.Single();
               Assert.Equal(new object[] { dr["MSRMNTValue"], ilLIB.Num2View(dr["MSRMNTExpr"].ToString()), dr["MSRMNTCount"], dr["MSRMNTLength"], dr["MSRMNTArea"], wp["Func"], wp["Value"] },
                  new object[] { mr.Value, mr.Expression, mr.C, mr.L, mr.A, mr.Formula, mr.WPValue });
               // MSRMNTType picks the column R is compared with: 1 uses MSRMNTCount, 2
               // MSRMNTLength, 3 MSRMNTArea, and 0 and 4 MSRMNTValue. The floor and the walls
               // (type 3) thus compare R with their area.
               Assert.Equal(dr[new[] { "MSRMNTValue", "MSRMNTCount", "MSRMNTLength", "MSRMNTArea", "MSRMNTValue" }[type]], mr.R);
               DataRow[] iwps = Saved(DataItem.MeasurementInstancesWPs, string.Format("MSRMNTGID = '{0}' AND WPGID = '{1}'", m.Id, wp["WPGID"]), "InstanceId");
               // Stored instance WPs sorted by InstanceId must match the analysis instances sorted
               // by InstanceNo, value for value.
               Assert.Equal(iwps.Select(r => (double)r["Value"]), ma.InstancesList.OrderBy(i => i.InstanceNo).Select(i => i.WPValue));
               // one figure per instance; no figures analysed for a count
               Assert.Equal(type == 1 ? 0 : iwps.Length, ma.FiguresList.Count);
            }
         }

         // the floor for tiling (A*MFactor): instances 12*1.1 and -(1*1.1), figures 4+3+4+3 = 14 and 4*3 = 12
         MsrmntBase floor = MsrmntBase.LoadMeasurement(m_Proj.OperationId, m_Proj, m_Floor.Id, MsrmntClassType.Msrmnt2d, null);
         IMeasurementsAnalysis fa = m_Proj.MdtrExec(ProjMdtrActions.GetMeasurementAnalysis, new MsrmntAnalysisParams { Msrmnt = floor, WBSItemId = m_Tiling }) as IMeasurementsAnalysis;
         Assert.Equal(12.1, fa.MeasurementsList[0].WPValue);
         Assert.Equal(new[] { "12*1.1:MFactor=1.1:13.2", "-(1*1.1):MFactor=1.1:-1.1" }, fa.InstancesList.Select(i => i.FormulaNoSymbols + ":" + i.InstanceParams + ":" + i.WPValue));
         // The first figure's calcs hold the rectangle's perimeter and then its area; A*MFactor
         // uses the area.
         Assert.Equal(new[] { 14.0, 12.0 }, fa.FiguresList[0].FigAnalysis.Calcs.Select(c => c.Value));
         Assert.True(fa.FiguresList[1].IsNegative);
      }

      [Fact]
      public void WBSAnalysisTreeAgreesWithTheSavedWPsAndItsExpressionsEvaluate()
      {
         List<Msrmnts2dAnalysisNodeV2> tree = Analyse(false);
         DataRow[] wps = Saved(DataItem.MeasurementWPs, "", null);
         // One WPT node for each distinct WBS item used by a measurement, and one MSRMNTT node for
         // each stored measurement WP row.
         Assert.Equal(wps.Select(r => r["WPGID"]).Distinct().Count(), tree.Count(n => n.NodeType == Msrmnts2dAnalysisNodeTypeV2.WPT));
         List<Msrmnts2dAnalysisNodeV2> msrmnts = tree.Where(n => n.NodeType == Msrmnts2dAnalysisNodeTypeV2.MSRMNTT).ToList();
         Assert.Equal(wps.Length, msrmnts.Count);
         foreach (Msrmnts2dAnalysisNodeV2 mn in msrmnts)
         {
            // An MSRMNTT node's ParentId is the WBS item guid itself, which is what finds its
            // MeasurementWPs row.
            DataRow wp = wps.Single(r => ((Guid)r["MSRMNTGID"] == mn.NodeId) && ((Guid)r["WPGID"] == mn.ParentId));
            if ((mn.NodeId == m_Rail.Id) && (mn.ParentId == m_Plaster))
               Assert.Equal("0", mn.WbsExpression + mn.WbsQnt);   // L*H: the instance parameter H has no value for the whole measurement
            else
            {
               Assert.Equal((double)wp["Value"], mn.WbsQnt);
               Assert.Equal(mn.WbsQnt, Eval(mn.WbsExpression), 2);
            }
            string ids = string.Format("MSRMNTGID = '{0}' AND WPGID = '{1}'", mn.NodeId, mn.ParentId);
            DataRow[] mis = Saved(DataItem.MeasurementInstances, string.Format("MIMeasurementGID = '{0}'", mn.NodeId), "MIId");
            List<Msrmnts2dAnalysisNodeV2> instances = Children(tree, mn);
            Assert.Equal(Saved(DataItem.MeasurementInstancesWPs, ids, "InstanceId").Select(r => (double)r["Value"]), instances.Select(i => i.WbsQnt));
            for (int k = 0; k < instances.Count; k++)
            {
               // WbsExpression holds the unsigned value, and the node's Sign turns it into the
               // signed quantity, e.g. -1.1 for the floor's hole.
               Assert.Equal(instances[k].WbsQnt, instances[k].Sign * Eval(instances[k].WbsExpression), 2);
               List<Msrmnts2dAnalysisNodeV2> items = Children(tree, instances[k]);
               // mis[k] pairs the k-th tree instance with the k-th stored instance by MIId, so
               // both orders must agree. MIValue is unsigned, hence the Sign factor on the sum of
               // the items' measured quantities.
               Assert.Equal(instances[k].Sign * (double)mis[k]["MIValue"], items.Sum(f => f.MsrmnQnt), 2);
               foreach (Msrmnts2dAnalysisNodeV2 f in items)
               {
                  Assert.Equal(f.WbsQnt, Eval(f.WbsExpression), 2);
                  // Items with a measured quantity of zero are not checked against
                  // MsrmntExpression.
                  if (f.MsrmnQnt != 0)
                     Assert.Equal(f.MsrmnQnt, Eval(f.MsrmntExpression), 2);
               }
            }
         }

         // floor for tiling, A*MFactor: sides 0, areas 4*3*1.1 and -(1*1.1); slab formwork, L*P2: sides 2*5*0.2, 2*4*0.2
         Assert.Equal(new[] { 0, 0, 13.2, 0, 0, -1.1 }, Items(tree, m_Floor.Id, m_Tiling));
         Assert.Equal(new[] { 2, 1.6, 0 }, Items(tree, m_Slab.Id, m_Formwork));
      }

      [Fact]
      public void CheckOfSumsMarksOnlyTheMeasurementWhoseFigureItemsDontAddUp()
      {
         List<Msrmnts2dAnalysisNodeV2> tree = Analyse(true);
         // the edge's items R/3 = 0.33 add up to its 1 m only at more decimals; the rail's L*H items 7.7 don't add up to no total
         Assert.Equal(new[] { m_Rail.Id + "/" + m_Plaster }, tree.Where(n => n.ChildrenSumDiffers).Select(n => n.NodeId + "/" + n.ParentId));
         // Three edge items of 0.33 add to 0.99 against the edge's 1 m, yet the edge is not
         // flagged; the fourth item is 0.
         Assert.Equal(new[] { 0.33, 0.33, 0.33, 0 }, Items(tree, m_Edge.Id, m_Skirting));
         // Turning the check on must change no node's type, quantity or expression, nor the order
         // of the nodes.
         Assert.Equal(Analyse(false).Select(n => n.NodeType + ":" + n.WbsQnt + ":" + n.WbsExpression), tree.Select(n => n.NodeType + ":" + n.WbsQnt + ":" + n.WbsExpression));
      }
   }
}
