using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using ILStandardLIB;

namespace ILVSLib
{
   // The program's settings, read once from Resources/Settings.xml (one element per group, one attribute per setting).
   public class ilAppSettings
   {
      public int MaxPolylineNodes = 100;
      public int CurveResolution = 64;
      public double CellMargin = 0.1;
      public double LineWidth = 0.02;
      public bool TrimVectorForBackground;
      public bool DevMode;

      static ilAppSettings m_AppSettings;
      public static ilAppSettings AppSettings => m_AppSettings ?? (m_AppSettings = Load<ilAppSettings>("AppSettings"));

      static XDocument m_Doc;

      // A settings group: the fields of T set from the attributes of the element named section.
      internal static T Load<T>(string section) where T : new()
      {
         if (m_Doc == null)
         {
            string fn = Path.Combine(ilStandardLIB.ExecutingAssemblyFolder, "Resources", "Settings.xml");
            m_Doc = File.Exists(fn) ? XDocument.Load(fn) : new XDocument(new XElement("Settings"));
         }
         T res = new T();
         XElement e = m_Doc.Root.Element(section);
         if (e != null)
            foreach (XAttribute a in e.Attributes())
               typeof(T).GetField(a.Name.LocalName)?.SetValue(res, Convert.ChangeType(a.Value, typeof(T).GetField(a.Name.LocalName).FieldType, CultureInfo.InvariantCulture));
         return res;
      }
   }

   public class ilAppSettingsGlobal
   {
      public int UseMFactor;

      static ilAppSettingsGlobal m_AppSettingsGlobal;
      public static ilAppSettingsGlobal AppSettingsGlobal => m_AppSettingsGlobal ?? (m_AppSettingsGlobal = ilAppSettings.Load<ilAppSettingsGlobal>("AppSettingsGlobal"));
   }

   // The features this edition of the program has.
   public class AppSpec
   {
      public bool EnableMeasurementFigureAnalysis;

      static AppSpec m_Flags;
      public static AppSpec Flags => m_Flags ?? (m_Flags = ilAppSettings.Load<AppSpec>("Flags"));
   }

   public static class MsgsConsts
   {
      public const string XLSFileFilter = "Excel files (*.xlsx)|*.xlsx";
   }

   // The main window as the library sees it.
   public interface IMainFrm
   {
      AppearanceDefault DefAppearance { get; }
   }

   // The program's default colours.
   public class AppearanceDefault
   {
      public Color BackColor { get; set; } = SystemColors.Control;
   }
}
