using System;

namespace HostServices
{
   /// <summary>The tables of a project, one member per table; a loaded table is named DataItem.X.ToString().</summary>
   public enum DataItem
   {
      Measurements,
      MeasurementWPs,
      MeasurementInstances,
      MeasurementInstancesWPs,
      MeasurementFigureAnalysis,
      /// <summary>Derived: WBS items with their measurements below them (Qnt = sum of the measurement WPs' Value).</summary>
      WBSMeasurementsTree,
      /// <summary>Derived: the measurement rows of WBSMeasurementsTree for one measurement (its id in the load params).</summary>
      MeasurementWBSItems,
      /// <summary>The sheet tree: folders and drawings, each drawing with its text.</summary>
      Drawings,
      WBS,
      Categories,
      ProjectData,
      /// <summary>Named settings of the project (PrmName, PrmValue).</summary>
      Params
   }

   /// <summary>What the caller means to do with loaded data; the file store keeps no locks, so every mode loads the same copy.</summary>
   public enum ObjectUseMode
   {
      Normal,
      View,
      Update
   }

   /// <summary>Load parameters common to a table: only these columns (comma separated) and/or no rows.</summary>
   public class LoadParams
   {
      public string FieldsToLoad { get; set; }
      public bool LoadEmpty { get; set; }
   }

   public class MsrmntsLoadParams : LoadParams
   {
   }

   public class DrawingsLoadParams : LoadParams
   {
      /// <summary>Drawings only, without the folder rows of the sheet tree.</summary>
      public bool SkipTreeEx { get; set; }
   }

   public class WBSLoadParams
   {
      /// <summary>Only this WBS item (all items when empty).</summary>
      public Guid WPId { get; set; }
   }

   /// <summary>Node types of the sheet/measurement tree.</summary>
   public enum PageTreeNodeType
   {
      PageFolder = 1,
      PageDrawing = 2,
      MsrmntRecord = 3,
      RebarsDrawing = 4
   }

   public enum DrawingTreeNodeType
   {
      Page,
      Rebars
   }

   /// <summary>The ObjType strings the sheet tree stores: "PageFolder" for folders, "Page"/"Rebars" for drawings.</summary>
   public static class CommonInfo
   {
      public static string GetObjectTypeDesc(PageTreeNodeType nodeType)
      {
         return nodeType.ToString();
      }

      public static string GetDrawingTreeNodeTypeStr(DrawingTreeNodeType nodeType)
      {
         return nodeType.ToString();
      }
   }

   public enum MeasurementOpMode
   {
      Normal,
      MasterDuplicateCreate
   }
}
