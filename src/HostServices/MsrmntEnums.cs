using System;

namespace HostServices
{
   /// <summary>Columns of a measurement instance row (the names are the column names).</summary>
   public enum MsrmntInstncFields
   {
      MIId, MIJobType, MISign, MIData, MIParams, MIDescr,
      MIValue, MIExpr, MIValueL, MILExpr, MIValueR, MIRExpr, MICount,
      MILength, MILengthExpr, MILengthL, MILengthLExpr, MILengthR, MILengthRExpr,
      MIArea, MIAreaExpr, MIAreaL, MIAreaLExpr, MIAreaR, MIAreaRExpr,
      /// <summary>No column (a value without an expression column).</summary>
      NA
   }

   /// <summary>Result columns of a measurement row (the names are the column names).</summary>
   public enum MsrmntFields
   {
      MSRMNTValue, MSRMNTExpr, MSRMNTValueL, MSRMNTValueR, MSRMNTCount,
      MSRMNTLength, MSRMNTLengthL, MSRMNTLengthR, MSRMNTArea, MSRMNTAreaL, MSRMNTAreaR,
      /// <summary>The drawing unit of the sheet the measurement was taken on.</summary>
      MDRDrgUnit,
      /// <summary>No column (a value without an expression column).</summary>
      NA
   }

   /// <summary>The kind of measurement object (Load/Add/GetMeasurement build one of this kind).</summary>
   public enum MsrmntClassType
   {
      Msrmnt2d = 1
   }

   /// <summary>The measurement type: the MSRMNTType number, also the dimension of its unit.</summary>
   public enum Msrmnt2dType
   {
      Composite = 0, Count = 1, Length = 2, Area = 3, Volume = 4
   }

   /// <summary>What a sheet document was opened for.</summary>
   public enum DrawingOperationMode
   {
      /// <summary>Loaded from the project store for batch work (document XProp OperationMode "File").</summary>
      File,
      /// <summary>Opened on behalf of another application.</summary>
      ExternalApplication,
      /// <summary>Opened in the sheet editor for measuring ("Measurement").</summary>
      Measurement
   }

   /// <summary>Job type of a measurement instance (MIJobType).</summary>
   public enum IncrementJobType
   {
      /// <summary>Quantity taken from the figures' length.</summary>
      ijtTask = 1
   }

   /// <summary>Sign of a measurement instance (MISign).</summary>
   public enum IncrementSign
   {
      isPlus = 1, isMinus = -1
   }

   /// <summary>A variable of a work package formula with its value.</summary>
   public class MsrmntFuncVar
   {
      public string Name { get; private set; }
      public double Value { get; private set; }
      /// <summary>The variable is a measured result (not a parameter to list among the ones used).</summary>
      public bool IsResult { get; private set; }
      public bool AlreadyAdded { get; set; }

      public MsrmntFuncVar(string name, double value, bool isResult)
      {
         Name = name;
         Value = value;
         IsResult = isResult;
      }
   }
}
