using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.Settings;
using Ixtelin.Daltevia.UI;
using Ixtelin.Storage;
using Ixtelin.UpdateClient;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// Update checks through UpdateDetails on the update stand-in, with a catalogue of the tests'
    /// own: a newer product package, a package for the two attached keyboards (0x0203, newer than
    /// the configurator's), one for the attached mouse (0x0043) and one for the common
    /// configurator, both at the installed version.
    /// </summary>
    public class UpdateDetailsTests : IDisposable
    {
        private readonly string _catalogue = TestFolder.Path("UpdateCatalogue.xml");
        private readonly string _devicesFile = TestFolder.Path("devices.txt");
        /// <summary>
        /// Two units of model 0x0203 differ only by handle (0x11, 0x12). RzUpdate keys devices by
        /// VID, PID and handle, so both register without throwing, and the PID set holds 0x0203
        /// once.
        /// </summary>
        private readonly List<RzDevice> _attached = new List<RzDevice> { new RzDevice(0x153A, 0x0203, 0x11), new RzDevice(0x153A, 0x0203, 0x12), new RzDevice(0x153A, 0x0043, 0x5) };

        public UpdateDetailsTests()
        {
            File.WriteAllText(_catalogue, "<UpdateCatalogue>" +
                "<Package Name=\"Synapse\" Product=\"Daltevia\" Manifest=\"Ixtelin Synapse Framework\" Version=\"9.0.0.0\" />" +
                "<Package Name=\"Tarn Keyboard\" Pid=\"0x0203\" Manifest=\"TarnKeyboard\" Version=\"1.1.0.0\" />" +
                "<Package Name=\"Kestrel Mouse\" Pid=\"0x0043\" Manifest=\"KestrelMouse\" Version=\"2.1.0.0\" />" +
                "<Package Name=\"Common Configurator\" Manifest=\"Ixtelin Common Configurator\" Version=\"" + Singleton<CommonConfigLoader>.Instance.DLLVersion + "\" />" +
                "</UpdateCatalogue>");
            // The attached devices are in the system's device list too: they must not be registered twice.
            File.WriteAllText(_devicesFile, "153a 0203 11\n153a 0203 12\n153a 0043 5\n");
            // ReadCatalogue reads this variable on every call, so the catalogue written above
            // replaces UpdateCatalogue.xml beside the program.
            Environment.SetEnvironmentVariable("SYNAPSE_UPDATE_CATALOGUE", _catalogue);
            Environment.SetEnvironmentVariable("SYNAPSE_DEVICES_FILE", _devicesFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SYNAPSE_UPDATE_CATALOGUE", null);
            Environment.SetEnvironmentVariable("SYNAPSE_DEVICES_FILE", null);
            // RecordInstalled only appends to Installed.xml, and CheckForUpdates counts a newer
            // recorded install as installed. Leaving the file would hide packages from later
            // tests.
            File.Delete(Path.Combine(Singleton<MainStorage>.Instance.ProjectSubFolder("ProductUpdates"), "Installed.xml"));
        }

        /// <summary>
        /// Starts a manual check and waits for it to complete; returns the pending updates and
        /// whether the loading dialog was up until then.
        /// </summary>
        private Tuple<RzUpdateList, bool> manualCheck(List<RzDevice> devices = null)
        {
            RzUpdateList pending = null;
            bool loadingShown = false;
            var completed = new ManualResetEvent(false);
            Ui.Run(() =>
            {
                var updater = new UpdateDetails();
                updater.UpdateCheckCompleted += () =>
                {
                    pending = updater.PendingUpdates;
                    // This runs when the check completes, so it tests whether a form with a label
                    // starting "Checking for updates" is still open at that moment.
                    loadingShown = Application.OpenForms.Cast<Form>().Any(f => Ui.All<Label>(f).Any(l => l.Text.StartsWith("Checking for updates")));
                    Dialogs.HideLoadingDialog();
                    completed.Set();
                };
                // StartUpdateCycle runs on the UI thread and must return Success. The pending list
                // arrives later through the handler, so the test thread waits on the event.
                Assert.Equal(UpdateResult.Success, updater.StartUpdateCycle(UpdateType.Manual, devices ?? _attached, 0));
            });
            // A check that never completes fails this assert after 30 seconds instead of hanging
            // the run.
            Assert.True(completed.WaitOne(TimeSpan.FromSeconds(30)));
            return Tuple.Create(pending, loadingShown);
        }

        [Fact]
        public void ManualCheckOfTwoUnitsOfOneModelCompletesWithOnlyTheNewerPackages()
        {
            var result = manualCheck();

            Assert.True(result.Item2);
            Assert.Equal(new[] { "Synapse", "Tarn Keyboard" }, result.Item1.Select(p => p.Name));
        }

        [Fact]
        public void PackagesTheUpdaterInstalledAreNotOfferedAgain()
        {
            // The updater's record after PerformUpdates, which ends the process it runs in.
            typeof(UpdaterWorkList).GetMethod("RecordInstalled", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { manualCheck().Item1 });

            Assert.Empty(manualCheck().Item1);
        }

        [Fact]
        public void UnreadableCatalogueCompletesWithNoPendingUpdates()
        {
            // XDocument.Load throws on this text, so ReadCatalogue returns null and
            // CheckForUpdates returns CatalogueUnreadable with the list cleared.
            File.WriteAllText(_catalogue, "not a catalogue");

            Assert.Empty(manualCheck().Item1);
        }

        /// <summary>
        /// Each of the three devices is passed twice. The test expects completion to be raised even
        /// though registration throws, and with nothing pending.
        /// </summary>
        [Fact]
        public void ACheckThatFailsCompletesWithNoPendingUpdates()
        {
            // The same device twice: its second registration throws.
            Assert.Empty(manualCheck(_attached.Concat(_attached).ToList()).Item1);
        }

        [Fact]
        public void ACycleTheCompletionHandlerStartsKeepsItsType()
        {
            var types = new List<UpdateType>();
            var completed = new ManualResetEvent(false);
            Ui.Run(() =>
            {
                var updater = new UpdateDetails();
                updater.UpdateCheckCompleted += () =>
                {
                    types.Add(updater.CurrentUpdateType);
                    // The first completion starts a Timer cycle from inside the handler, and the
                    // second sets the event. Each call records CurrentUpdateType as seen during
                    // that completion.
                    if (1 == types.Count) updater.StartUpdateCycle(UpdateType.Timer, _attached, 0);
                    else completed.Set();
                };
                updater.StartUpdateCycle(UpdateType.ForceUpdate, _attached, 0);
            });

            Assert.True(completed.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.Equal(new List<UpdateType> { UpdateType.ForceUpdate, UpdateType.Timer }, types);
        }

        [Fact]
        public void StatusOffRefusesTheCheck()
        {
            // This runs on the test thread, not the UI thread. The Off status must make
            // StartUpdateCycle return Failed_StatusOff at once, without marking the updater busy
            // or raising completion.
            var updater = new UpdateDetails { Status = UpdateDetailsStatus.Off };
            bool completed = false;
            updater.UpdateCheckCompleted += () => completed = true;

            Assert.Equal(UpdateResult.Failed_StatusOff, updater.StartUpdateCycle(UpdateType.Manual, _attached, 0));
            Assert.False(updater.UpdaterBusy);
            Assert.False(completed);
        }
    }
}
