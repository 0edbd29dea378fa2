namespace tiMngr
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.usernameTextBox = new System.Windows.Forms.TextBox();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.loginButton = new System.Windows.Forms.Button();
            this.pingLabel = new System.Windows.Forms.Label();
            this.statusLabel = new System.Windows.Forms.Label();
            this.previewTimer = new System.Windows.Forms.Timer(this.components);
            this.previewTextBox = new System.Windows.Forms.TextBox();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.resultsTextBox = new System.Windows.Forms.ListBox();
            this.messageCountLabel = new System.Windows.Forms.Label();
            this.alertCountLabel = new System.Windows.Forms.Label();
            this.stopBtn = new System.Windows.Forms.Button();
            this.logAlertsBox = new System.Windows.Forms.CheckBox();
            this.historicalBox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // usernameTextBox
            // 
            this.usernameTextBox.Location = new System.Drawing.Point(37, 6);
            this.usernameTextBox.Name = "usernameTextBox";
            this.usernameTextBox.Size = new System.Drawing.Size(79, 20);
            this.usernameTextBox.TabIndex = 1;
            this.usernameTextBox.Text = "DEMO";
            this.usernameTextBox.TextChanged += new System.EventHandler(this.usernameTextBox_TextChanged);
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(161, 6);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.PasswordChar = '*';
            this.passwordTextBox.Size = new System.Drawing.Size(79, 20);
            this.passwordTextBox.TabIndex = 3;
            this.passwordTextBox.Text = "DEMO";
            this.passwordTextBox.TextChanged += new System.EventHandler(this.passwordTextBox_TextChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(6, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(30, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "user:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(127, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(33, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "pwrd:";
            // 
            // loginButton
            // 
            this.loginButton.Location = new System.Drawing.Point(253, 6);
            this.loginButton.Name = "loginButton";
            this.loginButton.Size = new System.Drawing.Size(58, 20);
            this.loginButton.TabIndex = 8;
            this.loginButton.Text = "LOGIN";
            this.loginButton.UseVisualStyleBackColor = true;
            this.loginButton.Click += new System.EventHandler(this.loginButton_Click);
            // 
            // pingLabel
            // 
            this.pingLabel.AutoSize = true;
            this.pingLabel.Location = new System.Drawing.Point(304, 276);
            this.pingLabel.Name = "pingLabel";
            this.pingLabel.Size = new System.Drawing.Size(53, 13);
            this.pingLabel.TabIndex = 17;
            this.pingLabel.Text = "Ping: 0ms";
            // 
            // statusLabel
            // 
            this.statusLabel.AutoSize = true;
            this.statusLabel.Location = new System.Drawing.Point(9, 276);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(94, 13);
            this.statusLabel.TabIndex = 22;
            this.statusLabel.Text = "Status: STOPPED";
            // 
            // previewTimer
            // 
            this.previewTimer.Enabled = true;
            this.previewTimer.Interval = 200;
            this.previewTimer.Tick += new System.EventHandler(this.previewTimer_Tick);
            // 
            // previewTextBox
            // 
            this.previewTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.previewTextBox.Location = new System.Drawing.Point(9, 292);
            this.previewTextBox.Multiline = true;
            this.previewTextBox.Name = "previewTextBox";
            this.previewTextBox.Size = new System.Drawing.Size(364, 39);
            this.previewTextBox.TabIndex = 23;
            // 
            // textBox1
            // 
            this.textBox1.AcceptsReturn = true;
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.Location = new System.Drawing.Point(9, 32);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox1.Size = new System.Drawing.Size(364, 100);
            this.textBox1.TabIndex = 25;
            this.textBox1.Text = resources.GetString("textBox1.Text");
            this.textBox1.WordWrap = false;
            this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            // 
            // resultsTextBox
            // 
            this.resultsTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.resultsTextBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.resultsTextBox.FormattingEnabled = true;
            this.resultsTextBox.HorizontalScrollbar = true;
            this.resultsTextBox.Location = new System.Drawing.Point(9, 152);
            this.resultsTextBox.Name = "resultsTextBox";
            this.resultsTextBox.Size = new System.Drawing.Size(364, 121);
            this.resultsTextBox.TabIndex = 26;
            this.resultsTextBox.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.resultsTextBox_DrawItem);
            this.resultsTextBox.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.resultsTextBox_MouseDoubleClick);
            // 
            // messageCountLabel
            // 
            this.messageCountLabel.AutoSize = true;
            this.messageCountLabel.Location = new System.Drawing.Point(290, 136);
            this.messageCountLabel.Name = "messageCountLabel";
            this.messageCountLabel.Size = new System.Drawing.Size(67, 13);
            this.messageCountLabel.TabIndex = 28;
            this.messageCountLabel.Text = "Messages: 0";
            // 
            // alertCountLabel
            // 
            this.alertCountLabel.AutoSize = true;
            this.alertCountLabel.Location = new System.Drawing.Point(9, 136);
            this.alertCountLabel.Name = "alertCountLabel";
            this.alertCountLabel.Size = new System.Drawing.Size(45, 13);
            this.alertCountLabel.TabIndex = 27;
            this.alertCountLabel.Text = "Alerts: 0";
            // 
            // stopBtn
            // 
            this.stopBtn.Location = new System.Drawing.Point(322, 6);
            this.stopBtn.Name = "stopBtn";
            this.stopBtn.Size = new System.Drawing.Size(50, 20);
            this.stopBtn.TabIndex = 9;
            this.stopBtn.Text = "STOP";
            this.stopBtn.UseVisualStyleBackColor = true;
            this.stopBtn.Click += new System.EventHandler(this.stopBtn_Click);
            // 
            // logAlertsBox
            // 
            this.logAlertsBox.AutoSize = true;
            this.logAlertsBox.Location = new System.Drawing.Point(85, 135);
            this.logAlertsBox.Name = "logAlertsBox";
            this.logAlertsBox.Size = new System.Drawing.Size(66, 17);
            this.logAlertsBox.TabIndex = 29;
            this.logAlertsBox.Text = "logAlerts";
            this.logAlertsBox.UseVisualStyleBackColor = true;
            this.logAlertsBox.CheckedChanged += new System.EventHandler(this.logAlertsBox_CheckedChanged);
            // 
            // historicalBox
            // 
            this.historicalBox.AutoSize = true;
            this.historicalBox.Location = new System.Drawing.Point(176, 135);
            this.historicalBox.Name = "historicalBox";
            this.historicalBox.Size = new System.Drawing.Size(94, 17);
            this.historicalBox.TabIndex = 30;
            this.historicalBox.Text = "showHistorical";
            this.historicalBox.UseVisualStyleBackColor = true;
            // 
            // Form1
            // 
            this.AcceptButton = this.loginButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 339);
            this.Controls.Add(this.historicalBox);
            this.Controls.Add(this.logAlertsBox);
            this.Controls.Add(this.stopBtn);
            this.Controls.Add(this.messageCountLabel);
            this.Controls.Add(this.alertCountLabel);
            this.Controls.Add(this.resultsTextBox);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.previewTextBox);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.pingLabel);
            this.Controls.Add(this.loginButton);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.passwordTextBox);
            this.Controls.Add(this.usernameTextBox);
            this.Name = "Form1";
            this.Text = "ixtaroPRO Trade-Ideas Alert Manager";
            this.Activated += new System.EventHandler(this.Form1_Activated);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.Move += new System.EventHandler(this.Form1_Move);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox usernameTextBox;
        private System.Windows.Forms.TextBox passwordTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button loginButton;
        private System.Windows.Forms.Label pingLabel;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.Timer previewTimer;
        private System.Windows.Forms.TextBox previewTextBox;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.ListBox resultsTextBox;
        private System.Windows.Forms.Label messageCountLabel;
        private System.Windows.Forms.Label alertCountLabel;
        private System.Windows.Forms.Button stopBtn;
        private System.Windows.Forms.CheckBox logAlertsBox;
        private System.Windows.Forms.CheckBox historicalBox;
    }
}
