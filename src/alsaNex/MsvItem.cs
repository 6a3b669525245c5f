/*
 * Legend node for a work item, filled from the WBS measurements tree.
 */
namespace alsaNex {
    using bririzoLib;
    using System;
    using System.Data;
    using VectorDraw.Professional.vdObjects;

    public class MsvItem : MsvLegendNode {
        public MsvItem(IProjectDomainExt proj, vdDocument doc, Guid id, MsvLegendNode parent) : base(proj, doc, id, parent) {
            LegendType = LegendType.ltWorkItem;
            // The first row matching the item id supplies description, unit and quantity, so at
            // least one matching row is required.
            DataRow[] rows = Msrmnts2dIntfc.WBSMeasurementsTree(Proj).Select(String.Format("WPGID = '{0}'", Id));
            Description = rows[0]["WPDescr"].ToString();
            Unit = rows[0]["WPUnit"].ToString();

            Value = ILVSLib.ilLIB.o2d(rows[0]["Qnt"]);
        }
    }
}
