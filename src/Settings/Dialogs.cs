using System;
using System.Reflection;
using System.Windows.Forms;

using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.UI;
using Ixtelin.Storage;

namespace Ixtelin.Daltevia.Settings
{
    public enum LoadingState
    {
        Warming,
        SyncData
    }

    /// <summary>
    /// The program's dialogs, plain Windows Forms built in code. The modal ones are owned by the
    /// window given to RegisterDalteviaMsgHandle.
    /// </summary>
    public static class Dialogs
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static IWin32Window _owner;
        private static DialogForm _loading;
        private static DialogForm _updateQuestion;

        private class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        public static void RegisterDalteviaMsgHandle(IntPtr handle)
        {
            _logger.Debug("{0}: owner window [{1}]", MethodBase.GetCurrentMethod().Name, handle);
            _owner = handle == IntPtr.Zero ? null : new OwnerWindow(handle);
        }

        /// <summary>
        /// Asks for a user name and password and signs in through MainStorage. OK with an empty
        /// user name, or a sign-in that fails, keeps the dialog open.
        /// </summary>
        public static bool IxtelinLogin(bool changeUser)
        {
            var userName = new TextBox { Width = 240 };
            var password = new TextBox { Width = 240, UseSystemPasswordChar = true };
            using (var form = new DialogForm(changeUser ? "Change user" : "Sign in", "Sign in to your account.",
                new Label { Text = "User name", AutoSize = true }, userName,
                new Label { Text = "Password", AutoSize = true }, password))
            {
                Button ok = form.AddButton("OK", DialogResult.None);
                form.AddButton("Cancel", DialogResult.Cancel);
                form.AcceptButton = ok;
                ok.Click += (s, e) =>
                {
                    string name = userName.Text.Trim();
                    if (name.Length == 0)
                    {
                        userName.Focus();
                        return;
                    }
                    if (Singleton<MainStorage>.Instance.Login(name, password.Text))
                    {
                        form.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        _logger.Debug("IxtelinLogin: sign-in of {0} failed", name);
                        form.TextLabel.Text = "Sign-in failed. Try again.";
                    }
                };
                return form.ShowDialog(_owner) == DialogResult.OK && Singleton<MainStorage>.Instance.CurrentUser != null;
            }
        }

        public static bool ShowSettingsModal(ref bool manualUpdateInstall)
        {
            var manual = new CheckBox { Text = "Install updates manually", Checked = manualUpdateInstall, AutoSize = true };
            using (var form = new DialogForm("Settings", "Updates", manual))
            {
                form.AcceptButton = form.AddButton("OK", DialogResult.OK);
                form.AddButton("Cancel", DialogResult.Cancel);
                if (form.ShowDialog(_owner) != DialogResult.OK)
                {
                    return false;
                }
                manualUpdateInstall = manual.Checked;
                return true;
            }
        }

        /// <summary>
        /// Shows the modeless loading line, or replaces its text when it is already shown.
        /// </summary>
        public static void ShowLoadingDialog(LoadingState state, uint pid)
        {
            string text = state == LoadingState.Warming ? "Checking for updates..." : "Synchronizing data...";
            string device = DeviceName(pid);
            if (device != null)
            {
                text += " (" + device + ")";
            }
            _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, text);

            DialogForm form = _loading;
            if (form != null)
            {
                OnFormThread(form, () => form.TextLabel.Text = text);
                return;
            }
            form = new DialogForm("", text)
            {
                FormBorderStyle = FormBorderStyle.FixedSingle,
                ControlBox = false,
                ShowInTaskbar = false,
                TopMost = true
            };
            _loading = form;
            form.Show();
        }

        public static void HideLoadingDialog()
        {
            DialogForm form = _loading;
            _loading = null;
            if (form != null)
            {
                OnFormThread(form, form.Close);
            }
        }

        /// <summary>
        /// Asks whether to install the pending updates now; fromBalloon: the user clicked the
        /// "updates ready" balloon rather than asking for a check.
        /// </summary>
        public static bool AskUserForUpdate(int pid, bool fromBalloon = true)
        {
            string device = DeviceName((uint)pid);
            string question = fromBalloon ? "Updates are ready to install." : "Updates are available.";
            if (device != null)
            {
                question += "\nDevice: " + device;
            }
            question += "\nInstall them now?";

            using (var form = new DialogForm("Updates", question))
            {
                form.AcceptButton = form.AddButton("Yes", DialogResult.Yes);
                form.AddButton("No", DialogResult.No);
                _updateQuestion = form;
                try
                {
                    return form.ShowDialog(_owner) == DialogResult.Yes;
                }
                finally
                {
                    _updateQuestion = null;
                }
            }
        }

        /// <summary>
        /// Closes the update question if it is shown; it then answers no.
        /// </summary>
        public static void CancelUpdateDialog()
        {
            DialogForm form = _updateQuestion;
            if (form != null)
            {
                OnFormThread(form, () => form.DialogResult = DialogResult.No);
            }
        }

        /// <summary>
        /// Returns true when the user declines the terms (closing the dialog without accepting
        /// counts as declining).
        /// </summary>
        public static bool ShowToSDialog(string scope)
        {
            string text = string.Format("The terms of service ({0}) must be accepted to keep using your account.", scope);
            using (var form = new DialogForm("Terms of service", text))
            {
                form.AddButton("Accept", DialogResult.Yes);
                form.AddButton("Decline", DialogResult.No);
                return form.ShowDialog(_owner) != DialogResult.Yes;
            }
        }

        /// <summary>
        /// Lets the user choose which copy to keep when the local and server copies differ.
        /// Closing the dialog skips the sync.
        /// </summary>
        public static DataSyncAction ConfirmSync(DataSyncer syncer)
        {
            string text = string.Format("Your data on this computer and on the server differ.\nServer copy: {0}\nThis computer: {1}",
                syncer.LastServerTime, syncer.LastLocalTime);
            DataSyncAction action = DataSyncAction.NoSyncNeeded;
            using (var form = new DialogForm("Synchronize data", text))
            {
                form.AddButton("Upload this computer's copy", DialogResult.OK).Click += (s, e) => action = DataSyncAction.Upload;
                form.AddButton("Download the server's copy", DialogResult.OK).Click += (s, e) => action = DataSyncAction.Download;
                form.AddButton("Skip", DialogResult.Cancel);
                form.ShowDialog(_owner);
            }
            _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, action);
            return action;
        }

        private static string DeviceName(uint pid)
        {
            return pid == 0 ? null : Singleton<CommonConfigLoader>.Instance.FindDevice(pid)?.MenuName;
        }

        private static void OnFormThread(Form form, Action action)
        {
            if (form.InvokeRequired)
            {
                form.Invoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
