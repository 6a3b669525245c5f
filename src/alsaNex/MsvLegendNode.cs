/*
 * Base tree node for measurement table legends, holding display fields along with links to its
 * parent and children.
 */
namespace alsaNex {
    using bririzoLib;
    using System;
    using System.Collections.Generic;
    using VectorDraw.Professional.vdObjects;

    public class MsvLegendNode {
        // properties
        protected IProjectDomainExt Proj { get; set; }
        protected vdDocument Doc { get; set; }
        public Guid Id { get; set; }
        public LegendType LegendType { get; set; }
        public int FigCntr { get; set; }
        public string Description { get; set; }
        public string Unit { get; set; }
        public double Value { get; set; }
        public string MsrmntLabel { get; set; }
        public MsvLegendNode Parent { get; set; }
        public List<MsvLegendNode> Children { get; set; }

        // constructors
        public MsvLegendNode(IProjectDomainExt proj, vdDocument doc, Guid id, MsvLegendNode parent) {
            Proj = proj;
            Doc = doc;
            Id = id;
            LegendType = LegendType.ltNone;
            FigCntr = 0;
            Parent = parent;
            Children = new List<MsvLegendNode>();
            // The constructor attaches the node to its parent's Children, so callers only create
            // child nodes and never add them to the list themselves.
            if(Parent != null)
                Parent.Children.Add(this);

        }
    }
}
