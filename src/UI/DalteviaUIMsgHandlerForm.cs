/*
 * Turns custom window messages sent to a hidden, zero-size form into calls on the App it was built
 * with. The message numbers run from 1040 to 1047, which is WM_USER (1024) plus 16 to 23. The
 * public aliases give other names for four of them. For the updater and device messages, WParam
 * and LParam carry ids; for network status, WParam carries a status code. WndProc runs only while
 * the thread that created the form is pumping messages.
 */
using System.Windows.Forms;
using Ixtelin.Daltevia.Common;
using Ixtelin.Storage;

namespace Ixtelin.Daltevia.UI
{
    public class DalteviaUIMsgHandlerForm : Form
    {
        /// <summary>
        /// A sender must post exactly these numbers for the matching case below to run.
        /// </summary>
        private const int WM_USER_SHOWEMILYUI = 1040;
        private const int WM_USER_LOGOUT = 1041;
        public const int WM_USER_SHUTDOWN_DALTEVIA = 1042;
        private const int WM_USER_NETWORK_STATUS = 1043;
        private const int WM_USER_LAUNCH_UPDATER = 1044;
        private const int WM_USER_DEVICE_CHANGE = 1045;
        public const int WM_USER_UPDATE_LANGUAGE = 1046;
        private const int WM_USER_INSTALL_DEVICE = 1047;

        // The names App posts, aliases of the messages whose handlers do that work.
        public const int WM_USER_OPEN_DALTEVIA = WM_USER_SHOWEMILYUI;
        /// <summary>
        /// Posting WM_USER_LOGIN (1041) runs the logout case, which calls ForceLogout.
        /// </summary>
        public const int WM_USER_LOGIN = WM_USER_LOGOUT;
        public const int WM_USER_UPDATE_CHECK = WM_USER_LAUNCH_UPDATER;
        public const int WM_USER_PROCESS_PLUG = WM_USER_DEVICE_CHANGE;
        /// <summary>
        /// Value 1 is outside 1040–1047 and no case below uses it, so it is never handled as a
        /// message here.
        /// </summary>
        public const int WM_USER_UPD_CHECK_MANUAL = 1;

        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private App _thisApp = null;

        public DalteviaUIMsgHandlerForm(App app)
        {
            _thisApp = app;

            // Zero size, no border, no taskbar entry and no icon keep the window out of sight.
            Left = Top = Width = Height = 0;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            ShowIcon = false;
            // Show creates the window handle, so messages can arrive; setting Visible to false
            // then hides the window again.
            Show();
            Visible = false;
        }

        protected override void WndProc(ref Message m)
        {
            // Default processing runs first for every message; the cases below only add work after
            // it.
            base.WndProc(ref m);

            // Switch for the particular message
            switch (m.Msg)
            {
                case WM_USER_SHOWEMILYUI:
                    _logger.Debug("MsgHndlr::WM_USER_SHOWEMILYUI");
                    _thisApp.OpenDalteviaUI(_thisApp.ni, System.EventArgs.Empty);
                    break;
                case WM_USER_LOGOUT:
                    _logger.Debug("MsgHndlr::WM_USER_LOGOUT");
                    _thisApp.ForceLogout();
                    break;
                case WM_USER_SHUTDOWN_DALTEVIA:
                    _logger.Debug("MsgHndlr::WM_USER_SHUTDOWN_DALTEVIA");
                    _thisApp.Shutdown();
                    break;

                case WM_USER_DEVICE_CHANGE:
                    _logger.Debug("MsgHndlr::WM_USER_DEVICE_CHANGE");
                    _thisApp.ProcessDeviceChanges();
                    break;
                case WM_USER_LAUNCH_UPDATER:
                    // Casting through int maps the signed value bit for bit onto uint, so -1
                    // becomes 4294967295; only pid1 is logged.
                    var pid1 = (uint)(int)m.WParam;
                    var pid2 = (uint)(int)m.LParam;
                    _logger.Debug("MsgHndlr::WM_USER_LAUNCH_UPDATER, PID={0}", pid1);
                    _thisApp.ConfiguratorWantsUpdates(pid1, pid2);
                    break;
                case WM_USER_NETWORK_STATUS:
                    // The status is only logged; no App method is called.
                    var status = (NetworkStatus)(int)m.WParam;
                    _logger.Debug("MsgHndlr::WM_USER_NETWORK_STATUS={0}", status);
                    break;
                case WM_USER_UPDATE_LANGUAGE:
                    _logger.Debug("MsgHndlr::WM_USER_UPDATE_LANGUAGE");
                    _thisApp.UpdateLanguage();
                    break;
                case WM_USER_INSTALL_DEVICE:
                    // Only WParam is read for this message; LParam is ignored.
                    var pid = (uint)(int)m.WParam;
                    _logger.Debug("MsgHndlr::WM_USER_INSTALL_DEVICE, PID={0}", pid);
                    _thisApp.InstallDevice(pid);
                    break;
            }
        }
    }
}
