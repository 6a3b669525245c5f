using DevExpress.XtraTreeList;

namespace ILVSLib
{
   public static class ilUIUtils
   {
      // Binds the tree to the list (null unbinds it).
      public static void AssignDataSource(TreeList tl, object dataSource)
      {
         tl.DataSource = dataSource;
      }
   }
}
