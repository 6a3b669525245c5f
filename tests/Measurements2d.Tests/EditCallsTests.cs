/*
 * Calls the measurement editing API directly on a TestProject and checks the rows that reach the
 * store. Most tests build data, call Save, open the sheet drawing, load the measurement against it
 * and call Calculate; that call writes the values the asserts read through StoredRows or Stored.
 * Mediator actions cover descriptions, hyperlinks and clearing the cached measurement list. A
 * further test shows that a SaveData rejected with a constraint error leaves the store as it was.
 */
using System;
using System.Data;
using System.Linq;
using alsaNex;
using bririzoLib;
using bririzoMediatorLib.ParameterClasses;
using bririzoMsrmntsBase;
using HostServices;
using ILVSLib;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace Measurements2d.Tests
{
   /// <summary>The calls the measurement editor makes: new measurements, instances, WPs, parameters, formula check, input settings, mediator services.</summary>
   public class EditCallsTests
   {
      const string Plaster = "7f3c2a10-5b1e-4c8a-9d21-3e6f0a4b8c01";   // library custom measurement: H = 3, WP formula 2*R*H

      static vdDocument OpenSheet(TestProject tp, Guid sheet)
      {
         vdDocument doc = tp.OpenSheet(sheet);
         return doc;
      }

      /// <summary>
      /// The as cast gives null if the loaded measurement is not a Msrmnt2d.
      /// </summary>
      static Msrmnt2d Load(TestProject tp, Guid id, vdDocument doc)
      {
         return MsrmntBase.LoadMeasurement(tp.Proj.OperationId, tp.Proj, id, MsrmntClassType.Msrmnt2d, doc) as Msrmnt2d;
      }

      /// <summary>
      /// Loads the whole table for item and filters it with a DataTable.Select expression. An empty
      /// filter returns every row, and a null sort leaves them unsorted.
      /// </summary>
      static DataRow[] StoredRows(TestProject tp, DataItem item, string filter, string sort = null)
      {
         return tp.Proj.Services.LoadData(tp.Proj.OperationId, null, new[] { item }, null, null).Tables[0].Select(filter, sort);
      }

      /// <summary>
      /// Adds a dimension from (x0,y0) to (x1,y1) on the measurement's layer and tags it with
      /// ParamFig. For example, H_1 ties it to parameter H of instance 1, and GetInstanceParamValue
      /// reads its length.
      /// </summary>
      static vdDimension Dim(TestProject tp, TestProject.Msr m, string paramFig, double x0, double y0, double x1, double y1)
      {
         vdDimension d = tp.Fig(m, new vdDimension(m.Doc) { Layer = m.Layer, DefPoint1 = new gPoint(x0, y0), DefPoint2 = new gPoint(x1, y1) }, 0);
         TestProject.SetXProp(d, "ParamFig", paramFig);
         return d;
      }

      /// <summary>
      /// The sheet unit is set to ft before Save, so the area measurement comes out in ft2,
      /// matching both WPs.
      /// </summary>
      [Fact]
      public void NewMeasurementWithInstanceAndWPsThroughTheMediator()
      {
         using (TestProject tp = new TestProject())
         {
            Guid sheet;
            tp.Sheet(tp.Folder("F"), "S1", out sheet);
            tp.Ds.Tables[DataItem.Drawings.ToString()].Select(string.Format("DRNGGID = '{0}'", sheet))[0]["DRNGUnit"] = "ft";
            tp.Categ("Walls");
            Guid floors = tp.Categ("Floors");
            Guid wp1 = tp.Wbs("Tiles", "ft2"), wp2 = tp.Wbs("Screed", "ft2");
            tp.Save();
            vdDocument doc = OpenSheet(tp, sheet);

            // A new Area measurement on the sheet. Instance 2 is signed -1 and described as Shaft;
            // its figures are drawn after the WPs are added.
            Msrmnt2d m = MsrmntBase.AddMeasurement(tp.Proj.OperationId, tp.Proj, sheet, sheet, MsrmntClassType.Msrmnt2d, "A", null, doc,
               (int)IncrementJobType.ijtTask, "Floor") as Msrmnt2d;
            m.InitNewMsrmnt(doc, (int)Msrmnt2dType.Area);
            m.NewMeasurementInstance(2, 1, -1, "", "", "Shaft");
            // UseMFactor is a global setting, so it is set only around AddWP and reset in finally.
            // wp1, added with true while it is 1, gets MFactor*R; wp2, added with false, gets an
            // empty formula.
            ilAppSettingsGlobal.AppSettingsGlobal.UseMFactor = 1;
            try
            {
               m.AddWP(wp1.ToString(), true, false);
               m.AddWP(wp2.ToString(), false, false);
            }
            finally { ilAppSettingsGlobal.AppSettingsGlobal.UseMFactor = 0; }
            Assert.Equal(string.Format("{0}=MFactor*R;{1}=", wp1, wp2), m.GetMeasurementWPs().TrimEnd(';'));
            TestProject.Msr msr = new TestProject.Msr { Id = m.MSRMNTGID, Sheet = sheet, Layer = m.MSRMNTLayer, Doc = doc };
            tp.Rect(msr, 1, 0, 0, 4, 3);
            tp.Rect(msr, 2, 1, 1, 2, 2);
            // Instance 1's 4x3 = 12 minus instance 2's 1x1 = 1 gives 11.
            m.Calculate(false, true, true);

            DataRow r = tp.Stored(DataItem.Measurements, string.Format("MSRMNTGID = '{0}'", m.MSRMNTGID));
            // The category stored is Floors, not Walls, though Walls was added first. The color is
            // the layer pen color as an ARGB integer.
            Assert.Equal(new object[] { 3, "ft2", 1.0, floors, "Floor", 0, 11.0, m.MSRMNTLayer.PenColor.SystemColor.ToArgb() },
               new object[] { r["MSRMNTType"], r["MSRMNTUnit"], r["MSRMNTCoef"], r["MSRMNTMCGID"], r["MSRMNTDescr"], r["MSRMNTAnalysisInTriangles"], r["MSRMNTValue"], r["MSRMNTColor"] });
            DataRow w1 = tp.Stored(DataItem.MeasurementWPs, string.Format("WPGID = '{0}'", wp1)), w2 = tp.Stored(DataItem.MeasurementWPs, string.Format("WPGID = '{0}'", wp2));
            // Both WPs hold 11: MFactor*R evaluates to 11, and wp2 with its empty formula also
            // gets 11.
            Assert.Equal(new object[] { "MFactor*R", 11.0, 1, "", 11.0 }, new object[] { w1["Func"], w1["Value"], w1["ConvertToWPUnit"], w2["Func"], w2["Value"] });
            Assert.Equal(new object[] { -1, "Shaft" }, StoredRows(tp, DataItem.MeasurementInstances, "MIId = 2").Select(i => new object[] { i["MISign"], i["MIDescr"] }).Single());

            // a measurement without drawing: unit "-", its value typed in
            Msrmnt2d n = MsrmntBase.AddMeasurement(tp.Proj.OperationId, tp.Proj, sheet, sheet, MsrmntClassType.Msrmnt2d, "B", null, null, 1, null) as Msrmnt2d;
            // Though created as Composite, this measurement is stored with type 0.
            n.InitNewMsrmnt(null, (int)Msrmnt2dType.Composite);
            n.MSRMNTNonDrngValue = 7;
            n.Save(new MsrmntSaveParams());
            r = tp.Stored(DataItem.Measurements, string.Format("MSRMNTGID = '{0}'", n.MSRMNTGID));
            Assert.Equal(new object[] { 0, "-", "", 7.0 }, new object[] { r["MSRMNTType"], r["MSRMNTUnit"], r["MSRMNTDescr"], r["MSRMNTValue"] });
         }
      }

      /// <summary>
      /// Instance 2 (signed -1) is deleted: 12 - 1 + 4 = 15 before, 12 + 4 = 16 after. Remaining
      /// instance numbers are not closed up. Its WP row, rectangle and H_2 dimension go, while the
      /// H_1 dimension stays.
      /// </summary>
      [Fact]
      public void DeleteInstanceRemovesItsFiguresAndParameterLines()
      {
         using (TestProject tp = new TestProject())
         {
            Guid sheet;
            tp.Sheet(tp.Folder("F"), "S1", out sheet);
            TestProject.Msr a = tp.Msrmnt(sheet, "Floor", 3, "m2");
            tp.Instance(a, 1, 1);
            tp.Instance(a, 2, 1, -1);
            tp.Instance(a, 3, 1);
            tp.WP(a, tp.Wbs("Tiles", "m2"), "");
            tp.Rect(a, 1, 0, 0, 4, 3);
            tp.Rect(a, 2, 1, 1, 2, 2);
            tp.Rect(a, 3, 5, 0, 7, 2);
            Dim(tp, a, "H_2", 1, 1, 1, 2);
            Dim(tp, a, "H_1", 0, 0, 0, 3);
            tp.Save();
            vdDocument doc = OpenSheet(tp, sheet);
            Load(tp, a.Id, doc).Calculate(false, true, true);
            // One MeasurementInstancesWPs row per instance for the single WP.
            Assert.Equal(3, StoredRows(tp, DataItem.MeasurementInstancesWPs, "").Length);

            Msrmnt2d m = Load(tp, a.Id, doc);
            m.DeleteInstance(2);
            m.Calculate(false, true, true);

            Assert.Equal(new[] { 1, 3 }, StoredRows(tp, DataItem.MeasurementInstances, "", "MIId").Select(r => (int)r["MIId"]));
            Assert.Equal(new[] { 1, 3 }, StoredRows(tp, DataItem.MeasurementInstancesWPs, "", "InstanceId").Select(r => (int)r["InstanceId"]));
            Assert.Equal(16.0, tp.Stored(DataItem.Measurements, "")["MSRMNTValue"]);
            // Figures flagged Deleted are left out, and the layer is found by the measurement's
            // description.
            vdFigure[] left = OpenSheet(tp, sheet).Layers.FindName("Floor").GetReferenceObjects().Cast<vdFigure>().Where(f => !f.Deleted).ToArray();
            Assert.Equal(new[] { "1", "3", "" }, left.Select(f => f.GetXPropStr("FigMINo")));
            // The third remaining figure is the H_1 dimension, which carries no instance number.
            Assert.Equal("H_1", left[2].GetXPropStr("ParamFig"));
         }
      }

      /// <summary>
      /// The measurement is linked to the Plaster library entry. Instance 1 has a 5 m line and no
      /// params; instance 2 has a 2 m line and H=2.
      /// </summary>
      [Fact]
      public void ParametersOfAnInstanceFromTheLibraryAndTheDimensionLines()
      {
         using (TestProject tp = new TestProject())
         {
            Guid sheet;
            tp.Sheet(tp.Folder("F"), "S1", out sheet);
            TestProject.Msr a = tp.Msrmnt(sheet, "Plaster", 2, "m");
            tp.Ds.Tables[DataItem.Measurements.ToString()].Rows[0]["MSRMNTCustomMeasurementGID"] = new Guid(Plaster);
            tp.Instance(a, 1, 1);
            tp.Instance(a, 2, 1, 1, "", "H=2;");
            tp.Pl(a, 1, false, 0, 0, 0, 5, 0, 0);
            tp.Pl(a, 2, false, 0, 2, 0, 2, 2, 0);
            Dim(tp, a, "H_1", 0, 0, 0, 1.2);
            Dim(tp, a, "H_1", 5, 0, 5, 1.3);
            Dim(tp, a, "H_2", 2, 2, 2, 4);
            // Only the live dimensions tagged exactly H_1 count for instance 1. The deleted one,
            // H_11 and WH_1 must all be ignored.
            Dim(tp, a, "H_1", 9, 0, 9, 1).Deleted = true;
            Dim(tp, a, "H_11", 7, 0, 7, 1);
            Dim(tp, a, "WH_1", 8, 0, 8, 1);
            Guid wp = tp.Wbs("Plaster", "m2");
            tp.Save();
            Msrmnt2d m = Load(tp, a.Id, OpenSheet(tp, sheet));

            // Having no stored params, instance 1 shows the library default.
            Assert.Equal("3", m.LoadMeasurementParams(1, null).Rows.Cast<DataRow>().Single(r => (string)r["Code"] == "H")["Value"]);
            // Instance 2's own H=2 is returned instead; the trailing semicolon is trimmed.
            Assert.Equal("H=2", m.PrepareMeasurementParams(m.LoadMeasurementParams(2, null)).TrimEnd(';'));
            // The sum of the two live H_1 lengths is 1.2 + 1.3 = 2.5. Counting the three ignored
            // dimensions would give 5.5.
            double h = m.GetInstanceParamValue(m.MSRMNTLayer, "H", 1);
            Assert.Equal(2.5, h);
            // Writes H=2.5 into instance 1's params, which Calculate then stores in MIParams.
            m.UpdateParameterValue("H", h, 1);
            Assert.Equal("H=2.5", m.PrepareMeasurementParams(m.LoadMeasurementParams(1, null)).TrimEnd(';'));
            // The WP takes its formula from the library entry and is evaluated per instance with
            // that instance's H.
            m.AddWP(wp.ToString(), true, false);
            m.Calculate(false, true, true);

            Assert.Equal("H=2.5", StoredRows(tp, DataItem.MeasurementInstances, "MIId = 1")[0]["MIParams"].ToString().TrimEnd(';'));
            DataRow w = tp.Stored(DataItem.MeasurementWPs, "");
            Assert.Equal(new object[] { "2*R*H", 33.0 }, new object[] { w["Func"], w["Value"] });   // 2*5*2.5 + 2*2*2
         }
      }

      /// <summary>
      /// Store keeps the settings and Load for unit m returns them, except Height2d, which comes
      /// back 0.
      /// </summary>
      [Fact]
      public void InputSettingsKeptForTheNextMeasurement()
      {
         new Msrmnt2dInputParams { LineMode = 1, LinePosition = 2, LineWeight = 3, LineColorTransparency = 40, LineWidth = 0.05, Unit = "m", Height2d = 2.5 }.Store();
         Msrmnt2dInputParams p = new Msrmnt2dInputParams();
         Assert.True(p.Load("m", 2));
         Assert.Equal(new object[] { 1, 2, 3, 40, 0.05, "m", 0.0 }, new object[] { p.LineMode, p.LinePosition, p.LineWeight, p.LineColorTransparency, p.LineWidth, p.Unit, p.Height2d });
         Assert.True(p.Load("cm", 1));   // other drawing unit: the default width 0.02 m in cm
         Assert.Equal(new object[] { 2.0, "cm", 1 }, new object[] { p.LineWidth, p.Unit, p.LineMode });
         p.Height2d = 2.5;
         // The clone carries both the loaded values and the Height2d set afterwards.
         Msrmnt2dInputParams c = (Msrmnt2dInputParams)p.Clone();
         Assert.Equal(new object[] { 2.0, "cm", 2.5, 40 }, new object[] { c.LineWidth, c.Unit, c.Height2d, c.LineColorTransparency });
      }

      /// <summary>
      /// CheckFormula returns 0 for a blank formula, 1 for a valid one and NAN otherwise. Its
      /// arguments are the formula, the custom measurement id, the measurement type, a parameter
      /// string and a flag.
      /// </summary>
      [Fact]
      public void CheckFormulaAnswers()
      {
         EvaluateMeasurementExpr e = new EvaluateMeasurementExpr();
         Assert.Equal("0", e.CheckFormula("  ", Plaster, 2, "", true));
         // Function arguments are separated by ';'. With the Plaster id, H is known, and P1 is
         // accepted alongside the parameter string 1=2.8.
         Assert.Equal("1", e.CheckFormula("ROUND(2*R*H*MFactor+LL-P1;2)", Plaster, 2, "1=2.8;", true));
         Assert.Equal("1", e.CheckFormula("R*3", Guid.Empty.ToString(), 0, "", true));
         Assert.Equal("NAN", e.CheckFormula("2*R*H", Guid.Empty.ToString(), 2, "", true));   // H is no parameter of a plain measurement
         Assert.Equal("NAN", e.CheckFormula("L*2", Guid.Empty.ToString(), 0, "", true));     // only R for a composite one
         // An unbalanced parenthesis is rejected.
         Assert.Equal("NAN", e.CheckFormula("R*(2", Plaster, 2, "", true));
         // With the same id and type, the flag false turns a valid formula into NAN.
         Assert.Equal("NAN", e.CheckFormula("R*2", Plaster, 2, "", false));
      }

      [Fact]
      public void DescriptionInTheTreeAndHyperlinks()
      {
         using (TestProject tp = new TestProject())
         {
            Guid sheet;
            tp.Sheet(tp.Folder("F"), "S1", out sheet);
            TestProject.Msr a = tp.Msrmnt(sheet, "Doors", 1, "pcs");
            tp.Instance(a, 1, 5);
            tp.Save();
            Assert.Equal("Doors", Msrmnts2dIntfc.Msrmnts2d(tp.Proj).Rows[0]["MSRMNTDescr"]);

            // the cached list is read anew only after ClearTable
            tp.Ds.Tables[DataItem.Measurements.ToString()].Rows[0]["MSRMNTDescr"] = "Doors 2";
            tp.Save();
            Assert.Equal("Doors", Msrmnts2dIntfc.Msrmnts2d(tp.Proj).Rows[0]["MSRMNTDescr"]);
            tp.Proj.MdtrExec(ProjMdtrActions.ClearTable, DataItem.Measurements);
            Assert.Equal("Doors 2", Msrmnts2dIntfc.Msrmnts2d(tp.Proj).Rows[0]["MSRMNTDescr"]);

            // The tree node shows the new description without a Reopen.
            tp.Proj.MdtrExec(ProjMdtrActions.UpdateMsrmntDescr, new UpdateMsrmntPrms { MsrmntId = a.Id, Descr = "Doors, ground floor" });
            Assert.Equal("Doors, ground floor", Msrmnts2dIntfc.Msrmnts2dTree(tp.Proj).MsrmntsTreeNodes.Single(n => n.Id == a.Id).Descr);

            tp.Proj.MdtrExec(ProjMdtrActions.StoreMsrmntHyperlink, new HyperlinkPrms { MsrmntId = a.Id, Hyperlink = "http://example.com/d1" });
            Assert.Equal("http://example.com/d1", tp.Stored(DataItem.Measurements, "")["MSRMNTHyperlink"]);
            Assert.Equal("http://example.com/d1", tp.Proj.MdtrExec(ProjMdtrActions.GetMsrmntHyperlink, a.Id));
            // An unknown measurement id gives an empty string.
            Assert.Equal("", tp.Proj.MdtrExec(ProjMdtrActions.GetMsrmntHyperlink, Guid.NewGuid()));
            // Reopen returns the reopened project, so the hyperlink is read back from the store.
            Assert.Equal("http://example.com/d1", tp.Reopen().MdtrExec(ProjMdtrActions.GetMsrmntHyperlink, a.Id));
         }
      }

      /// <summary>
      /// Measurements and the instance row with MIId 2 are loaded into one DataSet. Table 0 gets a
      /// new description and table 1 the renumbering onto instance 1, and SaveData rejects the pair
      /// with ConstraintException.
      /// </summary>
      [Fact]
      public void AFailedSaveLeavesTheStoreAsItWas()
      {
         using (TestProject tp = new TestProject())
         {
            Guid sheet;
            tp.Sheet(tp.Folder("F"), "S1", out sheet);
            TestProject.Msr a = tp.Msrmnt(sheet, "Doors", 1, "pcs");
            tp.Instance(a, 1, 5);
            tp.Instance(a, 2, 5);
            tp.Save();

            // the description merged, then the second instance renumbered onto the first
            DataSet ds = tp.Proj.Services.LoadData(tp.Proj.OperationId, null, new[] { DataItem.Measurements }, null, null);
            tp.Proj.Services.LoadData(tp.Proj.OperationId, ds, new[] { DataItem.MeasurementInstances }, null, null, ObjectUseMode.Normal, "MIId = 2");
            ds.Tables[0].Rows[0]["MSRMNTDescr"] = "Doors 2";
            ds.Tables[1].Rows[0]["MIId"] = 1;
            Assert.Throws<ConstraintException>(() => tp.Proj.Services.SaveData(tp.Proj.OperationId, ds, null));
            // A later save through the mediator must not carry the rejected edits along.
            tp.Proj.MdtrExec(ProjMdtrActions.StoreMsrmntHyperlink, new HyperlinkPrms { MsrmntId = a.Id, Hyperlink = "http://example.com/d1" });
            tp.Reopen();
            // Neither edit reached the store: the description is still Doors and there are still
            // two instances.
            Assert.Equal("Doors", tp.Stored(DataItem.Measurements, "")["MSRMNTDescr"]);
            Assert.Equal(2, StoredRows(tp, DataItem.MeasurementInstances, "").Length);
         }
      }
   }
}
