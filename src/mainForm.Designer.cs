namespace NCREOneProjectUpdate
{
    partial class mainForm
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(mainForm));
            this.progressBar_download = new System.Windows.Forms.ProgressBar();
            this.lb_updateProgress = new System.Windows.Forms.Label();
            this.lb_percent = new System.Windows.Forms.Label();
            this.lb_updateStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar_download
            // 
            this.progressBar_download.Location = new System.Drawing.Point(22, 83);
            this.progressBar_download.Name = "progressBar_download";
            this.progressBar_download.Size = new System.Drawing.Size(488, 27);
            this.progressBar_download.TabIndex = 0;
            // 
            // lb_updateProgress
            // 
            this.lb_updateProgress.AutoSize = true;
            this.lb_updateProgress.Font = new System.Drawing.Font("微软雅黑", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lb_updateProgress.Location = new System.Drawing.Point(17, 26);
            this.lb_updateProgress.Name = "lb_updateProgress";
            this.lb_updateProgress.Size = new System.Drawing.Size(93, 26);
            this.lb_updateProgress.TabIndex = 1;
            this.lb_updateProgress.Text = "更新进度:";
            // 
            // lb_percent
            // 
            this.lb_percent.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lb_percent.AutoSize = true;
            this.lb_percent.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lb_percent.Location = new System.Drawing.Point(527, 88);
            this.lb_percent.Name = "lb_percent";
            this.lb_percent.Size = new System.Drawing.Size(31, 19);
            this.lb_percent.TabIndex = 2;
            this.lb_percent.Text = "0%";
            // 
            // lb_updateStatus
            // 
            this.lb_updateStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lb_updateStatus.AutoSize = true;
            this.lb_updateStatus.Font = new System.Drawing.Font("隶书", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lb_updateStatus.Location = new System.Drawing.Point(19, 141);
            this.lb_updateStatus.Name = "lb_updateStatus";
            this.lb_updateStatus.Size = new System.Drawing.Size(136, 16);
            this.lb_updateStatus.TabIndex = 3;
            this.lb_updateStatus.Text = "准备下载更新文件";
            // 
            // mainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(630, 191);
            this.Controls.Add(this.lb_updateStatus);
            this.Controls.Add(this.lb_percent);
            this.Controls.Add(this.lb_updateProgress);
            this.Controls.Add(this.progressBar_download);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "mainForm";
            this.Text = "启明二级MSOffice更新程序";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.mainForm_FormClosing);
            this.Load += new System.EventHandler(this.mainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ProgressBar progressBar_download;
        private System.Windows.Forms.Label lb_updateProgress;
        private System.Windows.Forms.Label lb_percent;
        private System.Windows.Forms.Label lb_updateStatus;
    }
}
