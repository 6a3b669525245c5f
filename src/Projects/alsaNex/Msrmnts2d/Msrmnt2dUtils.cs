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
            bool lengthJob = (jobType == 5) || (jobType == 6) || (jobType == 7) || (jobType == 10);
            bool areaJob = (jobType == 3) || (jobType == 4) || (jobType == 9) || (jobType == 12);
            bool jobDependentType = (msrmntType == 3) || (msrmntType == 4);
            if (msrmntType == 1 || (jobDependentType && lengthJob))
            {
                calcType = 1;
            }
            else
            {
                if (msrmntType == 2 || (jobDependentType && areaJob))
                {
                    calcType = 2;
                }
                else
                {
                    calcType = 3;
                }
            }
            return calcType;
        }
        public static string FigDataParam(this vdPrimary pm, string paramName)
        {
            return ilLIB.ReadToken(paramName, pm.GetXPropStr("FigData").Trim(), ";").Trim();
        }
        public static bool IsMeasurementFigure(this vdFigure fig)
        {
            if (fig == null)
                return false;
            return fig.GetXPropStr("FigMINo") != "";
        }
        public static bool CalcFig(this vdFigure fig, int MINo)
        {
            if (fig.Deleted || (fig is vdPolyline) && (fig as vdPolyline).BoundingBox.IsEmpty)
                return false;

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
            proj.Services.LoadData(proj.OperationId, ds, new[] { DataItem.MeasurementWPs }, null, null, ObjectUseMode.Normal, wpFilter);
            return MsrmntBase.LoadMeasurement(proj.OperationId, proj, Guid.Empty, MsrmntClassType.Msrmnt2d, null, null, ds);
        }
    }
}
