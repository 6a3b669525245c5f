using System;
using System.Data;
using System.Linq;
using ILVSLib;

namespace ILStandardLIB
{
   // Units over the unit aliases table (Alias, Unit, UnitType: 2 length, 3 area, 4 volume — the measurement type —,
   // Coef: metres in one length unit of Unit). Coefficients are linear: a quantity of type t converts by coef^(t-1).
   public static class UnitsLIB
   {
      static DataRow Alias(DataTable aliases, string unit)
      {
         unit = (unit ?? "").Trim();
         var rows = aliases.Rows.Cast<DataRow>();
         return rows.FirstOrDefault(r => (string)r["Alias"] == unit)
            ?? rows.FirstOrDefault(r => string.Equals((string)r["Alias"], unit, StringComparison.OrdinalIgnoreCase));
      }

      // 2, 3 or 4; 0 for an unknown unit.
      public static int UnitType(DataTable aliases, string unit)
      {
         DataRow r = Alias(aliases, unit);
         return r == null ? 0 : ilLIB.ToInt(r["UnitType"]);
      }

      // How many length units of "to" make one of "from" (m2 -> cm2 = 100); 1 when either is unknown.
      public static double UnitToUnitCoef(DataTable aliases, string from, string to)
      {
         DataRow f = Alias(aliases, from), t = Alias(aliases, to);
         return (f == null) || (t == null) ? 1 : ilLIB.o2d(f["Coef"]) / ilLIB.o2d(t["Coef"]);
      }

      // The unit of the same length unit with the given type (m2, 2 -> m); the unit itself when there is none.
      public static string UnitOfType(DataTable aliases, string unit, int type)
      {
         DataRow u = Alias(aliases, unit);
         DataRow r = u == null ? null : aliases.Rows.Cast<DataRow>().FirstOrDefault(x => ((string)x["Alias"] == (string)x["Unit"])
            && (ilLIB.ToInt(x["UnitType"]) == type) && ilLIB.IsZero(ilLIB.o2d(x["Coef"]) / ilLIB.o2d(u["Coef"]) - 1));
         return r == null ? unit : (string)r["Unit"];
      }

      // The unit of a new measurement of msrmntType on a drawing in drngUnit: the display unit of the drawing unit
      // (or of the unit system unitType: 0 metric, 1 imperial) with the measurement's type.
      public static string StandardUnit(DataTable aliases, DataTable baseToDisplayUnit, int unitType, string drngUnit, int msrmntType)
      {
         string baseUnit = (string)Alias(aliases, drngUnit)?["Unit"] ?? "";
         var rows = baseToDisplayUnit.Rows.Cast<DataRow>();
         DataRow r = rows.FirstOrDefault(x => (baseUnit != "") && ((string)x["BaseUnit"] == baseUnit))
            ?? rows.FirstOrDefault(x => (ilLIB.ToInt(x["UnitType"]) == unitType) && ((string)x["BaseUnit"] == ""));
         return UnitOfType(aliases, r == null ? baseUnit : (string)r["DisplayUnit"], msrmntType);
      }
   }
}
