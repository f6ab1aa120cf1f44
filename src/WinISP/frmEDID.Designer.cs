namespace WinISP
{
    partial class frmEDID
    {
        /// <summary>
        /// 設計工具所需的變數。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.DataGridView regDataGridView;
        private System.Windows.Forms.Button btnReadEDID;
        private System.Windows.Forms.Button btnWriteEDID;
        private System.Windows.Forms.Button btnSelEDIDFile;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cboConnectedMonitor;
        private System.Windows.Forms.Button btnUpdateEDID;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lblErrorCode;
        private System.Windows.Forms.Button btnSave;

        /// <summary>
        /// 清除任何使用中的資源。
        /// </summary>
        /// <param name="disposing">如果應該公開 Managed 資源則為 true，否則為 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form 設計工具產生的程式碼

        /// <summary>
        /// 此為設計工具支援所需的方法 - 請勿使用程式碼編輯器修改
        /// 這個方法的內容。
        /// </summary>
        private void InitializeComponent()
        {
            this.regDataGridView = new System.Windows.Forms.DataGridView();
            this.btnReadEDID = new System.Windows.Forms.Button();
            this.btnWriteEDID = new System.Windows.Forms.Button();
            this.btnSelEDIDFile = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.label1 = new System.Windows.Forms.Label();
            this.cboConnectedMonitor = new System.Windows.Forms.ComboBox();
            this.btnUpdateEDID = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.lblErrorCode = new System.Windows.Forms.Label();
            this.btnSave = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.regDataGridView)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // regDataGridView
            // 
            this.regDataGridView.AllowUserToAddRows = false;
            this.regDataGridView.AllowUserToDeleteRows = false;
            this.regDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.regDataGridView.Location = new System.Drawing.Point(152, 52);
            this.regDataGridView.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.regDataGridView.Name = "regDataGridView";
            this.regDataGridView.RowHeadersWidth = 51;
            this.regDataGridView.Size = new System.Drawing.Size(559, 439);
            this.regDataGridView.TabIndex = 116;
            this.regDataGridView.Visible = false;
            // 
            // btnReadEDID
            // 
            this.btnReadEDID.Font = new System.Drawing.Font("Calibri", 12F);
            this.btnReadEDID.Location = new System.Drawing.Point(10, 122);
            this.btnReadEDID.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnReadEDID.Name = "btnReadEDID";
            this.btnReadEDID.Size = new System.Drawing.Size(139, 31);
            this.btnReadEDID.TabIndex = 117;
            this.btnReadEDID.Text = "Read EDID";
            this.btnReadEDID.UseVisualStyleBackColor = true;
            this.btnReadEDID.Visible = false;
            this.btnReadEDID.Click += new System.EventHandler(this.btnReadEDID_Click);
            // 
            // btnWriteEDID
            // 
            this.btnWriteEDID.Font = new System.Drawing.Font("Calibri", 12F);
            this.btnWriteEDID.Location = new System.Drawing.Point(9, 158);
            this.btnWriteEDID.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnWriteEDID.Name = "btnWriteEDID";
            this.btnWriteEDID.Size = new System.Drawing.Size(139, 31);
            this.btnWriteEDID.TabIndex = 118;
            this.btnWriteEDID.Text = "Write EDID";
            this.btnWriteEDID.UseVisualStyleBackColor = true;
            this.btnWriteEDID.Visible = false;
            this.btnWriteEDID.Click += new System.EventHandler(this.btnWriteEDID_Click);
            // 
            // btnSelEDIDFile
            // 
            this.btnSelEDIDFile.Font = new System.Drawing.Font("Calibri", 12F);
            this.btnSelEDIDFile.Location = new System.Drawing.Point(10, 85);
            this.btnSelEDIDFile.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnSelEDIDFile.Name = "btnSelEDIDFile";
            this.btnSelEDIDFile.Size = new System.Drawing.Size(139, 31);
            this.btnSelEDIDFile.TabIndex = 119;
            this.btnSelEDIDFile.Text = "Select EDID File";
            this.btnSelEDIDFile.UseVisualStyleBackColor = true;
            this.btnSelEDIDFile.Visible = false;
            this.btnSelEDIDFile.Click += new System.EventHandler(this.btnSelEDIDFile_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 108);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(469, 22);
            this.statusStrip1.TabIndex = 120;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(128, 17);
            this.toolStripStatusLabel1.Text = "toolStripStatusLabel1";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Calibri", 12F);
            this.label1.Location = new System.Drawing.Point(12, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(99, 19);
            this.label1.TabIndex = 122;
            this.label1.Text = "Display Name";
            // 
            // cboConnectedMonitor
            // 
            this.cboConnectedMonitor.Font = new System.Drawing.Font("Calibri", 12F);
            this.cboConnectedMonitor.FormattingEnabled = true;
            this.cboConnectedMonitor.Location = new System.Drawing.Point(16, 29);
            this.cboConnectedMonitor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.cboConnectedMonitor.Name = "cboConnectedMonitor";
            this.cboConnectedMonitor.Size = new System.Drawing.Size(121, 27);
            this.cboConnectedMonitor.TabIndex = 121;
            // 
            // btnUpdateEDID
            // 
            this.btnUpdateEDID.Font = new System.Drawing.Font("Calibri", 12F);
            this.btnUpdateEDID.Location = new System.Drawing.Point(281, 24);
            this.btnUpdateEDID.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnUpdateEDID.Name = "btnUpdateEDID";
            this.btnUpdateEDID.Size = new System.Drawing.Size(139, 31);
            this.btnUpdateEDID.TabIndex = 123;
            this.btnUpdateEDID.Text = "Update EDID";
            this.btnUpdateEDID.UseVisualStyleBackColor = true;
            this.btnUpdateEDID.Click += new System.EventHandler(this.btnUpdateEDID_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Calibri", 12F);
            this.label2.Location = new System.Drawing.Point(13, 75);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(77, 19);
            this.label2.TabIndex = 124;
            this.label2.Text = "Error Code";
            this.label2.Visible = false;
            // 
            // lblErrorCode
            // 
            this.lblErrorCode.AutoSize = true;
            this.lblErrorCode.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
            this.lblErrorCode.Font = new System.Drawing.Font("Calibri", 12F);
            this.lblErrorCode.Location = new System.Drawing.Point(94, 75);
            this.lblErrorCode.Name = "lblErrorCode";
            this.lblErrorCode.Size = new System.Drawing.Size(25, 19);
            this.lblErrorCode.TabIndex = 125;
            this.lblErrorCode.Text = "E0";
            this.lblErrorCode.Visible = false;
            // 
            // btnSave
            // 
            this.btnSave.Font = new System.Drawing.Font("Calibri", 12F);
            this.btnSave.Location = new System.Drawing.Point(10, 194);
            this.btnSave.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(139, 31);
            this.btnSave.TabIndex = 126;
            this.btnSave.Text = "Save EDID";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Visible = false;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // frmEDID
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(469, 130);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.lblErrorCode);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.btnUpdateEDID);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cboConnectedMonitor);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.btnSelEDIDFile);
            this.Controls.Add(this.btnWriteEDID);
            this.Controls.Add(this.btnReadEDID);
            this.Controls.Add(this.regDataGridView);
            this.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmEDID";
            this.Text = "BRIVERIA EDID Update Tool v1.5";
            this.Load += new System.EventHandler(this.frmEDID_Load);
            ((System.ComponentModel.ISupportInitialize)(this.regDataGridView)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
