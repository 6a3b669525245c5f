/*
 * Recalculates 2D measurements as a specialization of MsrmntsCalculation. CalcSheet recalculates
 * the measurement behind each qualifying layer of one drawing document and then writes the
 * document back to the database. DoNonDrawingCalc reloads and saves every 2D measurement whose
 * MSRMNTType is 0.
 */
using bririzoLib;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using HostServices.Possl;
using System;
using System.Collections.Generic;
using System.Data;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using System.Windows.Forms;
using bririzoDrawings;

namespace alsaNex
{
    public class Msrmnts2dCalculation : MsrmntsCalculation
    {
        public Msrmnts2dCalculation(Guid operationId, IProjectDomainExt proj, CalcMsrmntsPrms prms) : base (operationId, proj, prms) 
        {
        }

        # region Overrides

        protected override int CalcSheet(Guid sheetId, vdDocument doc)
        {
            // A document that cannot calculate measurements is left untouched and reports 0
            // measurements.
            if (!doc.CanCalculateMeasurements())
                return 0;
            int retVal = 0;
            try
            {
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // select all layers
                List<vdLayer> layers = new List<vdLayer>();
                foreach (vdLayer lr in doc.Layers)
                    layers.Add(lr);
                foreach (vdLayer lr in layers)
                {
                    // Only live measurement layers that belong to the 2D or rebars owner are
                    // calculated, and each such layer adds one to the result.
                    if (lr.Deleted || !lr.IsMeasurementLayer() || !m_Proj.ProjectDrawingsManagement.BelongsToOwner2dOrRebars(lr))
                        continue;
                    Msrmnt2d measurement = MsrmntBase.GetMeasurement(m_Proj, lr, m_OperationId) as Msrmnt2d;
                    measurement.Calculate(false, false, true, true);
                    retVal++;
                }

                // Written back once after all layers and inside the try, so finally resets the
                // cursor even when saving fails.
                m_Proj.ProjectDrawingsManagement.DocToDB(sheetId, doc);                
            }             
            finally
            {
                Cursor.Current = System.Windows.Forms.Cursors.Default;
            }

            return retVal;
        }

        protected override int DoNonDrawingCalc()
        {
            DataRow[] rows = Msrmnts2dIntfc.Msrmnts2d(m_Proj).Select("MSRMNTType = 0");
            foreach (DataRow row in rows)
            {
                // Each selected row is loaded fresh by its MSRMNTGID and saved with
                // NotifyAfterSave; the number of selected rows is returned.
                Msrmnt2d measurement = MsrmntBase.LoadMeasurement(m_OperationId, m_Proj, new Guid(row["MSRMNTGID"].ToString()), 
                  HostServices.MsrmntClassType.Msrmnt2d, null, null, null) as Msrmnt2d;
                measurement.Save(new MsrmntSaveParams() { NotifyAfterSave = true });
            }

            return rows.Length;
        }

        #endregion

    }
}
