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
   // measurement instance calculation results
   public class MsrmntInstncCalcRes
   {
      /// <summary>
      /// Each array has three slots. Expressions start as empty strings rather than null.
      /// </summary>
      public decimal[] InstncValue { get; set; }
      public string[] InstncExpr { get; set; }
      public bool InstncSameParam { get; set; }                                  // all instances have same jt,fs,cnt (size or count depending on the measurement type)
      public decimal InstncParamVal { get; set; }                                // total jt,fs or cnt 
      public int InstncJt { get; set; }                                          // total jt for type length
      public int InstncFs { get; set; }                                          // total fs for type length
      public int InstncCount { get; set; }                                       // total count for type count   

      /// <summary>
      /// InstncJt and InstncFs are left at 0.
      /// </summary>
      public MsrmntInstncCalcRes()
      {
         InstncExpr = new string[] { string.Empty, string.Empty, string.Empty };
         InstncValue = new decimal[3];
         InstncParamVal = 0;
         InstncSameParam = false;
         InstncCount = 0;
      }
   }
}
