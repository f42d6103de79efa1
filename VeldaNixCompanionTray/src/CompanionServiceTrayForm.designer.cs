namespace CompanionServiceTray
{
	public partial class CompanionServiceTrayForm
	{
		/// <summary>
		/// Variable nécessaire au concepteur.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Nettoyage des ressources utilisées.
		/// </summary>
		/// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Code généré par le Concepteur Windows Form

		/// <summary>
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CompanionServiceTray.CompanionServiceTrayForm));
			this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.miVeldaNixCompanion = new System.Windows.Forms.ToolStripMenuItem();
			this.miOpenApp = new System.Windows.Forms.ToolStripMenuItem();
			this.miOpenWeb = new System.Windows.Forms.ToolStripMenuItem();
			this.miStatus = new System.Windows.Forms.ToolStripMenuItem();
			this.miOpenLogDirectory = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.miAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.miWebSite = new System.Windows.Forms.ToolStripMenuItem();
			this.miSeparatorOptions = new System.Windows.Forms.ToolStripSeparator();
			this.miOptions = new System.Windows.Forms.ToolStripMenuItem();
			this.miGlobalOptions = new System.Windows.Forms.ToolStripMenuItem();
			this.miServiceStart = new System.Windows.Forms.ToolStripMenuItem();
			this.miServiceStop = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			this.miClose = new System.Windows.Forms.ToolStripMenuItem();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.timerHide = new System.Windows.Forms.Timer(this.components);
			this.lbLibraryVersion = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.timerKill = new System.Windows.Forms.Timer(this.components);
			this.contextMenuStrip.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// contextMenuStrip
			// 
			this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miVeldaNixCompanion,
            this.miOpenApp,
            this.miOpenWeb,
            this.miStatus,
            this.miOpenLogDirectory,
            this.toolStripMenuItem1,
            this.miAbout,
            this.miWebSite,
            this.miSeparatorOptions,
            this.miOptions,
            this.miGlobalOptions,
            this.miServiceStart,
            this.miServiceStop,
            this.toolStripMenuItem2,
            this.miClose});
			this.contextMenuStrip.Name = "contextMenuStrip";
			this.contextMenuStrip.Size = new System.Drawing.Size(261, 286);
			this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
			// 
			// miVeldaNixCompanion
			// 
			this.miVeldaNixCompanion.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
			this.miVeldaNixCompanion.Name = "miVeldaNixCompanion";
			this.miVeldaNixCompanion.Size = new System.Drawing.Size(260, 22);
			this.miVeldaNixCompanion.Text = "VeldaNix Companion";
			this.miVeldaNixCompanion.Visible = false;
			// 
			// miOpenApp
			// 
			this.miOpenApp.Name = "miOpenApp";
			this.miOpenApp.Size = new System.Drawing.Size(260, 22);
			this.miOpenApp.Text = "Open Companion A&pplication";
			this.miOpenApp.Visible = false;
			this.miOpenApp.Click += new System.EventHandler(this.miOpenApp_Click);
			// 
			// miOpenWeb
			// 
			this.miOpenWeb.Name = "miOpenWeb";
			this.miOpenWeb.Size = new System.Drawing.Size(260, 22);
			this.miOpenWeb.Text = "Open Companion &Web Application";
			this.miOpenWeb.Click += new System.EventHandler(this.miOpenWeb_Click);
			// 
			// miStatus
			// 
			this.miStatus.Name = "miStatus";
			this.miStatus.Size = new System.Drawing.Size(260, 22);
			this.miStatus.Text = "Show &status of Companion Service";
			this.miStatus.Click += new System.EventHandler(this.miStatus_Click);
			// 
			// miOpenLogDirectory
			// 
			this.miOpenLogDirectory.Name = "miOpenLogDirectory";
			this.miOpenLogDirectory.Size = new System.Drawing.Size(260, 22);
			this.miOpenLogDirectory.Text = "Open &log directory";
			this.miOpenLogDirectory.Click += new System.EventHandler(this.miOpenLogDirectory_Click);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(257, 6);
			// 
			// miAbout
			// 
			this.miAbout.Name = "miAbout";
			this.miAbout.Size = new System.Drawing.Size(260, 22);
			this.miAbout.Text = "About";
			this.miAbout.Click += new System.EventHandler(this.miAbout_Click);
			// 
			// miWebSite
			// 
			this.miWebSite.Name = "miWebSite";
			this.miWebSite.Size = new System.Drawing.Size(260, 22);
			this.miWebSite.Text = "Web site";
			this.miWebSite.Click += new System.EventHandler(this.miWebSite_Click);
			// 
			// miSeparatorOptions
			// 
			this.miSeparatorOptions.Name = "miSeparatorOptions";
			this.miSeparatorOptions.Size = new System.Drawing.Size(257, 6);
			// 
			// miOptions
			// 
			this.miOptions.Name = "miOptions";
			this.miOptions.Size = new System.Drawing.Size(260, 22);
			this.miOptions.Text = "&Options";
			this.miOptions.Click += new System.EventHandler(this.miOptions_Click);
			// 
			// miGlobalOptions
			// 
			this.miGlobalOptions.Name = "miGlobalOptions";
			this.miGlobalOptions.Size = new System.Drawing.Size(260, 22);
			this.miGlobalOptions.Text = "Global options";
			this.miGlobalOptions.Click += new System.EventHandler(this.miGlobalOptions_Click);
			// 
			// miServiceStart
			// 
			this.miServiceStart.Name = "miServiceStart";
			this.miServiceStart.Size = new System.Drawing.Size(260, 22);
			this.miServiceStart.Text = "Start background Service";
			this.miServiceStart.Click += new System.EventHandler(this.miServiceStart_Click);
			// 
			// miServiceStop
			// 
			this.miServiceStop.Name = "miServiceStop";
			this.miServiceStop.Size = new System.Drawing.Size(260, 22);
			this.miServiceStop.Text = "Stop background Service";
			this.miServiceStop.Click += new System.EventHandler(this.miServiceStop_Click);
			// 
			// toolStripMenuItem2
			// 
			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			this.toolStripMenuItem2.Size = new System.Drawing.Size(257, 6);
			// 
			// miClose
			// 
			this.miClose.Name = "miClose";
			this.miClose.Size = new System.Drawing.Size(260, 22);
			this.miClose.Text = "E&xit Companion Tray";
			this.miClose.Click += new System.EventHandler(this.miClose_Click);
			// 
			// notifyIcon
			// 
			this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			this.notifyIcon.BalloonTipTitle = "VeldaNix Companion";
			this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
			this.notifyIcon.Text = "VeldaNix Companion";
			this.notifyIcon.Visible = true;
			this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			// 
			// timerHide
			// 
			this.timerHide.Enabled = true;
			this.timerHide.Interval = 2000;
			this.timerHide.Tick += new System.EventHandler(this.timerHide_Tick);
			// 
			// lbLibraryVersion
			// 
			this.lbLibraryVersion.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(248)))), ((int)(((byte)(252)))));
			this.lbLibraryVersion.Font = new System.Drawing.Font("Segoe UI", 9F);
			this.lbLibraryVersion.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(44)))), ((int)(((byte)(77)))), ((int)(((byte)(96)))));
			this.lbLibraryVersion.Location = new System.Drawing.Point(0, 331);
			this.lbLibraryVersion.Name = "lbLibraryVersion";
			this.lbLibraryVersion.Size = new System.Drawing.Size(400, 23);
			this.lbLibraryVersion.TabIndex = 14;
			this.lbLibraryVersion.Text = "...";
			this.lbLibraryVersion.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(248)))), ((int)(((byte)(252)))));
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(400, 400);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox1.TabIndex = 1;
			this.pictureBox1.TabStop = false;
			// 
			// timerKill
			// 
			this.timerKill.Tick += new System.EventHandler(this.timerKill_Tick);
			// 
			// CompanionServiceTrayForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
			this.ClientSize = new System.Drawing.Size(400, 400);
			this.Controls.Add(this.lbLibraryVersion);
			this.Controls.Add(this.pictureBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CompanionServiceTrayForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "VeldaNix Companion Service Tray";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CompanionServiceTrayForm_FormClosing);
			this.Load += new System.EventHandler(this.CompanionServiceTrayForm_Load);
			this.contextMenuStrip.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem miStatus;
		private System.Windows.Forms.ToolStripMenuItem miAbout;
		private System.Windows.Forms.ToolStripSeparator miSeparatorOptions;
		private System.Windows.Forms.ToolStripMenuItem miServiceStart;
		private System.Windows.Forms.ToolStripMenuItem miServiceStop;
		private System.Windows.Forms.ToolStripMenuItem miClose;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.ToolStripMenuItem miOpenApp;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem miWebSite;
		private System.Windows.Forms.Timer timerHide;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.ToolStripMenuItem miOptions;
		private System.Windows.Forms.ToolStripMenuItem miGlobalOptions;
		private System.Windows.Forms.ToolStripMenuItem miOpenWeb;
		private System.Windows.Forms.Label lbLibraryVersion;
		private System.Windows.Forms.ToolStripMenuItem miVeldaNixCompanion;
		private System.Windows.Forms.ToolStripMenuItem miOpenLogDirectory;
		private System.Windows.Forms.Timer timerKill;
	}
}
