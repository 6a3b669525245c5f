/*
 * Turns one wall curve into vertical polyface panels and adds them to the active layout of the
 * faces layer's document. BuildWall rejects degenerate curves, and the constructor orders the two
 * ends by x, then y, and reads the base offset from the measurement data. Prepare then picks a
 * path. A curve with exactly two sample points goes through AnalyzeFlatWall, which keeps the
 * openings lying on the segment and has CreateWall cut the wall around them. A curved wall gets
 * one panel per pair of sample points. WallStart, WallEnd and WallOpenings are shared state, and
 * WallOpenings is set only by AnalyzeFlatWall.
 */
using ILVSLib;
using System;
using System.Collections.Generic;
using System.Linq;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdPrimaries;
using Extensions;
using bririzoLib;
using bririzoMsrmntsBase;
using bririzoMsrmntsBaseUI;
using VectorDraw.Actions;

namespace alsaNex
{
    public class Wall
    {
        vdCurve m_Curve;
        vdLayer m_FacesLayer;
        /// <summary>
        /// Small nudge that CreateWall adds to x positions and sill offsets so no panel ends up
        /// with zero width or zero height.
        /// </summary>
        double m_Increment = 0.01; 
        Msrmnt2d m_Measurement;

        public static Wall BuildWall(Msrmnt2d msrmnt, int instNo, vdLayer lr, vdCurve wall, gPoint startPoint, double startNodeHeight, double endNodeHeight, List<vdPolyline> openings)
        {
            var pts = wall.GetSamplePoints(0, 0);
            if (pts.Count < 2)
                return null;
            // Coinciding first and last sample points mean a closed or zero-length curve, which
            // cannot give a wall direction.
            if (pts[0].IsEqual(pts[pts.Count - 1], 1e-06))
                return null;
            Wall wall1 = new Wall(msrmnt, instNo, lr, wall, startNodeHeight, endNodeHeight);
            wall1.Prepare(openings, startPoint);
            return wall1;
        }

        public Wall(Msrmnt2d msrmnt, int instNo, vdLayer lr, vdCurve curve, double startNodeHeight, double endNodeHeight)
        {
            m_Curve = curve;
            m_FacesLayer = lr;
            m_Measurement = msrmnt;
            
            Init(instNo, startNodeHeight, endNodeHeight);
        }

        void Init(int instNo,  double startNodeHeight, double endNodeHeight)
        {
            var worldPts = m_Curve.GetSamplePoints(0, 0);
            m_Curve.ECSMatrix.Transform(worldPts);
            if (worldPts[0].IsEqual(worldPts[worldPts.Count - 1], 1e-06))
                ilLIB.ThrowExceptionSNH("Wall start/end sides coincide");

            double baseOffset = m_Measurement.MIData(instNo).ReadToken("BaseOffset", ";").ToDoubleV2();
            // Swaps the ends so WallStart is the lower end in ComparePoints order, and the node
            // heights swap with them. Openings are sorted the same way, so CreateWall can walk
            // from WallStart to WallEnd.
            if (ComparePoints(worldPts[0], worldPts[worldPts.Count - 1]) > 0)
            {
                WallStart = new WallPoint(worldPts[worldPts.Count - 1], endNodeHeight, baseOffset, 0, false);
                WallEnd = new WallPoint(worldPts[0], startNodeHeight, baseOffset, 0, false);
            }
            else
            {
                WallStart = new WallPoint(worldPts[0], startNodeHeight, baseOffset, 0, false);
                WallEnd = new WallPoint(worldPts[worldPts.Count - 1], endNodeHeight, baseOffset, 0, false);
            }

        }

        vdDocument Doc { get { return m_FacesLayer.Document; } }

        /// <summary>
        /// Linear interpolation by 2D distance from WallStart. Example: start height 2, end height
        /// 4, ends 10 apart, a point 5 from the start gives 2 + 5 * 0.2 = 3.
        /// </summary>
        double GetHeight(gPoint curPoint)
        {
            // interpolate height
            double heightDif = WallEnd.Height - WallStart.Height;
            if (ilLIB.IsZero(heightDif)) // same height
                return WallStart.Height;
            double distStartEnd = Math.Abs(WallEnd.GroundPoint.Distance2D(WallStart.GroundPoint));
            double heightInc = heightDif / distStartEnd;
            return WallStart.Height + Math.Abs(curPoint.Distance2D(WallStart.GroundPoint)) * heightInc;
        }

        


        WallPoint WallStart { get; set; }
        WallPoint WallEnd { get; set; }

        List<WallOpening> WallOpenings { get; set; }


        /// <summary>
        /// Builds the quad in a local frame where x is distance along the segment and y is height.
        /// Its vertices are bottom-start, bottom-end, top-end and top-start, so the offsets set the
        /// lower edge and the heights are measured up from those offsets.
        /// </summary>
        void AddPolyface(gPoint startPoint, gPoint endPoint, double baseOffsetStart, double baseOffsetEnd, double startPointHeight, double endPointHeight, int[] edgeVisibility)
        {
            vdPolyface polyface = new vdPolyface(Doc);
            polyface.SetUnRegisterDocument(Doc);
            polyface.setDocumentDefaults();
            polyface.Layer = m_FacesLayer;
            double distStartEnd = Math.Abs(endPoint.Distance2D(startPoint));
            polyface.VertexList.Add(new gPoint(0, baseOffsetStart));
            polyface.VertexList.Add(new gPoint(distStartEnd, baseOffsetEnd));
            polyface.VertexList.Add(new gPoint(distStartEnd, baseOffsetEnd + endPointHeight));
            polyface.VertexList.Add(new gPoint(0, baseOffsetStart + startPointHeight));

            // The face lists the four vertex indices, and the sign of each index comes from
            // edgeVisibility. Vertex 1 starts the bottom edge, 2 the right, 3 the top and 4 the
            // left, so the array is read as bottom, top, left, right.
            polyface.FaceList.AddItem(edgeVisibility[0]);
            polyface.FaceList.AddItem(edgeVisibility[3]*2);
            polyface.FaceList.AddItem(edgeVisibility[1]*3);
            polyface.FaceList.AddItem(edgeVisibility[2]*4);
            polyface.FaceList.AddItem(-1); // terminator

            // First turns local x onto the segment direction, then rotates a quarter turn about
            // that direction so local y points up, then moves the quad to startPoint.
            Matrix transMatrix = new Matrix();
            transMatrix.RotateAboutAxis(new Vector(0, 0, 1), startPoint.GetAngle(endPoint));
                
            Vector xAxis = new Vector(startPoint, endPoint);
            transMatrix.ApplyWCS2ECS(xAxis);
            transMatrix.RotateZMatrix(1.5707963267948);
            transMatrix.ApplyECS2WCS(xAxis);

            transMatrix.TranslateMatrix(startPoint);
            
            polyface.Transformby(transMatrix);
            Doc.ActiveLayOut.Entities.Add(polyface);
        }

        

        int CompareWallPoints(WallPoint wp1, WallPoint wp2)
        {
            return ComparePoints(wp1.GroundPoint, wp2.GroundPoint);
        }

        /// <summary>
        /// Returns -1, 0 or 1, with a 1e-06 tolerance on each axis. Example: (1, 5) against
        /// (1.0000001, 2) ties on x, then 5 &gt; 2 gives 1.
        /// </summary>
        public static int ComparePoints(gPoint pt1, gPoint pt2)
        // smaller x, then smaller y
        {
            if (!(pt1.x - pt2.x).IsZero(1e-06))
                return pt1.x - pt2.x > 0 ? 1 : -1;
            if (!(pt1.y - pt2.y).IsZero(1e-06))
                return pt1.y - pt2.y > 0 ? 1 : -1;
            return 0;
        }

        /// <summary>
        /// With no openings the whole wall is one panel with all edges shown.
        /// </summary>
        void CreateWall()
        {
            if (WallOpenings.Count == 0)
            {
                AddPolyface(WallStart.GroundPoint, WallEnd.GroundPoint, WallStart.BaseOffset, WallEnd.BaseOffset, WallStart.Height, WallEnd.Height, new int[] { 1, 1, 1, 1 });
                return;
            }
            List<WallPoint> curPts = new List<WallPoint>();
            for (int i = 0; i < WallOpenings.Count; i++)
            {
                curPts.Add(WallOpenings[i].LeftPoint);
                curPts.Add(WallOpenings[i].RightPoint);
            }
            // Sorting the opening sides puts each left side right before its own right side, so
            // consecutive points alternate between spans across an opening and spans of solid
            // wall.
            curPts.Sort(CompareWallPoints);
            
            curPts.Insert(0, WallStart);
            curPts.Add(WallEnd);

            // The wall's own base offset; each opening point's BaseOffset is the sill height it is
            // compared against.
            double baseOffset = curPts[0].BaseOffset;
            for (int i = 0; i < curPts.Count - 1; i++)
            {
                var sector1 = curPts[i];
                var sector2 = curPts[i + 1];
                // A span from an opening's left side to its right side covers that opening itself.
                var sameGroup = sector1.HasOpening && sector1.OpeningLeftSide && sector2.HasOpening && !sector2.OpeningLeftSide; // both sides of the same opening

                // Points with the same x are nudged apart in place, which also shifts that point
                // for the next span.
                if ((sector1.GroundPoint.x - sector2.GroundPoint.x).IsZero(1e-06))
                    sector2.GroundPoint.x += m_Increment;

                if (sameGroup)
                {
                    // A sill equal to the wall base would give a zero-height lower panel, so the
                    // sill is lifted by m_Increment.
                    if (ilLIB.IsZero(baseOffset - sector1.BaseOffset)) sector1.BaseOffset += m_Increment;
                    if (ilLIB.IsZero(baseOffset - sector2.BaseOffset)) sector2.BaseOffset += m_Increment;
                }
                // Top of the wall at each end of the span, measured from the same reference as the
                // sills.
                double height1 = sector1.Height + baseOffset;
                double height2 = sector2.Height + baseOffset;
                
                if (sector1.HasOpening && sector2.HasOpening)
                {
                    if (!sameGroup)
                    {
                        // Between two different openings, three panels stack: base to sill, sill
                        // to opening top, and opening top to wall top, each with its own visible
                        // edges.
                        AddPolyface(sector1.GroundPoint, sector2.GroundPoint, baseOffset, baseOffset, sector1.BaseOffset - baseOffset, sector2.BaseOffset - baseOffset, new int[] { 1, -1, -1, -1 });
                        AddPolyface(sector1.GroundPoint, sector2.GroundPoint, sector1.BaseOffset, sector2.BaseOffset, sector1.OpeningHeight, sector2.OpeningHeight, new int[] { -1, -1, 1, 1 });
                        AddPolyface(sector1.GroundPoint, sector2.GroundPoint, sector1.BaseOffset + sector1.OpeningHeight, sector2.BaseOffset + sector2.OpeningHeight, 
                            height1 - (sector1.BaseOffset + sector1.OpeningHeight), height2 - (sector2.BaseOffset + sector2.OpeningHeight), new int[] { -1, 1, -1, -1 });
                    }
                    else
                    {
                        // Across one opening, only the panels below and above are added, which
                        // leaves the opening as a hole.
                        AddPolyface(sector1.GroundPoint, sector2.GroundPoint, baseOffset, baseOffset, sector1.BaseOffset - baseOffset, sector2.BaseOffset - baseOffset, new int[] { 1, 1, -1, -1 });
                        AddPolyface(sector1.GroundPoint, sector2.GroundPoint, sector1.BaseOffset + sector1.OpeningHeight, sector2.BaseOffset + sector2.OpeningHeight,
                            height1 - (sector1.BaseOffset + sector1.OpeningHeight), height2 - (sector2.BaseOffset + sector2.OpeningHeight), new int[] { 1, 1, -1, -1 });
                    }
                } 
                else if (sector1.HasOpening)
                {
                    // The span after an opening uses that opening's sill and height at both ends,
                    // so the bands stay level up to the next point.
                    AddPolyface(sector1.GroundPoint, sector2.GroundPoint, baseOffset, baseOffset, sector1.BaseOffset - baseOffset, sector1.BaseOffset - baseOffset, new int[] { 1, -1, -1, 1 });
                    AddPolyface(sector1.GroundPoint, sector2.GroundPoint, sector1.BaseOffset, sector1.BaseOffset, sector1.OpeningHeight, sector1.OpeningHeight, new int[] { -1, -1, 1, 1 });
                    double curHeight = sector1.BaseOffset + sector1.OpeningHeight;
                    AddPolyface(sector1.GroundPoint, sector2.GroundPoint, curHeight, curHeight, height1 - curHeight, height2 - curHeight, new int[] { -1, 1, -1, 1 });
                }
                else
                {
                    // A span whose first point has no opening uses the second point's sill and
                    // opening height for its bands.
                    AddPolyface(sector1.GroundPoint, sector2.GroundPoint, baseOffset, baseOffset, sector2.BaseOffset - baseOffset, sector2.BaseOffset - baseOffset, new int[] { 1, -1, 1, -1 });
                    AddPolyface(sector1.GroundPoint, sector2.GroundPoint, sector2.BaseOffset, sector2.BaseOffset, sector2.OpeningHeight, sector2.OpeningHeight, new int[] { -1, -1, 1, 1 });
                    double curHeight = sector2.BaseOffset + sector2.OpeningHeight;
                    AddPolyface(sector1.GroundPoint, sector2.GroundPoint, curHeight, curHeight, height1 - curHeight, height2 - curHeight, new int[] { -1, 1, 1, -1 });
                }
            }
        }
       

        /// <summary>
        /// Each polyline's first two vertices are taken as the opening's ends. It is skipped when
        /// FigMINo gives 0, when either end is off the wall segment, or when the ends coincide.
        /// </summary>
        public void AnalyzeFlatWall(List<vdPolyline> openings)
        {
            WallOpenings = new List<WallOpening>();

            foreach (var vdL in openings)
            {
                int instNo = ilLIB.ToInt(vdL.GetXPropStr("FigMINo"), 0);
                if (instNo == 0)
                    continue;
                 
                gPoint curP1 = vdL.VertexList[0];
                gPoint curP2 = vdL.VertexList[1];

                // opening must lie on the wall
                if (!PointOnLine(WallStart.GroundPoint, WallEnd.GroundPoint, curP1) ||
                    !PointOnLine(WallStart.GroundPoint, WallEnd.GroundPoint, curP2))
                    continue;
                
                // prevent division with 0, bizarre windows with infinitesimal length
                if (curP2.IsEqual(curP1, 1e-06))
                    continue;

                // opening height/baseoffset

                double baseoffset = m_Measurement.MIData(instNo).ReadToken("BaseOffset", ";").ToDoubleV2();
                var nodeHeights = vdL.GetNodesHeights(m_Measurement.MIData(instNo));
                // Puts the lower point first and swaps the node heights with it, so the first
                // point becomes the left side and keeps its own height.
                if (ComparePoints(curP1, curP2) == 1)
                {
                    curP1 = vdL.VertexList[1];
                    curP2 = vdL.VertexList[0];
                    var inter = nodeHeights[0];
                    nodeHeights[0] = nodeHeights[1];
                    nodeHeights[1] = inter;
                }

                // The wall height at each opening side is interpolated, so the top panels follow a
                // sloped wall.
                WallOpening wallOpening = WallOpening.AddOpening(new WallPoint(curP1, GetHeight(curP1), baseoffset, nodeHeights[0], true),
                                                new WallPoint(curP2, GetHeight(curP2), baseoffset, nodeHeights[1], false));
                if (wallOpening != null)
                    WallOpenings.Add(wallOpening);
            }
            CreateWall();
        }

        /// <summary>
        /// True only on the segment itself, not on its extension. Example: for (0,0)-(10,0), the
        /// point (4,0) gives 4 + 6 - 10 = 0, and (4,1) gives about 0.206.
        /// </summary>
        bool PointOnLine(gPoint lineStart, gPoint lineEnd, gPoint pt)
        {
            return (Math.Abs(pt.Distance2D(lineStart)) + Math.Abs(pt.Distance2D(lineEnd)) - Math.Abs(lineEnd.Distance2D(lineStart))).IsZero(1e-06);
        }

        public void Prepare(List<vdPolyline> openings, gPoint startPoint)
        {
            var pts = m_Curve.GetSamplePoints(0, 0);
            m_Curve.ECSMatrix.Transform(pts);
            if (pts.Count < 2)
                return;

            // Two sample points mean a straight wall, the only case where openings are applied.
            if (pts.Count == 2) // flat wall, add openings when they are defined
            {
                AnalyzeFlatWall(openings);
                return;
            }

            // For a curved wall, the sample points are moved into view space and the heights run
            // from whichever end matches startPoint.
            Doc.World2ViewMatrix.Transform(pts);
            bool movingFromStart = pts[0].IsEqual(startPoint, 1e-9);
            double[] heights = vdArcExt.GetArcHeights(pts.Count, movingFromStart ? WallStart.Height : WallEnd.Height, movingFromStart ? WallEnd.Height : WallStart.Height); 
            for (int i = 0; i < pts.Count - 1; i++)
            {
                // Every arc piece starts at base offset 0 and shows all its edges, and openings
                // are ignored.
                AddPolyface(pts[i], pts[i + 1], 0, 0, heights[i], heights[i + 1], new int[] { 1, 1, 1, 1 });
            }
           
        }
    }
}
