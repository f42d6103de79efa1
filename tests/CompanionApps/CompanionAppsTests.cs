using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CompanionService.Config;
using CompanionServiceTray;
using Newtonsoft.Json.Linq;
using PridaFen;
using Xunit;

namespace VeldaNix.Tests.CompanionApps
{
    /// <summary>A thread with a message loop: forms are made and driven on it, as on the UI thread of a program</summary>
    sealed class Ui : IDisposable
    {
        Control host;

        public Ui()
        {
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
        }

        public T Do<T>(Func<T> f) { return (T)host.Invoke(f); }
        public void Do(Action a) { host.Invoke(a); }
        public void Later(Action a) { host.BeginInvoke(a); }

        /// <summary>Closes the forms; the loop stays (Mono hangs in ending a second message loop thread)</summary>
        public void Dispose()
        {
            Do(() => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose(); });
        }

        [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11")] static extern int XChangeProperty(IntPtr display, IntPtr w, IntPtr property, IntPtr type, int format, int mode, ref IntPtr data, int n);
        [DllImport("libX11")] static extern int XCloseDisplay(IntPtr display);

        /// <summary>Xvfb has no window manager: say which window is active, as a desktop's would (SendKeys types into it)</summary>
        public static void Activate(IntPtr window)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XChangeProperty(display, XDefaultRootWindow(display), XInternAtom(display, "_NET_ACTIVE_WINDOW", false), (IntPtr)33, 32, 0, ref window, 1);
            XCloseDisplay(display);
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public Form[] Open(string typeName)
        {
            return Do(() => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == typeName).ToArray());
        }
    }

    /// <summary>The programs, run as users run them: each one's Main, and the service host as a process of its own</summary>
    [Collection("Companion")]
    public class CompanionAppsTests
    {
        static string Bin = AppDomain.CurrentDomain.BaseDirectory;

        static int Main(Type program, out string output, params string[] args)
        {
            TextWriter stdout = Console.Out, stderr = Console.Error;
            TextReader stdin = Console.In;
            var capture = new StringWriter();
            Console.SetOut(capture);
            Console.SetError(capture);
            Console.SetIn(new StringReader("\n"));
            try
            {
                object rc = program.Assembly.EntryPoint.Invoke(null, new object[] { args });
                return rc == null ? 0 : (int)rc;
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                Console.SetIn(stdin);
                output = capture.ToString();
            }
        }

        static Type Svc = Assembly.LoadFrom(Path.Combine(Bin, "VeldaNixCompanionSvc.exe")).GetType("VeldaNixCompanionSvc.Program");
        static Type Launcher = Assembly.LoadFrom(Path.Combine(Bin, "VeldaNixCompanion.exe")).GetType("VeldaNixCompanion.CompanionServiceMain");

        static JObject SvcStatus()
        {
            string output;
            Assert.Equal(0, Main(Svc, out output, "--status"));
            return JObject.Parse(output);
        }

        /// <summary>Runs the body with the service on free loopback ports, then puts the ports of the config back</summary>
        static void OnFreePorts(Action<int> body)
        {
            var config = new CompanionServiceConfig();
            int rest = config.RestPort, ws = config.WebSocketPort;
            try
            {
                config.RestPort = VeldaNix.Tests.Companion.CompanionFixture.FreePort();
                config.WebSocketPort = VeldaNix.Tests.Companion.CompanionFixture.FreePort();
                body(config.RestPort);
            }
            finally
            {
                config.RestPort = rest;
                config.WebSocketPort = ws;
            }
        }

        static bool WaitRunning(bool running)
        {
            for (int i = 0; i < 60 && (bool)SvcStatus()["Running"] != running; i++)
                Thread.Sleep(500);
            return (bool)SvcStatus()["Running"] == running;
        }

        [Fact]
        public void ServiceHostStartsResetsAndStops()
        {
            OnFreePorts(port =>
            {
                Process host = Process.Start(new ProcessStartInfo("mono", "VeldaNixCompanionSvc.exe --start --verbose=4") { WorkingDirectory = Bin, UseShellExecute = false });
                try
                {
                    Assert.True(WaitRunning(true));
                    Assert.True(JToken.DeepEquals(new JObject { ["Running"] = true, ["Installed"] = true, ["Version"] = CompanionService.Library.ModuleInfo.FullVersion }, SvcStatus()));
                    JObject service;
                    using (var web = new WebClient())
                    {
                        service = JObject.Parse(web.DownloadString("http://127.0.0.1:" + port + "/service"));
                        Assert.Equal("service", (string)service["Mode"]);
                        // "reset" stops the core and starts it again in the same process
                        web.UploadString("http://127.0.0.1:" + port + "/service/control", "{\"Command\":\"reset\"}");
                    }
                    Thread.Sleep(1500);
                    Assert.True(WaitRunning(true));
                    Assert.False(host.HasExited);

                    // another process sees the running service: PridaFen prints its status, the launcher's close stops it
                    Process status = Process.Start(new ProcessStartInfo("mono", "PridaFen.exe") { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardOutput = true });
                    Assert.Equal((string)service["UniqueId"], (string)JObject.Parse(status.StandardOutput.ReadToEnd())["UniqueId"]);
                    string output;
                    Main(Launcher, out output, "close");
                    // Mono's shutdown at times waits on its finalizer thread for its 40 s limit before the host ends
                    Assert.True(host.WaitForExit(60000));
                    Assert.Equal(0, host.ExitCode);
                    Assert.False((bool)SvcStatus()["Running"]);
                    VeldaNix.LibCs.Logger.ConsoleLevel = VeldaNix.LibCs.Logger.Level.ERROR; // other tests of this process may have silenced the console
                    Assert.Equal(1, Main(Svc, out output, "--stop"));
                    Assert.Contains("not running", output);
                }
                finally
                {
                    if (!host.HasExited)
                        host.Kill();
                }
            });
        }

        [Theory]
        [InlineData("com.veldanix.companion://unknown/?debug", "Unsupported action")]
        [InlineData("--verbose", "Open (implicit)")]
        public void LauncherParsesTheActionAndOpensTheServiceHost(string arg, string log)
        {
            OnFreePorts(port =>
            {
                string output;
                Main(Launcher, out output, arg);
                Assert.Contains(log, output);
                if (log.StartsWith("Open"))
                {
                    // off Windows the flavour is always System: "open" starts the background service host
                    Assert.Contains("Starting the Service", output);
                    Assert.True(WaitRunning(true));
                    Assert.Equal(0, Main(Svc, out output, "--stop"));
                    Assert.True(WaitRunning(false));
                }
            });
        }

        [Fact]
        public void LauncherCopiesAnUpdateOnlyFromTheDataFolder()
        {
            string outside = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            OnFreePorts(port =>
            {
                string output;
                Main(Launcher, out output, "com.veldanix.companion:update-local?debug&source=" + outside);
                Assert.Contains("does not exist in the data folder", output);
            });
            Directory.Delete(outside);
        }

        [Fact]
        public void PridaFenOptionsAndStatusWindow()
        {
            string output;
            Main(typeof(StatusForm), out output, "--help");
            Assert.Contains("--window", output);
            Main(typeof(StatusForm), out output, "--bogus");
            Assert.Contains("Syntax error", output);
            Main(typeof(StatusForm), out output, "--verbose=3");
            JObject.Parse(output.Trim());

            var main = new Thread(() => Main(typeof(StatusForm), out output, "--window"));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            Form window = null;
            for (int i = 0; i < 100 && window == null; i++, Thread.Sleep(100))
                window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is StatusForm);
            Assert.NotNull(window);
            window.Invoke(new Action(() =>
            {
                // the panel of the status that this process sees; the flavour here is always System
                bool running = CompanionService.Status.CompanionServiceStatus.Read() != null;
                Assert.True(Ui.Field<Label>(window, running ? "lbServiceRunning" : "lbServiceNotRunning").Visible);
                Assert.Equal("System", Ui.Field<Label>(window, running ? "eInstallationMode1" : "eInstallationMode2").Text);
                Ui.Field<Button>(window, "btnClose").PerformClick();
            }));
            Assert.True(main.Join(10000));
        }

        [Fact]
        public void TrayMenusOpenTheirWindowsAndExitStopsTheTray()
        {
            Type program = typeof(CompanionServiceOptionsForm).Assembly.GetType("CompanionServiceTray.Program");
            program.GetField("no_splash").SetValue(null, true);
            program.GetField("no_exit_confirm").SetValue(null, true);
            using (var ui = new Ui())
            {
                var stop = new EventWaitHandle(false, EventResetMode.ManualReset);
                var tray = ui.Do(() => { var f = new CompanionServiceTrayForm(true, true, stop, 0); f.Show(); return f; });
                Func<string, ToolStripMenuItem> item = name => Ui.Field<ToolStripMenuItem>(tray, name);
                ui.Do(() =>
                {
                    // System flavour: the machine-wide options only, for an admin
                    Assert.False(item("miOptions").Available);
                    Assert.True(item("miGlobalOptions").Available);
                    item("miStatus").PerformClick();
                    item("miStatus").PerformClick();
                    item("miAbout").PerformClick();
                    tray.NotifyUser(1, "Companion", "Hello", "info");
                });
                Assert.Single(ui.Open("StatusForm"));
                Assert.Single(ui.Open("AboutForm"));

                ui.Do(() => item("miClose").PerformClick());
                for (int i = 0; i < 50 && !ui.Do(() => tray.IsDisposed); i++)
                    Thread.Sleep(100);
                Assert.True(ui.Do(() => tray.IsDisposed));
                Assert.False(ui.Do(() => Ui.Field<NotifyIcon>(tray, "notifyIcon").Visible));
            }
        }

        [Fact]
        public void WedgeTypesTheTagIdOfATagWithoutData()
        {
            var settings = new CompanionServiceConfig().Settings;
            bool enabled = settings.KeyboardWedgeEnabled;
            string field = settings.KeyboardWedgeReaderField, prefix = settings.KeyboardWedgePrefix, suffix = settings.KeyboardWedgeSuffix;
            try
            {
                settings.KeyboardWedgeEnabled = true;
                settings.KeyboardWedgeReaderField = "TagId";
                settings.KeyboardWedgePrefix = settings.KeyboardWedgeSuffix = "";
                using (var ui = new Ui())
                {
                    var tray = ui.Do(() => new CompanionServiceTrayForm(true, true, new EventWaitHandle(false, EventResetMode.ManualReset), 0));
                    // its start-up tick (which runs the service host for its status) is long over when tags come
                    ui.Do(() => Ui.Field<System.Windows.Forms.Timer>(tray, "timerHide").Enabled = false);
                    var box = ui.Do(() => { var f = new Form(); var t = new TextBox(); f.Controls.Add(t); f.Show(); Ui.Activate(f.Handle); return t; });
                    Thread.Sleep(300);
                    ui.Do(() => box.Focus());
                    // Mono's SendKeys types reliably from the UI thread only, and digits only (it mixes up Shift)
                    ui.Do(() => tray.BroadcastEventMessage("{\"event\":\"Reader.TagRead\",\"params\":{\"IsRemove\":false,\"TagId\":\"04123456\"}}"));
                    for (int i = 0; i < 50 && ui.Do(() => box.Text).Length < 8; i++)
                        Thread.Sleep(100);
                    Assert.Equal("04123456", ui.Do(() => box.Text));
                    // tag content is typed as text: ^ makes no Ctrl key, ~ no Enter, + no Shift (Mono's SendKeys types no such sign)
                    ui.Do(() => box.Text = "");
                    ui.Do(() => tray.BroadcastEventMessage("{\"event\":\"Reader.TagRead\",\"params\":{\"IsRemove\":false,\"TagId\":\"1^2~3+4\"}}"));
                    for (int i = 0; i < 50 && ui.Do(() => box.Text).Length < 4; i++)
                        Thread.Sleep(100);
                    Assert.Equal("1234", new string(ui.Do(() => box.Text).Where(char.IsDigit).ToArray()));
                }
            }
            finally
            {
                settings.KeyboardWedgeEnabled = enabled;
                settings.KeyboardWedgeReaderField = field;
                settings.KeyboardWedgePrefix = prefix;
                settings.KeyboardWedgeSuffix = suffix;
            }
        }

        [Fact]
        public void OptionsFormSavesWhatItReadsBack()
        {
            var service = new CompanionServiceConfig();
            var trayConfig = new CompanionServiceTrayConfig(true);
            int ws = service.WebSocketPort, interval = trayConfig.VersionCheckInterval;
            bool noSplash = trayConfig.DisableSplashScreen, pcsc = service.Settings.PcscEnabled;
            try
            {
                using (var ui = new Ui())
                {
                    var form = ui.Do(() => { var f = new CompanionServiceOptionsForm(true, true); f.Show(); return f; });
                    ui.Do(() =>
                    {
                        var tabs = Ui.Field<TabControl>(form, "tabControl1");
                        Assert.Equal(new[] { "Tray", "Service", "Interfaces", "Log", "Keyboard wedge" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                        foreach (TabPage page in tabs.TabPages)
                            tabs.SelectedTab = page;
                        Assert.Equal(6, Ui.Field<ComboBox>(form, "cbVersionCheckInterval").Items.Count);
                        Assert.False(Ui.Field<Button>(form, "btnSave").Enabled);

                        Ui.Field<NumericUpDown>(form, "eSystemWsPort").Value = 4001;
                        Ui.Field<CheckBox>(form, "cbTrayNoSplash").Checked = !noSplash;
                        Ui.Field<CheckBox>(form, "cbInterfacePcsc").Checked = !pcsc;
                        Ui.Field<ComboBox>(form, "cbVersionCheckInterval").SelectedIndex = 3;
                        Assert.True(Ui.Field<Button>(form, "btnSave").Enabled);
                    });
                    // the System flavour tells to restart the computer: answer the message box
                    ui.Later(() => Ui.Field<Button>(form, "btnSave").PerformClick());
                    Form box = null;
                    for (int i = 0; i < 50 && box == null; i++, Thread.Sleep(100))
                        box = ui.Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox")));
                    Assert.NotNull(box);
                    ui.Do(() => box.Close());
                    for (int i = 0; i < 50 && ui.Do(() => Ui.Field<Button>(form, "btnSave").Enabled); i++)
                        Thread.Sleep(100);
                    Assert.False(ui.Do(() => Ui.Field<Button>(form, "btnSave").Enabled));
                    ui.Do(() => form.Close());

                    form = ui.Do(() => { var f = new CompanionServiceOptionsForm(true, true); f.Show(); return f; });
                    ui.Do(() =>
                    {
                        Assert.Equal(4001, Ui.Field<NumericUpDown>(form, "eSystemWsPort").Value);
                        Assert.Equal(!noSplash, Ui.Field<CheckBox>(form, "cbTrayNoSplash").Checked);
                        Assert.Equal(!pcsc, Ui.Field<CheckBox>(form, "cbInterfacePcsc").Checked);
                        Assert.Equal(3, Ui.Field<ComboBox>(form, "cbVersionCheckInterval").SelectedIndex);
                    });
                    Assert.Equal(7, new CompanionServiceTrayConfig(true).VersionCheckInterval);
                }
            }
            finally
            {
                service.WebSocketPort = ws;
                service.Settings.PcscEnabled = pcsc;
                trayConfig.DisableSplashScreen = noSplash;
                trayConfig.VersionCheckInterval = interval;
            }
        }
    }
}
