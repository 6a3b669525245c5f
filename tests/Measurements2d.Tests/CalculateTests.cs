/*
 * Builds small projects with count, length, wide, area and volume measurements and runs the
 * measurement calculation on the opened sheet, as Calc does. It then checks the values and the
 * expressions written to the Measurements and MeasurementInstances rows. The expected numbers
 * follow from the figure geometry in the builder methods, which several tests and CompareTests
 * reuse. The same builders are used to compare the V1 and V2 engines and to check WP formulas with
 * project and instance parameters and unit conversion. They also cover a formula that fails and
 * the project-wide CalcMsrmnts command across two sheets.
 */
using System;
using System.Data;
using System.Linq;
using alsaNex;
using bririzoLib;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using HostServices;
using VectorDraw.Professional.vdObjects;
using Xunit;

namespace Measurements2d.Tests
{
   /// <summary>Msrmnt2d.Calculate as the window's "Calculate measurement" runs it, checked on the saved rows.</summary>
   public class CalculateTests
   {
      /// <summary>The sheet read from the store, the measurement loaded on it, calculated and saved with the sheet.</summary>
      public static Msrmnt2d Calc(TestProject tp, TestProject.Msr m, bool v1 = false)
      {
         vdDocument doc = tp.OpenSheet(m.Sheet);
         Msrmnt2d msrmnt = (Msrmnt2d)MsrmntBase.LoadMeasurement(tp.Proj.OperationId, tp.Proj, m.Id, MsrmntClassType.Msrmnt2d, doc);
         // With v1 left false the V2 engine runs; EngineV1GivesTheValuesOfEngineV2 runs both.
         msrmnt.UseCalcV1 = v1;
         msrmnt.Calculate(true, true, false);
         return msrmnt;
      }

      static DataRow Msrmnt(TestProject tp, TestProject.Msr m)
      {
         return tp.Stored(DataItem.Measurements, "MSRMNTGID = '" + m.Id + "'");
      }

      static DataRow[] Instances(TestProject tp, TestProject.Msr m)
      {
         // Loads only this measurement's instances and sorts them by MIId, so position i in
         // CheckInstances is the i-th instance.
         return tp.Proj.Services.LoadData(tp.Proj.OperationId, null, new[] { DataItem.MeasurementInstances }, new[] { m.Id.ToString() }, null)
            .Tables[0].Select(null, "MIId");
      }

      /// <summary>The value column holds value and the expression column evaluates to it.</summary>
      static void Check(DataRow r, string valueCol, string exprCol, double value)
      {
         Assert.Equal(value, (double)r[valueCol], 6);
         // The stored expression text is evaluated and parsed back, so the value column and its
         // expression must agree to six decimals.
         Assert.Equal(value, double.Parse(new EvaluateMeasurementExpr().Calculate(r[exprCol].ToString(), 2)), 6);
      }

      /// <summary>The instances (by MIId) have these MIValues, their MIExprs evaluating to them.</summary>
      static void CheckInstances(TestProject tp, TestProject.Msr m, params double[] values)
      {
         DataRow[] mi = Instances(tp, m);
         // A dropped instance shows up here as a count mismatch; the count test builds three
         // instances and expects two.
         Assert.Equal(values.Length, mi.Length);
         for (int i = 0; i < mi.Length; i++)
            Check(mi[i], "MIValue", "MIExpr", values[i]);
      }

      internal static Guid Sheet(TestProject tp)
      {
         Guid s;
         tp.Sheet(tp.Folder("F"), "S", out s);
         return s;
      }

      // Length (m): an arc segment, vertex extra lengths, a manual length, length by count of blocks
      static TestProject.Msr Length(TestProject tp, Guid s)
      {
         TestProject.Msr l = tp.Msrmnt(s, "Length", 2, "m");
         tp.Instance(l, 1, 1);
         tp.Pl(l, 1, false, 0, 0, 0, 4, 0, 1, 4, 2, 0);
         tp.Instance(l, 2, 4);
         // ExtraLen adds 0.5 + 0.25 + 1 = 1.75 to the drawn 3 + 4, so this instance is 8.75.
         TestProject.SetXProp(tp.Pl(l, 2, false, 0, 5, 0, 3, 5, 0, 3, 9, 0), "FigData", "ExtraLen=0.5/0.25/1");
         tp.Instance(l, 3, 5);
         // Length=2/3/4 replaces the three drawn 1 m sides with 2 + 3 + 4 = 9.
         TestProject.SetXProp(tp.Pl(l, 3, false, 0, 10, 0, 1, 10, 0, 1, 11, 0, 2, 11, 0), "FigData", "Length=2/3/4");
         // Length=1.5 times two blocks gives 3, and the measurement total is 7.14 + 8.75 + 9 + 3 =
         // 27.89.
         tp.Instance(l, 4, 8, 1, "Length=1.5");
         tp.Block(l, 4, 0, 20);
         tp.Block(l, 4, 1, 20);
         return l;
      }

      // Drawn 1 m wide: the left line is 9.5 + 4.5, the right one 10.5 + 5.5
      internal static TestProject.Msr Wide(TestProject tp, Guid s, double coef = 1)
      {
         // The last argument is the coefficient that WP formulas read as MFactor (2 in the WP
         // formula test).
         TestProject.Msr w = tp.Msrmnt(s, "Wide", 2, "m", 1, coef);
         tp.Instance(w, 1, 1);
         tp.Pl(w, 1, false, 0, 0, 0, 10, 0, 0, 10, 5, 0);
         return w;
      }

      // Area (m2): 10x5 less a 2x2 hole, 4x3 in a 30 degree slope, perimeter 6+4 by Height 3, a perimeter without height
      static TestProject.Msr Area(TestProject tp, Guid s)
      {
         TestProject.Msr a = tp.Msrmnt(s, "Area", 3, "m2");
         tp.Instance(a, 1, 2);
         tp.Rect(a, 1, 0, 0, 10, 5);
         // Sign -1 makes this a deduction, but its stored MIValue stays 4; only the measurement
         // total subtracts it.
         tp.Instance(a, 2, 2, -1);
         tp.Rect(a, 2, 1, 1, 3, 3);
         // The 4x3 = 12 plan area divided by cos 30 degrees gives 13.86.
         tp.Instance(a, 3, 1, 1, "Slope=30");
         tp.Rect(a, 3, 20, 0, 24, 3);
         tp.Instance(a, 4, 3, 1, "Height=3");
         tp.Pl(a, 4, false, 30, 0, 0, 36, 0, 0, 36, 4, 0);
         // A 2 m perimeter with no Height parameter gives 0.
         tp.Instance(a, 5, 3);
         tp.Pl(a, 5, false, 40, 0, 0, 42, 0, 0);
         return a;
      }

      // Volume (m3), coefficient 1.5: 4x5 by Height 2, a 10 m line by Height 3 by Width 0.2
      internal static TestProject.Msr Volume(TestProject tp, Guid s)
      {
         // Instance values are stored without the coefficient (40 and 6), while the measurement
         // value is (40 + 6) * 1.5 = 69.
         TestProject.Msr v = tp.Msrmnt(s, "Volume", 4, "m3", 0, 1.5);
         tp.Instance(v, 1, 2, 1, "Height=2");
         tp.Rect(v, 1, 0, 0, 4, 5);
         tp.Instance(v, 2, 3, 1, "Height=3;Width=0.2");
         tp.Pl(v, 2, false, 10, 0, 0, 20, 0, 0);
         return v;
      }

      [Fact]
      public void CountsBlocksPerInstanceAndDropsAnInstanceWithoutFigures()
      {
         using (TestProject tp = new TestProject())
         {
            Guid s = Sheet(tp);
            TestProject.Msr c = tp.Msrmnt(s, "Count", 1, "Items");
            tp.Instance(c, 1, 1);
            tp.Instance(c, 2, 1, -1);
            tp.Instance(c, 3, 1);
            tp.Block(c, 1, 0, 0);
            tp.Block(c, 1, 1, 0);
            tp.Block(c, 1, 2, 0);
            tp.Block(c, 2, 3, 0);
            tp.Save();

            Calc(tp, c);

            // Instance 3 has no block and is dropped; the measurement count 2 is 3 minus the 1 of
            // the minus instance.
            CheckInstances(tp, c, 3, 1);
            Assert.Equal(2.0, (double)Msrmnt(tp, c)["MSRMNTCount"]);
         }
      }

      [Fact]
      public void LengthOfArcsExtraLengthsManualLengthsBlocksAndLeftRightLines()
      {
         using (TestProject tp = new TestProject())
         {
            Guid s = Sheet(tp);
            TestProject.Msr l = Length(tp, s), w = Wide(tp, s);
            tp.Save();

            Calc(tp, l);
            Calc(tp, w);

            CheckInstances(tp, l, 7.14, 8.75, 9, 3);
            Check(Msrmnt(tp, l), "MSRMNTValue", "MSRMNTExpr", 27.89);
            DataRow mw = Msrmnt(tp, w), wi = Instances(tp, w)[0];
            Check(wi, "MILengthL", "MILengthLExpr", 14);
            Check(wi, "MILengthR", "MILengthRExpr", 16);
            // The centre line gives MSRMNTValue 15, and the left and right lines give 14 and 16 in
            // both the value and the length columns.
            Assert.Equal(new[] { 15.0, 14, 16, 14, 16 }, new[] { "MSRMNTValue", "MSRMNTValueL", "MSRMNTValueR", "MSRMNTLengthL", "MSRMNTLengthR" }.Select(col => (double)mw[col]));
            // The measurements tree, read after the calculation, shows the stored value.
            MsrmntTreeNode node = Msrmnts2dIntfc.Msrmnts2dTree(tp.Proj).MsrmntsTreeNodes.OfType<MsrmntTreeNode>().First(n => n.Id == l.Id);
            Assert.Equal(27.89, node.Value, 6);
         }
      }

      [Fact]
      public void AreaWithHoleSlopeAndVerticalParts()
      {
         using (TestProject tp = new TestProject())
         {
            Guid s = Sheet(tp);
            TestProject.Msr a = Area(tp, s);
            // a 4x2 rectangle's perimeter by heights at its corners: 4*1.5 + 2*2.5 + 4*2.5 + 2*1.5
            tp.Instance(a, 6, 3);
            TestProject.SetXProp(tp.Rect(a, 6, 50, 0, 54, 2), "FigData", "Height=1/2/3/2");
            tp.Save();

            Calc(tp, a);

            CheckInstances(tp, a, 50, 4, 13.86, 30, 0, 24);
            // 50 - 4 + 13.86 + 30 + 0 + 24 = 113.86.
            Check(Msrmnt(tp, a), "MSRMNTValue", "MSRMNTExpr", 50 - 4 + 13.86 + 30 + 24);
         }
      }

      [Fact]
      public void VolumeOfAreaTimesHeightAndLengthTimesHeightTimesWidthWithCoefficient()
      {
         using (TestProject tp = new TestProject())
         {
            Guid s = Sheet(tp);
            TestProject.Msr v = Volume(tp, s);
            tp.Save();

            Calc(tp, v);

            CheckInstances(tp, v, 40, 6);
            Check(Msrmnt(tp, v), "MSRMNTValue", "MSRMNTExpr", 1.5 * 46);
         }
      }

      [Fact]
      public void RecalculationDropsTheFigureAnalysisRowsNotYetSavedInBothEngines()
      {
         foreach (bool v1 in new[] { false, true })
            using (TestProject tp = new TestProject())
            {
               TestProject.Msr v = Volume(tp, Sheet(tp));
               tp.Save();
               Msrmnt2d msrmnt = (Msrmnt2d)MsrmntBase.LoadMeasurement(tp.Proj.OperationId, tp.Proj, v.Id, MsrmntClassType.Msrmnt2d, tp.OpenSheet(v.Sheet));
               // An unsaved figure-analysis row is added to the loaded measurement's table before
               // Calculate; the calculation must still complete and store 69 with either engine.
               DataRow mfa = msrmnt.TblMeasurementFigureAnalysis.NewRow();
               mfa["MFAMeasurementGID"] = v.Id;
               mfa["MFADrawingHandle"] = 1;
               mfa["MFAFigureId"] = 1;
               msrmnt.TblMeasurementFigureAnalysis.Rows.Add(mfa);
               msrmnt.UseCalcV1 = v1;

               msrmnt.Calculate(true, true, false);

               Assert.Equal(1.5 * 46, (double)Msrmnt(tp, v)["MSRMNTValue"]);
            }
      }

      /// <summary>Length, wide, area and volume measurements on a new project, calculated by one engine: their stored values.</summary>
      static double[] CalcAll(bool v1)
      {
         // The nine value columns read for each measurement; instance rows use the same names with
         // MSRMNT replaced by MI.
         string[] cols = { "MSRMNTValue", "MSRMNTValueL", "MSRMNTValueR", "MSRMNTLength", "MSRMNTLengthL", "MSRMNTLengthR", "MSRMNTArea", "MSRMNTAreaL", "MSRMNTAreaR" };
         using (TestProject tp = new TestProject())
         {
            Guid s = Sheet(tp);
            TestProject.Msr[] ms = { Length(tp, s), Wide(tp, s), Area(tp, s), Volume(tp, s) };
            tp.Save();
            foreach (TestProject.Msr m in ms)
               Calc(tp, m, v1);
            // The order is each measurement's nine values, followed by nine for each of its
            // instances by MIId.
            return ms.SelectMany(m => cols.Select(c => (double)Msrmnt(tp, m)[c])
               .Concat(Instances(tp, m).SelectMany(r => cols.Select(c => (double)r[c.Replace("MSRMNT", "MI")])))).ToArray();
         }
      }

      [Fact]
      public void EngineV1GivesTheValuesOfEngineV2()
      {
         double[] v2 = CalcAll(false);
         Assert.Equal(v2, CalcAll(true));
         Assert.Equal(new[] { 27.89, 69 }, new[] { v2[0], v2[v2.Length - 27] }); // the length value; the volume (9 + 2 x 9 values from the end)
      }

      [Fact]
      public void WPFormulasWithParametersAndUnitConversionGiveWPInstanceAndWBSQuantities()
      {
         using (TestProject tp = new TestProject())
         {
            // ProjParameters 1=4 gives the formulas P1 = 4.
            tp.Ds.Tables[DataItem.ProjectData.ToString()].Rows[0]["ProjParameters"] = "1=4;";
            Guid s = Sheet(tp);
            Guid wp1 = tp.Wbs("WP1", "m"), wp2 = tp.Wbs("WP2", "cm"), wp3 = tp.Wbs("WP3", "cm");
            TestProject.Msr w = Wide(tp, s, 2);
            tp.Instance(w, 2, 1, -1);
            tp.Pl(w, 2, false, 0, 10, 0, 2, 10, 0);
            tp.WP(w, wp1, "R*2+P1*MFactor");
            tp.WP(w, wp2, "LL");
            // An empty formula still yields a quantity: 1300 = (15 - 2) * 100, the R of both
            // instances converted to cm.
            tp.WP(w, wp3, "");
            tp.Save();
            // Fetched before the calculation and read at the end of the test.
            DataTable tree = (DataTable)tp.Proj.MdtrExec(ProjMdtrActions.GetWBSMeasurementsTree, null);

            Calc(tp, w);

            // I1: R 15, LL 14; I2 (minus): R = LL = 2; P1 = 4 (project), MFactor = 2; m -> cm x100
            Func<Guid, string, DataRow> wp = (id, inst) => tp.Stored(inst == null ? DataItem.MeasurementWPs : DataItem.MeasurementInstancesWPs,
               string.Format("WPGID = '{0}'", id) + (inst == null ? "" : " AND InstanceId = " + inst));
            // WP1 is 38 - 12 = 26, and WP2 from LL is (14 - 2) * 100 = 1200.
            Assert.Equal(new[] { 26.0, 1200, 1300 }, new[] { wp1, wp2, wp3 }.Select(id => (double)wp(id, null)["Value"]));
            // Func stores the formula with the values put in for R, P1 and MFactor, and Params
            // lists the parameters used.
            Assert.Equal(new object[] { 38.0, "P1=4;MFactor=2", "15*2+4*2" }, new[] { "Value", "Params", "Func" }.Select(c => wp(wp1, "1")[c]));
            // The minus instance gives -(2*2 + 4*2) = -12, and -(2*100) = -200 for WP2.
            Assert.Equal(-12.0, (double)wp(wp1, "2")["Value"]);
            Assert.Equal(-200.0, (double)wp(wp2, "2")["Value"]);
            Assert.Equal(new[] { 26.0, 1200, 1300 }, new[] { wp1, wp2, wp3 }.Select(id => (double)tree.Select("WPGID = '" + id + "'")[0]["Qnt"]));
         }
      }

      [Fact]
      public void AFormulaThatDoesNotEvaluateGivesMinusOne()
      {
         using (TestProject tp = new TestProject())
         {
            Guid s = Sheet(tp);
            Guid wp = tp.Wbs("WP", "m");
            TestProject.Msr w = Wide(tp, s);
            // R*+ cannot be evaluated; the WP stores -1, while the measurement's own value stays
            // 15.
            tp.WP(w, wp, "R*+");
            tp.Save();

            Calc(tp, w);

            Assert.Equal(-1.0, (double)tp.Stored(DataItem.MeasurementWPs, "WPGID = '" + wp + "'")["Value"]);
            Assert.Equal(15.0, (double)Msrmnt(tp, w)["MSRMNTValue"]);
         }
      }

      [Fact]
      public void CalculatingTheProjectRecalculatesEverySheetAndTheMeasurementsWithoutDrawing()
      {
         using (TestProject tp = new TestProject())
         {
            Guid f = tp.Folder("F"), s1, s2, wp1 = tp.Wbs("WP1", "m"), wp2 = tp.Wbs("WP2", "m"), n = Guid.NewGuid();
            tp.Sheet(f, "S1", out s1);
            tp.Sheet(f, "S2", out s2);
            TestProject.Msr l = Wide(tp, s1), v = Volume(tp, s1), c = tp.Msrmnt(s2, "Count", 1, "Items");
            tp.Instance(c, 1, 1);
            tp.Block(c, 1, 0, 0);
            tp.Block(c, 1, 1, 0);
            tp.WP(l, wp1, "R");
            // A measurement with no drawing, added as raw rows on S2: type 0 with
            // MSRMNTNonDrngValue 7.5.
            tp.Row(DataItem.Measurements, "MSRMNTGID", n, "MSRMNTProjGID", tp.ProjId, "ObjGID", n, "ObjParentGID", s2, "ObjPos", 2,
               "MSRMNTDescr", "Lump", "MSRMNTType", 0, "MSRMNTUnit", "-", "MSRMNTNonDrngValue", 7.5, "MSRMNTValue", 1.0);
            tp.Row(DataItem.MeasurementWPs, "MSRMNTGID", n, "WPGID", wp2, "ProjGID", tp.ProjId, "Func", "R*2", "Value", 0.0, "ConvertToWPUnit", 1);
            // The stored values are set to 1.0 first, so the asserts show that each one was
            // recalculated.
            foreach (TestProject.Msr m in new[] { l, v, c })
               tp.Ds.Tables[DataItem.Measurements.ToString()].Rows.Find(m.Id)["MSRMNTValue"] = 1.0;
            tp.Save();
            DataTable tree = Msrmnts2dIntfc.WBSMeasurementsTree(tp.Proj);

            // The command returns the string "4"; this project holds four measurements.
            Assert.Equal("4", tp.Proj.MdtrExec(ProjMdtrActions.CalcMsrmnts, new CalcMsrmntsPrms()));

            // Wide gives 15, the volume 69, the count its 2 blocks, and the lump takes its
            // non-drawing value of 7.5.
            Assert.Equal(new[] { 15, 69, 2, 7.5 }, new[] { l.Id, v.Id, c.Id, n }.Select(id => (double)tp.Stored(DataItem.Measurements, "MSRMNTGID = '" + id + "'")["MSRMNTValue"]));
            // WP2's R*2 on the lump gives 15, so the lump's R is its 7.5.
            Assert.Equal(new[] { 15.0, 15 }, new[] { wp1, wp2 }.Select(id => (double)tree.Select("WPGID = '" + id + "'")[0]["Qnt"]));
            vdDocument doc = tp.OpenSheet(s1, true, true);
            // The calculated volume is also written into the drawing: the sheet reopened from the
            // store carries 69 on the Volume layer.
            Assert.Equal(69, doc.Layers.FindName("Volume").GetMsrmntXPropDouble(MsrmntXPropsEnum.Measurement));
         }
      }
   }
}
