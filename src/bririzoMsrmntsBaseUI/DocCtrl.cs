using System;
using bririzoLib;
using ILVSLib;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoMsrmntsBaseUI
{
   /// <summary>The controller of a sheet shown for measuring: its document, the operations done on it, the measurement edited.</summary>
   public class DocCtrl : IDocMsrmnts2dCtrl, IDrawingOperations
   {
      public DocCtrl(vdDocument doc, string sheetGID)
      {
         Doc = doc;
         SheetGID = sheetGID;
      }

      public vdDocument Doc { get; private set; }
      public string SheetGID { get; private set; }
      public ActionsList m_ActionsList { get; } = new ActionsList();
      public IDrawingOperations DrngOperations { get { return this; } }

      /// <summary>The measurement being edited, its instance and the list its editing steps are recorded in.</summary>
      public Guid EditedMsrmntId { get; private set; }
      public int EditedInstanceNo { get; private set; }
      public ActionsList EditActions { get; private set; }

      public void SetLayerVisibility(string msrmntId, bool visible)
      {
         vdLayer lr = Doc.GetLayerOnXProp("MSRMNTGID", msrmntId);
         if (lr == null)
            return;
         lr.Frozen = !visible;
         Doc.Redraw(true);
      }

      /// <summary>Makes the measurement's layer the sheet's active, shown layer; prms: "MeasurementGid=…;InstanceNo=…".</summary>
      public void EditMeasurement(string prms, ActionsList actions)
      {
         EditedMsrmntId = ilLIB.GetGuid(ilLIB.ReadToken("MeasurementGid", prms));
         EditedInstanceNo = ilLIB.s2i(ilLIB.ReadToken("InstanceNo", prms));
         EditActions = actions ?? m_ActionsList;
         vdLayer lr = Doc.GetLayerOnXProp("MSRMNTGID", EditedMsrmntId.ToString());
         if (lr == null)
            return;
         lr.Frozen = false;
         Doc.ActiveLayer = lr;
         Doc.Redraw(true);
      }
   }
}
