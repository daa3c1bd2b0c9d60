/*
 * Runs the tray-resident shell of the application. At startup it keeps to one running instance
 * through a named mutex and a shared-memory copy of a hidden window's handle, then logs in, syncs
 * data and starts the configurator. After that it turns device plug and unplug events into tray
 * menu entries, module and configurator notifications, and reports to the server. Device events
 * are queued under a lock and handled one at a time, each through a message posted to the hidden
 * message window. A timer with its own lock drives periodic update checks, whose results come back
 * through OnUpdateCheckCompleted as prompts or an updater launch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Win32;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.Settings;
using Ixtelin.Daltevia.UISDK;
using Ixtelin.Storage;
using Ixtelin.Storage.COPProtocol;
using Ixtelin.UpdateClient;

namespace Ixtelin.Daltevia.UI
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// End-of-scan marker PID. StartDeviceManager queues a fake plug-in event with this PID
        /// after the virtual devices, and processPlugin sends it to finishSetupPIDs instead of
        /// handling it as a device.
        /// </summary>
        private const UInt32 IXTELIN_PID_LAST = 999999999;
        /// <summary>
        /// Static so that the static regMonError can log through it; the two-argument constructor
        /// assigns it before any other member uses it.
        /// </summary>
        private static ILogger _logger = null;

        /// <summary>
        /// Name of the single-instance mutex. The process that creates it becomes the primary
        /// instance; later launches only signal that instance and exit.
        /// </summary>
        private String _uniqueMutexName = "6317835C-587D-417F-A987-54FD0B8EFC2F";
        /// <summary>
        /// Name of a second mutex checked at startup: if another process already holds it, this
        /// process exits instead of starting.
        /// </summary>
        private String _updateManagerMutexName = "RzUpdateManagerc5900e5a-4f03-494e-a915-246e43df172c";

        /// <summary>
        /// Held for the life of the process and disposed in shutdownDaltevia. Disposing it is what
        /// lets a later launch become the primary instance.
        /// </summary>
        private Mutex _singleInstanceMutex = null;
        /// <summary>
        /// Taken right after the single-instance mutex in the primary instance, and disposed after
        /// it in shutdownDaltevia.
        /// </summary>
        private Mutex _singleUpdateMangerMutex = null;
        
        /// <summary>
        /// Live device manager while device handling runs; null before StartDeviceManager and after
        /// StopDeviceManager, in which case myDevices builds a short-lived manager of its own.
        /// </summary>
        private RzDeviceManager _deviceMgr = null;
        /// <summary>
        /// Watches the product's HKLM key from the end of finishSetup until shutdownDaltevia
        /// unhooks it.
        /// </summary>
        private RegistryMonitor _regMon = null;
        
        /// <summary>
        /// Hidden message window of the primary instance. Its handle goes into shared memory for
        /// later launches, and cross-thread or deferred work in this class is posted to it as
        /// WM_USER messages.
        /// </summary>
        private DalteviaUIMsgHandlerForm _msgForm = null;
        /// <summary>
        /// Update checker, created only on the full-app startup path; methods that call into it
        /// assume that path has run.
        /// </summary>
        private UpdateDetails updater = null;
        
        /// <summary>
        /// Tray icon. It stays null unless full-app startup runs, and shutdownDaltevia sets it back
        /// to null, so several methods read null as "shut down".
        /// </summary>
        public NotifyIcon ni = null;
        /// <summary>
        /// 1024-byte named section shared between launches; offset 0 holds the primary instance's
        /// message-window handle as a 32-bit value.
        /// </summary>
        private System.IO.MemoryMappedFiles.MemoryMappedFile _mmFile = null;

        /// <summary>
        /// Kept as a field so UpdateLanguage can relabel it after a language change.
        /// </summary>
        private ToolStripMenuItem _menuShowConfig = null;
        /// <summary>
        /// Kept as a field so UpdateLanguage can relabel it after a language change.
        /// </summary>
        private ToolStripMenuItem _menuCloseSynapse = null;
        /// <summary>
        /// Non-zero only while CommonConfigLoader.DeviceAdded runs. While it is set, OpenDalteviaUI
        /// defers ShowUI by setting _autoLaunch instead.
        /// </summary>
        private Int32 _deviceBusy = 0;
        /// <summary>
        /// Becomes true only at the end of the second branch of finishSetup; logout and ForceLogout
        /// set it back to false, and OpenDalteviaUI refuses to show the UI while it is false.
        /// </summary>
        private bool setup_complete = false;
        /// <summary>
        /// Backing field for PendingUpdates; null means no list is cached.
        /// </summary>
        private RzUpdateList __pendingUpdates = null;
        /// <summary>
        /// Localized tray strings keyed by name; refreshMessages replaces the whole dictionary and
        /// getMessage reads it.
        /// </summary>
        Dictionary<string, string> messageTable;
        /// <summary>
        /// Request to open the UI once setup allows. It is set by -launch, by updater launches and
        /// by a busy configurator, consumed by checkAutoLaunch, and cleared when the user declines
        /// updates.
        /// </summary>
        bool _autoLaunch = false;
        /// <summary>
        /// Only when true does Application_Startup go past command-line parsing to set up storage,
        /// the tray icon and login.
        /// </summary>
        bool _fullApp = false;
        /// <summary>
        /// Decides the first update timer in finishSetupPIDs and whether finishSetup forces a first
        /// update run.
        /// </summary>
        LaunchType _launchType = LaunchType.Unknown;

        private static Mutex updateCheckMutex = new Mutex();
        /// <summary>
        /// A System.Timers.Timer, so Elapsed fires on a pool thread; updateCheckerStart and
        /// updateCheckerCancel replace or dispose it under updateCheckerLock.
        /// </summary>
        private System.Timers.Timer updateCheckerTimer = null;
        /// <summary>
        /// Guards updateCheckerTimer. The timer's Elapsed handler cancels and restarts it on a pool
        /// thread, while the UI thread starts and cancels it too.
        /// </summary>
        private readonly object updateCheckerLock = new object();
        /// <summary>
        /// Once-only guard for LogoutFromServer, so several token or consent failures post a single
        /// shutdown and start one restart helper.
        /// </summary>
        bool _loggingout = false;
        /// <summary>
        /// Guards __plugEventQueue, which device-manager callbacks fill and ProcessDeviceChanges
        /// drains.
        /// </summary>
        object __plugEventLock = new object();
        /// <summary>
        /// Pending device events in arrival order; OnDeviceChange adds to it and
        /// ProcessDeviceChanges removes one event per call.
        /// </summary>
        Queue<DeviceChangeEventArgs> __plugEventQueue = new Queue<DeviceChangeEventArgs>();
        /// <summary>
        /// The parameterless constructor shuts the application down at once; only the (fullApp,
        /// logger) constructor produces a running instance.
        /// </summary>
        public App()
        {
            Shutdown();
        }

        public App(bool fullApp, ILogger logger)
        {
            // The UI culture is set before refreshMessages so the message table is built in the
            // configured language.
            System.Threading.Thread.CurrentThread.CurrentUICulture = Ixtelin.Daltevia.Common.CLocalization.getInstance().getCulture();
            refreshMessages();

            _fullApp = fullApp;
            _logger = logger;
            
            _logger.Debug("Daltevia APP is starting - AppDomain: {0} | User: {1} | fullApp: {2}", AppDomain.CurrentDomain.FriendlyName, Environment.UserName, fullApp.ToString());
            OperatingSystem os = System.Environment.OSVersion;
            // True when PROCESSOR_ARCHITEW6432 is set, which Windows does for a 32-bit process
            // running on 64-bit Windows; the value is only logged.
            bool is64bit = !String.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));
            String culture = Singleton<SystemInfo>.Instance.Locale;

            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(wi);
            // Administrator membership is only logged here; nothing else in this class reads it.
            bool isAdmin = wp.IsInRole(WindowsBuiltInRole.Administrator);

            _logger.Debug("Windows Version {0} | {1} | {2} | architecture: {3} | culture: {4} | winUser: {5} | isAdmin: {6}",
                os.VersionString,
                os.Version.ToString(),
                os.ServicePack.Length > 0 ? os.ServicePack : "No Service Pack",
                is64bit ? "64 Bit" : "32 Bit",
                culture,
                wi.Name,
                isAdmin);

            // Lets the update component call back into this instance; ShutdownCallback runs a full
            // shutdown with the Updater reason.
            Singleton<RzUpdate>.Instance.ShutdownCallback += ShutdownCallback;
            // Unhandled exceptions are only logged; this handler does not stop the runtime from
            // ending the process.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                Exception e = (Exception)args.ExceptionObject;
                _logger.Debug("Exception at {0}: {1} {2}", MethodBase.GetCurrentMethod().Name, e, e.StackTrace);
            };
        }

        /// <summary>
        /// Logging-only handler, attached to the short-lived manager in myDevices while it
        /// enumerates.
        /// </summary>
        private void _deviceChange(object sender, DeviceChangeEventArgs e)
        {
            _logger.Debug("MyDevices::{0}, VID={1}, PID={2}, HNDL={3}", e.ChangeType, e.Device.VID, e.Device.PID, e.Device.Handle);
        }

        /// <summary>
        /// Returns a snapshot of connected devices. It copies the live manager's list when one
        /// exists; otherwise it enumerates with a temporary manager and refreshes each device's
        /// data before returning.
        /// </summary>
        private List<RzDevice> myDevices()
        {
            List<RzDevice> devices;
            if (null != _deviceMgr)
            {
                // Copied so callers can iterate while the manager's own collection keeps changing.
                devices = new List<RzDevice>(_deviceMgr.ActiveDevices);
            }
            else
            {
                RzDeviceManager deviceMgr = new RzDeviceManager();
                deviceMgr.DeviceChange += _deviceChange;
                try
                {
                    // An enumeration failure is logged, and whatever devices were found are still
                    // returned.
                    deviceMgr.Enumerate();
                }
                catch (System.Exception ex)
                {
                    _logger.Error(ex);
                }
                devices = new List<RzDevice>(deviceMgr.ActiveDevices);
                deviceMgr.DeviceChange -= _deviceChange;
                // Only the temporary path refreshes device data; the live manager's devices are
                // returned as they are.
                foreach (RzDevice device in devices)
                {
                    device.RefreshData();
                }
            }
            return devices;
        }

        /// <summary>
        /// Reads the process command line into _autoLaunch and _launchType. GetCommandLineArgs puts
        /// the executable path first; it and any unknown argument fall through the switch and are
        /// ignored. Later flags overwrite earlier ones.
        /// </summary>
        private void ProcessCommandLineArguments()
        {
            List<String> args = new List<string>(Environment.GetCommandLineArgs());
            _logger.Debug("Command line args: {0}", String.Join(", ", args.ToArray()));
            // Standard is the default before any flag is read, so a plain launch ends up
            // LaunchedStandard.
            _launchType = LaunchType.LaunchedStandard;
            while (args.Count > 0)
            {
                string arg = args[0];
                args.RemoveAt(0);
                switch (arg.ToLower(System.Globalization.CultureInfo.InvariantCulture))
                {
                    case "-launch":
                        {
                            // -launch only asks for the UI to open; checkAutoLaunch acts on it
                            // later, once a device or the configurator is ready.
                            _autoLaunch = true;
                        }
                        break;
                    case "-update_cancelled":
                        {
                            _launchType = LaunchType.LaunchedByUpdaterFail;
                        }
                        break;
                    case "-update_completed":
                        {
                            string state = "missing value";
                            // -update_completed consumes the next argument as its state. Example:
                            // "-update_completed Succeeded" is lower-cased to "succeeded" and
                            // gives LaunchedByUpdaterPass; a missing or any other value gives
                            // LaunchedByUpdaterFail.
                            if (args.Count > 0)
                            {
                                state = args[0].ToLower(System.Globalization.CultureInfo.InvariantCulture);
                                args.RemoveAt(0);
                            }
                            _launchType = state == "succeeded" ? LaunchType.LaunchedByUpdaterPass : LaunchType.LaunchedByUpdaterFail;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Starts watching the product key in the 32-bit view of HKLM; any change leads to
        /// tryUpdateLanguage.
        /// </summary>
        private void hookRegKey()
        {
            _regMon = new RegistryMonitor(RegistryHive.LocalMachine, RegistryView.Registry32, "SOFTWARE\\Ixtelin\\Synapse");
            _regMon.RegistryChanged += new EventHandler(regKeyChanged);
            _regMon.Error += new ErrorEventHandler(regMonError);
            _regMon.Start();
        }

        /// <summary>
        /// Does nothing when no monitor is running, so shutdown can call it whether or not
        /// finishSetup reached hookRegKey.
        /// </summary>
        private void unhookRegKey()
        {
            if (null != _regMon)
            {
                _regMon.Stop();
                _regMon.RegistryChanged -= new EventHandler(regKeyChanged);
                _regMon.Error -= new ErrorEventHandler(regMonError);
                _regMon.Dispose();
                _regMon = null;
            }
        }

        /// <summary>
        /// Startup handler. It secures single-instance ownership, removes a leftover wizard, reads
        /// the command line and, in the full app, builds the tray and either shows login or
        /// finishes setup. A secondary launch only signals the primary instance and exits.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = Ixtelin.Daltevia.Common.CLocalization.getInstance().getCulture();
            refreshMessages();

            // Must create this first or our single instance startup will fail
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Grants the world SID full control of the section, so a later launch under another
            // account can still open it and read the handle.
            MemoryMappedFileSecurity sec = new MemoryMappedFileSecurity();
            sec.AddAccessRule(new AccessRule<MemoryMappedFileRights>(sid, MemoryMappedFileRights.FullControl, AccessControlType.Allow));

            // CreateOrOpen lets the first launch create the section and every later launch open
            // that same section.
            _mmFile = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen("DalteviaUIMsgHandlerHwnd", 1024, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite, System.IO.MemoryMappedFiles.MemoryMappedFileOptions.None, sec, System.IO.HandleInheritability.None);
            System.IO.MemoryMappedFiles.MemoryMappedViewAccessor acc = _mmFile.CreateViewAccessor();

            bool createdNew = false;
            try
            {
                // createdNew is false when another process already created the mutex; that process
                // is the primary instance.
                _singleInstanceMutex = new Mutex(true, _uniqueMutexName, out createdNew);
                if (!createdNew)
                {
                    // Reads the handle written by the primary instance. Zero means the primary has
                    // not written it yet; the launch then exits without signalling.
                    IntPtr hwnd = (IntPtr)acc.ReadUInt32(0);
                    _logger.Debug("{0}: Window handle [{1}] read from shared memory", MethodBase.GetCurrentMethod().Name, hwnd);
                    if (hwnd != IntPtr.Zero)
                    {
                        _logger.Debug("{0}: Window handle [{1}] sent to hidden msg handler window", MethodBase.GetCurrentMethod().Name, hwnd);
                        // Asks the primary instance to open its UI, so launching a second copy
                        // works like a double-click on the tray icon.
                        Interop.PostMessage(hwnd, UI.DalteviaUIMsgHandlerForm.WM_USER_OPEN_DALTEVIA, IntPtr.Zero, IntPtr.Zero);
                    }
                    // Exit is immediate; nothing else in this method runs for a secondary launch.
                    Environment.Exit(0);
                }
                else
                {
                    // Only the primary instance checks this mutex; if it already exists, the
                    // process exits while still holding the single-instance mutex.
                    _singleUpdateMangerMutex = new Mutex(true, _updateManagerMutexName, out createdNew);
                    if (!createdNew)
                    {
                        _logger.Debug("{0}: Update Manager is running; kill Synapse", MethodBase.GetCurrentMethod().Name);
                        Environment.Exit(0);
                    }

                    // The message window exists only in the primary instance; every later
                    // PostMessage to _msgForm.Handle depends on this line.
                    _msgForm = new DalteviaUIMsgHandlerForm(this);
                    if (null != _msgForm)
                    {
                        _logger.Debug("{0}: Hidden msg window handle [{1}] saved to shared memory", MethodBase.GetCurrentMethod().Name, _msgForm.Handle);
                        // Writes the handle as 32 bits to match the ReadUInt32 used by later
                        // launches, then flushes it so they can read it.
                        acc.Write(0, _msgForm.Handle.ToInt32());
                        acc.Flush();
                        Dialogs.RegisterDalteviaMsgHandle(_msgForm.Handle);
                    }
                }
                // Untrusted connections are only logged.
                COPRequest.TrustFailedEvent += new TrustFailedNotificationDelegate(COPRequest_TrustFailedEvent);
            }
            catch (Exception ex)
            {
                // Any failure during single-instance setup shuts the application down rather than
                // running without a message window.
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
                Shutdown();
                return;
            }

            // uninstall the Wizard if it is still present
            try
            {
                var RzWizardServiceRunning = RzUtils.CheckifRzWizardServiceRunning();
                var RzWizardRunning = RzUtils.CheckifRzWizardRunning();
                // The pipe work happens only when the wizard service is running: with the wizard
                // process also running the uninstall is forced, otherwise it is a normal
                // uninstall. Errors are logged and startup continues.
                if (true == RzWizardServiceRunning)
                {
                    if (true == RzWizardRunning)
                    {
                        IPCManager.SetupPipeconnection(_logger);
                        IPCManager.ForceUninstallWizard();
                        IPCManager.CleanupPipeconnection();
                    }
                    else
                    {
                        IPCManager.SetupPipeconnection(_logger);
                        IPCManager.UninstallWizard();
                        IPCManager.CleanupPipeconnection();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }

            // setup_complete stays false until finishSetup completes. OpenDalteviaUI refuses to show
            // the configurator before then.
            setup_complete = false;
            ProcessCommandLineArguments();

            // Without _fullApp, startup ends here: no storage, no tray icon and no login.
            if (_fullApp)
            {
                // Network status notifications go to the hidden message window, which
                // shutdownDaltevia later unregisters.
                Singleton<MainStorage>.Instance.Initialize(Storage_Project.IxtelinGenie);
                Singleton<MainStorage>.Instance.RegisterForNetworkStatus(_msgForm.Handle);
                _logger.Debug("System Signature::\r\n{0}", Ixtelin.Daltevia.Common.Util.GetSystemSignature());

                ni = new NotifyIcon();
                {
                    string assemblyLocationPathName = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // The tray icon is the icon of the running executable.
                    ni.Icon = System.Drawing.Icon.ExtractAssociatedIcon(assemblyLocationPathName);
                    ni.Text = getMessage("DalteviaProductName");

                    ni.ContextMenuStrip = new ContextMenuStrip();
                    // The menu is built as Open, separator, Close; AddDeviceMenu later inserts
                    // device entries above them at index 0.
                    InstallOpenDalteviaUIMenu();
                    ni.ContextMenuStrip.Items.Add("-");
                    InstallCloseDalteviaMenu();
                    updater = new UpdateDetails();
                    // Update results from every cycle come back through OnUpdateCheckCompleted.
                    updater.UpdateCheckCompleted += OnUpdateCheckCompleted;

                    Singleton<MainStorage>.Instance.PIDNotSupportedEvent += pidNotSupported;
                    Singleton<MainStorage>.Instance.LoginComplete += DalteviaLoginComplete;
                    Singleton<MainStorage>.Instance.LogoutBegin += DalteviaLogoutBegin;
                    Singleton<MainStorage>.Instance.LogoutComplete += DalteviaLogoutComplete;
                    // A failed token refresh takes the same path as a declined terms dialog:
                    // LogoutFromServer, which shuts down and starts the restart helper.
                    Singleton<MainStorage>.Instance.TokenRefreshingFailed += LogoutFromServer;
                    // Both consent events run the same terms check.
                    Singleton<MainStorage>.Instance.NeedUserConsent += DalteviaCheckTOSConsent;

                    Singleton<MainStorage>.Instance.CheckTOSConsent += DalteviaCheckTOSConsent;

                    ni.Visible = true;
                }

                // After an updater run, either pass or fail, the UI reopens by itself and the
                // previous login is tried without asking.
                if (LaunchType.LaunchedByUpdaterPass == _launchType ||
                  LaunchType.LaunchedByUpdaterFail == _launchType)
                {
                    _autoLaunch = true;
                    Singleton<MainStorage>.Instance.TryLastLogin();
                }

                // With no signed-in user the login dialog runs, and it calls finishSetup only if
                // the dialog returns true; otherwise setup runs now.
                if (null == Singleton<MainStorage>.Instance.CurrentUser)
                {
                    ForceLogin(false);
                }
                else
                {
                    finishSetup();
                }

                // The tray click handlers are attached last, so a click during login or setup
                // cannot reach OpenDalteviaUI early.
                ni.DoubleClick += NotifyIcon_DoubleClick;
                // Balloon clicks only act on pending updates; see NotifyIconBalloon_Click.
                ni.BalloonTipClicked += NotifyIconBalloon_Click;
            }
        }

        private void COPRequest_TrustFailedEvent()
        {
            _logger.Debug("Untrusted Connection");
        }

        /// <summary>
        /// The registry monitor raises this on its own thread, so the call is moved onto the WPF
        /// dispatcher before tryUpdateLanguage runs.
        /// </summary>
        private void regKeyChanged(object sender, System.EventArgs e)
        {
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                tryUpdateLanguage();
            else
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => tryUpdateLanguage()));
        }

        /// <summary>
        /// Posts the language-change request to the hidden window instead of relabelling directly,
        /// so the change is applied from that window's queue.
        /// </summary>
        public void tryUpdateLanguage()
        {
            _logger.Debug("{0}", MethodBase.GetCurrentMethod().Name);
            Interop.PostMessage(_msgForm.Handle, DalteviaUIMsgHandlerForm.WM_USER_UPDATE_LANGUAGE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Rebuilds the culture and message table, then relabels the two menu items and the tray
        /// tooltip; it expects the full-app tray to exist.
        /// </summary>
        public void UpdateLanguage()
        {
            _logger.Debug("{0}", MethodBase.GetCurrentMethod().Name);
            System.Threading.Thread.CurrentThread.CurrentUICulture = Ixtelin.Daltevia.Common.CLocalization.getInstance().getCulture();
            refreshMessages();

            _menuShowConfig.Text = getMessage("OpenIxtelinSynapse");
            _menuCloseSynapse.Text = getMessage("CloseIxtelinSynapse");
            ni.Text = getMessage("DalteviaProductName");
        }

        /// <summary>
        /// Static because it needs no instance state; it only logs the monitor's exception.
        /// </summary>
        private static void regMonError(object sender, ErrorEventArgs e)
        {
            Exception ex = e.GetException();
            _logger.Debug(ex, "{0}", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Shows the login dialog. The returned flag decides whether finishSetup runs and is passed
        /// back to the caller, so OpenDalteviaUI stops when it is false.
        /// </summary>
        private bool ForceLogin(bool changeUser = false)
        {
            bool rerun = DalteviaDialogs.IxtelinLogin(changeUser);
            if (rerun)
            {
                finishSetup();
            }
            return rerun;
        }

        /// <summary>
        /// Creates the Open entry; its click goes through OpenDalteviaUI like a tray double-click.
        /// </summary>
        private void InstallOpenDalteviaUIMenu()
        {
            _menuShowConfig = new System.Windows.Forms.ToolStripMenuItem();
            _menuShowConfig.Text = getMessage("OpenIxtelinSynapse");
            _menuShowConfig.Click += _openDalteviaMenuItem_Click;
            ni.ContextMenuStrip.Items.Add(_menuShowConfig);
        }

        /// <summary>
        /// Creates the Close entry; its click posts a shutdown message instead of exiting directly.
        /// </summary>
        private void InstallCloseDalteviaMenu()
        {
            _menuCloseSynapse = new System.Windows.Forms.ToolStripMenuItem();
            _menuCloseSynapse.Text = getMessage("CloseIxtelinSynapse");
            _menuCloseSynapse.Click += ExitMenu_Click;
            ni.ContextMenuStrip.Items.Add(_menuCloseSynapse);
        }

        /// <summary>
        /// Posts an update check with WM_USER_UPD_CHECK_MANUAL in lParam; UpdatesMenu_Click posts
        /// the same message with lParam zero.
        /// </summary>
        private void _menuCheckForUpdates_Click(object sender, EventArgs e)
        {
            // INSTALL DALTEVIA UI MANUAL UPDATE CHECK
            Interop.PostMessage(_msgForm.Handle, DalteviaUIMsgHandlerForm.WM_USER_UPDATE_CHECK, IntPtr.Zero, (IntPtr)DalteviaUIMsgHandlerForm.WM_USER_UPD_CHECK_MANUAL);
        }

        /// <summary>
        /// Detaches OnDeviceChange before disposing, so the disposed manager raises no more events
        /// here; does nothing when already stopped.
        /// </summary>
        public void StopDeviceManager()
        {
            if (null != _deviceMgr)
            {
                _logger.Debug("DeviceMgr::Stop");
                _deviceMgr.DeviceChange -= OnDeviceChange;
                _deviceMgr.Dispose();
                _deviceMgr = null;
            }
        }

        /// <summary>
        /// Restarts device handling from scratch. After enumeration it queues plug-ins for virtual
        /// devices and then, if the configurator is loaded, the end-of-scan marker that later
        /// triggers finishSetupPIDs.
        /// </summary>
        public void StartDeviceManager()
        {
            StopDeviceManager();
            _logger.Debug("DeviceMgr::Start");
            // A fresh manager starts with no configurator call in progress, so a leftover count
            // cannot keep OpenDalteviaUI deferring.
            _deviceBusy = 0;
            _deviceMgr = new RzDeviceManager();
            _deviceMgr.DeviceChange += OnDeviceChange;
            try
            {
                // An enumeration failure is logged; virtual devices and the end marker are still
                // queued.
                _deviceMgr.Enumerate();
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex);
            }

            doVirtualPlugins();
            if (Singleton<Ixtelin.Daltevia.UI.CommonConfigLoader>.Instance.IsLoaded)
            {
                // signal device PID change detection is complete
                RzDevice lastPid = new RzDevice(0x153a, IXTELIN_PID_LAST);  // VID 5434/0x153A, PID 999999999/0x3B9AC9FF
                DeviceChangeType changeType = Ixtelin.Daltevia.Common.DeviceChangeType.Plugin;
                DeviceChangeEventArgs pe = new DeviceChangeEventArgs(changeType, lastPid);
                // Goes through the same queue as real events, so the marker is handled after the
                // virtual plug-ins queued just before it.
                OnDeviceChange(null, pe);
            }
        }

        /// <summary>
        /// When a real device plugs in, unplugs each virtual device whose override list names that
        /// device's VID and PID.
        /// </summary>
        private void doVirtualPlugout(DeviceChangeEventArgs pe)
        {
            var pdev = Singleton<Ixtelin.Daltevia.UI.CommonConfigLoader>.Instance.FindDevice(pe.Device.PID);
            foreach (Ixtelin.Daltevia.UISDK.PluginDevice p in Singleton<Ixtelin.Daltevia.UI.CommonConfigLoader>.Instance.PluginInfo.VirtualDevices)
            {
                if (p.OverrideDeviceList != null)
                {
                    // Both VID and PID must match an override entry.
                    var overridden = p.OverrideDeviceList.FirstOrDefault(x => x.VID == pe.Device.VID && x.PID == pe.Device.PID);
                    if (overridden != null)
                    {
                        _logger.Debug("ProcessPlugin::Override::TRUE PID={0}-{1} forces plugout for PID={2}-{3}", pdev.PID, pdev.MenuName, p.PID, p.MenuName);
                        // The synthetic event carries a non-zero handle, so processUnplug does not
                        // drop it as a handle-0 event.
                        DeviceChangeEventArgs vpe = new DeviceChangeEventArgs(Ixtelin.Daltevia.Common.DeviceChangeType.Unplugin, new RzDevice(p.VID, p.PID, 0x12345678));
                        // Called directly instead of being queued, so the virtual device is
                        // removed before the real device's plug-in continues.
                        processUnplug(vpe);
                    }
                }
            }
        }

        /// <summary>
        /// Queues a plug-in for each virtual device that has no tray entry and is installed or
        /// marked for automatic install. It runs at device start and after each unplug, so a
        /// virtual device pushed out by an override comes back once its overriding device leaves.
        /// </summary>
        private void doVirtualPlugins()
        {
            foreach (Ixtelin.Daltevia.UISDK.PluginDevice p in Ixtelin.Daltevia.Common.Singleton<Ixtelin.Daltevia.UI.CommonConfigLoader>.Instance.PluginInfo.VirtualDevices)
            {
                // An existing tray entry means the virtual device is already handled; queueing it
                // again would repeat DeviceAdded.
                ToolStripMenuItem menuItem = FindMenuItem(p.PID);
                if (null != menuItem)
                {
                    continue;
                }

                if ((p.IsInstalled) || (true == p.AutomaticInstall))
                {
                    _logger.Debug("VirtualPlugins::PID={0}, name={1}, fldr={2}", p.PID, p.Name, p.HomeDirectory);
                    // Non-zero handle for the same reason as in doVirtualPlugout: processPlugin
                    // ignores handle-0 plug-ins.
                    DeviceChangeEventArgs pe = new DeviceChangeEventArgs(Ixtelin.Daltevia.Common.DeviceChangeType.Plugin, new RzDevice(p.VID, p.PID, 0x12345678));
                    OnDeviceChange(null, pe);
                }
            }
        }

        /// <summary>
        /// Consumes a pending auto-launch request at most once by posting the open message and
        /// clearing the flag; returns whether it posted.
        /// </summary>
        private bool checkAutoLaunch()
        {
            if (_autoLaunch)
            {
                Interop.PostMessage(_msgForm.Handle, DalteviaUIMsgHandlerForm.WM_USER_OPEN_DALTEVIA, IntPtr.Zero, IntPtr.Zero);
                _autoLaunch = false;
                return true;
            }
            return false;
        }
        private void _openDalteviaMenuItem_Click(object sender, EventArgs e)
        {
            OpenDalteviaUI(sender, e);
        }

        /// <summary>
        /// Finds the first tray item whose Tag is an RzDevice with this PID. Items without a device
        /// tag, such as Open, Close and the separator, are skipped, and null comes back when there
        /// is no tray or no match.
        /// </summary>
        private ToolStripMenuItem FindMenuItem(uint pid)
        {
            if (null != ni)
            {
                foreach (var item in ni.ContextMenuStrip.Items)
                {
                    if (!(item is ToolStripMenuItem))
                    {
                        continue;
                    }

                    RzDevice device = (item as ToolStripMenuItem).Tag as RzDevice;
                    if (null == device)
                    {
                        continue;
                    }
                    if (device.PID == pid)
                    {
                        return item as ToolStripMenuItem;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a device entry's submenu from the configurator's profile list for that PID; a
        /// null list leaves it empty.
        /// </summary>
        private void AddDeviceDropDown(ToolStripMenuItem deviceMenuItem)
        {
            RzDevice device = deviceMenuItem.Tag as RzDevice;
            // Cleared first because this also runs on every opening, which would otherwise add the
            // profiles again.
            deviceMenuItem.DropDownItems.Clear();

            List<ToolStripMenuItem> profiles = Singleton<CommonConfigLoader>.Instance.GetDeviceProfiles(device.PID);
            if (profiles != null)
            {
                foreach (var profile in profiles)
                {
                    deviceMenuItem.DropDownItems.Add(profile);
                }
            }
            
        }
        /// <summary>
        /// Adds a tray entry for a plugged device. It returns null, adding nothing, when the
        /// configurator does not know the PID or an entry for it already exists.
        /// </summary>
        private ToolStripMenuItem AddDeviceMenu(DeviceChangeEventArgs pe)
        {
            PluginDevice dev = Singleton<CommonConfigLoader>.Instance.FindDevice(pe.Device.PID);
            if (null == dev)
            {
                _logger.Debug("{0}::PID={1}, Device Not supported", MethodBase.GetCurrentMethod().Name, pe.Device.PID);
                return null; // bail out if the device is not supported
            }

            if (null != FindMenuItem(dev.PID))
            {
                _logger.Debug("{0}::PID={1}, Menu exists", MethodBase.GetCurrentMethod().Name, pe.Device.PID);
                return null; // bail out if we already have a menu for this device
            }

            ToolStripMenuItem deviceMenuItem = new ToolStripMenuItem();
            deviceMenuItem.Text = dev.MenuName;
            // The Tag is what FindMenuItem, unplugAllDevices and processUnplug later read to
            // identify the device.
            deviceMenuItem.Tag = pe.Device;
            // Profiles are reloaded each time the submenu opens, so it reflects changes made since
            // the device was added.
            deviceMenuItem.DropDownOpening += new System.EventHandler(deviceMenuItem_DropDownOpening);
            AddDeviceDropDown(deviceMenuItem);

            // insert at the top
            ni.ContextMenuStrip.Items.Insert(0, deviceMenuItem);
            return deviceMenuItem;
        }

        /// <summary>
        /// Refreshes the submenu right before it is shown.
        /// </summary>
        void deviceMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            ToolStripMenuItem deviceMenuItem = sender as ToolStripMenuItem;
            AddDeviceDropDown(deviceMenuItem);
        }


        /// <summary>
        /// Timer callback on a pool thread. It always cancels the timer first, then either
        /// postpones by 10 minutes during a full-screen app, or runs the check on the UI thread and
        /// re-arms with the configured interval.
        /// </summary>
        private void updateCheckerExecute(Object source, ElapsedEventArgs e)
        {
            // Cancelled first so this Elapsed is the timer's last, and the checks below decide the
            // next interval.
            updateCheckerCancel();
            if (userIsInGame())
            {
                updateCheckerStart(10);
            }
            else
            {
                _logger.Debug("UpdateChecker:: Timer elapsed at: {0}", e.SignalTime);
                Action doit = () => UpdaterCheckTimerExpired();
                if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    _logger.Debug("UpdateChecker:: DIRECT");
                    doit();
                }
                else
                {
                    _logger.Debug("UpdateChecker:: INVOKE");
                    // Invoke blocks this pool thread until the check finishes on the dispatcher,
                    // so the timer is re-armed only afterwards.
                    System.Windows.Application.Current.Dispatcher.Invoke(doit);
                }
                updateCheckerStart();
            }
        }

        /// <summary>
        /// Stops and disposes the timer under the lock; does nothing when none is running.
        /// </summary>
        private void updateCheckerCancel()
        {
            lock (updateCheckerLock)
            {
                if (updateCheckerTimer != null)
                {
                    updateCheckerTimer.Stop();
                    updateCheckerTimer.Dispose();
                    updateCheckerTimer = null;
                }
            }
        }

        /// <summary>
        /// Re-arms with the UpdateCheckTimer setting, in minutes.
        /// </summary>
        private void updateCheckerStart()
        {
            updateCheckerStart(Ixtelin.Daltevia.UI.Properties.Settings.Default.UpdateCheckTimer);
        }
        /// <summary>
        /// Arms a one-check timer for nextUpdate minutes, replacing any running timer. Zero or
        /// negative leaves no timer; values above the setting are capped to it.
        /// </summary>
        private void updateCheckerStart(int nextUpdate)
        {
            lock (updateCheckerLock)
            {
                // The lock is re-entrant on the same thread, so updateCheckerCancel can take it
                // again from inside this block.
                if (updateCheckerTimer != null)
                {
                    updateCheckerCancel();
                }

                try
                {
                    // A zero or negative interval leaves the checker off until something else
                    // restarts it.
                    if (nextUpdate <= 0)
                    {
                        _logger.Debug("UpdateChecker:: Timer value={0}", nextUpdate);
                        return;
                    }

                    if (nextUpdate> Ixtelin.Daltevia.UI.Properties.Settings.Default.UpdateCheckTimer)
                    {
                        nextUpdate = Ixtelin.Daltevia.UI.Properties.Settings.Default.UpdateCheckTimer;
                    }
                    // Minutes to milliseconds: 10 minutes gives 600000 ms; with the setting at 60,
                    // a request for 90 is first capped to 60 and gives 3600000 ms.
                    double minToMs = nextUpdate * 60 * 1000;
                    updateCheckerTimer = new System.Timers.Timer(minToMs);

                    updateCheckerTimer.Elapsed += updateCheckerExecute;

                    updateCheckerTimer.Start();

                    var expireAt = DateTime.Now.AddMilliseconds(minToMs);
                    _logger.Debug("UpdateChecker:: Started, Expire @ {0:MM-dd HH:mm:ss}, ", expireAt);
                }
                catch (Exception e)
                {
                    _logger.Debug(e, "UpdateChecker:: Failed to start");
                }
            }
        }

        /// <summary>
        /// Passes an unsupported PID on to the configurator, only once it is loaded.
        /// </summary>
        private void pidNotSupported(PIDNotSupportedEventArgs e)
        {
            _logger.Debug("PID Not supported, VID={0}, PID={1}", e.VID, e.PID);
            if ( Singleton<Ixtelin.Daltevia.UI.CommonConfigLoader>.Instance.IsLoaded)
            {
                Singleton<Ixtelin.Daltevia.UI.CommonConfigLoader>.Instance.DeviceNotSupported(e.VID, e.PID);
            }
        }

        // after successful login
        void DalteviaLoginComplete(IxtelinUser currentUser)
        {
            // Only logs the last sync date after login; setup itself runs from ForceLogin or
            // Application_Startup.
            DateTime lastSyncDate = Singleton<MainStorage>.Instance.GetLastSyncDate();
            _logger.Debug("LastSyncDate = {0:yyyy/MM/dd HH:mm:ss}", lastSyncDate);
        }

        /// <summary>
        /// Removes every device tray entry and tells the configurator each device is gone; does
        /// nothing without a tray.
        /// </summary>
        private void unplugAllDevices()
        {
            if (null == ni)
            {
                return;
            }
            // The devices are collected first because removeDevice changes the menu, which must
            // not happen while it is being enumerated.
            List<RzDevice> plugged = new List<RzDevice>();

            // gather the PIDS separate to avoid concurrent change
            foreach (var item in ni.ContextMenuStrip.Items)
            {
                if (!(item is ToolStripMenuItem))
                {
                    continue;
                }
                
                RzDevice device = (item as ToolStripMenuItem).Tag as RzDevice;
                if (null == device)
                {
                    continue;
                }
                plugged.Add(device);
            }
            foreach (RzDevice device in plugged)
            {
                removeDevice("Logout", device.VID, device.PID);
            }
        }
        /// <summary>
        /// Always tells the configurator the device was removed. The tray entry goes only when the
        /// native check finds no device with that VID and PID still connected.
        /// </summary>
        private void removeDevice(string action, UInt32 VID, UInt32 PID)
        {
            _logger.Debug("{0}::remove Cnfg, VID={1}, PID={2}", action, VID, PID);

            Singleton<Ixtelin.Daltevia.UI.CommonConfigLoader>.Instance.DeviceRemoved(VID, PID);
            // only remove the menu if another device (with the same PID) is not plugged in
            // common case is headsets via IxtelinNode and Dongle
            if (!Ixtelin.Daltevia.UI.CommonConfigNativeOps.NativeIsDeviceConnected(VID, PID))
            {
                _logger.Debug("{0}::remove Menu, VID={1}, PID={2}", action, VID, PID);
                removeDeviceMenu(PID);
            }
        }

        /// <summary>
        /// Removes every tray entry with this PID, repeating the search until none is left, so
        /// duplicate entries all go.
        /// </summary>
        private void removeDeviceMenu(uint pid)
        {
            if (null != ni)
            {
                while (true)
                {
                    ToolStripMenuItem item = FindMenuItem(pid);
                    if (null == item)
                    {
                        break;
                    }
                    ni.ContextMenuStrip.Items.Remove(item);
                }
            }
        }

        /// <summary>
        /// Stops update checks and device handling before removing device entries, so no new plug
        /// event arrives while the menu is cleared. Errors from the removal are logged and the
        /// logout continues.
        /// </summary>
        private void DalteviaLogoutBegin(IxtelinUser currentUser)
        {
            _logger.Debug("DalteviaLogout::Begin-first");

            UpdaterWorkList.ResetCurrentAndPrevious();
            updateCheckerCancel();
            StopDeviceManager();

            try
            {
                unplugAllDevices();
            }
            catch (Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
            _logger.Debug("DalteviaLogout::Begin-last");
        }

        /// <summary>
        /// Marks setup as not done and posts a login request to the hidden window instead of
        /// showing the dialog here.
        /// </summary>
        private void DalteviaLogoutComplete()
        {
            _logger.Debug("DalteviaLogout::Complete");
            setup_complete = false;
            Dialogs.HideLoadingDialog();

            // finishSetup runs again only after the next successful login.
            Interop.PostMessage(_msgForm.Handle, DalteviaUIMsgHandlerForm.WM_USER_LOGIN, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Runs once per process. It resets the saved login, posts a shutdown to the hidden window
        /// and starts RestartApp.exe from the application folder with this process ID as its
        /// argument.
        /// </summary>
        private void LogoutFromServer()
        {
            if (!_loggingout)
            {
                _logger.Debug("LogoutFromServer::WM_USER_SHUTDOWN_DALTEVIA");

                // Make all future sign-on as first time login
                IxtelinLogins.ResetLastLogin();

                Interop.PostMessage(_msgForm.Handle, DalteviaUIMsgHandlerForm.WM_USER_SHUTDOWN_DALTEVIA, IntPtr.Zero, IntPtr.Zero);
                // Set right after the post, so a second token or consent failure skips the whole
                // block.
                _loggingout = true;

                _logger.Debug("Calling Restart app at " + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RestartApp.exe"));
                try
                {
                    // A failure to start the helper is logged; the posted shutdown still goes
                    // ahead.
                    System.Diagnostics.Process.Start(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RestartApp.exe"), Process.GetCurrentProcess().Id.ToString());
                }
                catch (Exception ex)
                {
                    _logger.Error("LogoutFromServer: Exception occured during Process.Start Msg={0}",ex.Message);
                }
            }
        }

        /// <summary>
        /// Asks the server for the account's consent state. When consent is missing and
        /// ShowToSDialog returns true, it logs out through LogoutFromServer.
        /// </summary>
        private void DalteviaCheckTOSConsent()
        {
            _logger.Debug("DalteviaCheckTOSConsent: Calling GetTOSConsent to check account.");

            // Get consent result from API
            TosConsentResponse response = Singleton<MainStorage>.Instance.GetTOSConsent();

            // If account don't have permission, show ToS dialog
            if (!response.HasConsent)
            {
                if (Dialogs.ShowToSDialog(response.Scope))
                {
                    // Logout
                    LogoutFromServer();
                    return;
                }
            }
        }

        /// <summary>
        /// Drops the setup flag and shows login; ForceLogin runs finishSetup again only when the
        /// dialog returns true.
        /// </summary>
        public void ForceLogout()
        {
            setup_complete = false;
            ForceLogin(false);
        }

        private bool updaterSwitchedServers()
        {
            bool is_switched = false;
            if (null != Singleton<MainStorage>.Instance.CurrentUser)
            {
                string loginIP = Singleton<MainStorage>.Instance.CurrentUser.ServerIP;
                UpdaterWorkList updaterList = UpdaterWorkList.Current;
                if (null != updaterList)
                {
                    string updaterIP = "0.0.0.0";
                    is_switched = !loginIP.Equals(updaterIP);
                    if (is_switched)
                    {
                        _logger.Debug("UpdateChecker::ServerSwicth login={0}, updater={1}", loginIP, updaterIP);
                    }
                }
            }
            return is_switched;
        }

        /// <summary>
        /// Device manager callback. Events are dropped until the configurator is loaded; after that
        /// each one is queued under the lock and a processing message is posted.
        /// </summary>
        private void OnDeviceChange(object sender, DeviceChangeEventArgs e)
        {
            if (Singleton<CommonConfigLoader>.Instance.IsLoaded)
            {
                lock (__plugEventLock)
                {
                    __plugEventQueue.Enqueue(e);
                }
                checkQueue();
            }
        }

        /// <summary>
        /// Posts one processing message when the queue is not empty. Because this runs after each
        /// enqueue and after each dequeue, there can be more messages than events; extra calls find
        /// the queue empty and do nothing.
        /// </summary>
        private void checkQueue()
        {
            bool hasItems = false;
            lock (__plugEventLock)
            {
                hasItems = 0 < __plugEventQueue.Count;
                if (hasItems)
                {
                    Interop.PostMessage(_msgForm.Handle, DalteviaUIMsgHandlerForm.WM_USER_PROCESS_PLUG, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Handles one queued event per posted message. Example: with A and B queued, the first
        /// call handles A, sees B and posts again; the second handles B; a third posted call finds
        /// the queue empty.
        /// </summary>
        public void ProcessDeviceChanges()
        {
            DeviceChangeEventArgs e = null;
            lock (__plugEventLock)
            {
                if (0 < __plugEventQueue.Count)
                {
                    e = __plugEventQueue.Dequeue();
                }
            }

            if (null != e)
            {
                // The bootloader check only changes the log line.
                bool isBootLoader = e.Device.PID == 0x110D;
                _logger.Debug("DeviceChange::{0}, VID={1}, PID={2}, HNDL={3}, BOOTLDR={4}", e.ChangeType, e.Device.VID, e.Device.PID, e.Device.Handle, isBootLoader?"YES":"no");
                if (e.ChangeType == DeviceChangeType.Plugin)
                {
                    processPlugin(e);
                }
                else
                {
                    processUnplug(e);
                }
                // Storage is notified after every plug or unplug event that is handled.
                Singleton<MainStorage>.Instance.NotifyStatusUpDown();
            }
            checkQueue();
        }

        /// <summary>
        /// Handles a plug-in in a fixed order: end marker, override check, install check, handle
        /// check, virtual plug-out, module and configurator notice, server report, auto-launch, and
        /// finally the tray entry.
        /// </summary>
        private void processPlugin(DeviceChangeEventArgs pe)
        {
            if (pe.Device.PID == IXTELIN_PID_LAST)
            {
                _logger.Debug("ProcessPlugin::END OF DEVICES");
                finishSetupPIDs();
                return;
            }

            // A virtual device whose override partner already has a tray entry is not added.
            if (skipVirtualPlugin(pe))
            {
                return;
            }

            // For a PID the configurator has not installed, nothing else runs: a full-screen app
            // postpones this to the 10-minute check; otherwise a balloon appears and an install
            // cycle starts.
            if (!Singleton<CommonConfigLoader>.Instance.IsDeviceInstalled(pe.Device.PID))
            {
                _logger.Debug("ProcessPlugin::NOT YET installed");
                if (userIsInGame())
                    updateCheckerStart(10);
                else
                {
                    showNewDevice(pe.Device.PID);
                    installConfigurator(pe.Device);
                }
                return;
            }
            
            // Handle-0 plug-ins of installed devices are dropped after the install check, so a
            // handle-0 event can still trigger an install.
            if (0 == pe.Device.Handle)
            {
                _logger.Debug("ProcessPlugin::HNDL=0 - ignored");
                return;
            }

            doVirtualPlugout(pe);

            // Modules hear about the device before the configurator does.
            Singleton<ModuleManager>.Instance.LoadedModules.ForEach(x => x.ModuleBase.DeviceAdded(pe.Device.VID, pe.Device.PID, (int)pe.Device.Handle));

            // The counter is raised around DeviceAdded so that OpenDalteviaUI defers showing the UI
            // while the configurator is busy.
            _deviceBusy++;
            Singleton<CommonConfigLoader>.Instance.DeviceAdded(pe.Device.VID, pe.Device.PID);
            _deviceBusy--;

            switch (pe.Device.PID)
            {
                case 0x0601:
                    // This PID reports only itself, on a pool thread, through plugUnplug's licence
                    // step.
                    System.Threading.Tasks.Task.Factory.StartNew(() => plugUnplug(new List<RzDevice> { pe.Device }, true));
                    break;
                default:
                    // Every other PID reports every active device.
                    ReportActiveDevices(true);
                    break;

            }
            // Runs after DeviceAdded has returned, so a deferred open request fires once the
            // configurator is no longer busy.
            checkAutoLaunch();
            // The tray entry is added last; AddDeviceMenu skips unknown PIDs and PIDs that already
            // have an entry.
            AddDeviceMenu(pe);
        }

        /// <summary>
        /// Returns true when the device is a virtual device and any PID in its override list
        /// already has a tray entry, meaning the real device is present and takes priority.
        /// </summary>
        private bool skipVirtualPlugin(DeviceChangeEventArgs pe)
        {
            var pdev = Singleton<Ixtelin.Daltevia.UI.CommonConfigLoader>.Instance.FindDevice(pe.Device.PID);
            if (pdev != null)
            {
                if (pdev.IsVirtualDevice)
                {
                    if (pdev.OverrideDeviceList != null)
                    {
                        if (pdev.OverrideDeviceList.Count > 0)
                        {
                            foreach (Ixtelin.Daltevia.UISDK.OverrideDevice p in pdev.OverrideDeviceList)
                            {
                                ToolStripMenuItem menuItem = FindMenuItem(p.PID);
                                if (null != menuItem)
                                {
                                    _logger.Debug("ProcessPlugin::Override::TRUE PID={0}-{1} cancels plugin for PID={2}-{3}", p.PID, menuItem.Text, pdev.PID, pdev.MenuName);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Shows a new-device balloon for a PID the configurator knows; unknown PIDs show nothing.
        /// </summary>
        private void showNewDevice(UInt32 pid)
        {
            var pdev = Singleton<Ixtelin.Daltevia.UI.CommonConfigLoader>.Instance.FindDevice(pid);
            if (null != pdev)
            {
                String devName = pdev.MenuName;
                // The NewDevice string takes the device's menu name as {0}.
                String message = String.Format(getMessage("NewDevice"), devName);
                ni.ShowBalloonTip(50, getMessage("DalteviaProductName"), message, ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Runs when the end-of-scan marker arrives. The timer is armed relative to the last server
        /// check, with at least 1 minute. A standard launch uses 2 minutes; updater launches use
        /// the UpdateCheckTimer setting. Example: a check 30 s ago and 2 minutes gives about 1.5,
        /// which is cut to 1.
        /// </summary>
        private void finishSetupPIDs()
        {
            Dialogs.HideLoadingDialog();
            Singleton<MainStorage>.Instance.NotifyStatusUpDown();

            int minutes = Ixtelin.Daltevia.UI.Properties.Settings.Default.UpdateCheckTimer;
            switch (_launchType)
            {
                case LaunchType.LaunchedStandard:
                    minutes = 2;
                    break;
                case LaunchType.LaunchedByUpdaterPass:
                    break;
                case LaunchType.LaunchedByUpdaterFail:
                    break;
            }

            DateTime lastCheck = Singleton<RzUpdate>.Instance.LastServerCheckTime;
            DateTime nextCheck = lastCheck.AddMinutes(minutes);
            // Negative when the check is overdue. Example: last check 10 minutes ago with 2
            // minutes gives about -8.
            double minuteToNextCheck = (nextCheck - DateTime.Now).TotalMinutes;
            _logger.Debug("UpdateChecker::last={0}, next={1}, wait={2:0} minutes", lastCheck, nextCheck, minuteToNextCheck);

            // Anything up to 1 becomes 1, so the overdue example waits one minute; larger values
            // are truncated, so 5.9 becomes 5.
            minutes = minuteToNextCheck <= 1 ? 1 : (int)minuteToNextCheck;
            updateCheckerStart(minutes);
        }

        /// <summary>
        /// Handles an unplug. Handle-0 events are dropped; every other unplug resets pending
        /// updates and re-arms the checker for 2 minutes, even when no tray entry exists for the
        /// PID.
        /// </summary>
        private void processUnplug(DeviceChangeEventArgs pe)
        {
            if (0 == pe.Device.Handle)
            {
                _logger.Debug("ProcessUnplug::HNDL=0 - ignored");
                return;
            }
            try
            {
                // A failure while resetting is logged and the unplug goes on.
                resetUpdater();
                tellCommonConfigAboutPendingUpdates();
                updateCheckerStart(2);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Discard pending updates - revert to previous");
            }

            // With no tray entry the device was never fully added here, so modules, the server and
            // the configurator are not told.
            ToolStripMenuItem item = FindMenuItem(pe.Device.PID);
            if (null == item)
            {
                _logger.Debug("UNPLUG Ignored, VID={0}, PID={1}", pe.Device.VID, pe.Device.PID);
                return;
            }

            _logger.Debug("DeviceRemoved, VID={0}, PID={1}", pe.Device.VID, pe.Device.PID);
            Singleton<ModuleManager>.Instance.LoadedModules.ForEach(x => x.ModuleBase.DeviceRemoved(pe.Device.VID, pe.Device.PID, (int)pe.Device.Handle));
            
            if (!isOfflineMode())
            {
                // Reports the device object stored at plug time, not the one in the unplug event.
                List<RzDevice> deviceList = new List<RzDevice> { item.Tag as RzDevice };
                System.Threading.Tasks.Task.Factory.StartNew(() => plugUnplug(deviceList, false));
            }

            // The "Unplug " label only appears in the log line.
            removeDevice("Unplug ", pe.Device.VID, pe.Device.PID);
            // Brings back virtual devices that the removed device had overridden; see
            // doVirtualPlugins.
            doVirtualPlugins();
        }

        /// <summary>
        /// Shows the settings dialog; its changed flag is not used.
        /// </summary>
        void SettingsMenu_Click(object sender, EventArgs e)
        {
            bool changed = false;
	        DalteviaDialogs.ShowSettingsModal(ref changed);
        }

        /// <summary>
        /// Posts the shutdown to the hidden window, so the shutdown runs from that window's message
        /// queue rather than inside the menu click.
        /// </summary>
        void ExitMenu_Click(object sender, EventArgs e)
        {
            Interop.PostMessage(_msgForm.Handle, DalteviaUIMsgHandlerForm.WM_USER_SHUTDOWN_DALTEVIA, IntPtr.Zero, IntPtr.Zero);
        }

        void UpdatesMenu_Click(object sender, EventArgs e)
        {
            // INSTALL DALTEVIA UI MANUAL UPDATE CHECK
            Interop.PostMessage(_msgForm.Handle, DalteviaUIMsgHandlerForm.WM_USER_UPDATE_CHECK, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Normal application exit runs the same teardown with the User reason.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            _logger.Debug("Application_Exit");
            shutdownDaltevia(TerminateReason.User);
        }

        /// <summary>
        /// Pushes user profiles only when the storage reports that the last async upload succeeded;
        /// any other status skips the push.
        /// </summary>
        public void finishUploading()
        {
            AsyncUploadCompletedStatus status = Singleton<MainStorage>.Instance.IsAsyncUploadCompleted();
            _logger.Debug("Upload Status {0}", status);
            // if Async Upload is in process,
            // shutdown will be blocked forever
            if (AsyncUploadCompletedStatus.Success == status)
            {
                Singleton<MainStorage>.Instance.PushUserProfilesAsync();
            }
        }

        /// <summary>
        /// Tears down in order: uploads, configurator notice, registry monitor, update checks,
        /// device reports, devices, tray, network events, modules, configurator, storage and lastly
        /// the mutexes. Any exception is logged and the remaining steps are skipped, including the
        /// mutex release.
        /// </summary>
        public void shutdownDaltevia(TerminateReason shutdownReason)
        {
            try
            {
                finishUploading();
                Singleton<CommonConfigLoader>.Instance.Terminating();
                unhookRegKey();
                Dialogs.CancelUpdateDialog();

                _logger.Debug("shutdownDaltevia::stop updater");
                updateCheckerCancel();
                if (null != updater)
                {
                    updater.ShutDownUpdateChecker();
                }

                // Runs before StopDeviceManager, because ReportActiveDevices returns early once
                // _deviceMgr is null.
                ReportActiveDevices(false);

                _logger.Debug("shutdownDaltevia::stop device manager");
                StopDeviceManager();
                _logger.Debug("shutdownDaltevia::unplug devices");
                // Runs after the device manager stops, so no plug event adds an entry while the
                // entries are being removed.
                unplugAllDevices();

                _logger.Debug("shutdownDaltevia::unhook SysTray");
                if (null != ni)
                {
                    // Setting ni to null also makes OpenDalteviaUI and the tray helpers return
                    // early from here on.
                    ni.Dispose();
                    ni = null;
                }

                _logger.Debug("shutdownDaltevia::stop network status events");
                Singleton<MainStorage>.Instance.UnRegisterForNetworkStatus(_msgForm.Handle);

                _logger.Debug("shutdownDaltevia::stop all Modules");
                Singleton<ModuleManager>.Instance.ShutdownAll();

                // Configurator termination and DLL unloading run only when it was loaded; the
                // ConfigUnloadDLL setting decides whether the DLL is unloaded.
                if (Singleton<CommonConfigLoader>.Instance.IsLoaded)
                {
                    _logger.Debug("shutdownDaltevia::ConfigTerminate({0})", shutdownReason);
                    
                    Singleton<CommonConfigLoader>.Instance.Terminate(shutdownReason);

                    if (Ixtelin.Daltevia.UI.Properties.Settings.Default.ConfigUnloadDLL)
                    {
                        _logger.Debug("shutdownDaltevia::ConfigUnloadDLL");
                        Singleton<CommonConfigLoader>.Instance.UnloadDLL();
                    }
                    else
                    {
                        _logger.Debug("shutdownDaltevia::Config **** do not UnloadDLL");
                    }
                }

                _logger.Debug("shutdownDaltevia::stop MainStorage");
                Singleton<MainStorage>.Instance.Shutdown();

                _logger.Debug("shutdownDaltevia::release the MUTEX");
                // Released last, so a new launch cannot become primary while this instance is
                // still shutting down.
                _singleInstanceMutex.Dispose();
                if (null != _singleUpdateMangerMutex)
                {
                    _singleUpdateMangerMutex.Dispose();
                    _singleUpdateMangerMutex = null;
                }
                _logger.Debug("shutdownDaltevia::all done");
            }
            catch (Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Balloon click handler for both new-device and update balloons. Only pending updates lead
        /// to action: a yes from the dialog launches the updater with the cached list.
        /// </summary>
        private void NotifyIconBalloon_Click(object sender, EventArgs e)
        {
            if (UpdatesAreReady)
            {
                _logger.Debug("trayBalloon_Click::Updates are ready");
                if (Dialogs.AskUserForUpdate(0))
                {
                    _logger.Debug("trayBalloon_Click::user says YES");
                    launchUpdater(PendingUpdates);
                }
                else
                {
                    _logger.Debug("trayBalloon_Click::user says NO");
                }
            }
            else
            {
                _logger.Debug("trayBalloon_Click::No Updates");
            }
        }
        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            OpenDalteviaUI(sender, e);
        }

        /// <summary>
        /// Opens the configurator only after passing gates in order: tray still up, signed-in user,
        /// a first update run, configurator installed, setup complete, configurator loaded, and not
        /// busy. Each failed gate either starts the missing step or returns.
        /// </summary>
        public void OpenDalteviaUI(object sender, EventArgs e)
        {
            if (null == ni)
            {
                _logger.Debug("OpenDalteviaUI::must be shutdown");
                return;
            }

            if (null == Singleton<MainStorage>.Instance.CurrentUser)
            {
                _logger.Debug("OpenDalteviaUI::need to login");
                // ForceLogin also runs finishSetup when the login succeeds.
                if (!ForceLogin(false))
                    return;
            }

            if (null == Singleton<MainStorage>.Instance.CurrentUser)
            {
                _logger.Debug("OpenDalteviaUI::login screen cancelled");
                return;
            }

            // An online account with no update work list yet starts a forced update cycle instead
            // of opening the UI.
            if ((AccountStatus.OfflineConfigOnly != Singleton<MainStorage>.Instance.CurrentUser.Status) &&
                (null == UpdaterWorkList.Current))
            {
                // earlier attempt may have been cancelled by the user or an error or early shutdown
                _logger.Debug("1st time install - never done an update run");
                updater.StartUpdateCycle(UpdateType.ForceUpdate, myDevices(), 0);
                return;
            }
            
            // A configurator that is not installed also starts a forced update cycle and returns.
            if (!Singleton<CommonConfigLoader>.Instance.IsInstalled)
            {
                // earlier attempt may have been cancelled by the user or an error
                _logger.Debug("Config not yet installed");
                updater.StartUpdateCycle(UpdateType.ForceUpdate, myDevices(), 0);
                return;
            }

            if (false == setup_complete)
            {
                _logger.Debug("OpenDalteviaUI::setup in progress");
                return;
            }
            
            // Retries loading the configurator instead of showing it; a successful load posts the
            // open message only if _autoLaunch is set.
            if (!Singleton<CommonConfigLoader>.Instance.IsLoaded)
            {
                // earlier attempt failed to load
                _logger.Debug("Config not yet installed");
                loadCommonConfig();
                return;
            }

            try
            {
                // While DeviceAdded is running, showing the UI is deferred through _autoLaunch,
                // which checkAutoLaunch consumes after the call.
                if (0 == _deviceBusy)
                {
                    _logger.Debug("Config::ShowUI");
                    Singleton<CommonConfigLoader>.Instance.ShowUI();
                }
                else
                {
                    _logger.Debug("Device busy in Configurator");
                    _autoLaunch = true;
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug(ex, "Show Configurator failed");
            }
        }

        /// <summary>
        /// Reports every active device to the server on a pool thread. It does nothing without a
        /// user, in offline mode, without a tray or menu, or with no live manager or no active
        /// devices.
        /// </summary>
        private void ReportActiveDevices(bool plugin)
        {
            if (null == Singleton<Ixtelin.Storage.MainStorage>.Instance.CurrentUser)
            {
                return;
            }

            if (isOfflineMode())
            {
                return;
            }

            if (null == ni)
            {
                return;
            }

            if (null == ni.ContextMenuStrip)
            {
                return;
            }

            if ((null == _deviceMgr) || (0 == _deviceMgr.ActiveDevices.Count))
            {
                return;
            }

            // A copy is handed to the task, so the background work does not read the manager's
            // live collection.
            List<RzDevice> myDevices = new List<RzDevice>(_deviceMgr.ActiveDevices);
            System.Threading.Tasks.Task.Factory.StartNew(() => plugUnplug(myDevices, plugin));
        }

        // my premise is if there is an Internet connection 
        // when a device is plug/unplugged then try to sync
        private void plugUnplug(List<RzDevice> deviceList, bool plugin)
        {
            // Runs on a pool thread. Each device is rebuilt from its VID, PID and handle and
            // refreshed; PID 0x601 then gets a licence lookup that can change its PID before the
            // list is registered as plugged or unplugged.
            _logger.Debug("{0}::Begin {1}", MethodBase.GetCurrentMethod().Name, plugin ? "PLUGIN" : "UNPLUG");
            try
            {
                if (plugin)
                {
                    var myDevices = new List<RzDevice>();
                    foreach (RzDevice d in deviceList)
                    {
                        RzDevice dev = d;
                        // A new object per device, so the refresh and any PID change affect only
                        // this report, not the device held elsewhere.
                        RzDevice myDev = new RzDevice(dev.VID, dev.PID, dev.Handle);
                        myDev.RefreshData();
                        myDevices.Add(myDev);
                    }

                    foreach (RzDevice d in myDevices)
                    {
                        RzDevice device = d;
                        if (device.PID == 0x601)
                        {
                            // getting LicenseGet.xml info for addin purposes
                            string framework_folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            // The request file goes under the local application data folder.
                            string requestPath = System.IO.Path.Combine(framework_folder, @"Ixtelin\Synapse\Accounts\LicenseGet.xml");
                            XDocument requestDoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement("COP", new XElement("AppList", new XElement("App", new XElement("AppID", "0001")))));
                            requestDoc.Save(requestPath);

                            // Example: ...\LicenseGet.xml becomes ...\LicenseGet.response.xml.
                            string responsePath = requestPath.Replace(".xml", ".response.xml");

                            // LicenseInfoGet reads the request file and writes the response file
                            // that is loaded on the next line.
                            int temp_status = Singleton<MainStorage>.Instance.LicenseInfoGet(requestPath, responsePath);
                            XDocument responseDoc = XDocument.Load(responsePath);
                            // Each Element call assumes the node exists; a missing node throws,
                            // the outer catch logs it, and no device in the list is registered.
                            XElement rscodeElem = responseDoc.Element("COP").Element("AppList").Element("App").Element("ResultCode");
                            int license_resultCode = Int32.Parse(rscodeElem.Value);

                            // if request query was successful
                            if (temp_status == 1003 && license_resultCode == 0)
                            {

                                device.PID = 0x602;   // edit addin PID from Subscription to Installed


                            }

                            // Both files are deleted after a successful parse; an exception before
                            // this point leaves them on disk.
                            if (System.IO.File.Exists(requestPath))
                            {
                                System.IO.File.Delete(requestPath);
                            }
                            if (System.IO.File.Exists(responsePath))
                            {
                                System.IO.File.Delete(responsePath);
                            }

                        }
                    }

                    // Registers the copied list, with any PID changes made above.
                    Singleton<MainStorage>.Instance.RegisterPlugin(myDevices);
                }
                else
                {
                    var myDevices = new List<RzDevice>();
                    foreach (RzDevice d in deviceList)
                    {
                        RzDevice dev = d;
                        RzDevice myDev = new RzDevice(dev.VID, dev.PID, dev.Handle);
                        myDev.RefreshData();
                        myDevices.Add(myDev);
                    }
                    // The unplug branch repeats the licence step, so a PID changed at plug time is
                    // changed the same way here.
                    foreach (RzDevice d in myDevices)
                    {
                        RzDevice device = d;
                        if (device.PID == 0x601)
                        {
                            // getting LicenseGet.xml info for addin purposes
                            string framework_folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            string requestPath = System.IO.Path.Combine(framework_folder, @"Ixtelin\Synapse\Accounts\LicenseGet.xml");
                            XDocument requestDoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement("COP", new XElement("AppList", new XElement("App", new XElement("AppID", "0001")))));
                            requestDoc.Save(requestPath);

                            string responsePath = requestPath.Replace(".xml", ".response.xml");

                            int temp_status = Singleton<MainStorage>.Instance.LicenseInfoGet(requestPath, responsePath);
                            XDocument responseDoc = XDocument.Load(responsePath);
                            XElement rscodeElem = responseDoc.Element("COP").Element("AppList").Element("App").Element("ResultCode");
                            int license_resultCode = Int32.Parse(rscodeElem.Value);

                            // if request query was successful
                            if (temp_status == 1003 && license_resultCode == 0)
                            {

                                device.PID = 0x602;   // edit addin PID from Subscription to Installed


                            }

                            if (System.IO.File.Exists(requestPath))
                            {
                                System.IO.File.Delete(requestPath);
                            }
                            if (System.IO.File.Exists(responsePath))
                            {
                                System.IO.File.Delete(responsePath);
                            }

                        }
                    }
                    // Registers the copied list as unplugged.
                    Singleton<MainStorage>.Instance.RegisterUnPlug(myDevices);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed licence parse, ends the report with only a log
                // line.
                _logger.Debug("{0}::{1} Exception: {2}", MethodBase.GetCurrentMethod().Name, plugin ? "PLUGIN" : "UNPLUG", ex);
            }
            _logger.Debug("{0}::Done  {1}", MethodBase.GetCurrentMethod().Name, plugin ? "PLUGIN" : "UNPLUG");
        }

        // function to install new device based on pid
        // called from chroma app
        // allows chroma app to download the config packages for new device
        // right after firmware update is complete
        public void InstallDevice(UInt32 pid)
        {
            // Nothing happens without a user, in either offline status.
            if (null == Singleton<Ixtelin.Storage.MainStorage>.Instance.CurrentUser)
                return;
            
            if (isOfflineMode())
                return;

            if (AccountStatus.OfflineNoConfig == Singleton<Ixtelin.Storage.MainStorage>.Instance.CurrentUser.Status)
                return;

            // The checker is cancelled and not re-armed in this method.
            updateCheckerCancel();

            RzUpdateList updateList = new RzUpdateList();

            // Since this is done per device, it is safe to discard previous additional pending updates for this user
            UpdaterWorkList.DiscardPendingUpdates();
            // get rid of the entries for the previously valid list of devices
            Singleton<RzUpdate>.Instance.UnregisterAllUpdates();
            // After clearing every registration, only this PID is registered, so the check below
            // finds updates for this device alone.
            Singleton<RzUpdate>.Instance.RegisterForDeviceUpdatesByPid((int)pid);
            UpdateCheckStatus status = Singleton<RzUpdate>.Instance.CheckForUpdates(ref updateList);
            _logger.Debug("InstallDevice CheckForUpdates status {0}", status);

            if ((status == UpdateCheckStatus.Success) && (updateList.Count > 0))
            {
                // the user is doing an installation - just launch the updater without prompting
                launchUpdater(updateList);
            }
        }

        /// <summary>
        /// Called by the configurator. A doFreshCheck of 1 drops the cached list so a new manual
        /// cycle runs; any other value reuses a cached list and prompts directly. Either way the
        /// count is reported and the checker re-armed with the default interval.
        /// </summary>
        public void ConfiguratorWantsUpdates(UInt32 pid, UInt32 doFreshCheck)
        {
            updateCheckerCancel();

            if (doFreshCheck == 1)
            {
                PendingUpdates = null;
            }
            if (UpdatesAreReady)
            {
                // call in from configurator was direct or newer updates are available
                // we are will not do a fresh check since there are pending updates
                promptForUpdates(PendingUpdates, pid);
            }
            else
            {
                // The PID is passed to the manual cycle; results come back through
                // OnUpdateCheckCompleted.
                updater.StartUpdateCycle(UpdateType.Manual, myDevices(), pid);
            }
            tellCommonConfigAboutPendingUpdates();
            updateCheckerStart();
        }
        /// <summary>
        /// Timer work on the UI thread: without a user nothing happens, offline just clears the
        /// cache, and otherwise a timer-type cycle starts.
        /// </summary>
        private void UpdaterCheckTimerExpired()
        {
            if (null == Singleton<Ixtelin.Storage.MainStorage>.Instance.CurrentUser)
                return;

            if (isOfflineMode())
            {
                // Do not check for updates when in OfflineMode
                PendingUpdates = null;
            }
            else
                updater.StartUpdateCycle(UpdateType.Timer, myDevices(), 0);
        }

        /// <summary>
        /// True only for a non-null list with at least one entry.
        /// </summary>
        private bool UpdatesAreReady
        {
            get
            {
                return (PendingUpdates != null && PendingUpdates.Count > 0);
            }
        }

        /// <summary>
        /// Plain wrapper over __pendingUpdates; null and an empty list both read as no updates in
        /// UpdatesAreReady.
        /// </summary>
        private RzUpdateList PendingUpdates
        {
            get
            {
                return __pendingUpdates;
            }
            set
            {
                __pendingUpdates = value;
            }
        }

        /// <summary>
        /// Deletes files in the ProductUpdates Downloads folder whose last access is more than two
        /// days old. Example: 50 hours is about 2.08 days, so the file is deleted; 47 hours is
        /// kept. A failed delete skips that file.
        /// </summary>
        private void cleanupInstalls()
        {
            bool verbose = false;
            string folder = Singleton<MainStorage>.Instance.ProjectSubFolder("ProductUpdates");
            if (Directory.Exists(folder))
            {
                folder = Path.Combine(folder, "Downloads");
                if (Directory.Exists(folder))
                {
                    foreach (string path in Directory.EnumerateFiles(folder))
                    {
                        try
                        {
                            DateTime accessed = File.GetLastAccessTime(path);
                            if (DateTime.Now.Subtract(accessed).TotalDays > 2)
                            {
                                _logger.Debug("CleanupInstall:: delete={0}", path);
                                File.Delete(path);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (verbose)
                            {
                                _logger.Debug(ex, "CleanupInstall:: failed on delete={0}", path);
                                verbose = false;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Handles the result of an update cycle according to its type: Manual prompts or reports
        /// zero, ForceUpdate launches without asking, InstallConfigurator prompts, and Timer
        /// reports the count and shows a balloon.
        /// </summary>
        private void OnUpdateCheckCompleted()
        {
            Dialogs.HideLoadingDialog();

            _logger.Debug("{0}: pending updates count: {1}", MethodBase.GetCurrentMethod().Name, updater.PendingUpdates != null ? updater.PendingUpdates.Count : 0);

            _logger.Debug("{0}: wait my turn", MethodBase.GetCurrentMethod().Name);
            _logger.Debug("{0}: got my turn", MethodBase.GetCurrentMethod().Name);

            // The updater's list replaces the cache, even when it is null or empty.
            PendingUpdates = updater.PendingUpdates;

            switch (updater.CurrentUpdateType)
            {
                case UpdateType.Manual:
                    _logger.Debug("{0}: Handling {1} case", MethodBase.GetCurrentMethod().Name, updater.CurrentUpdateType);
                    if (UpdatesAreReady)
                    {
                        promptForUpdates(PendingUpdates);
                    }
                    else
                    {
                        // With no updates, a manual check reports zero to a loaded configurator so
                        // it can end its wait.
                        if (Singleton<CommonConfigLoader>.Instance.IsLoaded)
                        {
                            Singleton<CommonConfigLoader>.Instance.ReportUpdatesCheckComplete(0);
                        }
                    }
                    break;

                case UpdateType.ForceUpdate:
                    _logger.Debug("{0}: Handling {1} case", MethodBase.GetCurrentMethod().Name, updater.CurrentUpdateType);
                    if (UpdatesAreReady)
                    {
                        // A forced cycle installs without asking the user.
                        launchUpdater(PendingUpdates);
                    }
                    break;

                case UpdateType.InstallConfigurator:
                    _logger.Debug("{0}: Handling {1} case", MethodBase.GetCurrentMethod().Name, updater.CurrentUpdateType);
                    if (UpdatesAreReady)
                    {
                        promptForUpdates(PendingUpdates);
                    }
                    break;

                case UpdateType.Timer:
                    _logger.Debug("{0}: Handling {1} case", MethodBase.GetCurrentMethod().Name, updater.CurrentUpdateType);
                    tellCommonConfigAboutPendingUpdates();
                    // A timer check shows a balloon only when updates exist; clicking it leads to
                    // NotifyIconBalloon_Click.
                    showPendingUpdates();
                    break;

                default:
                    _logger.Debug("{0}: Handling default case", MethodBase.GetCurrentMethod().Name);
                    break;
            }
        }

        /// <summary>
        /// Completes setup after login. An online user with no update work list runs a forced
        /// update first, on standard launches only. Otherwise it may run an unplugged-device update
        /// and return; if not, it syncs data, loads the configurator, arms the checker, hooks the
        /// registry and marks setup complete.
        /// </summary>
        private void finishSetup()
        {
            // Offline-config-only accounts get no sync or updates, so the updater is switched off
            // before anything else.
            if (AccountStatus.OfflineConfigOnly == Singleton<MainStorage>.Instance.CurrentUser.Status)
            {
                // Data Sync and Update are not available to offline users - no need to wait for other tasks
                updater.Status = UpdateDetailsStatus.Off;
            }

            UpdaterWorkList.DiscardPendingUpdates();
            // On a launch by the updater this branch does nothing, and setup_complete stays false.
            if ((AccountStatus.OfflineConfigOnly != Singleton<MainStorage>.Instance.CurrentUser.Status) &&
                (null == UpdaterWorkList.Current))
            {
                // First time the user has logged into the system
                if (_launchType == LaunchType.LaunchedStandard)
                    updater.StartUpdateCycle(UpdateType.ForceUpdate, myDevices(), 0);
            }
            else
            {
                Dialogs.HideLoadingDialog();
                
                // When unplugged-device updates are launched, setup stops here and setup_complete
                // stays false.
                if (updateUnpluggedDevices())
                    return;

                // Sync data (macros) first before load common config
                if ((null != Singleton<MainStorage>.Instance.CurrentUser) && (!Singleton<MainStorage>.Instance.CurrentUser.OfflineMode))
                {
                    // The caller of this modal needs to be in a method without a closure
                    Dialogs.ShowLoadingDialog(LoadingState.SyncData, 0);
                    DataSyncer syncer = new DataSyncer();
                    syncer.AutoDataSync = true;
                    syncer.DataSyncConflict += resolveDataSyncConflict;

                    List<DataSyncItemResult> results;
                    // Syncs these four categories; conflicts go to resolveDataSyncConflict, and
                    // the results are not checked.
                    syncer.CloudSync(new string[] { "Macros", "Devices", "Analytics", "Actions" }, out results);
                    Dialogs.HideLoadingDialog();
                }
                resetUpdater();
                loadCommonConfig();
                // The first timer check after setup is two minutes out; finishSetupPIDs later
                // replaces it once the end marker is handled.
                updateCheckerStart(2);

                hookRegKey();
                // Set last, so OpenDalteviaUI shows the UI only after the configurator has been
                // loaded.
                setup_complete = true;
            }
        }

        /// <summary>
        /// Checks updates once for installed devices that are not plugged in, keyed on the
        /// UpdateUnpluggedDevices registry value. Returns true only when it launched the updater; a
        /// closed network, missing key, set flag or any exception gives false.
        /// </summary>
        private bool updateUnpluggedDevices()
        {
            try
            {
                if (!Singleton<MainStorage>.Instance.NetworkIsUp)
                    return false;
                
                const string subKey = "SOFTWARE\\Ixtelin\\Synapse";

                // Opened writable under the 32-bit HKLM view; if that throws, the catch logs it
                // and the method returns false.
                using (RegistryKey key =
                    Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                        RegistryView.Registry32)
                        .OpenSubKey(subKey, true))
                {
                    if (key == null)
                        return false;

                    Object o = key.GetValue("UpdateUnpluggedDevices");
                    if (null == o)
                    {
                        // A missing value is created as 0, so the read below always finds a DWORD.
                        key.SetValue("UpdateUnpluggedDevices", 0, RegistryValueKind.DWord);
                    }
                    int value = (int)key.GetValue("UpdateUnpluggedDevices");
                    // Any value above 0 means this has already run, so nothing is checked.
                    if (value > 0)
                        return false;

                    // previous entries were based on what was plugged in
                    // so dump them all now to pick up unplugged devices
                    UpdaterWorkList.DiscardPendingUpdates();
                    // Registrations made for plugged devices are dropped, so the check covers only
                    // what is registered below.
                    Singleton<RzUpdate>.Instance.UnregisterAllUpdates();

                    // register unplugged devices for updates
                    IxtelinHIDList presentList = new IxtelinHIDList();

                    foreach (var p in Singleton<CommonConfigLoader>.Instance.PluginInfo.PluginDevices.Where(p => p.IsInstalled))
                    {
                        // PIDs are compared as 16-bit values, since the present list holds ushort
                        // PIDs.
                        if (presentList.DistinctPIDs.Contains((ushort)p.PID))
                        {
                            // device is plugged in - updates will be covered in later logic
                            _logger.Debug("{0}::ignore plugged in PID [{1}/{2}]", MethodBase.GetCurrentMethod().Name, p.PID, p.Name);
                            continue;
                        }
                        p.RegisterExternalManifests();
                        Singleton<RzUpdate>.Instance.RegisterForDeviceUpdatesByPid((int)p.PID);
                    }

                    foreach (var p in Singleton<CommonConfigLoader>.Instance.PluginInfo.VirtualDevices.Where(p => p.IsInstalled))
                    {
                        // Virtual devices are plug-in devices too: one not plugged in is registered above.
                        if (!presentList.DistinctPIDs.Contains((ushort)p.PID))
                            continue;
                        p.RegisterExternalManifests();
                        Singleton<RzUpdate>.Instance.RegisterForDeviceUpdatesByPid((int)p.PID);
                    }

                    RzUpdateList updatesList = new RzUpdateList();
                    // The check runs with only the registrations made in this method.
                    UpdateCheckStatus status = Singleton<RzUpdate>.Instance.CheckForUpdates(ref updatesList);
                    _logger.Debug("updateUnpluggedDevices CheckForUpdates status {0}", status);

                    // If the network dropped during the check, the flag stays unset so the next
                    // setup tries again.
                    if (!Singleton<MainStorage>.Instance.NetworkIsUp)
                        return false;

                    // The flag is set as soon as the network is still up, whether or not the check
                    // succeeded or found updates.
                    key.SetValue("UpdateUnpluggedDevices", 1, RegistryValueKind.DWord);
                    key.Close();

                    if ((status == UpdateCheckStatus.Success) && (updatesList.Count > 0))
                    {
                        _logger.Debug("{0}::{1} Updates for Installed devices", MethodBase.GetCurrentMethod().Name, updatesList.Count);
                        launchUpdater(updatesList);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "{0}::failed", MethodBase.GetCurrentMethod().Name);
            }
            return false;
        }

        /// <summary>
        /// Identical server and local times need no sync; otherwise the user picks the action in a
        /// dialog.
        /// </summary>
        DataSyncAction resolveDataSyncConflict(DataSyncer syncRequest)
        {
            if (syncRequest.LastServerTime == syncRequest.LastLocalTime)
            {
                // need to do nothing - both are up to date
                return DataSyncAction.NoSyncNeeded;
            }

            // one of the copies is newer - let the user decide the action
            DataSyncAction action = Dialogs.ConfirmSync(syncRequest);
            return action;
        }

        /// <summary>
        /// Skipped while the updater is busy, so a running cycle keeps its registrations.
        /// </summary>
        public void UnregisterAllUpdates()
        {
            if (!updater.UpdaterBusy)
            {
                Singleton<RzUpdate>.Instance.UnregisterAllUpdates();
            }
        }

        /// <summary>
        /// Skipped while the updater is busy, like UnregisterAllUpdates.
        /// </summary>
        public void PurgeInstallsNotFinished()
        {
            if (!updater.UpdaterBusy)
            {
                Singleton<RzUpdate>.Instance.PurgeInstallsNotFinished();
            }
        }

        /// <summary>
        /// Clears unfinished installs, registrations and the cached list; the first two steps are
        /// skipped while the updater is busy, the last is not.
        /// </summary>
        private void resetUpdater()
        {
            PurgeInstallsNotFinished();
            UnregisterAllUpdates();
            PendingUpdates = null;
        }

        /// <summary>
        /// Device handling and modules start only after the configurator itself starts. A failed
        /// start leaves IsLoaded false, and OpenDalteviaUI retries it.
        /// </summary>
        private void loadCommonConfig()
        {
            // When StartConfig fails nothing below runs, and device events are still dropped
            // because IsLoaded stays false.
            if (Singleton<CommonConfigLoader>.Instance.StartConfig())
            {
                StartDeviceManager();
                Singleton<ModuleManager>.Instance.InitInstalledModuleList();
                Singleton<ModuleManager>.Instance.LoadAllModules();

                // A pending open request fires only after devices and modules have started.
                checkAutoLaunch();
                tellCommonConfigAboutPendingUpdates();
            }
        }

        /// <summary>
        /// Cancels the timer and starts an install cycle over all current devices; the result is
        /// prompted in OnUpdateCheckCompleted.
        /// </summary>
        private void installConfigurator(RzDevice device)
        {
            _logger.Debug("UpdateChecker::Install Configurator for PID={0}", device.PID);
            updateCheckerCancel();
            updater.StartUpdateCycle(UpdateType.InstallConfigurator, myDevices(), 0);
        }

        /// <summary>
        /// Called by the update component. It shuts everything down with the Updater reason and, if
        /// PurgeLogs is set, deletes the current user's Synapse log files, ignoring any file or
        /// folder errors.
        /// </summary>
        private void ShutdownCallback()
        {
            _logger.Debug("ShutdownCallback");
            shutdownDaltevia(TerminateReason.Updater);
            if (Ixtelin.Daltevia.UI.Properties.Settings.Default.PurgeLogs)
            {
                // just purge CurrentUser logs and leave the LocalMachine logs in tact
                try
                {
                    string logsFolder = System.IO.Path.Combine(Singleton<MainStorage>.Instance.ProjectFolder(), "Logs");
                    DirectoryInfo curDir = new DirectoryInfo(logsFolder);


                    // The two patterns cover the current log files and their numbered or rolled
                    // copies.
                    foreach (System.IO.FileInfo file in curDir.GetFiles("Synapse*.log"))
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                        }
                    }
                    foreach (System.IO.FileInfo file in curDir.GetFiles("Synapse*.log.*"))
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                        }
                    }

                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// An empty list does nothing; otherwise the updates are handed to PerformUpdates and only
        /// the status is logged.
        /// </summary>
        private void launchUpdater(RzUpdateList pendingUpdates)
        {
            if (pendingUpdates.Count > 0)
            {
                UpdateResultStatus status = Singleton<RzUpdate>.Instance.PerformUpdates(pendingUpdates);
                _logger.Debug("PerformUpdates status {0}", status);
            }
        }
        /// <summary>
        /// Full-screen detection also re-arms the checker for 10 minutes as a side effect, so
        /// callers get a postponed check along with the true result.
        /// </summary>
        private bool userIsInGame()
        {
            bool isInGame = false;
            if (FullScreenDetect.IsFrontAppInFullScreenMode())
            {
                _logger.Debug("UpdateChecker::FullScreenMode - NO updates now");
                isInGame = true;
            }
            if (isInGame)
            {
                updateCheckerStart(10);
            }
            return isInGame;
        }

        /// <summary>
        /// Asks before installing, and only when no full-screen app is running and an online user
        /// is signed in. A yes cleans old downloads and launches the updater without re-arming the
        /// timer; every other path reports the count and re-arms it.
        /// </summary>
        private void promptForUpdates(RzUpdateList pendingUpdates,UInt32 pid = 0)
        {
            updateCheckerCancel();
            _logger.Debug("UpdateChecker::Ask user if we can update now");
            if (!userIsInGame() &&
              (null != Singleton<MainStorage>.Instance.CurrentUser) &&
              (!Singleton<MainStorage>.Instance.CurrentUser.OfflineMode))
            {
                // An empty list is only logged; the count is still reported below.
                if (pendingUpdates.Count > 0)
                {
                    if (Dialogs.AskUserForUpdate((int)pid, false))
                    {
                        _logger.Debug("UpdateChecker::user says YES");
                        try
                        {
                            cleanupInstalls();
                        }
                        catch
                        {
                        }
                        // Returns here, so the timer stays cancelled while the updater runs.
                        launchUpdater(pendingUpdates);
                        return;
                    }
                    else
                    {
                        _logger.Debug("UpdateChecker::user says NO");
                        // if the user says No, don't automatically launch the Updater UI regardless of Configurator state
                        _autoLaunch = false;
                    }
                }
                else
                {
                    _logger.Debug("UpdateChecker::updateList is empty");
                }
            }
            tellCommonConfigAboutPendingUpdates();
            updateCheckerStart();
        }

        /// <summary>
        /// Reports the cached count, or zero when none, to a loaded configurator; a busy updater
        /// only adds a log line.
        /// </summary>
        private void tellCommonConfigAboutPendingUpdates()
        {
            if (Singleton<CommonConfigLoader>.Instance.IsLoaded)
            {
                if (updater.UpdaterBusy)
                {
                    _logger.Debug("{0}: UpdateChecker -- an update check is in progress", MethodBase.GetCurrentMethod().Name);
                }
                int count = UpdatesAreReady ? PendingUpdates.Count : 0;
                Singleton<CommonConfigLoader>.Instance.ReportUpdateCount(count);
            }
        }

        /// <summary>
        /// Shows the pending-updates balloon only when the count is above zero and the tray exists.
        /// </summary>
        private void showPendingUpdates()
        {
            if (null != ni)
            {
                int count = UpdatesAreReady ? PendingUpdates.Count : 0;
                if (0 < count)
                {
                    string msg = getMessage("UpdatesPending");
                    ni.ShowBalloonTip(50, getMessage("DalteviaProductName"), msg, ToolTipIcon.Info);
                }
            }
        }

        /// <summary>
        /// Returns the localized string, or a visible marker when the key is missing. Example:
        /// getMessage("Foo") returns "???[Foo]???" and logs the missing name.
        /// </summary>
        private string getMessage(string name)
        {
            if (messageTable.ContainsKey(name))
            {
                return messageTable[name];
            }
            else
            {
                _logger.Debug("{0}::missing[{1}]", MethodBase.GetCurrentMethod().Name, name);
                 return String.Format("???[{0}]???", name);
           }
        }
        /// <summary>
        /// Rebuilds the table from the generated resources. Callers set CurrentUICulture first, so
        /// the strings follow the chosen language; the table holds only these eight keys.
        /// </summary>
        private void refreshMessages()
        {
            messageTable = new Dictionary<string, string>();
            messageTable["CheckForUpdates"] = Ixtelin.Daltevia.UI.Resources.Cultures.Resources.CheckForUpdates;
            messageTable["CloseIxtelinSynapse"] = Ixtelin.Daltevia.UI.Resources.Cultures.Resources.CloseIxtelinSynapse;
            messageTable["DalteviaProductName"] = Ixtelin.Daltevia.UI.Resources.Cultures.Resources.DalteviaProductName;
            messageTable["LoggedIn"] = Ixtelin.Daltevia.UI.Resources.Cultures.Resources.LoggedIn;
            messageTable["LoggedOut"] = Ixtelin.Daltevia.UI.Resources.Cultures.Resources.LoggedOut;
            messageTable["NewDevice"] = Ixtelin.Daltevia.UI.Resources.Cultures.Resources.NewDevice;
            messageTable["OpenIxtelinSynapse"] = Ixtelin.Daltevia.UI.Resources.Cultures.Resources.OpenIxtelinSynapse;
            messageTable["UpdatesPending"] = Ixtelin.Daltevia.UI.Resources.Cultures.Resources.UpdatesPending;
        }

        /// <summary>
        /// True for either offline account status. It reads CurrentUser without a null check, so
        /// callers test for a user first.
        /// </summary>
        private bool isOfflineMode()
        {
            if (AccountStatus.OfflineNoConfig == Singleton<Ixtelin.Storage.MainStorage>.Instance.CurrentUser.Status ||
                AccountStatus.OfflineConfigOnly == Singleton<Ixtelin.Storage.MainStorage>.Instance.CurrentUser.Status)
                return true;
            else return false;
        }
    }
}
