using System;
using System.Windows.Forms;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.UI;
using Ixtelin.Storage;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// The login and settings dialogs as the program opens them, answered as a user would.
    /// </summary>
    public class DialogsTests
    {
        private readonly MainStorage _storage;

        public DialogsTests()
        {
            // Points the program's data folder into the tests' own folder.
            Assert.NotNull(TestFolder.Root);
            _storage = Singleton<MainStorage>.Instance;
            _storage.Initialize(Storage_Project.IxtelinGenie);
            _storage.Logout();
        }

        [Fact]
        public void LoginWithAUserNameSignsThatUserIn()
        {
            IxtelinUser signedIn = null;
            Action<IxtelinUser> loginComplete = user => signedIn = user;
            _storage.LoginComplete += loginComplete;
            bool result = false;

            Ui.Run(() =>
            {
                Ui.WhenDialogShown(dialog =>
                {
                    Ui.All<TextBox>(dialog)[0].Text = "alice";
                    Ui.Click(dialog, "OK");
                });
                result = DalteviaDialogs.IxtelinLogin(false);
            });
            _storage.LoginComplete -= loginComplete;

            Assert.True(result);
            Assert.Equal("alice", _storage.CurrentUser.UserName);
            Assert.Same(_storage.CurrentUser, signedIn);
        }

        [Fact]
        public void ChangeUserLogsOutAndAnEmptyNameOrCancelSignsNobodyIn()
        {
            Assert.True(_storage.Login("bob", ""));
            bool loggedOut = false;
            Action<IxtelinUser> logoutBegin = user => loggedOut = true;
            _storage.LogoutBegin += logoutBegin;
            bool stayedOpen = false;
            bool result = true;

            Ui.Run(() =>
            {
                Ui.WhenDialogShown(dialog =>
                {
                    Ui.Click(dialog, "OK");
                    stayedOpen = dialog.Visible;
                    Ui.Click(dialog, "Cancel");
                });
                result = DalteviaDialogs.IxtelinLogin(true);
            });
            _storage.LogoutBegin -= logoutBegin;

            Assert.True(loggedOut);
            Assert.True(stayedOpen);
            Assert.False(result);
            Assert.Null(_storage.CurrentUser);
        }

        [Fact]
        public void SettingsReturnsTheCheckBoxOnOk()
        {
            bool manualUpdateInstall = false;
            bool result = false;

            Ui.Run(() =>
            {
                Ui.WhenDialogShown(dialog =>
                {
                    Ui.All<CheckBox>(dialog)[0].Checked = true;
                    Ui.Click(dialog, "OK");
                });
                result = DalteviaDialogs.ShowSettingsModal(ref manualUpdateInstall);
            });

            Assert.True(result);
            Assert.True(manualUpdateInstall);
        }
    }
}
