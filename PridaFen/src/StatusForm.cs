/*
 * Shows one of three service states (not installed, installed but stopped, or running) by choosing
 * which content panel and header label are visible. The constructor draws the status and config it
 * is given. After that, the timer reads the status again every second and redraws, while the
 * config from construction is reused unchanged. showStatus sets every panel and header label on
 * each call, so no earlier state carries over.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

using VeldaNix.LibCs;

using CompanionService.Config;
using CompanionService.Installation;
using CompanionService.Status;


namespace PridaFen
{
    public partial class StatusForm : Form
    {
        /// <summary>
        /// Stored because the tick handler reads only a fresh status; the config is never read
        /// again, so later install changes do not appear here.
        /// </summary>
        private CompanionServiceConfig serviceConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="StatusForm"/> form.
        /// </summary>
        public StatusForm(CompanionServiceStatus serviceStatus, CompanionServiceConfig serviceConfig)
        {
            
            InitializeComponent();

            Width = 600;

            lbLibraryVersion.Text = CompanionService.Library.ModuleInfo.LongVersion;

            this.serviceConfig = serviceConfig;
            showStatus(serviceStatus, serviceConfig);
        }        

        /// <summary>
        /// The single open status window, or null. It is set by DoShowDetached and cleared when the window closes.
        /// </summary>
        static StatusForm instance = null;

        /// <summary>
        /// Shows the status window modelessly with the current status and config; a later call only brings the open
        /// window forward.
        /// </summary>
        public static void DoShowDetached()
        {
            if (null == instance)
            {
                instance = new StatusForm(CompanionServiceStatus.Read(), new CompanionServiceConfig());
                instance.FormClosed += (sender, e) => instance = null;
                instance.Show();
            }
            else
            {
                instance.BringToFront();
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }


        private void timerShowStatus_Tick(object sender, EventArgs e)
        {
            // Turning the timer off and back on restarts its interval, so each refresh starts one
            // full second after the previous read and redraw finish.
            timerShowStatus.Enabled = false;
            CompanionServiceStatus companionServiceStatus = CompanionServiceStatus.Read();
            showStatus(companionServiceStatus, serviceConfig);
            timerShowStatus.Enabled = true;
        }

        /// <summary>
        /// EInstallFlavour has alias members, and ToString() may give any of them: this gives the first name declared.
        /// </summary>
        private static string FlavourName(CompanionServiceConfig.EInstallFlavour flavour)
        {
            return Array.Find(typeof(CompanionServiceConfig.EInstallFlavour).GetFields(BindingFlags.Public | BindingFlags.Static), f => f.GetValue(null).Equals(flavour)).Name;
        }

        private void showStatus(CompanionServiceStatus serviceStatus, CompanionServiceConfig serviceConfig)
        {
            // A null status means the service is not running. The config then decides between
            // installed and not installed: it counts as installed only if the config is non-null
            // and its InstallFlavour is not -1.
            if(serviceStatus == null)
            {
                if (serviceConfig != null && (int)serviceConfig.InstallFlavour != -1)
                {
                    pContentNotInstalled.Visible = false;
                    pContentRunning.Visible = false;

                    // Fill replaces the panel's designer location and size, so the chosen panel
                    // takes the free client area.
                    pContentNotRunning.Dock = DockStyle.Fill;
                    pContentNotRunning.Visible = true;

                    eInstallationMode2.Text = FlavourName(serviceConfig.InstallFlavour);

                    lbServiceNotInstalled.Visible = false;
                    lbServiceRunning.Visible = false;
                    lbServiceNotRunning.Visible = true;
                }
                else {
                    pContentNotRunning.Visible = false;
                    pContentRunning.Visible = false;

                    pContentNotInstalled.Dock = DockStyle.Fill;
                    pContentNotInstalled.Visible = true;

                    lbServiceRunning.Visible = false;
                    lbServiceNotRunning.Visible = false;
                    lbServiceNotInstalled.Visible = true;
                }
            }
            else
            {               
                pContentNotInstalled.Visible = false;
                pContentNotRunning.Visible = false;

                pContentRunning.Dock = DockStyle.Fill;
                pContentRunning.Visible = true;

                eVersion.Text = serviceStatus.Version;
                eREST.Text = serviceStatus.RestUri;
                eWebSocket.Text = serviceStatus.WebSocketUri;
                // The installation mode comes from the config, not from the live status.
                eInstallationMode1.Text = FlavourName(serviceConfig.InstallFlavour);
                eExecutionMode.Text = serviceStatus.Mode;
                eServiceGUID.Text = serviceStatus.UniqueId;
                eServicePublicKey.Text = serviceStatus.PublicKey;
                
                lbServiceNotInstalled.Visible = false;
                lbServiceNotRunning.Visible = false;
                lbServiceRunning.Visible = true;
            }            
        }
    }
}
