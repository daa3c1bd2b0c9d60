using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.Settings;
using Ixtelin.Daltevia.UI.Properties;
using Ixtelin.Daltevia.UISDK;
using Ixtelin.Storage;
using Ixtelin.UpdateClient;

namespace Ixtelin.Daltevia.UI
{
    /// <summary>
    /// Holds the result of an update check and the type of update it was run for.
    /// </summary>
    public class UpdateCheckCompleteEventArgs : EventArgs
    {
        public RzUpdateList pendingUpdates { get; set; }
        public UpdateType category { get; set; }
    }

    /// <summary>
    /// Runs one background update check at a time and raises UpdateCheckCompleted on the thread
    /// that started it.
    /// </summary>
    public class UpdateDetails
    {
        public event Action UpdateCheckCompleted; 
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so the lock is shared by all instances, while _isBusy and _repeatCheck belong to
        /// each instance.
        /// </summary>
        private static object updateLock = new object();

        private bool _isBusy = false;
        public bool UpdaterBusy
        {
            get { return this._isBusy; }
        }

        private RzUpdateList _pendingUpdates;
        public RzUpdateList PendingUpdates
        {
            get { return _pendingUpdates; }
        }

        private UpdateType _currentUpdateType = UpdateType.Idle;
        public UpdateType CurrentUpdateType
        {
            get { return _currentUpdateType; }
        }

        /// <summary>
        /// Once set, this is never cleared, so UpdateCheckCompleted is never raised again after
        /// shutdown.
        /// </summary>
        private bool _updateCancelled = false;

        private bool _repeatCheck = false;

        private UpdateDetailsStatus _Status = UpdateDetailsStatus.On;
        public UpdateDetailsStatus Status { get { return _Status; } set { _Status = value; } }

        public void ShutDownUpdateChecker()
        {
            _logger.Debug("{0}: Shutting down Update Checker", MethodBase.GetCurrentMethod().Name);
            _updateCancelled = true;
        }

        private void StartTask()
        {
            this._isBusy = true;
            this._repeatCheck = false;

            // Must be called on a thread with a synchronization context, such as the UI thread;
            // otherwise FromCurrentSynchronizationContext throws.
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // First task: run in the background
            Task<RzUpdateList>.Factory.StartNew(() => CheckForUpdates())
                // Second task: run on the UI/Main thread after the first task is done; a check
                // that failed completes with no pending updates
                .ContinueWith(e =>
                {
                    if (e.IsFaulted) _logger.Debug(e.Exception, "StartTask: the check for updates failed");
                    LaunchUpdater(e.IsFaulted ? new RzUpdateList() : e.Result);
                }, uiScheduler);
        }

        /// <summary>
        /// Returns Success even when a check is already running; in that case only _repeatCheck and
        /// the update type may change.
        /// </summary>
        public UpdateResult StartUpdateCycle(UpdateType updateType, List<RzDevice> deviceList, uint pid = 0)
        {
            _logger.Debug("{0}: StartUpdateCycle::Start, UpdateType: {1}", MethodBase.GetCurrentMethod().Name, updateType.ToString());

            if (this._Status == UpdateDetailsStatus.Off)
            {
                // Update status is off, probably because we are in tournament mode, so skip the update cycle
                _logger.Debug("{0}: Not start update cycle in tournament mode", MethodBase.GetCurrentMethod().Name);
                return UpdateResult.Failed_StatusOff;
            }

            // Ensure only one update process per Synapse instance

            bool lockTaken = false;
            try
            {
                Monitor.Enter(updateLock, ref lockTaken);

                // The device list is replaced even while a check is running; the running check
                // reads activeDevices without taking the lock.
                activeDevices = deviceList;

                if (!this._isBusy)
                {
                    _logger.Debug("{0}: No other updates running, configuring and starting the check for updates process", MethodBase.GetCurrentMethod().Name);
                    if (updateType == UpdateType.Manual)
                    {
                        _logger.Debug("{0}: Setting updateType to FreshManual", MethodBase.GetCurrentMethod().Name);
                        // FreshManual marks a manual request that started a new check, so the
                        // loading dialog below is shown for it.
                        updateType = UpdateType.FreshManual;
                    }

                    if (Singleton<CommonConfigLoader>.Instance.IsLoaded)
                    {
                        Singleton<CommonConfigLoader>.Instance.ReportUpdateCount(0);
                    }

                    // Start the check for updates process on a new thread
                    // if there isn't another one still running
                    StartTask();
                }
                else
                {
                    _logger.Debug("{0}: Another update process is running", MethodBase.GetCurrentMethod().Name);
                    // Only an InstallConfigurator request during a running check schedules a
                    // repeat check.
                    if (updateType == UpdateType.InstallConfigurator)
                    {
                        _logger.Debug("{0}: Setting _repeatCheck to true", MethodBase.GetCurrentMethod().Name);
                        _repeatCheck = true;
                    }
                }

                // The dialog is skipped if a manual check is already current. FreshManual is
                // turned back into Manual before it is stored, so the next manual request sees
                // Manual.
                if ((updateType == UpdateType.Manual || updateType == UpdateType.FreshManual) && _currentUpdateType != UpdateType.Manual)
                {
                    _logger.Debug("{0}: Manual update requested, showing the Loading dialog", MethodBase.GetCurrentMethod().Name);
                    if (updateType == UpdateType.FreshManual) updateType = UpdateType.Manual;
                    Dialogs.ShowLoadingDialog(LoadingState.Warming, pid);
                }
                _currentUpdateType = updateType;
               

            }
            finally
            {
                if (lockTaken) Monitor.Exit(updateLock);
            }

            return UpdateResult.Success;
        }

        public void StopUpdateCycle()
        {
            _logger.Debug("{0}: StopUpdateCycle::Start", MethodBase.GetCurrentMethod().Name);

            // Allow a new update to occur by setting _isBusy to false
            this._isBusy = false;
        }

        /// <summary>
        /// Runs on the UI scheduler, with an empty list when CheckForUpdates threw.
        /// </summary>
        private void LaunchUpdater(RzUpdateList pendingUpdates)
        {
            _logger.Debug("{0}: LaunchUpdater::Start", MethodBase.GetCurrentMethod().Name);

            // _isBusy is cleared first, so a handler of UpdateCheckCompleted can start a new
            // cycle.
            StopUpdateCycle();

            this._pendingUpdates = pendingUpdates;

            // Check to see if there is a callback method defined - if there is then call it
            if (UpdateCheckCompleted != null && !_updateCancelled)
            {
                _logger.Debug("{0}: Calling the UpdateCheckCompleted callback - Pending Updates: {1}, Update Type: {2}", MethodBase.GetCurrentMethod().Name, pendingUpdates.Count, _currentUpdateType.ToString());

                UpdateCheckCompleted();
            }

            // Reset after the callback, so the handler still sees the type that started the check,
            // unless the handler started a new cycle, which keeps its own type.
            if (!this._isBusy) _currentUpdateType = UpdateType.Idle;
        }

        /// <summary>
        /// Runs on a pool thread. It rebuilds the whole update registration and then asks RzUpdate
        /// for pending updates.
        /// </summary>
        private RzUpdateList CheckForUpdates()
        {
            _logger.Debug("{0}: CheckForUpdates::Start", MethodBase.GetCurrentMethod().Name);

            //Setup the current culture for the thread
            System.Threading.Thread.CurrentThread.CurrentUICulture = CLocalization.getInstance().getCulture();

            bool updateAgain = false;
            var dalteviaVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var dalteviaManifestName = Properties.Settings.Default.DalteviaManifestName;
            var dalteviaInstallVersion = string.Format("{0}.{1}.{2}.{3}", dalteviaVersion.Major, dalteviaVersion.Minor, dalteviaVersion.Build, dalteviaVersion.Revision);

            // Start by registering for all updates
            _logger.Debug("{0}: Discarding any pending updates and unregistering all updates", MethodBase.GetCurrentMethod().Name);
            // Everything is discarded and unregistered first, so devices that were unplugged since
            // the last check drop out.
            UpdaterWorkList.DiscardPendingUpdates();
            Singleton<RzUpdate>.Instance.UnregisterAllUpdates();

            // Register to receive updates for the product
            _logger.Debug("{0}: Registering for Synapse updates", MethodBase.GetCurrentMethod().Name);
            Singleton<RzUpdate>.Instance.RegisterForProductUpdates("Daltevia");

            // Register Installed Synapse version.
            Singleton<RzUpdate>.Instance.AddInstalledModuleVersion(dalteviaManifestName, dalteviaInstallVersion);

            if (Singleton<CommonConfigLoader>.Instance.IsInstalled == true)
            {
                _logger.Debug("{0}: Registering for CommonConfigLoader updates", MethodBase.GetCurrentMethod().Name);
                Singleton<RzUpdate>.Instance.AddInstalledModuleVersion(Properties.Settings.Default.CommonConfigManifestName, Singleton<CommonConfigLoader>.Instance.DLLVersion);
            }

            // Register for updates for all the devices
            _logger.Debug("{0}: Registering for device updates", MethodBase.GetCurrentMethod().Name);
            var devicePidSet = new List<uint>();
            if (activeDevices != null)
            {
                foreach (var device in activeDevices)
                {
                    var pluginDevice = Singleton<CommonConfigLoader>.Instance.FindDevice(device.PID);
                    if (pluginDevice != null)
                    {
                        pluginDevice.RegisterExternalManifests();
                    }
                    Singleton<RzUpdate>.Instance.RegisterForDeviceUpdates(device);
                    devicePidSet.Add(device.PID);
                }
            }

            // Register for updates for any other devices that we know about including virtual devices
            var ixtelinHidLst = new IxtelinHIDList();
            // PIDs already registered from activeDevices are skipped; adding them again throws an
            // ArgumentException in RzUpdate.
            foreach(ushort devicePid in ixtelinHidLst.DistinctPIDs)
            {
                var pid = (uint)devicePid;
                if (devicePidSet.Contains(pid) == true)
                {
                    // Already registered for this device - do not register for updates again because 
                    // this will cause the RzUpdate.AddDevice method to throw an argument exception
                    continue;
                }
                var pluginDevice = Singleton<CommonConfigLoader>.Instance.FindDevice(pid);
                if (pluginDevice != null)
                {
                    pluginDevice.RegisterExternalManifests();
                }
                Singleton<RzUpdate>.Instance.RegisterForDeviceUpdatesByPid((int)pid);
                devicePidSet.Add(pid);
            }

            // Register for updates in the common config
            if (Singleton<CommonConfigLoader>.Instance.IsInstalled == true)
            {
                _logger.Debug("{0}: Registering for virtual device updates", MethodBase.GetCurrentMethod().Name);
                foreach (var vDevice in Singleton<CommonConfigLoader>.Instance.PluginInfo.VirtualDevices)
                {
                    // Virtual devices that are neither installed nor set to install automatically
                    // are skipped.
                    if (!(vDevice.AutomaticInstall || vDevice.IsInstalled))
                    {
                        // Do not auto update non-installed virtual device
                        continue;
                    }

                    if (vDevice.IsInstalled && !string.IsNullOrEmpty(vDevice.ManifestName) && !string.IsNullOrEmpty(vDevice.InstallVersion))
                    {
                        Singleton<RzUpdate>.Instance.AddInstalledModuleVersion(vDevice.ManifestName, vDevice.InstallVersion);
                    }
                    if (vDevice.ExternalManifests != null)
                    {
                        vDevice.RegisterExternalManifests();
                    }
                    // A PID already registered from the devices above is not registered again.
                    if (devicePidSet.Contains(vDevice.PID)) continue;
                    Singleton<RzUpdate>.Instance.RegisterForDeviceUpdatesByPid((int)vDevice.PID);
                    devicePidSet.Add(vDevice.PID);
                }
            }

            // Check for pending updates
            _logger.Debug("{0}: Checking for Pending Updates...", MethodBase.GetCurrentMethod().Name);
            var pendingUpdates = new RzUpdateList();
            var status = Singleton<RzUpdate>.Instance.CheckForUpdates(ref pendingUpdates);

            _logger.Debug("CheckForUpdates CheckForUpdates status {0}", status);
            // Any status other than Success is treated as "no updates", so callers always get
            // a list, never null.
            if (status != UpdateCheckStatus.Success)
                pendingUpdates.Clear();

            _logger.Debug("{0}: Pending Update Count: {1}", MethodBase.GetCurrentMethod().Name, pendingUpdates.Count);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(updateLock, ref lockTaken);
                // In some cases a new device will be plugged in whilst an update is in progress. If this happens, then we need to repeat the 
                // check for updates process at the end to pick up any updates for the new device - WIN-3965
                _logger.Debug("{0}: Determining whether or not to repeat the update check", MethodBase.GetCurrentMethod().Name);
                if (_repeatCheck == true)
                {
                    updateAgain = true;
                    _repeatCheck = false;
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(updateLock);
            }

            if (updateAgain == true)
            {
                // This will cause the updated results to be returned 
                _logger.Debug("{0}: Repeating Check for Updates - new device plugin detected", MethodBase.GetCurrentMethod().Name);
                // Repeats the check until no repeat request arrives while it runs; each new
                // request adds one more level of recursion.
                return CheckForUpdates();
            }

            return pendingUpdates;
        }

        private List<RzDevice> activeDevices;
    }
}
