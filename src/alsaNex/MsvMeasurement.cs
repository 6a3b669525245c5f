/*
 * Builds legend entries for measurements and the orders in which legend nodes are listed. The
 * MsvMeasurement constructor reads the measurement's row through the project services. It takes
 * the legend type, texts and value from that row, and the colour from the measurement's layer,
 * falling back to the stored colour. For its block it uses the count symbol found on the layer, or
 * a per-type legend block that is created once and then shared. The comparers sort through
 * LegendOrder, whose text comparison orders digit runs by value.
 */
namespace alsaNex
{
    using bririzoLib;
    using HostServices;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Linq;
    using System.Text.RegularExpressions;
    using VectorDraw.Geometry;
    using VectorDraw.Professional.Constants;
    using VectorDraw.Professional.vdFigures;
    using VectorDraw.Professional.vdObjects;
    using VectorDraw.Professional.vdPrimaries;

    // The label tag types of measurement instances (MIJobType of the label instances).
    public enum MlItemTag
    {
        /// <summary>
        /// The explicit 1 starts the numbering at 1, so the remaining members take 2 to 8 in order.
        /// </summary>
        Measurement = 1,
        MeasurementValue,
        MeasurementText,
        MeasurementValueText,
        ItemMeasurement2,
        ItemMeasurementValue2,
        ItemMeasurementS,
        ItemMeasurementValueS
    }

    // A measurement in a legend: its description, unit, quantity and label, and a block showing how it is drawn
    // (the count block, a line or a filled rectangle) in its layer's colour.
    public class MsvMeasurement : MsvLegendNode
    {
        public Guid ItemId { get; set; }
        public vdBlock Block { get; private set; }
        public Color Color { get; private set; }

        public MsvMeasurement(IProjectDomainExt proj, vdDocument doc, Guid id, MsvLegendNode parent) : base(proj, doc, id, parent)
        {
            DataTable t = Proj.Services.LoadData(Proj.OperationId, null, new[] { DataItem.Measurements }, new[] { id.ToString() }, null).Tables[0];
            // With no row, every property keeps its default, including a null Block and an empty
            // Color.
            if (t.Rows.Count == 0) return;
            DataRow r = t.Rows[0];
            int type = Convert.ToInt32(r["MSRMNTType"]);
            // The offset type - 1 maps type 1 to ltCountMeasurement and each later type to the
            // next LegendType member; types outside the Count..Volume range get ltNone.
            LegendType = type >= (int)Msrmnt2dType.Count && type <= (int)Msrmnt2dType.Volume ? LegendType.ltCountMeasurement + type - 1 : LegendType.ltNone;
            Description = r["MSRMNTDescr"].ToString();
            Unit = r["MSRMNTUnit"].ToString();
            MsrmntLabel = r["MSRMNTLabel"].ToString();
            Value = r["MSRMNTValue"] is DBNull ? 0 : Convert.ToDouble(r["MSRMNTValue"]);
            vdLayer lr = doc.GetLayerOnXProp("MSRMNTGID", id.ToString());
            // Color.FromArgb(int) takes alpha from the stored value's high byte, so the colour is
            // rebuilt with alpha 255 to make it opaque.
            Color = lr != null ? lr.PenColor.SystemColor : Color.FromArgb(255, Color.FromArgb(Convert.ToInt32(r["MSRMNTColor"])));
            // The first insert on the layer that has a block supplies the symbol that count
            // measurements actually draw with.
            vdInsert ins = lr == null ? null : lr.GetReferenceObjects().OfType<vdInsert>().FirstOrDefault(i => i.Block != null);
            Block = type == (int)Msrmnt2dType.Count && ins != null ? ins.Block : LegendBlock(doc, type);
        }

        static vdBlock LegendBlock(vdDocument doc, int type)
        {
            // The block is looked up by a name built from the type, so each type's legend block is
            // created once per document and reused after that.
            string name = "M2dLegendBlock" + type;
            vdBlock blk = doc.Blocks.FindName(name);
            if (blk != null) return blk;
            blk = doc.Blocks.Add(name);
            vdFigure f;
            if (type == (int)Msrmnt2dType.Count) f = new vdCircle(doc) { Center = new gPoint(0.5, 0.5), Radius = 0.25 };
            else if (type == (int)Msrmnt2dType.Length) f = new vdLine(doc, new gPoint(0, 0.5), new gPoint(1, 0.5));
            else
            {
                // Any type other than Count or Length gets a closed rectangle inside the unit
                // square (y from 0.25 to 0.75), filled solid by the hatch.
                vdPolyline pl = new vdPolyline(doc) { VertexList = new Vertexes { new Vertex(0, 0.25), new Vertex(1, 0.25), new Vertex(1, 0.75), new Vertex(0, 0.75) } };
                pl.Flag = VdConstPlineFlag.PlFlagCLOSE;
                pl.HatchProperties = new vdHatchProperties(VdConstFill.VdFillModeSolid);
                f = pl;
            }
            f.Layer = doc.Layers[0];
            // ByBlock makes the figure take its colour from each insert of the block, so a single
            // shared block can show every measurement's own colour.
            f.PenColor = new vdColor(vdColor.ColorType.ByBlock);
            blk.Entities.AddItem(f);
            return blk;
        }
    }

    static class LegendOrder
    {
        // Numbers inside the texts compare by value ("A2" before "A10").
        internal static int Compare(string a, string b)
        {
            // Each digit run is left-padded to 12 digits, so "A2" becomes "A000000000002" and
            // sorts before "A000000000010"; a run longer than 12 digits is left unchanged.
            Func<string, string> pad = s => Regex.Replace(s ?? "", @"\d+", m => m.Value.PadLeft(12, '0'));
            return string.Compare(pad(a), pad(b), StringComparison.CurrentCultureIgnoreCase);
        }
    }

    // Measurements by a column of the table (Msrmnts2dTableColumns name: Desc, Qty, Unit; else MsrmntLabel).
    public class OrderMsrmnts : IComparer<MsvLegendNode>
    {
        readonly string m_Field;
        readonly bool m_Ascending;

        public OrderMsrmnts(string sortingField, bool ascending)
        {
            m_Field = sortingField ?? "";
            m_Ascending = ascending;
        }

        public int Compare(MsvLegendNode x, MsvLegendNode y)
        {
            int r = m_Field == "Qty" ? x.Value.CompareTo(y.Value)
                : m_Field == "Desc" ? LegendOrder.Compare(x.Description, y.Description)
                : m_Field == "Unit" ? LegendOrder.Compare(x.Unit, y.Unit)
                : LegendOrder.Compare(x.MsrmntLabel, y.MsrmntLabel);
            // Ties on the chosen column fall back to the description, and the descending flag
            // negates that tie-break too.
            if (r == 0) r = LegendOrder.Compare(x.Description, y.Description);
            return m_Ascending ? r : -r;
        }
    }

    // Labels of a measurement by their figure counter, then by their caption (the side's number).
    public class OrderMsrmntLabels : IComparer<MsvLegendNode>
    {
        public int Compare(MsvLegendNode x, MsvLegendNode y)
        {
            int r = x.FigCntr.CompareTo(y.FigCntr);
            // A node that is not an MsvLabel has a null caption, which pad turns into "".
            return r != 0 ? r : LegendOrder.Compare((x as MsvLabel)?.Caption, (y as MsvLabel)?.Caption);
        }
    }

    // Work items by their description.
    public class OrderWBSItems : IComparer<MsvLegendNode>
    {
        public int Compare(MsvLegendNode x, MsvLegendNode y)
        {
            return LegendOrder.Compare(x.Description, y.Description);
        }
    }
}
