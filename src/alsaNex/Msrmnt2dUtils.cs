/*
 * Static helpers for 2D measurements and the drawing figures tied to them. One maps a measurement
 * type and a job type to the type used for the calculation. Three read the FigData and FigMINo
 * extended properties that link a figure to a measurement. One loads a measurement object with the
 * project's instance and WP data.
 */
using bririzoLib;
using ILVSLib;
using System;
using System.Data;
using HostServices;
using bririzoMsrmntsBase;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;

namespace alsaNex
{
    public static class Msrmnt2dUtils
    {
        public static int MIPrimaryMeasurementType(int msrmntType, int jobType)
        {
            int calcType = 0;
            bool countJob = (jobType == (int)avMeasurementTypes.coByMarking) || (jobType == (int)avMeasurementTypes.coBySelectingObjectsVD) ||
                (jobType == (int)avMeasurementTypes.coByBlock) || (jobType == (int)avMeasurementTypes.coByLocatingObjectsInImage);
            bool lengthJob = (jobType == (int)avMeasurementTypes.vdsSelectPoints) || (jobType == (int)avMeasurementTypes.vdsSelectObjectsVD) ||
                (jobType == (int)avMeasurementTypes.vdsPolylineFromPointVD) || (jobType == (int)avMeasurementTypes.vdsPolylineFromRectangle);
            // Area and Volume follow the job: counting jobs make them Count and length jobs make
            // them Length. For example, Volume with vdsSelectPoints gives Length, and Volume with
            // coByBlock gives Count.
            bool jobDependentType = (msrmntType == (int)Msrmnt2dType.Area) || (msrmntType == (int)Msrmnt2dType.Volume);
            if (msrmntType == (int)Msrmnt2dType.Count || (jobDependentType && countJob))
            {
                calcType = (int)Msrmnt2dType.Count;
            }
            else
            {
                if (msrmntType == (int)Msrmnt2dType.Length || (jobDependentType && lengthJob))
                {
                    calcType = (int)Msrmnt2dType.Length;
                }
                else
                {
                    // Reached by Area, by Area or Volume with any other job, and by every type
                    // that is neither Count, Length, Area nor Volume.
                    calcType = (int)Msrmnt2dType.Area;
                }
            }
            return calcType;
        }
        public static string FigDataParam(this vdPrimary pm, string paramName)
        {
            // Passes the requested name, the trimmed FigData extended property and ";" as
            // separator to ilLIB.ReadToken, then trims what it returns.
            return ilLIB.ReadToken(paramName, pm.GetXPropStr("FigData").Trim(), ";").Trim();
        }
        public static bool IsMeasurementFigure(this vdFigure fig)
        {
            if (fig == null)
                return false;
            // A figure counts as a measurement figure when its FigMINo extended property is
            // non-empty.
            return fig.GetXPropStr("FigMINo") != "";
        }
        public static bool CalcFig(this vdFigure fig, int MINo)
        {
            // Deleted figures and polylines with an empty bounding box never match, whatever their
            // FigMINo holds.
            if (fig.Deleted || (fig is vdPolyline) && (fig as vdPolyline).BoundingBox.IsEmpty)
                return false;

            // FigMINo is parsed with ilLIB.s2i and compared with MINo.
            int MINo2 = ilLIB.s2i(fig.GetXPropStr("FigMINo"));
            return MINo2 == MINo;
        }

        /// <summary>
        /// A measurement object whose MsrmntDataset holds the project's instances, instance WPs, figure analysis and
        /// measurement WPs (those of wpFilter, all when null), in this order.
        /// </summary>
        public static MsrmntBase SelectMsrmntsXWBSWPs(IProjectDomainExt proj, string wpFilter)
        {
            DataSet ds = proj.Services.LoadData(proj.OperationId, null, new[] { DataItem.MeasurementInstances, DataItem.MeasurementInstancesWPs,
                DataItem.MeasurementFigureAnalysis }, null, null);
            // The dataset from the first call is passed back in, so both loads fill one DataSet,
            // which is then handed whole to LoadMeasurement with an empty measurement id.
            proj.Services.LoadData(proj.OperationId, ds, new[] { DataItem.MeasurementWPs }, null, null, ObjectUseMode.Normal, wpFilter);
            return MsrmntBase.LoadMeasurement(proj.OperationId, proj, Guid.Empty, MsrmntClassType.Msrmnt2d, null, null, ds);
        }
    }
}
