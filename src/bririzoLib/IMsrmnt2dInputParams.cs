namespace bririzoLib
{
   /// <summary>The input settings of a new measurement, the last ones kept for the next (Store/Load).</summary>
   public interface IMsrmnt2dInputParams
   {
      void Store();
      /// <summary>Takes the kept settings (the line width anew when the drawing unit is another); false when none were kept.</summary>
      bool Load(string drngUnit, int decimalsNo);
      IMsrmnt2dInputParams Clone();
   }
}
