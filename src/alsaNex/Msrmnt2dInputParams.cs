/*
 * Keeps the settings a 2D measurement is drawn with, with change notification for data binding.
 * These are graph-formula values such as slope angle, height and width, plus line mode, weight,
 * width, position and transparency. Each setter raises PropertyChanged only when the value
 * differs, and always with an empty property name. Store copies the line settings and Unit into
 * one static snapshot shared by every instance, and Load copies them back, converting the line
 * width when the drawing unit differs. Load returns false until some instance has called Store,
 * and Clone copies every field into a new instance.
 */
using bririzoLib;
using ILStandardLIB;
using ILVSLib;
using System.ComponentModel;

namespace alsaNex
{
   public class Msrmnt2dInputParams : INotifyPropertyChanged, IMsrmnt2dInputParams
   {
      // Graph formulas                  
      string m_SlopeAngle2d = string.Empty;
      double m_BlockVal2d = 0;
      double m_Height2d = 0;
      double m_Width2d = 0;
      double m_CoefNum2d = 0;
      double m_BaseOffset2d = 0;
      double m_MarkBlockSize2d = 0;

      // input
      int m_LineMode = 0, m_LineWeight = 0;
      double m_LineWidth = 0;
      int m_LinePosition = 0, m_LineColorTransparency = 0;
      /// <summary>
      /// Single process-wide snapshot written by Store and read by Load; it stays null until the
      /// first Store, and each Store overwrites it for all instances.
      /// </summary>
      private static Msrmnt2dInputParams m_Msrmnt2DInputParams = null;

      public event PropertyChangedEventHandler PropertyChanged;

      #region Properties
      public string SlopeAngle2d
      {
         get
         {
            return m_SlopeAngle2d;
         }
         set
         {
            // Assigning an equal value raises no event; every setter below follows the same
            // pattern.
            if (value != m_SlopeAngle2d)
            {
               m_SlopeAngle2d = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public double BlockVal2d
      {
         get
         {
            return m_BlockVal2d;
         }
         set
         {
            if (value != m_BlockVal2d)
            {
               m_BlockVal2d = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public double Height2d
      {
         get
         {
            return m_Height2d;
         }
         set
         {
            if (value != m_Height2d)
            {
               m_Height2d = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public double Width2d
      {
         get
         {
            return m_Width2d;
         }
         set
         {
            if (value != m_Width2d)
            {
               m_Width2d = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public double CoefNum2d
      {
         get
         {
            return m_CoefNum2d;
         }
         set
         {
            if (value != m_CoefNum2d)
            {
               m_CoefNum2d = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public double BaseOffset2d
      {
         get
         {
            return m_BaseOffset2d;
         }
         set
         {
            if (value != m_BaseOffset2d)
            {
               m_BaseOffset2d = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public double MarkBlockSize2d
      {
         get
         {
            return m_MarkBlockSize2d;
         }
         set
         {
            if (value != m_MarkBlockSize2d)
            {
               m_MarkBlockSize2d = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public int LineMode
      {
         get
         {
            return m_LineMode;
         }
         set
         {
            if (value != m_LineMode)
            {
               m_LineMode = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public int LineWeight
      {
         get
         {
            return m_LineWeight;
         }
         set
         {
            if (value != m_LineWeight)
            {
               m_LineWeight = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public double LineWidth
      {
         get
         {
            return m_LineWidth;
         }
         set
         {
            if (value != m_LineWidth)
            {
               m_LineWidth = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public int LinePosition
      {
         get
         {
            return m_LinePosition;
         }
         set
         {
            if (value != m_LinePosition)
            {
               m_LinePosition = value;
               NotifyPropertyChanged("");
            }
         }
      }

      public int LineColorTransparency
      {
         get
         {
            return m_LineColorTransparency;
         }
         set
         {
            if (value != m_LineColorTransparency)
            {
               m_LineColorTransparency = value;
               NotifyPropertyChanged("");
            }
         }
      }

      /// <summary>
      /// Unit is the only auto-property here: setting it raises no PropertyChanged, yet Store, Load
      /// and Clone all copy it.
      /// </summary>
      public string Unit { get; set; }
      #endregion

      #region Helper methods

      /// <summary>
      /// Does nothing when no handler is attached; every setter calls it without a name, so the
      /// default empty name is what subscribers receive.
      /// </summary>
      private void NotifyPropertyChanged(string propertyName = "")
      {
         if (PropertyChanged != null)
         {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
         }
      }

      #endregion

      #region Interface members

      /// <summary>
      /// Only the line settings and Unit go into the snapshot; slope angle, block value, height,
      /// width, coefficient, base offset and mark block size are not saved.
      /// </summary>
      public void Store()
      {                 
         // Created lazily once and then reused, so later calls overwrite the same object.
         if (m_Msrmnt2DInputParams == null)
            m_Msrmnt2DInputParams = new Msrmnt2dInputParams();
         m_Msrmnt2DInputParams.LineColorTransparency = LineColorTransparency;
         m_Msrmnt2DInputParams.LineMode = LineMode;
         m_Msrmnt2DInputParams.LinePosition = LinePosition;
         m_Msrmnt2DInputParams.LineWeight = LineWeight;
         m_Msrmnt2DInputParams.LineWidth = LineWidth;
                  
         m_Msrmnt2DInputParams.Unit = Unit;
      }

      /// <summary>
      /// drngUnit is the unit of the target drawing, and decimalsNo is the number of decimals the
      /// converted width is rounded to.
      /// </summary>
      public bool Load(string drngUnit, int decimalsNo)
      {
         if (m_Msrmnt2DInputParams != null)
         {
            LineColorTransparency = m_Msrmnt2DInputParams.LineColorTransparency;
            LineMode = m_Msrmnt2DInputParams.LineMode;
            LinePosition = m_Msrmnt2DInputParams.LinePosition;
            LineWeight = m_Msrmnt2DInputParams.LineWeight;
            LineWidth = m_Msrmnt2DInputParams.LineWidth;
            
            // Unit is restored before the comparison, so the check sees the unit the snapshot was
            // stored with.
            Unit = m_Msrmnt2DInputParams.Unit;
            if (Unit != drngUnit)
            {
               // take the line width over to the drawing unit
               Unit = drngUnit;
               // The new width comes from the application setting, not from the stored width: the
               // setting is scaled by the metre-to-drngUnit coefficient and rounded. For example,
               // a setting of 0.005 with a coefficient of 100 and decimalsNo 2 gives 0.5.
               LineWidth = System.Math.Round(
                  ilAppSettings.AppSettings.LineWidth * UnitsLIB.UnitToUnitCoef(bririzoLib.bririzoServices.BririzoAppServices.Lib.UnitAliases, "m", drngUnit), decimalsNo);
            }
            // True means the values came from the snapshot; false leaves this instance unchanged.
            return true;
         }
         return false;
      }

      public IMsrmnt2dInputParams Clone()
      {
         // Assigning through the properties of a fresh instance raises PropertyChanged only on the
         // copy, which has no handlers yet.
         Msrmnt2dInputParams inputParams = new Msrmnt2dInputParams();
         inputParams.SlopeAngle2d = this.SlopeAngle2d;
         inputParams.BlockVal2d = this.BlockVal2d;
         inputParams.Height2d = this.Height2d;
         inputParams.Width2d = this.Width2d;
         inputParams.CoefNum2d = this.CoefNum2d;
         inputParams.BaseOffset2d = this.BaseOffset2d;
         inputParams.MarkBlockSize2d = this.MarkBlockSize2d;
         inputParams.LineMode = this.LineMode;
         inputParams.LineWeight = this.LineWeight;
         inputParams.LineWidth = this.LineWidth;
         inputParams.LinePosition = this.LinePosition;
         inputParams.LineColorTransparency = this.LineColorTransparency;
         inputParams.Unit = this.Unit;

         return inputParams;
      }

      #endregion
   }
}
