// Stand-in for TMS FlexCel (Excel files): formula, cell format and image property types.
namespace FlexCel.Core
{
   public class TFormula
   {
      public TFormula(string text)
      {
         Text = text;
      }

      public string Text { get; set; }
      public object Result { get; set; }

      // The calculated value as text, as the cell shows it.
      public override string ToString()
      {
         return System.Convert.ToString(Result, System.Globalization.CultureInfo.InvariantCulture);
      }
   }

   /// <summary>
   /// Keeps the number format only; FlexCel's also holds font, fill and borders.
   /// </summary>
   public class TFlxFormat
   {
      public string Format { get; set; }
   }

   // Same order as ClosedXML's XLPicturePlacement.
   public enum TFlxAnchorType
   {
      MoveAndResize,
      MoveAndDontResize,
      DontMoveAndDontResize
   }

   public class TClientAnchor
   {
      public TFlxAnchorType AnchorType { get; set; }
   }

   public class TImageProperties
   {
      public TClientAnchor Anchor { get; set; }
      public bool LockAspectRatio { get; set; }
      public string ShapeName { get; set; }
   }
}

namespace FlexCel.Render
{
   internal static class Marker { }
}

namespace FlexCel.Report
{
   internal static class Marker { }
}
