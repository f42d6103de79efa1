namespace PridaFen
{
    partial class StatusForm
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

        #region Generated Windows Form Designer code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StatusForm));
            this.btnClose = new System.Windows.Forms.Button();
            this.lbVersion = new System.Windows.Forms.Label();
            this.eServicePublicKey = new System.Windows.Forms.Label();
            this.lbServicePublicKey = new System.Windows.Forms.Label();
            this.eServiceGUID = new System.Windows.Forms.Label();
            this.lbServiceGuid = new System.Windows.Forms.Label();
            this.eExecutionMode = new System.Windows.Forms.Label();
            this.lbExecutionMode = new System.Windows.Forms.Label();
            this.eWebSocket = new System.Windows.Forms.Label();
            this.eREST = new System.Windows.Forms.Label();
            this.eInstallationMode1 = new System.Windows.Forms.Label();
            this.eVersion = new System.Windows.Forms.Label();
            this.lbWebSocket = new System.Windows.Forms.Label();
            this.lbREST = new System.Windows.Forms.Label();
            this.lbInstallationMode1 = new System.Windows.Forms.Label();
            this.lbServiceRunning = new System.Windows.Forms.Label();
            this.lbInstalled = new System.Windows.Forms.Label();
            this.lbServiceNotRunning = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lbServiceNotInstalled = new System.Windows.Forms.Label();
            this.lbLibraryVersion = new System.Windows.Forms.Label();
            this.timerShowStatus = new System.Windows.Forms.Timer(this.components);
            this.imgBackground = new System.Windows.Forms.PictureBox();
            this.pHeader = new System.Windows.Forms.Panel();
            this.pContentRunning = new System.Windows.Forms.Panel();
            this.pContentNotInstalled = new System.Windows.Forms.Panel();
            this.pBottom = new System.Windows.Forms.Panel();
            this.pTop = new System.Windows.Forms.Panel();
            this.pContentNotRunning = new System.Windows.Forms.Panel();
            this.lbInstallationMode2 = new System.Windows.Forms.Label();
            this.eInstallationMode2 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.imgBackground)).BeginInit();
            this.pHeader.SuspendLayout();
            this.pContentRunning.SuspendLayout();
            this.pContentNotInstalled.SuspendLayout();
            this.pBottom.SuspendLayout();
            this.pTop.SuspendLayout();
            this.pContentNotRunning.SuspendLayout();
            this.SuspendLayout();
            //
            // btnClose
            //
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose.Location = new System.Drawing.Point(208, 14);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(209, 44);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            //
            // lbVersion
            //
            this.lbVersion.AutoSize = true;
            this.lbVersion.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbVersion.Location = new System.Drawing.Point(27, 13);
            this.lbVersion.Name = "lbVersion";
            this.lbVersion.Size = new System.Drawing.Size(101, 18);
            this.lbVersion.TabIndex = 1;
            this.lbVersion.Text = "Service version:";
            //
            // eServicePublicKey
            //
            this.eServicePublicKey.AutoSize = true;
            this.eServicePublicKey.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(248)))), ((int)(((byte)(252)))));
            this.eServicePublicKey.Location = new System.Drawing.Point(165, 172);
            this.eServicePublicKey.Name = "eServicePublicKey";
            this.eServicePublicKey.Size = new System.Drawing.Size(15, 18);
            this.eServicePublicKey.TabIndex = 16;
            this.eServicePublicKey.Text = "_";
            //
            // lbServicePublicKey
            //
            this.lbServicePublicKey.AutoSize = true;
            this.lbServicePublicKey.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServicePublicKey.Location = new System.Drawing.Point(27, 172);
            this.lbServicePublicKey.Name = "lbServicePublicKey";
            this.lbServicePublicKey.Size = new System.Drawing.Size(73, 18);
            this.lbServicePublicKey.TabIndex = 15;
            this.lbServicePublicKey.Text = "Public Key:";
            //
            // eServiceGUID
            //
            this.eServiceGUID.AutoSize = true;
            this.eServiceGUID.Location = new System.Drawing.Point(165, 151);
            this.eServiceGUID.Name = "eServiceGUID";
            this.eServiceGUID.Size = new System.Drawing.Size(15, 18);
            this.eServiceGUID.TabIndex = 14;
            this.eServiceGUID.Text = "_";
            //
            // lbServiceGuid
            //
            this.lbServiceGuid.AutoSize = true;
            this.lbServiceGuid.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServiceGuid.Location = new System.Drawing.Point(27, 151);
            this.lbServiceGuid.Name = "lbServiceGuid";
            this.lbServiceGuid.Size = new System.Drawing.Size(89, 18);
            this.lbServiceGuid.TabIndex = 13;
            this.lbServiceGuid.Text = "Service GUID:";
            //
            // eExecutionMode
            //
            this.eExecutionMode.AutoSize = true;
            this.eExecutionMode.Location = new System.Drawing.Point(165, 113);
            this.eExecutionMode.Name = "eExecutionMode";
            this.eExecutionMode.Size = new System.Drawing.Size(15, 18);
            this.eExecutionMode.TabIndex = 12;
            this.eExecutionMode.Text = "_";
            //
            // lbExecutionMode
            //
            this.lbExecutionMode.AutoSize = true;
            this.lbExecutionMode.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbExecutionMode.Location = new System.Drawing.Point(27, 113);
            this.lbExecutionMode.Name = "lbExecutionMode";
            this.lbExecutionMode.Size = new System.Drawing.Size(108, 18);
            this.lbExecutionMode.TabIndex = 11;
            this.lbExecutionMode.Text = "Execution mode:";
            //
            // eWebSocket
            //
            this.eWebSocket.AutoSize = true;
            this.eWebSocket.Location = new System.Drawing.Point(165, 53);
            this.eWebSocket.Name = "eWebSocket";
            this.eWebSocket.Size = new System.Drawing.Size(15, 18);
            this.eWebSocket.TabIndex = 9;
            this.eWebSocket.Text = "_";
            //
            // eREST
            //
            this.eREST.AutoSize = true;
            this.eREST.Location = new System.Drawing.Point(165, 33);
            this.eREST.Name = "eREST";
            this.eREST.Size = new System.Drawing.Size(15, 18);
            this.eREST.TabIndex = 8;
            this.eREST.Text = "_";
            //
            // eInstallationMode1
            //
            this.eInstallationMode1.AutoSize = true;
            this.eInstallationMode1.Location = new System.Drawing.Point(165, 93);
            this.eInstallationMode1.Name = "eInstallationMode1";
            this.eInstallationMode1.Size = new System.Drawing.Size(15, 18);
            this.eInstallationMode1.TabIndex = 7;
            this.eInstallationMode1.Text = "_";
            //
            // eVersion
            //
            this.eVersion.AutoSize = true;
            this.eVersion.Location = new System.Drawing.Point(165, 13);
            this.eVersion.Name = "eVersion";
            this.eVersion.Size = new System.Drawing.Size(15, 18);
            this.eVersion.TabIndex = 6;
            this.eVersion.Text = "_";
            //
            // lbWebSocket
            //
            this.lbWebSocket.AutoSize = true;
            this.lbWebSocket.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbWebSocket.Location = new System.Drawing.Point(27, 53);
            this.lbWebSocket.Name = "lbWebSocket";
            this.lbWebSocket.Size = new System.Drawing.Size(119, 18);
            this.lbWebSocket.TabIndex = 5;
            this.lbWebSocket.Text = "WebSocket access:";
            //
            // lbREST
            //
            this.lbREST.AutoSize = true;
            this.lbREST.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbREST.Location = new System.Drawing.Point(27, 33);
            this.lbREST.Name = "lbREST";
            this.lbREST.Size = new System.Drawing.Size(82, 18);
            this.lbREST.TabIndex = 4;
            this.lbREST.Text = "REST access:";
            //
            // lbInstallationMode1
            //
            this.lbInstallationMode1.AutoSize = true;
            this.lbInstallationMode1.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbInstallationMode1.Location = new System.Drawing.Point(27, 93);
            this.lbInstallationMode1.Name = "lbInstallationMode1";
            this.lbInstallationMode1.Size = new System.Drawing.Size(117, 18);
            this.lbInstallationMode1.TabIndex = 3;
            this.lbInstallationMode1.Text = "Installation mode:";
            //
            // lbServiceRunning
            //
            this.lbServiceRunning.AutoSize = true;
            this.lbServiceRunning.Font = new System.Drawing.Font("Calibri Light", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServiceRunning.Location = new System.Drawing.Point(139, 3);
            this.lbServiceRunning.Name = "lbServiceRunning";
            this.lbServiceRunning.Size = new System.Drawing.Size(309, 27);
            this.lbServiceRunning.TabIndex = 0;
            this.lbServiceRunning.Text = "The Companion Service is running";
            this.lbServiceRunning.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            //
            // lbInstalled
            //
            this.lbInstalled.Font = new System.Drawing.Font("Calibri Light", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbInstalled.Location = new System.Drawing.Point(22, 13);
            this.lbInstalled.Name = "lbInstalled";
            this.lbInstalled.Size = new System.Drawing.Size(540, 52);
            this.lbInstalled.TabIndex = 8;
            this.lbInstalled.Text = "VeldaNix Companion is installed on the computer, but is not started.";
            //
            // lbServiceNotRunning
            //
            this.lbServiceNotRunning.AutoSize = true;
            this.lbServiceNotRunning.Font = new System.Drawing.Font("Calibri Light", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServiceNotRunning.Location = new System.Drawing.Point(120, 3);
            this.lbServiceNotRunning.Name = "lbServiceNotRunning";
            this.lbServiceNotRunning.Size = new System.Drawing.Size(379, 27);
            this.lbServiceNotRunning.TabIndex = 0;
            this.lbServiceNotRunning.Text = "The Companion Service is not running";
            this.lbServiceNotRunning.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Calibri Light", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(22, 13);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(483, 22);
            this.label3.TabIndex = 8;
            this.label3.Text = "VeldaNix Companion entries have not been found in the registry.";
            //
            // lbServiceNotInstalled
            //
            this.lbServiceNotInstalled.AutoSize = true;
            this.lbServiceNotInstalled.Font = new System.Drawing.Font("Calibri Light", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbServiceNotInstalled.Location = new System.Drawing.Point(113, 3);
            this.lbServiceNotInstalled.Name = "lbServiceNotInstalled";
            this.lbServiceNotInstalled.Size = new System.Drawing.Size(388, 27);
            this.lbServiceNotInstalled.TabIndex = 0;
            this.lbServiceNotInstalled.Text = "The Companion Service is not installed";
            this.lbServiceNotInstalled.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            //
            // lbLibraryVersion
            //
            this.lbLibraryVersion.AutoSize = true;
            this.lbLibraryVersion.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lbLibraryVersion.ForeColor = System.Drawing.Color.Silver;
            this.lbLibraryVersion.Location = new System.Drawing.Point(12, 463);
            this.lbLibraryVersion.Name = "lbLibraryVersion";
            this.lbLibraryVersion.Size = new System.Drawing.Size(16, 15);
            this.lbLibraryVersion.TabIndex = 13;
            this.lbLibraryVersion.Text = "...";
            //
            // timerShowStatus
            //
            this.timerShowStatus.Enabled = true;
            this.timerShowStatus.Interval = 1000;
            this.timerShowStatus.Tick += new System.EventHandler(this.timerShowStatus_Tick);
            //
            // imgBackground
            //
            this.imgBackground.BackgroundImage = global::PridaFen.Properties.Resources.status_background;
            this.imgBackground.Dock = System.Windows.Forms.DockStyle.Fill;
            this.imgBackground.Image = global::PridaFen.Properties.Resources.status_background;
            this.imgBackground.Location = new System.Drawing.Point(0, 0);
            this.imgBackground.Name = "imgBackground";
            this.imgBackground.Size = new System.Drawing.Size(600, 142);
            this.imgBackground.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.imgBackground.TabIndex = 12;
            this.imgBackground.TabStop = false;
            //
            // pHeader
            //
            this.pHeader.Controls.Add(this.lbServiceRunning);
            this.pHeader.Controls.Add(this.lbServiceNotRunning);
            this.pHeader.Controls.Add(this.lbServiceNotInstalled);
            this.pHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pHeader.Location = new System.Drawing.Point(0, 142);
            this.pHeader.Name = "pHeader";
            this.pHeader.Size = new System.Drawing.Size(600, 45);
            this.pHeader.TabIndex = 14;
            //
            // pContentRunning
            //
            this.pContentRunning.Controls.Add(this.eServicePublicKey);
            this.pContentRunning.Controls.Add(this.lbServiceGuid);
            this.pContentRunning.Controls.Add(this.lbServicePublicKey);
            this.pContentRunning.Controls.Add(this.lbVersion);
            this.pContentRunning.Controls.Add(this.eServiceGUID);
            this.pContentRunning.Controls.Add(this.lbInstallationMode1);
            this.pContentRunning.Controls.Add(this.lbREST);
            this.pContentRunning.Controls.Add(this.eExecutionMode);
            this.pContentRunning.Controls.Add(this.lbWebSocket);
            this.pContentRunning.Controls.Add(this.lbExecutionMode);
            this.pContentRunning.Controls.Add(this.eVersion);
            this.pContentRunning.Controls.Add(this.eWebSocket);
            this.pContentRunning.Controls.Add(this.eInstallationMode1);
            this.pContentRunning.Controls.Add(this.eREST);
            this.pContentRunning.Location = new System.Drawing.Point(0, 175);
            this.pContentRunning.Name = "pContentRunning";
            this.pContentRunning.Size = new System.Drawing.Size(188, 245);
            this.pContentRunning.TabIndex = 15;
            //
            // pContentNotInstalled
            //
            this.pContentNotInstalled.Controls.Add(this.label3);
            this.pContentNotInstalled.Location = new System.Drawing.Point(453, 204);
            this.pContentNotInstalled.Name = "pContentNotInstalled";
            this.pContentNotInstalled.Size = new System.Drawing.Size(284, 117);
            this.pContentNotInstalled.TabIndex = 16;
            //
            // pBottom
            //
            this.pBottom.Controls.Add(this.btnClose);
            this.pBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pBottom.Location = new System.Drawing.Point(0, 420);
            this.pBottom.Name = "pBottom";
            this.pBottom.Size = new System.Drawing.Size(600, 80);
            this.pBottom.TabIndex = 17;
            //
            // pTop
            //
            this.pTop.Controls.Add(this.imgBackground);
            this.pTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pTop.Location = new System.Drawing.Point(0, 0);
            this.pTop.Name = "pTop";
            this.pTop.Size = new System.Drawing.Size(600, 142);
            this.pTop.TabIndex = 18;
            //
            // pContentNotRunning
            //
            this.pContentNotRunning.Controls.Add(this.lbInstallationMode2);
            this.pContentNotRunning.Controls.Add(this.eInstallationMode2);
            this.pContentNotRunning.Controls.Add(this.lbInstalled);
            this.pContentNotRunning.Location = new System.Drawing.Point(205, 175);
            this.pContentNotRunning.Name = "pContentNotRunning";
            this.pContentNotRunning.Size = new System.Drawing.Size(200, 245);
            this.pContentNotRunning.TabIndex = 19;
            //
            // lbInstallationMode2
            //
            this.lbInstallationMode2.AutoSize = true;
            this.lbInstallationMode2.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbInstallationMode2.Location = new System.Drawing.Point(23, 93);
            this.lbInstallationMode2.Name = "lbInstallationMode2";
            this.lbInstallationMode2.Size = new System.Drawing.Size(117, 18);
            this.lbInstallationMode2.TabIndex = 9;
            this.lbInstallationMode2.Text = "Installation mode:";
            //
            // eInstallationMode2
            //
            this.eInstallationMode2.AutoSize = true;
            this.eInstallationMode2.Location = new System.Drawing.Point(161, 93);
            this.eInstallationMode2.Name = "eInstallationMode2";
            this.eInstallationMode2.Size = new System.Drawing.Size(15, 18);
            this.eInstallationMode2.TabIndex = 10;
            this.eInstallationMode2.Text = "_";
            //
            // StatusForm
            //
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(248)))), ((int)(((byte)(252)))));
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(600, 500);
            this.Controls.Add(this.pContentNotRunning);
            this.Controls.Add(this.pContentRunning);
            this.Controls.Add(this.pHeader);
            this.Controls.Add(this.pTop);
            this.Controls.Add(this.pContentNotInstalled);
            this.Controls.Add(this.pBottom);
            this.Controls.Add(this.lbLibraryVersion);
            this.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(16)))), ((int)(((byte)(44)))), ((int)(((byte)(67)))));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StatusForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VeldaNix Companion";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.imgBackground)).EndInit();
            this.pHeader.ResumeLayout(false);
            this.pHeader.PerformLayout();
            this.pContentRunning.ResumeLayout(false);
            this.pContentRunning.PerformLayout();
            this.pContentNotInstalled.ResumeLayout(false);
            this.pContentNotInstalled.PerformLayout();
            this.pBottom.ResumeLayout(false);
            this.pTop.ResumeLayout(false);
            this.pContentNotRunning.ResumeLayout(false);
            this.pContentNotRunning.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Label lbVersion;
        private System.Windows.Forms.Label eWebSocket;
        private System.Windows.Forms.Label eREST;
        private System.Windows.Forms.Label eInstallationMode1;
        private System.Windows.Forms.Label eVersion;
        private System.Windows.Forms.Label lbWebSocket;
        private System.Windows.Forms.Label lbREST;
        private System.Windows.Forms.Label lbInstallationMode1;
        private System.Windows.Forms.Label lbServiceRunning;
        private System.Windows.Forms.Label lbServiceNotRunning;
        private System.Windows.Forms.Label eExecutionMode;
        private System.Windows.Forms.Label lbExecutionMode;
        private System.Windows.Forms.Label lbInstalled;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lbServiceNotInstalled;
        private System.Windows.Forms.PictureBox imgBackground;
        private System.Windows.Forms.Label lbLibraryVersion;
        private System.Windows.Forms.Label eServicePublicKey;
        private System.Windows.Forms.Label lbServicePublicKey;
        private System.Windows.Forms.Label eServiceGUID;
        private System.Windows.Forms.Label lbServiceGuid;
        private System.Windows.Forms.Timer timerShowStatus;
        private System.Windows.Forms.Panel pHeader;
        private System.Windows.Forms.Panel pContentRunning;
        private System.Windows.Forms.Panel pContentNotInstalled;
        private System.Windows.Forms.Panel pBottom;
        private System.Windows.Forms.Panel pTop;
        private System.Windows.Forms.Panel pContentNotRunning;
        private System.Windows.Forms.Label lbInstallationMode2;
        private System.Windows.Forms.Label eInstallationMode2;
    }
}
