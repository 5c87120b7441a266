namespace MireNix {
    partial class MainForm {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.buttonInject = new System.Windows.Forms.Button();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.labelVersion = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panelDeployType = new System.Windows.Forms.Panel();
            this.radioSandbox = new System.Windows.Forms.RadioButton();
            this.radioAdminDeploy = new System.Windows.Forms.RadioButton();
            this.label4 = new System.Windows.Forms.Label();
            this.radioClientOnly = new System.Windows.Forms.RadioButton();
            this.radioBrowserAndClient = new System.Windows.Forms.RadioButton();
            this.panel2 = new System.Windows.Forms.Panel();
            this.radioIP2013 = new System.Windows.Forms.RadioButton();
            this.label3 = new System.Windows.Forms.Label();
            this.radioIP2010 = new System.Windows.Forms.RadioButton();
            this.radioIP2007 = new System.Windows.Forms.RadioButton();
            this.textBoxPath = new System.Windows.Forms.TextBox();
            this.chkIncludeTermSetAPIs = new System.Windows.Forms.CheckBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.buttonUninject = new System.Windows.Forms.Button();
            this.backgroundWorkerUninject = new System.ComponentModel.BackgroundWorker();
            this.labelExpiration = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.panelDeployType.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.Location = new System.Drawing.Point(17, 16);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(621, 42);
            this.label1.TabIndex = 0;
            this.label1.Text = "This tool allows you to inject the Norrevik Rules Library into a codeless InfoPath solution. ";
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.Location = new System.Drawing.Point(21, 58);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(617, 33);
            this.label2.TabIndex = 1;
            this.label2.Text = "&Specify a path to the InfoPath solution or drag-and-drop the file into this window:";
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowse.Location = new System.Drawing.Point(539, 96);
            this.buttonBrowse.Margin = new System.Windows.Forms.Padding(4);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(100, 28);
            this.buttonBrowse.TabIndex = 3;
            this.buttonBrowse.Text = "&Browse";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // buttonInject
            // 
            this.buttonInject.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonInject.Enabled = false;
            this.buttonInject.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonInject.Location = new System.Drawing.Point(497, 138);
            this.buttonInject.Margin = new System.Windows.Forms.Padding(4);
            this.buttonInject.Name = "buttonInject";
            this.buttonInject.Size = new System.Drawing.Size(140, 60);
            this.buttonInject.TabIndex = 4;
            this.buttonInject.Text = "&Inject!";
            this.buttonInject.UseVisualStyleBackColor = true;
            this.buttonInject.Click += new System.EventHandler(this.buttonInject_Click);
            // 
            // textBoxLog
            // 
            this.textBoxLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxLog.Location = new System.Drawing.Point(25, 258);
            this.textBoxLog.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxLog.Size = new System.Drawing.Size(612, 376);
            this.textBoxLog.TabIndex = 5;
            // 
            // openFileDialog
            // 
            this.openFileDialog.Filter = "InfoPath Solution|*.xsn;manifest.xsf;*.xtp";
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
            this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
            // 
            // labelVersion
            // 
            this.labelVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelVersion.AutoSize = true;
            this.labelVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVersion.Location = new System.Drawing.Point(0, 641);
            this.labelVersion.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(0, 16);
            this.labelVersion.TabIndex = 6;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.panelDeployType);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.radioClientOnly);
            this.panel1.Controls.Add(this.radioBrowserAndClient);
            this.panel1.Location = new System.Drawing.Point(25, 165);
            this.panel1.Margin = new System.Windows.Forms.Padding(4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(319, 62);
            this.panel1.TabIndex = 7;
            // 
            // panelDeployType
            // 
            this.panelDeployType.Controls.Add(this.radioSandbox);
            this.panelDeployType.Controls.Add(this.radioAdminDeploy);
            this.panelDeployType.Location = new System.Drawing.Point(79, 27);
            this.panelDeployType.Margin = new System.Windows.Forms.Padding(4);
            this.panelDeployType.Name = "panelDeployType";
            this.panelDeployType.Size = new System.Drawing.Size(240, 31);
            this.panelDeployType.TabIndex = 5;
            this.panelDeployType.Visible = false;
            // 
            // radioSandbox
            // 
            this.radioSandbox.AutoSize = true;
            this.radioSandbox.Location = new System.Drawing.Point(24, 5);
            this.radioSandbox.Margin = new System.Windows.Forms.Padding(4);
            this.radioSandbox.Name = "radioSandbox";
            this.radioSandbox.Size = new System.Drawing.Size(84, 21);
            this.radioSandbox.TabIndex = 5;
            this.radioSandbox.Text = "Sandbox";
            this.radioSandbox.UseVisualStyleBackColor = true;
            // 
            // radioAdminDeploy
            // 
            this.radioAdminDeploy.AutoSize = true;
            this.radioAdminDeploy.Location = new System.Drawing.Point(121, 5);
            this.radioAdminDeploy.Margin = new System.Windows.Forms.Padding(4);
            this.radioAdminDeploy.Name = "radioAdminDeploy";
            this.radioAdminDeploy.Size = new System.Drawing.Size(116, 21);
            this.radioAdminDeploy.TabIndex = 4;
            this.radioAdminDeploy.Text = "Admin Deploy";
            this.toolTip1.SetToolTip(this.radioAdminDeploy, "Use Admin Deploy only if you will be using commands that require it. \r\nOtherwise, you can use Sandbox even if you intend to Admin Deploy your form.");
            this.radioAdminDeploy.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(4, 9);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(91, 17);
            this.label4.TabIndex = 3;
            this.label4.Text = "Compatibility:";
            // 
            // radioClientOnly
            // 
            this.radioClientOnly.AutoSize = true;
            this.radioClientOnly.Location = new System.Drawing.Point(200, 5);
            this.radioClientOnly.Margin = new System.Windows.Forms.Padding(4);
            this.radioClientOnly.Name = "radioClientOnly";
            this.radioClientOnly.Size = new System.Drawing.Size(96, 21);
            this.radioClientOnly.TabIndex = 1;
            this.radioClientOnly.Text = "Rich Client";
            this.radioClientOnly.UseVisualStyleBackColor = true;
            this.radioClientOnly.CheckedChanged += new System.EventHandler(this.radioClientOnly_CheckedChanged);
            // 
            // radioBrowserAndClient
            // 
            this.radioBrowserAndClient.AutoSize = true;
            this.radioBrowserAndClient.Location = new System.Drawing.Point(103, 5);
            this.radioBrowserAndClient.Margin = new System.Windows.Forms.Padding(4);
            this.radioBrowserAndClient.Name = "radioBrowserAndClient";
            this.radioBrowserAndClient.Size = new System.Drawing.Size(80, 21);
            this.radioBrowserAndClient.TabIndex = 0;
            this.radioBrowserAndClient.Text = "Browser";
            this.radioBrowserAndClient.UseVisualStyleBackColor = true;
            this.radioBrowserAndClient.CheckedChanged += new System.EventHandler(this.radioBrowserAndClient_CheckedChanged);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.radioIP2013);
            this.panel2.Controls.Add(this.label3);
            this.panel2.Controls.Add(this.radioIP2010);
            this.panel2.Controls.Add(this.radioIP2007);
            this.panel2.Location = new System.Drawing.Point(25, 129);
            this.panel2.Margin = new System.Windows.Forms.Padding(4);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(319, 32);
            this.panel2.TabIndex = 8;
            // 
            // radioIP2013
            // 
            this.radioIP2013.AutoSize = true;
            this.radioIP2013.Location = new System.Drawing.Point(224, 6);
            this.radioIP2013.Margin = new System.Windows.Forms.Padding(4);
            this.radioIP2013.Name = "radioIP2013";
            this.radioIP2013.Size = new System.Drawing.Size(61, 21);
            this.radioIP2013.TabIndex = 3;
            this.radioIP2013.Text = "2013";
            this.radioIP2013.UseVisualStyleBackColor = true;
            this.radioIP2013.CheckedChanged += new System.EventHandler(this.radioIP2013_CheckedChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(4, 9);
            this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(64, 17);
            this.label3.TabIndex = 2;
            this.label3.Text = "InfoPath:";
            // 
            // radioIP2010
            // 
            this.radioIP2010.AutoSize = true;
            this.radioIP2010.Location = new System.Drawing.Point(149, 6);
            this.radioIP2010.Margin = new System.Windows.Forms.Padding(4);
            this.radioIP2010.Name = "radioIP2010";
            this.radioIP2010.Size = new System.Drawing.Size(61, 21);
            this.radioIP2010.TabIndex = 1;
            this.radioIP2010.Text = "2010";
            this.radioIP2010.UseVisualStyleBackColor = true;
            this.radioIP2010.CheckedChanged += new System.EventHandler(this.radioIP2010_CheckedChanged);
            // 
            // radioIP2007
            // 
            this.radioIP2007.AutoSize = true;
            this.radioIP2007.Location = new System.Drawing.Point(79, 6);
            this.radioIP2007.Margin = new System.Windows.Forms.Padding(4);
            this.radioIP2007.Name = "radioIP2007";
            this.radioIP2007.Size = new System.Drawing.Size(61, 21);
            this.radioIP2007.TabIndex = 0;
            this.radioIP2007.Text = "2007";
            this.radioIP2007.UseVisualStyleBackColor = true;
            this.radioIP2007.CheckedChanged += new System.EventHandler(this.radioIP2007_CheckedChanged);
            // 
            // textBoxPath
            // 
            this.textBoxPath.AllowDrop = true;
            this.textBoxPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxPath.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::MireNix.Properties.Settings.Default, "Path", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.textBoxPath.Location = new System.Drawing.Point(25, 100);
            this.textBoxPath.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxPath.Name = "textBoxPath";
            this.textBoxPath.Size = new System.Drawing.Size(496, 22);
            this.textBoxPath.TabIndex = 2;
            this.textBoxPath.Text = global::MireNix.Properties.Settings.Default.Path;
            this.textBoxPath.TextChanged += new System.EventHandler(this.textBoxPath_TextChanged);
            this.textBoxPath.DragDrop += new System.Windows.Forms.DragEventHandler(this.MainForm_DragDrop);
            this.textBoxPath.DragEnter += new System.Windows.Forms.DragEventHandler(this.MainForm_DragEnter);
            this.textBoxPath.Leave += new System.EventHandler(this.textBoxPath_Leave);
            // 
            // chkIncludeTermSetAPIs
            // 
            this.chkIncludeTermSetAPIs.AutoSize = true;
            this.chkIncludeTermSetAPIs.Location = new System.Drawing.Point(25, 230);
            this.chkIncludeTermSetAPIs.Margin = new System.Windows.Forms.Padding(4);
            this.chkIncludeTermSetAPIs.Name = "chkIncludeTermSetAPIs";
            this.chkIncludeTermSetAPIs.Size = new System.Drawing.Size(169, 21);
            this.chkIncludeTermSetAPIs.TabIndex = 9;
            this.chkIncludeTermSetAPIs.Text = "Include Term Set APIs";
            this.toolTip1.SetToolTip(this.chkIncludeTermSetAPIs, "Only select if you will be using Term Set related qRules commands.");
            this.chkIncludeTermSetAPIs.UseVisualStyleBackColor = true;
            // 
            // buttonUninject
            // 
            this.buttonUninject.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonUninject.Enabled = false;
            this.buttonUninject.Location = new System.Drawing.Point(532, 214);
            this.buttonUninject.Margin = new System.Windows.Forms.Padding(4);
            this.buttonUninject.Name = "buttonUninject";
            this.buttonUninject.Size = new System.Drawing.Size(100, 28);
            this.buttonUninject.TabIndex = 10;
            this.buttonUninject.Text = "Uninject";
            this.toolTip1.SetToolTip(this.buttonUninject, "Removes qRules from your form. \r\nBe sure to remove all rules and formatting that leverage the NorrevikRules data source prior to removing qRules!");
            this.buttonUninject.UseVisualStyleBackColor = true;
            this.buttonUninject.Click += new System.EventHandler(this.buttonUninject_click);
            // 
            // backgroundWorkerUninject
            // 
            this.backgroundWorkerUninject.WorkerReportsProgress = true;
            this.backgroundWorkerUninject.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerUninject_DoWork);
            this.backgroundWorkerUninject.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerUninject_ProgressChanged);
            this.backgroundWorkerUninject.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerUninject_RunWorkerCompleted);
            // 
            // labelExpiration
            // 
            this.labelExpiration.AutoSize = true;
            this.labelExpiration.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelExpiration.Location = new System.Drawing.Point(465, 641);
            this.labelExpiration.Margin = new System.Windows.Forms.Padding(4, 0, 15, 0);
            this.labelExpiration.Name = "labelExpiration";
            this.labelExpiration.Size = new System.Drawing.Size(0, 16);
            this.labelExpiration.TabIndex = 11;
            this.labelExpiration.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // MainForm
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(655, 662);
            this.Controls.Add(this.labelExpiration);
            this.Controls.Add(this.buttonUninject);
            this.Controls.Add(this.chkIncludeTermSetAPIs);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.textBoxLog);
            this.Controls.Add(this.buttonInject);
            this.Controls.Add(this.buttonBrowse);
            this.Controls.Add(this.textBoxPath);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MinimumSize = new System.Drawing.Size(534, 408);
            this.Name = "MainForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MainForm_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.MainForm_DragEnter);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panelDeployType.ResumeLayout(false);
            this.panelDeployType.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBoxPath;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.Button buttonInject;
        private System.Windows.Forms.TextBox textBoxLog;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.RadioButton radioClientOnly;
        private System.Windows.Forms.RadioButton radioBrowserAndClient;
        private System.Windows.Forms.RadioButton radioAdminDeploy;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.RadioButton radioIP2010;
        private System.Windows.Forms.RadioButton radioIP2007;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.CheckBox chkIncludeTermSetAPIs;
        private System.Windows.Forms.RadioButton radioIP2013;
        private System.Windows.Forms.Panel panelDeployType;
        private System.Windows.Forms.RadioButton radioSandbox;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Button buttonUninject;
        private System.ComponentModel.BackgroundWorker backgroundWorkerUninject;
        private System.Windows.Forms.Label labelExpiration;
    }
}
