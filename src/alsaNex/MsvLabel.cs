/*
 * Legend node for a drawing label attached to a measurement figure, reading its id, description,
 * counter, value and caption from the label insert.
 */
namespace alsaNex {
    using bririzoLib;
    using HostServices;
    using System;
    using VectorDraw.Professional.vdFigures;
    using VectorDraw.Professional.vdObjects;
    using VectorDraw.Professional.vdPrimaries;
    using ILVSLib;

    public class MsvLabel : MsvLegendNode {
        // properties
        public ulong LabelId { get; set; }

        private vdInsert m_Label { get; set; }
        public string LabelValue { get; set; }
        /// <summary>
        /// Computed from the stored insert on every read.
        /// </summary>
        public FigDtlType LabelType => MlLabelSheet.FigLabelType(m_Label);
        public string Caption { get; set; }

        public vdFigure MainFig { get; set; }

        // constructors
        public MsvLabel(IProjectDomainExt proj, vdDocument doc, Guid id, MsvLegendNode parent,
                        vdFigure mainFig, vdInsert lbl, string val = null) : base(proj, doc, id, parent) {
            MainFig = mainFig;
            LegendType = LegendType.ltLabel;
            m_Label = lbl;
            LabelId = m_Label.LrFigId();
            Description = m_Label.ReadAttribute(LabelAttributte.Description.ToString());

            FigCntr = lbl.GetMsrmntXPropInt(MsrmntXPropsEnum.LabelCntr);
            // An explicit val replaces the label's own FigValue, which is how combined "a/b"
            // values are passed in.
            LabelValue = val == null ? lbl.GetMsrmntXPropStr(MsrmntXPropsEnum.FigValue) : val;
            Caption = lbl.GetMsrmntXPropStr(MsrmntXPropsEnum.LabelNo);
        }
    }
}
