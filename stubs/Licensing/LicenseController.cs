// Stand-in for the licence check: no feature is licensed here, so every check refuses.
namespace Licensing
{
   public static class LicenseController
   {
      public const string dwg = "dwg";

      public static bool FeatureSupported(string feature)
      {
         return false;
      }
   }
}
