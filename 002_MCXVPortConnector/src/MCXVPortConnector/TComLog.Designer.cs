namespace MCXVPortConnector
{
	partial class TComLog
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle6 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle7 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle8 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TComLog));
            this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
            this.grdLog = new System.Windows.Forms.DataGridView();
            this.mnuLogViewCOM = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuSaveLogTo = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuImportLog = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuClearLog = new System.Windows.Forms.ToolStripMenuItem();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.btnClearLogCOM = new System.Windows.Forms.Button();
            this.grdStats = new System.Windows.Forms.DataGridView();
            this.colID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStat = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.picHelpCom = new System.Windows.Forms.PictureBox();
            this.txtSendCom = new System.Windows.Forms.ComboBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.colTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colBinary = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colDecoded = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.grdLog)).BeginInit();
            this.mnuLogViewCOM.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grdStats)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picHelpCom)).BeginInit();
            this.SuspendLayout();
            // 
            // tmrRefresh
            // 
            this.tmrRefresh.Interval = 300;
            this.tmrRefresh.Tick += new System.EventHandler(this.tmrRefresh_Tick);
            // 
            // grdLog
            // 
            this.grdLog.AllowDrop = true;
            this.grdLog.AllowUserToAddRows = false;
            this.grdLog.AllowUserToDeleteRows = false;
            this.grdLog.AllowUserToOrderColumns = true;
            this.grdLog.AllowUserToResizeRows = false;
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle4.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle4.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle4.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle4.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.grdLog.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle4;
            this.grdLog.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdLog.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colTime,
            this.colBinary,
            this.colDecoded});
            this.grdLog.ContextMenuStrip = this.mnuLogViewCOM;
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle5.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle5.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle5.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle5.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle5.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle5.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.grdLog.DefaultCellStyle = dataGridViewCellStyle5;
            this.grdLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grdLog.Location = new System.Drawing.Point(0, 0);
            this.grdLog.Name = "grdLog";
            this.grdLog.ReadOnly = true;
            this.grdLog.RowHeadersVisible = false;
            this.grdLog.Size = new System.Drawing.Size(405, 278);
            this.grdLog.TabIndex = 0;
            this.grdLog.VirtualMode = true;
            this.grdLog.CellValueNeeded += new System.Windows.Forms.DataGridViewCellValueEventHandler(this.grdLog_CellValueNeeded);
            this.grdLog.DragDrop += new System.Windows.Forms.DragEventHandler(this.grdLog_DragDrop);
            this.grdLog.DragOver += new System.Windows.Forms.DragEventHandler(this.grdLog_DragOver);
            // 
            // mnuLogViewCOM
            // 
            this.mnuLogViewCOM.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuSaveLogTo,
            this.mnuImportLog,
            this.mnuClearLog});
            this.mnuLogViewCOM.Name = "mnuLogView";
            this.mnuLogViewCOM.Size = new System.Drawing.Size(142, 70);
            // 
            // mnuSaveLogTo
            // 
            this.mnuSaveLogTo.Name = "mnuSaveLogTo";
            this.mnuSaveLogTo.Size = new System.Drawing.Size(141, 22);
            this.mnuSaveLogTo.Text = "Save log to...";
            this.mnuSaveLogTo.Click += new System.EventHandler(this.mnuSaveLogTo_Click);
            // 
            // mnuImportLog
            // 
            this.mnuImportLog.Name = "mnuImportLog";
            this.mnuImportLog.Size = new System.Drawing.Size(141, 22);
            this.mnuImportLog.Text = "Import log...";
            this.mnuImportLog.Click += new System.EventHandler(this.mnuImportLog_Click);
            // 
            // mnuClearLog
            // 
            this.mnuClearLog.Name = "mnuClearLog";
            this.mnuClearLog.Size = new System.Drawing.Size(141, 22);
            this.mnuClearLog.Text = "Clear log";
            this.mnuClearLog.Click += new System.EventHandler(this.mnuClearLog_Click);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "log";
            this.saveFileDialog1.FileName = "quicklog.log";
            this.saveFileDialog1.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
            // 
            // btnClearLogCOM
            // 
            this.btnClearLogCOM.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClearLogCOM.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnClearLogCOM.Location = new System.Drawing.Point(559, 3);
            this.btnClearLogCOM.Name = "btnClearLogCOM";
            this.btnClearLogCOM.Size = new System.Drawing.Size(25, 24);
            this.btnClearLogCOM.TabIndex = 1;
            this.btnClearLogCOM.Text = "X";
            this.toolTip1.SetToolTip(this.btnClearLogCOM, "Clear log and statistics");
            this.btnClearLogCOM.UseVisualStyleBackColor = true;
            this.btnClearLogCOM.Click += new System.EventHandler(this.mnuClearLog_Click);
            // 
            // grdStats
            // 
            this.grdStats.AllowUserToAddRows = false;
            this.grdStats.AllowUserToDeleteRows = false;
            this.grdStats.AllowUserToOrderColumns = true;
            this.grdStats.AllowUserToResizeRows = false;
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle6.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle6.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle6.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle6.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle6.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle6.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.grdStats.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle6;
            this.grdStats.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdStats.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colID,
            this.colStat});
            this.grdStats.ContextMenuStrip = this.mnuLogViewCOM;
            dataGridViewCellStyle7.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle7.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle7.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle7.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle7.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle7.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle7.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.grdStats.DefaultCellStyle = dataGridViewCellStyle7;
            this.grdStats.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grdStats.Location = new System.Drawing.Point(0, 0);
            this.grdStats.Name = "grdStats";
            this.grdStats.ReadOnly = true;
            this.grdStats.RowHeadersVisible = false;
            this.grdStats.Size = new System.Drawing.Size(163, 278);
            this.grdStats.TabIndex = 0;
            this.grdStats.VirtualMode = true;
            this.grdStats.CellValueNeeded += new System.Windows.Forms.DataGridViewCellValueEventHandler(this.grdStats_CellValueNeeded);
            // 
            // colID
            // 
            dataGridViewCellStyle8.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.colID.DefaultCellStyle = dataGridViewCellStyle8;
            this.colID.HeaderText = "ID";
            this.colID.Name = "colID";
            this.colID.ReadOnly = true;
            this.colID.Width = 40;
            // 
            // colStat
            // 
            this.colStat.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colStat.HeaderText = "Stats";
            this.colStat.Name = "colStat";
            this.colStat.ReadOnly = true;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.Location = new System.Drawing.Point(12, 35);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.grdLog);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.grdStats);
            this.splitContainer1.Size = new System.Drawing.Size(572, 278);
            this.splitContainer1.SplitterDistance = 405;
            this.splitContainer1.TabIndex = 25;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // picHelpCom
            // 
            this.picHelpCom.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.picHelpCom.Image = ((System.Drawing.Image)(resources.GetObject("picHelpCom.Image")));
            this.picHelpCom.Location = new System.Drawing.Point(568, 322);
            this.picHelpCom.Name = "picHelpCom";
            this.picHelpCom.Size = new System.Drawing.Size(16, 16);
            this.picHelpCom.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picHelpCom.TabIndex = 27;
            this.picHelpCom.TabStop = false;
            this.picHelpCom.Click += new System.EventHandler(this.picHelpCom_Click);
            // 
            // txtSendCom
            // 
            this.txtSendCom.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSendCom.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtSendCom.Location = new System.Drawing.Point(12, 319);
            this.txtSendCom.Name = "txtSendCom";
            this.txtSendCom.Size = new System.Drawing.Size(550, 22);
            this.txtSendCom.TabIndex = 0;
            this.toolTip1.SetToolTip(this.txtSendCom, "Send data. Click ? on the right for help");
            this.txtSendCom.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtSendCom_KeyPress);
            // 
            // colTime
            // 
            this.colTime.HeaderText = "Time";
            this.colTime.Name = "colTime";
            this.colTime.ReadOnly = true;
            // 
            // colBinary
            // 
            this.colBinary.HeaderText = "Binary";
            this.colBinary.Name = "colBinary";
            this.colBinary.ReadOnly = true;
            // 
            // colDecoded
            // 
            this.colDecoded.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colDecoded.HeaderText = "Modbus";
            this.colDecoded.Name = "colDecoded";
            this.colDecoded.ReadOnly = true;
            // 
            // TComLog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(596, 353);
            this.Controls.Add(this.picHelpCom);
            this.Controls.Add(this.txtSendCom);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.btnClearLogCOM);
            this.Name = "TComLog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Com logger";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TComLog_FormClosing);
            this.Load += new System.EventHandler(this.TComLog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.grdLog)).EndInit();
            this.mnuLogViewCOM.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grdStats)).EndInit();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picHelpCom)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Timer tmrRefresh;
		private System.Windows.Forms.DataGridView grdLog;
		private System.Windows.Forms.ContextMenuStrip mnuLogViewCOM;
		private System.Windows.Forms.ToolStripMenuItem mnuSaveLogTo;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.Button btnClearLogCOM;
		private System.Windows.Forms.DataGridView grdStats;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.DataGridViewTextBoxColumn colID;
		private System.Windows.Forms.DataGridViewTextBoxColumn colStat;
		private System.Windows.Forms.ToolStripMenuItem mnuImportLog;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.PictureBox picHelpCom;
		private System.Windows.Forms.ComboBox txtSendCom;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.ToolStripMenuItem mnuClearLog;
		private System.Windows.Forms.DataGridViewTextBoxColumn colTime;
		private System.Windows.Forms.DataGridViewTextBoxColumn colBinary;
		private System.Windows.Forms.DataGridViewTextBoxColumn colDecoded;
	}
}
