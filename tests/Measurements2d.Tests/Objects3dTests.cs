/*
 * Tests that the 3D faces built from an area measurement sit at the heights set by its instance
 * parameters, and that their areas agree with the measured value. Faces saves the project, opens
 * the stored sheet, and loads the measurement as Msrmnt2d. It then calculates the measurement,
 * prepares its 3D objects, and reads the polyfaces referenced by the layer "FacesLayer_" plus the
 * measurement's layer name. A null result means that layer does not exist. Heights prints each
 * vertex's z to at most three decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using alsaNex;
using bririzoMsrmntsBase;
using HostServices;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using Xunit;

namespace Measurements2d.Tests
{
   public class Objects3dTests
   {
      /// <summary>The measurement calculated on its stored sheet, then its 3D objects: the faces on FacesLayer_&lt;layer&gt; (null: no layer).</summary>
      private static List<vdPolyface> Faces(TestProject p, TestProject.Msr m, out Msrmnt2d msrmnt)
      {
         p.Save();
         vdDocument doc = p.OpenSheet(m.Sheet, false, true);
         // If the loaded measurement is not a Msrmnt2d, `as` yields null and the Calculate call
         // below throws.
         msrmnt = MsrmntBase.LoadMeasurement(p.Proj.OperationId, p.Proj, m.Id, MsrmntClassType.Msrmnt2d, doc) as Msrmnt2d;
         msrmnt.Calculate(false, false, true, false);
         // An empty polyline list is passed along with the measurement's layer.
         msrmnt.Prepare3dObjects(msrmnt.MSRMNTLayer, new List<vdPolyline>());
         var faces = doc.Layers.FindName("FacesLayer_" + m.Layer.Name);
         // Only vdPolyface objects on the faces layer are returned. Other objects referencing the
         // layer are ignored.
         return faces == null ? null : faces.GetReferenceObjects().OfType<vdPolyface>().ToList();
      }

      private static string Heights(vdPolyface f)
      {
         // The format "0.###" drops trailing zeros: 1 prints as "1" and 1 + 2·tan 30° as "2.155".
         return string.Join(" ", f.VertexList.Select(v => v.z.ToString("0.###")));
      }

      [Fact]
      public void SurfacesLieAtTheirBaseOffsetAndSlope()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            p.Sheet(p.Folder("Plans"), "Roof", out sheet);
            TestProject.Msr m = p.Msrmnt(sheet, "Roof", 3, "m2");
            // The parameter strings set a base offset per instance. Instance 2 adds a 30° slope.
            p.Instance(m, 1, 1, 1, "BaseOffset=0.5");
            p.Instance(m, 2, 1, 1, "BaseOffset=1;Slope=30");
            p.Rect(m, 1, 0, 0, 4, 3);
            p.Rect(m, 2, 0, 10, 2, 12);
            TestProject.Msr len = p.Msrmnt(sheet, "Eaves", 2, "m");
            p.Instance(len, 1, 1);
            p.Pl(len, 1, false, 0, 0, 0, 4, 0, 0);

            Msrmnt2d msrmnt;
            List<vdPolyface> faces = Faces(p, m, out msrmnt);
            // The 4 x 3 rectangle lies flat at 0.5. The 2 x 2 rectangle rises from 1 across its 2
            // m depth to 1 + 2·tan 30° = 2.155.
            Assert.Equal(new[] { "0.5 0.5 0.5 0.5", "1 1 2.155 2.155" }, faces.Select(Heights));
            // 12 flat + 4 / cos 30° sloped
            Assert.Equal(16.62, msrmnt.MSRMNTValue, 6);
            // The faces' summed area is checked unrounded: 12 + 2·2 / cos 30° = 16.6188. The
            // measured value above is expected already rounded to 16.62.
            Assert.Equal(12 + 4 / Math.Cos(Math.PI / 6), faces.Sum(f => f.Area()), 6);
            // Faces saves and reopens again. For the length measurement no faces layer is expected
            // at all.
            Assert.Null(Faces(p, len, out msrmnt));
         }
      }

      [Fact]
      public void WallFacesLeaveTheOpeningOut()
      {
         using (TestProject p = new TestProject())
         {
            Guid sheet;
            p.Sheet(p.Folder("Plans"), "Walls", out sheet);
            TestProject.Msr m = p.Msrmnt(sheet, "Plaster", 3, "m2");
            p.Instance(m, 1, 3, 1, "Height=2.6");
            // Instance 2 has sign -1, so its figure is subtracted. It is 1.2 high, starting 0.9
            // above the base.
            p.Instance(m, 2, 3, -1, "Height=1.2;BaseOffset=0.9");
            p.Pl(m, 1, false, 0, 5, 0, 5, 5, 0);
            // The opening runs along the same line from x = 1 to x = 2.5, a length of 1.5.
            p.Pl(m, 2, false, 1, 5, 0, 2.5, 5, 0);

            Msrmnt2d msrmnt;
            List<vdPolyface> faces = Faces(p, m, out msrmnt);
            // 5 x 2.6 less the window 1.5 x 1.2, standing on the wall's line
            Assert.Equal(11.2, msrmnt.MSRMNTValue, 6);
            Assert.Equal(11.2, faces.Sum(f => f.Area()), 6);
            // Every face vertex is expected at y = 5, so the faces stand upright on the wall's
            // line.
            Assert.All(faces.SelectMany(f => f.VertexList), v => Assert.Equal(5, v.y, 6));
            Assert.Equal(2.6, faces.SelectMany(f => f.VertexList).Max(v => v.z), 6);
            // No face may lie inside the opening's box (x 1 to 2.5, z 0.9 to 2.1), allowing a
            // tolerance of 0.01.
            Assert.DoesNotContain(faces, f => f.VertexList.Min(v => v.x) > 0.99 && f.VertexList.Max(v => v.x) < 2.51 && f.VertexList.Min(v => v.z) < 2.09 && f.VertexList.Max(v => v.z) > 0.91);
         }
      }
   }
}
