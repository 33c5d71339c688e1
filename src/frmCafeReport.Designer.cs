using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace billiard
{
    public partial class frmCafeReport : Form
    {
        protected override void Dispose(bool disposing)
        {
            // components stays null unless the designer adds container-owned components.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.txtSearch = new System.Windows.Forms.TextBox();
            this.dgvCafeReport = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dgvCafeReport)).BeginInit();
            this.SuspendLayout();
            // 
            // txtSearch
            // 
            this.txtSearch.Location = new System.Drawing.Point(529, 70);
            this.txtSearch.Name = "txtSearch";
            this.txtSearch.Size = new System.Drawing.Size(100, 20);
            this.txtSearch.TabIndex = 0;
            // 
            // dgvCafeReport
            // 
            this.dgvCafeReport.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvCafeReport.Location = new System.Drawing.Point(28, 197);
            this.dgvCafeReport.Name = "dgvCafeReport";
            this.dgvCafeReport.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.dgvCafeReport.Size = new System.Drawing.Size(739, 208);
            this.dgvCafeReport.TabIndex = 1;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.DarkSeaGreen;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.dgvCafeReport);
            this.Controls.Add(this.txtSearch);
            this.MinimizeBox = false;
            this.Name = "frmCafeReport";
            this.Text = "گزارشات کافی شاپ";
            this.Load += new System.EventHandler(this.frmCafeReport_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dgvCafeReport)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Created by the designer but removed from the form by the constructor.
        /// </summary>
        private System.Windows.Forms.TextBox txtSearch;
        private System.Windows.Forms.DataGridView dgvCafeReport;
    }
}
