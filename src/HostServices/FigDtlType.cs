namespace HostServices
{
   /// <summary>Kinds of measurement labels (stored as int in the label's FigType XProp).</summary>
   public enum FigDtlType { nothing = 0, count = 1, length = 2, area = 3, totals = 4 }
}
