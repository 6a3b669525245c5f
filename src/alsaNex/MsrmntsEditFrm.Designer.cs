namespace alsaNex
{
  partial class MsrmntsEditFrm
  {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Designer generated code

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.bmMsrmntsEdit = new DevExpress.XtraBars.BarManager(this.components);
      this.bar1 = new DevExpress.XtraBars.Bar();
      this.bbiSave__AndClose = new DevExpress.XtraBars.BarButtonItem();
      this.bbiFillDown = new DevExpress.XtraBars.BarButtonItem();
      this.bbiRenumber = new DevExpress.XtraBars.BarButtonItem();
      this.bar2 = new DevExpress.XtraBars.Bar();
      this.bar3 = new DevExpress.XtraBars.Bar();
      this.barDockControlTop = new DevExpress.XtraBars.BarDockControl();
      this.barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
      this.barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
      this.barDockControlRight = new DevExpress.XtraBars.BarDockControl();
      this.bbiCollapse__Tree = new DevExpress.XtraBars.BarButtonItem();
      this.bbiExpand__Tree = new DevExpress.XtraBars.BarButtonItem();
      this.tlMsrmntsEdit = new DevExpress.XtraTreeList.TreeList();
      this.tlcDescr = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.tlcClr = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.riColorEdit = new DevExpress.XtraEditors.Repository.RepositoryItemColorEdit();
      this.tlcNodeType = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.tlcLineWeight = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.riLineWeights = new DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox();
      this.tlcMsrmntType = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.tlcPos = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.tlcId = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.riDisabledCell = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
      this.tlcLabel = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      ((System.ComponentModel.ISupportInitialize)(this.bmMsrmntsEdit)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.tlMsrmntsEdit)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.riColorEdit)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.riLineWeights)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.riDisabledCell)).BeginInit();
      this.SuspendLayout();
      // 
      // ttcCommon
      // 
      this.ttcCommon.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(161)));
      this.ttcCommon.Appearance.Options.UseFont = true;
      // 
      // bmMsrmntsEdit
      // 
      this.bmMsrmntsEdit.Bars.AddRange(new DevExpress.XtraBars.Bar[] {
            this.bar1,
            this.bar2,
            this.bar3});
      this.bmMsrmntsEdit.DockControls.Add(this.barDockControlTop);
      this.bmMsrmntsEdit.DockControls.Add(this.barDockControlBottom);
      this.bmMsrmntsEdit.DockControls.Add(this.barDockControlLeft);
      this.bmMsrmntsEdit.DockControls.Add(this.barDockControlRight);
      this.bmMsrmntsEdit.Form = this;
      this.bmMsrmntsEdit.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
            this.bbiSave__AndClose,
            this.bbiCollapse__Tree,
            this.bbiExpand__Tree,
            this.bbiFillDown,
            this.bbiRenumber});
      this.bmMsrmntsEdit.MainMenu = this.bar2;
      this.bmMsrmntsEdit.MaxItemId = 14;
      this.bmMsrmntsEdit.StatusBar = this.bar3;
      // 
      // bar1
      // 
      this.bar1.BarName = "Tools";
      this.bar1.DockCol = 0;
      this.bar1.DockRow = 0;
      this.bar1.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
      this.bar1.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
            new DevExpress.XtraBars.LinkPersistInfo(this.bbiSave__AndClose),
            new DevExpress.XtraBars.LinkPersistInfo(this.bbiFillDown, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.bbiRenumber)});
      this.bar1.OptionsBar.AllowQuickCustomization = false;
      this.bar1.OptionsBar.DrawDragBorder = false;
      this.bar1.OptionsBar.UseWholeRow = true;
      this.bar1.Text = "Tools";
      // 
      // bbiSave__AndClose
      // 
      this.bbiSave__AndClose.Caption = "Save and close";
      this.bbiSave__AndClose.Hint = "Close window";
      this.bbiSave__AndClose.Id = 6;
      this.bbiSave__AndClose.ImageOptions.ImageIndex = 10;
      this.bbiSave__AndClose.Name = "bbiSave__AndClose";
      this.bbiSave__AndClose.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
      this.bbiSave__AndClose.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiSave_ItemClick);
      // 
      // bbiFillDown
      // 
      this.bbiFillDown.Caption = "Fill down";
      this.bbiFillDown.Id = 11;
      this.bbiFillDown.Name = "bbiFillDown";
      this.bbiFillDown.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiFillDown_ItemClick);
      // 
      // bbiRenumber
      // 
      this.bbiRenumber.Caption = "Renumber";
      this.bbiRenumber.Id = 12;
      this.bbiRenumber.Name = "bbiRenumber";
      this.bbiRenumber.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.bbiRenumber_ItemClick);
      // 
      // bar2
      // 
      this.bar2.BarName = "Main menu";
      this.bar2.DockCol = 0;
      this.bar2.DockRow = 1;
      this.bar2.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
      this.bar2.OptionsBar.MultiLine = true;
      this.bar2.OptionsBar.UseWholeRow = true;
      this.bar2.Text = "Main menu";
      this.bar2.Visible = false;
      // 
      // bar3
      // 
      this.bar3.BarName = "Status bar";
      this.bar3.CanDockStyle = DevExpress.XtraBars.BarCanDockStyle.Bottom;
      this.bar3.DockCol = 0;
      this.bar3.DockRow = 0;
      this.bar3.DockStyle = DevExpress.XtraBars.BarDockStyle.Bottom;
      this.bar3.OptionsBar.AllowQuickCustomization = false;
      this.bar3.OptionsBar.DrawDragBorder = false;
      this.bar3.OptionsBar.UseWholeRow = true;
      this.bar3.Text = "Status bar";
      this.bar3.Visible = false;
      // 
      // barDockControlTop
      // 
      this.barDockControlTop.CausesValidation = false;
      this.barDockControlTop.Dock = System.Windows.Forms.DockStyle.Top;
      this.barDockControlTop.Location = new System.Drawing.Point(0, 0);
      this.barDockControlTop.Manager = this.bmMsrmntsEdit;
      this.barDockControlTop.Size = new System.Drawing.Size(800, 41);
      // 
      // barDockControlBottom
      // 
      this.barDockControlBottom.CausesValidation = false;
      this.barDockControlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.barDockControlBottom.Location = new System.Drawing.Point(0, 430);
      this.barDockControlBottom.Manager = this.bmMsrmntsEdit;
      this.barDockControlBottom.Size = new System.Drawing.Size(800, 20);
      // 
      // barDockControlLeft
      // 
      this.barDockControlLeft.CausesValidation = false;
      this.barDockControlLeft.Dock = System.Windows.Forms.DockStyle.Left;
      this.barDockControlLeft.Location = new System.Drawing.Point(0, 41);
      this.barDockControlLeft.Manager = this.bmMsrmntsEdit;
      this.barDockControlLeft.Size = new System.Drawing.Size(0, 389);
      // 
      // barDockControlRight
      // 
      this.barDockControlRight.CausesValidation = false;
      this.barDockControlRight.Dock = System.Windows.Forms.DockStyle.Right;
      this.barDockControlRight.Location = new System.Drawing.Point(800, 41);
      this.barDockControlRight.Manager = this.bmMsrmntsEdit;
      this.barDockControlRight.Size = new System.Drawing.Size(0, 389);
      // 
      // bbiCollapse__Tree
      // 
      this.bbiCollapse__Tree.Caption = "CollapseTree";
      this.bbiCollapse__Tree.Id = 8;
      this.bbiCollapse__Tree.Name = "bbiCollapse__Tree";
      // 
      // bbiExpand__Tree
      // 
      this.bbiExpand__Tree.Caption = "ExpandTree";
      this.bbiExpand__Tree.Id = 9;
      this.bbiExpand__Tree.Name = "bbiExpand__Tree";
      // 
      // tlMsrmntsEdit
      // 
      this.tlMsrmntsEdit.Columns.AddRange(new DevExpress.XtraTreeList.Columns.TreeListColumn[] {
            this.tlcDescr,
            this.tlcClr,
            this.tlcNodeType,
            this.tlcLineWeight,
            this.tlcMsrmntType,
            this.tlcPos,
            this.tlcId,
            this.tlcLabel});
      this.tlMsrmntsEdit.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tlMsrmntsEdit.Location = new System.Drawing.Point(0, 41);
      this.tlMsrmntsEdit.Name = "tlMsrmntsEdit";
      this.tlMsrmntsEdit.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.riLineWeights,
            this.riColorEdit,
            this.riDisabledCell});
      this.tlMsrmntsEdit.Size = new System.Drawing.Size(800, 389);
      this.tlMsrmntsEdit.TabIndex = 4;
      // 
      // tlcDescr
      // 
      this.tlcDescr.Caption = "Description";
      this.tlcDescr.FieldName = "Descr";
      this.tlcDescr.Name = "tlcDescr";
      this.tlcDescr.Visible = true;
      this.tlcDescr.VisibleIndex = 0;
      // 
      // tlcClr
      // 
      this.tlcClr.Caption = "Color";
      this.tlcClr.ColumnEdit = this.riColorEdit;
      this.tlcClr.FieldName = "Clr";
      this.tlcClr.Name = "tlcClr";
      this.tlcClr.Visible = true;
      this.tlcClr.VisibleIndex = 1;
      // 
      // riColorEdit
      // 
      this.riColorEdit.AutoHeight = false;
      this.riColorEdit.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
      this.riColorEdit.ColorAlignment = DevExpress.Utils.HorzAlignment.Center;
      this.riColorEdit.Name = "riColorEdit";
      this.riColorEdit.StoreColorAsInteger = true;
      // 
      // tlcNodeType
      // 
      this.tlcNodeType.Caption = "NodeType";
      this.tlcNodeType.FieldName = "NodeType";
      this.tlcNodeType.Name = "tlcNodeType";
      this.tlcNodeType.OptionsColumn.ShowInCustomizationForm = false;
      this.tlcNodeType.OptionsColumn.ShowInExpressionEditor = false;
      // 
      // tlcLineWeight
      // 
      this.tlcLineWeight.Caption = "LineWeight";
      this.tlcLineWeight.ColumnEdit = this.riLineWeights;
      this.tlcLineWeight.FieldName = "LineWeight";
      this.tlcLineWeight.Name = "tlcLineWeight";
      this.tlcLineWeight.Visible = true;
      this.tlcLineWeight.VisibleIndex = 2;
      // 
      // riLineWeights
      // 
      this.riLineWeights.AutoHeight = false;
      this.riLineWeights.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
      this.riLineWeights.Name = "riLineWeights";
      // 
      // tlcMsrmntType
      // 
      this.tlcMsrmntType.Caption = "MsrmntType";
      this.tlcMsrmntType.FieldName = "MsrmntType";
      this.tlcMsrmntType.Name = "tlcMsrmntType";
      this.tlcMsrmntType.OptionsColumn.ShowInCustomizationForm = false;
      this.tlcMsrmntType.OptionsColumn.ShowInExpressionEditor = false;
      // 
      // tlcPos
      // 
      this.tlcPos.Caption = "Pos";
      this.tlcPos.FieldName = "Pos";
      this.tlcPos.Name = "tlcPos";
      this.tlcPos.OptionsColumn.ShowInCustomizationForm = false;
      this.tlcPos.OptionsColumn.ShowInExpressionEditor = false;
      // 
      // tlcId
      // 
      this.tlcId.Caption = "Id";
      this.tlcId.FieldName = "Id";
      this.tlcId.Name = "tlcId";
      this.tlcId.OptionsColumn.ShowInCustomizationForm = false;
      this.tlcId.OptionsColumn.ShowInExpressionEditor = false;
      // 
      // riDisabledCell
      // 
      this.riDisabledCell.AutoHeight = false;
      this.riDisabledCell.Name = "riDisabledCell";
      this.riDisabledCell.CustomDisplayText += new DevExpress.XtraEditors.Controls.CustomDisplayTextEventHandler(this.riDisabledCell_CustomDisplayText);
      // 
      // tlcLabel
      // 
      this.tlcLabel.Caption = "Label";
      this.tlcLabel.FieldName = "Label";
      this.tlcLabel.Name = "tlcLabel";
      this.tlcLabel.Visible = true;
      this.tlcLabel.VisibleIndex = 3;
      // 
      // MsrmntsEditFrm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(800, 450);
      this.Controls.Add(this.tlMsrmntsEdit);
      this.Controls.Add(this.barDockControlLeft);
      this.Controls.Add(this.barDockControlRight);
      this.Controls.Add(this.barDockControlBottom);
      this.Controls.Add(this.barDockControlTop);
      this.Name = "MsrmntsEditFrm";
      this.ShowInTaskbar = false;
      this.Text = "MsrmntsEditFrm";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MsrmntsEditFrm_FormClosing);
      this.Load += new System.EventHandler(this.MsrmntsEditFrm_Load);
      ((System.ComponentModel.ISupportInitialize)(this.bmMsrmntsEdit)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.tlMsrmntsEdit)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.riColorEdit)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.riLineWeights)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.riDisabledCell)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private DevExpress.XtraBars.BarManager bmMsrmntsEdit;
    private DevExpress.XtraBars.Bar bar1;
    private DevExpress.XtraBars.BarButtonItem bbiSave__AndClose;
    private DevExpress.XtraBars.BarButtonItem bbiCollapse__Tree;
    private DevExpress.XtraBars.BarButtonItem bbiExpand__Tree;
    private DevExpress.XtraBars.Bar bar2;
    private DevExpress.XtraBars.Bar bar3;
    private DevExpress.XtraBars.BarDockControl barDockControlTop;
    private DevExpress.XtraBars.BarDockControl barDockControlBottom;
    private DevExpress.XtraBars.BarDockControl barDockControlLeft;
    private DevExpress.XtraBars.BarDockControl barDockControlRight;
    private DevExpress.XtraTreeList.Columns.TreeListColumn tlcDescr;
    private DevExpress.XtraTreeList.Columns.TreeListColumn tlcClr;

    private DevExpress.XtraTreeList.Columns.TreeListColumn tlcNodeType;
    private DevExpress.XtraTreeList.Columns.TreeListColumn tlcLineWeight;
    private DevExpress.XtraTreeList.Columns.TreeListColumn tlcMsrmntType;
    private DevExpress.XtraTreeList.Columns.TreeListColumn tlcPos;
    private DevExpress.XtraEditors.Repository.RepositoryItemColorEdit riColorEdit;
    private DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox riLineWeights;
    private DevExpress.XtraBars.BarButtonItem bbiFillDown;
    private DevExpress.XtraEditors.Repository.RepositoryItemTextEdit riDisabledCell;
    private DevExpress.XtraBars.BarButtonItem bbiRenumber;
    public DevExpress.XtraTreeList.TreeList tlMsrmntsEdit;
    public DevExpress.XtraTreeList.Columns.TreeListColumn tlcId;
    private DevExpress.XtraTreeList.Columns.TreeListColumn tlcLabel;
    }
}
