using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace ILVSLib.TextStyles
{
   // A font with its styles, turned into a drawing text style.
   public class TextStyle
   {
      public string FontName { get; set; } = "Arial";
      public bool IsBold { get; set; }
      public bool IsItalic { get; set; }
      public bool IsUnderline { get; set; }
      public bool IsStrikeOut { get; set; }

      // The name of the document's text style for this font (baseName with the font and its styles; created when missing).
      public string GetVdTextStyle(vdDocument doc, string baseName)
      {
         // For example, baseName "Lbl" with Arial bold and italic gives "Lbl_Arial_B_I". A style
         // of that name that already exists is reused unchanged.
         string name = string.Format("{0}_{1}{2}{3}{4}{5}", baseName, FontName, IsBold ? "_B" : "", IsItalic ? "_I" : "",
            IsUnderline ? "_U" : "", IsStrikeOut ? "_S" : "");
         if (doc.TextStyles.FindName(name) == null)
         {
            vdTextstyle ts = doc.TextStyles.Add(name);
            ts.FontFile = FontName;
            ts.Extra.Bold = IsBold;
            ts.IsItalic = IsItalic;
            ts.IsUnderLine = IsUnderline;
            ts.IsStrikeOut = IsStrikeOut;
         }
         return name;
      }
   }
}
