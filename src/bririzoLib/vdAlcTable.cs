/*
 * Lays out a report table as a grid of cells anchored at its upper left corner and turns it into
 * plain figures. Column x positions come from the sum of the widths before a column, and row y
 * positions from the row index times CellHeight. vdAlcTable keeps the cells, and every cell holds
 * a back link to its table through which it reads sizes, colours and styles when it explodes.
 * Merging zeroes the spans of the covered cells, so those draw nothing. Both classes save to XML
 * attributes and read back the same field order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoLib
{
   public enum HorizontalAlignmentConstants { Left = 0, Center = 1, Right = 2 }

   // What a cell of a report table holds (XProp CellType of the cells; CellTypeInfo says more).
   public enum CellType { Normal = 1, Stract = 2, Figure = 3, Column = 4, Row = 5 }

   // A cell of a vdAlcTable: a text or a block, with its own XProps. A merged cell spans ColSpan columns and RowSpan
   // rows; the cells it covers have spans 0.
   public class vdAlcCell : vdPrimary
   {
      /// <summary>
      /// Row and Col are fixed when the cell is created and index the table's grid; spans of 0 mark
      /// a cell covered by a merge.
      /// </summary>
      internal vdAlcTable Table;
      internal int Row, Col, ColSpan = 1, RowSpan = 1;
      /// <summary>
      /// A value of 0 means the block is fitted into the cell; the table's Transformby scales this
      /// value, so 0 stays 0.
      /// </summary>
      internal double m_BlockScale;
      Color m_BlockColor = Color.Black;

      public string TextString { get; set; } = "";
      public HorizontalAlignmentConstants HorAlignment { get; set; }
      public vdTextstyle TxtStyle { get; set; }
      public vdBlock CustomBlock { get; set; }

      // The custom block drawn at scale (null: fitted into the cell) in color (its "by block" figures).
      public void SetBlockProperties(double? scale, Color color)
      {
         m_BlockScale = scale ?? 0;
         m_BlockColor = color;
      }

      // The cell as plain figures: its frame (filled with the table's background), its text and its block.
      public vdEntities Explode()
      {
         vdDocument doc = Table.Document;
         vdEntities ents = new vdEntities();
         ents.SetUnRegisterDocument(doc);
         if (ColSpan == 0 || RowSpan == 0) return ents;
         // With column widths [3, 1], Col 0 and ColSpan 2 give w = 4, and RowSpan 2 gives h = 2 *
         // CellHeight.
         double x = Table.ColumnX(Col), w = Table.ColumnX(Col + ColSpan) - x, h = RowSpan * Table.CellHeight, m = Table.CellMargin;
         double top = Table.InsertionPoint.y - Row * Table.CellHeight, bottom = top - h;
         vdPolyline frame = new vdPolyline(doc) { VertexList = new Vertexes { new Vertex(x, top), new Vertex(x + w, top), new Vertex(x + w, bottom), new Vertex(x, bottom) } };
         frame.Flag = VdConstPlineFlag.PlFlagCLOSE;
         if (Table.FillWithBkColor)
            frame.HatchProperties = new vdHatchProperties(VdConstFill.VdFillModeSolid) { FillColor = new vdColor(Table.BackGroundColor) };
         ents.Add(Table.Styled(frame, Table.PenColor));
         if (!string.IsNullOrEmpty(TextString))
         {
            // Left and right texts keep CellMargin from the frame; centred text uses the cell's
            // middle.
            double tx = HorAlignment == HorizontalAlignmentConstants.Left ? x + m : HorAlignment == HorizontalAlignmentConstants.Right ? x + w - m : x + w / 2;
            // The insertion y centres a text of TextHeight vertically in the cell; a cell's own
            // TxtStyle wins over the table's named style.
            ents.Add(Table.Styled(new vdText(doc) { TextString = TextString, Height = Table.TextHeight, InsertionPoint = new gPoint(tx, bottom + (h - Table.TextHeight) / 2),
               HorJustify = (VdConstHorJust)HorAlignment, Style = TxtStyle ?? doc.TextStyles.FindName(Table.TxtStyleName) }, new vdColor(Table.TextColor)));
         }
         Box b = CustomBlock == null ? null : CustomBlock.BoundingBox();
         if (b != null && !b.IsEmpty)
         {
            // The fit factor keeps the block inside the cell less its margins; the 1e-9 floor
            // avoids division by zero for a flat block. Example: a 2 by 0.5 cell with margin 0.1
            // and a 1 by 1 block gives min(1.8, 0.3) = 0.3.
            double s = m_BlockScale > 0 ? m_BlockScale : Math.Min((w - 2 * m) / Math.Max(b.Width, 1e-9), (h - 2 * m) / Math.Max(b.Height, 1e-9));
            gPoint o = CustomBlock.Origin, c = b.MidPoint;
            // The insertion point is shifted by the scaled offset of the box middle from the block
            // origin, so the box middle lands at the cell centre.
            vdInsert ins = new vdInsert(doc, CustomBlock, new gPoint(x + w / 2 - (c.x - o.x) * s, bottom + h / 2 - (c.y - o.y) * s), 0, s, s, 1);
            ents.Add(Table.Styled(ins, new vdColor(m_BlockColor)));
         }
         return ents;
      }

      internal void Save(XmlWriter w)
      {
         w.WriteStartElement("cell");
         w.WriteAttributeString("text", TextString);
         // Load reads these five values by position, so their order here and there must stay the
         // same.
         w.WriteAttributeString("opt", string.Join(",", (int)HorAlignment, ColSpan, RowSpan, m_BlockScale.ToString("R", CultureInfo.InvariantCulture), m_BlockColor.ToArgb()));
         if (TxtStyle != null) w.WriteAttributeString("style", TxtStyle.Name);
         if (CustomBlock != null) w.WriteAttributeString("block", CustomBlock.Name);
         base.WriteXml(w);
         foreach (vdXProperty xp in XProperties)
         {
            w.WriteStartElement("xp");
            w.WriteAttributeString("n", xp.Name);
            // Every XProp value is written as invariant text, and Load gives it back as a string,
            // whatever its type was.
            w.WriteString(Convert.ToString(xp.PropValue, CultureInfo.InvariantCulture));
            w.WriteEndElement();
         }
         w.WriteEndElement();
      }
      internal void Load(XmlElement e, vdDocument doc)
      {
         base.ReadXml(e);
         TextString = e.GetAttribute("text");
         string[] o = e.GetAttribute("opt").Split(',');
         HorAlignment = (HorizontalAlignmentConstants)int.Parse(o[0]);
         ColSpan = int.Parse(o[1]); RowSpan = int.Parse(o[2]);
         m_BlockScale = double.Parse(o[3], CultureInfo.InvariantCulture); m_BlockColor = Color.FromArgb(int.Parse(o[4]));
         // Style and block are found again by name in the loading document; with no document both
         // stay null.
         TxtStyle = doc?.TextStyles.FindName(e.GetAttribute("style"));
         CustomBlock = doc?.Blocks.FindName(e.GetAttribute("block"));
         foreach (XmlElement x in e.SelectNodes("xp"))
            XProperties.Add(x.GetAttribute("n")).PropValue = x.InnerText;
      }
   }

   // A table figure: rows of cells below InsertionPoint (its upper left corner), every row CellHeight high,
   // the columns as wide as CellWidthsArray says. It draws, saves and explodes as frames and texts.
   public class vdAlcTable : vdFigure
   {
      /// <summary>
      /// Rows may differ in length; Columns is the longest row.
      /// </summary>
      readonly List<vdAlcCell[]> m_Rows = new List<vdAlcCell[]>();
      const double DefaultWidth = 2;

      public vdAlcTable() { }
      public vdAlcTable(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }

      public gPoint InsertionPoint { get; set; } = new gPoint();
      public double CellHeight { get; set; } = 0.5;
      public double CellMargin { get; set; } = 0.1;
      public double TextHeight { get; set; } = 0.25;
      public Color TextColor { get; set; } = Color.Black;
      public Color BackGroundColor { get; set; } = Color.White;
      public bool FillWithBkColor { get; set; }
      public bool UseDifferentCells { get; set; }
      public string TxtStyleName { get; set; } = "";
      public DoubleArray CellWidthsArray { get; set; } = new DoubleArray();

      public int Rows { get { return m_Rows.Count; } }
      public int Columns { get { return m_Rows.Count == 0 ? 0 : m_Rows.Max(r => r.Length); } }

      public vdAlcCell GetCell(int row, int col)
      {
         // Outside the grid, including past the end of a short row, the result is null instead of
         // an exception.
         return row >= 0 && row < m_Rows.Count && col >= 0 && col < m_Rows[row].Length ? m_Rows[row][col] : null;
      }

      public void AddRow(StringArray texts)
      {
         int r = m_Rows.Count;
         // r is taken before the add, so the new cells get the index of their own row and columns
         // 0 to n-1.
         m_Rows.Add(texts.Select((t, c) => NewCell(r, c, t)).ToArray());
      }
      vdAlcCell NewCell(int r, int c, string text)
      {
         vdAlcCell cell = new vdAlcCell { Table = this, Row = r, Col = c, TextString = text ?? "" };
         // The cell takes the table's document, so the table should have its document before rows
         // are added.
         cell.SetUnRegisterDocument(Document);
         return cell;
      }

      // Merges cell with the next count cells of its row (horizontal) or column.
      public void Merge(vdAlcCell cell, int count, bool horizontal)
      {
         for (int i = 1; i <= count; i++)
         {
            vdAlcCell c = horizontal ? GetCell(cell.Row, cell.Col + i) : GetCell(cell.Row + i, cell.Col);
            // Both spans are zeroed whatever the direction, so a covered cell explodes to nothing;
            // cells past the grid are skipped, but the span below still counts them. Example:
            // Merge(cell 0,0, 2, true) covers cells 0,1 and 0,2 and gives ColSpan 3.
            if (c != null) c.ColSpan = c.RowSpan = 0;
         }
         if (horizontal) cell.ColSpan = count + 1; else cell.RowSpan = count + 1;
      }

      internal double ColumnX(int col)
      {
         double x = InsertionPoint.x;
         // Columns without a width take DefaultWidth. Example: widths [3, 1] give ColumnX(3) = x +
         // 3 + 1 + 2.
         for (int i = 0; i < col; i++) x += i < CellWidthsArray.Count ? CellWidthsArray[i] : DefaultWidth;
         return x;
      }
      internal vdFigure Styled(vdFigure f, vdColor color)
      {
         f.Layer = Layer;
         // The colour is copied into a new vdColor, and layer and line weight follow the table.
         f.PenColor = new vdColor(color);
         f.LineWeight = LineWeight;
         return f;
      }

      public override vdEntities Explode()
      {
         vdEntities ents = new vdEntities();
         ents.SetUnRegisterDocument(Document);
         // Covered cells give empty sets, so each merged area is drawn once, by the cell that
         // spans it.
         foreach (vdAlcCell c in m_Rows.SelectMany(r => r))
            foreach (vdFigure f in c.Explode())
               ents.Add(f);
         return ents;
      }

      public override Box BoundingBox
      {
         // The box runs from the lower left corner, Rows rows down, to the right edge of the
         // widest row.
         get { return m_Rows.Count == 0 ? new Box() : new Box(new gPoint(InsertionPoint.x, InsertionPoint.y - Rows * CellHeight), new gPoint(ColumnX(Columns), InsertionPoint.y)); }
      }

      public override void Transformby(Matrix m)
      {
         // Only the insertion point is transformed as a point; every size is multiplied by the
         // length factor, so a rotation does not turn the grid.
         double f = m.TransformLength(1);
         InsertionPoint = m.Transform(InsertionPoint);
         CellHeight *= f; CellMargin *= f; TextHeight *= f;
         for (int i = 0; i < CellWidthsArray.Count; i++) CellWidthsArray[i] *= f;
         foreach (vdAlcCell c in m_Rows.SelectMany(r => r)) c.m_BlockScale *= f;
      }

      protected override void WriteXml(XmlWriter w)
      {
         base.WriteXml(w);
         CultureInfo inv = CultureInfo.InvariantCulture;
         w.WriteAttributeString("ins", string.Format(inv, "{0:R},{1:R},{2:R}", InsertionPoint.x, InsertionPoint.y, InsertionPoint.z));
         w.WriteAttributeString("sizes", string.Format(inv, "{0:R};{1:R};{2:R}", CellHeight, CellMargin, TextHeight));
         w.WriteAttributeString("widths", string.Join(";", CellWidthsArray.Select(d => d.ToString("R", inv))));
         w.WriteAttributeString("colors", TextColor.ToArgb() + ";" + BackGroundColor.ToArgb());
         // bool.ToString gives "True" or "False", which bool.Parse reads back in ReadXml.
         w.WriteAttributeString("opt", FillWithBkColor + ";" + UseDifferentCells);
         w.WriteAttributeString("style", TxtStyleName);
         foreach (vdAlcCell[] r in m_Rows)
         {
            w.WriteStartElement("row");
            foreach (vdAlcCell c in r) c.Save(w);
            w.WriteEndElement();
         }
      }
      protected override void ReadXml(XmlElement e)
      {
         base.ReadXml(e);
         // Splitting on both ';' and ',' lets one reader take the comma-separated point and the
         // semicolon lists.
         Func<string, double[]> nums = a => e.GetAttribute(a).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
         double[] p = nums("ins"), s = nums("sizes"), c = nums("colors");
         InsertionPoint = new gPoint(p[0], p[1], p[2]);
         CellHeight = s[0]; CellMargin = s[1]; TextHeight = s[2];
         CellWidthsArray = new DoubleArray();
         CellWidthsArray.AddRange(nums("widths"));
         // The ARGB values are read as doubles and cast back; every int is exact as a double.
         TextColor = Color.FromArgb((int)c[0]); BackGroundColor = Color.FromArgb((int)c[1]);
         string[] o = e.GetAttribute("opt").Split(';');
         FillWithBkColor = bool.Parse(o[0]); UseDifferentCells = bool.Parse(o[1]);
         TxtStyleName = e.GetAttribute("style");
         m_Rows.Clear();
         foreach (XmlElement r in e.SelectNodes("row"))
         {
            List<vdAlcCell> cells = new List<vdAlcCell>();
            foreach (XmlElement x in r.SelectNodes("cell"))
            {
               // Each cell is created at the next row and column index before Load fills it, so
               // Row and Col match the saved order.
               vdAlcCell cell = NewCell(m_Rows.Count, cells.Count, "");
               cell.Load(x, Document);
               cells.Add(cell);
            }
            m_Rows.Add(cells.ToArray());
         }
      }
   }
}
