/*
 * Represents one 2D measurement as a node of the measurements tree, adding unit, count, length,
 * area, expression and coefficient to the base tree node. A node is filled either from a
 * measurement DataRow when the tree loads, or from a live measurement object through UpdateNode
 * when that measurement changes.
 */
using System;
using System.Data;
using HostServices;
using bririzoMsrmntsBase;
using ilLIB = ILVSLib.ilLIB;
using HostServices.Possl;
using bririzoLib;
using ILVSLib;

namespace alsaNex
{
   public class Msrmnt2dTreeNode : MsrmntTreeNode, IMsrmnt2dTreeNode
   {
      public string Unit { get; set; }
      public double Count { get; set; }
      public double Length { get; set; }
      public double Area { get; set; }
      public string Expression { get; set; }
      public double Coef { get; set; }

      public Msrmnt2dTreeNode()
         : base()
      { 
      }

      /// <summary>
      /// Field&lt;Guid&gt; and Field&lt;int&gt; throw on a DBNull value, so those columns must be
      /// filled in every row passed here.
      /// </summary>
      public Msrmnt2dTreeNode(DataRow msrmnt)
      {
         Id = msrmnt.Field<Guid>("ObjGID");
         ParentId = msrmnt.Field<Guid>("ObjParentGID");
         SheetId = msrmnt.Field<Guid>("MSRMNTDRNGGID");
         OwnerId = msrmnt.Field<Guid>("MSRMNTOwnerGID");
         Code = "";
         Descr = msrmnt.Field<string>("MSRMNTDescr");
         Pos = msrmnt.Field<int>("ObjPos");
         // Every node built from a row is a measurement record that starts with Visible 0 and an
         // empty Code.
         NodeType = (int)PageTreeNodeType.MsrmntRecord;
         Clr = msrmnt.Field<int>("MSRMNTColor");
         LineMode = ilLIB.o2i(msrmnt["MSRMNTLineMode"]);
         LinePosition = ilLIB.o2i(msrmnt["MSRMNTLinePosition"]);
         LineWidth =  ilLIB.o2d(msrmnt["MSRMNTLineWidth"]);
         LineColorTransparency =  ilLIB.o2i(msrmnt["MSRMNTLineColorTransparency"]);         
         Visible = 0;
         // The type is read through its string form, so an empty or non-numeric value makes
         // Convert.ToInt32 throw a FormatException.
         MsrmntType = Convert.ToInt32(msrmnt["MSRMNTType"].ToString());
         Unit = msrmnt.Field<string>("MSRMNTUnit");
         CategId = msrmnt.Field<Guid>("MSRMNTMCGID");
         CustomMsrmntId = msrmnt.Field<Guid>("MSRMNTCustomMeasurementGID");
         Value = ilLIB.o2d(msrmnt.Field<object>("MSRMNTValue"));
         Count = ilLIB.o2d(msrmnt.Field<object>("MSRMNTCount"));
         Length = ilLIB.o2d(msrmnt.Field<object>("MSRMNTLength"));
         Area = ilLIB.o2d(msrmnt.Field<object>("MSRMNTArea"));
         Expression = msrmnt.Field<string>("MSRMNTExpr");
         Comments = msrmnt.Field<string>("MSRMNTComments");
         Coef = ilLIB.o2d(msrmnt.Field<object>("MSRMNTCoef"));
         Label = msrmnt.Field<string>("MSRMNTLabel");  
      }

      public override void UpdateNode(IMsrmntBase msrmnt, DataRow drMsrmnt)
      {
         // The base fills the common fields first; the 2D fields then come from the Msrmnt2d view
         // of msrmnt, so msrmnt must be a Msrmnt2d.
         base.UpdateNode(msrmnt, drMsrmnt);
         Msrmnt2d measurement = msrmnt as Msrmnt2d;
         Unit = measurement.MSRMNTUnit;
         Count = measurement.MSRMNTCount;
         Length = measurement.MSRMNTLength;
         Area = measurement.MSRMNTArea;
         Expression = measurement.MSRMNTExpr;
         Coef = measurement.MSRMNTCoef;
         // The custom measurement id is held as a string on the measurement and must parse as a
         // Guid.
         CustomMsrmntId = new Guid(measurement.MSRMNTCustomMeasurementGID);
         LineMode = msrmnt.MSRMNTLineMode;
         LinePosition = msrmnt.MSRMNTLinePosition;
         LineWidth = msrmnt.MSRMNTLineWidth;
         LineColorTransparency = msrmnt.MSRMNTLineColorTransparency;
      }
      #region Interface members

      /// <summary>
      /// Explicit implementation, so IMsrmnt2dTreeNode.Label reads and writes the base node's
      /// Label.
      /// </summary>
      string IMsrmnt2dTreeNode.Label
      {
         get
         {
            return base.Label;
         }
         set
         {
            base.Label = value;
         }
      }

      #endregion
   }
}
