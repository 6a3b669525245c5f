/*
 * Groups the tree-list columns that a measurement's id, type, sheet id, description, label and
 * node type are read from, along with a parent id string.
 */
namespace alsaNex
{
    using DevExpress.XtraTreeList.Columns;

    /// <summary>
    /// Параметри за избор
    /// </summary>
    public class SelectMsrmntsParams
    {
        public TreeListColumn MsrmntIdClmn { get; set; }
        public string MsrmntParentId { get; set; }
        public TreeListColumn MsrmntTypeClmn { get; set; }
        public TreeListColumn SheetIdClmn { get; set; }
        public TreeListColumn DescrClmn { get; set; }
        public TreeListColumn LabelClmn { get; set; }
        public TreeListColumn NodeTypeClmn { get; set; }
    }
}
