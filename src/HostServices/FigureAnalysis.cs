using System;
using System.Collections.Generic;
using System.Drawing;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;

namespace HostServices
{
   // One calculation of a measured figure: its length (FigIsLen) or one part of its area (FigType = the part's label).
   public class FigureCalculation
   {
      public bool FigIsLen { get; set; }
      public string FigType { get; set; }
      public string Expression { get; set; }
      public double Value { get; set; }

      public FigureCalculation(bool figIsLen, string figType, string expression, double value)
      {
         FigIsLen = figIsLen;
         FigType = figType;
         Expression = expression;
         Value = value;
      }
   }

   // The length and area calculations of one measured figure, with its picture when asked for.
   public class FigureAnalysis
   {
      public ulong Handle { get; set; }
      public Image Image { get; set; }
      public List<FigureCalculation> Calcs { get; } = new List<FigureCalculation>();

      public FigureAnalysis(vdFigure fig)
      {
         Handle = fig.HandleId;
      }
   }

   // A figure of a measurement instance with its analysis.
   public class MeasurementFigure
   {
      public Guid MsrmntId { get; set; }
      public int InstanceNo { get; set; }
      public ulong Handle { get; set; }
      public int DecimalsNo { get; set; }
      public bool IsNegative { get; set; }
      public FigureAnalysis FigAnalysis { get; set; }
   }

   public enum MeasurementsAnalysisRowType { WBSNode, MsrmntNode, InstanceNode }

   // A row of the analysis of a work item: the item, a measurement or an instance of it (RowType).
   public class MeasurementsAnalysisRow
   {
      public Guid Id { get; set; }
      public Guid ParentId { get; set; }
      public MeasurementsAnalysisRowType RowType { get; set; }
      public string Description { get; set; }
      public string Unit { get; set; }
      public Guid DrngGID { get; set; }
      public short MsrmntAnalysisInTriangles { get; set; }
      public int MsrmntType { get; set; }
      public int MsrmntInstancesNo { get; set; }
      public int InstanceType { get; set; }
      public int InstanceNo { get; set; }
      public int InstanceSign { get; set; }
      public string InstanceParams { get; set; }
      public string InstanceData { get; set; }
      public int WIType { get; set; }
      public double Value { get; set; }
      public double R { get; set; }
      public double C { get; set; }
      public double L { get; set; }
      public double A { get; set; }
      public string Expression { get; set; }
      public string Formula { get; set; }
      public string FormulaNoSymbols { get; set; }
      public double WPValue { get; set; }
   }

   // A measurement object as the host sees it.
   public interface IMeasurement
   {
   }

   // The analysis of the measurements of a work item.
   public interface IMeasurementsAnalysis
   {
      List<MeasurementsAnalysisRow> WBSList { get; }
      List<MeasurementsAnalysisRow> MeasurementsList { get; }
      List<MeasurementsAnalysisRow> InstancesList { get; }
      List<MeasurementFigure> FiguresList { get; }
   }

   #region Analysis of the work items (V2)

   public enum Msrmnts2dAnalysisNodeTypeV2 { WPT, MSRMNTT, ME, MFI }  // work item, measurement, instance, measured figure item

   public enum FigItemAnalysisType { Lineal, Area, Block }

   public interface IMsrmnts2dAnalysisNodeV2
   {
      Guid Id { get; set; }
      Msrmnts2dAnalysisNodeTypeV2 NodeType { get; set; }
      double WbsQnt { get; set; }
      bool ChildrenSumDiffers { get; set; }
   }

   public interface IMsrmnt2dFigAnalysisV2
   {
      FigItemAnalysisType FigItemAnlssType { get; set; }
      vdInsert Label { get; set; }
      double ValueL { get; }
      double ValueA { get; }
      double ValueR { get; }
   }

   public interface IMsrmnts2dAnalysisV2
   {
      List<IMsrmnts2dAnalysisNodeV2> AnalysisTree { get; }
      void AnalyseWBSItems(bool checkSums);
   }

   #endregion
}
