/*
 * Drives the login and settings dialogs on the shared UI thread and answers each one through a
 * timer callback, which fills in fields and clicks buttons once the modal form appears. The tests
 * then assert on the dialog's return value and on the state of the MainStorage singleton. Every
 * test instance gets its storage from the constructor, which initializes it and logs out, so each
 * test begins with nobody signed in. The shutdown test repeats the app's upload-then-shutdown
 * sequence against a throwaway cloud folder set through an environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.UI;
using Ixtelin.Storage;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// The login and settings dialogs as the program opens them, answered as a user would, and
    /// the signed-in user's profile push at shutdown.
    /// </summary>
    public class DialogsTests
    {
        private readonly MainStorage _storage;

        public DialogsTests()
        {
            // Points the program's data folder into the tests' own folder.
            Assert.NotNull(TestFolder.Root);
            // The storage is process-wide, so a user signed in by one test would carry into the
            // next without the Logout call below.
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

            // The answer is registered before the modal call because IxtelinLogin does not return
            // until the dialog closes. The timer then ticks inside the dialog's own message loop
            // and answers it.
            Ui.Run(() =>
            {
                Ui.WhenDialogShown(dialog =>
                {
                    // The first text box found in a depth-first walk of the dialog's controls
                    // takes the user name.
                    Ui.All<TextBox>(dialog)[0].Text = "alice";
                    Ui.Click(dialog, "OK");
                });
                result = DalteviaDialogs.IxtelinLogin(false);
            });
            // The handler is removed because the singleton outlives this test instance and would
            // keep calling it.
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
                    // The check sits between the two clicks. OK with an empty name must leave the
                    // dialog open, and only Cancel closes it, so the call returns false.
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

        /// <summary>
        /// As App's shutdown: finishUploading, then the storage shuts down.
        /// </summary>
        private void shutdown()
        {
            // Profiles are pushed only when the storage reports that the earlier async upload
            // succeeded. Shutdown runs either way.
            if (AsyncUploadCompletedStatus.Success == _storage.IsAsyncUploadCompleted())
            {
                _storage.PushUserProfilesAsync();
            }
            _storage.Shutdown();
        }

        [Fact]
        public void ShutdownPushesTheSignedInUsersProfilesToTheCloud()
        {
            // A fresh folder name means nothing from an earlier run can exist there, so a folder
            // present after the first shutdown must have come from that shutdown.
            string cloud = TestFolder.Path("cloud-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("SYNAPSE_CLOUD_FOLDER", cloud);
            // dora's profile is written before she signs in. The first shutdown, with nobody
            // signed in, must not push it.
            string profiles = Path.Combine(_storage.ProjectSubFolder("Accounts"), "dora", "Devices");
            Directory.CreateDirectory(profiles);
            File.WriteAllText(Path.Combine(profiles, "Tarn.xml"), "<Profile />");

            shutdown();
            bool pushedForNobody = Directory.Exists(cloud);
            Assert.True(_storage.Login("dora", ""));
            shutdown();
            bool conflict = false;
            var syncer = new DataSyncer();
            // The handler only records the conflict. Any conflict fails the test, which shows the
            // pushed copy matches the local one.
            syncer.DataSyncConflict += s => { conflict = true; return DataSyncAction.NoSyncNeeded; };
            List<DataSyncItemResult> results;
            syncer.CloudSync(new[] { "Devices" }, out results);
            // The variable is cleared before the asserts so that a failing assert does not leave
            // it set for other tests.
            Environment.SetEnvironmentVariable("SYNAPSE_CLOUD_FOLDER", null);

            Assert.False(pushedForNobody);
            Assert.True(File.Exists(Path.Combine(cloud, "dora", "Devices", "Tarn.xml")));
            Assert.False(conflict);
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
                    // The ref flag starts false, so a true result can only come from this check
                    // box and the OK click.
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
