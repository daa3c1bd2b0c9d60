/*
 * Wraps an external native configurator library, described by plugin info read once when the
 * singleton is built, and forwards application events to it. StartConfig loads the library,
 * verifies its interface and initializes it, and only full success sets IsLoaded. Most other calls
 * go straight to CommonConfigNativeOps, some gated by IsLoaded or by whether the device is listed
 * as installed. UnloadDLL and Terminate clear IsLoaded, and UnloadDLL also drops the plugin info.
 * GetDeviceProfiles builds tray menu items whose Click handler reports the chosen profile back to
 * the library.
 */
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.Native;
using Ixtelin.Daltevia.UISDK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Ixtelin.Daltevia.UI
{
    public sealed class CommonConfigLoader : Singleton<CommonConfigLoader>
    {

        #region Member variables

        private static readonly ILogger
            _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Member fields and properties

        private PluginInfo __pluginInfo;
        public PluginInfo PluginInfo {
            get { return __pluginInfo; }
        }

        public bool IsInstalled
        {
            get { return __pluginInfo != null; }
        }

        private bool _isLoaded;
        public bool IsLoaded
        {
            get { return _isLoaded; }
            set { _isLoaded = value; }
        }

        private string _dllLoadPath;
        public string DLLLoadPath
        {
            get { return _dllLoadPath; }
            set { _dllLoadPath = value; }
        }

        private string _dllVersion;
        public string DLLVersion
        {
            get { return _dllVersion; }
            set { _dllVersion = value; }
        }

        public bool IsDeviceInstalled(uint pid)
        {
            var _device = FindDevice(pid);
            return (_device != null && _device.IsInstalled);
        }

        public PluginDevice FindDevice(uint pid) {
            // Returns null when no plugin info exists or no device has this PID; if several share
            // a PID, List.Find returns the first.
            return IsInstalled ? PluginInfo.PluginDevices.Find(x => x.PID == pid) : null;
        }

        #endregion

        #region Interface methods
        
        public void UnloadDLL()
        {
            // When nothing is loaded this returns without touching the plugin info, so IsInstalled
            // keeps its value.
            if (IsLoaded)
            {
                _logger.Debug("CommonConfig::UnloadDLL");
                CommonConfigNativeOps.FreeNativeLibrary();
                // Clearing the plugin info makes IsInstalled false, so StartConfig refuses to
                // reload until a new instance is built. The library is gone, so IsLoaded is reset.
                __pluginInfo = null;
                IsLoaded = false;
            }
        }

        public bool StartConfig()
        {
            if (!IsInstalled)
                return false;
            // The three steps run in order, and the first failure returns false with IsLoaded
            // still false, so later calls gated on IsLoaded stay inert.
            if (!CommonConfigNativeOps.LoadNativeLibrary(this.DLLLoadPath))
            {
                _logger.Debug("{0}::Failed to load the common configurator, path={1}, vers={2}",
                              MethodBase.GetCurrentMethod().Name, this.DLLLoadPath, this.DLLVersion);
                return false;
            }
            else if (!CommonConfigNativeOps.LoadNativeIface())
            {
                _logger.Debug("{0}::Failed Synapse interface test, path={1}, vers={2}",
                              MethodBase.GetCurrentMethod().Name, this.DLLLoadPath, this.DLLVersion);
                return false;
            }
            else if (!CommonConfigNativeOps.NativeInitialize())
            {
                _logger.Debug("{0}::InitializeDLL REJECTED, path={1}, vers={2}",
                              MethodBase.GetCurrentMethod().Name, this.DLLLoadPath, this.DLLVersion);
                return false;
            }
            _logger.Debug("{0}::Success, path={1}, vers={2}",
                          MethodBase.GetCurrentMethod().Name, this.DLLLoadPath, this.DLLVersion);
            this.IsLoaded = true;
            return true;
        }

        public void ReportUpdateCount(int updateCount)
        {
            // The availability signal is sent only for a positive count, but the count itself is
            // always sent, zero and negative included.
            if (updateCount > 0)
            {
                CommonConfigNativeOps.NativeUpdatesAvailable();
            }
            CommonConfigNativeOps.NativeUpdatesAvailableCount(updateCount);
        }

        public void ReportUpdatesCheckComplete(int updateCount)
        {
            CommonConfigNativeOps.NativeUpdatesCheckComplete(updateCount);
        }

        public void ShowUI()
        {
            // When the library is not loaded this does nothing; a zero handle from the native call
            // is only logged.
            if (this.IsLoaded)
                if (CommonConfigNativeOps.NativeUIOpen() == IntPtr.Zero)
                {
                    _logger.Debug("{0} failed to open UI", this.DLLLoadPath);
                }
        }

        public void DeviceAdded(uint vid, uint pid)
        {
            CommonConfigNativeOps.NativeDeviceAdded(vid, pid);
        }

        public void DeviceRemoved(uint vid, uint pid)
        {
            // Unlike DeviceAdded, removal is forwarded only for a PID listed in the plugin info as
            // installed.
            PluginDevice _device = FindDevice(pid);
            if (_device != null && _device.IsInstalled)
            {
                CommonConfigNativeOps.NativeDeviceRemoved(vid, pid);
            }
        }

        public void DeviceNotSupported(uint vid, uint pid)
        {
            CommonConfigNativeOps.NativeDeviceNotSupported(vid, pid);
        }

        public void Terminating()
        {
            if (IsLoaded)
            {
                CommonConfigNativeOps.NativeTerminating();
            }
        }

        public void Terminate(TerminateReason reason)
        {
            if (IsLoaded)
            {
                // If the library refuses shutdown, IsLoaded stays true and the library keeps
                // receiving calls.
                if (CommonConfigNativeOps.NativeRequestShutdown())
                {
                    _logger.Debug("{0}::Terminate, reason={1}",
                                    MethodBase.GetCurrentMethod().Name, reason);
                    CommonConfigNativeOps.NativeTerminate(reason);
                    IsLoaded = false;
                }
                else
                {
                    _logger.Debug("{0}::Terminate REJECTED, reason={1}",
                                   MethodBase.GetCurrentMethod().Name, reason);
                }
            }
        }

        #endregion

        #region Support methods

        public List<ToolStripMenuItem> GetDeviceProfiles(uint pid)
        {
            string profileStr = CommonConfigNativeOps.NativeGetDeviceProfiles(pid);
            if (string.IsNullOrEmpty(profileStr))
            {
                _logger.Debug(string.Format("No profiles for device PID {0} reported", pid));
                return null;
            }

            // RemoveEmptyEntries ensures each name has at least one character, so reading its last
            // character below cannot go out of range.
            string[] profileStrArray = profileStr.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            
            List<ToolStripMenuItem> menuItems = new List<ToolStripMenuItem>();

            foreach (String name in profileStrArray)
            {
                // A trailing character with code 8 marks the active profile; for "Work" followed
                // by that character, the item reads "Work" and starts checked.
                bool isActive = (name[name.Length - 1] == 8);
                string menuName = isActive ? name.Remove(name.Length - 1) : name;
                ToolStripMenuItem menuItem = new ToolStripMenuItem();
                menuItem.Text = menuName;
                menuItem.CheckOnClick = true;
                menuItem.Checked = isActive;
                menuItem.Click += new EventHandler(menuItem_Click);
                // The PID is stored boxed as a uint, which the click handler unboxes with an exact
                // uint cast.
                menuItem.Tag = pid;

                menuItems.Add(menuItem);
            }
            return menuItems;
        }

        void menuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem clickedMenuItem = sender as ToolStripMenuItem;
            if (clickedMenuItem != null)
            {
                string profileName = clickedMenuItem.Text;
                // The unboxing cast works only because the Tag was set to a uint in
                // GetDeviceProfiles.
                uint pid = (uint)clickedMenuItem.Tag;
                CommonConfigNativeOps.NativeDeviceProfileSelected(pid, profileName);

                // The loop casts every item of the owning strip to ToolStripMenuItem, matching the
                // items built in GetDeviceProfiles.
                foreach (ToolStripMenuItem menuItem in clickedMenuItem.Owner.Items)
                {
                    menuItem.Checked = false;
                }

                // Whatever CheckOnClick did to this item, clearing all siblings first and then
                // checking it leaves exactly this one checked.
                clickedMenuItem.Checked = true;
            }
        }

        #endregion

        #region Constructor, destructor

        private CommonConfigLoader()
        {
            // A null result means the plugin is not installed, which leaves IsInstalled false for
            // the whole lifetime of the instance.
            __pluginInfo = UISDK.PluginInfo.Load();

            if (__pluginInfo == null)
            {
                // Empty strings keep both fields non-null for logging; StartConfig returns before
                // using the path when nothing is installed.
                DLLLoadPath = string.Empty;
                DLLVersion = string.Empty;
            }
            else
            {
                DLLLoadPath = __pluginInfo.DLLLoadPath;
                DLLVersion = __pluginInfo.DLLVersion;

                // Sorting by PID only sets the order of the log lines; each device gets its home
                // folder regardless.
                foreach (PluginDevice _device in __pluginInfo.PluginDevices.OrderBy(p => p.PID)) {
                    _device.HomeFolder = System.IO.Path.Combine(PluginInfo.PluginInfoSpec.FolderName, _device.HomeDirectory);
                    // The PID is printed twice, padded decimal then four hex digits, so PID 42
                    // appears as "  42/0x002A".
                    _logger.Debug("Device::PID={0,4}/0x{0:X4}, Inst={1,-5}, Home={2}",
                        _device.PID, _device.IsInstalled, _device.HomeDirectory);
                }
            }
            // The library is not loaded until StartConfig succeeds.
            IsLoaded = false;
        }
        
        #endregion
    }
}
