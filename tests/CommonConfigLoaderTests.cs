/*
 * Two kinds of loader are tested. Some tests use the program's shared singleton through started,
 * and others build a private loader with newLoader, which points the static
 * PluginInfo.PluginInfoSpec.FolderName at a chosen folder and calls the non-public constructor.
 * installedWithLibrary writes a throwaway install in which only the library path varies. Since
 * FolderName is shared state, Dispose points it back at the installed folder after every test.
 * Tests that unload or break a loader use a private one, so the singleton stays usable for the
 * tests after them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.UI;
using Ixtelin.Daltevia.UISDK;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// The configurator loader on the native configurator stand-in installed in CommonConfig/
    /// beside the program (VID 0x153A; 0x0043 installed, 0x0510 not installed).
    /// </summary>
    public class CommonConfigLoaderTests : IDisposable
    {
        private const uint Vid = 0x153A;
        private const uint Mouse = 0x0043;
        private const uint Headset = 0x0510;
        private static readonly string InstalledFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CommonConfig");

        public void Dispose()
        {
            // newLoader changes this static setting, so each test ends by restoring the installed
            // folder for the loaders of later tests.
            PluginInfo.PluginInfoSpec.FolderName = InstalledFolder;
        }

        /// <summary>
        /// The program's loader, started (again, as another test may have loaded a different
        /// library since).
        /// </summary>
        private static CommonConfigLoader started()
        {
            CommonConfigLoader loader = Singleton<CommonConfigLoader>.Instance;
            // Asserting here fails a test at its setup when the configurator cannot be loaded,
            // rather than at some later, less telling assertion.
            Assert.True(loader.StartConfig());
            return loader;
        }

        /// <summary>
        /// A loader of its own, built as the program builds its one, for a configurator installed
        /// in folder.
        /// </summary>
        private static CommonConfigLoader newLoader(string folder)
        {
            PluginInfo.PluginInfoSpec.FolderName = folder;
            // The folder is set before the instance is created, and passing true lets Activator
            // reach the non-public constructor, so the result is a fresh loader and not the
            // singleton.
            return (CommonConfigLoader)Activator.CreateInstance(typeof(CommonConfigLoader), true);
        }

        private static string installedWithLibrary(string libraryPath)
        {
            // A new Guid per call gives each install its own folder, so the two broken installs in
            // one test never share a PluginInfo.xml.
            string folder = TestFolder.Path("CommonConfig-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "PluginInfo.xml"),
                "<PluginInfo><DLLLoadPath>" + libraryPath + "</DLLLoadPath><DLLVersion>1.0.0.0</DLLVersion><PluginDevices /></PluginInfo>");
            return folder;
        }

        [Fact]
        public void StartConfigLoadsTheInstalledConfigurator()
        {
            CommonConfigLoader loader = started();

            Assert.True(loader.IsLoaded);
            Assert.Equal("1.4.2.0", loader.DLLVersion);
            Assert.Equal(Path.Combine(InstalledFolder, "Kestrel"), loader.FindDevice(Mouse).HomeFolder);
        }

        [Fact]
        public void StartConfigFailsWhenNotInstalledForAWrongPathAndForAMissingExport()
        {
            CommonConfigLoader notInstalled = newLoader(TestFolder.Path("nothing-here"));
            Assert.False(notInstalled.IsInstalled);
            Assert.False(notInstalled.StartConfig());

            CommonConfigLoader wrongPath = newLoader(installedWithLibrary(Path.Combine(InstalledFolder, "missing.so")));
            Assert.False(wrongPath.StartConfig());
            Assert.False(wrongPath.IsLoaded);

            // The loader library is a real library, but has none of the configurator's exports.
            CommonConfigLoader missingExport = newLoader(installedWithLibrary(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libkernel32.so")));
            Assert.False(missingExport.StartConfig());
            Assert.False(missingExport.IsLoaded);
        }

        [Fact]
        public void ProfilesMenuChecksTheActiveProfileAndAClickSelectsAnother()
        {
            CommonConfigLoader loader = started();
            Ui.Run(() =>
            {
                var menu = new ContextMenuStrip();
                var items = loader.GetDeviceProfiles(Mouse);
                menu.Items.AddRange(items.ToArray());

                Assert.Equal(new[] { "Default", "Office", "Games" }, items.Select(i => i.Text));
                Assert.Single(items, i => i.Checked);

                ToolStripMenuItem other = items.First(i => !i.Checked);
                // The click has two effects to check: within the items it moves the single check
                // to the clicked profile, and a fresh GetDeviceProfiles call shows the same
                // profile checked, so the choice reached the loader.
                other.PerformClick();

                Assert.Equal(new[] { other.Text }, items.Where(i => i.Checked).Select(i => i.Text));
                Assert.Equal(other.Text, Assert.Single(loader.GetDeviceProfiles(Mouse), i => i.Checked).Text);
            });
        }

        [Fact]
        public void DeviceRemovedReachesTheConfiguratorOnlyForInstalledDevices()
        {
            CommonConfigLoader loader = started();

            loader.DeviceAdded(Vid, Mouse);
            Assert.True(CommonConfigNativeOps.NativeIsDeviceConnected(Vid, Mouse));
            loader.DeviceRemoved(Vid, Mouse);
            Assert.False(CommonConfigNativeOps.NativeIsDeviceConnected(Vid, Mouse));

            loader.DeviceAdded(Vid, Headset);
            loader.DeviceRemoved(Vid, Headset);
            Assert.True(CommonConfigNativeOps.NativeIsDeviceConnected(Vid, Headset));
        }

        [Fact]
        public void TerminateKeepsThePluginInstalledAndUnloadDLLForgetsIt()
        {
            // A private loader is used so that unloading does not leave the program's singleton
            // unusable for later tests.
            CommonConfigLoader loader = newLoader(InstalledFolder);
            Assert.True(loader.StartConfig());

            // Terminate unloads the library but keeps the install, so StartConfig can load it
            // again. UnloadDLL forgets the install as well, so the last StartConfig fails.
            loader.Terminate(TerminateReason.User);
            Assert.False(loader.IsLoaded);
            Assert.True(loader.IsInstalled);

            Assert.True(loader.StartConfig());
            loader.UnloadDLL();
            Assert.False(loader.IsInstalled);
            Assert.False(loader.IsLoaded);
            Assert.False(loader.StartConfig());
        }
    }
}
