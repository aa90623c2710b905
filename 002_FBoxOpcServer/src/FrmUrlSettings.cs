/*
 * A WinForms settings dialog for two addresses: on load it fills both text boxes from
 * configuration, and on save it validates them and writes them back. Saving also stores two more
 * keys derived from the program file path.
 */
using FBoxOpcServer.Helper;
using NewLife.Configuration;
using NewLife.Log;
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FBoxOpcServer
{
    public class FrmUrlSettings : Form
    {

        string regexStr = "^http(s)?://([a-zA-Z0-9][a-zA-Z0-9]+.)+[a-z]+(:\\d+)?/.*$";

        private System.ComponentModel.IContainer components = null;
        private GroupBox groupBox1;
        private Label label3;
        private Label label1;
        private Button btn_save;
        private Label label2;
        private TextBox tb_exeFilePath;
        private TextBox tb_selfUrl;

        public FrmUrlSettings()
        {
            InitializeComponent();
            // This must run after InitializeComponent, because btn_save is still null before that.
            RegisterEvents();
        }

        private void RegisterEvents()
        {
            this.Load += new EventHandler(FrmUrlSettings_Load);
            this.btn_save.Click += new EventHandler(btn_save_Click);
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_save_Click(object sender, EventArgs e)
        {
            Regex rx;
            // The checks run in order and return at the first failure, so only one error message
            // is ever shown.
            if (string.IsNullOrEmpty(this.tb_selfUrl.Text))
            {
                MessageBoxUtil.ShowMessageBoxError("项目地址不能为空！");
                return;
            }
            if (string.IsNullOrEmpty(this.tb_exeFilePath.Text))
            {
                MessageBoxUtil.ShowMessageBoxError("项目Releases程序文件路径不能为空！");
                return;
            }

            //验证URL
            rx = new Regex(regexStr, RegexOptions.None);
            if (!rx.IsMatch(this.tb_selfUrl.Text.Trim()) )
            {
                MessageBoxUtil.ShowMessageBoxError("项目地址输入不正确！");
                return;
            }
          
            // The program file path is tested with the same URL pattern, so it must also be an
            // http(s) address with a path.
            if (!rx.IsMatch(this.tb_exeFilePath.Text.Trim()))
            {
                MessageBoxUtil.ShowMessageBoxError("项目Releases程序文件路径输入不正确！");
                return;
            }
          

            try
            {
                Config.SetConfig("SelfUrl", this.tb_selfUrl.Text.Trim());
                Config.SetConfig("ExeFilePath", this.tb_exeFilePath.Text.Trim());
                Config.SetConfig("SettingKeyA", this.tb_exeFilePath.Text.Trim() + "SettingSuffixA");
                Config.SetConfig("SettingKeyB", this.tb_exeFilePath.Text.Trim() + "SettingSuffixB");

                MessageBoxUtil.ShowMessageBoxInfo("保存成功！");

            }
            catch (Exception ex)
            {
                // The full exception text is logged before the generic failure message is shown.
                XTrace.WriteLine(ex.ToString());
                MessageBoxUtil.ShowMessageBoxError("保存失败！");
            }

        }

        void FrmUrlSettings_Load(object sender, EventArgs e)
        {
            // The stored values are shown exactly as read, without validation.
            var selfUrl = Config.GetConfig<string>("SelfUrl");
            var exeFilePath = Config.GetConfig<string>("ExeFilePath");
            tb_selfUrl.Text = selfUrl;
            tb_exeFilePath.Text = exeFilePath;
        }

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmUrlSettings));
            this.groupBox1 = new GroupBox();
            this.label3 = new Label();
            this.label1 = new Label();
            this.btn_save = new Button();
            this.label2 = new Label();
            this.tb_exeFilePath = new TextBox();
            this.tb_selfUrl = new TextBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.btn_save);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.tb_exeFilePath);
            this.groupBox1.Controls.Add(this.tb_selfUrl);
            this.groupBox1.Location = new Point(5, 5);
            this.groupBox1.Margin = new Padding(4, 4, 4, 4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new Padding(4, 4, 4, 4);
            this.groupBox1.Size = new Size(433, 166);
            this.groupBox1.TabIndex = 9;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "地址设置";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = Color.Red;
            this.label3.Location = new Point(281, 103);
            this.label3.Margin = new Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new Size(120, 17);
            this.label3.TabIndex = 10;
            this.label3.Text = "* 请输入完整地址";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(32, 39);
            this.label1.Margin = new Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(105, 17);
            this.label1.TabIndex = 3;
            this.label1.Text = "项目地址：";
            // 
            // btn_save
            // 
            this.btn_save.Location = new Point(319, 129);
            this.btn_save.Margin = new Padding(4, 4, 4, 4);
            this.btn_save.Name = "btn_save";
            this.btn_save.Size = new Size(100, 28);
            this.btn_save.TabIndex = 7;
            this.btn_save.Text = "保存";
            this.btn_save.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(47, 71);
            this.label2.Margin = new Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(92, 17);
            this.label2.TabIndex = 4;
            this.label2.Text = "程序文件路径：";
            // 
            // tb_exeFilePath
            // 
            this.tb_exeFilePath.Location = new Point(160, 68);
            this.tb_exeFilePath.Margin = new Padding(4, 4, 4, 4);
            this.tb_exeFilePath.Name = "tb_exeFilePath";
            this.tb_exeFilePath.Size = new Size(257, 22);
            this.tb_exeFilePath.TabIndex = 6;
            // 
            // tb_selfUrl
            // 
            this.tb_selfUrl.Location = new Point(160, 36);
            this.tb_selfUrl.Margin = new Padding(4, 4, 4, 4);
            this.tb_selfUrl.Name = "tb_selfUrl";
            this.tb_selfUrl.Size = new Size(257, 22);
            this.tb_selfUrl.TabIndex = 5;
            // 
            // FrmUrlSettings
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(445, 177);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmUrlSettings";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "地址设置";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
