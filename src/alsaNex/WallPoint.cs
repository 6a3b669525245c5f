/*
 * Holds the per-point data CreateWall uses to cut panels. Each WallPoint is a ground position with
 * wall height, sill offset and opening height. WallOpening pairs the two sides of one opening,
 * ordered by Wall.ComparePoints.
 */
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using bririzoLib;
using ILVSLib;

namespace alsaNex
{
    public class WallPoint
    {
        public WallPoint(gPoint groundPoint, double height, double baseOffset, double openingHeight, bool openingLeftSide)
        {
            GroundPoint = groundPoint;
            Height = height;
            BaseOffset = baseOffset;
            OpeningHeight = openingHeight;
            OpeningLeftSide = openingLeftSide;
        }
        public gPoint GroundPoint { get; set; }
        public double Height { get; set; }
        public double BaseOffset { get; set; }
        public double OpeningHeight { get; set; }
        /// <summary>
        /// Wall ends are built with an OpeningHeight of 0, so for them this is false.
        /// </summary>
        public bool HasOpening { get { return OpeningHeight > 0; } }
        public bool OpeningLeftSide { get; set; } 
    }

    public class WallOpening
    {
        /// <summary>
        /// Returns null when both sides fall on the same point within ComparePoints tolerance.
        /// </summary>
        public static WallOpening AddOpening(WallPoint pt1, WallPoint pt2)
        {
            if (Wall.ComparePoints(pt1.GroundPoint, pt2.GroundPoint) == 0)
                return null;
            return new WallOpening(pt1, pt2);
        }

       
        /// <summary>
        /// The lower point in ComparePoints order becomes LeftPoint, whatever order the arguments
        /// come in.
        /// </summary>
        public WallOpening(WallPoint pt1, WallPoint pt2)
        {
            if (Wall.ComparePoints(pt1.GroundPoint, pt2.GroundPoint) < 0)
            {
                LeftPoint = pt1;
                RightPoint = pt2;
            }
            else
            {
                LeftPoint = pt2;
                RightPoint = pt1;
            }
        }

        public WallPoint LeftPoint { get; set; }
        public WallPoint RightPoint { get; set; }
    }
    
}
