// Stand-in for the DevExpress WinForms controls: appearance holders, tooltip controller and list helpers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace DevExpress.Utils
{
   public enum DefaultBoolean { Default, True, False }

   public enum HorzAlignment { Default, Near, Center, Far }

   public class AppearanceOptions
   {
      public bool UseFont { get; set; }
   }

   // Colours and font of a cell or tooltip; Color.Empty means "as the control draws it".
   public class AppearanceObject
   {
      public Color BackColor { get; set; }
      public Color ForeColor { get; set; }
      public Font Font { get; set; }
      public AppearanceOptions Options { get; } = new AppearanceOptions();
   }

   public class ToolTipController : Component
   {
      public AppearanceObject Appearance { get; } = new AppearanceObject();
   }
}

namespace DevExpress.Data.Extensions
{
   public static class EnumerableExtensions
   {
      // Index of the first item that matches, -1 when none does.
      public static int FindIndex<T>(this IEnumerable<T> source, Func<T, bool> match)
      {
         int i = 0;
         foreach (T item in source)
         {
            if (match(item))
               return i;
            i++;
         }
         return -1;
      }
   }
}
