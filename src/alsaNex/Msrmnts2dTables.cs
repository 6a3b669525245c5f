/*
 * Static entry points for measurement tables, along with the extended property keys that
 * Msrmnts2dTable writes and these methods read. BuildTables resolves one spec and builds a table
 * on each sheet, and RebuildTable sends a single existing table through that same path. SplitTable
 * replaces a table with one block insert per row, stacked downward from the table's position.
 * RebuildTable and SplitTable first call GetTableMode and do nothing when it returns bmNone. After
 * a build or split, the sheet's status change is broadcast through NotificationsManager.
 */
using bririzoLib;
using bririzoLibrary;
using HostServices;
using ILVSLib;
using ILVSLib.Notifications;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace alsaNex {
    public static class Msrmnts2dTables {

        //constants
        public const string Msrmnts2dTable = "M2dTbl";
        public const string Msrmnts2dTableRowBlock = "M2dTblRowBlock";
        public const string Msrmnts2dTableMode = "M2dTblMode";
        public const string Msrmnts2dTableTextStyle = "M2dTblTextStyle";
        public const string Msrmnts2dTableSpecId = "M2dTblSpecId";
        public const string Msrmnts2dTableLabelId = "M2dTblLabelId";
        public const string Msrmnts2dTableLabelMsrmntId = "M2dTblLabelMsrmntId";
        public const string Msrmnts2dTableId = "M2dTblId";
        public const string Msrmnts2dTableSpecCode = "M2dTblSpecCode";
        public const string MsvLabelHandleId = "MsvLabelHandleId";

        public const string MsvTable = "MsvTable";
        public const string MsvTableMode = "MsvTableMode";

        /// <summary>
        /// The spec is resolved once and shared by every sheet; when it is missing, nothing is
        /// built.
        /// </summary>
        public static void BuildTables(IProjectDomainExt proj, List<vdDocument> sheets, string tblId, vdAlcTable existingTbl) {
            Msrmnts2dTableSpec mts = GetTableSpec(tblId, existingTbl);
            if(mts == null) return;

            try {
                // The wait cursor is restored in the finally block even when a build throws.
                Cursor.Current = Cursors.WaitCursor;

                foreach(vdDocument doc in sheets) {
                    doc.ClearRowBlocks();

                    // A new Msrmnts2dTable is created for each sheet, so legend items from one
                    // sheet do not carry over to the next.
                    Msrmnts2dTable t = new Msrmnts2dTable(proj);
                    t.BuildTable(doc, mts, existingTbl);

                    NotificationsManager.SendNotification(new SheetNotificationMessage(
                       DrawingNotificationCode.NEW_STATUS,
                       proj.ProjGID,
                       new SheetSpecNtfMsg {
                           SheetDoc = doc,
                       }));
                }
            } finally {
                Cursor.Current = Cursors.Default;
            }
        }

        static Msrmnts2dTableSpec GetTableSpec(string tblId, vdAlcTable existingTbl) {

            // For an existing table, the spec id stored on the table replaces the tblId argument.
            if(existingTbl != null)
                tblId = existingTbl.GetXPropStr(Msrmnts2dTableSpecId);

            Msrmnts2dTableSpec mts = new Msrmnts2dTableSpec(tblId);

            // A missing spec shows a message and yields null, which callers treat as a reason to
            // stop.
            if(!mts.TableSpecExists) {
                ilLIB.MsgBoxRsrc("TableSpecNotFound", false);
                return null;
            }
            return mts;
        }

        public static void CollectMsrmnts(vdDocument doc, MsvLegends legends, bool skipZeroQuants) {
            foreach(vdLayer l in doc.Layers) {
                // Frozen and non-measurement layers are skipped, and so are layers whose result
                // parses to zero when skipZeroQuants is set.
                if(l.IsFrozen() || !l.IsMeasurementLayer())
                    continue;
                if(skipZeroQuants && ilLIB.IsZero(ilLIB.s2d(l.MeasurementRes())))
                    continue;
                // Each remaining layer adds its measurement GUID, and the Guid constructor throws
                // if the stored string is not a valid GUID.
                legends.Measurements.Add(new Guid(l.MeasurementGID()));
            }
        }

        public static void SplitTable(IProjectDomainExt proj, vdDocument doc, vdAlcTable tbl) {
            doc.ClearRowBlocks();
            MsvBuildMode tableMode = GetTableMode(tbl);
            if (tableMode == MsvBuildMode.bmNone)
                return;

            // Grips on the current selection are cleared before the table is replaced.
            doc.ClearAllGrips(doc.GetGripsCollection(false));

            const double vOffset = 0.05;
            gPoint pnt = new gPoint(0, 0, 0);
            vdLayer tl = doc.GetLayer(SpecialLayers.BririZoEtOuTblMsrmnts2d, true);
            double inslft = tbl.InsertionPoint.x;
            double instop = tbl.InsertionPoint.y;

            // The prefix is unique for each split, and each row block adds a 1-based row number,
            // e.g. "_1" and "_2".
            string blkId = Msrmnts2dTableRowBlock + Guid.NewGuid().ToString();

            for(int row = 0; row < tbl.Rows; row++) {
                vdBlock blk = new vdBlock(doc, blkId + "_" + (row+1).ToString());
                for(int col = 0; col < tbl.Columns; col++) {
                    vdAlcCell c = tbl.GetCell(row, col);
                    if(c == null)
                        continue;
                    // Every cell of the row is exploded, and its entities are moved to the table
                    // layer and collected into that row's block.
                    vdEntities ce = c.Explode();
                    if(ce == null)
                        continue;
                    foreach(vdFigure nc in ce) {
                        nc.Layer = tl;
                        blk.Entities.Add(nc);
                    }

                }

                Box box = blk.Entities.GetBoundingBox(true, true);
                Matrix m = new Matrix();
                // The entities are translated so the bounding box's top-left corner sits at the
                // block origin, which makes the insertion point the row's top-left corner.
                m.A03 = -box.Left;
                m.A13 = -box.Top;

                blk.Entities.Transformby(m);
                blk.Origin = new gPoint(0, 0, 0);
                doc.Blocks.Add(blk);

                vdInsert ins = new vdInsert(doc, blk, new gPoint(pnt.x, pnt.y - row * tbl.CellHeight, 0), 0, 1, 1, 1);
                ins.Layer = tl;
                // This replaces the point given to the constructor, so the final placement comes
                // from inslft and instop.
                ins.InsertionPoint = new gPoint(inslft, instop, 0);

                // Each next row starts below the previous one by its height plus vOffset, e.g.
                // rows 0.5 high start at top, top-0.55 and top-1.1.
                instop -= ins.BoundingBox.Height+vOffset;
                doc.ActiveLayOut.Entities.Add(ins);
            }

            // The original table is deleted only after every row has been copied into blocks.
            tbl.Deleted = true;

            doc.ClearEraseItems();
            doc.CommandAction.RegenAll();
            doc.ZoomExtents();
            doc.Redraw(true);

            NotificationsManager.SendNotification(new SheetNotificationMessage(
                DrawingNotificationCode.NEW_STATUS,
                proj.ProjGID,
                new SheetSpecNtfMsg {
                    SheetDoc = doc
                }));
        }

        public static void RebuildTable(IProjectDomainExt proj, vdDocument doc, vdAlcTable tbl) {
            MsvBuildMode tableMode = GetTableMode(tbl);
            if (tableMode == MsvBuildMode.bmNone)
                return;

            doc.ClearRowBlocks();
            List<vdDocument> sheets = new List<vdDocument>();
            sheets.Add(doc);
            // Passing a null tblId makes GetTableSpec read the spec id stored on the table.
            BuildTables(proj, sheets, null, tbl);
        }

        static MsvBuildMode GetTableMode(vdAlcTable tbl) {
            if (tbl == null)
                return MsvBuildMode.bmNone;
            if (tbl.GetXPropStr(Msrmnts2dTables.Msrmnts2dTable) != "1")
                return MsvBuildMode.bmNone;
            vdLayer l = tbl.Document.Layers.FindName(SpecialLayers.BririZoEtOuTblMsrmnts2d.ToString());
            if (l == null)
                return MsvBuildMode.bmNone;

            // A missing or non-integer mode is read as -1 and treated like a table without a mode.
            int tableMode = ilLIB.ToInt(tbl.GetXPropStr(Msrmnts2dTables.Msrmnts2dTableMode), -1);
            if (tableMode == -1)
                return MsvBuildMode.bmNone;
            return (MsvBuildMode)tableMode;
        }
    }
}
