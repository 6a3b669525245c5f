/*
 * Loads a legend-table specification from Resources/Msrmnts2dTableSpecs.xml into typed settings.
 * The constructor picks the first Spec element whose Id or Code attribute matches the id. It
 * copies each attribute onto the Msrmnts2dTableParams property of the same name through PropText.
 * It builds one column the same way from each Column element and sorts the columns by Order. A
 * missing file or an unmatched id leaves the default params and no columns.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ILStandardLIB;

namespace bririzoLib
{
   public enum Msrmnts2dTableColumns { Block, MsrmntLabel, Desc, Qty, Unit }

   public class Msrmnts2dTableColumn
   {
      public string Clmn { get; set; }                   // a Msrmnts2dTableColumns name
      public string FieldName { get; set; }
      public string AuxFieldName { get; set; }
      public string Type { get; set; }
      public int MaxLength { get; set; }
      public int Order { get; set; }
      public bool Visible { get; set; } = true;
      public double Width { get; set; } = 2;             // cm
      public bool IsFloat { get; set; }
      public int DecimalsNo { get; set; } = 2;
      public int HorAlignment { get; set; }             // HorizontalAlignmentConstants
   }

   public class Msrmnts2dTableParams
   {
      public int ReportType { get; set; }               // MsvBuildMode
      public string Code { get; set; } = "";
      public int ShowZeroQuantities { get; set; }
      public string SortingField { get; set; } = "";     // a Msrmnts2dTableColumns name
      public int SortDescending { get; set; }
      public string TextStyle { get; set; } = "Arial";   // font
      public int IsBold { get; set; }
      public int IsItalic { get; set; }
      public int IsUnderline { get; set; }
      public int IsStrikeOut { get; set; }
      public Color TextColor { get; set; } = Color.Black;
      public Color FrameColor { get; set; } = Color.Black;
      public Color BackgroundColor { get; set; } = Color.White;
      public int BackgroundVisible { get; set; }
      public double TextHeight { get; set; } = 0.25;     // cm
      public double RowHeight { get; set; } = 0.5;       // cm
   }

   // A legend-table specification of Resources/Msrmnts2dTableSpecs.xml: a Spec element (Id, the Params as attributes)
   // with one Column element per column. An empty id means the first one.
   public class Msrmnts2dTableSpec
   {
      public string Id { get; private set; }
      /// <summary>
      /// False when the file is missing or no Spec matches; Id then stays null.
      /// </summary>
      public bool TableSpecExists { get; private set; }
      public Msrmnts2dTableParams Params { get; } = new Msrmnts2dTableParams();
      public List<Msrmnts2dTableColumn> ColumnsSorted { get; private set; } = new List<Msrmnts2dTableColumn>();

      public Msrmnts2dTableSpec(string id)
      {
         string fn = Path.Combine(ilStandardLIB.ExecutingAssemblyFolder, "Resources", "Msrmnts2dTableSpecs.xml");
         // A Spec matches on either its Id or its Code attribute, so a code can be passed as id;
         // File.Exists keeps a missing file from being loaded.
         XElement spec = !File.Exists(fn) ? null : XDocument.Load(fn).Root.Elements("Spec")
            .FirstOrDefault(e => string.IsNullOrEmpty(id) || (string)e.Attribute("Id") == id || (string)e.Attribute("Code") == id);
         TableSpecExists = spec != null;
         if (spec == null) return;
         Id = (string)spec.Attribute("Id");
         // PropText.Set skips attributes that name no writable Params property, such as Id; a
         // value that cannot be converted to the property's type throws.
         foreach (XAttribute a in spec.Attributes()) PropText.Set(Params, a.Name.LocalName, a.Value);
         foreach (XElement c in spec.Elements("Column"))
         {
            Msrmnts2dTableColumn col = new Msrmnts2dTableColumn();
            foreach (XAttribute a in c.Attributes()) PropText.Set(col, a.Name.LocalName, a.Value);
            ColumnsSorted.Add(col);
         }
         // OrderBy is stable, so columns with equal Order keep their document order.
         ColumnsSorted = ColumnsSorted.OrderBy(c => c.Order).ToList();
      }
   }
}
