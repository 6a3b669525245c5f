using System;
using System.Data;
using bririzoLib;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace HostServices
{
   /// <summary>A measurement: its row, layer and the properties the project views show.</summary>
   public interface IMsrmntBase
   {
      DataTable TblMsrmnt { get; }
      /// <summary>The id the project store knows the measurement by.</summary>
      Guid MsrmntIdOriginal { get; }
      MeasurementOpMode OperationMode { get; }
      string MSRMNTDescr { get; set; }
      string MSRMNTLabel { get; set; }
      int MSRMNTColor { get; set; }
      int MSRMNTLineMode { get; }
      int MSRMNTLinePosition { get; }
      double MSRMNTLineWidth { get; }
      int MSRMNTLineColorTransparency { get; }
      IMsrmntBase Duplicate(IMsrmntDuplicateInfo msrmntDuplicateInfo);
   }

   /// <summary>A measurement taken on a 2D sheet.</summary>
   public interface IMsrmnt2d : IMsrmntBase
   {
   }

   /// <summary>Where and how a measurement is duplicated.</summary>
   public interface IMsrmntDuplicateInfo
   {
      /// <summary>The tree parent (sheet) of the copy.</summary>
      Guid ParentId { get; }
      /// <summary>Position under the parent; 0 = after the last one.</summary>
      int ObjPos { get; }
      /// <summary>The copy keeps the measurement id (a working copy, not a new measurement).</summary>
      bool KeepSameId { get; }
      /// <summary>The copy shares the source's layer.</summary>
      bool KeepSameLayer { get; }
      /// <summary>The copy gets a duplicate of the source's layer.</summary>
      bool AddLayer { get; }
      /// <summary>The layer the copy gets when it neither keeps nor duplicates the source's one.</summary>
      vdLayer NewLayer { get; }
   }

   /// <summary>The 2D project module as the measurement operations see it.</summary>
   public interface IProjectModuleMsrmnts2dUI
   {
      IDocMsrmnts2dCtrl CurDocCtrl { get; }
      vdDocument CurDoc { get; }
   }
}
