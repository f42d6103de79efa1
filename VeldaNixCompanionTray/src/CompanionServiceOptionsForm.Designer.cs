using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace CompanionServiceTray
{
    partial class CompanionServiceOptionsForm
    {
        private IContainer components;
        private LinkLabel lkServiceInstall;
        private Label lbGlobalServiceStatus;
        private LinkLabel lkServiceUninstall;
        private LinkLabel lkServiceStart;
        private LinkLabel lkServiceStop;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lbUserPriviledges;
        private Panel pLeft;
        private Button btnClose;
        private CheckBox cbTrayNoSplash;
        private Label label5;
        private Label label6;
        private NumericUpDown eSystemRestPort;
        private NumericUpDown eSystemWsPort;
        private Button btnSave;
        private CheckBox cbTrayNoExitConfirm;
        private LinkLabel lkSystemRestPortDefault;
        private LinkLabel lkSystemWsPortDefault;
        private Timer timerUpdateServiceState;
        private TabControl tabControl1;
        private TabPage tabUser;
        private TabPage tabSystem;
        private RadioButton rbSystemUseService;
        private RadioButton rbSystemUseTray;
        private Panel pMain;
        private CheckBox cbTrayNoExitMenu;
        private CheckBox cbTrayAutorun;
        private CheckBox cbTrayNotAdminNoOptions;
        private RadioButton rbInstallUpdatesAuto;
        private RadioButton rbInstallUpdatesManual;
        private Label label2;
        private ComboBox cbVersionCheckInterval;
        private Label label1;
        private TabPage tabLog;
        private ComboBox cbLogPurge;
        private Label label7;
        private ComboBox cbLogLevel;
        private Button btnOpenLogDir;
        private Button btnBrowseLogDir;
        private TextBox eLogDirectory;
        private Label label4;
        private Label label3;
        private CheckBox cbLogEnabled;
        private FolderBrowserDialog dlgBrowseLogDirectory;
        private Button btnCheckNow;
        private TabPage tabWedge;
        private CheckBox cbWedgeEnterAfter;
        private CheckBox cbWedgeTabBefore;
        private RadioButton rbWedgeReadTagDetails;
        private RadioButton rbWedgeReadTagData;
        private RadioButton rbWedgeReadTagId;
        private CheckBox cbWedgeReadersStartReaders;
        private CheckBox cbWedgeEnabled;
        private TabPage tabInterfaces;
        private CheckBox cbInterfacePcsc;
        private CheckBox cbInterfaceBle;
        private CheckBox cbInterfaceNetwork;
        private CheckBox cbInterfaceUsb;
        private CheckBox cbInterfaceSerial;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CompanionServiceOptionsForm));
            this.lkServiceInstall = new System.Windows.Forms.LinkLabel();
            this.lbGlobalServiceStatus = new System.Windows.Forms.Label();
            this.lkServiceUninstall = new System.Windows.Forms.LinkLabel();
            this.lkServiceStart = new System.Windows.Forms.LinkLabel();
            this.lkServiceStop = new System.Windows.Forms.LinkLabel();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.lbUserPriviledges = new System.Windows.Forms.ToolStripStatusLabel();
            this.pLeft = new System.Windows.Forms.Panel();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.cbTrayNoSplash = new System.Windows.Forms.CheckBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.eSystemRestPort = new System.Windows.Forms.NumericUpDown();
            this.eSystemWsPort = new System.Windows.Forms.NumericUpDown();
            this.cbTrayNoExitConfirm = new System.Windows.Forms.CheckBox();
            this.lkSystemRestPortDefault = new System.Windows.Forms.LinkLabel();
            this.lkSystemWsPortDefault = new System.Windows.Forms.LinkLabel();
            this.timerUpdateServiceState = new System.Windows.Forms.Timer(this.components);
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabUser = new System.Windows.Forms.TabPage();
            this.btnCheckNow = new System.Windows.Forms.Button();
            this.rbInstallUpdatesAuto = new System.Windows.Forms.RadioButton();
            this.rbInstallUpdatesManual = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.cbVersionCheckInterval = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cbTrayNotAdminNoOptions = new System.Windows.Forms.CheckBox();
            this.cbTrayAutorun = new System.Windows.Forms.CheckBox();
            this.cbTrayNoExitMenu = new System.Windows.Forms.CheckBox();
            this.tabSystem = new System.Windows.Forms.TabPage();
            this.rbSystemUseService = new System.Windows.Forms.RadioButton();
            this.rbSystemUseTray = new System.Windows.Forms.RadioButton();
            this.tabInterfaces = new System.Windows.Forms.TabPage();
            this.cbInterfacePcsc = new System.Windows.Forms.CheckBox();
            this.cbInterfaceBle = new System.Windows.Forms.CheckBox();
            this.cbInterfaceNetwork = new System.Windows.Forms.CheckBox();
            this.cbInterfaceUsb = new System.Windows.Forms.CheckBox();
            this.tabLog = new System.Windows.Forms.TabPage();
            this.cbLogPurge = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.cbLogLevel = new System.Windows.Forms.ComboBox();
            this.btnOpenLogDir = new System.Windows.Forms.Button();
            this.btnBrowseLogDir = new System.Windows.Forms.Button();
            this.eLogDirectory = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.cbLogEnabled = new System.Windows.Forms.CheckBox();
            this.tabWedge = new System.Windows.Forms.TabPage();
            this.cbWedgeEnterAfter = new System.Windows.Forms.CheckBox();
            this.cbWedgeTabBefore = new System.Windows.Forms.CheckBox();
            this.rbWedgeReadTagDetails = new System.Windows.Forms.RadioButton();
            this.rbWedgeReadTagData = new System.Windows.Forms.RadioButton();
            this.rbWedgeReadTagId = new System.Windows.Forms.RadioButton();
            this.cbWedgeReadersStartReaders = new System.Windows.Forms.CheckBox();
            this.cbWedgeEnabled = new System.Windows.Forms.CheckBox();
            this.pMain = new System.Windows.Forms.Panel();
            this.dlgBrowseLogDirectory = new System.Windows.Forms.FolderBrowserDialog();
            this.cbInterfaceSerial = new System.Windows.Forms.CheckBox();
            this.statusStrip.SuspendLayout();
            this.pLeft.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.eSystemRestPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.eSystemWsPort)).BeginInit();
            this.tabControl1.SuspendLayout();
            this.tabUser.SuspendLayout();
            this.tabSystem.SuspendLayout();
            this.tabInterfaces.SuspendLayout();
            this.tabLog.SuspendLayout();
            this.tabWedge.SuspendLayout();
            this.pMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // lkServiceInstall
            // 
            resources.ApplyResources(this.lkServiceInstall, "lkServiceInstall");
            this.lkServiceInstall.Name = "lkServiceInstall";
            this.lkServiceInstall.TabStop = true;
            this.lkServiceInstall.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkServiceInstall_LinkClicked);
            // 
            // lbGlobalServiceStatus
            // 
            resources.ApplyResources(this.lbGlobalServiceStatus, "lbGlobalServiceStatus");
            this.lbGlobalServiceStatus.Name = "lbGlobalServiceStatus";
            // 
            // lkServiceUninstall
            // 
            resources.ApplyResources(this.lkServiceUninstall, "lkServiceUninstall");
            this.lkServiceUninstall.Name = "lkServiceUninstall";
            this.lkServiceUninstall.TabStop = true;
            this.lkServiceUninstall.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkServiceUninstall_LinkClicked);
            // 
            // lkServiceStart
            // 
            resources.ApplyResources(this.lkServiceStart, "lkServiceStart");
            this.lkServiceStart.Name = "lkServiceStart";
            this.lkServiceStart.TabStop = true;
            this.lkServiceStart.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkServiceStart_LinkClicked);
            // 
            // lkServiceStop
            // 
            resources.ApplyResources(this.lkServiceStop, "lkServiceStop");
            this.lkServiceStop.Name = "lkServiceStop";
            this.lkServiceStop.TabStop = true;
            this.lkServiceStop.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkServiceStop_LinkClicked);
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lbUserPriviledges});
            resources.ApplyResources(this.statusStrip, "statusStrip");
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.SizingGrip = false;
            // 
            // lbUserPriviledges
            // 
            this.lbUserPriviledges.Name = "lbUserPriviledges";
            resources.ApplyResources(this.lbUserPriviledges, "lbUserPriviledges");
            // 
            // pLeft
            // 
            this.pLeft.Controls.Add(this.btnSave);
            this.pLeft.Controls.Add(this.btnClose);
            resources.ApplyResources(this.pLeft, "pLeft");
            this.pLeft.Name = "pLeft";
            // 
            // btnSave
            // 
            resources.ApplyResources(this.btnSave, "btnSave");
            this.btnSave.Name = "btnSave";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.Name = "btnClose";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // cbTrayNoSplash
            // 
            resources.ApplyResources(this.cbTrayNoSplash, "cbTrayNoSplash");
            this.cbTrayNoSplash.Name = "cbTrayNoSplash";
            this.cbTrayNoSplash.UseVisualStyleBackColor = true;
            this.cbTrayNoSplash.CheckedChanged += new System.EventHandler(this.cbTrayNoSplash_CheckedChanged);
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // eSystemRestPort
            // 
            resources.ApplyResources(this.eSystemRestPort, "eSystemRestPort");
            this.eSystemRestPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.eSystemRestPort.Name = "eSystemRestPort";
            this.eSystemRestPort.ValueChanged += new System.EventHandler(this.eSystemRestPort_ValueChanged);
            // 
            // eSystemWsPort
            // 
            resources.ApplyResources(this.eSystemWsPort, "eSystemWsPort");
            this.eSystemWsPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.eSystemWsPort.Name = "eSystemWsPort";
            this.eSystemWsPort.ValueChanged += new System.EventHandler(this.eSystemWsPort_ValueChanged);
            // 
            // cbTrayNoExitConfirm
            // 
            resources.ApplyResources(this.cbTrayNoExitConfirm, "cbTrayNoExitConfirm");
            this.cbTrayNoExitConfirm.Name = "cbTrayNoExitConfirm";
            this.cbTrayNoExitConfirm.UseVisualStyleBackColor = true;
            this.cbTrayNoExitConfirm.CheckedChanged += new System.EventHandler(this.cbTrayNoExitConfirm_CheckedChanged);
            // 
            // lkSystemRestPortDefault
            // 
            resources.ApplyResources(this.lkSystemRestPortDefault, "lkSystemRestPortDefault");
            this.lkSystemRestPortDefault.Name = "lkSystemRestPortDefault";
            this.lkSystemRestPortDefault.TabStop = true;
            this.lkSystemRestPortDefault.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkSystemRestPortDefault_LinkClicked);
            // 
            // lkSystemWsPortDefault
            // 
            resources.ApplyResources(this.lkSystemWsPortDefault, "lkSystemWsPortDefault");
            this.lkSystemWsPortDefault.Name = "lkSystemWsPortDefault";
            this.lkSystemWsPortDefault.TabStop = true;
            this.lkSystemWsPortDefault.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lkSystemWsPortDefault_LinkClicked);
            // 
            // timerUpdateServiceState
            // 
            this.timerUpdateServiceState.Enabled = true;
            this.timerUpdateServiceState.Interval = 1000;
            this.timerUpdateServiceState.Tick += new System.EventHandler(this.timerUpdateServiceState_Tick);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabUser);
            this.tabControl1.Controls.Add(this.tabSystem);
            this.tabControl1.Controls.Add(this.tabInterfaces);
            this.tabControl1.Controls.Add(this.tabLog);
            this.tabControl1.Controls.Add(this.tabWedge);
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // tabUser
            // 
            this.tabUser.Controls.Add(this.btnCheckNow);
            this.tabUser.Controls.Add(this.rbInstallUpdatesAuto);
            this.tabUser.Controls.Add(this.rbInstallUpdatesManual);
            this.tabUser.Controls.Add(this.label2);
            this.tabUser.Controls.Add(this.cbVersionCheckInterval);
            this.tabUser.Controls.Add(this.label1);
            this.tabUser.Controls.Add(this.cbTrayNotAdminNoOptions);
            this.tabUser.Controls.Add(this.cbTrayAutorun);
            this.tabUser.Controls.Add(this.cbTrayNoExitMenu);
            this.tabUser.Controls.Add(this.cbTrayNoSplash);
            this.tabUser.Controls.Add(this.cbTrayNoExitConfirm);
            resources.ApplyResources(this.tabUser, "tabUser");
            this.tabUser.Name = "tabUser";
            this.tabUser.UseVisualStyleBackColor = true;
            // 
            // btnCheckNow
            // 
            resources.ApplyResources(this.btnCheckNow, "btnCheckNow");
            this.btnCheckNow.Name = "btnCheckNow";
            this.btnCheckNow.UseVisualStyleBackColor = true;
            this.btnCheckNow.Click += new System.EventHandler(this.btnCheckNow_Click);
            // 
            // rbInstallUpdatesAuto
            // 
            resources.ApplyResources(this.rbInstallUpdatesAuto, "rbInstallUpdatesAuto");
            this.rbInstallUpdatesAuto.Name = "rbInstallUpdatesAuto";
            this.rbInstallUpdatesAuto.TabStop = true;
            this.rbInstallUpdatesAuto.UseVisualStyleBackColor = true;
            this.rbInstallUpdatesAuto.CheckedChanged += new System.EventHandler(this.rbInstallUpdatesAuto_CheckedChanged);
            // 
            // rbInstallUpdatesManual
            // 
            resources.ApplyResources(this.rbInstallUpdatesManual, "rbInstallUpdatesManual");
            this.rbInstallUpdatesManual.Name = "rbInstallUpdatesManual";
            this.rbInstallUpdatesManual.TabStop = true;
            this.rbInstallUpdatesManual.UseVisualStyleBackColor = true;
            this.rbInstallUpdatesManual.CheckedChanged += new System.EventHandler(this.rbInstallUpdatesManual_CheckedChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // cbVersionCheckInterval
            // 
            this.cbVersionCheckInterval.FormattingEnabled = true;
            this.cbVersionCheckInterval.Items.AddRange(new object[] {
            resources.GetString("cbVersionCheckInterval.Items"),
            resources.GetString("cbVersionCheckInterval.Items1"),
            resources.GetString("cbVersionCheckInterval.Items2"),
            resources.GetString("cbVersionCheckInterval.Items3"),
            resources.GetString("cbVersionCheckInterval.Items4"),
            resources.GetString("cbVersionCheckInterval.Items5")});
            resources.ApplyResources(this.cbVersionCheckInterval, "cbVersionCheckInterval");
            this.cbVersionCheckInterval.Name = "cbVersionCheckInterval";
            this.cbVersionCheckInterval.SelectedIndexChanged += new System.EventHandler(this.cbVersionCheckInterval_SelectedIndexChanged);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // cbTrayNotAdminNoOptions
            // 
            resources.ApplyResources(this.cbTrayNotAdminNoOptions, "cbTrayNotAdminNoOptions");
            this.cbTrayNotAdminNoOptions.Name = "cbTrayNotAdminNoOptions";
            this.cbTrayNotAdminNoOptions.UseVisualStyleBackColor = true;
            this.cbTrayNotAdminNoOptions.CheckedChanged += new System.EventHandler(this.cbTrayNotAdminNoOptions_CheckedChanged);
            // 
            // cbTrayAutorun
            // 
            resources.ApplyResources(this.cbTrayAutorun, "cbTrayAutorun");
            this.cbTrayAutorun.Name = "cbTrayAutorun";
            this.cbTrayAutorun.UseVisualStyleBackColor = true;
            this.cbTrayAutorun.CheckedChanged += new System.EventHandler(this.cbTrayAutorun_CheckedChanged);
            // 
            // cbTrayNoExitMenu
            // 
            resources.ApplyResources(this.cbTrayNoExitMenu, "cbTrayNoExitMenu");
            this.cbTrayNoExitMenu.Name = "cbTrayNoExitMenu";
            this.cbTrayNoExitMenu.UseVisualStyleBackColor = true;
            this.cbTrayNoExitMenu.CheckedChanged += new System.EventHandler(this.cbTrayNoExitMenu_CheckedChanged);
            // 
            // tabSystem
            // 
            this.tabSystem.Controls.Add(this.lkSystemWsPortDefault);
            this.tabSystem.Controls.Add(this.rbSystemUseService);
            this.tabSystem.Controls.Add(this.lkSystemRestPortDefault);
            this.tabSystem.Controls.Add(this.rbSystemUseTray);
            this.tabSystem.Controls.Add(this.eSystemWsPort);
            this.tabSystem.Controls.Add(this.lkServiceInstall);
            this.tabSystem.Controls.Add(this.eSystemRestPort);
            this.tabSystem.Controls.Add(this.lkServiceUninstall);
            this.tabSystem.Controls.Add(this.label6);
            this.tabSystem.Controls.Add(this.label5);
            this.tabSystem.Controls.Add(this.lkServiceStart);
            this.tabSystem.Controls.Add(this.lkServiceStop);
            this.tabSystem.Controls.Add(this.lbGlobalServiceStatus);
            resources.ApplyResources(this.tabSystem, "tabSystem");
            this.tabSystem.Name = "tabSystem";
            this.tabSystem.UseVisualStyleBackColor = true;
            // 
            // rbSystemUseService
            // 
            resources.ApplyResources(this.rbSystemUseService, "rbSystemUseService");
            this.rbSystemUseService.Name = "rbSystemUseService";
            this.rbSystemUseService.TabStop = true;
            this.rbSystemUseService.UseVisualStyleBackColor = true;
            // 
            // rbSystemUseTray
            // 
            resources.ApplyResources(this.rbSystemUseTray, "rbSystemUseTray");
            this.rbSystemUseTray.Name = "rbSystemUseTray";
            this.rbSystemUseTray.TabStop = true;
            this.rbSystemUseTray.UseVisualStyleBackColor = true;
            // 
            // tabInterfaces
            // 
            this.tabInterfaces.Controls.Add(this.cbInterfaceSerial);
            this.tabInterfaces.Controls.Add(this.cbInterfacePcsc);
            this.tabInterfaces.Controls.Add(this.cbInterfaceBle);
            this.tabInterfaces.Controls.Add(this.cbInterfaceNetwork);
            this.tabInterfaces.Controls.Add(this.cbInterfaceUsb);
            resources.ApplyResources(this.tabInterfaces, "tabInterfaces");
            this.tabInterfaces.Name = "tabInterfaces";
            this.tabInterfaces.UseVisualStyleBackColor = true;
            // 
            // cbInterfacePcsc
            // 
            resources.ApplyResources(this.cbInterfacePcsc, "cbInterfacePcsc");
            this.cbInterfacePcsc.Name = "cbInterfacePcsc";
            this.cbInterfacePcsc.UseVisualStyleBackColor = true;
            this.cbInterfacePcsc.CheckedChanged += new System.EventHandler(this.cbInterfaces_CheckedChanged);
            // 
            // cbInterfaceBle
            // 
            resources.ApplyResources(this.cbInterfaceBle, "cbInterfaceBle");
            this.cbInterfaceBle.Name = "cbInterfaceBle";
            this.cbInterfaceBle.UseVisualStyleBackColor = true;
            this.cbInterfaceBle.CheckedChanged += new System.EventHandler(this.cbInterfaces_CheckedChanged);
            // 
            // cbInterfaceNetwork
            // 
            resources.ApplyResources(this.cbInterfaceNetwork, "cbInterfaceNetwork");
            this.cbInterfaceNetwork.Name = "cbInterfaceNetwork";
            this.cbInterfaceNetwork.UseVisualStyleBackColor = true;
            this.cbInterfaceNetwork.CheckedChanged += new System.EventHandler(this.cbInterfaces_CheckedChanged);
            // 
            // cbInterfaceUsb
            // 
            resources.ApplyResources(this.cbInterfaceUsb, "cbInterfaceUsb");
            this.cbInterfaceUsb.Name = "cbInterfaceUsb";
            this.cbInterfaceUsb.UseVisualStyleBackColor = true;
            this.cbInterfaceUsb.CheckedChanged += new System.EventHandler(this.cbInterfaces_CheckedChanged);
            // 
            // tabLog
            // 
            this.tabLog.Controls.Add(this.cbLogPurge);
            this.tabLog.Controls.Add(this.label7);
            this.tabLog.Controls.Add(this.cbLogLevel);
            this.tabLog.Controls.Add(this.btnOpenLogDir);
            this.tabLog.Controls.Add(this.btnBrowseLogDir);
            this.tabLog.Controls.Add(this.eLogDirectory);
            this.tabLog.Controls.Add(this.label4);
            this.tabLog.Controls.Add(this.label3);
            this.tabLog.Controls.Add(this.cbLogEnabled);
            resources.ApplyResources(this.tabLog, "tabLog");
            this.tabLog.Name = "tabLog";
            this.tabLog.UseVisualStyleBackColor = true;
            // 
            // cbLogPurge
            // 
            this.cbLogPurge.FormattingEnabled = true;
            resources.ApplyResources(this.cbLogPurge, "cbLogPurge");
            this.cbLogPurge.Name = "cbLogPurge";
            this.cbLogPurge.SelectedIndexChanged += new System.EventHandler(this.cbLogPurge_SelectedIndexChanged);
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // cbLogLevel
            // 
            this.cbLogLevel.FormattingEnabled = true;
            resources.ApplyResources(this.cbLogLevel, "cbLogLevel");
            this.cbLogLevel.Name = "cbLogLevel";
            this.cbLogLevel.SelectedIndexChanged += new System.EventHandler(this.cbLogLevel_SelectedIndexChanged);
            // 
            // btnOpenLogDir
            // 
            resources.ApplyResources(this.btnOpenLogDir, "btnOpenLogDir");
            this.btnOpenLogDir.Name = "btnOpenLogDir";
            this.btnOpenLogDir.UseVisualStyleBackColor = true;
            this.btnOpenLogDir.Click += new System.EventHandler(this.btnOpenLogDir_Click);
            // 
            // btnBrowseLogDir
            // 
            resources.ApplyResources(this.btnBrowseLogDir, "btnBrowseLogDir");
            this.btnBrowseLogDir.Name = "btnBrowseLogDir";
            this.btnBrowseLogDir.UseVisualStyleBackColor = true;
            this.btnBrowseLogDir.Click += new System.EventHandler(this.btnBrowseLogDir_Click);
            // 
            // eLogDirectory
            // 
            resources.ApplyResources(this.eLogDirectory, "eLogDirectory");
            this.eLogDirectory.Name = "eLogDirectory";
            this.eLogDirectory.ReadOnly = true;
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // cbLogEnabled
            // 
            resources.ApplyResources(this.cbLogEnabled, "cbLogEnabled");
            this.cbLogEnabled.Name = "cbLogEnabled";
            this.cbLogEnabled.UseVisualStyleBackColor = true;
            this.cbLogEnabled.CheckedChanged += new System.EventHandler(this.cbLogEnabled_CheckedChanged);
            // 
            // tabWedge
            // 
            this.tabWedge.Controls.Add(this.cbWedgeEnterAfter);
            this.tabWedge.Controls.Add(this.cbWedgeTabBefore);
            this.tabWedge.Controls.Add(this.rbWedgeReadTagDetails);
            this.tabWedge.Controls.Add(this.rbWedgeReadTagData);
            this.tabWedge.Controls.Add(this.rbWedgeReadTagId);
            this.tabWedge.Controls.Add(this.cbWedgeReadersStartReaders);
            this.tabWedge.Controls.Add(this.cbWedgeEnabled);
            resources.ApplyResources(this.tabWedge, "tabWedge");
            this.tabWedge.Name = "tabWedge";
            this.tabWedge.UseVisualStyleBackColor = true;
            // 
            // cbWedgeEnterAfter
            // 
            resources.ApplyResources(this.cbWedgeEnterAfter, "cbWedgeEnterAfter");
            this.cbWedgeEnterAfter.Name = "cbWedgeEnterAfter";
            this.cbWedgeEnterAfter.UseVisualStyleBackColor = true;
            this.cbWedgeEnterAfter.CheckedChanged += new System.EventHandler(this.cbWedgeEnterAfter_CheckedChanged);
            // 
            // cbWedgeTabBefore
            // 
            resources.ApplyResources(this.cbWedgeTabBefore, "cbWedgeTabBefore");
            this.cbWedgeTabBefore.Name = "cbWedgeTabBefore";
            this.cbWedgeTabBefore.UseVisualStyleBackColor = true;
            this.cbWedgeTabBefore.CheckedChanged += new System.EventHandler(this.cbWedgeTabBefore_CheckedChanged);
            // 
            // rbWedgeReadTagDetails
            // 
            resources.ApplyResources(this.rbWedgeReadTagDetails, "rbWedgeReadTagDetails");
            this.rbWedgeReadTagDetails.Name = "rbWedgeReadTagDetails";
            this.rbWedgeReadTagDetails.TabStop = true;
            this.rbWedgeReadTagDetails.UseVisualStyleBackColor = true;
            this.rbWedgeReadTagDetails.CheckedChanged += new System.EventHandler(this.rbWedgeReadTagDetails_CheckedChanged);
            // 
            // rbWedgeReadTagData
            // 
            resources.ApplyResources(this.rbWedgeReadTagData, "rbWedgeReadTagData");
            this.rbWedgeReadTagData.Name = "rbWedgeReadTagData";
            this.rbWedgeReadTagData.TabStop = true;
            this.rbWedgeReadTagData.UseVisualStyleBackColor = true;
            this.rbWedgeReadTagData.CheckedChanged += new System.EventHandler(this.rbWedgeReadTagData_CheckedChanged);
            // 
            // rbWedgeReadTagId
            // 
            resources.ApplyResources(this.rbWedgeReadTagId, "rbWedgeReadTagId");
            this.rbWedgeReadTagId.Name = "rbWedgeReadTagId";
            this.rbWedgeReadTagId.TabStop = true;
            this.rbWedgeReadTagId.UseVisualStyleBackColor = true;
            this.rbWedgeReadTagId.CheckedChanged += new System.EventHandler(this.rbWedgeReadTagId_CheckedChanged);
            // 
            // cbWedgeReadersStartReaders
            // 
            resources.ApplyResources(this.cbWedgeReadersStartReaders, "cbWedgeReadersStartReaders");
            this.cbWedgeReadersStartReaders.Name = "cbWedgeReadersStartReaders";
            this.cbWedgeReadersStartReaders.UseVisualStyleBackColor = true;
            this.cbWedgeReadersStartReaders.CheckedChanged += new System.EventHandler(this.cbWedgeStartReaders_CheckedChanged);
            // 
            // cbWedgeEnabled
            // 
            resources.ApplyResources(this.cbWedgeEnabled, "cbWedgeEnabled");
            this.cbWedgeEnabled.Name = "cbWedgeEnabled";
            this.cbWedgeEnabled.UseVisualStyleBackColor = true;
            this.cbWedgeEnabled.CheckedChanged += new System.EventHandler(this.cbWedgeEnabled_CheckedChanged);
            // 
            // pMain
            // 
            this.pMain.Controls.Add(this.tabControl1);
            resources.ApplyResources(this.pMain, "pMain");
            this.pMain.Name = "pMain";
            // 
            // cbInterfaceSerial
            // 
            resources.ApplyResources(this.cbInterfaceSerial, "cbInterfaceSerial");
            this.cbInterfaceSerial.Name = "cbInterfaceSerial";
            this.cbInterfaceSerial.UseVisualStyleBackColor = true;
            this.cbInterfaceSerial.CheckedChanged += new System.EventHandler(this.cbInterfaces_CheckedChanged);
            // 
            // CompanionServiceOptionsForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pMain);
            this.Controls.Add(this.pLeft);
            this.Controls.Add(this.statusStrip);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CompanionServiceOptionsForm";
            this.ShowInTaskbar = false;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.CompanionServiceOptionsForm_FormClosed);
            this.Load += new System.EventHandler(this.CompanionServicePreferencesForm_Load);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.pLeft.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.eSystemRestPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.eSystemWsPort)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabUser.ResumeLayout(false);
            this.tabUser.PerformLayout();
            this.tabSystem.ResumeLayout(false);
            this.tabSystem.PerformLayout();
            this.tabInterfaces.ResumeLayout(false);
            this.tabInterfaces.PerformLayout();
            this.tabLog.ResumeLayout(false);
            this.tabLog.PerformLayout();
            this.tabWedge.ResumeLayout(false);
            this.tabWedge.PerformLayout();
            this.pMain.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
