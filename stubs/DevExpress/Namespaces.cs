// Stand-in for the DevExpress WinForms controls: namespaces the code imports without using anything from them.
namespace DevExpress.XtraBars.Docking
{
   /// <summary>
   /// This namespace is empty here, while DevExpress defines many types in it.
   /// </summary>
   internal static class Marker { }
}

namespace DevExpress.XtraTreeList.StyleFormatConditions
{
   internal static class Marker { }
}

namespace DevExpress.LookAndFeel
{
   internal static class Marker { }
}
