/*
 * Gives each test its own project file in a fresh temporary folder. The constructor creates and
 * opens that file and loads its tables into Ds. The helper methods add rows to those tables and
 * add figures to in-memory drawings, which are kept per sheet id. Nothing reaches the file until
 * Save, which writes the DataSet through the project services and then stores every sheet drawing.
 * OpenSheet, Stored and Reopen read back what was stored, so a sheet must come from Sheet before
 * measurements or figures are added to it, and Save must run before anything is read back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using bririzoProject;
using HostServices;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace Measurements2d.Tests
{
   /// <summary>A project file in a temporary folder, filled through the store: sheets with their drawings, measurements with
   /// their layers, instances and WPs, WBS items. Save() writes the rows and the drawings; Reopen() reads the file anew.</summary>
   public class TestProject : IDisposable
   {
      /// <summary>
      /// Ties a measurement's id to its sheet, its layer and the in-memory drawing its figures are
      /// added to.
      /// </summary>
      public class Msr { public Guid Id; public Guid Sheet; public vdLayer Layer; public vdDocument Doc; }

      private readonly string m_Dir;
      /// <summary>
      /// Keyed by sheet id; Msrmnt looks drawings up here, so a sheet not made through Sheet throws
      /// KeyNotFoundException, and Count gives new sheets their ObjPos.
      /// </summary>
      private readonly Dictionary<Guid, vdDocument> m_Docs = new Dictionary<Guid, vdDocument>();
      public string FileName { get; private set; }
      public ProjectDomain Proj { get; private set; }
      public DataSet Ds { get; private set; }
      public Guid ProjId { get; private set; }

      public TestProject()
      {
         // Makes numbers formatted and parsed on this thread use '.' as the decimal separator
         // whatever the machine's culture.
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
         // A unique folder per instance keeps tests that run at the same time apart; the "N"
         // format gives 32 hex digits with no hyphens.
         m_Dir = Path.Combine(Path.GetTempPath(), "m2d-" + Guid.NewGuid().ToString("N"));
         Directory.CreateDirectory(m_Dir);
         FileName = Path.Combine(m_Dir, "project.xml");
         ProjectDomain.Create(FileName);
         Proj = ProjectDomain.Open(FileName);
         ProjId = Proj.ProjGID;
         DataItem[] items = { DataItem.ProjectData, DataItem.WBS, DataItem.Categories, DataItem.Drawings, DataItem.Measurements,
            DataItem.MeasurementInstances, DataItem.MeasurementWPs };
         // Row and Stored find these tables by the DataItem name, so every table used later must
         // be in this list.
         Ds = Proj.Services.LoadData(Proj.OperationId, null, items, null, null);
      }

      public DataRow Row(DataItem item, params object[] values)
      {
         DataTable t = Ds.Tables[item.ToString()];
         DataRow r = t.NewRow();
         // Values alternate column name and value, e.g. Row(item, "A", 1, "B", 2) sets A = 1 and B
         // = 2; an odd count throws at values[i + 1].
         for (int i = 0; i < values.Length; i += 2) r[(string)values[i]] = values[i + 1];
         t.Rows.Add(r);
         return r;
      }

      public Guid Wbs(string descr, string unit, Guid parent = default(Guid))
      {
         Guid id = Guid.NewGuid();
         // A default parent makes the item top-level under the project id; the price is always
         // 1.0.
         Row(DataItem.WBS, "WPGID", id, "ObjParentGID", parent == Guid.Empty ? ProjId : parent, "WPDescr", descr, "WPUnit", unit, "WPPrice", 1.0);
         return id;
      }

      public Guid Categ(string descr)
      {
         Guid id = Guid.NewGuid();
         Row(DataItem.Categories, "MCGID", id, "MCDescr", descr);
         return id;
      }

      public Guid Folder(string descr)
      {
         Guid id = Guid.NewGuid();
         // A folder uses one Guid for both DRNGGID and ObjGID and hangs directly under the
         // project.
         Row(DataItem.Drawings, "DRNGGID", id, "ObjGID", id, "DRNGProjGID", ProjId, "ObjParentGID", ProjId, "ObjPos", 1,
            "ObjType", "PageFolder", "FldrDescr", descr, "DRNGTitle", descr);
         return id;
      }

      /// <summary>A sheet (unit m, 2 decimals unless given) and its drawing, written by Save().</summary>
      public vdDocument Sheet(Guid folder, string title, out Guid id, int decimals = 2)
      {
         id = Guid.NewGuid();
         // ObjPos is the count of sheets made so far plus one, so sheets are numbered in creation
         // order across all folders.
         Row(DataItem.Drawings, "DRNGGID", id, "ObjGID", id, "DRNGProjGID", ProjId, "ObjParentGID", folder, "ObjPos", m_Docs.Count + 1,
            "ObjType", "Page", "DRNGTitle", title, "DRNGUnit", "m", "DRNGUnitType", 0, "DRNGDecimals", decimals);
         vdDocument doc = new vdDocument();
         doc.New();
         m_Docs[id] = doc;
         return doc;
      }

      /// <summary>A measurement row of the given type with its layer (XProp MSRMNTGID) on the sheet's drawing.</summary>
      public Msr Msrmnt(Guid sheet, string descr, int type, string unit, double lineWidth = 0, double coef = 1)
      {
         vdDocument doc = m_Docs[sheet];
         Msr m = new Msr { Id = Guid.NewGuid(), Sheet = sheet, Doc = doc };
         DataRow r = Row(DataItem.Measurements, "MSRMNTGID", m.Id, "MSRMNTProjGID", ProjId, "ObjGID", m.Id, "ObjParentGID", sheet,
            "ObjPos", Ds.Tables[DataItem.Measurements.ToString()].Rows.Count + 1, "MSRMNTDRNGGID", sheet, "MSRMNTDescr", descr,
            "MSRMNTLabel", descr.Substring(0, 1), "MSRMNTType", type, "MSRMNTUnit", unit, "MSRMNTCoef", coef, "MDRDrgUnit", "m");
         m.Layer = doc.Layers.Add(descr);
         // The layer is bound to its row by this XProp, not by its name, so it can still be found
         // after a rename.
         SetXProp(m.Layer, "MSRMNTGID", m.Id.ToString());
         // The line settings are written only for a positive width; the width goes to both the row
         // and the ALW XProp, in invariant form, e.g. 0.25 becomes "0.25".
         if (lineWidth > 0)
         {
            r["MSRMNTLineMode"] = 1;
            r["MSRMNTLinePosition"] = 0;
            r["MSRMNTLineWidth"] = lineWidth;
            SetXProp(m.Layer, "ALW", lineWidth.ToString(CultureInfo.InvariantCulture));
         }
         return m;
      }

      public void Instance(Msr m, int id, int jobType, int sign = 1, string data = "", string prms = "")
      {
         // Each instance is described as "I" plus its number, e.g. "I1".
         Row(DataItem.MeasurementInstances, "MIMeasurementGID", m.Id, "MIId", id, "MIProjGID", ProjId, "MIDescr", "I" + id,
            "MIJobType", jobType, "MISign", sign, "MIData", data, "MIParams", prms, "MIParamsUsed", "");
      }

      public void WP(Msr m, Guid wp, string func, int convertToWPUnit = 1)
      {
         Row(DataItem.MeasurementWPs, "MSRMNTGID", m.Id, "WPGID", wp, "ProjGID", ProjId, "Func", func, "Value", 0.0, "ConvertToWPUnit", convertToWPUnit);
      }

      /// <summary>A polyline of (x, y, bulge) triples on the measurement's layer, marked as a figure of the instance (0: none).</summary>
      public vdPolyline Pl(Msr m, int instance, bool closed, params double[] xyb)
      {
         vdPolyline pl = new vdPolyline(m.Doc) { Layer = m.Layer, Flag = closed ? VdConstPlineFlag.PlFlagCLOSE : VdConstPlineFlag.PlFlagOPEN };
         // Reads the values three at a time as x, y, bulge; a length that is not a multiple of
         // three throws IndexOutOfRangeException.
         for (int i = 0; i < xyb.Length; i += 3)
            pl.VertexList.Add(new Vertex(xyb[i], xyb[i + 1], 0, xyb[i + 2]));
         return Fig(m, pl, instance);
      }

      public vdPolyline Rect(Msr m, int instance, double x0, double y0, double x1, double y1)
      {
         // Corners in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1) with no bulges, so (0,0,4,3)
         // gives a closed 4 by 3 rectangle.
         return Pl(m, instance, true, x0, y0, 0, x1, y0, 0, x1, y1, 0, x0, y1, 0);
      }

      public vdInsert Block(Msr m, int instance, double x, double y)
      {
         // One MARK block per drawing is reused; its 0.2-long line is added only while the block
         // is empty, so repeated calls do not stack lines.
         vdBlock blk = m.Doc.Blocks.FindName("MARK") ?? m.Doc.Blocks.Add("MARK");
         if (blk.Entities.Count == 0)
            blk.Entities.AddItem(new vdLine(m.Doc, new gPoint(-0.1, 0), new gPoint(0.1, 0)));
         // Inserted at (x, y) with rotation 0 and scale 1 on each axis.
         return Fig(m, new vdInsert(m.Doc, blk, new gPoint(x, y), 0, 1, 1, 1) { Layer = m.Layer }, instance);
      }

      public T Fig<T>(Msr m, T f, int instance) where T : vdFigure
      {
         m.Doc.ActiveLayOut.Entities.AddItem(f);
         // An instance of 0 or less leaves the figure without a FigMINo XProp.
         if (instance > 0)
            SetXProp(f, "FigMINo", instance.ToString(CultureInfo.InvariantCulture));
         return f;
      }

      public static void SetXProp(vdPrimary p, string name, string value)
      {
         (p.XProperties.FindName(name) ?? p.XProperties.Add(name)).PropValue = value;
      }

      /// <summary>Writes the rows and the sheets' drawings to the project file.</summary>
      public void Save()
      {
         // The rows are written before the drawings.
         Proj.Services.SaveData(Proj.OperationId, Ds, null);
         // Marks every row Unchanged, so rows just written are no longer Added or Modified when a
         // later Save passes Ds again.
         Ds.AcceptChanges();
         // Every sheet drawing is stored again on each Save, changed or not.
         foreach (KeyValuePair<Guid, vdDocument> d in m_Docs)
            Proj.ProjectDrawingsManagement.DocToDB(d.Key, d.Value);
      }

      /// <summary>The stored drawing of a sheet, loaded through SheetFromDB (as the window does with the defaults).</summary>
      public vdDocument OpenSheet(Guid sheet, bool fileMode = false, bool readOnly = false)
      {
         vdDocument doc = new vdDocument();
         // Fails the test when SheetFromDB returns false.
         Assert.True(Proj.ProjectDrawingsManagement.SheetFromDB(doc, sheet.ToString(), fileMode, readOnly));
         return doc;
      }

      /// <summary>The project file opened anew.</summary>
      public ProjectDomain Reopen()
      {
         // Replaces Proj, so Stored and OpenSheet read through the reopened file, while Ds still
         // holds the rows loaded at construction.
         return Proj = ProjectDomain.Open(FileName);
      }

      /// <summary>One stored row of a table, by filter.</summary>
      public DataRow Stored(DataItem item, string filter)
      {
         // Loads fresh from the store, independent of Ds and of its unsaved edits.
         DataSet ds = Proj.Services.LoadData(Proj.OperationId, null, new[] { item }, null, null);
         DataRow[] drs = ds.Tables[item.ToString()].Select(filter);
         // Gives null when no rows match or when several do.
         return drs.Length == 1 ? drs[0] : null;
      }

      public void Dispose()
      {
         // Only IOException is swallowed; other failures, such as UnauthorizedAccessException,
         // reach the caller.
         try { Directory.Delete(m_Dir, true); } catch (IOException) { }
      }
   }
}
