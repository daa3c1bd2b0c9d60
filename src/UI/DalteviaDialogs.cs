/*
 * Static entry points for the login, account-creation and settings dialogs. The first two are
 * native functions in RzDalteviaSettings.dll, called with Unicode strings and callback delegates.
 * The other two wrap the managed Settings.Dialogs methods and first act on a shared singleton: the
 * settings dialog restarts the wizard's inbound pipe monitor, and a user change logs out of
 * MainStorage.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;

using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.Configurator;
using Ixtelin.Daltevia.Settings;
using Ixtelin.Daltevia.UI.Properties;
using Ixtelin.Storage;


namespace Ixtelin.Daltevia.UI
{
    public class DalteviaDialogs
    {
        public const int STRING_LENGTH_IN_CHARACTERS = 1024;

        //PInvoke with the .dll;
        [DllImport("RzDalteviaSettings.dll", CharSet = CharSet.Unicode)]
        public static extern bool ShowLoginModal([MarshalAs(UnmanagedType.LPWStr)]string username,
                                                      [MarshalAs(UnmanagedType.LPWStr)]string password,
                                                      bool saveUsername,
                                                      bool savePassword,
                                                      DalteviaDialogDelegate onRegisterClicked,
                                                      DalteviaLoginDelegate onOkClicked
                                                      );

        /// <summary>
        /// Each StringBuilder is marshalled as a writable Unicode buffer, so the native dialog can
        /// write values back into it, up to the builder's capacity.
        /// </summary>
        [DllImport("RzDalteviaSettings.dll", CharSet = CharSet.Unicode)]
        public static extern bool ShowCreateAccountModal(StringBuilder email,
                                                         StringBuilder password,
                                                         StringBuilder nickname,
                                                        DalteviaRegisterDelegate onOkClicked);

        /// <summary>
        /// The flag is passed by ref, so the value the settings dialog writes reaches the caller.
        /// </summary>
        public static bool ShowSettingsModal(ref bool manualUpdateInstall)
        {
            Common.Singleton<WizardInterop>.Instance.RestartInboundPipeMonitor();
            return Ixtelin.Daltevia.Settings.Dialogs.ShowSettingsModal(ref manualUpdateInstall);
        }

        public static bool IxtelinLogin(bool changeUser = false)
        {
            // Logging out first means the login dialog starts with no signed-in user; with the
            // default false, the current session is kept.
            if (changeUser)
            { 
                Common.Singleton<MainStorage>.Instance.Logout();
            }
            return Ixtelin.Daltevia.Settings.Dialogs.IxtelinLogin(changeUser);
        }
    }
}
