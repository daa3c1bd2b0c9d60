/*
 * Runs the main App and reacts to Windows session switches. Run subscribes to SessionSwitch and
 * may set the stored language LCID to the default locale. It then blocks in App.Run. On a logoff
 * the App is shut down with keepRunning false, so Run sets the exit code and returns. On a console
 * disconnect keepRunning becomes true before shutdown, so Run waits in a hidden form's message
 * loop. On a console connect, restart starts a new copy of the executable with the same arguments
 * and exits this process. keepRunning and synapseApplication are shared between the handler and
 * Run.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Ixtelin.Daltevia.Common;

namespace Ixtelin.Daltevia.UI
{
    public class SynapseApp
    {
        private ILogger _logger;

        public string appSignature;
        public string launchFolder;
        public string launchFilename;
        public string[] launchArguments;

        /// <summary>
        /// Written by the session handler and read by Run after App.Run returns, to choose between
        /// exiting and waiting.
        /// </summary>
        public bool keepRunning = false;
        public App synapseApplication = null;

        public SynapseApp(string[] args)
        {
            _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
            launchFolder = AppDomain.CurrentDomain.BaseDirectory;
            launchFilename = AppDomain.CurrentDomain.FriendlyName;
            launchArguments = args;
            appSignature = "SynapseMain";
        }

        public void Run()
        {
            // Reset at the start of each Run, so a value from an earlier disconnect does not cause
            // a wait.
            keepRunning = false;

            SessionSwitchEventHandler switchEventHandler = new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            SystemEvents.SessionSwitch += switchEventHandler;

            _logger.Debug("{0}::Launch Full App", appSignature);

            try
            {
                RegKeyLanguage regKeyLanguage = new RegKeyLanguage("Synapse");

                if (regKeyLanguage.Status == RegKeyLanguageStatus.OK)
                {
                    // When the user language is not enabled (0), the stored LCID follows
                    // LocaleInfo's default. For example, a default of 1031 and a stored 1033 calls
                    // UpdateLCID; equal values leave the key alone.
                    if (regKeyLanguage.regItemUserLanguageEnabled == 0)
                    {
                        LocaleInfo locale = LocaleInfo.DefaultValues();
                        if (locale.LcId != regKeyLanguage.LCID)
                        {
                            _logger.Debug("{0}::Auto-Track locale, {1} != {3} switch to {1}-{2}", appSignature, locale.LcId, locale.Language, regKeyLanguage.LCID);
                            regKeyLanguage.UpdateLCID(locale);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry language errors are only logged; startup goes on.
                _logger.Error(ex, "Synapse::Run::failed");
            }

            synapseApplication = new App(true, _logger);
            synapseApplication.InitializeComponent();
            // Blocks until the App stops; retCode becomes the process exit code only when
            // keepRunning is false.
            int retCode = synapseApplication.Run();

            _logger.Debug("{0}::Exited, keepRunning={1}", appSignature, keepRunning);
            // Removed here and added again below only when waiting, so the handler is never
            // subscribed twice.
            SystemEvents.SessionSwitch -= switchEventHandler;

            if (keepRunning == false)
            {
                _logger.Debug("{0}::Terminating", appSignature);
                Environment.ExitCode = retCode;
            }
            else
            {
                _logger.Debug("{0}::Wait for Connect", appSignature);
                SystemEvents.SessionSwitch += switchEventHandler;

                var hidden = new HiddenForm(this);
                // Blocks in the hidden form's message loop; on ConsoleConnect, restart ends the
                // process with Environment.Exit.
                Application.Run(hidden);

                SystemEvents.SessionSwitch -= switchEventHandler;
                _logger.Debug("{0}::Connect received", appSignature);
            }
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            _logger.Debug("{0}::SessionSwitch::{1}", appSignature, e.Reason);

            // Any other reason, such as a lock or an unlock, is logged and ignored.
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLogoff:
                    keepRunning = false;
                    synapseApplication.Shutdown();
                    break;
                case SessionSwitchReason.ConsoleDisconnect:
                    // Set before Shutdown, so that when App.Run returns, Run waits instead of
                    // exiting.
                    keepRunning = true;
                    synapseApplication.Shutdown();
                    break;
                case SessionSwitchReason.ConsoleConnect:
                    // Restarts whenever the console connects, whatever keepRunning holds.
                    restart();
                    break;
            }
        }

        private void restart()
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            string fileName = Path.Combine(launchFolder, launchFilename);
            // The arguments are joined with spaces; one that contains a space is quoted, so the
            // new process receives it whole.
            string args = string.Join(" ", Array.ConvertAll(launchArguments, a => a.Contains(" ") ? "\"" + a + "\"" : a));

            _logger.Debug("{0}::launch [{1}] | [{2}]", appSignature, fileName, args);

            psi.FileName = fileName;
            psi.Arguments = args;
            psi.CreateNoWindow = true;
            psi.ErrorDialog = false;
            // Without the shell, the executable is started directly and CreateNoWindow takes
            // effect.
            psi.UseShellExecute = false;
            Process.Start(psi);

            // Exits right after Process.Start returns, without waiting for the new process.
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// An invisible form whose message loop keeps Run blocked while it waits for a console connect;
    /// its WndProc does only default processing.
    /// </summary>
    public class HiddenForm : Form
    {
        private SynapseApp synapseApp;

        public HiddenForm(SynapseApp app)
        {
            synapseApp = app;
            InitializeComponent();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
        }

        private void InitializeComponent()
        {
            SuspendLayout();

            Height = Width = Top = Left = 0;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            ShowIcon = false;
            Visible = false;

            Name = "HiddenForm";
            Text = "HiddenForm";

            WindowState = FormWindowState.Minimized;
            Show();

            ResumeLayout(false);
        }
    }
}
