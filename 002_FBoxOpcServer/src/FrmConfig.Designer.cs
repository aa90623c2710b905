namespace FBoxOpcServer
{
    partial class FrmConfig
    {
        /// <summary>
        /// Designer变量
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmConfig));
            this.btnSave = new System.Windows.Forms.Button();
            this.gBottomStatus = new System.Windows.Forms.GroupBox();
            this.tURL = new System.Windows.Forms.TextBox();
            this.lbIp = new System.Windows.Forms.Label();
            this.lbPort = new System.Windows.Forms.Label();
            this.lbLocalUrl = new System.Windows.Forms.Label();
            this.rbBootStart = new System.Windows.Forms.RadioButton();
            this.rbNotBootStart = new System.Windows.Forms.RadioButton();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.gBottomStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(319, 100);
            this.btnSave.Margin = new System.Windows.Forms.Padding(4);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(100, 28);
            this.btnSave.TabIndex = 7;
            this.btnSave.Text = "保 存";
            this.btnSave.UseVisualStyleBackColor = true;
            // 
            // gBottomStatus
            // 
            this.gBottomStatus.Controls.Add(this.lbLocalUrl);
            this.gBottomStatus.Controls.Add(this.lbIp);
            this.gBottomStatus.Controls.Add(this.btnSave);
            this.gBottomStatus.Controls.Add(this.lbPort);
            this.gBottomStatus.Controls.Add(this.txtPort);
            this.gBottomStatus.Controls.Add(this.tURL);
            this.gBottomStatus.Location = new System.Drawing.Point(11, 113);
            this.gBottomStatus.Margin = new System.Windows.Forms.Padding(4);
            this.gBottomStatus.Name = "gBottomStatus";
            this.gBottomStatus.Padding = new System.Windows.Forms.Padding(4);
            this.gBottomStatus.Size = new System.Drawing.Size(433, 139);
            this.gBottomStatus.TabIndex = 8;
            this.gBottomStatus.TabStop = false;
            this.gBottomStatus.Text = "配置";
            // 
            // tURL
            // 
            this.tURL.Location = new System.Drawing.Point(160, 36);
            this.tURL.Margin = new System.Windows.Forms.Padding(4);
            this.tURL.Name = "tURL";
            this.tURL.Size = new System.Drawing.Size(257, 22);
            this.tURL.TabIndex = 5;
            // 
            // lbIp
            // 
            this.lbIp.AutoSize = true;
            this.lbIp.Location = new System.Drawing.Point(32, 39);
            this.lbIp.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbIp.Name = "lbIp";
            this.lbIp.Size = new System.Drawing.Size(105, 17);
            this.lbIp.TabIndex = 3;
            this.lbIp.Text = "分布式服务地址：FBox";
            // 
            // lbPort
            // 
            this.lbPort.AutoSize = true;
            this.lbPort.Location = new System.Drawing.Point(47, 71);
            this.lbPort.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbPort.Name = "lbPort";
            this.lbPort.Size = new System.Drawing.Size(92, 17);
            this.lbPort.TabIndex = 4;
            this.lbPort.Text = "分布式端口号：";
            // 
            // lbLocalUrl
            // 
            this.lbLocalUrl.AutoSize = true;
            this.lbLocalUrl.ForeColor = System.Drawing.Color.Red;
            this.lbLocalUrl.Location = new System.Drawing.Point(175, 106);
            this.lbLocalUrl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbLocalUrl.Name = "lbLocalUrl";
            this.lbLocalUrl.Size = new System.Drawing.Size(120, 17);
            this.lbLocalUrl.TabIndex = 10;
            this.lbLocalUrl.Text = "本地OPC采集URL：";
            // 
            // rbBootStart
            // 
            this.rbBootStart.AutoSize = true;
            this.rbBootStart.Location = new System.Drawing.Point(132, 75);
            this.rbBootStart.Margin = new System.Windows.Forms.Padding(4);
            this.rbBootStart.Name = "rbBootStart";
            this.rbBootStart.Size = new System.Drawing.Size(57, 21);
            this.rbBootStart.TabIndex = 2;
            this.rbBootStart.TabStop = true;
            this.rbBootStart.Text = "开启";
            this.rbBootStart.UseVisualStyleBackColor = true;
            // 
            // rbNotBootStart
            // 
            this.rbNotBootStart.AutoSize = true;
            this.rbNotBootStart.Location = new System.Drawing.Point(45, 75);
            this.rbNotBootStart.Margin = new System.Windows.Forms.Padding(4);
            this.rbNotBootStart.Name = "rbNotBootStart";
            this.rbNotBootStart.Size = new System.Drawing.Size(57, 21);
            this.rbNotBootStart.TabIndex = 1;
            this.rbNotBootStart.TabStop = true;
            this.rbNotBootStart.Text = "关闭";
            this.rbNotBootStart.UseVisualStyleBackColor = true;
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(160, 68);
            this.txtPort.Margin = new System.Windows.Forms.Padding(4);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(257, 22);
            this.txtPort.TabIndex = 6;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(41, 33);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(176, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "HTTP通讯：";
            // 
            // FrmConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(448, 258);
            this.Controls.Add(this.gBottomStatus);
            this.Controls.Add(this.rbBootStart);
            this.Controls.Add(this.rbNotBootStart);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "配置";
            this.gBottomStatus.ResumeLayout(false);
            this.gBottomStatus.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton rbNotBootStart;
        private System.Windows.Forms.RadioButton rbBootStart;
        private System.Windows.Forms.Label lbIp;
        private System.Windows.Forms.Label lbPort;
        private System.Windows.Forms.TextBox tURL;
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.GroupBox gBottomStatus;
        private System.Windows.Forms.Label lbLocalUrl;
    }
}
