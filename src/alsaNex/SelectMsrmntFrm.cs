/*
 * A modal dialog lets the user pick one of a given list of measurements, or a leading "new
 * measurement" entry. The static SelectMsrmnt creates the form, shows it, and on any result other
 * than Cancel writes the chosen id back through its ref parameter. On load, the form builds
 * m_SelMsrmnts from the project's 2D measurements table in the order of the ids it was given. It
 * then binds that list to the list box. Msrmnt reads the entry at the list box's selected index,
 * so that index and the list's order must stay aligned. The form restores its control layout on
 * load and saves it on closing.
 */
namespace alsaNex
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Resources;
    using System.Windows.Forms;
    using DevExpress.Utils;
    using DevExpress.XtraBars;
    using DevExpress.XtraBars.Docking;
    using DevExpress.XtraEditors;
    using DevExpress.XtraEditors.Controls;
    using bririzoLib;
    using ILStandardLIB;
    using ILVSLib;

    /// <summary>
    /// Измервания в проекта за конкретен лист.
    /// </summary>
    public class SelectMsrmntFrm : ilFormDialog
    {
        private IProjectDomainExt m_Proj;
        private ListBoxControl lbMsrmnts;
        private List<SelMsrmnt> m_SelMsrmnts;
        /// <summary>
        /// These ids are shown in the order given, after the leading new-measurement entry.
        /// </summary>
        private List<Guid> m_Msrmnts;
        private IContainer components = null;

        /// <summary>Избор на измерване.</summary>
        /// <returns>Дали е избрано измерване.</returns>
        public static bool SelectMsrmnt(IProjectDomainExt proj, List<Guid> msrmnts, ref Guid msrmntId)
        {
            // The form is created with Guid.Empty as its operation id.
            using (SelectMsrmntFrm frm = new SelectMsrmntFrm(Guid.Empty, proj, msrmnts))
            {
                // On Cancel the ref argument keeps its incoming value.
                if (frm.ShowDialog() == DialogResult.Cancel)
                    return false;
                // This is Guid.Empty when the first entry, the new-measurement item, is chosen.
                msrmntId = frm.Msrmnt.Id;
            }
            return true;
        }

        /// <summary>Избран елемент.</summary>
        public SelMsrmnt Msrmnt
        {
            get
            {
                // The selected index refers directly to m_SelMsrmnts because that list is the list
                // box's data source.
                return m_SelMsrmnts[lbMsrmnts.SelectedIndex];
            }
        }

        /// <summary>
        /// This constructor leaves m_Proj and m_Msrmnts unset, while the Load handler reads both.
        /// </summary>
        public SelectMsrmntFrm()
        {
            InitializeComponent();
        }

        /// <summary>Конструктор</summary>
        public SelectMsrmntFrm(Guid operationId, IProjectDomainExt proj, List<Guid> msrmnts)
            : base(operationId)
        {
            InitializeComponent();
            m_Proj = proj;
            m_Msrmnts = msrmnts;
        }

        public override void SetControlsLayoutVersion()
        {
            base.SetControlsLayoutVersion();
            FrmLayoutVersion = "B5504FEC-2249-47DF-8E82-BD2833D796AF";
        }

        private void SelectMsrmntFrm_Load(object sender, EventArgs e)
        {
            // Restores the layout under the same key that the FormClosing handler saves to.
            ilLIB.RestoreControlLayout(this, "Extraxion");
            FormBorderStyle = FormBorderStyle.Sizable;
            PrepareControls(null, null, null, false);
            AdjustStandardButtonsPositions(true, true);

            m_SelMsrmnts = new List<SelMsrmnt>();
            // Entry 0 always has Id Guid.Empty and shows the "NewMsrmnt" resource text inside
            // angle brackets.
            m_SelMsrmnts.Add(new SelMsrmnt { Id = Guid.Empty, Descr = "<" + ilStandardLIB.RsrcMngr.GetStrRsrc("NewMsrmnt") + ">" });
            DataTable tblMsrmnts = m_Proj.MdtrExec(ProjMdtrActions.GetMeasurements2dTable, null, false) as DataTable;
            foreach (Guid id in m_Msrmnts)
            {
                // Looks up each id by its MSRMNTGID column and uses the first matching row.
                DataRow[] rows = tblMsrmnts.Select(string.Format("MSRMNTGID = '{0}'", id));
                m_SelMsrmnts.Add(
                    new SelMsrmnt
                    {
                        Id = ilLIB.GetGuid(rows[0]["MSRMNTGID"]),
                        Descr = rows[0]["MSRMNTDescr"].ToString()
                    }
                    );
            }

            // The data source is bound only after the list is complete, with each item shown by
            // its Descr property.
            lbMsrmnts.DataSource = m_SelMsrmnts;
            lbMsrmnts.DisplayMember = "Descr";
        }

        private void SelectMsrmntFrm_FormClosing(object sender, FormClosingEventArgs e)
        {
            ilLIB.SaveControlLayout(this, "Extraxion", null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lbMsrmnts = new ListBoxControl();
            ((ISupportInitialize)pcDialog).BeginInit();
            pcDialog.SuspendLayout();
            ((ISupportInitialize)lbMsrmnts).BeginInit();
            SuspendLayout();
            // 
            // pcDialog
            // 
            pcDialog.Location = new Point(0, 407);
            pcDialog.Size = new Size(363, 43);
            // 
            // btnOk
            // 
            btnOk.Location = new Point(18, 8);
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(117, 8);
            // 
            // ttcCommon
            // 
            ttcCommon.Appearance.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(161)));
            ttcCommon.Appearance.Options.UseFont = true;
            // 
            // lbMsrmnts
            // 
            lbMsrmnts.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lbMsrmnts.Cursor = Cursors.Default;
            lbMsrmnts.Location = new Point(13, 13);
            lbMsrmnts.Name = "lbMsrmnts";
            lbMsrmnts.Size = new Size(333, 376);
            lbMsrmnts.TabIndex = 1;
            // 
            // SelectMsrmntFrm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(363, 450);
            Controls.Add(lbMsrmnts);
            Name = "SelectMsrmntFrm";
            Text = "SelectMsrmntFrm";
            FormClosing += new FormClosingEventHandler(SelectMsrmntFrm_FormClosing);
            Load += new EventHandler(SelectMsrmntFrm_Load);
            Controls.SetChildIndex(pcDialog, 0);
            Controls.SetChildIndex(lbMsrmnts, 0);
            ((ISupportInitialize)pcDialog).EndInit();
            pcDialog.ResumeLayout(false);
            ((ISupportInitialize)lbMsrmnts).EndInit();
            ResumeLayout(false);
        }
    }

    public class SelMsrmnt
    {
        public Guid Id
        {
            get;
            set;
        }

        public string Descr
        {
            get;
            set;
        }
    }
}
