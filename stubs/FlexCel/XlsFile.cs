// Stand-in for TMS FlexCel (Excel files): ExcelFile/XlsFile keep a ClosedXML workbook and save it as .xlsx.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace FlexCel.Core
{
   // Rows, columns, sheets and images count from 1; formats (XF) from 0, 0 being the default.
   public abstract class ExcelFile
   {
      protected bool m_AllowOverwritingFiles;
      XLWorkbook m_Book;
      List<string> m_Formats;

      IXLWorksheet Sheet { get { return m_Book.Worksheet(ActiveSheet); } }

      public int ActiveSheet { get; set; }

      public int RowCount
      {
         get
         {
            IXLRow r = Sheet.LastRowUsed();
            return r == null ? 0 : r.RowNumber();
         }
      }

      public void NewFile(int sheetCount)
      {
         m_Book = new XLWorkbook();
         for (int i = 1; i <= sheetCount; i++) m_Book.AddWorksheet("Sheet" + i);
         m_Formats = new List<string> { "General" };
         ActiveSheet = 1;
      }

      public void SetCellValue(int row, int col, object value)
      {
         SetCellValue(row, col, value, -1);
      }

      public void SetCellValue(int row, int col, object value, int XF)
      {
         IXLCell cell = Sheet.Cell(row, col);
         TFormula f = value as TFormula;
         if (f != null) cell.FormulaA1 = f.Text.TrimStart('=');
         else cell.Value = XLCellValue.FromObject(value, CultureInfo.InvariantCulture);
         if (XF >= 0) cell.Style.NumberFormat.Format = m_Formats[XF];
      }

      // A formula cell gives a TFormula holding the calculated value in Result.
      public object GetCellValue(int row, int col)
      {
         IXLCell cell = Sheet.Cell(row, col);
         XLCellValue v = cell.Value;
         object o = v.IsBlank ? null : v.IsNumber ? v.GetNumber() : v.IsBoolean ? (object)v.GetBoolean() : v.ToString(CultureInfo.InvariantCulture);
         return cell.HasFormula ? new TFormula("=" + cell.FormulaA1) { Result = o } : o;
      }

      public int FormatCount { get { return m_Formats.Count; } }

      public TFlxFormat GetFormat(int XF)
      {
         return new TFlxFormat { Format = m_Formats[XF] };
      }

      public TFlxFormat GetDefaultFormat { get { return GetFormat(0); } }

      /// <summary>
      /// Only the number-format text is kept for each format, so two formats with the same Format
      /// string share one index, while FlexCel's formats also hold fonts, fills and borders.
      /// </summary>
      public int AddFormat(TFlxFormat fmt)
      {
         int i = m_Formats.IndexOf(fmt.Format);
         if (i >= 0) return i;
         m_Formats.Add(fmt.Format);
         return m_Formats.Count - 1;
      }

      // width in 1/256 of a character
      public void SetColWidth(int col, int width)
      {
         Sheet.Column(col).Width = width / 256.0;
      }

      // The height of a row, in points.
      public double XlsInternalUnitsToPoints()
      {
         return Sheet.RowHeight;
      }

      public void AddImage(int row, int col, Image image)
      {
         MemoryStream ms = new MemoryStream();
         image.Save(ms, ImageFormat.Png);
         Sheet.AddPicture(ms, XLPictureFormat.Png).MoveTo(Sheet.Cell(row, col));
      }

      public int ObjectCount { get { return Sheet.Pictures.Count(); } }

      IXLPicture Picture(int objectIndex)
      {
         return Sheet.Pictures.ElementAt(objectIndex - 1);
      }

      public TImageProperties GetImageProperties(int objectIndex)
      {
         IXLPicture p = Picture(objectIndex);
         return new TImageProperties { ShapeName = p.Name, Anchor = new TClientAnchor { AnchorType = (TFlxAnchorType)p.Placement } };
      }

      /// <summary>
      /// props.LockAspectRatio is ignored here, and GetImageProperties always leaves it false,
      /// while FlexCel applies and reports it.
      /// </summary>
      public void SetImageProperties(int objectIndex, TImageProperties props)
      {
         IXLPicture p = Picture(objectIndex);
         // ClosedXML places a picture that does not move with the cells by pixels, not at its cell: keep it at the cell
         p.Placement = (XLPicturePlacement)System.Math.Min((int)props.Anchor.AnchorType, (int)XLPicturePlacement.Move);
         if (!string.IsNullOrEmpty(props.ShapeName)) p.Name = props.ShapeName;
      }

      public void Save(string fileName)
      {
         if (!m_AllowOverwritingFiles && File.Exists(fileName)) throw new IOException("File exists: " + fileName);
         // This always writes .xlsx through ClosedXML, even for a name ending in .xls, where
         // FlexCel picks the format from the extension.
         m_Book.SaveAs(fileName, true, true);
      }
   }
}

namespace FlexCel.XlsAdapter
{
   public class XlsFile : FlexCel.Core.ExcelFile
   {
      public XlsFile(bool allowOverwritingFiles)
      {
         m_AllowOverwritingFiles = allowOverwritingFiles;
      }
   }
}
