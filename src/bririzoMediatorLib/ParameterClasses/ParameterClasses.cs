using System;
using bririzoLib;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoMediatorLib.ParameterClasses
{
   /// <summary>GetMeasurementAnalysis: the measurement analysed against one WBS item.</summary>
   public class MsrmntAnalysisParams
   {
      public HostServices.IMeasurement Msrmnt { get; set; }
      public Guid WBSItemId { get; set; }
   }

   /// <summary>UpdateMsrmntDescr: the new description of a measurement in the tree.</summary>
   public class UpdateMsrmntPrms
   {
      public Guid MsrmntId { get; set; }
      public string Descr { get; set; }
   }

   /// <summary>DuplicateMsrmnts: the measurement of SourceLayer pasted onto NewLayer (without its figures when ClearMsrmntFigures).</summary>
   public class PasteMsrmntsPrms
   {
      public vdLayer SourceLayer { get; set; }
      public vdLayer NewLayer { get; set; }
      public bool ClearMsrmntFigures { get; set; }
      /// <summary>The list the paste is recorded in.</summary>
      public ActionsList ActionsList { get; set; }
      /// <summary>The controller of the sheet pasted onto.</summary>
      public IDocMsrmnts2dCtrl DocCtrl { get; set; }
   }

   /// <summary>CreateMeasurementObj: a new, empty measurement object of the project.</summary>
   public class MsrmntCreatePrms
   {
      public Guid OperationId { get; set; }
      public IProjectDomainExt Proj { get; set; }
      public bririzoMsrmntsBase.MsrmntBase.MsrmntCallbackFunc MsrmntCallBack { get; set; }
   }

   /// <summary>StoreMsrmntHyperlink: the hyperlink kept with a measurement.</summary>
   public class HyperlinkPrms
   {
      public Guid MsrmntId { get; set; }
      public string Hyperlink { get; set; }
   }

   /// <summary>ViewProject2D: the project whose 2-D module is opened.</summary>
   public class CreateProjectModulePrms
   {
      public IProjectDomainExt Proj { get; set; }
   }

   /// <summary>The modules a project module window is opened for.</summary>
   public enum lncModules
   {
      UIProject2D
   }
}
