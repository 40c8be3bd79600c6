namespace MCXVPortConnector
{
    partial class TVarBrowser
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.DataGridView grdValues;
        private System.Windows.Forms.DataGridViewTextBoxColumn colNodeID;
        private System.Windows.Forms.DataGridViewTextBoxColumn colAddress;
        private System.Windows.Forms.DataGridViewTextBoxColumn colValue;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            this.grdValues = new System.Windows.Forms.DataGridView();
            this.colNodeID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colAddress = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.grdValues)).BeginInit();
            this.SuspendLayout();
            // 
            // grdValues
            // 
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.grdValues.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.grdValues.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdValues.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colNodeID,
            this.colAddress,
            this.colValue});
            this.grdValues.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grdValues.Location = new System.Drawing.Point(0, 0);
            this.grdValues.Name = "grdValues";
            this.grdValues.Size = new System.Drawing.Size(404, 539);
            this.grdValues.TabIndex = 6;
            this.grdValues.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.grdValues_CellEndEdit);
            this.grdValues.UserDeletedRow += new System.Windows.Forms.DataGridViewRowEventHandler(this.grdValues_UserDeletedRow);
            // 
            // colNodeID
            // 
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.colNodeID.DefaultCellStyle = dataGridViewCellStyle2;
            this.colNodeID.HeaderText = "NodeID";
            this.colNodeID.Name = "colNodeID";
            // 
            // colAddress
            // 
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.colAddress.DefaultCellStyle = dataGridViewCellStyle3;
            this.colAddress.HeaderText = "Index";
            this.colAddress.Name = "colAddress";
            // 
            // colValue
            // 
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.colValue.DefaultCellStyle = dataGridViewCellStyle4;
            this.colValue.HeaderText = "Value";
            this.colValue.Name = "colValue";
            // 
            // TVarBrowser
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(404, 539);
            this.Controls.Add(this.grdValues);
            this.Name = "TVarBrowser";
            this.Text = "Inspector";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TVarBrowser_FormClosing);
            this.Load += new System.EventHandler(this.TVarBrowser_Load);
            ((System.ComponentModel.ISupportInitialize)(this.grdValues)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
