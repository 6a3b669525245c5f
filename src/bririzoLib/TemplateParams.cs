using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HostServices;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoLib
{
   // Settings written as "Name=Value" (numbers invariant, colours by name or #RRGGBB) onto the public properties of an object.
   internal static class PropText
   {
      internal static void Set(object o, string name, string value)
      {
         PropertyInfo p = o.GetType().GetProperty(name.Trim());
         if (p == null || !p.CanWrite || value == null) return;
         Type t = p.PropertyType;
         p.SetValue(o, t == typeof(Color) ? ColorTranslator.FromHtml(value)
            : t == typeof(bool) ? value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            : t.IsEnum ? Enum.Parse(t, value, true)
            : Convert.ChangeType(value, t, CultureInfo.InvariantCulture));
      }
      internal static void SetAll(object o, string lines)
      {
         foreach (string l in (lines ?? "").Split('\n'))
            if (l.IndexOf('=') > 0)
               Set(o, l.Substring(0, l.IndexOf('=')), l.Substring(l.IndexOf('=') + 1).TrimEnd('\r'));
      }
      internal static string GetAll(object o)
      {
         return string.Join("\n", o.GetType().GetProperties().Where(p => p.CanWrite).Select(p => p.Name + "=" +
            (p.PropertyType == typeof(Color) ? ColorTranslator.ToHtml((Color)p.GetValue(o)) : Convert.ToString(p.GetValue(o), CultureInfo.InvariantCulture))));
      }
   }

   // The colours of the report pages: Black outlines, Custom1 measured figures, Custom2 figures on the plan,
   // Custom3/Custom4 lines/texts of the analyses, Custom5 the plan, Custom6 fills on the plan.
   public enum TemplateColors { Black, Custom1, Custom2, Custom3, Custom4, Custom5, Custom6 }

   // The settings of the measurement report pages, kept in the project (Params row "TemplateParams").
   // Figures remember their colour and text height through the XProps ColorId and TextHeightId, so that SetColor and
   // SetTextHeight apply changed settings again.
   public class TemplateParams
   {
      public const string ColorIdPropName = "ColorId";
      public const string FillColorIdPropName = "FillColorId";
      public const string TextHeightIdPropName = "TextHeightId";
      const string ParamsName = "TemplateParams";

      public bool ShowCount { get; set; } = true;
      public bool ShowLength { get; set; } = true;
      public bool ShowArea { get; set; } = true;
      public bool ShowVolume { get; set; } = true;
      public int XLSImageHeight { get; set; } = 400;                        // pixels
      public double TextHeight { get; set; } = 0.25;                        // cm on the page
      public double duTextHeight { get; set; } = 0.25;                      // tables of the pages
      public double ScaleLineWidth { get; set; } = 5;                       // cm, the scale bar
      public string MeasuremntsTableColumnWidths { get; set; } = "3;12;3";   // cm
      public string WPsTableColumnWidths { get; set; } = "15;3";             // cm
      public Color Black { get; set; } = Color.Black;
      public Color Custom1 { get; set; } = Color.Blue;
      public Color Custom2 { get; set; } = Color.Red;
      public Color Custom3 { get; set; } = Color.DimGray;
      public Color Custom4 { get; set; } = Color.DarkBlue;
      public Color Custom5 { get; set; } = Color.LightGray;
      public Color Custom6 { get; set; } = Color.WhiteSmoke;

      public Color GetColor(TemplateColors c) { return (Color)GetType().GetProperty(c.ToString()).GetValue(this); }

      static DataTable Load(Services services)
      {
         return services.LoadData(Guid.Empty, null, new[] { DataItem.Params }, new[] { ParamsName }, null).Tables[DataItem.Params.ToString()];
      }

      public static TemplateParams GetParams(Services services)
      {
         TemplateParams p = new TemplateParams();
         DataTable t = Load(services);
         if (t.Rows.Count > 0)
            PropText.SetAll(p, t.Rows[0]["PrmValue"].ToString());
         return p;
      }

      public void SaveParams(Services services)
      {
         DataTable t = Load(services);
         DataRow r = t.Rows.Count > 0 ? t.Rows[0] : t.Rows.Add(ParamsName);
         r["PrmValue"] = PropText.GetAll(this);
         services.SaveData(Guid.Empty, t.DataSet, null);
      }

      // Gives the layer or figure the colour (and the fill colour of a filled figure) and remembers them.
      public void DefineColor(vdPrimary obj, TemplateColors color, TemplateColors? fillColor = null)
      {
         obj.SetXProp(ColorIdPropName, (int)color);
         if (fillColor.HasValue)
            obj.SetXProp(FillColorIdPropName, (int)fillColor.Value);
         SetColor(obj);
      }

      public void SetColor(vdPrimary obj)
      {
         string id = obj.GetXPropStr(ColorIdPropName), fill = obj.GetXPropStr(FillColorIdPropName);
         if (id != "")
         {
            vdColor c = new vdColor(GetColor((TemplateColors)int.Parse(id)));
            if (obj is vdLayer) (obj as vdLayer).PenColor = c;
            else if (obj is vdFigure) (obj as vdFigure).PenColor = c;
         }
         IvdHatchFigure h = obj as IvdHatchFigure;
         if (fill != "" && h != null && h.HatchProperties != null)
            h.HatchProperties.FillColor = new vdColor(GetColor((TemplateColors)int.Parse(fill)));
      }

      // Text height of a figure placed on the page at scale (page / drawing): TextHeight there; remembered.
      public void DefineTextHeight(vdFigure fig, double scale)
      {
         if (scale == 0) scale = 1;
         fig.SetXProp(TextHeightIdPropName, scale);
         if (fig is vdText) (fig as vdText).Height = TextHeight / scale;
         else if (fig is vdALCObject) { (fig as vdALCObject).TextHeight = TextHeight; (fig as vdALCObject).HeightScale = scale; }
      }

      public void SetTextHeight(vdFigure fig)
      {
         string s = fig.GetXPropStr(TextHeightIdPropName);
         if (s != "")
            DefineTextHeight(fig, double.Parse(s, CultureInfo.InvariantCulture));
      }
   }
}
