namespace MCXVPortConnector
{
    partial class TCANSpy
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView lstSpyLog;
        private System.Windows.Forms.ColumnHeader colVarID;
        private System.Windows.Forms.ColumnHeader colOp;
        private System.Windows.Forms.ColumnHeader colValue;
        private System.Windows.Forms.Timer tmrResetRecentFlag;
        private System.Windows.Forms.ColumnHeader colSource;
        private System.Windows.Forms.ColumnHeader colDest;
        private System.Windows.Forms.ColumnHeader colRecent;
        private System.Windows.Forms.ContextMenuStrip mnuList;
        private System.Windows.Forms.ToolStripMenuItem mnuClearList;
        private System.Windows.Forms.ToolStripMenuItem mnuAutoResetUpdateFlag;
        private System.Windows.Forms.ToolStripMenuItem mnuResetUpdateFlag;
        private System.Windows.Forms.ColumnHeader colCount;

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
            this.components = new System.ComponentModel.Container();
            this.lstSpyLog = new System.Windows.Forms.ListView();
            this.colSource = new System.Windows.Forms.ColumnHeader();
            this.colDest = new System.Windows.Forms.ColumnHeader();
            this.colVarID = new System.Windows.Forms.ColumnHeader();
            this.colOp = new System.Windows.Forms.ColumnHeader();
            this.colValue = new System.Windows.Forms.ColumnHeader();
            this.colRecent = new System.Windows.Forms.ColumnHeader();
            this.mnuList = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuClearList = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAutoResetUpdateFlag = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuResetUpdateFlag = new System.Windows.Forms.ToolStripMenuItem();
            this.tmrResetRecentFlag = new System.Windows.Forms.Timer(this.components);
            this.colCount = new System.Windows.Forms.ColumnHeader();
            this.mnuList.SuspendLayout();
            this.SuspendLayout();
            // 
            // lstSpyLog
            // 
            this.lstSpyLog.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colSource,
            this.colDest,
            this.colVarID,
            this.colOp,
            this.colValue,
            this.colRecent,
            this.colCount});
            this.lstSpyLog.ContextMenuStrip = this.mnuList;
            this.lstSpyLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstSpyLog.FullRowSelect = true;
            this.lstSpyLog.Location = new System.Drawing.Point(0, 0);
            this.lstSpyLog.MultiSelect = false;
            this.lstSpyLog.Name = "lstSpyLog";
            this.lstSpyLog.Size = new System.Drawing.Size(443, 253);
            this.lstSpyLog.TabIndex = 0;
            this.lstSpyLog.UseCompatibleStateImageBehavior = false;
            this.lstSpyLog.View = System.Windows.Forms.View.Details;
            // 
            // colSource
            // 
            this.colSource.Text = "Source";
            this.colSource.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // colDest
            // 
            this.colDest.Text = "Dest";
            this.colDest.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // colVarID
            // 
            this.colVarID.Text = "VarID";
            this.colVarID.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // colOp
            // 
            this.colOp.Text = "Op";
            this.colOp.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // colValue
            // 
            this.colValue.Text = "Value";
            this.colValue.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // colRecent
            // 
            this.colRecent.Text = "";
            this.colRecent.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // mnuList
            // 
            this.mnuList.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuClearList,
            this.mnuAutoResetUpdateFlag,
            this.mnuResetUpdateFlag});
            this.mnuList.Name = "mnuList";
            this.mnuList.Size = new System.Drawing.Size(189, 70);
            // 
            // mnuClearList
            // 
            this.mnuClearList.Name = "mnuClearList";
            this.mnuClearList.Size = new System.Drawing.Size(188, 22);
            this.mnuClearList.Text = "Clear list";
            this.mnuClearList.Click += new System.EventHandler(this.mnuClearList_Click);
            // 
            // mnuAutoResetUpdateFlag
            // 
            this.mnuAutoResetUpdateFlag.Checked = true;
            this.mnuAutoResetUpdateFlag.CheckOnClick = true;
            this.mnuAutoResetUpdateFlag.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mnuAutoResetUpdateFlag.Name = "mnuAutoResetUpdateFlag";
            this.mnuAutoResetUpdateFlag.Size = new System.Drawing.Size(188, 22);
            this.mnuAutoResetUpdateFlag.Text = "Autoreset update flag";
            // 
            // mnuResetUpdateFlag
            // 
            this.mnuResetUpdateFlag.Name = "mnuResetUpdateFlag";
            this.mnuResetUpdateFlag.Size = new System.Drawing.Size(188, 22);
            this.mnuResetUpdateFlag.Text = "Reset update flag";
            this.mnuResetUpdateFlag.Click += new System.EventHandler(this.mnuResetUpdateFlag_Click);
            // 
            // tmrResetRecentFlag
            // 
            this.tmrResetRecentFlag.Interval = 2000;
            this.tmrResetRecentFlag.Tick += new System.EventHandler(this.tmrResetRecentFlag_Tick);
            // 
            // colCount
            // 
            this.colCount.Text = "Count";
            // 
            // TCANSpy
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(443, 253);
            this.Controls.Add(this.lstSpyLog);
            this.Name = "TCANSpy";
            this.Text = "CANSpy";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CANSpy_FormClosing);
            this.Load += new System.EventHandler(this.CANSpy_Load);
            this.mnuList.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
