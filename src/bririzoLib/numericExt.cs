using System;
using ILVSLib;

namespace bririzoLib
{
   public static class numericExt
   {
      // Rounds half away from zero, as the formulas' ROUND does.
      public static double Rnd(this double d, int decimals)
      {
         return Math.Round(d, Math.Max(0, Math.Min(15, decimals)), MidpointRounding.AwayFromZero);
      }

      public static decimal Rnd(this decimal d, int decimals)
      {
         return Math.Round(d, Math.Max(0, Math.Min(28, decimals)), MidpointRounding.AwayFromZero);
      }

      public static bool IsEqual(this double a, double b)
      {
         return (a - b).IsZero();
      }

      // The slope angle in degrees of a slope token ("30" = 30°; "50%" = a rise of 50 per 100); 0 when empty.
      public static double GetSlope(this string slope)
      {
         slope = (slope ?? "").Trim();
         if (slope.EndsWith("%"))
            return Math.Atan(slope.TrimEnd('%').s2d() / 100) * 180 / Math.PI;
         return slope.s2d();
      }
   }
}
