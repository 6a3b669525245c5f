/*
 * Builds a measurement table entity on a drawing sheet from a table spec. BuildTable collects the
 * sheet's measurement layers into a fresh MsvLegends tree. PrepareTable then creates an empty
 * vdAlcTable, taking the position of any existing table and deleting it. BuildItem walks the tree
 * depth-first, adding one row per node, and SetValues fills the row's visible columns. Cell
 * positions count only visible columns, so a cell index and its ColumnsSorted index differ once a
 * column is hidden. The table stores its spec, mode and column fields as extended properties,
 * which Msrmnts2dTables reads back to rebuild or split it.
 */
namespace alsaNex {
    using HostServices;
    using ILStandardLIB;
    using ILVSLib;
    using ILVSLib.TextStyles;
    using System;
    using System.Collections.Generic;
    using VectorDraw.Geometry;
    using VectorDraw.Professional.ActionUtilities;
    using VectorDraw.Professional.Constants;
    using VectorDraw.Professional.vdCollections;
    using VectorDraw.Professional.vdDefaults;
    using VectorDraw.Professional.vdFigures;
    using VectorDraw.Professional.vdObjects;
    using VectorDraw.Professional.vdPrimaries;
    using bririzoLib;
    using bririzoLibrary;
    using ILVSLib.SimpleFileIni;

    public class Msrmnts2dTable : bririzoMsrmntsBase.MsrmntsTable {
        // constants:
        public const string xpropRowType = "RowType";

        /// <summary>
        /// Row type codes stored on cells; of these, only DetailRow is written here, on the first
        /// visible cell of each row.
        /// </summary>
        public const int TitleRow = 1;
        public const int HeaderRow = TitleRow + 1;
        public const int DetailRow = HeaderRow + 1;
        public const int SumRow = DetailRow + 1;

        // properties:
        public MsvLegends Legends { get; set; }

        // constructor:
        public Msrmnts2dTable(IProjectDomainExt proj) : base(proj) {
        }

        // methods:
        private int VisibleColumns(List<Msrmnts2dTableColumn> clmns) {
            // Counts columns with Visible set, e.g. five columns with two hidden give 3;
            // PrepareTable sizes CellWidthsArray and the row template with this count.
            int cnt = 0;
            foreach (Msrmnts2dTableColumn clmn in clmns) {
                if(clmn.Visible) {
                    ++cnt;
                }
            }
            return cnt;
        }

        private string GetTextStyleName(vdDocument doc, vdAlcTable existingTbl, Msrmnts2dTableSpec mts) {
            // The spec stores style flags as integers and only a value of exactly 1 turns a flag
            // on; the style is registered in the document under the fixed name
            // Msrmnts2dTableTextStyle.
            TextStyle ts = new TextStyle() {
                FontName = mts.Params.TextStyle,
                IsBold = mts.Params.IsBold == 1,
                IsUnderline = mts.Params.IsUnderline == 1,
                IsItalic = mts.Params.IsItalic == 1,
                IsStrikeOut = mts.Params.IsStrikeOut == 1
            };
            return ts.GetVdTextStyle(doc.Document, Msrmnts2dTables.Msrmnts2dTableTextStyle);
        }

        private vdAlcTable PrepareTable(vdDocument doc, MsvBuildMode mode, vdAlcTable existingTbl, Msrmnts2dTableSpec mts, out StringArray sr) {
            vdLayer tl = doc.GetLayer(SpecialLayers.BririZoEtOuTblMsrmnts2d, true);
            gPoint inspnt = null;
            // A new table gets its position from GetInsPoint; a rebuild copies the old table's
            // insertion point before that table is marked deleted and erased.
            if(existingTbl == null) {
                inspnt = GetInsPoint(doc, tl, false);
            } else {
                inspnt = new gPoint(existingTbl.InsertionPoint); 
                existingTbl.Deleted = true;
                doc.ClearEraseItems();
            }
            // The table layer is unfrozen and made active so the new table is visible and created
            // on it.
            tl.SetFrozen(false, false, false);
            doc.ActiveLayer = tl;

            vdAlcTable tbl = new vdAlcTable(doc);
            // Each build gets a new GUID, so a rebuilt table has a different id while keeping the
            // same spec code.
            tbl.SetXProp(Msrmnts2dTables.Msrmnts2dTableId, Guid.NewGuid().ToString());
            tbl.SetXProp(Msrmnts2dTables.Msrmnts2dTableSpecCode, mts.Params.Code);
            tbl.Layer = tl;
            tbl.PenColor = new vdColor(mts.Params.FrameColor);
            tbl.TextColor = mts.Params.TextColor;
            tbl.InsertionPoint = inspnt;
            tbl.LineWeight = VdConstLineWeight.LW_15;
            // Text and row heights are held in centimetres in the spec and converted to drawing
            // units.
            tbl.TextHeight = cmTodu(doc, mts.Params.TextHeight);
            tbl.CellHeight = cmTodu(doc, mts.Params.RowHeight);
            tbl.CellMargin = ilAppSettings.AppSettings.CellMargin;

            int vc = VisibleColumns(mts.ColumnsSorted);
            tbl.CellWidthsArray = new DoubleArray(vc);

            // sr holds one empty string per visible column and is the template for every AddRow
            // call, so its length has to match CellWidthsArray.
            sr = new StringArray();
            for(int ii = 0; ii < mts.ColumnsSorted.Count; ii++) {
                if(mts.ColumnsSorted[ii].Visible) {
                    sr.AddItem("");
                }
            }

            // ic indexes every column in ColumnsSorted, while j indexes visible ones only; for
            // columns A visible, B hidden and C visible, C has ic 2 and j 1.
            int j = -1, ic = -1;
            string s = "";

            foreach(Msrmnts2dTableColumn tc in mts.ColumnsSorted) {
                ++ic;
                if(tc.Visible) {
                    ++j;
                    tbl.CellWidthsArray[j] = cmTodu(tbl.Document, mts.ColumnsSorted[ic].Width);

                    // AuxFieldName takes precedence over FieldName when set; each visible column
                    // adds a "Name=..;Type=..;Length=.." line, newline-separated, to
                    // TableClmnFields.
                    string fldname = String.IsNullOrEmpty(tc.AuxFieldName) ? tc.FieldName : tc.AuxFieldName;
                    s += (String.IsNullOrEmpty(s) ? "" : "\n") + 
                        String.Format("Name={0};Type={1};Length={2}", fldname, tc.Type, tc.MaxLength);
                }
            }
            tbl.SetXProp("TableClmnFields", s);
            // GetTableMode treats a table as a measurement table only when this property equals
            // "1", and it restores the build mode from the integer stored next.
            tbl.SetXProp(Msrmnts2dTables.Msrmnts2dTable, "1");
            tbl.SetXProp(Msrmnts2dTables.Msrmnts2dTableMode, (int)mode);

            tbl.TxtStyleName = GetTextStyleName(doc, existingTbl, mts);
            return tbl;
        }

        /// <summary>
        /// Returns the document's bold italic header style, creating it on the first call; an
        /// existing style is returned without changing its settings.
        /// </summary>
        private vdTextstyle HeaderStyle(vdDocument doc) {
            const string styleName = "alcMsrmnts2dTableHeaderStyle";
            vdTextstyle txts = doc.TextStyles.FindName(styleName);
            if(txts == null) {
                txts = doc.TextStyles.Add(styleName);
                txts.Extra.Bold = true;
                txts.IsItalic = true;
            }
            return txts;
        }

        private void SetValues(vdDocument doc, vdAlcTable tbl, int row, Msrmnts2dTableSpec mts, MsvLegendNode ln) {
            // col counts visible columns only, matching how PrepareTable laid out the cell widths.
            int col = -1;
            foreach(Msrmnts2dTableColumn clmn in mts.ColumnsSorted) {
                if(clmn.Visible) {
                    ++col;
                    vdAlcCell c = tbl.GetCell(row, col);
                    if(col == 0) {
                        c.SetXProp(xpropRowType, Msrmnts2dTable.DetailRow);
                    }

                    object val = null;
                    // ml is set only for label nodes: these show caption and value in Desc and
                    // leave Unit and Qty empty, while other nodes show their own description, unit
                    // and value.
                    MsvLabel ml = ln as MsvLabel;
                    Msrmnts2dTableColumns cn = ILStandardLIB.ilStandardLIB.ObjectToEnum<Msrmnts2dTableColumns>(clmn.Clmn);
                    switch(cn) {
                        // Only measurement nodes fill the Block column, using the measurement's
                        // block drawn in the measurement's colour.
                        case Msrmnts2dTableColumns.Block:
                            if(ln is MsvMeasurement) {
                                c.CustomBlock = (ln as MsvMeasurement).Block;
                                c.SetBlockProperties(null, (ln as MsvMeasurement).Color);
                            }
                            break;
                        case Msrmnts2dTableColumns.Desc:
                            if(ml != null) {
                                val = ml.Caption + " : " + ilLIB.Num2View(ml.LabelValue);
                                // The label's ids are stored on the Desc cell so the cell can be
                                // traced back to its drawing label.
                                c.SetXProp(Msrmnts2dTables.Msrmnts2dTableLabelId, ml.LabelId);
                                c.SetXProp(Msrmnts2dTables.Msrmnts2dTableLabelMsrmntId, ml.Id);
                            } else {
                                val = ln.Description;
                            }
                            break;
                        case Msrmnts2dTableColumns.Unit:
                            if(ml == null) {
                                val = ln.Unit;  // display unit for simple labels
                            }
                            break;
                        case Msrmnts2dTableColumns.Qty:
                            if(ml == null) {
                                val = ln.Value;  // display value for simple labels
                            }
                            break;
                        case Msrmnts2dTableColumns.MsrmntLabel:
                            if(ln is MsvMeasurement) {
                                val = (ln as MsvMeasurement).MsrmntLabel;
                            }
                            break;
                    }

                    // When no value applies, the cell keeps the empty text from the row template.
                    if(val != null) {
                        string txt = val.ToString();
                        // Float columns are rounded and printed with DecimalsNo fixed decimals,
                        // e.g. 3.14159 with 2 decimals gives "3.14", and the cell is marked as a
                        // figure.
                        if(clmn.IsFloat) {
                            double v = Math.Round(ilLIB.o2d(val), clmn.DecimalsNo);
                            txt = v.ToString(String.Format("F{0}", clmn.DecimalsNo));
                            c.SetXProp("CellType", (int)CellType.Figure);
                        } else {
                            c.SetXProp("CellType", (int)CellType.Normal);
                        }
                        c.TextString = txt;
                    }
                    // Alignment is applied even to cells left empty.
                    c.HorAlignment = (HorizontalAlignmentConstants)clmn.HorAlignment;
                }
            }
        }

        public void BuildTable(vdDocument doc, Msrmnts2dTableSpec mts, vdAlcTable existingTbl) {
            // ReportType selects the build mode, and a ShowZeroQuantities value other than 1 makes
            // CollectMsrmnts skip layers whose result is zero.
            MsvBuildMode mode = ilStandardLIB.ObjectToEnum<MsvBuildMode>(mts.Params.ReportType);
            Legends = new MsvLegends(Proj);
            Msrmnts2dTables.CollectMsrmnts(doc, Legends, mts.Params.ShowZeroQuantities != 1);
            Legends.BuildItems(doc, mode, mts);

            StringArray sr;
            vdAlcTable tbl = PrepareTable(doc, mode, existingTbl, mts, out sr);
            tbl.SetXProp(Msrmnts2dTables.Msrmnts2dTableSpecId, mts.Id);

            // row is passed by reference through the recursion, so each node takes the next free
            // row in pre-order.
            int row = 0;
            for(int ii = 0; ii < Legends.Items.Count; ii++) {
                BuildItem(doc, mts, tbl, sr, Legends.Items[ii], ref row);
            }
            // Background settings are applied after all rows are added, and the table becomes part
            // of the drawing only when it is added to the active layout.
            tbl.UseDifferentCells = true;
            tbl.BackGroundColor = mts.Params.BackgroundColor;
            tbl.FillWithBkColor = mts.Params.BackgroundVisible == 1;
            doc.ActiveLayOut.Entities.Add(tbl);
            doc.ZoomExtents();
            doc.Redraw(true);
        }

        /// <summary>
        /// Adds the node's row before its children's rows, so an item with two measurements fills
        /// rows 0, 1 and 2 in that order.
        /// </summary>
        private void BuildItem(vdDocument doc, Msrmnts2dTableSpec mts, vdAlcTable tbl, StringArray sr, MsvLegendNode node, ref int row) {
            tbl.AddRow(sr);
            SetValues(doc, tbl, row, mts, node);
            ++row;

            foreach(MsvLegendNode ln in node.Children) {
                BuildItem(doc, mts, tbl, sr, ln, ref row);
            }
        }

    }
}
