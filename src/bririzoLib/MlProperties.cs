using System.IO;
using System.Xml.Linq;
using System.Drawing;
using ILStandardLIB;

namespace bririzoLib
{
   // The settings of the labels on measured figures, read from Resources/MlProperties.xml (one attribute per setting).
   public class MlProperties
   {
      public string AreaLabel { get; set; } = "AreaLabel";         // label blocks: Images/Labels/<name>.dwg
      public string LengthLabel { get; set; } = "LengthLabel";
      public string CountLabel { get; set; } = "CountLabel";
      public int LabelNoStart { get; set; } = 1;
      public bool UseMsrmntLabel { get; set; } = true;             // label numbers after the measurement's label, else after LabelNoPrefix
      public string LabelNoPrefix { get; set; } = "F";
      public bool ShowAreaDimensions { get; set; }                 // side lengths on area figures too
      public bool LabelsForExtraResults { get; set; }              // labels on the left/right lines of a measurement drawn with a width
      /// <summary>
      /// Stored as the int of alsaNex.QuantityDisplayMode, so a value in the file is a number.
      /// </summary>
      public int QuantitiesDisplayMode { get; set; } = (int)alsaNex.QuantityDisplayMode.qdmQuantity;
      public bool HideSideCntr { get; set; }
      public double LabelSize { get; set; } = 1;
      public Color LabelColor { get; set; } = Color.Blue;

      public static MlProperties Load()
      {
         MlProperties p = new MlProperties();
         string fn = Path.Combine(ilStandardLIB.ExecutingAssemblyFolder, "Resources", "MlProperties.xml");
         // A missing file leaves every default. Otherwise each attribute of the root element is
         // handed to PropText.Set under its local name, so an attribute name must match a property
         // name here.
         if (File.Exists(fn))
            foreach (XAttribute a in XDocument.Load(fn).Root.Attributes())
               PropText.Set(p, a.Name.LocalName, a.Value);
         return p;
      }
   }
}
