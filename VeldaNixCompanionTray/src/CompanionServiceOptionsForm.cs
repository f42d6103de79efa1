/*
 * Lets the user view and edit the tray-app and background-service settings, and drive the
 * service's install, uninstall, start and stop from the same window. On load, values from
 * CompanionServiceTrayConfig and CompanionServiceConfig are pushed into the controls while locked
 * is set, so the change events those assignments raise do not mark the form dirty. After that,
 * every control's change handler calls ContentChanged, which sets changed and enables Save. Save
 * copies the controls back onto fresh config objects, using index-to-value tables that mirror the
 * ones used in load. A one-second timer keeps the service status label and action links current,
 * and a static field keeps at most one window open.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

using CompanionService;
using CompanionService.Config;
using CompanionService.Status;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;

namespace CompanionServiceTray
{
    public partial class CompanionServiceOptionsForm : Form
    {
        /// <summary>
        /// True when the process runs with administrative rights. It sets the status-bar text, and
        /// when false every service command gets " --elevate" appended.
        /// </summary>
        bool admin;
        /// <summary>
        /// Chooses which scope of tray configuration and autostart registration is read and
        /// written. On save, the opposite scope's autostart entry is always removed.
        /// </summary>
        bool global;
        /// <summary>
        /// Set for the whole of the load handler so that programmatic control changes do not count
        /// as user edits.
        /// </summary>
        bool locked;
        /// <summary>
        /// Unsaved-edit flag. It drives the Save button's enabled state and the prompt in
        /// btnClose_Click.
        /// </summary>
        bool changed;

        private const string ServiceExecutable = "CompanionService.exe";

        /// <summary>
        /// The combo items are added in a fixed order, and that index order is the contract the
        /// load and save switches rely on. Reordering them silently remaps the stored values. The
        /// version-check combo is filled from resources instead, in InitializeComponent.
        /// </summary>
        public CompanionServiceOptionsForm(bool admin, bool global)
        {
            InitializeComponent();
            this.admin = admin;
            this.global = global;

            // Set specific icon for option forms
            this.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            // Indices 0 to 4 here are saved as LogFileLevel 1 to 5. For example, "Detailed
            // execution Trace" is index 3 and is stored as 4.
            cbLogLevel.Items.Add(T._("Errors only"));
            cbLogLevel.Items.Add(T._("Errors and Warnings only"));
            cbLogLevel.Items.Add(T._("Errors, Warnings and Information messages"));
            cbLogLevel.Items.Add(T._("Detailed execution Trace"));
            cbLogLevel.Items.Add(T._("Detailed Debug messages"));

            // Indices 0 to 4 are saved as LogFilePurge 0, 1, 4, 12 and 52 respectively. Load maps
            // those same five values back to these indices.
            cbLogPurge.Items.Add(T._("(Disabled)"));
            cbLogPurge.Items.Add(T._("1 week"));
            cbLogPurge.Items.Add(T._("1 month"));
            cbLogPurge.Items.Add(T._("3 months"));
            cbLogPurge.Items.Add(T._("1 year"));
        }

        /// <summary>
        /// The single open options window, or null. It is set by DoShowDetached and cleared in the
        /// FormClosed handler.
        /// </summary>
        static CompanionServiceOptionsForm instance = null;

        /// <summary>
        /// Shows the window modelessly the first time. Later calls only bring the existing window
        /// forward, so the admin and global arguments of those later calls are ignored until the
        /// window is closed.
        /// </summary>
        public static void DoShowDetached(bool admin, bool global)
        {
            if (null == instance)
            {
                instance = new CompanionServiceOptionsForm(admin, global);
                instance.Show();
            }
            else
            {
                instance.BringToFront();
            }
        }

        /// <summary>
        /// With unsaved changes, the prompt defaults to Cancel (Button3). Yes saves and then
        /// closes, No closes and discards the edits, and Cancel or dismissing the box keeps the
        /// form open.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            if (changed)
            {
                switch (MessageBox.Show(this, T._("There are unsaved changes. Click Yes to save the changes before exiting or No to keep current values."), this.Text,
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3))
                {
                    case DialogResult.Yes:
                        btnSave_Click(sender, e);
                        break;

                    case DialogResult.No:
                        break;

                    // Reached for Cancel and for any other result, and leaves without closing.
                    default:
                        return;
                }

            }
            // Closing raises FormClosed, which resets the static instance so the next
            // DoShowDetached builds a new form.
            Close();
        }

        /// <summary>
        /// While locked, change events leave changed untouched, so during load the Save button
        /// stays in whatever state the flag already holds.
        /// </summary>
        private void ContentChanged()
        {
            if (!locked)
                changed = true;

            btnSave.Enabled = changed;
        }

        /// <summary>
        /// The timer is paused while the status is read and the controls are updated, then
        /// re-enabled at the end. Because of that re-enable, callers that disabled the timer get it
        /// running again once this method returns.
        /// </summary>
        private void UpdateServiceState()
        {
            timerUpdateServiceState.Enabled = false;

            // A null result is treated as an access error in the else branch below.
            CompanionServiceBackgroundStatus status = CompanionServiceBackgroundStatus.Read();
            if (status != null)
            {
                // Of the four Installed/Running combinations, running without being installed is
                // shown as an invalid state.
                if (status.Installed && status.Running)
                {
                    lbGlobalServiceStatus.Text = T._("Service started");
                    lbGlobalServiceStatus.ForeColor = Color.DarkGreen;
                }
                else if (status.Installed && !status.Running)
                {
                    lbGlobalServiceStatus.Text = T._("Service stopped");
                    lbGlobalServiceStatus.ForeColor = Color.DarkRed;
                }
                else if (!status.Installed && !status.Running)
                {
                    lbGlobalServiceStatus.Text = T._("Service is not installed");
                    lbGlobalServiceStatus.ForeColor = Color.Black;
                }
                else
                {
                    lbGlobalServiceStatus.Text = T._("Invalid state");
                    lbGlobalServiceStatus.ForeColor = Color.DarkOrange;
                }
            }
            else
            {
                lbGlobalServiceStatus.Text = T._("Service access error");
                lbGlobalServiceStatus.ForeColor = Color.DarkOrange;
                // A default-constructed status is substituted so the link rules below still have
                // an object to read.
                status = new CompanionServiceBackgroundStatus();
            }

            // Install is offered only when the service radio is checked and the service is absent.
            // Uninstall and Start both need an installed, stopped service, and Stop needs a
            // running one. rbSystemUseService has no change handler, so toggling it takes effect
            // here on the next timer tick.
            lkServiceInstall.Enabled = rbSystemUseService.Checked && !status.Installed;
            lkServiceUninstall.Enabled = status.Installed && !status.Running;
            lkServiceStart.Enabled = status.Installed && !status.Running;
            lkServiceStop.Enabled = status.Installed && status.Running;

            timerUpdateServiceState.Enabled = true;
        }

        /// <summary>
        /// locked is raised first because nearly every assignment below fires a change handler that
        /// would otherwise call ContentChanged.
        /// </summary>
        private void CompanionServicePreferencesForm_Load(object sender, EventArgs e)
        {
            locked = true;

            lbUserPriviledges.Text = admin ? T._("Running with Administrative priviledges") : T._("No Administrative priviledges");
            lbUserPriviledges.ForeColor = admin ? Color.DarkGreen : Color.DarkRed;

            // -- Service state and control --
            UpdateServiceState();

            // -- Tray App options --
            CompanionServiceTrayConfig tray = new CompanionServiceTrayConfig(global);

            cbTrayNoSplash.Checked = tray.DisableSplashScreen;
            cbTrayNoExitMenu.Checked = tray.DisableExitMenu;
            cbTrayNoExitConfirm.Checked = tray.DisableExitConfirm;
            cbTrayNotAdminNoOptions.Checked = tray.DisableOptionsIfNotAdmin;

            // The autostart box reflects the actual registration in the current scope, not a
            // stored tray setting.
            cbTrayAutorun.Checked = AppUtils.IsRegisteredForAutoStart(global);

            // Stored intervals are bucketed: negative goes to index 0, 0 to 1, 1 to 2, 2 to 8 to
            // 3, 9 to 15 to 4, and above 15 to 5. Save writes back -1, 0, 1, 7, 14 or 28, so a
            // stored 10 shows as index 4 and becomes 14 once saved. Setting the index also runs
            // cbVersionCheckInterval_SelectedIndexChanged, which enables the update-mode radios
            // for any index above 0.
            long versionCheckInterval = tray.VersionCheckInterval;
            if (versionCheckInterval < 0)
                cbVersionCheckInterval.SelectedIndex = 0;
            else if (versionCheckInterval == 0)
                cbVersionCheckInterval.SelectedIndex = 1;
            else if (versionCheckInterval == 1)
                cbVersionCheckInterval.SelectedIndex = 2;
            else if (versionCheckInterval <= 8)
                cbVersionCheckInterval.SelectedIndex = 3;
            else if (versionCheckInterval <= 15)
                cbVersionCheckInterval.SelectedIndex = 4;
            else
                cbVersionCheckInterval.SelectedIndex = 5;

            // Checking one radio unchecks its partner, so exactly one update mode is selected
            // after load.
            if (tray.AutoUpdate)
                rbInstallUpdatesAuto.Checked = true;
            else
                rbInstallUpdatesManual.Checked = true;

            // -- Service Options --
            CompanionServiceConfig service = new CompanionServiceConfig();

            // The three tray flavours all check rbSystemUseTray. Of those, only the on-demand
            // flavour leaves cbTrayNotAdminNoOptions enabled. Service-only does not touch that
            // box, and a flavour matching no case leaves both radios as designed. Tray-only also
            // roots the log folder browser at the local application data folder.
            switch (service.InstallFlavour)
            {
                case CompanionServiceConfig.EInstallFlavour.SystemTrayAppOnly:
                    rbSystemUseTray.Checked = true;
                    cbTrayNotAdminNoOptions.Enabled = false;
                    dlgBrowseLogDirectory.RootFolder = Environment.SpecialFolder.LocalApplicationData;
                    break;

                case CompanionServiceConfig.EInstallFlavour.SystemTrayAppAndService:
                    rbSystemUseTray.Checked = true;
                    cbTrayNotAdminNoOptions.Enabled = false;
                    break;

                case CompanionServiceConfig.EInstallFlavour.SystemTrayAppAndServiceOnDemand:
                    rbSystemUseTray.Checked = true;
                    cbTrayNotAdminNoOptions.Enabled = true;
                    break;

                case CompanionServiceConfig.EInstallFlavour.SystemServiceOnly:
                    rbSystemUseService.Checked = true;
                    break;
            }

            // NumericUpDown throws when assigned a value outside its range (maximum 65535 here),
            // so the stored ports must fall inside it.
            eSystemRestPort.Value = service.RestPort;
            eSystemWsPort.Value = service.WebSocketPort;

            cbInterfaceUsb.Checked = service.Settings.UsbEnabled;
            cbInterfaceSerial.Checked = service.Settings.SerialEnabled;
            cbInterfaceNetwork.Checked = service.Settings.NetworkEnabled;
            cbInterfaceBle.Checked = service.Settings.BleEnabled;
            cbInterfacePcsc.Checked = service.Settings.PcscEnabled;

            // Log
            cbLogEnabled.Checked = (service.LogFileLevel > 0);

            eLogDirectory.Enabled = cbLogEnabled.Checked;
            btnBrowseLogDir.Enabled = cbLogEnabled.Checked;
            eLogDirectory.Text = service.LogDirectory;
            dlgBrowseLogDirectory.SelectedPath = eLogDirectory.Text;
            // Open is enabled only if the directory exists at this moment.
            btnOpenLogDir.Enabled = cbLogEnabled.Checked && Directory.Exists(eLogDirectory.Text);

            cbLogLevel.Enabled = cbLogEnabled.Checked;
            // Levels 5 and 6 both show as index 4, which saves as 5, so a stored 6 becomes 5 after
            // the next save. Zero, negative values and values above 6 leave no selection.
            switch (service.LogFileLevel)
            {
                case 6:
                case 5:
                    cbLogLevel.SelectedIndex = 4;
                    break;

                case 4:
                    cbLogLevel.SelectedIndex = 3;
                    break;

                case 3:
                    cbLogLevel.SelectedIndex = 2;
                    break;

                case 2:
                    cbLogLevel.SelectedIndex = 1;
                    break;

                case 1:
                    cbLogLevel.SelectedIndex = 0;
                    break;

                default:
                    cbLogLevel.SelectedIndex = -1;
                    break;
            }

            cbLogPurge.Enabled = cbLogEnabled.Checked;
            // Each case maps to the purge entry with the matching label: 1 is "1 week", 4 is "1
            // month" and 12 is "3 months". 0 is "(Disabled)".
            switch (service.LogFilePurge)
            {
                case 12:
                    cbLogPurge.SelectedIndex = 3;
                    break;

                case 4:
                    cbLogPurge.SelectedIndex = 2;
                    break;

                case 1:
                    cbLogPurge.SelectedIndex = 1;
                    break;

                case 0:
                    cbLogPurge.SelectedIndex = 0;
                    break;

                case 2:
                case 3:
                default:
                    // The value 52 ("1 year") is recognised inside the default branch. Every other
                    // value, including 2 and 3, leaves no selection.
                    if (service.LogFilePurge == 52)
                        cbLogPurge.SelectedIndex = 4;
                    else
                        cbLogPurge.SelectedIndex = -1;
                    break;
            }

            // Keyboard Wedge
            cbWedgeEnabled.Checked = service.Settings.KeyboardWedgeEnabled;
            cbWedgeReadersStartReaders.Checked = service.Settings.KeyboardWedgeStartReaders;

            // The stored field must be non-null here, because ToLower is called on it directly.
            // Matching ignores case and accepts both the short and the Tag-prefixed names. An
            // unknown value leaves the radios as designed.
            switch (service.Settings.KeyboardWedgeReaderField.ToLower())
            {
                case "id":
                case "tagid":
                    rbWedgeReadTagId.Checked = true;
                    break;

                case "data":
                case "tagdata":
                    rbWedgeReadTagData.Checked = true;
                    break;

                case "details":
                case "tagdetails":
                    rbWedgeReadTagDetails.Checked = true;
                    break;

                default:
                    break;
            }

            // These are exact string matches. Any other prefix or suffix leaves the box unchecked,
            // and saving with the wedge enabled then replaces it with an empty string.
            cbWedgeTabBefore.Checked = (service.Settings.KeyboardWedgePrefix == "{TAB}");
            cbWedgeEnterAfter.Checked = (service.Settings.KeyboardWedgeSuffix == "{ENTER}");

            // Unlocking comes only after every assignment. Clearing changed and calling
            // UpdateFormState leaves the form clean, with Save disabled and the default-port links
            // matching the loaded ports.
            locked = false;
            changed = false;
            UpdateFormState();
        }

        /// <summary>
        /// Each reset link is shown only while its port differs from the built-in default, 3998 for
        /// REST and 3997 for WebSocket.
        /// </summary>
        private void UpdateFormState()
        {
            lkSystemRestPortDefault.Visible = eSystemRestPort.Value != CompanionServiceConfig.DefaultRestPort;
            lkSystemWsPortDefault.Visible = eSystemWsPort.Value != CompanionServiceConfig.DefaultWebSocketPort;

            btnSave.Enabled = changed;
        }

        /// <summary>
        /// Copies the controls onto newly created CompanionServiceTrayConfig and
        /// CompanionServiceConfig objects. Then it clears changed so Save is disabled and closing
        /// no longer prompts.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // -- TrayApp options --
            CompanionServiceTrayConfig tray = new CompanionServiceTrayConfig(global);

            tray.DisableSplashScreen = cbTrayNoSplash.Checked;
            tray.DisableExitMenu = cbTrayNoExitMenu.Checked;
            tray.DisableOptionsIfNotAdmin = cbTrayNotAdminNoOptions.Checked;
            tray.DisableExitConfirm = cbTrayNoExitConfirm.Checked;

            /* Always remove old autorun option */
            if (cbTrayAutorun.Checked)
            {
                // The opposite scope is always unregistered first, so at most one autostart entry
                // remains. For example, with global true and the box checked, the per-scope entry
                // for false is removed and the entry for true is registered.
                AppUtils.UnregisterForAutoStart(!global);
                AppUtils.RegisterForAutoStart(global);
            }
            else
            {
                AppUtils.UnregisterForAutoStart(!global);
                AppUtils.UnregisterForAutoStart(global);
            }

            // With no selection (index -1), no case matches and VersionCheckInterval keeps the
            // value the new tray config object already holds.
            switch (cbVersionCheckInterval.SelectedIndex)
            {
                case 0:
                    tray.VersionCheckInterval = -1;
                    break;
                case 1:
                    tray.VersionCheckInterval = 0;
                    break;
                case 2:
                    tray.VersionCheckInterval = 1;
                    break;
                case 3:
                    tray.VersionCheckInterval = 7;
                    break;
                case 4:
                    tray.VersionCheckInterval = 14;
                    break;
                case 5:
                    tray.VersionCheckInterval = 28;
                    break;
            }

            tray.AutoUpdate = rbInstallUpdatesAuto.Checked;

            // -- Service Options --
            CompanionServiceConfig service = new CompanionServiceConfig();

            // NumericUpDown values are decimals, and the 65535 maximum fits in an int.
            service.RestPort = (int)eSystemRestPort.Value;
            service.WebSocketPort = (int)eSystemWsPort.Value;

            service.Settings.UsbEnabled = cbInterfaceUsb.Checked;
            service.Settings.SerialEnabled = cbInterfaceSerial.Checked;
            service.Settings.NetworkEnabled = cbInterfaceNetwork.Checked;
            service.Settings.BleEnabled = cbInterfaceBle.Checked;
            service.Settings.PcscEnabled = cbInterfacePcsc.Checked;

            // Display Warnings about install flavour changes
            switch (service.InstallFlavour)
            {
                // The warning is chosen from the InstallFlavour already held by the config object,
                // not from the System tab radios. The tray-only flavour shows no message. The box
                // appears before the log and wedge fields below are assigned.
                case CompanionServiceConfig.EInstallFlavour.SystemTrayAppAndServiceOnDemand:
                case CompanionServiceConfig.EInstallFlavour.SystemTrayAppAndService:
                    MessageBox.Show(this, T._("The configuration has been saved. To apply the new settings, please log-out from your Windows session, then log-in again."), this.Text);
                    break;

                case CompanionServiceConfig.EInstallFlavour.SystemServiceOnly:
                    MessageBox.Show(this, T._("The configuration has been saved. To apply the new settings, please restart the computer."), this.Text);
                    break;
            }

            // Log
            if (cbLogEnabled.Checked)
            {
                // The directory is written only when logging is enabled, so turning logging off
                // keeps the previously stored directory.
                service.LogDirectory = eLogDirectory.Text;
                // With no level selected, 0 is written, which load later shows as logging
                // disabled.
                switch (cbLogLevel.SelectedIndex)
                {
                    case 0:
                        service.LogFileLevel = 1;
                        break;
                    case 1:
                        service.LogFileLevel = 2;
                        break;
                    case 2:
                        service.LogFileLevel = 3;
                        break;
                    case 3:
                        service.LogFileLevel = 4;
                        break;
                    case 4:
                        service.LogFileLevel = 5;
                        break;
                    default:
                        service.LogFileLevel = 0;
                        break;
                }
                // There is no case for -1. If purge has no selection, LogFilePurge keeps the value
                // the config object already holds, so a stored 2 shows blank and stays 2.
                switch (cbLogPurge.SelectedIndex)
                {
                    case 0:
                        service.LogFilePurge = 0;
                        break;
                    case 1:
                        service.LogFilePurge = 1;
                        break;
                    case 2:
                        service.LogFilePurge = 4;
                        break;
                    case 3:
                        service.LogFilePurge = 12;
                        break;
                    case 4:
                        service.LogFilePurge = 52;
                        break;
                }
            }
            else
            {
                // Disabling logging writes only level 0. The directory and purge values stay as
                // stored.
                service.LogFileLevel = 0;
            }

            // Keyboard Wedge
            service.Settings.KeyboardWedgeEnabled = cbWedgeEnabled.Checked;
            // With the wedge disabled, only the enable flag is written and the start-readers,
            // field, prefix and suffix settings keep their stored values.
            if (cbWedgeEnabled.Checked)
            {
                service.Settings.KeyboardWedgeStartReaders = cbWedgeReadersStartReaders.Checked;

                // If no radio is checked, the reader field is left as stored.
                if (rbWedgeReadTagId.Checked)
                    service.Settings.KeyboardWedgeReaderField = "TagId";
                else if (rbWedgeReadTagData.Checked)
                    service.Settings.KeyboardWedgeReaderField = "TagData";
                else if (rbWedgeReadTagDetails.Checked)
                    service.Settings.KeyboardWedgeReaderField = "TagDetails";

                // The literal "{TAB}" and "{ENTER}" tokens are the exact strings the load handler
                // compares against.
                if (cbWedgeTabBefore.Checked)
                    service.Settings.KeyboardWedgePrefix = "{TAB}";
                else
                    service.Settings.KeyboardWedgePrefix = "";

                if (cbWedgeEnterAfter.Checked)
                    service.Settings.KeyboardWedgeSuffix = "{ENTER}";
                else
                    service.Settings.KeyboardWedgeSuffix = "";
            }

            changed = false;
            UpdateFormState();
        }

        /// <summary>
        /// The link is disabled at once so it cannot be clicked twice. The timer is paused while
        /// the command runs and re-enabled afterwards, and the next tick then recomputes all four
        /// links. Without admin rights the arguments become "--install --elevate".
        /// </summary>
        private void lkServiceInstall_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            timerUpdateServiceState.Enabled = false;
            lkServiceInstall.Enabled = false;

            string command = "--install";
            if (!admin)
                command += " --elevate";

            CompanionServiceUtils.ExecDetached("VeldaNixCompanionSvc.exe", command);

            timerUpdateServiceState.Enabled = true;
        }

        /// <summary>
        /// Same pattern as install, with "--uninstall". Refreshing the links is left to the next
        /// tick.
        /// </summary>
        private void lkServiceUninstall_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            timerUpdateServiceState.Enabled = false;

            lkServiceUninstall.Enabled = false;

            string command = "--uninstall";
            if (!admin)
                command += " --elevate";

            CompanionServiceUtils.ExecDetached("VeldaNixCompanionSvc.exe", command);

            timerUpdateServiceState.Enabled = true;
        }

        /// <summary>
        /// Unlike the other actions, this refreshes the status right after launching.
        /// UpdateServiceState itself re-enables the timer before the final line does so again.
        /// </summary>
        private void lkServiceStart_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            timerUpdateServiceState.Enabled = false;

            lkServiceStart.Enabled = false;

            string command = "--start";
            if (!admin)
                command += " --elevate";

            CompanionServiceUtils.ExecDetached("VeldaNixCompanionSvc.exe", command);
            UpdateServiceState();

            timerUpdateServiceState.Enabled = true;
        }

        /// <summary>
        /// Same pattern with "--stop". The label and links change on the next tick after the
        /// command.
        /// </summary>
        private void lkServiceStop_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            timerUpdateServiceState.Enabled = false;

            lkServiceStop.Enabled = false;

            string command = "--stop";
            if (!admin)
                command += " --elevate";

            CompanionServiceUtils.ExecDetached("VeldaNixCompanionSvc.exe", command);

            timerUpdateServiceState.Enabled = true;
        }

        /// <summary>
        /// The designer sets a 1000 ms interval, so the status is re-read about once a second while
        /// the timer is enabled.
        /// </summary>
        private void timerUpdateServiceState_Tick(object sender, EventArgs e)
        {
            UpdateServiceState();
        }

        /// <summary>
        /// Assigning the default raises eSystemRestPort_ValueChanged, which hides this link and
        /// marks the form changed. The link is visible only when the value differs, so the event
        /// always fires.
        /// </summary>
        private void lkSystemRestPortDefault_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            eSystemRestPort.Value = CompanionServiceConfig.DefaultRestPort;
        }

        private void lkSystemWsPortDefault_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            eSystemWsPort.Value = CompanionServiceConfig.DefaultWebSocketPort;
        }

        /// <summary>
        /// Repeats the default-port visibility rule from UpdateFormState so the link tracks every
        /// edit.
        /// </summary>
        private void eSystemRestPort_ValueChanged(object sender, EventArgs e)
        {
            lkSystemRestPortDefault.Visible = eSystemRestPort.Value != CompanionServiceConfig.DefaultRestPort;
            ContentChanged();
        }

        /// <summary>
        /// Same rule for the WebSocket port against 3997.
        /// </summary>
        private void eSystemWsPort_ValueChanged(object sender, EventArgs e)
        {
            lkSystemWsPortDefault.Visible = eSystemWsPort.Value != CompanionServiceConfig.DefaultWebSocketPort;
            ContentChanged();
        }

        private void cbTrayAutorun_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbTrayNoSplash_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbTrayNoExitMenu_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbTrayNoExitConfirm_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbTrayNotAdminNoOptions_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        /// <summary>
        /// The update-mode radios are usable only for index 1 and above. They are disabled for
        /// index 0 (stored negative intervals) and for no selection.
        /// </summary>
        private void cbVersionCheckInterval_SelectedIndexChanged(object sender, EventArgs e)
        {
            ContentChanged();

            if (cbVersionCheckInterval.SelectedIndex > 0)
            {
                rbInstallUpdatesAuto.Enabled = true;
                rbInstallUpdatesManual.Enabled = true;
            }
            else
            {
                rbInstallUpdatesAuto.Enabled = false;
                rbInstallUpdatesManual.Enabled = false;
            }
        }

        private void rbInstallUpdatesManual_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void rbInstallUpdatesAuto_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        /// <summary>
        /// Clearing the static reference is required because a closed form cannot be shown again.
        /// DoShowDetached then creates a fresh one.
        /// </summary>
        private void CompanionServiceOptionsForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            instance = null;
        }

        /// <summary>
        /// When logging is switched on with no level selected, "Errors only" is picked so that
        /// saving does not write level 0, which would read back as disabled. That assignment also
        /// fires cbLogLevel_SelectedIndexChanged. Purge gets no default selection.
        /// </summary>
        private void cbLogEnabled_CheckedChanged(object sender, EventArgs e)
        {
            eLogDirectory.Enabled = cbLogEnabled.Checked;
            btnBrowseLogDir.Enabled = cbLogEnabled.Checked;
            btnOpenLogDir.Enabled = cbLogEnabled.Checked && Directory.Exists(eLogDirectory.Text);

            cbLogLevel.Enabled = cbLogEnabled.Checked;
            if (cbLogEnabled.Checked && cbLogLevel.SelectedIndex < 0)
                cbLogLevel.SelectedIndex = 0;

            cbLogPurge.Enabled = cbLogEnabled.Checked;

            ContentChanged();
        }

        /// <summary>
        /// The text box is read-only, so this dialog is the only way to change the directory. A
        /// change is recorded only when the dialog returns OK with a different path.
        /// </summary>
        private void btnBrowseLogDir_Click(object sender, EventArgs e)
        {
            if (DialogResult.OK == dlgBrowseLogDirectory.ShowDialog())
            {
                if (eLogDirectory.Text != dlgBrowseLogDirectory.SelectedPath)
                {
                    eLogDirectory.Text = dlgBrowseLogDirectory.SelectedPath;
                    ContentChanged();
                }
            }

            btnOpenLogDir.Enabled = Directory.Exists(eLogDirectory.Text);
        }

        /// <summary>
        /// Process.Start with a folder path goes through the shell, which opens the folder in its
        /// default viewer.
        /// </summary>
        private void btnOpenLogDir_Click(object sender, EventArgs e)
        {
            Process.Start(eLogDirectory.Text);
        }

        private void cbLogLevel_SelectedIndexChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbLogPurge_SelectedIndexChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        /// <summary>
        /// If updater.Check returns false, nothing is shown. Otherwise the running version is
        /// compared with the online one and the user is told they are up to date, offered an
        /// install, or told the running build is ahead. Only a Yes to the install offer reaches the
        /// setup step below.
        /// </summary>
        private void btnCheckNow_Click(object sender, EventArgs e)
        {
            CompanionServiceUpdater updater = new CompanionServiceUpdater();
            string coreVersion = CompanionService.Library.ModuleInfo.FullVersion;
            Logger.Trace("Updater: current version={0}", coreVersion);

            string newerVersion, newerUrl;
            if (updater.Check(out newerVersion, out newerUrl))
            {
                bool update = false;

                // Deltas ordered above EQUAL are handled as an available update, and those below
                // it as the running build being newer.
                AppInfo.VersionDelta delta = AppInfo.CompareVersions(coreVersion, newerVersion);
                Logger.Trace("Updater: version delta={0}", delta);

                if (delta == AppInfo.VersionDelta.EQUAL)
                {
                    Logger.Info("Updater: we are up to date");
                    MessageBox.Show(
                        T._("You are already running the latest version of the application."),
                        AppInfo.Name,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk
                        );
                    return;
                }
                else if (delta > AppInfo.VersionDelta.EQUAL)
                {
                    Logger.Info("Updater: running version is equal to online version");
                    DialogResult result = MessageBox.Show(
                        T._("A new version of the application is available. Do you want to install it now?")+"\n"+"\n"+
                        T._("Current version: {0}", coreVersion)+"\n"+
                        T._("Available version: {0}", newerVersion),
                        AppInfo.Name,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Asterisk
                        );
                    if (result == DialogResult.Yes)
                        update = true;
                }
                else
                {
                    Logger.Info("Updater: running version is newer that online version!");
                    MessageBox.Show(
                        T._("Congratulations my friend, you are running a future version of the application!")+"\n"+"\n"+
                        T._("This version: {0}", coreVersion)+"\n"+
                        T._("Online version: {0}", newerVersion),
                        AppInfo.Name,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk
                        );
                    return;
                }

                if (update)
                {
                    Logger.Info("Updater: updating the application");

                    // When the check returns no URL, one is derived from the online version
                    // string.
                    if (string.IsNullOrEmpty(newerUrl))
                        newerUrl = updater.GetDownloadUrl(newerVersion);

                    // A freshly loaded service config is handed to RunSetup.
                    CompanionServiceConfig settings = new CompanionServiceConfig();
                    if (updater.RunSetup(settings, newerUrl, null))
                    {
                        // A successful setup launch ends the whole tray application, not just this
                        // window.
                        Application.Exit();
                        return;
                    }
                    else
                    {
                        Logger.Error("Failed to update the application");
                        MessageBox.Show(
                            T._("A new version of the application is available, but the automatic installation has failed. Please download and install the new version manually."),
                            AppInfo.Name,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation
                            );
                    }
                }
            }
        }

        /// <summary>
        /// The wedge sub-options are usable only while the wedge is enabled. Their values stay as
        /// they are when the wedge is disabled.
        /// </summary>
        private void cbWedgeEnabled_CheckedChanged(object sender, EventArgs e)
        {
            cbWedgeReadersStartReaders.Enabled = cbWedgeEnabled.Checked;
            cbWedgeTabBefore.Enabled = cbWedgeEnabled.Checked;
            cbWedgeEnterAfter.Enabled = cbWedgeEnabled.Checked;
            rbWedgeReadTagId.Enabled = cbWedgeEnabled.Checked;
            rbWedgeReadTagData.Enabled = cbWedgeEnabled.Checked;
            rbWedgeReadTagDetails.Enabled = cbWedgeEnabled.Checked;

            ContentChanged();
        }

        /// <summary>
        /// One handler is shared by all five interface check boxes, wired in InitializeComponent.
        /// </summary>
        private void cbInterfaces_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbWedgeStartReaders_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void rbWedgeReadTagId_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void rbWedgeReadTagData_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void rbWedgeReadTagDetails_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbWedgeTabBefore_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }

        private void cbWedgeEnterAfter_CheckedChanged(object sender, EventArgs e)
        {
            ContentChanged();
        }
    }
}
