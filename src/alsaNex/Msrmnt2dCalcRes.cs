/*
 * Holds a 2D measurement's calculation result as three parallel slots, each pairing a decimal
 * value in MsrmntValue with its expression text in MsrmntExpr at the same index.
 */
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Serialize;
using bririzoLib;
using ilLIB = ILVSLib.ilLIB;
using VectorDraw.Professional.vdCollections;
using HostServices;
using HostServices.Possl;
using VectorDraw.Professional.Constants;
using bririzoSystemLib;
using ILVSLib;
using bririzoMsrmntsBase;
using VectorDraw.Professional.ActionUtilities;
using bririzoMsrmntsBaseUI;
using VectorDraw.Professional.CmdObjects;
using bririzoDrawings;

namespace alsaNex
{
   public class Msrmnt2dCalcRes
   {
      public decimal[] MsrmntValue { get; set; }
      public string[] MsrmntExpr { get; set; } 

      public Msrmnt2dCalcRes()
      {
         // Both arrays start at length three, so a new result reads as empty expressions and zero
         // values until filled.
         MsrmntExpr = new string[] { string.Empty, string.Empty, string.Empty };
         MsrmntValue = new decimal[3];
      }
   }
}
